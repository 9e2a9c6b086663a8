using System;

namespace BrarotecRSS.Syndication
{
    /// <summary>
    /// One feed's unread count as the reader service reports it. FeedId is the service's stream id,
    /// which is the Url of the matching Feed.
    /// </summary>
    public class FeedCount
    {
        #region Public Properties

        public string FeedId
        {
            get;
            set;
        }

        public int Count
        {
            get;
            set;
        }

        /// <summary>
        /// Time of the newest item counted.
        /// </summary>
        public DateTime UpdateTime
        {
            get;
            set;
        }

        #endregion

        public FeedCount()
        {
            // default
            FeedId = string.Empty;
            Count = 0;
            UpdateTime = DateTime.MinValue;
        }
    }
}
