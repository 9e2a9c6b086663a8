using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows;
using System.Xml;
using System.Xml.Linq;
using Rds.Diagnostics;

namespace BrarotecRSS.Syndication
{
    /// <summary>
    /// One subscribed feed, or a category header row when IsCategory is set. It holds the items
    /// loaded into memory, downloads and parses itself, and is stored as Feed{Id}/Settings.dat.
    /// </summary>
    public class Feed : INotifyPropertyChanged, IDisposable, IComparable<Feed>, IEquatable<Feed>
    {
        /// <summary>
        /// Milliseconds a download may take before it is given up.
        /// </summary>
        private const int iRequestTimeout = 60000;

        private static readonly XNamespace xnContent = "http://purl.org/rss/1.0/modules/content/";
        private static readonly XNamespace xnDublinCore = "http://purl.org/dc/elements/1.1/";

        private static readonly string[] saMonths = { "jan", "feb", "mar", "apr", "may", "jun", "jul", "aug", "sep", "oct", "nov", "dec" };

        #region Public Properties

        /// <summary>
        /// -1 marks a feed that has never been stored.
        /// </summary>
        public int Id
        {
            get;
            set;
        }

        #region Name
        public string Name
        {
            get
            {
                return sName;
            }
            set
            {
                if (sName != value)
                {
                    sName = value;
                    NotifyPropertyChanged("Name");
                }
            }
        }
        #endregion

        #region Url
        /// <summary>
        /// The feed's address, and what tells two feeds apart. A category header holds its
        /// category path here.
        /// </summary>
        public string Url
        {
            get
            {
                return sUrl;
            }
            set
            {
                if (sUrl != value)
                {
                    sUrl = value;
                    NotifyPropertyChanged("Url");
                }
            }
        }
        #endregion

        #region CategoryName
        /// <summary>
        /// Never null: a feed without a category has an empty name.
        /// </summary>
        public string CategoryName
        {
            get
            {
                return sCategoryName;
            }
            set
            {
                string sValue = value ?? string.Empty;

                if (sCategoryName != sValue)
                {
                    sCategoryName = sValue;
                    NotifyPropertyChanged("CategoryName");
                }
            }
        }
        #endregion

        #region CategoryPath
        public string CategoryPath
        {
            get
            {
                return sCategoryPath;
            }
            set
            {
                if (sCategoryPath != value)
                {
                    sCategoryPath = value;
                    NotifyPropertyChanged("CategoryPath");
                }
            }
        }
        #endregion

        #region SortPos
        /// <summary>
        /// Compared as text, so positions are written zero-padded. Never null: a feed not yet
        /// placed has an empty position.
        /// </summary>
        public string SortPos
        {
            get
            {
                return sSortPos;
            }
            set
            {
                string sValue = value ?? string.Empty;

                if (sSortPos != sValue)
                {
                    sSortPos = sValue;
                    NotifyPropertyChanged("SortPos");
                }
            }
        }
        #endregion

        #region Language
        /// <summary>
        /// ISO name of the language the items are read aloud in, such as "en-US".
        /// </summary>
        public string Language
        {
            get
            {
                return sLanguage;
            }
            set
            {
                if (sLanguage != value)
                {
                    sLanguage = value;
                    NotifyPropertyChanged("Language");
                }
            }
        }
        #endregion

        /// <summary>
        /// Format found by the last download. Stored by its number.
        /// </summary>
        public FeedType FeedType
        {
            get;
            set;
        }

        public bool IsCategory
        {
            get;
            set;
        }

        #region UnreadCount
        /// <summary>
        /// Setting this raises no notice, so counts can be set in bulk; SetUnreadCount and
        /// TriggerUnreadCountUpdates raise it.
        /// </summary>
        public int UnreadCount
        {
            get
            {
                return iUnreadCount;
            }
            set
            {
                iUnreadCount = value;
            }
        }
        #endregion

        #region LastUpdated
        /// <summary>
        /// UTC time of the last successful download, MinValue when there was none.
        /// </summary>
        public DateTime LastUpdated
        {
            get
            {
                return dtLastUpdated;
            }
            set
            {
                if (dtLastUpdated != value)
                {
                    dtLastUpdated = value;
                    NotifyPropertyChanged("LastUpdated");
                    NotifyPropertyChanged("Status");
                }
            }
        }
        #endregion

