// Stand-in host of the Windows shell for running on Linux: shows the page in the window as text and is the person's hand.
using System;
using System.Collections.Generic;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Activation;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media.Imaging;

namespace Windows.UI.Xaml
{
    public static class WindowlessHost
    {
        static Application app;

        // A new window with its own UI thread (replacing the previous one); there the app is made and launched.
        public static void Launch(ApplicationInitializationCallback callback)
        {
            Window.Current?.CoreDispatcher.Shutdown();
            var window = new Window();
            Window.Current = window;
            app = null;
            window.CoreDispatcher.Invoke(() =>
            {
                Application.Latest = null;
                callback(new ApplicationInitializationCallbackParams());
                app = Application.Latest;
                app?.Launch(new LaunchActivatedEventArgs());
            });
        }

        // "Name" clicks that button or toggles that checkbox; "Name=text" types the text into that text box.
        public static void Input(string line)
        {
            int equals = line.IndexOf('=');
            string name = (equals < 0 ? line : line.Substring(0, equals)).Trim();
            OnUi(() =>
            {
                object element = ShownPage()?.FindName(name);
                if (element == null) Console.WriteLine("No element named " + name);
                else if (equals >= 0 && element is TextBox box) box.Text = line.Substring(equals + 1);
                else if (equals >= 0) Console.WriteLine(name + " is not a text box");
                else if (element is Button button) button.PerformClick();
                else if (element is CheckBox check) check.IsChecked = check.IsChecked != true;
                else Console.WriteLine(name + " is neither a button nor a checkbox");
            });
        }

        // The page in the window: "[PageType]", then a line for each named element in document order.
        public static string Screen()
        {
            var lines = new List<string>();
            OnUi(() =>
            {
                Page page = ShownPage();
                lines.Add("[" + (page == null ? "no page" : page.GetType().Name) + "]");
                if (page == null) return;
                foreach (var e in page.NamedElements)
                    lines.Add(e.Name + ": " + e switch
                    {
                        TextBlock b => b.Text,
                        TextBox b => "[" + b.Text + "]",
                        Button b => "(" + b.Content + ")",
                        CheckBox c => (c.IsChecked == true ? "[x] " : "[ ] ") + c.Content,
                        Image { Source: BitmapSource s } => "image " + s.PixelWidth + "x" + s.PixelHeight,
                        Image => "no image",
                        _ => e.GetType().Name,
                    });
            });
            return string.Join("\n", lines);
        }

        // Raises the app's Suspending event and waits for its deferrals.
        public static void Suspend()
        {
            var args = new SuspendingEventArgs();
            OnUi(() => app?.Suspend(args));
            args.SuspendingOperation.WaitForDeferrals(TimeSpan.FromSeconds(5));
        }

        // Application.Start: launch, then read the person's lines from standard input until it ends.
        internal static void Run(ApplicationInitializationCallback callback)
        {
            Launch(callback);
            Console.WriteLine(Screen());
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                if (line.Trim().Length == 0)
                {
                    Console.WriteLine(Screen());
                    continue;
                }
                Page before = null;
                OnUi(() => before = ShownPage());
                Input(line);
                Page after = null;
                OnUi(() => after = ShownPage());
                if (after != before) Console.WriteLine(Screen());
            }
            Suspend();
        }

        static void OnUi(Action action) => Window.Current.CoreDispatcher.Invoke(action);

        static Page ShownPage()
        {
            object content = Window.Current.Content;
            return (content as Frame)?.Content as Page ?? content as Page;
        }
    }
}
