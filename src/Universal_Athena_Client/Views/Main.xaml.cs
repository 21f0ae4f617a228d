namespace DorteRa.UniversalAthenaClient.Views
{
    public sealed partial class Main
    {
    }
}
