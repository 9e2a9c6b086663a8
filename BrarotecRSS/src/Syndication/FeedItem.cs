/*
 * Holds one syndication entry as a bindable object and stores it in a versioned binary record.
 * Setters raise PropertyChanged only when a value really changes, and they also raise it for
 * dependent read-only properties such as LastUpdated, ReadBrush and the visibility values. Read,
 * starred, liked and shared states live as bits in one TagMask field. GetSettings and SaveSettings
 * must keep the same field order for each version number. From version 2.21 on, the id, the parent
 * feed and the tags come from a FeedItemIndex instead of the stream. CompareTo sorts newest first
 * and puts continuation markers last.
 */
using System;
using Evvevik.Utilities;
using Evvevik.Diagnostics;
using System.ComponentModel;
using System.Windows.Media;
using System.IO;
using System.Windows;
using BrarotecRSS.UI.Data;
using BrarotecRSS.Common;
using System.IO.IsolatedStorage;

namespace BrarotecRSS.Syndication
{
    /// <summary>
    /// Reports the outcome of loading feed items. A new instance reports failure with no error, so
    /// a handler that never sets Success reads it as failed.
    /// </summary>
    public class FeedItemsLoadedEventArgs : EventArgs
    {
        public Exception Error
        {
            get;
            set;
        }

        public bool Success
        {
            get;
            set;
        }

        public FeedItemsLoadedEventArgs()
            : base()
        {
            // default
            Error = null;
            Success = false;
        }
    }

    /// <summary>
    /// Equality looks only at the title, ignoring case; ordering is by continuation state, then
    /// date, then id.
    /// </summary>
    public class FeedItem : INotifyPropertyChanged, IEquatable<FeedItem>, IComparable<FeedItem>
    {
        #region Public Properties

        /// <summary>
        /// -1 means no id was assigned. CompareTo uses Id as a tie-break only when both items have
        /// an id of zero or more.
        /// </summary>
        public int Id
        {
            get;
            set;
        }

        /// <summary>
        /// During loading this is looked up by feed id through App.MainView.GetFeed. LastUpdatedAll
        /// appends its Name when it is set.
        /// </summary>
        public Feed Parent
        {
            get;
            set;
        }

        #region Feed Id Properties - Helps to follow the feed,item when it expands
        
        public string FeedUrl
        {
            get
            {
                return sFeedUrl;
            }
            set
            {
                // Assigning an equal value raises no event, which avoids needless rebinding in the
                // UI.
                if(sFeedUrl != value)
                {
                    sFeedUrl = value;
                    NotifyPropertyChanged("FeedUrl");
                }
            }
        }

        public string FeedTitle
        {
            get
            {
                return sFeedTitle;
            }
            set
            {
                if(sFeedTitle != value)
                {
                    sFeedTitle = value;
                    NotifyPropertyChanged("FeedTitle");
                }
            }
        }
        #endregion

        #region Global Reader Delta Item Identifier

        public string Identifier
        {
            get
            {
                return sIdentifier;
            }
            set
            {
                if (sIdentifier != value)
                {
                    sIdentifier = value;
                    NotifyPropertyChanged("Identifier");
                }
            }
        }

        #endregion

        #region Title
        public string Title
        {
            get
            {
                return sTitle;
            }
            set
            {
                if (sTitle != value)
                {
                    sTitle = value;
                    NotifyPropertyChanged("Title");
                }
            }
        }
        #endregion

        #region Summary
        public string Summary
        {
            get
            {
                return sSummary;
            }
            set
            {
                if (sSummary != value)
                {
                    sSummary = value;
                    // Image is derived again from each new summary, so it follows Summary. The
                    // derived URL is written to the field directly and raises no event of its own.
                    this.sImage = Parsing.FindImageUrl(this.sSummary);
                    NotifyPropertyChanged("Summary");
                }
            }
        }
        #endregion

        #region Link
        public string Link
        {
            get
            {
                return sLink;
            }
            set
            {
                if (value != sLink)
                {
                    sLink = value;
                    NotifyPropertyChanged("Link");
                }
            }
        }
        #endregion