        #region LastGoogleUpdated
        /// <summary>
        /// UTC time the reader service last sent this feed's items. It is set off the UI thread, so
        /// it raises no notice; TriggerUIStatusUpdates does.
        /// </summary>
        public DateTime LastGoogleUpdated
        {
            get
            {
                return dtLastGoogleUpdated;
            }
            set
            {
                dtLastGoogleUpdated = value;
            }
        }
        #endregion

        #region Updating
        public bool Updating
        {
            get
            {
                return bUpdating;
            }
            set
            {
                if (bUpdating != value)
                {
                    bUpdating = value;
                    NotifyPropertyChanged("Updating");
                    NotifyPropertyChanged("Status");
                }
            }
        }
        #endregion

        #region Status
        /// <summary>
        /// The feed's line in the feed list: downloading, the last download's failure, or when it
        /// was last updated.
        /// </summary>
        public string Status
        {
            get
            {
                if (bUpdating)
                    return MiveRex.Resource.Downloading;

                if (!string.IsNullOrEmpty(sRequestError))
                    return sRequestError;

                if (dtLastUpdated == DateTime.MinValue)
                    return MiveRex.Resource.NeverUpdated;

                return MiveRex.Resource.LastUpdated + " " + Rds.Utilities.Parsing.FormatDate(dtLastUpdated.ToLocalTime(), true);
            }
        }
        #endregion

        #region Items
        /// <summary>
        /// The items held in memory, newest first, with a continuation marker last.
        /// </summary>
        public FeedItemCollection Items
        {
            get
            {
                return ficItems;
            }
        }

        /// <summary>
        /// True once every stored item has been brought into Items.
        /// </summary>
        public bool ItemsLoaded
        {
            get;
            set;
        }

        /// <summary>
        /// Reader service mode: the items are to be dropped on the next load.
        /// </summary>
        public bool NeedsToBeCleared
        {
            get;
            set;
        }
        #endregion

        #endregion

        #region Private Vars

        private string sName = string.Empty;

        private string sUrl = string.Empty;

        private string sCategoryName = string.Empty;

        private string sCategoryPath = string.Empty;

        private string sSortPos = string.Empty;

        private string sLanguage = string.Empty;

        private int iUnreadCount = 0;

        private bool bUpdating = false;

        private DateTime dtLastUpdated = DateTime.MinValue;

        private DateTime dtLastGoogleUpdated = DateTime.MinValue;

        private readonly FeedItemCollection ficItems = new FeedItemCollection();

        #region Download
        private readonly object oRequestLock = new object();

        private HttpWebRequest hwrRequest = null;

        private Timer tRequestTimer = null;

        private bool bRequestTimedOut = false;

        /// <summary>
        /// Failure text of the last download, shown as the status until the next one starts.
        /// </summary>
        private string sRequestError = null;
        #endregion

        #endregion

        #region Events
        /// <summary>
        /// Raised on the UI thread when a download has ended, successfully or not.
        /// </summary>
        public event EventHandler<FeedItemsLoadedEventArgs> Loaded;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Passes on each item's PropertyChanged, with the item as sender.
        /// </summary>
        public event PropertyChangedEventHandler ItemPropertyChanged;
        #endregion

        public Feed()
        {
            // default
            Id = -1;
            FeedType = FeedType.Unknown;
            IsCategory = false;
            ItemsLoaded = false;
            NeedsToBeCleared = false;
        }

        #region Items
        /// <summary>
        /// Adds an item at iIndex, or at its place in the sort order when iIndex is -1, and makes
        /// this feed its parent. bSave stores the item too; items read from storage pass false.
        /// </summary>
        public void AddFeedItem(FeedItem fiItem, bool bSave = false, int iIndex = -1)
        {
            fiItem.Parent = this;
            fiItem.PropertyChanged -= fiItem_PropertyChanged;
            fiItem.PropertyChanged += fiItem_PropertyChanged;

            if (iIndex < 0 || iIndex > ficItems.Count)
            {
                // Items mostly arrive in order, so the place is searched for from the end.
                iIndex = ficItems.Count;
                while (iIndex > 0 && fiItem.CompareTo(ficItems[iIndex - 1]) < 0)
                    iIndex--;
            }

            ficItems.Insert(iIndex, fiItem);

            if (bSave)
                App.MainView.UpdateFeedItem(fiItem);
        }

