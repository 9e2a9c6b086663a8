// Stand-in for the phone's WebBrowser control: it really fetches pages of this machine over HTTP, so
// SaveToString gives the loaded document, and raises Navigating, Navigated and LoadCompleted as the phone
// does; a page of another site is a plain page naming its address, as no test may reach the internet.
// It runs no script and draws nothing; the screen shows its text and links.
using System;
using System.ComponentModel;
using System.Net.Http;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace Microsoft.Phone.Controls
{
    public class NavigatingEventArgs : CancelEventArgs
    {
        public NavigatingEventArgs(Uri uri)
        {
            Uri = uri;
        }

        public Uri Uri { get; private set; }
    }

    public class WebBrowser : Control
    {
        private static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        private int request;

        public bool IsScriptEnabled { get; set; }

        public Uri Source { get; private set; }

        /// <summary>The document shown, as loaded.</summary>
        internal string Html { get; private set; }

        public event EventHandler<NavigatingEventArgs> Navigating;

        public event EventHandler<NavigationEventArgs> Navigated;

        public event LoadCompletedEventHandler LoadCompleted;

        public event NavigationFailedEventHandler NavigationFailed;

        public void Navigate(Uri uri)
        {
            Dispatcher.BeginInvoke(() => Go(uri));
        }

        public void NavigateToString(string html)
        {
            request++;
            Html = html;
            Source = null;
            Dispatcher.BeginInvoke(() => Done(null));
        }

        public string SaveToString()
        {
            return Html ?? string.Empty;
        }

        public object InvokeScript(string scriptName, params string[] args)
        {
            return string.Empty;
        }

        /// <summary>A finger follows a link of the page; a relative one in a string document is an about: address.</summary>
        internal void Follow(string href)
        {
            Uri target;
            if (!Uri.TryCreate(href, UriKind.RelativeOrAbsolute, out target) || !target.IsAbsoluteUri)
            {
                target = Source == null ? new Uri("about:" + href) : new Uri(Source, href);
            }

            Go(target);
        }

        private void Go(Uri uri)
        {
            var e = new NavigatingEventArgs(uri);
            if (Navigating != null)
            {
                Navigating(this, e);
            }

            if (e.Cancel)
            {
                return;
            }

            int mine = ++request;
            if (uri.Scheme.StartsWith("http") && !uri.IsLoopback)
            {
                Dispatcher.BeginInvoke(() =>
                {
                    if (mine == request)
                    {
                        Html = "<html><body>" + uri.AbsoluteUri + " cannot be shown: the phone stand-in reaches only this machine</body></html>";
                        Source = uri;
                        Done(uri);
                    }
                });
                return;
            }

            PhoneHost.Busy(true);
            client.GetStringAsync(uri).ContinueWith(t => Dispatcher.BeginInvoke(() =>
            {
                PhoneHost.Busy(false);
                if (mine != request)
                {
                    return;
                }

                if (t.IsFaulted)
                {
                    Html = "<html><body>" + uri + " cannot be shown: " + t.Exception.InnerException.Message + "</body></html>";
                    if (NavigationFailed != null)
                    {
                        NavigationFailed(this, new NavigationFailedEventArgs(uri, t.Exception.InnerException));
                    }

                    return;
                }

                Html = t.Result;
                Source = uri;
                Done(uri);
            }));
        }

        private void Done(Uri uri)
        {
            var e = new NavigationEventArgs(null, uri);
            if (Navigated != null)
            {
                Navigated(this, e);
            }

            if (LoadCompleted != null)
            {
                LoadCompleted(this, e);
            }
        }
    }
}
