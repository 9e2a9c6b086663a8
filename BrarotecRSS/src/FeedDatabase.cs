using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.IsolatedStorage;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Rds.Diagnostics;
using BrarotecRSS.Syndication;

namespace BrarotecRSS
{
    public class ImportEventArgs : EventArgs
    {
        public bool FeedsImported { get; set; }
    }

    public class FeedDatabase : IFeedDatabase
    {

        #region Fields

        public static float CurrentVersion = 2.5f;

        // Fields for IFeedDatabase events.
        private EventHandler<ImportEventArgs> importComplete;
        private EventHandler<EventArgs> rebuildIndexNeeded;
        private EventHandler<RebuildIndexEventArgs> rebuildIndexComplete;
        private EventHandler<RebuildIndexEventArgs> deleteInvalidIndexesComplete;

        // Manage Catalogue object.
        private FeedTable ftFeedTable;
        private FeedItemTable ftFeedItemTable;

        #endregion


        #region Events

        /// <summary>
        /// Raised when the ImportDatabase process has completed.
        /// </summary>
        public event EventHandler<ImportEventArgs> OnImportComplete
        {
            add { importComplete += value; }
            remove { importComplete -= value; }
        }

        /// <summary>
        /// Raised when this class is signalling that the indexes need to be rebuilt.
        /// </summary>
        public event EventHandler<EventArgs> OnRebuildIndexNeeded
        {
            add { rebuildIndexNeeded += value; }
            remove { rebuildIndexNeeded -= value; }
        }

        /// <summary>
        /// Raised when the RebuildIndexes process, triggered by the above event, has completed.
        /// </summary>
        public event EventHandler<RebuildIndexEventArgs> OnRebuildIndexComplete
        {
            add { rebuildIndexComplete += value; }
            remove { rebuildIndexComplete -= value; }
        }

        /// <summary>
        /// Raised when the DeleteIndexes process has completed.
        /// </summary>
        public event EventHandler<RebuildIndexEventArgs> OnDeleteInvalidIndexesComplete
        {
            add { deleteInvalidIndexesComplete += value; }
            remove { deleteInvalidIndexesComplete -= value; }
        }

        #endregion

        #region Constructors
        public FeedDatabase()
        {
        }

        public bool Initialize()
        {
            bool bDatabaseNeedsRebuilding = false;

            try
            {
                // Initialize all of our stuff.
                ftFeedTable = new FeedTable();
                ftFeedTable.Initialize();
            }
            catch (ArgumentOutOfRangeException ex)
            {
                // Something is wrong with the feed table data. Mark this Initialization as
                // requiring a rebuild.
                RdsDebug.Log("FeedDatabase.FeedDatabase: FeedTable Exception - " + ex.ToString());
                bDatabaseNeedsRebuilding = true;
            }
            catch (IOException ex)
            {
                // Something is wrong with the feed table data. Mark this Initialization as
                // requiring a rebuild.
                RdsDebug.Log("FeedDatabase.FeedDatabase: FeedTable Exception - " + ex.ToString());
                bDatabaseNeedsRebuilding = true;
            }

            // The item table is initialized even if the feed table failed, so that both failures
            // are logged and the rebuild flag covers both.
            try
            {
                ftFeedItemTable = new FeedItemTable();
                ftFeedItemTable.Initialize();
            }
            catch (ArgumentOutOfRangeException ex)
            {
                // Something is wrong with the feed item table data. Mark this Initialization as
                // requiring a rebuild.
                RdsDebug.Log("FeedDatabase.FeedDatabase: FeedTable Exception - " + ex.ToString());
                bDatabaseNeedsRebuilding = true;
            }
            catch (IOException ex)
            {
                // Something is wrong with the feed item table data. Mark this Initialization as
                // requiring a rebuild.
                RdsDebug.Log("FeedDatabase.FeedDatabase: FeedItemTable Exception - " + ex.ToString());
                bDatabaseNeedsRebuilding = true;
            }

            // A failure in either table skips the import. The caller gets false and is expected to
            // run RebuildIndexes in response to OnRebuildIndexNeeded. Only
            // ArgumentOutOfRangeException and IOException are treated as damaged data; any other
            // exception propagates out of Initialize.
            if (bDatabaseNeedsRebuilding)
            {
                // If we encountered any exceptions then signal that the Feed Databases
                // need to be rebuilt.
                if (rebuildIndexNeeded != null)
                {
                    rebuildIndexNeeded(this, new EventArgs());
                }
                return false;
            }

            // See if we need to import the old file system databases.
            ImportDatabase();

            return true;
        }