        /// <summary>
        /// Removes the item at iIndex, from storage as well.
        /// </summary>
        public void RemoveFeedItem(int iIndex)
        {
            FeedItem fiItem = ficItems[iIndex];

            fiItem.PropertyChanged -= fiItem_PropertyChanged;
            ficItems.RemoveAt(iIndex);

            App.MainView.RemoveFeedItem(fiItem);
        }

        /// <summary>
        /// Removes every item, from storage as well.
        /// </summary>
        public void RemoveFeedItems()
        {
            List<FeedItem> filItems = new List<FeedItem>(ficItems);

            ClearFeedItems();

            App.MainView.RemoveFeedItem(filItems);
        }

        /// <summary>
        /// Empties the items held in memory only; storage keeps them.
        /// </summary>
        public void ClearFeedItems()
        {
            foreach (FeedItem fiItem in ficItems)
            {
                fiItem.PropertyChanged -= fiItem_PropertyChanged;
            }

            ficItems.Clear();
            ItemsLoaded = false;
        }

        /// <summary>
        /// Marks every item held in memory read and counts none unread; the callers have marked
        /// the stored items read. The notices go out through ItemPropertyChanged.
        /// </summary>
        public void MarkAllItemsRead()
        {
            foreach (FeedItem fiItem in ficItems.ToList())
            {
                if (!fiItem.IsContinuation)
                    fiItem.IsRead = true;
            }

            SetUnreadCount(0);
        }

        void fiItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            PropertyChangedEventHandler pceHandler = ItemPropertyChanged;

            if (pceHandler != null)
                pceHandler(sender, e);
        }
        #endregion

        #region Notifications
        public void SetUnreadCount(int iCount)
        {
            iUnreadCount = iCount;
            NotifyPropertyChanged("UnreadCount");
        }

        public void TriggerUnreadCountUpdates()
        {
            NotifyPropertyChanged("UnreadCount");
        }

        public void TriggerUIStatusUpdates()
        {
            NotifyPropertyChanged("LastGoogleUpdated");
            NotifyPropertyChanged("LastUpdated");
            NotifyPropertyChanged("Status");
        }

        /// <summary>
        /// A null name tells bindings that every property changed.
        /// </summary>
        public void NotifyPropertyChanged(string sProperty)
        {
            PropertyChangedEventHandler pceHandler = PropertyChanged;

            if (pceHandler != null)
                pceHandler(this, new PropertyChangedEventArgs(sProperty));
        }
        #endregion

        #region LoadFeed
        /// <summary>
        /// Starts downloading the feed. Items not held yet are added, stored and counted unread,
        /// then Loaded is raised on the UI thread, after Updating is cleared. A feed already
        /// downloading is not asked for again.
        /// </summary>
        public void LoadFeed()
        {
            HttpWebRequest hwrNewRequest = null;

            if (bUpdating)
                return;

            RdsDebug.Log("Feed.LoadFeed: " + sUrl);

            sRequestError = null;
            bRequestTimedOut = false;
            Updating = true;

            try
            {
                hwrNewRequest = WebRequest.CreateHttp(sUrl);

                lock (oRequestLock)
                {
                    hwrRequest = hwrNewRequest;
                    tRequestTimer = new Timer(RequestTimedOut, hwrNewRequest, iRequestTimeout, Timeout.Infinite);
                }

                hwrNewRequest.BeginGetResponse(new AsyncCallback(LoadFeedCallback), hwrNewRequest);
            }
            catch (Exception ex)
            {
                RdsDebug.Log("Feed.LoadFeed: Exception - " + ex.ToString());
                LoadFeedComplete(hwrNewRequest, ex, null);
            }
        }

