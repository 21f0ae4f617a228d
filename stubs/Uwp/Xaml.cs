// Stand-in of the Windows platform (Windows.UI.Xaml) for running on Linux, without windows.
using Windows.ApplicationModel;
using Windows.ApplicationModel.Activation;
using Windows.UI.Core;

namespace Windows.UI.Xaml
{
    public class DependencyObject
    {
        // The dispatcher of the window in which the object was made.
        public CoreDispatcher Dispatcher { get; } = Window.Current?.CoreDispatcher;
    }

    public class UIElement : DependencyObject
    {
    }

    public class FrameworkElement : UIElement
    {
        public string Name { get; set; } = "";
    }

    public class RoutedEventArgs
    {
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public sealed class Window
    {
        internal Window() { }
        internal CoreDispatcher CoreDispatcher { get; } = new CoreDispatcher();
        public static Window Current { get; internal set; }
        public UIElement Content { get; set; }
        public void Activate() { }
    }

    public sealed class ApplicationInitializationCallbackParams
    {
        internal ApplicationInitializationCallbackParams() { }
    }

    public delegate void ApplicationInitializationCallback(ApplicationInitializationCallbackParams p);

    public class Application
    {
        // The callback's lambda returns nothing: the app made last is the one launched (Application.Current in UWP).
        public Application() { Latest = this; }
        internal static Application Latest { get; set; }

        public event SuspendingEventHandler Suspending;

        // Runs the app in the windowless host, reading the person's input from standard input.
        public static void Start(ApplicationInitializationCallback callback) => WindowlessHost.Run(callback);

        protected virtual void OnLaunched(LaunchActivatedEventArgs args) { }

        internal void Launch(LaunchActivatedEventArgs args) => OnLaunched(args);
        internal void Suspend(SuspendingEventArgs e) => Suspending?.Invoke(this, e);
    }
}
