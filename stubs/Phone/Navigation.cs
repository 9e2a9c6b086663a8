// Stand-in for the Silverlight application and the phone's page navigation: Application, Frame,
// PhoneApplicationFrame, Page, PhoneApplicationPage and NavigationService. "/Page.xaml?a=b" creates the
// class whose XAML is that page; going back reuses the page instance left there.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Navigation;
using Microsoft.Phone.Shell;

namespace System.Windows
{
    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception ex, bool handled)
        {
            ExceptionObject = ex;
            Handled = handled;
        }

        public Exception ExceptionObject { get; set; }

        public bool Handled { get; set; }
    }

    public class Application
    {
        private readonly List<object> lifetimeObjects = new List<object>();

        public Application()
        {
            Current = this;
            Resources = Microsoft.Phone.Theme.Resources();
        }

        public static Application Current { get; private set; }

        public ResourceDictionary Resources { get; set; }

        public UIElement RootVisual { get; set; }

        public IList ApplicationLifetimeObjects
        {
            get { return lifetimeObjects; }
        }

        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            XamlReader.LoadComponent(component, resourceLocator);
        }

        /// <summary>An exception no code caught reaches UnhandledException; unhandled there, it ends the app.</summary>
        internal static void ReportUnhandled(Exception ex)
        {
            var e = new ApplicationUnhandledExceptionEventArgs(ex, false);
            if (Current != null && Current.UnhandledException != null)
            {
                try
                {
                    Current.UnhandledException(Current, e);
                }
                catch (Exception inner)
                {
                    ex = inner;
                    e.Handled = false;
                }
            }

            if (!e.Handled)
            {
                Microsoft.Phone.PhoneHost.Terminate(ex);
            }
        }
    }
}

namespace System.Windows.Navigation
{
    /// <summary>
    /// These arguments carry no NavigationMode, which the phone's NavigationEventArgs sets to New
    /// or Back.
    /// </summary>
    public class NavigationEventArgs : EventArgs
    {
        public NavigationEventArgs(object content, Uri uri)
        {
            Content = content;
            Uri = uri;
        }

        public object Content { get; private set; }

        public Uri Uri { get; private set; }
    }

    public delegate void NavigatedEventHandler(object sender, NavigationEventArgs e);

    public delegate void LoadCompletedEventHandler(object sender, NavigationEventArgs e);

    public class NavigationFailedEventArgs : EventArgs
    {
        public NavigationFailedEventArgs(Uri uri, Exception ex)
        {
            Uri = uri;
            Exception = ex;
        }

        public Uri Uri { get; private set; }

        public Exception Exception { get; private set; }

        public bool Handled { get; set; }
    }

    public delegate void NavigationFailedEventHandler(object sender, NavigationFailedEventArgs e);

    public sealed class NavigationContext
    {
        internal NavigationContext(IDictionary<string, string> query)
        {
            QueryString = query;
        }

        public IDictionary<string, string> QueryString { get; private set; }
    }

    /// <summary>The frame's journal: pages are made from their XAML's class, the back stack keeps instances.</summary>
    public sealed class NavigationService
    {
        private readonly Frame frame;
        /// <summary>
        /// The back stack holds page instances only; the phone's NavigationService also exposes it
        /// as BackStack and has RemoveBackEntry, which are not here.
        /// </summary>
        private readonly Stack<KeyValuePair<Page, Uri>> back = new Stack<KeyValuePair<Page, Uri>>();

        internal NavigationService(Frame frame)
        {
            this.frame = frame;
        }

        public bool CanGoBack
        {
            get { return back.Count > 0; }
        }

        public Uri CurrentSource { get; private set; }

        public Uri Source
        {
            get { return CurrentSource; }
        }

        internal int Depth
        {
            get { return back.Count; }
        }

        public bool Navigate(Uri source)
        {
            frame.Dispatcher.BeginInvoke(() => Show(source));
            return true;
        }

        public void GoBack()
        {
            if (!CanGoBack)
            {
                throw new InvalidOperationException("No entries in back stack.");
            }

            frame.Dispatcher.BeginInvoke(() =>
            {
                if (back.Count == 0)
                {
                    return;
                }

                KeyValuePair<Page, Uri> entry = back.Pop();
                Enter(entry.Key, entry.Value);
            });
        }

        private void Show(Uri source)
        {
            Page page;
            try
            {
                page = (Page)Activator.CreateInstance(XamlReader.PageType(source));
            }
            catch (Exception ex)
            {
                Exception cause = ex is Reflection.TargetInvocationException ? ex.InnerException : ex;
                if (!(cause is XamlReader.NoPageException))
                {
                    Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(cause).Throw();
                }

                var failed = new NavigationFailedEventArgs(source, cause);
                frame.RaiseNavigationFailed(failed);
                if (!failed.Handled)
                {
                    // A failure the app leaves unhandled becomes its unhandled exception, as on the phone.
                    Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(cause).Throw();
                }

                return;
            }

            if (frame.Content is Page)
            {
                back.Push(new KeyValuePair<Page, Uri>((Page)frame.Content, CurrentSource));
            }

            Enter(page, source);
        }

