/*
 * Keeps an in-memory list of FeedIndex entries in step with FeedIndex.dat in isolated storage,
 * while each feed's full settings live in their own Feed{id}/Settings.dat file. Initialize loads
 * the list. Insert, Update and Delete change the list and write the index file and the feed's own
 * file under the table lock. Select reads settings files back in SortPos order. The Rebuild
 * methods are meant to run in order: clear or re-read only the valid entries, add entries without
 * writing, then sort and save once. The PauseIndexUpdates and Shutdown flags short-circuit saving
 * and most operations.
 */
using System;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.IO;
using System.Linq;
using Rds.Utilities;
using Rds.Diagnostics;
using BrarotecRSS.Syndication;

namespace BrarotecRSS
{
    /// <summary>
    /// Keeps the sorted index of subscribed feeds in FeedIndex.dat, with each feed's settings
    /// stored separately as Feed{id}/Settings.dat. Most mutations and GetAvailableId lock this
    /// instance, but GetIndex and WriteDebug lock the list instead, so the two groups do not
    /// exclude each other.
    /// </summary>
    public class FeedTable
    {
        /// <summary>
        /// Relative path in the application's user store, used both to read and to write the index.
        /// </summary>
        public static readonly string IndexPath = "FeedIndex.dat";
        
        /// <summary>
        /// While true, SaveIndex returns true without writing, so list changes stay only in memory
        /// until a later SaveIndex runs with it false; Initialize resets it.
        /// </summary>
        public bool PauseIndexUpdates { get; set; }
        /// <summary>
        /// Once set, most operations back out early: GetAvailableId gives -1, Select(-1) gives
        /// null, and the insert, update, delete, save and load paths give false. Select with a
        /// specific id and GetFeed do not check it.
        /// </summary>
        public bool Shutdown { get; set; }

        /// <summary>
        /// Sorted with the list's default comparer, which uses FeedIndex's CompareTo; Insert,
        /// Update and RebuildSaveIndex sort before saving, so the file is written in that order.
        /// </summary>
        private List<FeedIndex> filIndexes = new List<FeedIndex>();

        //-------------------------------------------------------------

        public FeedTable()
        {
            this.Shutdown = false;
        }
        //-------------------------------------------------------------

        public void Initialize()
        {
            // The pause is cleared before loading so that saves after Initialize reach the file.
            // GetIndex appends to the list rather than replacing it.
            this.PauseIndexUpdates = false;
            this.GetIndex();
        }
        //-------------------------------------------------------------

        public void RebuildClearIndexes()
        {
            // Only the memory list is emptied; FeedIndex.dat is untouched until RebuildSaveIndex
            // writes the list out.
            this.filIndexes.Clear();
        }
        //-------------------------------------------------------------

        public void RebuildReadValidIndexes()
        {
            // Holds the version read from the file header, which is handed to every entry's
            // GetSettings together with the reader.
            float fVersion = -1f;
            FeedIndex fiTemp = null;
            int iCount, i, j;

            try
            {
                // Clearing first means the list ends up holding only what this pass accepts; a
                // missing file leaves it empty.
                this.filIndexes.Clear();

                using (var isfIsolatedStorage = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    if (isfIsolatedStorage.FileExists(FeedTable.IndexPath) == false)
                    {
                        return;
                    }
                    using (var isfsFileStream = isfIsolatedStorage.OpenFile(FeedTable.IndexPath, System.IO.FileMode.Open))
                    {
                        using (BinaryReader brReader = new BinaryReader(isfsFileStream))
                        {
                            // File layout: a float version, an int count, then count entries, each
                            // in the form FeedIndex.SaveSettings writes.
                            fVersion = brReader.ReadSingle();
                            iCount = brReader.ReadInt32();
                            for (i = 0; i < iCount; i++)
                            {
                                fiTemp = new FeedIndex();
                                // An entry that fails this or any later check is dropped, and the
                                // loop still runs the full count read from the header.
                                if (fiTemp.GetSettings(brReader, fVersion) == false)
                                {
                                    continue;
                                }
                                // Make sure the feed has a settings file
                                if (isfIsolatedStorage.FileExists(String.Format("Feed{0}/Settings.dat", fiTemp.FeedId)) == false)
                                {
                                    continue;
                                }
                                // Make sure the sort position is an an int
                                if (int.TryParse(fiTemp.SortPos, out j) == false)
                                {
                                    continue;
                                }
                                // Make sure the category does not have null chars
                                if (fiTemp.Category.Contains("\0"))
                                {
                                    continue;
                                }


                                this.filIndexes.Add(fiTemp);
                            }
                        }
                    }
                }
            }
            catch (Exception isfExcept)
            {
                // Any failure is only logged; the list keeps whatever entries were accepted before
                // it.
                RdsDebug.Log("FeedTable.GetIndex: IsolatedStorageException - " + isfExcept.ToString());
            }
        }
        //-------------------------------------------------------------

