using System;
using System.IO;
using Rds.Diagnostics;

namespace BrarotecRSS.Syndication
{
    /// <summary>
    /// One row of the item table's index: which feed the item belongs to, its id, its date and its
    /// read, starred, liked and shared flags. From format 2.21 on the flags are kept only here.
    /// The item itself is stored in Feed{FeedId}/Item{FeedItemId}.dat.
    /// </summary>
    public class FeedItemIndex : IComparable<FeedItemIndex>
    {
        #region Public Properties

        public int FeedId
        {
            get;
            set;
        }

        public int FeedItemId
        {
            get;
            set;
        }

        /// <summary>
        /// The item's Date: its publish date, or its download date when it has none.
        /// </summary>
        public DateTime Date
        {
            get;
            private set;
        }

        public TagMask TagFlags
        {
            get;
            set;
        }

        #endregion

        public FeedItemIndex()
        {
            // default
            FeedId = -1;
            FeedItemId = -1;
            Date = DateTime.MinValue;
            TagFlags = TagMask.None;
        }

        /// <summary>
        /// Takes the item's id, date and flags. A feed id of -1 takes the id of the item's parent.
        /// </summary>
        public FeedItemIndex(FeedItem fiItem, int iFeedId)
            : this()
        {
            FeedItemId = fiItem.Id;
            Copy(fiItem, iFeedId);
        }

        #region Copy
        /// <summary>
        /// Refreshes date, flags and feed id from the item; the item id is kept. A feed id of -1
        /// takes the id of the item's parent.
        /// </summary>
        public void Copy(FeedItem fiItem, int iFeedId)
        {
            if (iFeedId != -1)
                FeedId = iFeedId;
            else if (fiItem.Parent != null)
                FeedId = fiItem.Parent.Id;

            Date = fiItem.Date;
            TagFlags = fiItem.TagFlags;
        }
        #endregion

        #region CompareTo Implementation
        /// <summary>
        /// Entries of the same item compare equal, so one item never gets two rows. Other entries
        /// sort newest first, then highest id first, the order the pages are read in.
        /// </summary>
        public int CompareTo(FeedItemIndex other)
        {
            if (FeedItemId == other.FeedItemId)
                return 0;

            if (Date != other.Date)
                return Date > other.Date ? -1 : 1;

            return FeedItemId > other.FeedItemId ? -1 : 1;
        }
        #endregion

        #region GetSettings()
        /// <summary>
        /// Reads one fixed-size entry, which is consumed whole before it is checked. Returns false
        /// for an item id below 1 or a feed id below 0. A stream that ends inside the entry throws
        /// EndOfStreamException and a date out of range ArgumentOutOfRangeException, which the
        /// table takes as a damaged index. The layout is the same for every version.
        /// </summary>
        public bool GetSettings(BinaryReader brReader, float fVersion)
        {
            long lTicks;

            if (brReader == null)
                return false;

            FeedId = brReader.ReadInt32();
            FeedItemId = brReader.ReadInt32();
            lTicks = brReader.ReadInt64();
            TagFlags = (TagMask)brReader.ReadByte();

            Date = new DateTime(lTicks);

            return FeedItemId >= 1 && FeedId >= 0;
        }
        #endregion

        #region SaveSettings()
        public bool SaveSettings(BinaryWriter bwWriter, float fVersion)
        {
            if (bwWriter == null)
                return false;

            try
            {
                bwWriter.Write(FeedId);
                bwWriter.Write(FeedItemId);
                bwWriter.Write(Date.Ticks);
                bwWriter.Write((byte)TagFlags);
            }
            catch (Exception ex)
            {
                RdsDebug.Log("FeedItemIndex.SaveSettings: Exception - " + ex.ToString());
                return false;
            }

            return true;
        }
        #endregion

        public override string ToString()
        {
            return "FeedItemIndex " + FeedId + ", " + FeedItemId + ", " + Date.ToString("o") + ", " + TagFlags;
        }
    }
}