        /// <summary>
        /// Add or modify a Feed in the database.
        /// </summary>
        /// <param name="fFeed"></param>
        /// <returns></returns>
        public bool AddModify(Feed fFeed)
        {
            // All table access goes through this one lock on the instance. The background import,
            // rebuild and cleanup jobs hold it for their whole run, so any call here can block
            // until they finish.
            lock (this)
            {
                // An id of -1 marks a feed that has never been stored. Any other value is treated
                // as an update, even if no row with that id exists.
                if (fFeed.Id == -1)
                {
                    // This is a new Feed, insert it into the database.
                    Insert(fFeed);
                }
                else
                {
                    // It has an id assigned, so it must be an already exising feed.
                    Update(fFeed);
                }
            }
            // This always returns true. The results of Insert and Update are not passed back to
            // the caller.
            return true;
        }

        /// <summary>
        /// Add or modify a Feed's item in the database.
        /// </summary>
        /// <param name="fFeedItem"></param>
        /// <returns></returns>
        public bool AddModify(FeedItem fFeedItem)
        {
            lock (this)
            {
                if (fFeedItem.Id == -1)
                {
                    // This is a new Feed, insert it into the database.
                    Insert(fFeedItem);
                }
                else
                {
                    // It has an id assigned, so it must be an already exising feed.
                    Update(fFeedItem);
                }
            }
            return true;
        }

        /// <summary>
        /// Add or modify a list of Feed items.
        /// </summary>
        /// <param name="filFeedItems"></param>
        /// <returns></returns>
        public bool AddModify(List<FeedItem> filFeedItems)
        {
            bool bReturn = false;

            lock (this)
            {
                RdsDebug.Log("AddModify Items " + filFeedItems.Count);
                // The whole list goes to the table in one call inside the lock, so no other call
                // sees a partly applied batch.
                bReturn = ftFeedItemTable.AddModify(filFeedItems, null);
                RdsDebug.Log("AddModify Items Complete.");
            }

            return bReturn;
        }

        /// <summary>
        /// Add or modify an existing Feed item in the database for indexes that contain no flag changes.
        /// This is mainly used to add most items that are not read or starred.
        /// </summary>
        /// <param name="fFeedItem"></param>
        /// <returns></returns>
        public bool AddModifyIndex(FeedItem fFeedItem)
        {
            lock (this)
            {
                // A new item is fully inserted. Only existing items take the lighter index update
                // path.
                if (fFeedItem.Id == -1)
                {
                    // This is a new Feed, insert it into the database.
                    Insert(fFeedItem);
                }
                else
                {
                    // It has an id assigned, so it must be an already exising feed.
                    UpdateIndex(fFeedItem);
                }
            }
            return true;
        }

        /// <summary>
        /// Add a Feed to the database.
        /// </summary>
        /// <param name="fFeed"></param>
        /// <returns></returns>
        private bool Insert(Feed fFeed)
        {
            RdsDebug.Log("Insert Feed " + fFeed.Id + ", " + fFeed.ToString());
            return ftFeedTable.Insert(fFeed);
        }

        /// <summary>
        /// Add a Feed's item to the database.
        /// </summary>
        /// <param name="fFeedItem"></param>
        private bool Insert(FeedItem fFeedItem)
        {
            RdsDebug.Log("Insert Feed " + ((fFeedItem.Parent != null) ? fFeedItem.Parent.Id.ToString() : "none") + ", Item " + fFeedItem.Id + ", " + fFeedItem.ToString());
            return ftFeedItemTable.Insert(fFeedItem);
        }

        /// <summary>
        /// Update a Feed in the database.
        /// </summary>
        /// <param name="fFeed"></param>
        /// <returns></returns>
        private bool Update(Feed fFeed)
        {
            RdsDebug.Log("Update Feed " + fFeed.Id + ", " + fFeed.ToString());
            return ftFeedTable.Update(fFeed);
        }

        /// <summary>
        /// Update a Feed's item in the database.
        /// </summary>
        /// <param name="fFeedItem"></param>
        /// <returns></returns>
        private bool Update(FeedItem fFeedItem)
        {
            RdsDebug.Log("Update Feed " + ((fFeedItem.Parent != null) ? fFeedItem.Parent.Id.ToString() : "none") + ", Item " + fFeedItem.Id + ", " + fFeedItem.ToString());
            return ftFeedItemTable.Update(fFeedItem);
        }

