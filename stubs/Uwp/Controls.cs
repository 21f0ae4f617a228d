// Stand-in of the Windows platform (Windows.UI.Xaml.Controls and .Navigation) for running on Linux.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Navigation;

namespace Windows.UI.Xaml.Controls
{
    public class Page : FrameworkElement
    {
        readonly List<FrameworkElement> named = new List<FrameworkElement>();

        public Frame Frame { get; internal set; }
        public NavigationCacheMode NavigationCacheMode { get; set; }

        public object FindName(string name) => named.Find(e => e.Name == name);

        // Called by the InitializeComponent that the XAML build step writes, in document order.
        protected void RegisterName(string name, FrameworkElement element)
        {
            element.Name = name;
            named.Add(element);
        }

        internal IReadOnlyList<FrameworkElement> NamedElements => named;

        // Called by the frame once the page is shown.
        protected virtual void OnNavigatedTo(NavigationEventArgs e) { }
        internal void NavigatedTo(NavigationEventArgs e) => OnNavigatedTo(e);
    }

    public class Frame : FrameworkElement
    {
        readonly Stack<Type> backStack = new Stack<Type>();
        readonly Dictionary<Type, Page> pageCache = new Dictionary<Type, Page>();

        public object Content { get; set; }
        public event NavigationFailedEventHandler NavigationFailed;

        public bool Navigate(Type sourcePageType) => Show(sourcePageType, null, NavigationMode.New);
        public bool Navigate(Type sourcePageType, object parameter) => Show(sourcePageType, parameter, NavigationMode.New);

        // The previous page: its kept instance when it asks to be kept, else a new one (the default, Disabled).
        public void GoBack()
        {
            if (backStack.Count == 0) throw new InvalidOperationException("There is no page to go back to.");
            Show(backStack.Pop(), null, NavigationMode.Back);
        }

        bool Show(Type pageType, object parameter, NavigationMode mode)
        {
            bool shown = false;
            Action show = () =>
            {
                Page page;
                try { page = pageCache.TryGetValue(pageType, out var kept) ? kept : (Page)Activator.CreateInstance(pageType); }
                catch (Exception e)
                {
                    var failure = e is TargetInvocationException t ? t.InnerException : e;
                    if (NavigationFailed == null) ExceptionDispatchInfo.Throw(failure);
                    NavigationFailed(this, new NavigationFailedEventArgs(pageType, failure));
                    return;
                }
                if (mode == NavigationMode.New && Content != null) backStack.Push(Content.GetType());
                if (page.NavigationCacheMode != NavigationCacheMode.Disabled) pageCache[pageType] = page;
                page.Frame = this;
                Content = page;
                shown = true;
                page.NavigatedTo(new NavigationEventArgs(pageType, parameter, mode));
            };
            if (Dispatcher == null) show();
            else Dispatcher.Invoke(show);
            return shown;
        }
    }

    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; } = "";
    }

    public class TextChangedEventArgs : RoutedEventArgs
    {
    }

    public delegate void TextChangedEventHandler(object sender, TextChangedEventArgs e);

    public class TextBox : FrameworkElement
    {
        string text = "";

        public event TextChangedEventHandler TextChanged;

        public string Text
        {
            get => text;
            set
            {
                value ??= "";
                if (value == text) return;
                text = value;
                TextChanged?.Invoke(this, new TextChangedEventArgs());
            }
        }
    }

    public class Button : FrameworkElement
    {
        public object Content { get; set; }
        public event RoutedEventHandler Click;
        internal void PerformClick() => Click?.Invoke(this, new RoutedEventArgs());
    }

    public class CheckBox : FrameworkElement
    {
        bool? isChecked = false;

        public object Content { get; set; }
        public event RoutedEventHandler Checked;
        public event RoutedEventHandler Unchecked;

        public bool? IsChecked
        {
            get => isChecked;
            set
            {
                if (value == isChecked) return;
                isChecked = value;
                if (value == true) Checked?.Invoke(this, new RoutedEventArgs());
                else if (value == false) Unchecked?.Invoke(this, new RoutedEventArgs());
            }
        }
    }

    public class Image : FrameworkElement
    {
        public ImageSource Source { get; set; }
    }
}

namespace Windows.UI.Xaml.Navigation
{
    public sealed class NavigationFailedEventArgs
    {
        internal NavigationFailedEventArgs(Type sourcePageType, Exception exception)
        {
            SourcePageType = sourcePageType;
            Exception = exception;
        }

        public Type SourcePageType { get; }
        public Exception Exception { get; }
    }

    public delegate void NavigationFailedEventHandler(object sender, NavigationFailedEventArgs e);

    public enum NavigationMode { New, Back, Forward, Refresh }

    public enum NavigationCacheMode { Disabled, Required, Enabled }

    public sealed class NavigationEventArgs
    {
        internal NavigationEventArgs(Type sourcePageType, object parameter, NavigationMode navigationMode)
        {
            SourcePageType = sourcePageType;
            Parameter = parameter;
            NavigationMode = navigationMode;
        }

        public Type SourcePageType { get; }
        public object Parameter { get; }
        public NavigationMode NavigationMode { get; }
    }
}
