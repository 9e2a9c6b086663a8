/*
 * Stores feed items in isolated storage as one binary file per item, plus a single index file
 * listing each item's feed id, item id, date and tag flags, and keeps that index as a list in
 * memory. Writes update the list first, then write the item file through SaveFeedItem and the
 * index file through SaveIndex. Reads filter and order the list with LINQ, load each body through
 * GetFeedItem, and drop index entries whose file cannot be read. Initialize must run after
 * construction to fill the list. Many methods take an optional IsolatedStorageFile so that batch
 * operations open the store once and pass it down, while single calls open their own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.IsolatedStorage;
using System.ComponentModel;

using Rds.Diagnostics;

using BrarotecRSS.Syndication;

namespace BrarotecRSS
{
    /// <summary>
    /// Keeps an in-memory index of stored feed items, one FeedItemIndex per item, and mirrors it to
    /// IndexPath. Each item's body lives in its own file "Feed{FeedId}/Item{FeedItemId}.dat".
    /// Public members take lock(this) before touching the index. Once Shutdown is set, most
    /// operations return false or null without doing any work.
    /// </summary>
    public class FeedItemTable
    {
        /// <summary>
        /// Name of the index file at the root of the store. It holds a float version, an Int32
        /// entry count, then each entry's own serialized settings.
        /// </summary>
        private static readonly string IndexPath = "FeedItemIndex.dat";
        /// <summary>
        /// In-memory index, one entry per stored item. After most writes it is re-sorted with
        /// FeedItemIndex.CompareTo before being saved.
        /// </summary>
        private List<FeedItemIndex> fiilIndexes = new List<FeedItemIndex>();

        /// <summary>
        /// While true, SaveIndex reports success without writing, so index changes stay in memory
        /// until a later save runs with this cleared.
        /// </summary>
        public bool PauseIndexUpdates { get; set; }
        /// <summary>
        /// Checked under the lock by almost every operation. Once set, writes return false and
        /// reads return null or an empty list.
        /// </summary>
        public bool Shutdown { get; set; }

        /// <summary>
        /// Number of items per page in the Select methods, before the continuation marker item is
        /// appended.
        /// </summary>
        private int iPageSize = 20;

        /// <summary>
        /// The constructor leaves the index empty; Initialize has to be called to load it from
        /// storage.
        /// </summary>
        public FeedItemTable()
        { this.Shutdown = false; }

        public void Initialize()
        {
            // Cleared here so that the SaveIndex calls after loading actually write to disk.
            this.PauseIndexUpdates = false;

            // Load the index from disk.
            this.GetIndex();
        }

        /// <summary>
        /// Returns the smallest positive id not used by any index entry. Because lock(this) is
        /// reentrant, it can be called from methods already holding the lock.
        /// </summary>
        public int GetAvailableId()
        {
            lock (this)
            {
                // Get our feed item list sorted by ID.
                var fiilSorted = from i in this.fiilIndexes orderby i.FeedItemId select i;

                // Ids start at 1, which is why Select(int) rejects anything below 1.
                int iRetval = 1;

                // Go through each feed item, if any missing ID
                // is found, return it. Default to one larger
                // than the current largest ID value.
                foreach (FeedItemIndex fiiItem in fiilSorted)
                {
                    // Walks the ids in ascending order and stops at the first gap. Ids 1,2,4
                    // return 3; ids 1,2,3 run off the end and return 4; an empty index returns 1.
                    if (fiiItem.FeedItemId != iRetval)
                        return iRetval;

                    iRetval++;
                }

                return iRetval;
            }
        }

        /// <summary>
        /// First step of a rebuild: RebuildAddIndex then appends entries unsorted, and
        /// RebuildSaveIndex sorts and writes them.
        /// </summary>
        public void RebuildClearIndexes()
        {
            this.fiilIndexes.Clear();
        }

        /// <summary>
        /// Reloads the index file like GetIndex, but keeps only entries whose item file still
        /// exists. Any exception is logged, and the list keeps whatever was read before the
        /// failure.
        /// </summary>
        public void RebuildReadValidIndexes()
        {
            float fVersion = -1.0f;
            int i, iCount;
            FeedItemIndex fiiInput = null;

            try
            {
                this.fiilIndexes.Clear();

                using (IsolatedStorageFile myStore = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    // With no index file, the list stays empty and nothing is reported.
                    if (!myStore.FileExists(IndexPath))
                        return;

                    using (IsolatedStorageFileStream myStream = myStore.OpenFile(IndexPath, FileMode.Open))
                    using (BinaryReader myReader = new BinaryReader(myStream))
                    {
                        // The version read from the header is passed to each entry so that it can
                        // parse the layout that version wrote.
                        fVersion = myReader.ReadSingle();
                        iCount = myReader.ReadInt32();
                        for (i = 0; i < iCount; i++)
                        {
                            fiiInput = new FeedItemIndex();
                            if (fiiInput.GetSettings(myReader, fVersion))
                            {
                                // The path pattern matches the one SaveFeedItem writes, so an
                                // entry survives only if its body file is present.
                                if (myStore.FileExists(string.Format("Feed{0}/Item{1}.dat", fiiInput.FeedId, fiiInput.FeedItemId)))
                                    this.fiilIndexes.Add(fiiInput);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            { RdsDebug.Log("FeedItemTable.GetIndex: IsolatedStorageException - " + ex.ToString()); }
        }

        /// <summary>
        /// Appends an index entry built from the item and the given feed id. It returns false if an
        /// equal entry already exists or the table is shutting down.
        /// </summary>
        public bool RebuildAddIndex(FeedItem fiItem, int iFeedId)
        {
            if (fiItem == null)
                return false;

            FeedItemIndex fiiNew = new FeedItemIndex(fiItem, iFeedId);

            // The item is locked before the table, the same order Insert uses.
            lock (fiItem)
            {
                lock (this)
                {
                    // Check for duplicate values.
                    foreach (FeedItemIndex fiiItem in this.fiilIndexes)
                    {
                        // Duplicates are judged with CompareTo, the same comparison the sort uses,
                        // not by id alone.
                        if (this.Shutdown || fiiNew.CompareTo(fiiItem) == 0)
                            return false;
                    }

                    this.fiilIndexes.Add(fiiNew);
                }
            }

            return true;
        }

        /// <summary>
        /// Sorts the entries collected by RebuildAddIndex into CompareTo order before writing the
        /// index file.
        /// </summary>
        public bool RebuildSaveIndex()
        {
            lock (this)
            {
                this.fiilIndexes.Sort();
                return this.SaveIndex();
            }
        }

        /// <summary>
        /// Saves a batch: items with Id -1 get a new id and index entry, and items with a known id
        /// have their index entry refreshed. Both kinds get their file rewritten, and the index is
        /// sorted and saved once at the end.
        /// </summary>
        public bool AddModify(List<FeedItem> filItems, IsolatedStorageFile isfStorage = null)
        {
            if (filItems == null)
                return false;

            FeedItemIndex fiiNew = null;
            lock (this)
            {
                // The two branches do the same work; this one uses the caller's open store instead
                // of opening one.
                if (isfStorage != null)
                {
                    foreach (FeedItem fiItem in filItems)
                    {
                        // Returning here leaves the items handled so far in memory and on disk,
                        // while the index file is not rewritten for this batch.
                        if (this.Shutdown)
                            return false;

                        lock (fiItem)
                        {
                            // Item is new, just add it.
                            if (fiItem.Id == -1)
                            {
                                // New items are recognised by Id -1.
                                fiiNew = new FeedItemIndex(fiItem, -1);
                                // The id is taken before the entry is added, so the next new item
                                // in the batch sees it as used. With ids 1 and 3 stored, two new
                                // items get 2 and then 4.
                                fiiNew.FeedItemId = this.GetAvailableId();

                                // The id is written back to the caller's item, and SaveFeedItem
                                // uses it to build the file name.
                                fiItem.Id = fiiNew.FeedItemId;
                                this.fiilIndexes.Add(fiiNew);

                                this.SaveFeedItem(fiItem, isfStorage);
                            }
                            else
                            {
                                // An item whose id has no index entry is skipped without error.
                                fiiNew = this.Find(fiItem.Id);
                                if (fiiNew != null)
                                {
                                    fiiNew.Copy(fiItem, -1);
                                    this.SaveFeedItem(fiItem, isfStorage);
                                }
                            }
                        }
                    }
                    // Sorting and saving happen once per batch rather than once per item.
                    this.fiilIndexes.Sort();
                    this.SaveIndex(isfStorage);
                }
                else
                {
                    // Same loop as above with a store opened just for this call.
                    using (IsolatedStorageFile myStore = IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        foreach (FeedItem fiItem in filItems)
                        {
                            if (this.Shutdown)
                                return false;

                            lock (fiItem)
                            {
                                // Item is new, just add it.
                                if (fiItem.Id == -1)
                                {
                                    fiiNew = new FeedItemIndex(fiItem, -1);
                                    fiiNew.FeedItemId = this.GetAvailableId();

                                    fiItem.Id = fiiNew.FeedItemId;
                                    this.fiilIndexes.Add(fiiNew);

                                    this.SaveFeedItem(fiItem, myStore);
                                }
                                else
                                {
                                    fiiNew = this.Find(fiItem.Id);
                                    if (fiiNew != null)
                                    {
                                        fiiNew.Copy(fiItem, -1);
                                        this.SaveFeedItem(fiItem, myStore);
                                    }
                                }
                            }
                        }
                        this.fiilIndexes.Sort();
                        this.SaveIndex(myStore);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Adds a single new item. The ID is obtained under the table lock, so two concurrent
        /// Inserts receive different IDs.
        /// </summary>
        public bool Insert(FeedItem fiItem)
        {
            if (fiItem == null)
                return false;

            // The entry is built before any lock is taken; only the id is filled in under the
            // lock.
            FeedItemIndex fiiNew = new FeedItemIndex(fiItem, -1);

            lock (fiItem)
            {
                lock (this)
                {
                    if (this.Shutdown)
                        return false;

                    // GetAvailableId and Add both run inside the same lock, which is what keeps
                    // concurrent inserts from getting the same id.
                    fiiNew.FeedItemId = this.GetAvailableId();
                    fiItem.Id = fiiNew.FeedItemId;
                    this.fiilIndexes.Add(fiiNew);
                    this.fiilIndexes.Sort();

                    // The index file is written before the item file, so for a moment it can list
                    // an item whose body is not yet stored. Readers drop such entries when
                    // GetFeedItem fails.
                    this.SaveIndex();
                    this.SaveFeedItem(fiItem);
                }
            }

            return true; ;
        }

        /// <summary>
        /// Replaces the index entry of an existing item and rewrites its file. It returns false if
        /// the id is unknown.
        /// </summary>
        public bool Update(FeedItem fiItem)
        {
            if (fiItem == null)
                return false;

            FeedItemIndex fiiFind = null;
            lock (this)
            {
                if (this.Shutdown)
                    return false;

                fiiFind = this.Find(fiItem.Id);
                if (fiiFind == null)
                    return false;

                fiiFind.Copy(fiItem, -1);
                // A re-sort is needed because Copy may have changed the item's date, one of the
                // sort keys.
                this.fiilIndexes.Sort();
                this.SaveIndex();
                this.SaveFeedItem(fiItem);
            }

            return true;
        }

        /// <summary>
        /// Batch form of Update that shares one store. It stops with false at the first unknown id.
        /// </summary>
        public bool Update(List<FeedItem> filItems)
        {
            if (filItems == null)
                return false;

            FeedItemIndex fiiFind = null;
            lock (this)
            {
                if (this.Shutdown)
                    return false;

                using (IsolatedStorageFile myStore = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    foreach (FeedItem fiItem in filItems)
                    {
                        fiiFind = this.Find(fiItem.Id);
                        // On this early return, earlier items in the list already have their
                        // entries changed and files written, but the index is neither re-sorted
                        // nor saved.
                        if (fiiFind == null)
                            return false;

                        fiiFind.Copy(fiItem, -1);

                        this.SaveFeedItem(fiItem, myStore);
                    }

                    this.fiilIndexes.Sort();
                    this.SaveIndex(myStore);
                }
            }

            return true;
        }

        /// <summary>
        /// Refreshes only the index entry (such as tag flags) and saves the index; the item file is
        /// not touched.
        /// </summary>
        public bool UpdateIndex(FeedItem fiItem)
        {
            if (fiItem == null)
                return false;

            FeedItemIndex fiiFind = null;
            bool bSort = false;
            lock (this)
            {
                if (this.Shutdown)
                    return false;

                fiiFind = this.Find(fiItem.Id);
                if (fiiFind == null)
                    return false;

                // The sort inputs are the date and the item id, as in FeedItemIndex.CompareTo.
                if (fiItem.Date != fiiFind.Date ||
                    fiItem.Id != fiiFind.FeedItemId)
                {
                    // Only a change to a sort key makes the sort necessary; a flag-only change
                    // keeps the list order.
                    bSort = true;
                }

                fiiFind.Copy(fiItem, -1);

                if (bSort)
                    this.fiilIndexes.Sort();
                this.SaveIndex();
            }

            return true;
        }

        /// <summary>
        /// Removes an item's file and index entry by id, then saves the index. It returns false if
        /// the id is not in the index.
        /// </summary>
        public bool Delete(int iId, IsolatedStorageFile isfStorage = null)
        {
            int iIndex = -1;
            lock (this)
            {
                if (this.Shutdown)
                    return false;

                // The position is needed so that RemoveAt can drop the exact entry whose feed and
                // item ids built the file path.
                iIndex = this.FindIndex(iId);
                if (iIndex == -1)
                    return false;

                // The file is deleted before the entry is removed, using the entry's own feed id
                // to find the directory.
                this.DeleteFeedItem(this.fiilIndexes[iIndex].FeedId,
                    this.fiilIndexes[iIndex].FeedItemId,
                    isfStorage);
                this.fiilIndexes.RemoveAt(iIndex);
                this.SaveIndex(isfStorage);
            }

            return true;
        }

        /// <summary>
        /// Deletes every item belonging to one feed, then saves the index once.
        /// </summary>
        public bool DeleteFeedItems(int iFeedId)
        {
            int i, iCount;
            FeedItemIndex fiiItem = null;

            lock (this)
            {
                if (this.Shutdown)
                    return false;

                using (IsolatedStorageFile myStore = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    for (iCount = this.fiilIndexes.Count, i = 0; i < iCount; i++)
                    {
                        fiiItem = this.fiilIndexes[i];
                        if (fiiItem.FeedId == iFeedId)
                        {
                            this.DeleteFeedItem(fiiItem.FeedId,
                                fiiItem.FeedItemId,
                                myStore);

                            // After RemoveAt the next entry shifts into slot i, so the count and
                            // index are both stepped back to test that slot again. With [A(f1),
                            // B(f1), C(f2)] and feed f1, A goes, then B is tested at slot 0.
                            this.fiilIndexes.RemoveAt(i);
                            iCount--;
                            i--;
                        }
                    }
                    this.SaveIndex(myStore);
                }
            }

            return true;
        }

        /// <summary>
        /// Deletes the listed items by id, scanning the whole index once per item, and saves the
        /// index once. A null list throws from the foreach.
        /// </summary>
        public bool DeleteFeedItems(List<FeedItem> filItems)
        {
            int i, iCount;
            FeedItemIndex fiiItem = null;

            lock (this)
            {
                if (this.Shutdown)
                    return false;

                using (IsolatedStorageFile myStore = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    // The count is kept in a local and reduced on each removal, so it stays
                    // correct across all items of the list.
                    iCount = this.fiilIndexes.Count;
                    foreach (FeedItem fiItem in filItems)
                    {
                        // The inner loop does not stop at the first match; it uses the same
                        // step-back after RemoveAt as the feed-id overload.
                        for (i = 0; i < iCount; i++)
                        {
                            fiiItem = this.fiilIndexes[i];
                            if (fiiItem.FeedItemId == fiItem.Id)
                            {
                                this.DeleteFeedItem(fiiItem.FeedId,
                                    fiiItem.FeedItemId,
                                    myStore);

                                this.fiilIndexes.RemoveAt(i);
                                iCount--;
                                i--;
                            }
                        }
                    }

                    this.SaveIndex(myStore);
                }
            }

            return true;
        }

        /// <summary>
        /// Loads one item by id. If its entry exists but its file cannot be read, the entry is
        /// deleted and null is returned.
        /// </summary>
        public FeedItem Select(int iFeedItemId)
        {
            FeedItem fiRetval = null;

            // Ids below 1 are never assigned by GetAvailableId, so they are rejected without
            // taking the lock.
            if (iFeedItemId < 1)
                return null;

            lock (this)
            {
                if (this.Shutdown)
                    return null;

                var fiilSearch = from i in this.fiilIndexes
                                 where i.FeedItemId == iFeedItemId
                                 select i;
                // Count() and ElementAt(0) each re-run the query over the list; only the first
                // match is used.
                if (fiilSearch.Count() > 0)
                {
                    // The entry's own feed id is used to find the file, since the caller passes
                    // only the item id.
                    fiRetval = this.GetFeedItem(fiilSearch.ElementAt(0).FeedId, fiilSearch.ElementAt(0).FeedItemId);
                    if (fiRetval != null)
                        return fiRetval;

                    // Clean this feed item's index, as the data is missing.
                    this.Delete(fiilSearch.ElementAt(0).FeedItemId);
                }
            }

            return null;
        }

        /// <summary>
        /// Returns one page of items, newest first, for one feed or for all feeds when iFeedId is
        /// -1. It returns null on shutdown or cancellation. When a page fills, a marker item
        /// carrying the next continuation is appended after the items.
        /// </summary>
        public List<FeedItem> Select(int iFeedId, FeedContinuation fcContinuation, bool bPaging = true, int iFeedItemId = -1, BackgroundWorker bwWorker = null)
        {
            FeedItem fiTmp = null;
            List<FeedItem> filRetVal = new List<FeedItem>();
            int iCount = 0;
            bool bFoundItem = false;

            // A null cursor starts from the newest item, since every date and id is below these
            // maximum values.
            if (fcContinuation == null)
                fcContinuation = new FeedContinuation() { Date = DateTime.MaxValue, FeedItemId = int.MaxValue };

            lock (this)
            {
                if (this.Shutdown)
                    return null;
                if (bwWorker != null && bwWorker.CancellationPending)
                    return null;

                // The cursor is exclusive: only items strictly older than (Date, FeedItemId) are
                // taken, ordered by date then id, both descending. Passing back a marker's
                // continuation starts right after the last item returned.
                if (iFeedId == -1)
                {
                    var fiilCandidates = (from i in fiilIndexes where i.Date < fcContinuation.Date || (i.Date == fcContinuation.Date && i.FeedItemId < fcContinuation.FeedItemId) orderby i.Date descending, i.FeedItemId descending select i);
                    using (IsolatedStorageFile myStore = IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        filRetVal = new List<FeedItem>();
                        foreach (FeedItemIndex fiiItem in fiilCandidates)
                        {
                            if (this.Shutdown)
                                return null;
                            if (bwWorker != null && bwWorker.CancellationPending)
                                return null;

                            // GetFeedItem is given the store opened above so that each item in the
                            // page does not open its own.
                            fiTmp = this.GetFeedItem(fiiItem.FeedId, fiiItem.FeedItemId, myStore);
                            if (fiTmp != null)
                            {
                                if (this.Shutdown)
                                    return null;
                                if (bwWorker != null && bwWorker.CancellationPending)
                                    return null;

                                filRetVal.Add(fiTmp);

                                // When iFeedItemId is set, the page is extended until that item
                                // has been loaded, even past the page size.
                                if (iFeedItemId != -1 &&
                                    fiTmp.Id == iFeedItemId)
                                {
                                    bFoundItem = true;
                                }

                                if (bPaging)
                                {
                                    iCount++;
                                    // Here every loaded item counts toward the page. If the target
                                    // item is the 30th, the count is already past 20 when it is
                                    // found, so the page ends right after it.
                                    if (iCount >= this.iPageSize &&
                                        !(iFeedItemId != -1 && bFoundItem == false))
                                    {
                                        // Assign ending marker as the next continuation to call.
                                        filRetVal.Add(new FeedItem() { Continuation = new FeedContinuation() { Date = fiiItem.Date, FeedItemId = fiiItem.FeedItemId } });
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                // The file is missing or unreadable, so the index entry is
                                // dropped. This removes the list element that fiilCandidates is
                                // currently enumerating.
                                Delete(fiiItem.FeedItemId, myStore);
                            }
                        }
                    }
                }
                else // Search for a specific Feed 
                {
                    // Same cursor rule as the all-feeds query, limited to one feed.
                    var fiilCandidates = from i in this.fiilIndexes
                                         where i.FeedId == iFeedId &&
                                                    (i.Date < fcContinuation.Date ||
                                                        (i.Date == fcContinuation.Date &&
                                                        i.FeedItemId < fcContinuation.FeedItemId))
                                         orderby i.Date descending, i.FeedItemId descending
                                         select i;
                    filRetVal = new List<FeedItem>();
                    using (IsolatedStorageFile myStore = IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        foreach (FeedItemIndex fiiItem in fiilCandidates)
                        {
                            if (this.Shutdown)
                                return null;
                            if (bwWorker != null && bwWorker.CancellationPending)
                                return null;

                            fiTmp = this.GetFeedItem(fiiItem.FeedId, fiiItem.FeedItemId, myStore);
                            if (fiTmp != null)
                            {
                                if (this.Shutdown)
                                    return null;
                                if (bwWorker != null && bwWorker.CancellationPending)
                                    return null;

                                filRetVal.Add(fiTmp);
                                if (iFeedItemId != -1 &&
                                    fiTmp.Id == iFeedItemId)
                                {
                                    bFoundItem = true;
                                }

                                // Unlike the all-feeds branch, counting starts only once the
                                // target item (if any) is found. The page then holds everything up
                                // to the target plus 20 items counted from it, the target
                                // included.
                                if (bPaging &&
                                    !(iFeedItemId != -1 && bFoundItem == false))
                                {
                                    iCount++;
                                    if (iCount >= this.iPageSize)
                                    {
                                        // Assign ending marker as the next continuation to call.
                                        filRetVal.Add(new FeedItem() { Continuation = new FeedContinuation() { Date = fiiItem.Date, FeedItemId = fiiItem.FeedItemId } });
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                // Same cleanup as the all-feeds branch: an entry whose file cannot
                                // be read is removed.
                                Delete(fiiItem.FeedItemId, myStore);
                            }
                        }
                    }
                }
            }

            return filRetVal;
        }

        /// <summary>
        /// Pages through items with the Starred flag set, using the same cursor rules as Select.
        /// Paging is always on. On shutdown it returns an empty list, not null.
        /// </summary>
        public List<FeedItem> SelectStarred(FeedContinuation fcContinuation, int iFeedItemId = -1)
        {
            int iCount = 0;
            FeedItem fiTmp = null;
            List<FeedItem> filRetVal = new List<FeedItem>();
            bool bFoundItem = false;

            // The cursor defaults to the newest item, as in Select.
            if (fcContinuation == null)
                fcContinuation = new FeedContinuation() { Date = DateTime.MaxValue, FeedItemId = int.MaxValue };

            lock (this)
            {
                if (this.Shutdown)
                    return filRetVal;

                // Only entries with the Starred bit set are candidates, with the same exclusive
                // date/id cursor and newest-first order.
                var fiilCandidates = from i in this.fiilIndexes
                                     where (i.TagFlags & TagMask.Starred) == TagMask.Starred &&
                                                (i.Date < fcContinuation.Date ||
                                                (i.Date == fcContinuation.Date &&
                                                i.FeedItemId < fcContinuation.FeedItemId))
                                     orderby i.Date descending, i.FeedItemId descending
                                     select i;

                // There is no cancellation check here, and each GetFeedItem call opens its own
                // store.
                filRetVal = new List<FeedItem>();
                foreach (FeedItemIndex fiiItem in fiilCandidates)
                {
                    fiTmp = this.GetFeedItem(fiiItem.FeedId, fiiItem.FeedItemId);
                    if (fiTmp != null)
                    {
                        filRetVal.Add(fiTmp);
                        if (iFeedItemId != -1 &&
                            fiTmp.Id == iFeedItemId)
                        {
                            bFoundItem = true;
                        }

                        iCount++;
                        // Same page rule as the all-feeds Select: the page grows past 20 until the
                        // requested item has been loaded.
                        if (iCount >= this.iPageSize &&
                            !(iFeedItemId != -1 && bFoundItem == false))
                        {
                            // Assign ending marker as the next continuation to call.
                            filRetVal.Add(new FeedItem() { Continuation = new FeedContinuation() { Date = fiiItem.Date, FeedItemId = fiiItem.FeedItemId }, IsStarred = true });
                            break;
                        }
                    }
                    else
                    {
                        Delete(fiiItem.FeedItemId);
                    }
                }
            }

            return filRetVal;
        }

        /// <summary>
        /// Pages through items without the Read flag, using the same cursor and page rules as
        /// SelectStarred, but returns null on shutdown.
        /// </summary>
        public List<FeedItem> SelectUnread(FeedContinuation fcContinuation, int iFeedItemId = -1)
        {
            int iCount = 0;
            FeedItem fiTmp = null;
            List<FeedItem> filRetVal = new List<FeedItem>();
            bool bFoundItem = false;

            if (fcContinuation == null)
                fcContinuation = new FeedContinuation() { Date = DateTime.MaxValue, FeedItemId = int.MaxValue };

            lock (this)
            {
                if (this.Shutdown)
                    return null;

                // Unread means the Read bit is clear in the index entry's TagFlags.
                var fiilCandidates = from i in this.fiilIndexes
                                     where (i.TagFlags & TagMask.Read) != TagMask.Read &&
                                                (i.Date < fcContinuation.Date ||
                                                (i.Date == fcContinuation.Date &&
                                                i.FeedItemId < fcContinuation.FeedItemId))
                                     orderby i.Date descending, i.FeedItemId descending
                                     select i;

                filRetVal = new List<FeedItem>();
                foreach (FeedItemIndex fiiItem in fiilCandidates)
                {
                    fiTmp = this.GetFeedItem(fiiItem.FeedId, fiiItem.FeedItemId);
                    if (fiTmp != null)
                    {
                        filRetVal.Add(fiTmp);
                        if (iFeedItemId != -1 &&
                            fiTmp.Id == iFeedItemId)
                        {
                            bFoundItem = true;
                        }

                        iCount++;
                        // As in SelectStarred, a pending target item keeps the page growing past
                        // 20 until it is loaded.
                        if (iCount >= this.iPageSize &&
                            !(iFeedItemId != -1 && bFoundItem == false))
                        {
                            // Assign ending marker as the next continuation to call.
                            filRetVal.Add(new FeedItem() { Continuation = new FeedContinuation() { Date = fiiItem.Date, FeedItemId = fiiItem.FeedItemId }, IsRead = false });
                            break;
                        }
                    }
                    else
                    {
                        Delete(fiiItem.FeedItemId);
                    }
                }
            }

            return filRetVal;
        }

        /// <summary>
        /// Copies the index entry's TagFlags onto the given item, so that an item loaded or built
        /// elsewhere reflects the stored flags. It returns false if the id is not indexed.
        /// </summary>
        public bool LoadCurrentStatus(FeedItem fiItem)
        {
            if (fiItem == null)
                return false;
            // Checked once without the lock to return early, then again under the lock because the
            // flag may change in between.
            if (this.Shutdown)
                return false;

            FeedItemIndex fiiFind = null;
            lock (this)
            {
                if (this.Shutdown)
                    return false;

                fiiFind = this.Find(fiItem.Id);
                if (fiiFind == null)
                    return false;

                fiItem.TagFlags = fiiFind.TagFlags;
            }

            return true;
        }

        /// <summary>
        /// Sets UnreadCount on each given feed from the index. Feeds with no unread entries get 0,
        /// and a null sequence throws from the foreach.
        /// </summary>
        public bool LoadUnreadCounts(IEnumerable<Feed> feFeeds)
        {
            bool bFoundFeed;

            lock (this)
            {
                if (this.Shutdown)
                    return false;

                // The grouped query is deferred, so it is re-evaluated over the whole index for
                // every feed in the loop below.
                var everything = from i in this.fiilIndexes
                                 where (i.TagFlags & TagMask.Read) != TagMask.Read
                                 group i by i.FeedId into g
                                 select new { FeedId = g.Key, UnreadCount = g.Count() };

                foreach (Feed fFeed in feFeeds)
                {
                    bFoundFeed = false;
                    foreach (var wValue in everything)
                    {
                        if (fFeed.Id == wValue.FeedId)
                        {
                            bFoundFeed = true;
                            fFeed.UnreadCount = wValue.UnreadCount;
                            break;
                        }
                    }

                    // A feed missing from the grouping has no unread entries at all.
                    if (!bFoundFeed)
                    {
                        fFeed.UnreadCount = 0;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Sets the Read flag on unread entries of one feed, or of every feed when iFeedId is -1,
        /// then saves the index. Item files are not rewritten.
        /// </summary>
        public bool MarkAllRead(int iFeedId)
        {
            IEnumerable<FeedItemIndex> everything = null;
            lock (this)
            {
                if (this.Shutdown)
                    return false;

                if (iFeedId != -1)
                {
                    everything = from i in this.fiilIndexes
                                 where i.FeedId == iFeedId && ((i.TagFlags & TagMask.Read) != TagMask.Read)
                                 select i;
                }
                else
                {
                    everything = from i in this.fiilIndexes where ((i.TagFlags & TagMask.Read) != TagMask.Read) select i;
                }

                foreach (FeedItemIndex fiiItem in everything)
                {
                    // The query keeps only entries whose Read bit is clear, so the XOR here always
                    // sets it.
                    fiiItem.TagFlags ^= TagMask.Read;
                }

                // The index is saved even when no entry changed.
                this.SaveIndex();
            }

            return true;
        }

        #region "Helpers"

        /// <summary>
        /// Search for Feed Item with provided ID.
        /// </summary>
        /// <param name="iId">ID of Feed Item to search for.</param>
        /// <returns>FeedItemIndex if found, else null.</returns>
        private FeedItemIndex Find(int iId)
        {
            // Linear search that returns the first entry with the id. Callers hold the lock.
            foreach (FeedItemIndex fiiItem in this.fiilIndexes)
            {
                if (fiiItem.FeedItemId == iId)
                    return fiiItem;
            }

            return null;
        } // End Function: Find

        /// <summary>
        /// Given an ID, find index in collection.
        /// </summary>
        /// <param name="iId">ID to search for.</param>
        /// <returns>Index position of feed item.</returns>
        private int FindIndex(int iId)
        {
            int i, iCount;

            // Returns the list position instead of the entry, for callers that need RemoveAt.
            for (i = 0, iCount = this.fiilIndexes.Count; i < iCount; i++)
            {
                if (this.fiilIndexes[i].FeedItemId == iId)
                    return i;
            }

            return -1;
        } // End Function: FindIndex

        /// <summary>
        /// Checks for a duplicte Feed Item ID.
        /// </summary>
        /// <param name="iFeedItemId">Feed Item </param>
        /// <returns>True if entry exists.</returns>
        public bool Contains(int iFeedItemId)
        {
            // Runs FindIndex without taking the table lock.
            return this.FindIndex(iFeedItemId) == -1 ? false : true;
        }

        #endregion

        #region "FeedItem LIST - Index Loader/Saver"

        /// <summary>
        /// Loads Feed List from storage.
        /// </summary>
        private bool GetIndex()
        {
            int i, iCount;
            float fVersion = -1.0f;
            FeedItemIndex fiiInput = null;

            try
            {
                lock (this)
                {
                    // The list is emptied before reading, so a missing or unreadable file leaves
                    // an empty index.
                    this.fiilIndexes.Clear();

                    using (IsolatedStorageFile myStore = IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        if (!myStore.FileExists(IndexPath))
                            return false;

                        using (IsolatedStorageFileStream myStream = myStore.OpenFile(IndexPath, FileMode.Open))
                        using (BinaryReader myReader = new BinaryReader(myStream))
                        {
                            fVersion = myReader.ReadSingle();
                            iCount = myReader.ReadInt32();
                            for (i = 0; i < iCount; i++)
                            {
                                fiiInput = new FeedItemIndex();
                                // An entry whose GetSettings returns false is left out, and
                                // reading goes on with the next entry.
                                if (fiiInput.GetSettings(myReader, fVersion))
                                {
                                    this.fiilIndexes.Add(fiiInput);
                                }
                            }

                            return true;
                        }
                    }
                }
            }
            catch (System.IO.IsolatedStorage.IsolatedStorageException ex)
            { RdsDebug.Log("FeedItemTable.GetIndex: IsolatedStorageException - " + ex.ToString()); }
            catch (ArgumentOutOfRangeException ex)
            {
                // Unlike isolated storage errors, this is logged and rethrown to the caller of
                // Initialize.
                RdsDebug.Log("FeedItemTable.GetIndex: ArgumentOutOfRangeException - " + ex.ToString());
                throw;
            }
            catch (IOException ex)
            {
                // A truncated index file ends in EndOfStreamException, which is an IOException, so
                // it also reaches the caller of Initialize.
                RdsDebug.Log("FeedItemTable.GetIndex: IOException - " + ex.ToString());
                throw;
            }

            return false;
        }

        /// <summary>
        /// Saves Feed List to storage.
        /// </summary>
        public bool SaveIndex(IsolatedStorageFile isfStorage = null)
        {
            // Paused updates count as success, so callers carry on as if the file had been
            // written.
            if (this.PauseIndexUpdates)
                return true;

            try
            {
                lock (this)
                {
                    if (this.Shutdown)
                        return false;

                    if (isfStorage != null)
                    {
                        // FileMode.Create truncates any existing index, so the whole list is
                        // rewritten on each save. Only IsolatedStorageException is caught; other
                        // exceptions reach the caller.
                        using (IsolatedStorageFileStream myStream = isfStorage.OpenFile(IndexPath, FileMode.Create))
                        using (BinaryWriter myWriter = new BinaryWriter(myStream))
                        {
                            // Header layout: the version first, which GetIndex reads back with
                            // ReadSingle, then the entry count, then each entry.
                            myWriter.Write(FeedDatabase.CurrentVersion);
                            myWriter.Write(this.fiilIndexes.Count);
                            foreach (FeedItemIndex fiiItem in this.fiilIndexes)
                            {
                                fiiItem.SaveSettings(myWriter, FeedDatabase.CurrentVersion);
                            }
                            return true;
                        }
                    }
                    else
                    {
                        using (IsolatedStorageFile myStore = IsolatedStorageFile.GetUserStoreForApplication())
                        using (IsolatedStorageFileStream myStream = myStore.OpenFile(IndexPath, FileMode.Create))
                        using (BinaryWriter myWriter = new BinaryWriter(myStream))
                        {
                            myWriter.Write(FeedDatabase.CurrentVersion);
                            myWriter.Write(this.fiilIndexes.Count);
                            foreach (FeedItemIndex fiiItem in this.fiilIndexes)
                            {
                                fiiItem.SaveSettings(myWriter, FeedDatabase.CurrentVersion);
                            }
                            return true;
                        }
                    }
                }
            }
            catch (System.IO.IsolatedStorage.IsolatedStorageException ex)
            { RdsDebug.Log("FeedItemTable.SaveIndex: IsolatedStorageException - " + ex.ToString()); }

            return false;
        }

        #endregion

        #region "FeedItem - IO Read/Write"

        /// <summary>
        /// Reads one item file. It returns null if the item id has no index entry, the feed
        /// directory or file is missing, or parsing fails. Every exception is logged and turned
        /// into null.
        /// </summary>
        public FeedItem GetFeedItem(int iFeedId, int iFeedItemId, IsolatedStorageFile isfStorage = null)
        {
            float fVersion = -1.0f;
            FeedItem fiRetval = null;
            string strTmp = null;
            FeedItemIndex fiiFind = null;
            
            try
            {
                lock (this)
                {
                    if (this.Shutdown)
                        return null;

                    // The index entry must exist even though the path is built from the arguments;
                    // it is passed to FeedItem.GetSettings together with the file data.
                    fiiFind = this.Find(iFeedItemId);
                    if (fiiFind == null)
                        return null;

                    // The two branches read the same way; this one uses the caller's store.
                    if (isfStorage != null)
                    {
                        strTmp = string.Format("Feed{0}", iFeedId);
                        if (!isfStorage.DirectoryExists(strTmp))
                            return null;
                        strTmp = string.Format("Feed{0}/Item{1}.dat", iFeedId, iFeedItemId);

                        if (!isfStorage.FileExists(strTmp))
                            return null;

                        using (IsolatedStorageFileStream myStream = isfStorage.OpenFile(strTmp, FileMode.Open))
                        {
                            BinaryReader myReader = new BinaryReader(myStream);

                            // Each item file starts with the version SaveFeedItem wrote, followed
                            // by the item's own settings.
                            fVersion = myReader.ReadSingle();
                            fiRetval = new FeedItem();
                            // When GetSettings returns false, execution falls through to the final
                            // return null.
                            if (fiRetval.GetSettings(myReader, fVersion, fiiFind))
                            {
                                return fiRetval;
                            }

                            RdsDebug.Log("Save Complete.");
                        }
                    }
                    else
                    {
                        using (IsolatedStorageFile myStore = IsolatedStorageFile.GetUserStoreForApplication())
                        {
                            strTmp = string.Format("Feed{0}", iFeedId);
                            if (!myStore.DirectoryExists(strTmp))
                                return null;
                            strTmp = string.Format("Feed{0}/Item{1}.dat", iFeedId, iFeedItemId);

                            if (!myStore.FileExists(strTmp))
                                return null;

                            using (IsolatedStorageFileStream myStream = myStore.OpenFile(strTmp, FileMode.Open))
                            {
                                BinaryReader myReader = new BinaryReader(myStream);

                                fVersion = myReader.ReadSingle();
                                fiRetval = new FeedItem();
                                if (fiRetval.GetSettings(myReader, fVersion, fiiFind))
                                {
                                    return fiRetval;
                                }
                            }
                        }
                    }
                }
            }
            catch (IOException ex)
            { RdsDebug.Log("FeedItemTable.GetFeedItem: IOException - " + ex.ToString()); }
            catch (IsolatedStorageException ex)
            { RdsDebug.Log("FeedItemTable.GetFeedItem: IsolatedStorageException - " + ex.ToString()); }
            catch (Exception ex)
            { RdsDebug.Log("FeedItemTable.GetFeedItem: Exception - " + ex.ToString()); }

            return null;
        }

        /// <summary>
        /// Writes an item to "Feed{Parent.Id}/Item{Id}.dat", creating the feed directory if needed.
        /// fiItem.Parent must be set, and Id must already be assigned. A null Parent throws
        /// NullReferenceException, which is not caught here.
        /// </summary>
        public bool SaveFeedItem(FeedItem fiItem, IsolatedStorageFile isfStorage = null)
        {
            string strTmp = null;

            try
            {
                lock (this)
                {
                    if (this.Shutdown)
                        return false;

                    // The directory comes from the item's Parent, not from an index entry, so the
                    // caller must keep Parent consistent with the feed id stored in the index.
                    strTmp = string.Format("Feed{0}", fiItem.Parent.Id);

                    if (isfStorage != null)
                    {
                        if (!isfStorage.DirectoryExists(strTmp))
                            isfStorage.CreateDirectory(strTmp);
                        strTmp = string.Format("Feed{0}/Item{1}.dat", fiItem.Parent.Id, fiItem.Id);
                        RdsDebug.Log("Saving to " + strTmp + "...");
                        // FileMode.Create overwrites an existing file for the same id, so saving
                        // an item twice leaves only the latest data.
                        using (IsolatedStorageFileStream myStream = isfStorage.OpenFile(strTmp, FileMode.Create))
                        using (BinaryWriter myWriter = new BinaryWriter(myStream))
                        {
                            myWriter.Write(FeedDatabase.CurrentVersion);
                            fiItem.SaveSettings(myWriter, FeedDatabase.CurrentVersion);
                            myWriter.Flush();
                            myWriter.Close();
                            RdsDebug.Log("Save Complete.");
                            return true;
                        }
                    }
                    else
                    {
                        using (IsolatedStorageFile myStore = IsolatedStorageFile.GetUserStoreForApplication())
                        {
                            if (!myStore.DirectoryExists(strTmp))
                                myStore.CreateDirectory(strTmp);
                            strTmp = string.Format("Feed{0}/Item{1}.dat", fiItem.Parent.Id, fiItem.Id);
                            RdsDebug.Log("Saving to " + strTmp + "...");
                            using (IsolatedStorageFileStream myStream = myStore.OpenFile(strTmp, FileMode.Create))
                            using (BinaryWriter myWriter = new BinaryWriter(myStream))
                            {
                                myWriter.Write(FeedDatabase.CurrentVersion);
                                fiItem.SaveSettings(myWriter, FeedDatabase.CurrentVersion);
                                myWriter.Flush();
                                myWriter.Close();
                                RdsDebug.Log("Save Complete.");
                                return true;
                            }
                        }
                    }
                }
            }
            catch (IsolatedStorageException ex)
            { RdsDebug.Log("FeedItemTable.SaveFeedItem: IsolatedStorageException - " + ex.ToString()); }

            return false;
        }

        private bool DeleteFeedItem(int iFeedId, int iFeedItemId, IsolatedStorageFile isfStorage = null)
        {
            string strTmp = null;

            try
            {
                lock (this)
                {
                    if (this.Shutdown)
                        return false;

                    // Same path pattern as SaveFeedItem and GetFeedItem. A missing file is not
                    // treated as an error.
                    strTmp = string.Format("Feed{0}/Item{1}.dat", iFeedId, iFeedItemId);

                    if (isfStorage != null)
                    {
                        if (isfStorage.FileExists(strTmp))
                            isfStorage.DeleteFile(strTmp);
                    }
                    else
                    {
                        using (IsolatedStorageFile myStore = IsolatedStorageFile.GetUserStoreForApplication())
                        {
                            if (myStore.FileExists(strTmp))
                                myStore.DeleteFile(strTmp);
                        }
                    }
                }
            }
            catch (IsolatedStorageException ex)
            { RdsDebug.Log("FeedItemTable.DeleteFeedItem: IsolatedStorageException - " + ex.ToString()); }

            return false;
        }

        #endregion
    }
}
