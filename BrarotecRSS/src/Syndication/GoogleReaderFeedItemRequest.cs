namespace BrarotecRSS.Syndication
{
    /// <summary>
    /// Tag of an item list request: the stream asked for (a feed Url, or "reading-list",
    /// "reading-list,read" or "starred") and the continuation token it started from.
    /// </summary>
    public class GoogleReaderFeedItemRequest
    {
        public string Path
        {
            get;
            set;
        }

        public string Continuation
        {
            get;
            set;
        }
    }
}