        /// <summary>
        /// Update an index of Feed's item in the database.
        /// </summary>
        /// <param name="fFeedItem"></param>
        /// <returns></returns>
        private bool UpdateIndex(FeedItem fFeedItem)
        {
            RdsDebug.Log("UpdateIndex Feed " + ((fFeedItem.Parent != null) ? fFeedItem.Parent.Id.ToString() : "none") + ", Item " + fFeedItem.Id + ", " + fFeedItem.ToString());
            return ftFeedItemTable.UpdateIndex(fFeedItem);
        }

        /// <summary>
        /// Remove a Feed from the database.
        /// </summary>
        /// <param name="fFeed"></param>
        /// <returns></returns>
        public bool Delete(Feed fFeed)
        {
            lock (this)
            {
                RdsDebug.Log("Delete Feed Items " + fFeed.Id);
                // Items are deleted before their feed, so an item is never left pointing at a feed
                // that has already been removed. The result is true only if the feed row itself
                // was deleted.
                ftFeedItemTable.DeleteFeedItems(fFeed.Id);
                RdsDebug.Log("Delete Feed " + fFeed.Id);
                if (ftFeedTable.Delete(fFeed.Id, null))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Remove a Feed's article from the database.
        /// </summary>
        /// <param name="fFeedItem"></param>
        /// <returns></returns>
        public bool Delete(FeedItem fFeedItem)
        {
            bool bReturn;

            lock (this)
            {
                RdsDebug.Log("Delete Feed " + ((fFeedItem.Parent != null) ? fFeedItem.Parent.Id.ToString() : "none") + ", Item " + fFeedItem.Id + ", " + fFeedItem.ToString());
                bReturn = ftFeedItemTable.Delete(fFeedItem.Id, null);
            }

            return bReturn;
        }

        /// <summary>
        /// Delete a list of Feed items.
        /// </summary>
        /// <param name="filFeedItems"></param>
        /// <returns></returns>
        public bool Delete(List<FeedItem> filFeedItems)
        {
            bool bReturn = false;

            lock (this)
            {
                RdsDebug.Log("Delete Items " + filFeedItems.Count);
                bReturn = ftFeedItemTable.DeleteFeedItems(filFeedItems);
                RdsDebug.Log("Delete Items complete.");
            }

            return bReturn;
        }

        /// <summary>
        /// Select a feed
        /// </summary>
        /// <param name="iFeedId"></param>
        /// <returns></returns>
        public List<Feed> SelectFeed(int iFeedId)
        {
            List<Feed> lReturn;

            lock (this)
            {
                RdsDebug.Log("Select Feed " + iFeedId);
                lReturn = ftFeedTable.Select(iFeedId);
            }

            return lReturn;
        }

        /// <summary>
        /// Select an individual Feed's FeedItem.
        /// </summary>
        /// <param name="iFeedItemId"></param>
        /// <returns></returns>
        public FeedItem Select(int iFeedItemId)
        {
            FeedItem fiReturn;

            lock (this)
            {
                RdsDebug.Log("Select Feed Item " + iFeedItemId);
                fiReturn = ftFeedItemTable.Select(iFeedItemId);
            }

            return fiReturn;
        }

        /// <summary>
        /// Selecting Feeds items for a particular Feed, continuing from fcContinuation.
        /// </summary>
        /// <param name="iFeedId"></param>
        /// <param name="fcContinuation"></param>
        /// <param name="bPaging"></param>
        /// <param name="iFeedItemId"></param>
        /// <param name="bwWorker"></param>
        /// <returns></returns>
        public List<FeedItem> Select(int iFeedId, FeedContinuation fcContinuation, bool bPaging = true, int iFeedItemId = -1, BackgroundWorker bwWorker = null)
        {
            List<FeedItem> lReturn = null;

            // The continuation is logged before the lock is taken, so the log shows when a caller
            // was waiting.
            RdsDebug.Log("Select Feed " + iFeedId + ", Date " + fcContinuation);

            lock (this)
            {
                RdsDebug.Log("Select locked.");
                lReturn = ftFeedItemTable.Select(iFeedId, fcContinuation, bPaging, iFeedItemId, bwWorker);
            }

            RdsDebug.Log("Select Complete.");
            return lReturn;
        }

        /// <summary>
        /// Selecting starred Feeds items, continuing from fcContinuation.
        /// </summary>
        /// <param name="fcContinuation"></param>
        /// <param name="iFeedItemId"></param>
        /// <returns></returns>
        public List<FeedItem> SelectStarred(FeedContinuation fcContinuation, int iFeedItemId = -1)
        {
            List<FeedItem> lReturn = null;

            RdsDebug.Log("SelectStarred " + fcContinuation + ", FeedItemId " + iFeedItemId);

            lock (this)
            {
                RdsDebug.Log("SelectStarred locked.");
                lReturn = ftFeedItemTable.SelectStarred(fcContinuation, iFeedItemId);
            }

            RdsDebug.Log("SelectStarred Complete.");
            return lReturn;
        }

        /// <summary>
        /// Selecting unread Feeds items, continuing from fcContinuation.
        /// </summary>
        /// <param name="fcContinuation"></param>
        /// <param name="iFeedItemId"></param>
        /// <returns></returns>
        public List<FeedItem> SelectUnread(FeedContinuation fcContinuation, int iFeedItemId = -1)
        {
            List<FeedItem> lReturn = null;

            RdsDebug.Log("SelectUnread " + fcContinuation + ", FeedItemId " + iFeedItemId);

            lock (this)
            {
                RdsDebug.Log("SelectUnread locked.");
                lReturn = ftFeedItemTable.SelectUnread(fcContinuation, iFeedItemId);
            }

            RdsDebug.Log("SelectUnread Complete.");
            return lReturn;
        }

        /// <summary>
        /// Load the current read and star status of a particular feed item.
        /// </summary>
        /// <param name="fiItem"></param>
        public void LoadCurrentStatus(FeedItem fiItem)
        {
            lock (this)
            {
                ftFeedItemTable.LoadCurrentStatus(fiItem);
            }
        }

        /// <summary>
        /// Load the unread counts from the database.
        /// </summary>
        /// <param name="feFeeds"></param>
        public void LoadUnreadCounts(IEnumerable<Feed> feFeeds)
        {
            lock (this)
            {
                ftFeedItemTable.LoadUnreadCounts(feFeeds);
            }
        }

        /// <summary>
        /// Marks all of a feed's items as read.
        /// </summary>
        /// <param name="iFeedId"></param>
        /// <returns></returns>
        public bool MarkAllRead(int iFeedId)
        {
            bool bReturn;

            lock (this)
            {
                RdsDebug.Log("MarkAllRead " + iFeedId);
                bReturn = ftFeedItemTable.MarkAllRead(iFeedId);
            }

            return bReturn;
        }


        /// <summary>
        /// Converts the prior databases to the new format.
        /// </summary>
        public void ImportDatabase()
        {
            // The logic behind this procedure is somewhat confusing, but for good reason. We want to allow the user to make new feeds
            // while we are in the middle importing other feeds from V1. The problem we are trying to avoid is this sequence of events:
            // - First feed is not in the table, so we decide to import it.
            // - We import the feed.
            // - Second feed is not in the table, so we decide to import it.
            // - First feed gets added by the user
            // - we import the second feed.
            // As a result we have duplicate feeds. We avoid this by making sure that after we have decided to import a feed, we check
            // to see if the feed hasn't showed up by checking the flFeeds list only one time. If it is still not there, we import.
            // Now this makes for another interesting issue. Consider these two cases:
            // Case 1:
            // - First feed is not in the table, so we decide to import it.
            // - We check if the feed exists.
            // - It doesn't so we import the feed.
            // Case 2:
            // - First feed is not in the table, so we decide to import it.
            // - User then adds it, so the feed's item is now flagged as "added", but it doesn't have any items yet.
            // - We check if the feed exists.
            // - It does exist, so we do not import it.
            // Case 2 can cause an incomplete set of feed items which is not a good thing. At this moment in time, I have decided to
            // not worry about case 2, as this class is not expected to be user facing, and the chances of this situation occurring
            // are low. There are two main situations that this class is designed to work in:
            // 1) Initial startup using previous isolated storage files.
            // 2) Backup and restore from Device settings.
            // In both these cases a non-blocking import is desireable, but will be in the neighbourhood of three seconds. Unless the
            // user is feverishly adding new feeds and feed items the chances of cause 2 occurring is very low outside of initialization
            // or restore operations.

            string[] saFiles = null;
            Feed fFeed = null;
            List<Feed> flFeeds = null;
            int iIndex = 0;
            int iCount = 0;
            int iFile = 0;
            bool bFeedsImported = false;

            RdsDebug.Log("ImportV1Database: Running...");

            // The import runs on a thread-pool thread so Initialize returns without waiting for
            // it. Everything inside takes the same lock as AddModify, Delete and the Select
            // methods, so user edits made meanwhile queue behind the whole import rather than
            // interleaving with it.
            ThreadPool.QueueUserWorkItem(new WaitCallback(func => {

                try
                {
                    lock (this)
                    {
                        // Index updates are paused for the whole import so each Insert does not
                        // rewrite the stored index. They are switched back on, and both indexes
                        // saved once, after the last file has been read.
                        ftFeedTable.PauseIndexUpdates = true;
                        ftFeedItemTable.PauseIndexUpdates = true;

                        using (IsolatedStorageFile isfStore = IsolatedStorageFile.GetUserStoreForApplication())
                        {
                            if (isfStore.DirectoryExists("Feeds"))
                            {
                                RdsDebug.Log("ImportV1Database: Found Feeds directory. Preparing to import feeds...");

                                Deployment.Current.Dispatcher.BeginInvoke(delegate
                                {
                                    App.MainView.UpdatingFeedStorage = true;
                                });

                                // The file list is taken once. The same array drives both the
                                // import loop and the later delete loop, so any file added to the
                                // directory in between is neither imported nor deleted.
                                saFiles = isfStore.GetFileNames("Feeds" + "/" + "*.*");
                                iCount = saFiles.Length;

                                foreach (string sFile in saFiles)
                                {
                                    using (IsolatedStorageFileStream isfsFile = isfStore.OpenFile("Feeds" + "/" + sFile, FileMode.Open))
                                    using (BinaryReader brReader = new BinaryReader(isfsFile))
                                    {
                                        fFeed = new Feed();

                                        if (fFeed.GetSettings(brReader, true))
                                        {
                                            // Load the existing feeds only once.
                                            if (flFeeds == null)
                                                flFeeds = SelectFeed(-1);

                                            // The match is on Url alone. A file whose feed Url is
                                            // already stored is skipped, and so are all of its
                                            // items, even read or starred ones.
                                            if (flFeeds.Where(f => f.Url == fFeed.Url).Count() == 0)
                                            {
                                                // SortPos is the running count of imported feeds,
                                                // padded to five digits, so the third imported feed
                                                // gets "00002". Only imported feeds advance the
                                                // count, and a string sort keeps the order while the
                                                // count stays below 100000.
                                                fFeed.SortPos = iIndex.ToString("00000");
                                                iIndex++;
                                                bFeedsImported = true;

                                                Insert(fFeed);

                                                // Only read or starred items are kept.
                                                foreach (FeedItem fiItem in fFeed.Items)
                                                {
                                                    // Items that are neither read nor starred are
                                                    // dropped. Only their flags are worth keeping,
                                                    // because the remaining items can presumably be
                                                    // fetched again from the feed.
                                                    if (fiItem.IsStarred || fiItem.IsRead)
                                                    {
                                                        // The parent is set before the insert so that the
                                                        // stored item belongs to the feed that was just
                                                        // inserted.
                                                        fiItem.Parent = fFeed;
                                                        Insert(fiItem);
                                                    }
                                                }
                                            }

                                            // The items are cleared after every parsed file,
                                            // including skipped ones, so that memory does not grow
                                            // with the number of files.
                                            fFeed.Items.Clear();
                                        }
                                    }

                                    iFile++;
                                    // The progress value is posted to the UI thread as a
                                    // percentage of files handled. For example, after 3 of 12
                                    // files it is 25. iFile is captured by the delegate, so a
                                    // late-running delegate may show a higher count than the one
                                    // it was posted for, but never a lower one.
                                    Deployment.Current.Dispatcher.BeginInvoke(delegate
                                    {
                                        App.MainView.FeedStorageUpdateProgress = ((double)iFile / (double)iCount) * 100;
                                    });
                                }

                                // The indexes are unpaused and saved before any old file is
                                // deleted. If the save throws, the old Feeds directory is still
                                // there and the import can run again on the next start.
                                ftFeedTable.PauseIndexUpdates = false;
                                ftFeedItemTable.PauseIndexUpdates = false;
                                ftFeedTable.SaveIndex();
                                ftFeedItemTable.SaveIndex(null);

                                foreach (string sFile in saFiles)
                                {
                                    isfStore.DeleteFile("Feeds" + "/" + sFile);
                                }

                                // The directory is removed only after every file listed in it has
                                // been deleted.
                                isfStore.DeleteDirectory("Feeds");
                            }
                        }

                        RdsDebug.Log("ImportV1Database: Complete.");
                    }
                }
                catch (Exception ex)
                {
                    RdsDebug.Log("ImportV1Database: Exception - " + ex.ToString());
                }
                finally
                {
                    // These repeat the earlier unpause so that an exception part way through the
                    // import never leaves later inserts and updates with index saving switched
                    // off.
                    ftFeedTable.PauseIndexUpdates = false;
                    ftFeedItemTable.PauseIndexUpdates = false;

                    // Clearing the busy flag and raising OnImportComplete both happen on the UI
                    // thread, in that order, whether the import succeeded, failed or found nothing
                    // to import. FeedsImported is true only if at least one new feed was inserted.
                    Deployment.Current.Dispatcher.BeginInvoke(delegate
                    {
                        App.MainView.UpdatingFeedStorage = false;

                        if (importComplete != null)
                        {
                            importComplete(this, new ImportEventArgs { FeedsImported = bFeedsImported });
                        }
                    });
                }

            }));
        }

        public void ExportV1Database()
        {
            // The feeds are read before the lock is taken. Feeds added after this point are not
            // exported.
            List<Feed> flFeeds = SelectFeed(-1);
            List<FeedItem> flFeedItems = null;
            int iIndex = 0;
            float fPrevVersion = CurrentVersion;

            RdsDebug.Log("ExportV1Database: Running...");

            // CurrentVersion is lowered to 1 while exporting, so SaveSettings writes the old
            // format. It is a static field, so other code reading it during the export sees 1. If
            // an exception occurs, it stays at 1 because there is no finally block.
            CurrentVersion = 1f;

            lock (this)
            {
                using (IsolatedStorageFile isfStore = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    if (!isfStore.DirectoryExists("Feeds"))
                        isfStore.CreateDirectory("Feeds");

                    // The list is sorted so the export order follows the feeds' own ordering. The
                    // index in each file name, such as "Feed0.dat" or "Feed1.dat", records that
                    // order.
                    flFeeds.Sort();

                    foreach (Feed fFeed in flFeeds)
                    {
                        // Select items that may not have been loaded into memory.
                        if (!fFeed.ItemsLoaded)
                        {
                            flFeedItems = Select(fFeed.Id, null, false);

                            foreach (FeedItem fiItem in flFeedItems)
                            {
                                if (!fFeed.Items.Contains(fiItem))
                                    fFeed.AddFeedItem(fiItem);
                            }
                        }

                        // FileMode.Create overwrites a file with the same name left over from an
                        // earlier export.
                        using (IsolatedStorageFileStream isfsFile = isfStore.OpenFile("Feeds" + "/" + "Feed" + iIndex + ".dat", FileMode.Create))
                        using (BinaryWriter bwWriter = new BinaryWriter(isfsFile))
                        {
                            fFeed.SaveSettings(bwWriter, CurrentVersion);

                            // Delete our database if the above was successful.
                            ftFeedItemTable.DeleteFeedItems(fFeed.Id);
                            ftFeedTable.Delete(fFeed.Id, null);

                            iIndex++;
                        }
                    }
                }
            }

            CurrentVersion = fPrevVersion;

            RdsDebug.Log("ExportV1Database: Complete.");
        }

        /// <summary>
        /// Rebuild the indexes of Feeds and Feed items from the files in storage.
        /// </summary>
        public void RebuildIndexes()
        {
            string[] saFiles = null;
            string[] saDirectories = null;
            Feed fFeed = null;
            FeedItem fiItem = null;
            float fVersion = -1f;
            bool bRebuildIndexComplete = false;
            int iFeedId;
            int iFeedItemId;
            int iDirectory = 0;
            Exception eError = null;

            RdsDebug.Log("RebuildIndexes: Running...");

            // Nothing happens only when both tables are shut down. If just one is shut down, the
            // rebuild still runs. In the early-return case no completion event is raised.
            if (ftFeedTable.Shutdown && ftFeedItemTable.Shutdown)
                return;

            // This is set on the calling thread before the work is queued, so this method is
            // expected to be called from the UI thread.
            App.MainView.UpdatingFeedStorage = true;

            ThreadPool.QueueUserWorkItem(new WaitCallback(func => {

                try
                {
                    lock (this)
                    {
                        // Both tables are cleared and then seeded from the indexes that are still
                        // readable, before the scan adds entries for what is actually on disk.
                        ftFeedTable.RebuildClearIndexes();
                        ftFeedTable.RebuildReadValidIndexes();
                        ftFeedItemTable.RebuildClearIndexes();
                        ftFeedItemTable.RebuildReadValidIndexes();

                        using (IsolatedStorageFile isfStore = IsolatedStorageFile.GetUserStoreForApplication())
                        {
                            saDirectories = isfStore.GetDirectoryNames();

                            foreach (string sDirectory in saDirectories)
                            {
                                // Only directories whose name becomes a non-negative integer once
                                // "Feed" is removed are scanned. For example, "Feed12" gives feed
                                // id 12. Other directories still count toward progress.
                                if (int.TryParse(sDirectory.Replace("Feed", ""), out iFeedId) && iFeedId >= 0)
                                {
                                    saFiles = isfStore.GetFileNames(sDirectory + "/" + "*.*");

                                    foreach (string sFile in saFiles)
                                    {
                                        // The settings file is matched case-insensitively by its
                                        // ending. Every other file is treated as an item only if
                                        // it reduces to a non-negative integer, so "Item7.dat"
                                        // gives item id 7.
                                        if (sFile.ToLower().EndsWith("settings.dat"))
                                        {
                                            using (IsolatedStorageFileStream isfsFile = isfStore.OpenFile(sDirectory + "/" + sFile, FileMode.Open))
                                            using (BinaryReader brReader = new BinaryReader(isfsFile))
                                            {
                                                fFeed = new Feed();
                                                // The id comes from the directory name and is set
                                                // before the settings are read, because the stored
                                                // settings are read here with the second argument
                                                // false.
                                                fFeed.Id = iFeedId;

                                                if (fFeed.GetSettings(brReader, false))
                                                {
                                                    ftFeedTable.RebuildAddIndex(fFeed);
                                                }
                                            }
                                        }
                                        else if (int.TryParse(sFile.Replace("Item", "").Replace(".dat", ""), out iFeedItemId) && iFeedItemId >= 0)
                                        {
                                            using (IsolatedStorageFileStream isfsFile = isfStore.OpenFile(sDirectory + "/" + sFile, FileMode.Open))
                                            using (BinaryReader brReader = new BinaryReader(isfsFile))
                                            {
                                                // Each item file starts with a float version, which
                                                // is read first and passed on so the rest of the
                                                // file can be parsed for that version.
                                                fVersion = brReader.ReadSingle();

                                                fiItem = new FeedItem();

                                                // Items start with no tag flags. Whatever read or
                                                // starred state GetSettings restores is what ends up
                                                // in the index.
                                                if (fiItem.GetSettings(brReader, fVersion, new FeedItemIndex { FeedId = iFeedId, FeedItemId = iFeedItemId, TagFlags = TagMask.None }))
                                                {
                                                    ftFeedItemTable.RebuildAddIndex(fiItem, iFeedId);
                                                }
                                            }
                                        }
                                    }
                                }

                                iDirectory++;
                                Deployment.Current.Dispatcher.BeginInvoke(delegate
                                {
                                    // Progress is the share of top-level directories visited,
                                    // including those that are skipped. For example, after 4 of 8
                                    // directories it is 50.
                                    App.MainView.FeedStorageUpdateProgress = ((double)iDirectory / (double)saDirectories.Length) * 100;
                                });
                            }
                        }

                        // The indexes are saved only if the whole scan finished. On an exception
                        // neither table is saved, and the event reports IndexesRebuilt false
                        // together with the error.
                        ftFeedTable.RebuildSaveIndex();
                        ftFeedItemTable.RebuildSaveIndex();

                        bRebuildIndexComplete = true;
                        RdsDebug.Log("RebuildIndexes: Complete.");
                    }
                }
                catch (Exception ex)
                {
                    RdsDebug.Log("RebuildIndexes: Exception - " + ex.ToString());
                    eError = ex;
                }
                finally
                {
                    // Completion is always posted to the UI thread, on success or failure.
                    // UpdatingFeedStorage is not reset here, so a handler for
                    // OnRebuildIndexComplete has to clear it.
                    Deployment.Current.Dispatcher.BeginInvoke(delegate
                    {
                        if (rebuildIndexComplete != null)
                        {
                            rebuildIndexComplete(this, new RebuildIndexEventArgs { IndexesRebuilt = bRebuildIndexComplete, Error = eError });
                        }
                    });
                }

            }));
        }

        /// <summary>
        /// Check for invalid indexes to Feed's and Feed's items, and delete them.
        /// </summary>
        public void DeleteInvalidIndexes()
        {
            string[] saFiles = null;
            string[] saDirectories = null;
            int iFeedId;
            int iFeedItemId;
            int iDirectory = 0;
            bool bDeleteInvalidIndexesComplete = false;
            Exception eError = null;

            RdsDebug.Log("DeleteInvalidIndexes: Running...");

            if (ftFeedTable.Shutdown && ftFeedItemTable.Shutdown)
                return;

            App.MainView.UpdatingFeedStorage = true;
            // Progress is reset on the calling thread before the work is queued, so a previous
            // run's 100 is not shown.
            App.MainView.FeedStorageUpdateProgress = 0d;

            ThreadPool.QueueUserWorkItem(new WaitCallback(func =>
                {
                    try
                    {
                        lock (this)
                        {
                            ftFeedTable.RebuildClearIndexes();
                            ftFeedTable.RebuildReadValidIndexes();
                            ftFeedItemTable.RebuildClearIndexes();
                            ftFeedItemTable.RebuildReadValidIndexes();

                            using (IsolatedStorageFile isfStore = IsolatedStorageFile.GetUserStoreForApplication())
                            {
                                iDirectory = 0;
                                saDirectories = isfStore.GetDirectoryNames();

                                foreach (string sDirectory in saDirectories)
                                {
                                    if (int.TryParse(sDirectory.Replace("Feed", ""), out iFeedId) && iFeedId >= 0)
                                    {
                                        // Is this Feed in the database?
                                        if (!ftFeedTable.Contains(iFeedId))
                                        {
                                            ftFeedTable.Delete(iFeedId, isfStore);
                                        }
                                        else
                                        {
                                            saFiles = isfStore.GetFileNames(sDirectory + "/" + "*.*");

                                            foreach (string sFile in saFiles)
                                            {
                                                // Filter out Feed's items and check against the database.
                                                if (int.TryParse(sFile.Replace("Item", "").Replace(".dat", ""), out iFeedItemId) && iFeedItemId >= 0)
                                                {
                                                    if (!ftFeedItemTable.Contains(iFeedItemId))
                                                    {
                                                        isfStore.DeleteFile(sDirectory + "/" + sFile);
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    iDirectory++;
                                    Deployment.Current.Dispatcher.BeginInvoke(delegate
                                    {
                                        App.MainView.FeedStorageUpdateProgress = ((double)iDirectory / (double)saDirectories.Length) * 100;
                                    });
                                }
                            }

                            // As in RebuildIndexes, the save happens only after every directory
                            // has been handled. The completion event reports any error, and the
                            // busy flag is left for the handler to clear.
                            ftFeedTable.RebuildSaveIndex();
                            ftFeedItemTable.RebuildSaveIndex();

                            bDeleteInvalidIndexesComplete = true;
                            RdsDebug.Log("DeleteInvalidIndexes: Complete.");
                        }
                    }
                    catch (Exception ex)
                    {
                        RdsDebug.Log("DeleteInvalidIndexes: Exception - " + ex.ToString());
                        eError = ex;
                    }
                    finally
                    {
                        Deployment.Current.Dispatcher.BeginInvoke(delegate
                        {
                            if (deleteInvalidIndexesComplete != null)
                            {
                                deleteInvalidIndexesComplete(this, new RebuildIndexEventArgs { IndexesRebuilt = bDeleteInvalidIndexesComplete, Error = eError });
                            }
                        });
                    }
                }));
        }

        public void LogFiles()
        {
            string[] saFiles = null;
            string[] saDirectories = null;

            RdsDebug.Log("RebuildIndexes: Running...");

            // Like the other jobs, this does nothing only when both tables are shut down. Its log
            // lines reuse the RebuildIndexes label.
            if (ftFeedTable.Shutdown && ftFeedItemTable.Shutdown)
                return;

            ThreadPool.QueueUserWorkItem(new WaitCallback(func => {

                try
                {
                    lock (this)
                    {
                        using (IsolatedStorageFile userStorage = IsolatedStorageFile.GetUserStoreForApplication())
                        {
                            saFiles = userStorage.GetFileNames();
                            foreach (string sFile in saFiles)
                            {
                                RdsDebug.Log(sFile);
                            }

                            saDirectories = userStorage.GetDirectoryNames();

                            foreach (string sDirectory in saDirectories)
                            {
                                saFiles = userStorage.GetFileNames(sDirectory + "/" + "*.*");

                                foreach (string sFile in saFiles)
                                {
                                    RdsDebug.Log(sDirectory + "/" + sFile);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    RdsDebug.Log("RebuildIndexes: Exception - " + ex.ToString());
                }

            }));
        }

        /// <summary>
        /// This sets the flags under the lock, so it waits for any running import, rebuild or
        /// cleanup to finish first. Afterwards, RebuildIndexes, DeleteInvalidIndexes and LogFiles
        /// do nothing until ClearShutdown is called.
        /// </summary>
        public void Shutdown()
        {
            RdsDebug.Log("FeedDatabase.Shutdown: Running...");

            lock (this)
            {
                ftFeedTable.Shutdown = true;
                ftFeedItemTable.Shutdown = true;
            }

            RdsDebug.Log("FeedDatabase.Shutdown: Complete.");
        }

        public void ClearShutdown()
        {
            RdsDebug.Log("FeedDatabase.Shutdown: Running...");

            lock (this)
            {
                ftFeedTable.Shutdown = false;
                ftFeedItemTable.Shutdown = false;
            }

            RdsDebug.Log("FeedDatabase.Shutdown: Complete.");
        }

        #endregion
    }
}
