// Stand-in for the phone's launchers (Microsoft.Phone.Tasks) and its message box: a launcher shows what
// the phone would open (PhoneHost.Opened); a message box waits for the person's answer.
using System;
using System.Windows;

namespace Microsoft.Phone.Tasks
{
    public enum MediaPlaybackControls
    {
        None = 0,
        Pause = 1,
        Stop = 2,
        Seek = 4,
        FastForward = 8,
        Rewind = 16,
        Skip = 32,
        All = 63,
    }

    public enum MarketplaceContentType
    {
        Applications = 1,
        Music = 2,
    }

    public sealed class EmailComposeTask
    {
        public string To { get; set; }

        public string Subject { get; set; }

        public string Body { get; set; }

        /// <summary>
        /// Unlike the phone, where a launcher's Show leaves the app and raises Deactivated, every
        /// launcher in this stub only records a line that PhoneHost.TakeOpened returns, and the app
        /// keeps running.
        /// </summary>
        public void Show()
        {
            PhoneHost.Open("e-mail to " + To + "\nsubject: " + Subject + "\n" + Body);
        }
    }

    public sealed class SmsComposeTask
    {
        public string To { get; set; }

        public string Body { get; set; }

        public void Show()
        {
            PhoneHost.Open("text message to " + To + ": " + Body);
        }
    }

    public sealed class WebBrowserTask
    {
        public Uri Uri { get; set; }

        public string URL
        {
            get { return Uri == null ? null : Uri.OriginalString; }
            set { Uri = value == null ? null : new Uri(value, UriKind.RelativeOrAbsolute); }
        }

        public void Show()
        {
            PhoneHost.Open("web browser: " + URL);
        }
    }

    public sealed class ShareLinkTask
    {
        public string Title { get; set; }

        public Uri LinkUri { get; set; }

        public void Show()
        {
            PhoneHost.Open("share link: " + Title + " " + LinkUri);
        }
    }

    public sealed class MediaPlayerLauncher
    {
        public Uri Media { get; set; }

        public MediaPlaybackControls Controls { get; set; }

        public void Show()
        {
            PhoneHost.Open("media player: " + Media);
        }
    }

    public sealed class MarketplaceReviewTask
    {
        public void Show()
        {
            PhoneHost.Open("marketplace review");
        }
    }

    public sealed class MarketplaceDetailTask
    {
        public string ContentIdentifier { get; set; }

        public MarketplaceContentType ContentType { get; set; }

        public void Show()
        {
            PhoneHost.Open("marketplace detail: " + ContentIdentifier);
        }
    }
}

namespace System.Windows
{
    public enum MessageBoxButton
    {
        OK = 0,
        OKCancel = 1,
    }

    public enum MessageBoxResult
    {
        None = 0,
        OK = 1,
        Cancel = 2,
        Yes = 6,
        No = 7,
    }

    /// <summary>The phone's modal message box: the UI thread waits until the person answers.</summary>
    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText)
        {
            return Show(messageBoxText, string.Empty, MessageBoxButton.OK);
        }

        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            return Microsoft.Phone.PhoneHost.Ask(caption, messageBoxText, button);
        }
    }
}