        /// <summary>
        /// Aborts the download in progress, if any; Loaded then reports it as failed.
        /// </summary>
        public void CancelLoadFeed()
        {
            HttpWebRequest hwrAbort = null;

            lock (oRequestLock)
            {
                hwrAbort = hwrRequest;
            }

            if (hwrAbort != null)
            {
                RdsDebug.Log("Feed.CancelLoadFeed: " + sUrl);
                hwrAbort.Abort();
            }
        }

        void RequestTimedOut(object oState)
        {
            HttpWebRequest hwrAbort = null;

            lock (oRequestLock)
            {
                if (hwrRequest == oState)
                {
                    bRequestTimedOut = true;
                    hwrAbort = hwrRequest;
                }
            }

            if (hwrAbort != null)
                hwrAbort.Abort();
        }

        void LoadFeedCallback(IAsyncResult iarResult)
        {
            HttpWebRequest hwrDone = (HttpWebRequest)iarResult.AsyncState;
            List<FeedItem> filItems = null;
            List<FeedItem> filNewItems = null;
            FeedType ftType = FeedType.Unknown;

            try
            {
                using (HttpWebResponse hwrResponse = (HttpWebResponse)hwrDone.EndGetResponse(iarResult))
                using (Stream sResponse = hwrResponse.GetResponseStream())
                {
                    filItems = ParseFeed(sResponse, out ftType);
                }

                // The download is over, so neither the timeout nor a cancel can stop the merge.
                EndRequest(hwrDone);

                filNewItems = MergeFeedItems(filItems);

                FeedType = ftType;
                dtLastUpdated = DateTime.UtcNow;
                App.MainView.UpdateFeed(this);

                LoadFeedComplete(hwrDone, null, filNewItems);
            }
            catch (Exception ex)
            {
                RdsDebug.Log("Feed.LoadFeedCallback: " + sUrl + " Exception - " + ex.ToString());
                LoadFeedComplete(hwrDone, ex, null);
            }
        }

        /// <summary>
        /// Forgets the request and stops its timeout. Returns whether it timed out.
        /// </summary>
        bool EndRequest(HttpWebRequest hwrDone)
        {
            lock (oRequestLock)
            {
                if (hwrRequest == hwrDone)
                {
                    hwrRequest = null;
                    if (tRequestTimer != null)
                    {
                        tRequestTimer.Dispose();
                        tRequestTimer = null;
                    }
                }

                return bRequestTimedOut;
            }
        }

        /// <summary>
        /// Adds the items whose titles are not held yet. Stored items are brought in first, so an
        /// item is never stored twice. Returns the items added, which are stored here.
        /// </summary>
        List<FeedItem> MergeFeedItems(List<FeedItem> filItems)
        {
            List<FeedItem> filNewItems = new List<FeedItem>();

            if (!ItemsLoaded)
                App.MainView.GetItemSettings(Id, null);

            foreach (FeedItem fiItem in filItems)
            {
                if (ficItems.Contains(fiItem) || filNewItems.Contains(fiItem))
                    continue;

                filNewItems.Add(fiItem);
            }

            foreach (FeedItem fiItem in filNewItems)
            {
                AddFeedItem(fiItem, false, -1);
            }

            App.MainView.UpdateFeedItem(filNewItems);
            ItemsLoaded = true;

            RdsDebug.Log("Feed.MergeFeedItems: " + sUrl + " " + filItems.Count + " items, " + filNewItems.Count + " new.");
            return filNewItems;
        }

