using BrarotecRSS.Syndication;

namespace BrarotecRSS
{
    /// <summary>
    /// used as event arg for when a feed has been refreshed to pass up fresh list
    /// </summary>
    public class FeedItemListUpdated : System.EventArgs
    {
        public FeedItemCollection Collection { get; set; }
        /// <summary>
        /// Marks where fresh entries begin in Collection so the receiver can tell old items from
        /// new ones.
        /// </summary>
        public int FirstNewItem { get; set; }
        public int FeedId { get; set; }
    }
}
