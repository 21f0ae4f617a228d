using Windows.Networking.Sockets;

using Windows.Storage;

using Windows.Storage.Streams;




namespace DorteRa.UniversalAthenaClient
{
    /// <summary>
    /// Holds no state; constructing it has no effect.
    /// </summary>
    internal sealed class Example
    {
        public Example()
        { }
    }
}