        #region Media
        public string Media
        {
            get
            {
                return sMedia;
            }
            set
            {
                if (value != sMedia)
                {
                    sMedia = value;
                    NotifyPropertyChanged("Media");
                }
            }
        }
        #endregion

        #region Image
        public string Image
        {
            get
            {
                return sImage;
            }
            set
            {
                if (value != sImage)
                {
                    sImage = value;
                }
            }
        }
        #endregion

        #region PubDate
        public DateTime PubDate
        {
            get
            {
                return dtPubDate;
            }
            set
            {
                if (dtPubDate != value)
                {
                    dtPubDate = value;

                    // LastUpdated text depends on the publication date, so bound views are told to
                    // read it again.
                    UpdateLastUpdated();
                }
            }
        }
        #endregion

        #region Download Date

        public DateTime DownloadDate
        {
            get
            {
                return dtDownloadDate;
            }
            set
            {
                if (dtDownloadDate != value)
                {
                    dtDownloadDate = value;

                    // The download date only affects the LastUpdated text while no publication
                    // date is set, because the publication date takes precedence there.
                    if (PubDate == DateTime.MinValue)
                    {
                        UpdateLastUpdated();
                    }
                }
            }
        }

        #endregion

        #region Date

        public DateTime Date
        {
            get
            {
                // Fallback order: the publication date, then the download date, then the current
                // UTC time. For example, an item with only a download date reports that date.
                if (dtPubDate != DateTime.MinValue)
                    return dtPubDate;

                if (dtDownloadDate != DateTime.MinValue)
                    return dtDownloadDate;

                // An item with neither date gets a new value on every read, so in CompareTo it
                // usually sorts ahead of items that have dates.
                return DateTime.UtcNow;
            }
        }

        #endregion

        #region LastUpdated
        public string LastUpdated
        {
            get
            {
                // Gives the local-time form of the first set date. A continuation marker with no
                // dates shows empty text; any other undated item shows the "unknown" resource
                // string.
                if (PubDate != DateTime.MinValue)
                {
                    return Rds.Utilities.Parsing.FormatDate(PubDate.ToLocalTime(), true);
                }
                else if (DownloadDate != DateTime.MinValue)
                {
                    return Rds.Utilities.Parsing.FormatDate(DownloadDate.ToLocalTime(), true);
                }
                else if (oContinuation != null)
                {
                    return string.Empty;
                }
                else
                    return MiveRex.Resource.LastUpdateUnkown;
            }
        }

        public string LastUpdatedAll
        {
            get
            {
                if (PubDate != DateTime.MinValue)
                {
                    // Unlike LastUpdated, this passes the stored DateTime without converting it to
                    // local time and passes false to FormatDate. When a parent feed is known, the
                    // text becomes "<date> - <feed name>".
                    return Rds.Utilities.Parsing.FormatDate(PubDate, false) + (Parent != null ? " - " + Parent.Name : string.Empty);
                }
                else if (DownloadDate != DateTime.MinValue)
                {
                    return Rds.Utilities.Parsing.FormatDate(DownloadDate, false) + (Parent != null ? " - " + Parent.Name : string.Empty);
                }
                else if (oContinuation != null)
                {
                    return string.Empty;
                }
                else
                    return MiveRex.Resource.LastUpdateUnkown + (Parent != null ? " - " + Parent.Name : string.Empty);
            }
        }
        #endregion

        #region LiteBlue
        public SolidColorBrush AccentText
        {
            get
            {
                return App.MainView.AccentTextBrush;
            }
        }
        #endregion

        #region Read
        #region TagFlags

        public SolidColorBrush ReadBrush
        {
            get
            {
                // Read items use the main view's read brush; unread items use the accent brush.
                if((tmTagFlags & TagMask.Read) == TagMask.Read)
                    return App.MainView.ReadBrush;

                return App.MainView.AccentBrush;
            }
        }


        TagMask tmTagFlags;

