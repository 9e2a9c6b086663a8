using System;

namespace BrarotecRSS.Syndication
{
    /// <summary>
    /// Result of a reader service request. Return holds what the request produced: the login reply
    /// text, a List of Feed, of FeedCount or of FeedItem. Tag is the caller's request tag.
    /// </summary>
    public class GoogleReaderEventArgs : EventArgs
    {
        public bool Success
        {
            get;
            set;
        }

        public Exception Error
        {
            get;
            set;
        }

        public object Tag
        {
            get;
            set;
        }

        public object Return
        {
            get;
            set;
        }

        /// <summary>
        /// True when the request failed because the service refused the sign-in.
        /// </summary>
        public bool LoginFailed
        {
            get;
            set;
        }

        public GoogleReaderEventArgs()
            : base()
        {
            // default
            Success = false;
            Error = null;
            Tag = null;
            Return = null;
            LoginFailed = false;
        }
    }
}
