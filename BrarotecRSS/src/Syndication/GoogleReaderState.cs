using System.Net;

namespace BrarotecRSS.Syndication
{
    /// <summary>
    /// Async state of one reader service web request: the request itself and the caller's tag.
    /// </summary>
    public class GoogleReaderState
    {
        public HttpWebRequest HttpRequest
        {
            get;
            set;
        }

        public object Tag
        {
            get;
            set;
        }
    }
}