        public TagMask TagFlags
        {
            get
            {
                return tmTagFlags;
            }
            set
            {
                // XOR keeps only the bits that differ. For example, old Read|Starred and new Read
                // give Starred, so only the starred notifications are raised.
                TagMask tmChangedFlags = tmTagFlags ^ value;

                if(tmChangedFlags != TagMask.None)
                {
                    // The new value is stored before any event is raised, so handlers read the
                    // updated flags.
                    tmTagFlags = value;

                    // Each changed bit raises the same notifications as its own bool setter, so
                    // bindings react the same whichever path sets them.
                    if ((tmChangedFlags & TagMask.Read) == TagMask.Read)
                    {
                        NotifyPropertyChanged("IsRead");
                        NotifyPropertyChanged("ReadBrush");
                        NotifyPropertyChanged("UnreadVisibility");
                    }

                    if ((tmChangedFlags & TagMask.Starred) == TagMask.Starred)
                    {
                        NotifyPropertyChanged("IsStarred");
                        NotifyPropertyChanged("StarredVisibility");
                    }

                    if ((tmChangedFlags & TagMask.Liked) == TagMask.Liked)
                    {
                        NotifyPropertyChanged("IsLiked");
                    }

                    if ((tmChangedFlags & TagMask.Shared) == TagMask.Shared)
                    {
                        NotifyPropertyChanged("IsShared");
                    }
                }
            }
        }

        public bool IsRead
        {
            get
            {
                return (tmTagFlags & TagMask.Read) == TagMask.Read;
            }
            set
            {
                // The comparisons run left to right: the current bit state is compared with value,
                // and only a real change flips the bit and raises events.
                if ((tmTagFlags & TagMask.Read) == TagMask.Read != value)
                {
                    if (value)
                        tmTagFlags |= TagMask.Read;
                    else
                        tmTagFlags &= ~TagMask.Read;

                    // A FeedItemCollection that added this item listens for IsRead and IsStarred
                    // and then calls App.MainView.UpdateFeedItemIndex, so these names trigger the
                    // index save.
                    NotifyPropertyChanged("IsRead");
                    NotifyPropertyChanged("ReadBrush");
                    NotifyPropertyChanged("UnreadVisibility");
                }
            }
        }

        public Visibility UnreadVisibility
        {
            get
            {
                if ((tmTagFlags & TagMask.Read) == TagMask.Read)
                    return Visibility.Collapsed;

                return Visibility.Visible;
            }
        }

        public bool IsStarred
        {
            get
            {
                return (tmTagFlags & TagMask.Starred) == TagMask.Starred;
            }
            set
            {
                if ((tmTagFlags & TagMask.Starred) == TagMask.Starred != value)
                {
                    if (value)
                        tmTagFlags |= TagMask.Starred;
                    else
                        tmTagFlags &= ~TagMask.Starred;

                    NotifyPropertyChanged("IsStarred");
                    NotifyPropertyChanged("StarredVisibility");
                }
            }
        }

        public Visibility StarredVisibility
        {
            get
            {
                if ((tmTagFlags & TagMask.Starred) == TagMask.Starred)
                    return Visibility.Visible;

                return Visibility.Collapsed;
            }
        }

        public bool IsShared
        {
            get
            {
                return (tmTagFlags & TagMask.Shared) == TagMask.Shared;
            }
            set
            {
                if ((tmTagFlags & TagMask.Shared) == TagMask.Shared != value)
                {
                    if (value)
                        tmTagFlags |= TagMask.Shared;
                    else
                        tmTagFlags &= ~TagMask.Shared;

                    NotifyPropertyChanged("IsShared");
                }
            }
        }

        public bool IsLiked
        {
            get
            {
                return (tmTagFlags & TagMask.Liked) == TagMask.Liked;
            }
            set
            {
                if ((tmTagFlags & TagMask.Liked) == TagMask.Liked != value)
                {
                    if (value)
                        tmTagFlags |= TagMask.Liked;
                    else
                        tmTagFlags &= ~TagMask.Liked;

                    NotifyPropertyChanged("IsLiked");
                }
            }
        }
        #endregion
        #endregion

        #region IsContinuation
        /// <summary>
        /// An item with a continuation payload is a marker that stands for more items to load, not
        /// for a real entry.
        /// </summary>
        public bool IsContinuation
        {
            get
            {
                return oContinuation != null;
            }
        }

