using System;
using System.IO;
using System.Text;
using Rds.Diagnostics;

namespace BrarotecRSS.Syndication
{
    /// <summary>
    /// One row of the feed table's index: the feed's id, its sort position and its category. The
    /// feed itself is stored in Feed{FeedId}/Settings.dat.
    /// </summary>
    public class FeedIndex : IComparable<FeedIndex>
    {
        #region Public Properties

        public int FeedId
        {
            get;
            set;
        }

        /// <summary>
        /// Zero-padded digits, so that a text compare follows the numeric order.
        /// </summary>
        public string SortPos
        {
            get
            {
                return sSortPos;
            }
            set
            {
                sSortPos = value ?? string.Empty;
            }
        }

        public string Category
        {
            get
            {
                return sCategory;
            }
            set
            {
                sCategory = value ?? string.Empty;
            }
        }

        #endregion

        #region Private Vars

        private string sSortPos = string.Empty;

        private string sCategory = string.Empty;

        #endregion

        public FeedIndex()
        {
            // default
            FeedId = -1;
        }

        public FeedIndex(Feed fFeed)
            : this()
        {
            Copy(fFeed);
        }

        #region Copy
        /// <summary>
        /// Takes the feed's id, sort position and category.
        /// </summary>
        public void Copy(Feed fFeed)
        {
            FeedId = fFeed.Id;
            SortPos = fFeed.SortPos;
            Category = fFeed.CategoryName;
        }
        #endregion

        #region CompareTo Implementation
        /// <summary>
        /// Entries of the same feed compare equal, so one feed never gets two rows. Other entries
        /// sort by sort position as text, then by feed id.
        /// </summary>
        public int CompareTo(FeedIndex other)
        {
            int iCompare;

            if (FeedId == other.FeedId)
                return 0;

            iCompare = string.CompareOrdinal(sSortPos, other.sSortPos);
            if (iCompare != 0)
                return iCompare;

            return FeedId.CompareTo(other.FeedId);
        }
        #endregion

        #region GetSettings()
        /// <summary>
        /// Reads one entry written by SaveSettings. The entry is read as one length-prefixed block,
        /// so an entry whose content is damaged is still passed over whole and false is returned;
        /// the next entry then reads from its own start. A stream that ends inside an entry, or a
        /// negative length, throws an IOException, which the table takes as a damaged index. The
        /// layout is the same for every version.
        /// </summary>
        public bool GetSettings(BinaryReader brReader, float fVersion)
        {
            byte[] baEntry = null;
            int iLength;

            if (brReader == null)
                return false;

            iLength = brReader.ReadInt32();
            if (iLength < 0)
                throw new IOException("FeedIndex entry length " + iLength);

            baEntry = brReader.ReadBytes(iLength);
            if (baEntry.Length != iLength)
                throw new EndOfStreamException("FeedIndex entry cut off");

            try
            {
                using (BinaryReader brEntry = new BinaryReader(new MemoryStream(baEntry), Encoding.UTF8))
                {
                    FeedId = brEntry.ReadInt32();
                    SortPos = brEntry.ReadString();
                    Category = brEntry.ReadString();
                }
            }
            catch (Exception ex)
            {
                RdsDebug.Log("FeedIndex.GetSettings: Exception - " + ex.ToString());
                return false;
            }

            return FeedId >= 0;
        }
        #endregion

        #region SaveSettings()
        /// <summary>
        /// Writes the entry as its byte length followed by id, sort position and category.
        /// </summary>
        public bool SaveSettings(BinaryWriter bwWriter, float fVersion)
        {
            if (bwWriter == null)
                return false;

            try
            {
                using (MemoryStream msEntry = new MemoryStream())
                {
                    using (BinaryWriter bwEntry = new BinaryWriter(msEntry, Encoding.UTF8, true))
                    {
                        bwEntry.Write(FeedId);
                        bwEntry.Write(sSortPos);
                        bwEntry.Write(sCategory);
                    }

                    bwWriter.Write((int)msEntry.Length);
                    bwWriter.Write(msEntry.ToArray());
                }
            }
            catch (Exception ex)
            {
                RdsDebug.Log("FeedIndex.SaveSettings: Exception - " + ex.ToString());
                return false;
            }

            return true;
        }
        #endregion

        public override string ToString()
        {
            return "FeedIndex " + FeedId + ", " + sSortPos + ", " + sCategory;
        }
    }
}
