using System;

namespace BrarotecRSS.Syndication
{
    /// <summary>
    /// Result of an index rebuild or of an invalid index clean-up.
    /// </summary>
    public class RebuildIndexEventArgs : EventArgs
    {
        /// <summary>
        /// True when the whole scan finished and both indexes were saved.
        /// </summary>
        public bool IndexesRebuilt
        {
            get;
            set;
        }

        public Exception Error
        {
            get;
            set;
        }

        public RebuildIndexEventArgs()
            : base()
        {
            // default
            IndexesRebuilt = false;
            Error = null;
        }
    }
}