        #endregion
        #region Continuation

        /// <summary>
        /// Holds either a string or a FeedContinuation, depending on App.MainView.GoogleReaderMode.
        /// SaveSettings writes only these two types.
        /// </summary>
        public object Continuation
        {
            get
            {
                return oContinuation;
            }
            set
            {
                if(oContinuation != value)
                {
                    oContinuation = value;

                    NotifyPropertyChanged("Continuation");
                    // ContinuationVisibility is computed from the same field, so it is raised
                    // together with Continuation.
                    NotifyPropertyChanged("ContinuationVisibility");
                }
            }
        }

        public Visibility ContinuationVisibility
        {
            get
            {
                if(oContinuation != null)
                    return Visibility.Visible;

                return Visibility.Collapsed;
            }
        }

        #endregion
        #endregion

        #region Private Vars
        #region Feed Id Properties

        private string sFeedUrl = string.Empty;

        private string sFeedTitle = string.Empty;

        #endregion

        private string sIdentifier = string.Empty;

        private string sTitle = string.Empty;

        private string sSummary = string.Empty;

        private string sLink = string.Empty;

        private string sLastUpdated = string.Empty;

        private string sMedia = string.Empty;

        private string sImage = string.Empty;

        private object oContinuation;

        private DateTime dtPubDate = DateTime.MinValue;

        private DateTime dtDownloadDate = DateTime.MinValue;
        #endregion

        #region Events
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        /// <summary>
        /// Id starts at -1, so CompareTo does not use it to break ties until a real id is assigned.
        /// </summary>
        public FeedItem()
            : base()
        {
            // default
            Id = -1;
            Parent = null;
            sTitle = string.Empty;
            sSummary = string.Empty;
            sLink = string.Empty;
            sMedia = string.Empty;

            dtPubDate = DateTime.MinValue;
            dtDownloadDate = DateTime.MinValue;

            sLastUpdated = string.Empty;

            tmTagFlags = TagMask.None;
        }

        public override string ToString()
        {
            // Debug form such as "1, <date text>, <title>", where the leading 1 means read.
            return (IsRead ? "1, " : "0, ") + LastUpdated + ", " + this.Title;
        }

        #region IEquatable<FeedItem> Members

        public bool Equals(FeedItem other)
        {
            // Two items whose titles differ only in letter case are equal, whatever their link,
            // date or feed.
            return sTitle.Equals(other.Title, StringComparison.OrdinalIgnoreCase);
        }

        #endregion

