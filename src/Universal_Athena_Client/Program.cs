/*
 * Entry point: starts the XAML application framework, and the callback creates the App instance
 * that runs the UI.
 */
using Windows.ApplicationModel.Activation;
using Windows.Storage;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;

namespace DorteRa.UniversalAthenaClient
{
    public static class Program
    {
        static void Main(string[] args)
        {
            Windows.UI.Xaml.Application.Start((p) => new App());
        }
    }
}