        public bool RebuildAddIndex(Feed fFeed)
        {
            // Shutdown is checked here and again inside the scan, so a shutdown that starts
            // mid-scan also stops the add.
            if (this.Shutdown == true)
            {
                return false;
            }


            if (fFeed == null)
            {
                return false;
            }
            FeedIndex fiTemp = new FeedIndex(fFeed);
            // Locks the feed and then the table, the same order Insert uses.
            lock (fFeed)
            {
                lock (this)
                {
                    foreach (FeedIndex f in this.filIndexes)
                    {
                        // Duplicates are judged by FeedIndex's CompareTo, not by id alone; an
                        // entry comparing equal to any existing one is not added.
                        if (this.Shutdown == true || fiTemp.CompareTo(f) == 0)
                        {
                            // Similar index found, no need to update
                            return false;
                        }
                    }

                    // Add the index to the list, but dont update the file just yet
                    this.filIndexes.Add(fiTemp);
                    // True tells the caller something new was added; nothing is written until
                    // RebuildSaveIndex.
                    return true;
                }
            }
        }
        //-------------------------------------------------------------

        public bool RebuildSaveIndex()
        {
            lock(this)
            {
                // The nested lock inside SaveIndex is taken again by the same thread, which
                // Monitor allows. With PauseIndexUpdates set, this returns true without writing.
                this.filIndexes.Sort();
                return this.SaveIndex();
            }
        }
        //-------------------------------------------------------------

        public bool Contains(int iFeedId)
        {
            // Scans the list without taking the table lock.
            return (this.FindIndex(iFeedId) != -1);
        }
        //-------------------------------------------------------------

        public int GetAvailableId()
        {
            // Returns the smallest positive id not in use, e.g. ids 1, 2, 4 give 3, and ids 1, 2,
            // 3 give 4. An empty table gives 1. It takes the lock that Insert and Delete hold while
            // they change the list.
            lock (this)
            {
                if (this.Shutdown == true)
                {
                    return -1;
                }

                var query = from FeedIndex i in this.filIndexes
                            orderby i.FeedId ascending
                            select i;

                int iTemp = 1;
                foreach (FeedIndex fi in query)
                {
                    // Walking the ids in ascending order, the first id that differs from the
                    // running counter marks a gap, and the counter's value is returned.
                    if (fi.FeedId != iTemp)
                    {
                        return iTemp;
                    }
                    iTemp++;
                }
                return iTemp;
            }
        }
        //-------------------------------------------------------------

        public bool Insert(Feed fFeed)
        {
            // Null is refused before any lock is taken.
            if (fFeed == null)
            {
                return false;
            }

            FeedIndex fiTemp = new FeedIndex(fFeed);
            bool bSaved;

            lock (fFeed)
            {
                lock (this)
                {
                    if (this.Shutdown == true)
                    {
                        return false;
                    }
                    // The id is chosen under the table lock, so two concurrent inserts receive
                    // different ids.
                    fiTemp.FeedId = this.GetAvailableId();
                    // The default sort position is the id padded to five digits, e.g. id 3 gives
                    // "00003", so the string ordering in Select matches numeric order up to 99999.
                    if (String.IsNullOrEmpty(fFeed.SortPos) == true)
                    {
                        fFeed.SortPos = fiTemp.FeedId.ToString("00000");
                    }
                    fiTemp.SortPos = fFeed.SortPos;
                    // The assigned id is written back to the feed so that SaveFeed names its
                    // directory Feed{id}.
                    fFeed.Id = fiTemp.FeedId;

                    this.filIndexes.Add(fiTemp);
                    this.filIndexes.Sort();
                    bSaved = this.SaveIndex();
                    // SaveFeed is evaluated first and always runs, even when SaveIndex failed; the
                    // result is true only if both succeed.
                    bSaved = this.SaveFeed(fFeed) && bSaved;
                }
            }
            RdsDebug.Log("FeedTable.Insert: Complete.");
            // A false result still leaves the new entry in the list.
            return bSaved;
        }
        //-------------------------------------------------------------