        #region Copy
        /// <summary>
        /// Copies content, dates and tags. Id, Parent, Identifier, FeedUrl, FeedTitle, Continuation
        /// and the derived Image field are left as they were.
        /// </summary>
        public void Copy(FeedItem fiItem)
        {
            this.sTitle = fiItem.sTitle;
            this.sSummary = fiItem.sSummary;
            this.sLink = fiItem.sLink;
            this.sMedia = fiItem.sMedia;

            this.dtPubDate = fiItem.dtPubDate;
            this.dtDownloadDate = fiItem.dtDownloadDate;

            this.sLastUpdated = fiItem.sLastUpdated;

            this.tmTagFlags = fiItem.tmTagFlags;

            // A null property name tells bindings that every property changed. The event is raised
            // on the UI dispatcher thread: directly if already there, otherwise queued with
            // BeginInvoke.
            if (Deployment.Current.Dispatcher.CheckAccess())
            {
                NotifyPropertyChanged(null);
            }
            else
            {
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    NotifyPropertyChanged(null);
                });
            }
        }

        #endregion

        #region NotifyPropertyChanged
        void NotifyPropertyChanged(string sProperty)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(sProperty));
        }
        #endregion
        #region CompareTo Implementation

        /// <summary>
        /// Continuation markers always sort after normal items. Otherwise a later Date sorts first,
        /// and equal dates order by ascending Id. For example, dates equal with ids 3 and 7 put 3
        /// first; if either id is -1, the result is 0.
        /// </summary>
        public int CompareTo(FeedItem other)
        {
            if (IsContinuation != other.IsContinuation)
            {
                if (IsContinuation)
                    return 1;

                return -1;
            }

            if (Date == other.Date)
            {
                if (Id >= 0 && other.Id >= 0 && Id != other.Id)
                {
                    if (Id > other.Id)
                        return 1;
                    else
                        return -1;
                }
                else
                    return 0;
            }
            else if (Date > other.Date)
                return -1;

            return 1;
        }
        #endregion
        #region GetSettings()
        /// <summary>
        /// Reads fields in the order SaveSettings writes them for the same fVersion. Any read past
        /// the end or bad data leaves the fields read so far set and returns false.
        /// </summary>
        public bool GetSettings(BinaryReader brReader, float fVersion, FeedItemIndex fiiIndex)
        {
            Boolean bIsContinuation = false;
            int iParentId = -1;

            FeedItemMaskV21 fimTags = FeedItemMaskV21.None;

            if (brReader == null)
                return false;

            try
            {
                // Records older than version 2 have no id or continuation header and begin with
                // the title.
                if (fVersion >= 2)
                {
                    // From 2.21 on, the id and parent come from the index entry instead of the
                    // stream, so fiiIndex must describe this item.
                    if(fVersion >= 2.21F)
                    {
                        Id = fiiIndex.FeedItemId;

                        if (fiiIndex.FeedId >= 0)
                            Parent = App.MainView.GetFeed(fiiIndex.FeedId);
                    }
                    else
                    {
                        Id = brReader.ReadInt32();

                        iParentId = brReader.ReadInt32();

                        if (iParentId >= 0)
                            Parent = App.MainView.GetFeed(iParentId);
                    }

                    // This flag records whether the item is a continuation marker. It mirrors the
                    // IsContinuation write in SaveSettings.
                    bIsContinuation = brReader.ReadBoolean();

                    // The payload form must match the current mode: a string when GoogleReaderMode
                    // is set, otherwise date ticks followed by a feed item id.
                    if (bIsContinuation)
                    {
                        if (App.MainView.GoogleReaderMode)
                        {
                            oContinuation = brReader.ReadString();
                        }
                        else
                        {
                            if (oContinuation == null)
                                oContinuation = new FeedContinuation();

                            ((FeedContinuation)oContinuation).Date = new DateTime(brReader.ReadInt64());

                            ((FeedContinuation)oContinuation).FeedItemId = brReader.ReadInt32();
                        }
                    }
                }

                sTitle = brReader.ReadString();

                sSummary = brReader.ReadString();

                // Same derivation as the Summary setter, done here because the field is assigned
                // directly.
                this.sImage = Parsing.FindImageUrl(this.sSummary);

                sLink = brReader.ReadString();

                // Records older than 2.4 hold a stored last-updated string between the link and
                // the dates.
                if (fVersion < 2.4F)
                    sLastUpdated = brReader.ReadString();

                // The eight bytes are read before the DateTime constructor can reject out-of-range
                // ticks. A bad value therefore falls back to MinValue and leaves the stream
                // aligned for the next field.
                try
                {
                    dtPubDate = new DateTime(brReader.ReadInt64());
                }
                catch
                {
                    dtPubDate = DateTime.MinValue;
                }

                try
                {
                    dtDownloadDate = new DateTime(brReader.ReadInt64());
                }
                catch
                {
                    dtDownloadDate = DateTime.MinValue;
                }

                UpdateLastUpdated();

                // From 2.21 on, the tags are kept only in the index entry.
                if(fVersion >= 2.21F)
                {
                        tmTagFlags = fiiIndex.TagFlags;
                }
                else
                {
                    // Older records hold the tags in the stream. Once decoded, they are copied
                    // into the index so it has them from then on.
                    tmTagFlags = TagMask.None;

                    if (fiiIndex != null)
                        fiiIndex.TagFlags = TagMask.None;

                    if (brReader.ReadBoolean())
                        tmTagFlags |= TagMask.Read;

                    // From version 2.1 up to 2.21, one byte holds starred, liked and shared as
                    // FeedItemMaskV21 bits. Earlier records hold only a starred boolean.
                    if (fVersion >= 2.1F)
                    {
                        fimTags = (FeedItemMaskV21)brReader.ReadByte();

                        if ((fimTags & FeedItemMaskV21.Starred) == FeedItemMaskV21.Starred)
                            tmTagFlags |= TagMask.Starred;

                        if ((fimTags & FeedItemMaskV21.Liked) == FeedItemMaskV21.Liked)
                            tmTagFlags |= TagMask.Liked;

                        if ((fimTags & FeedItemMaskV21.Shared) == FeedItemMaskV21.Shared)
                            tmTagFlags |= TagMask.Shared;
                    }
                    else
                    {
                        if (brReader.ReadBoolean())
                            tmTagFlags |= TagMask.Starred;
                    }

                    if (fiiIndex != null)
                        fiiIndex.TagFlags = tmTagFlags;
                }

                // Media exists from 2.2 on and is the last field of the record.
                if (fVersion >= 2.2F)
                    sMedia = brReader.ReadString();
            }
            catch (Exception ex)
            {
                EvvevikDebug.Log("Feed.GetSettings: Exception - " + ex.ToString());
                return false;
            }

            return true;
        }
        #endregion
        #region SaveSettings()
        /// <summary>
        /// Writes the layout that GetSettings expects for fVersion, so changing either method's
        /// field order breaks reading of existing data.
        /// </summary>
        public bool SaveSettings(BinaryWriter bwWriter, float fVersion)
        {
            FeedItemMaskV21 fimTags = FeedItemMaskV21.None;

            if (bwWriter == null)
                return false;

            try
            {
                if (fVersion >= 2)
                {
                    // Only records older than 2.21 carry the id and parent id; newer versions keep
                    // them in the index.
                    if (fVersion < 2.21F)
                    {
                        bwWriter.Write(this.Id);

                        bwWriter.Write(this.Parent.Id);
                    }

                    bwWriter.Write(IsContinuation);

                    if (IsContinuation)
                    {
                        if (oContinuation is FeedContinuation)
                        {
                            bwWriter.Write(((FeedContinuation)oContinuation).Date.Ticks);
                            bwWriter.Write(((FeedContinuation)oContinuation).FeedItemId);
                        }
                        else if (oContinuation is string)
                        {
                            bwWriter.Write(oContinuation as string);
                        }
                    }
                }

                bwWriter.Write(sTitle);

                bwWriter.Write(sSummary);

                bwWriter.Write(sLink);

                if (fVersion < 2.4F)
                    bwWriter.Write(sLastUpdated);

                // MinValue is written as 0 ticks, which reads back as MinValue, the "not set"
                // value.
                bwWriter.Write(dtPubDate.Ticks);

                bwWriter.Write(dtDownloadDate.Ticks);

                // From 2.21 on, no tag bits are written here; they are stored through the index
                // instead.
                if(fVersion < 2.21F)
                {
                    bwWriter.Write((tmTagFlags & TagMask.Read) == TagMask.Read);

                   if (fVersion >= 2.1F)
                   {
                       fimTags = FeedItemMaskV21.None;

                       if ((tmTagFlags & TagMask.Starred) == TagMask.Starred)
                           fimTags |= FeedItemMaskV21.Starred;

                       if ((tmTagFlags & TagMask.Liked) == TagMask.Liked)
                           fimTags |= FeedItemMaskV21.Liked;

                       if ((tmTagFlags & TagMask.Shared) == TagMask.Shared)
                           fimTags |= FeedItemMaskV21.Shared;

                       bwWriter.Write((byte)fimTags);
                   }
                   else
                   {
                       bwWriter.Write(IsStarred);
                   }
                }

                if (fVersion >= 2.2F)
                    bwWriter.Write(sMedia);
            }
            catch (Exception ex)
            {
                EvvevikDebug.Log("Feed.SaveSettings: Exception - " + ex.ToString());
                return false;
            }

            return true;
        }
        #endregion

        /// <summary>
        /// The text itself is computed on demand by the LastUpdated getter, so raising the event is
        /// enough.
        /// </summary>
        void UpdateLastUpdated()
        {
            NotifyPropertyChanged("LastUpdated");
        }

    }
}
