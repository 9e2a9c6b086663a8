using System;

namespace BrarotecRSS.Syndication
{
    /// <summary>
    /// Paging cursor for stored items. It names the last item of the page already shown by its
    /// date and id; the next page starts with the item just after it in the order newest first,
    /// then highest id first. A page's continuation marker item carries it.
    /// </summary>
    public class FeedContinuation
    {
        #region Public Properties

        public DateTime Date
        {
            get;
            set;
        }

        public int FeedItemId
        {
            get;
            set;
        }

        #endregion

        public FeedContinuation()
        {
            // default: before the newest item
            Date = DateTime.MaxValue;
            FeedItemId = int.MaxValue;
        }

        public override string ToString()
        {
            return Date.ToString("o") + ", " + FeedItemId;
        }
    }
}