        /// <summary>
        /// Ends the download on the UI thread: sets the status, counts the new items unread and
        /// raises Loaded. A cancelled download leaves no failure text.
        /// </summary>
        void LoadFeedComplete(HttpWebRequest hwrDone, Exception exError, List<FeedItem> filNewItems)
        {
            string sError = null;
            bool bTimedOut = EndRequest(hwrDone);

            if (exError != null)
            {
                if (bTimedOut)
                {
                    sError = MiveRex.Resource.FeedRequestTimedOut;
                    exError = new WebException(sError, exError, WebExceptionStatus.Timeout, null);
                }
                else if (!(exError is WebException && ((WebException)exError).Status == WebExceptionStatus.RequestCanceled))
                {
                    sError = MiveRex.Resource.FeedRequestError;
                }
            }

            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                sRequestError = sError;
                Updating = false;

                if (exError == null)
                {
                    NotifyPropertyChanged("LastUpdated");

                    if (filNewItems.Count > 0)
                        SetUnreadCount(iUnreadCount + filNewItems.Count);
                }

                EventHandler<FeedItemsLoadedEventArgs> ehLoaded = Loaded;
                if (ehLoaded != null)
                    ehLoaded(this, new FeedItemsLoadedEventArgs { Success = (exError == null), Error = exError });
            });
        }
        #endregion

        #region ParseFeed
        /// <summary>
        /// Reads an RSS 1.0, RSS 2.0 or Atom document into new items, in document order, each
        /// with the current UTC time as download date.
        /// </summary>
        static List<FeedItem> ParseFeed(Stream sFeed, out FeedType ftType)
        {
            XDocument xdFeed = null;
            XElement xeRoot = null;
            IEnumerable<XElement> ieItems = null;
            List<FeedItem> filItems = new List<FeedItem>();
            DateTime dtDownloaded = DateTime.UtcNow;
            FeedItem fiItem = null;

            XmlReaderSettings xrsSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore };
            using (XmlReader xrFeed = XmlReader.Create(sFeed, xrsSettings))
            {
                xdFeed = XDocument.Load(xrFeed);
            }

            xeRoot = xdFeed.Root;
            switch (xeRoot.Name.LocalName)
            {
                case "rss":
                    ftType = FeedType.RSS20;
                    ieItems = xeRoot.Elements("channel").Elements("item");
                    break;

                case "RDF":
                    ftType = FeedType.RSS10;
                    ieItems = xeRoot.Elements().Where(xe => xe.Name.LocalName == "item");
                    break;

                case "feed":
                    ftType = FeedType.Atom;
                    ieItems = xeRoot.Elements(xeRoot.Name.Namespace + "entry");
                    break;

                default:
                    throw new FormatException("Not a feed: " + xeRoot.Name);
            }

            foreach (XElement xeItem in ieItems)
            {
                fiItem = (ftType == FeedType.Atom) ? ParseAtomEntry(xeItem) : ParseRssItem(xeItem);

                // As with the reader service's items: an item with neither title nor summary is
                // dropped, a missing title is taken from the summary text, and a missing summary
                // becomes a link.
                if (string.IsNullOrEmpty(fiItem.Title) && string.IsNullOrEmpty(fiItem.Summary))
                    continue;

                if (string.IsNullOrEmpty(fiItem.Title))
                {
                    string sStripped = Rds.Utilities.Parsing.StripMarkup(fiItem.Summary, false) ?? string.Empty;
                    fiItem.Title = sStripped.Substring(0, Math.Min(20, sStripped.Length));
                }

                if (string.IsNullOrEmpty(fiItem.Summary) && !string.IsNullOrEmpty(fiItem.Link))
                    fiItem.Summary = string.Format("<a href=\"{0}\">{0}</a>", fiItem.Link);

                fiItem.Summary = Rds.Utilities.Parsing.EncodeUnicode(fiItem.Summary) ?? string.Empty;
                fiItem.DownloadDate = dtDownloaded;
                filItems.Add(fiItem);
            }

            return filItems;
        }

        /// <summary>
        /// An RSS 2.0 item, or an RSS 1.0 item in its own namespace. content:encoded takes the
        /// place of the description, pubDate (RFC 822) comes before dc:date (ISO 8601).
        /// </summary>
        static FeedItem ParseRssItem(XElement xeItem)
        {
            XNamespace xnItem = xeItem.Name.Namespace;
            FeedItem fiItem = new FeedItem();
            XElement xeGuid = null;
            XElement xeEnclosure = null;
            string sDate = null;

            fiItem.Title = CleanTitle(ElementText(xeItem.Element(xnItem + "title")));
            fiItem.Link = ElementText(xeItem.Element(xnItem + "link")).Trim();

            if (string.IsNullOrEmpty(fiItem.Link))
            {
                xeGuid = xeItem.Element(xnItem + "guid");
                if (xeGuid != null && (string)xeGuid.Attribute("isPermaLink") != "false")
                    fiItem.Link = xeGuid.Value.Trim();
            }

            fiItem.Summary = ElementText(xeItem.Element(xnItem + "description"));
            if (xeItem.Element(xnContent + "encoded") != null)
                fiItem.Summary = ElementText(xeItem.Element(xnContent + "encoded"));

            sDate = ElementText(xeItem.Element(xnItem + "pubDate"));
            if (string.IsNullOrEmpty(sDate))
                sDate = ElementText(xeItem.Element(xnDublinCore + "date"));
            fiItem.PubDate = ParseDate(sDate);

            // RSS 2.0 gives the enclosure a url attribute, the RSS 1.0 module an rdf:resource.
            xeEnclosure = xeItem.Elements().FirstOrDefault(xe => xe.Name.LocalName == "enclosure");
            if (xeEnclosure != null)
            {
                XAttribute xaUrl = xeEnclosure.Attributes().FirstOrDefault(xa => xa.Name.LocalName == "url" || xa.Name.LocalName == "resource");
                if (xaUrl != null)
                    fiItem.Media = xaUrl.Value.Trim();
            }

            return fiItem;
        }

        /// <summary>
        /// An Atom 1.0 or 0.3 entry. content takes the place of summary; published (issued) comes
        /// before updated (modified); the alternate link is the link and an enclosure link the
        /// media.
        /// </summary>
        static FeedItem ParseAtomEntry(XElement xeEntry)
        {
            XNamespace xnAtom = xeEntry.Name.Namespace;
            FeedItem fiItem = new FeedItem();
            string sRel = null;
            string sDate = null;

            fiItem.Title = CleanTitle(AtomText(xeEntry.Element(xnAtom + "title")));

            fiItem.Summary = AtomText(xeEntry.Element(xnAtom + "summary"));
            if (xeEntry.Element(xnAtom + "content") != null && xeEntry.Element(xnAtom + "content").Attribute("src") == null)
                fiItem.Summary = AtomText(xeEntry.Element(xnAtom + "content"));

            foreach (XElement xeLink in xeEntry.Elements(xnAtom + "link"))
            {
                sRel = (string)xeLink.Attribute("rel") ?? "alternate";
                if (sRel == "alternate" && string.IsNullOrEmpty(fiItem.Link))
                    fiItem.Link = ((string)xeLink.Attribute("href") ?? string.Empty).Trim();
                else if (sRel == "enclosure" && string.IsNullOrEmpty(fiItem.Media))
                    fiItem.Media = ((string)xeLink.Attribute("href") ?? string.Empty).Trim();
            }

            sDate = ElementText(xeEntry.Element(xnAtom + "published"));
            if (string.IsNullOrEmpty(sDate))
                sDate = ElementText(xeEntry.Element(xnAtom + "issued"));
            if (string.IsNullOrEmpty(sDate))
                sDate = ElementText(xeEntry.Element(xnAtom + "updated"));
            if (string.IsNullOrEmpty(sDate))
                sDate = ElementText(xeEntry.Element(xnAtom + "modified"));
            fiItem.PubDate = ParseDate(sDate);

            return fiItem;
        }

        static string ElementText(XElement xeElement)
        {
            return xeElement == null ? string.Empty : xeElement.Value;
        }

        /// <summary>
        /// An Atom text construct: xhtml content is kept as markup, text and html as their text.
        /// </summary>
        static string AtomText(XElement xeElement)
        {
            XElement xeDiv = null;

            if (xeElement == null)
                return string.Empty;

            if ((string)xeElement.Attribute("type") == "xhtml")
            {
                xeDiv = xeElement.Elements().FirstOrDefault();
                if (xeDiv != null)
                    return string.Concat(xeDiv.Nodes().Select(xn => xn.ToString(SaveOptions.DisableFormatting)));
            }

            return xeElement.Value;
        }

        static string CleanTitle(string sTitle)
        {
            sTitle = Rds.Utilities.Parsing.StripMarkup(sTitle, false) ?? string.Empty;
            return WebUtility.HtmlDecode(sTitle).Trim();
        }
        #endregion

        #region Dates
        /// <summary>
        /// Reads an RFC 822 date, as RSS writes them, or an ISO 8601 date, as Atom and dc:date
        /// write them, into UTC. Returns MinValue, the unknown date, when neither fits.
        /// </summary>
        static DateTime ParseDate(string sDate)
        {
            DateTime dtDate;
            DateTimeOffset dtoDate;

            if (string.IsNullOrWhiteSpace(sDate))
                return DateTime.MinValue;

            if (TryParseRfc822Date(sDate, out dtDate))
                return dtDate;

            if (DateTimeOffset.TryParse(sDate.Trim(), CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AllowWhiteSpaces, out dtoDate))
                return dtoDate.UtcDateTime;

            return DateTime.MinValue;
        }

        /// <summary>
        /// [day-name ","] day month year hh:mm[:ss] [zone], where the zone is +hhmm or -hhmm, UT,
        /// GMT, Z or a North American name. Two-digit years below 50 are taken as 20xx.
        /// </summary>
        static bool TryParseRfc822Date(string sDate, out DateTime dtDate)
        {
            string[] saParts = null;
            string[] saTime = null;
            string sZone = null;
            int iDay, iMonth, iYear, iHour, iMinute, iSecond = 0;
            int iOffset = 0;

            dtDate = DateTime.MinValue;

            sDate = sDate.Trim();
            if (sDate.IndexOf(',') >= 0)
                sDate = sDate.Substring(sDate.IndexOf(',') + 1);

            saParts = sDate.Split(new char[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (saParts.Length < 4 || saParts[1].Length < 3)
                return false;

            iMonth = Array.IndexOf(saMonths, saParts[1].Substring(0, 3).ToLowerInvariant()) + 1;
            saTime = saParts[3].Split(':');
            if (iMonth < 1 ||
                !int.TryParse(saParts[0], NumberStyles.None, CultureInfo.InvariantCulture, out iDay) ||
                !int.TryParse(saParts[2], NumberStyles.None, CultureInfo.InvariantCulture, out iYear) ||
                saTime.Length < 2 ||
                !int.TryParse(saTime[0], NumberStyles.None, CultureInfo.InvariantCulture, out iHour) ||
                !int.TryParse(saTime[1], NumberStyles.None, CultureInfo.InvariantCulture, out iMinute) ||
                (saTime.Length > 2 && !int.TryParse(saTime[2], NumberStyles.None, CultureInfo.InvariantCulture, out iSecond)))
                return false;

            if (iYear < 100)
                iYear += (iYear < 50) ? 2000 : 1900;

            sZone = (saParts.Length > 4) ? saParts[4].Replace(":", "").ToUpperInvariant() : "GMT";
            if ((sZone[0] == '+' || sZone[0] == '-') && sZone.Length == 5 &&
                int.TryParse(sZone.Substring(1), NumberStyles.None, CultureInfo.InvariantCulture, out iOffset))
            {
                iOffset = ((iOffset / 100) * 60 + (iOffset % 100)) * (sZone[0] == '-' ? -1 : 1);
            }
            else
            {
                switch (sZone)
                {
                    case "EDT": iOffset = -4 * 60; break;
                    case "EST": case "CDT": iOffset = -5 * 60; break;
                    case "CST": case "MDT": iOffset = -6 * 60; break;
                    case "MST": case "PDT": iOffset = -7 * 60; break;
                    case "PST": iOffset = -8 * 60; break;
                    default: iOffset = 0; break;
                }
            }

            try
            {
                dtDate = new DateTime(iYear, iMonth, iDay, iHour, iMinute, iSecond, DateTimeKind.Utc).AddMinutes(-iOffset);
            }
            catch (ArgumentOutOfRangeException)
            {
                return false;
            }

            return true;
        }
        #endregion

        #region GetSettings()
        /// <summary>
        /// Reads a feed written by SaveSettings, which starts with its own format version. The
        /// stored id is taken only with bReadId; otherwise the caller has set Id from where the
        /// feed is stored. Streams older than version 2 (the V1 export) carry the items as well,
        /// with their read and starred flags. Returns false for a damaged stream.
        /// </summary>
        public bool GetSettings(BinaryReader brReader, bool bReadId)
        {
            float fVersion;
            int iStoredId, iCount, i;
            FeedItem fiItem = null;

            if (brReader == null)
                return false;

            try
            {
                fVersion = brReader.ReadSingle();

                iStoredId = brReader.ReadInt32();
                if (bReadId)
                    Id = iStoredId;

                sName = brReader.ReadString();
                sUrl = brReader.ReadString();
                sCategoryName = brReader.ReadString();
                sCategoryPath = brReader.ReadString();
                sSortPos = brReader.ReadString();
                sLanguage = brReader.ReadString();
                FeedType = (FeedType)brReader.ReadInt32();
                dtLastUpdated = new DateTime(brReader.ReadInt64());
                dtLastGoogleUpdated = new DateTime(brReader.ReadInt64());
                iUnreadCount = brReader.ReadInt32();

                if (fVersion < 2)
                {
                    iCount = brReader.ReadInt32();
                    for (i = 0; i < iCount; i++)
                    {
                        fiItem = new FeedItem();
                        if (!fiItem.GetSettings(brReader, fVersion, null))
                            return false;

                        AddFeedItem(fiItem);
                    }
                }
            }
            catch (Exception ex)
            {
                RdsDebug.Log("Feed.GetSettings: Exception - " + ex.ToString());
                return false;
            }

            return true;
        }
        #endregion

        #region SaveSettings()
        /// <summary>
        /// Writes the version, then id, name, url, category name and path, sort position,
        /// language, feed type, the two update times and the unread count. Below version 2 the
        /// items held follow, each in that version's item layout.
        /// </summary>
        public bool SaveSettings(BinaryWriter bwWriter, float fVersion)
        {
            List<FeedItem> filItems = null;

            if (bwWriter == null)
                return false;

            try
            {
                bwWriter.Write(fVersion);
                bwWriter.Write(Id);
                bwWriter.Write(sName ?? string.Empty);
                bwWriter.Write(sUrl ?? string.Empty);
                bwWriter.Write(sCategoryName);
                bwWriter.Write(sCategoryPath ?? string.Empty);
                bwWriter.Write(sSortPos);
                bwWriter.Write(sLanguage ?? string.Empty);
                bwWriter.Write((int)FeedType);
                bwWriter.Write(dtLastUpdated.Ticks);
                bwWriter.Write(dtLastGoogleUpdated.Ticks);
                bwWriter.Write(iUnreadCount);

                if (fVersion < 2)
                {
                    filItems = ficItems.Where(fi => !fi.IsContinuation).ToList();
                    bwWriter.Write(filItems.Count);
                    foreach (FeedItem fiItem in filItems)
                    {
                        if (!fiItem.SaveSettings(bwWriter, fVersion))
                            return false;
                    }
                }
            }
            catch (Exception ex)
            {
                RdsDebug.Log("Feed.SaveSettings: Exception - " + ex.ToString());
                return false;
            }

            return true;
        }
        #endregion

        #region Equality and Order
        /// <summary>
        /// Feeds are the same feed when their Urls match. A category header matches only the
        /// header of the same category.
        /// </summary>
        public bool Equals(Feed other)
        {
            if (other == null)
                return false;

            if (IsCategory || other.IsCategory)
                return IsCategory == other.IsCategory && string.Equals(sName, other.sName) && string.Equals(sUrl, other.sUrl);

            return string.Equals(sUrl, other.sUrl);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Feed);
        }

        public override int GetHashCode()
        {
            return sUrl == null ? 0 : sUrl.GetHashCode();
        }

        /// <summary>
        /// By sort position, compared as text.
        /// </summary>
        public int CompareTo(Feed other)
        {
            return string.CompareOrdinal(sSortPos, other.sSortPos);
        }
        #endregion

        public override string ToString()
        {
            return "Feed " + Id + ", " + sSortPos + ", " + sCategoryName + ", " + sName + ", " + sUrl;
        }

        #region Dispose
        /// <summary>
        /// Cancels the download and lets go of the items' notices.
        /// </summary>
        public void Dispose()
        {
            CancelLoadFeed();

            foreach (FeedItem fiItem in ficItems.ToList())
            {
                fiItem.PropertyChanged -= fiItem_PropertyChanged;
            }
        }
        #endregion
    }
}