        public bool Update(Feed fFeed)
        {
            if (fFeed == null)
            {
                return false;
            }

            FeedIndex fiTemp;
            lock (this)
            {
                if (this.Shutdown == true)
                {
                    return false;
                }
                // A feed whose Id is not in the list is refused, and nothing is written.
                fiTemp = this.Find(fFeed.Id);
                if (fiTemp == null)
                {
                    return false;
                }

                // The entry takes its values from the feed, and the sort that follows puts it back
                // in order if those values moved its position.
                fiTemp.Copy(fFeed);

                // Sort and save the changes to the index file
                this.filIndexes.Sort();
                // The results of both writes are ignored, so Update reports true even when a write
                // fails.
                this.SaveIndex();
                this.SaveFeed(fFeed);
            }

            RdsDebug.Log("FeedTable.Update: Complete.");
            return true;
        }
        //-------------------------------------------------------------

        public bool Delete(int iId, IsolatedStorageFile isfStorage = null)
        {
            lock (this)
            {
                if (this.Shutdown == true)
                {
                    return false;
                }

                int iIndex = -1;

                // The feed's directory is removed before the index entry, and even when the id has
                // no entry; isfStorage lets a caller that already holds a store pass it through.
                this.DeleteFeed(iId, isfStorage);

                iIndex = this.FindIndex(iId);
                if (iIndex != -1)
                {
                    this.filIndexes.RemoveAt(iIndex);
                    this.SaveIndex();
                }
            }
            
            RdsDebug.Log("FeedTable.Delete: Complete.");
            // True is returned whenever Shutdown was not set, whatever DeleteFeed or SaveIndex
            // did.
            return true;
        }
        //-------------------------------------------------------------

        public List<Feed> Select(int iFeedId)
        {
            List<Feed> fFeeds = new List<Feed>();
            if (iFeedId != -1)
            {
                // A specific id is read straight from storage without checking the index or
                // Shutdown; if it is missing or damaged, the list holds one null element.
                fFeeds.Add(this.GetFeed(iFeedId));
            }
            else
            {
                Feed fTemp = null;

                lock (this)
                {
                    if (this.Shutdown == true)
                    {
                        return null;
                    }

                    // -1 means all feeds, ordered by SortPos as strings, so "00002" comes before
                    // "00010" but "10" comes before "9".
                    var query = from FeedIndex i in this.filIndexes
                                orderby i.SortPos ascending
                                select i;

                    foreach (FeedIndex fIndex in query)
                    {
                        // GetFeed deletes a damaged feed's directory and returns null; that feed
                        // is skipped here, but its index entry stays in the list.
                        fTemp = this.GetFeed(fIndex.FeedId);
                        if (fTemp != null)
                        {
                            // Each returned feed carries the id from the index entry, which is
                            // also the name of its directory.
                            fTemp.Id = fIndex.FeedId;
                            fFeeds.Add(fTemp);
                        }
                    }
                }
            }

            return fFeeds;
        }
        //-------------------------------------------------------------

        private FeedIndex Find(int iId)
        {
            // Returns the first match by id; it takes no lock of its own, so callers hold the
            // table lock.
            foreach (FeedIndex fi in this.filIndexes)
            {
                if (fi.FeedId == iId)
                {
                    return fi;
                }
            }
            return null;
        }
        //-------------------------------------------------------------

