using System;

namespace BrarotecRSS.Syndication
{
    /// <summary>
    /// Names the reader service process that started or completed, such as "Login" or "GetFeeds".
    /// </summary>
    public class ProcessingEventArgs : EventArgs
    {
        public string ProcessName
        {
            get;
            private set;
        }

        public ProcessingEventArgs(string sProcessName)
            : base()
        {
            ProcessName = sProcessName;
        }
    }
}