        /// <summary>
        /// Pages are left and entered with no Navigating event and no OnNavigatingFrom call.
        /// Silverlight raises these first, and they can cancel the move.
        /// </summary>
        private void Enter(Page page, Uri source)
        {
            var old = frame.Content as Page;
            var e = new NavigationEventArgs(page, source);
            if (old != null)
            {
                old.NavigatedFrom(e);
            }

            page.NavigationService = this;
            page.NavigationContext = new NavigationContext(Query(source));
            CurrentSource = source;
            frame.Content = page;
            page.NavigatedTo(e);
            page.RaiseLoaded();
            frame.RaiseNavigated(e);
        }

        private static IDictionary<string, string> Query(Uri source)
        {
            var query = new Dictionary<string, string>();
            string s = source.OriginalString;
            int q = s.IndexOf('?');
            if (q < 0)
            {
                return query;
            }

            foreach (string pair in s.Substring(q + 1).Split('&'))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0)
                {
                    query[Uri.UnescapeDataString(pair.Substring(0, eq))] = Uri.UnescapeDataString(pair.Substring(eq + 1));
                }
            }

            return query;
        }
    }
}

namespace System.Windows.Controls
{
    public class Frame : ContentControl
    {
        public Frame()
        {
            NavigationService = new NavigationService(this);
        }

        internal NavigationService NavigationService { get; private set; }

        public bool CanGoBack
        {
            get { return NavigationService.CanGoBack; }
        }

        public event NavigatedEventHandler Navigated;

        public event NavigationFailedEventHandler NavigationFailed;

        public bool Navigate(Uri source)
        {
            return NavigationService.Navigate(source);
        }

        public void GoBack()
        {
            NavigationService.GoBack();
        }

        internal void RaiseNavigated(NavigationEventArgs e)
        {
            if (Navigated != null)
            {
                Navigated(this, e);
            }
        }

        internal void RaiseNavigationFailed(NavigationFailedEventArgs e)
        {
            if (NavigationFailed != null)
            {
                NavigationFailed(this, e);
            }
        }
    }

    public class Page : UserControl
    {
        public NavigationService NavigationService { get; internal set; }

        public NavigationContext NavigationContext { get; internal set; }

        protected virtual void OnNavigatedTo(NavigationEventArgs e)
        {
        }

        protected virtual void OnNavigatedFrom(NavigationEventArgs e)
        {
        }

        internal void NavigatedTo(NavigationEventArgs e)
        {
            OnNavigatedTo(e);
        }

        internal void NavigatedFrom(NavigationEventArgs e)
        {
            OnNavigatedFrom(e);
        }
    }
}

namespace Microsoft.Phone.Controls
{
    public enum SupportedPageOrientation
    {
        Portrait = 1,
        Landscape = 2,
        PortraitOrLandscape = 3,
    }

    public enum PageOrientation
    {
        None = 0,
        Portrait = 1,
        Landscape = 2,
        PortraitUp = 5,
        LandscapeLeft = 18,
        LandscapeRight = 34,
    }

    public class PhoneApplicationFrame : Frame
    {
        public PhoneApplicationFrame()
        {
            Last = this;
        }

        /// <summary>The frame the app made, which the phone starts its first page in.</summary>
        internal static PhoneApplicationFrame Last { get; private set; }
    }

    public class PhoneApplicationPage : Page
    {
        private readonly Dictionary<string, object> state = new Dictionary<string, object>();

        /// <summary>
        /// A plain dictionary that can be read at any time. The phone's page throws
        /// InvalidOperationException when State is used outside the span from OnNavigatedTo to
        /// OnNavigatedFrom.
        /// </summary>
        public IDictionary<string, object> State
        {
            get { return state; }
        }

        public IApplicationBar ApplicationBar { get; set; }

        public SupportedPageOrientation SupportedOrientations { get; set; }

        /// <summary>
        /// A plain value: setting it rotates nothing, and there is no OrientationChanged event as
        /// the phone's page has.
        /// </summary>
        public PageOrientation Orientation { get; set; }

        public event EventHandler<CancelEventArgs> BackKeyPress;

        protected virtual void OnBackKeyPress(CancelEventArgs e)
        {
            if (BackKeyPress != null)
            {
                BackKeyPress(this, e);
            }
        }

        internal void PressBack(CancelEventArgs e)
        {
            OnBackKeyPress(e);
        }
    }
}