        private int FindIndex(int iId)
        {
            for (int i = 0, iLength = this.filIndexes.Count; i < iLength; i++)
            {
                if (this.filIndexes[i].FeedId == iId)
                {
                    return i;
                }
            }
            return -1;
        }
        //-------------------------------------------------------------
#region Local File I/O
        private bool GetIndex()
        {
            // Unlike RebuildReadValidIndexes, this keeps any entry whose GetSettings succeeds,
            // without checking for a settings file, and appends to the list without clearing it.
            float fVersion = -1f;
            int iCount, i;
            FeedIndex fiTemp = null;

            try
            {
                lock (this.filIndexes)
                {
                    if (this.Shutdown == true)
                    {
                        return false;
                    }
                    using (var isfIsolatedStorage = IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        if (isfIsolatedStorage.FileExists(FeedTable.IndexPath) == false)
                        {
                            return false;
                        }
                        using (var isfsFileStream = isfIsolatedStorage.OpenFile(FeedTable.IndexPath, System.IO.FileMode.Open))
                        {
                            using (BinaryReader brReader = new BinaryReader(isfsFileStream))
                            {
                                fVersion = brReader.ReadSingle();
                                iCount = brReader.ReadInt32();
                                for (i = 0; i < iCount; i++)
                                {
                                    fiTemp = new FeedIndex();
                                    if (fiTemp.GetSettings(brReader, fVersion) == true)
                                    {
                                        this.filIndexes.Add(fiTemp);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (IsolatedStorageException isfExcept)
            {
                // A storage failure reports false so Initialize continues with whatever entries
                // were added.
                RdsDebug.Log("FeedTable.GetIndex: IsolatedStorageException - " + isfExcept.ToString());
                return false;
            }
            catch (ArgumentOutOfRangeException aorException)
            {
                RdsDebug.Log("FeedTable.GetIndex: ArgumentOutOfRangeException - " + aorException.ToString());
                // Range errors and I/O errors, including EndOfStreamException from a truncated
                // file, are logged and rethrown to the caller of Initialize; other exceptions
                // propagate without being logged.
                throw;
            }
            catch (IOException ioException)
            {
                RdsDebug.Log("FeedTable.GetIndex: IOException - " + ioException.ToString());
                throw;
            }
            return true;
        }
        //-------------------------------------------------------------

        public bool SaveIndex()
        {
            // The pause is checked before the lock and before Shutdown, so a paused table reports
            // success even during shutdown.
            if (this.PauseIndexUpdates == true)
            {
                return true;
            }

            try
            {
                lock (this)
                {
                    if (this.Shutdown == true)
                    {
                        return false;
                    }
                    using (var isfIsolatedStorage = IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        // FileMode.Create overwrites any earlier file, so it holds exactly the
                        // current list. The header version is the same one each entry is written
                        // with, and the reader later passes it back to GetSettings.
                        using (var isfsFileStream = isfIsolatedStorage.OpenFile(FeedTable.IndexPath, System.IO.FileMode.Create))
                        {
                            using (BinaryWriter bwWriter = new BinaryWriter(isfsFileStream))
                            {
                                bwWriter.Write(FeedDatabase.CurrentVersion);
                                bwWriter.Write(this.filIndexes.Count);

                                foreach (FeedIndex fi in this.filIndexes)
                                {
                                    fi.SaveSettings(bwWriter, FeedDatabase.CurrentVersion);
                                }
                            }
                        }
                    }
                }
            }
            catch (IsolatedStorageException isfExcept)
            {
                // Only storage exceptions are caught here; other I/O errors from the write reach
                // the caller.
                RdsDebug.Log("FeedTable.SaveIndex: IsolatedStorageException - " + isfExcept.ToString());
                return false;
            }
            return true;
        }
        //-------------------------------------------------------------

        private Feed GetFeed(int iFeedId)
        {
            Feed fFeed = null;
            bool bDamaged = false;
            string strDir;

            try
            {
            
                // Takes the table lock, which Select and WriteDebug callers may already hold; a
                // missing directory or settings file returns null without logging.
                lock (this)
                {
                    using (var isfIsolatedStorage = IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        strDir = String.Format("Feed{0}", iFeedId);
                        if (isfIsolatedStorage.DirectoryExists(strDir) == false)
                        {
                            return null;
                        }

                        strDir = String.Format("Feed{0}/Settings.dat", iFeedId);
                        if (isfIsolatedStorage.FileExists(strDir) == false)
                        {
                            return null;
                        }

                        using (var isfsFileStream = isfIsolatedStorage.OpenFile(strDir, System.IO.FileMode.Open))
                        {
                            using (BinaryReader brReader = new BinaryReader(isfsFileStream))
                            {
                                fFeed = new Feed();
                                // A false result marks the feed as damaged rather than returning a
                                // partly read object.
                                if (fFeed.GetSettings(brReader, false) == false)
                                {
                                    bDamaged = true;
                                }
                            }
                        }

                        // The damaged feed's directory is deleted after the reader and stream have
                        // been disposed, so the settings file is no longer open; the index entry
                        // is not touched.
                        if (bDamaged == true)
                        {
                            this.DeleteFeed(iFeedId, isfIsolatedStorage);
                            return null;
                        }
                        return fFeed;
                    }
                }
            }
            catch (IsolatedStorageException isfExcept)
            {
                RdsDebug.Log("FeedTable.GetFeed: IsolatedStorageException - " + isfExcept.ToString());
            }
            catch (Exception e)
            {
                // Any other failure is logged and ends in the null return below.
                RdsDebug.Log("FeedTable.GetFeed: Exception - " + e.ToString());
            }
            return null;
        }
        //-------------------------------------------------------------

        private bool SaveFeed(Feed fFeed)
        {
            bool bSuccess = false;
            string strDir;
            try
            {
                lock (this)
                {
                
                    using (var isfIsolatedStorage = IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        // Relies on fFeed.Id already being set, as Insert does, since the
                        // directory is named from it.
                        strDir = String.Format("Feed{0}", fFeed.Id);
                        if (isfIsolatedStorage.DirectoryExists(strDir) == false)
                        {
                            isfIsolatedStorage.CreateDirectory(strDir);
                        }

                        strDir = String.Format("Feed{0}/Settings.dat", fFeed.Id);
                        // Create overwrites the previous settings file in full.
                        using (var isfsFileStream = isfIsolatedStorage.OpenFile(strDir, System.IO.FileMode.Create))
                        {
                            using (BinaryWriter bwWriter = new BinaryWriter(isfsFileStream))
                            {
                                fFeed.SaveSettings(bwWriter, FeedDatabase.CurrentVersion);
                                // Success means SaveSettings returned without throwing. Only
                                // storage exceptions are caught, so other I/O errors propagate.
                                bSuccess = true;
                            }
                        }
                    }
                }
            }
            catch (IsolatedStorageException isfExcept)
            {
                RdsDebug.Log("FeedTable.SaveFeed: IsolatedStorageException - " + isfExcept.ToString());
                return false;
            }
            return bSuccess;
        }
        //-------------------------------------------------------------

        private bool DeleteFeed(int iFeedId, IsolatedStorageFile isfStorage = null)
        {
            string strTemp;
            string[] strFileNames = null;

            bool bSuccess = false;
            lock (this)
            {
                try
                {
                    // Both branches do the same work; only the store opened in the else branch is
                    // disposed here, while a caller's store is left open.
                    if (isfStorage != null)
                    {
                        strTemp = String.Format("Feed{0}", iFeedId);
                        if (isfStorage.DirectoryExists(strTemp) == true)
                        {
                            // Files are deleted one by one because
                            // IsolatedStorageFile.DeleteDirectory only removes an empty directory.
                            strFileNames = isfStorage.GetFileNames(strTemp + "/*.*");
                            foreach (string s in strFileNames)
                            {
                                if (isfStorage.FileExists(strTemp + "/" + s) == true)
                                {
                                    isfStorage.DeleteFile(strTemp + "/" + s);
                                }
                            }
                            isfStorage.DeleteDirectory(strTemp);
                        }
                        // A directory that does not exist counts as a successful delete.
                        bSuccess = true;
                    }
                    else
                    {
                        using (var isfIsolatedStorage = IsolatedStorageFile.GetUserStoreForApplication())
                        {
                            strTemp = String.Format("Feed{0}", iFeedId);
                            if (isfIsolatedStorage.DirectoryExists(strTemp) == true)
                            {
                                strFileNames = isfIsolatedStorage.GetFileNames(strTemp + "/*.*");
                                foreach (string s in strFileNames)
                                {
                                    if (isfIsolatedStorage.FileExists(strTemp + "/" + s) == true)
                                    {
                                        isfIsolatedStorage.DeleteFile(strTemp + "/" + s);
                                    }
                                }
                                isfIsolatedStorage.DeleteDirectory(strTemp);
                            }
                            bSuccess = true;
                        }
                    }
                }
                catch (IsolatedStorageException isfExcept)
                {
                    RdsDebug.Log("FeedTable.DeleteFeed: IsolatedStorageException - " + isfExcept.ToString());
                    // Files deleted before the failure stay deleted.
                    bSuccess = false;
                }
            }

            RdsDebug.Log("FeedTable.DeleteFeed: Result - " + bSuccess);
            return bSuccess;
        }
#endregion
        //-------------------------------------------------------------

        public void WriteDebug()
        {
            Feed fFeed = null;

            // Locks the list rather than the table, while GetFeed takes the table lock inside.
            // Reading a damaged feed here deletes its directory, as in Select.
            lock(this.filIndexes)
            {
                var query = from FeedIndex i in this.filIndexes
                            orderby i.SortPos ascending
                            select i;

                foreach (FeedIndex fIndex in query)
                {
                    fFeed = this.GetFeed(fIndex.FeedId);
                    if (fFeed != null)
                    {
                        RdsDebug.Log(fFeed.ToString());
                    }
                    else
                    {
                        // Entries whose feed could not be read are logged through the index
                        // entry's own text.
                        RdsDebug.Log(fIndex.ToString() + " is null");
                    }
                }
            }
        }
    }
}
