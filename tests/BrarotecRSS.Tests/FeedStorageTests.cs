/*
 * Storage tests that work directly on the feed database through the Store helpers. Each test
 * clears the store, opens it, and adds feeds and items. The tests close and reopen the store,
 * damage its index files, or export it, then check what a fresh open sees. The checks cover
 * persistence across restarts, removal of a feed with its items and folder, twenty-item pages with
 * continuation markers, rebuilding of truncated indexes, and import of a V1 export. The "Store"
 * collection keeps them from running in parallel with other tests in that collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Threading;
using BrarotecRSS;
using BrarotecRSS.Syndication;
using Xunit;

namespace BrarotecRSS.Tests
{
    [Collection("Store")]
    public class FeedStorageTests
    {
        /// <summary>
        /// A fixed UTC base; items are offset from it by whole hours, so their order by date is
        /// certain.
        /// </summary>
        static readonly DateTime dtBase = new DateTime(2012, 3, 4, 12, 0, 0, DateTimeKind.Utc);

        /// <summary>Two feeds with items, one read and one starred through the item's own flags.</summary>
        static void StoreTwoFeeds(out Feed fNews, out Feed fBlog)
        {
            fNews = Store.AddFeed("News", "http://127.0.0.1/news");
            fBlog = Store.AddFeed("Blog", "http://127.0.0.1/blog", "Friends");
            // News items are 0, +1 and +2 hours, so n3 is newest. Blog items are -1 and -2 hours,
            // older than every News item.
            Store.AddItems(fNews, new[] { Store.Item("n1", dtBase), Store.Item("n2", dtBase.AddHours(1)), Store.Item("n3", dtBase.AddHours(2)) });
            Store.AddItems(fBlog, new[] { Store.Item("b1", dtBase.AddHours(-1)), Store.Item("b2", dtBase.AddHours(-2)) });

            // A lambda cannot capture an out parameter, so the feed is copied to a local first.
            Feed fNewsFeed = fNews;
            Store.Ui(() =>
            {
                fNewsFeed.Items.First(fi => fi.Title == "n1").IsRead = true;
                fNewsFeed.Items.First(fi => fi.Title == "n3").IsStarred = true;
            });
            IFeedDatabase fdDatabase = App.MainView.FeedDatabase;
            // One starred item (n3) and four unread (all five but n1) prove the flags reached the
            // database before the store is closed.
            Store.WaitUntil(() => fdDatabase.SelectStarred(null).Count == 1 && fdDatabase.SelectUnread(null).Count == 4, "flags stored");
        }

        /// <summary>
        /// Pages end with a continuation entry; only real items count here.
        /// </summary>
        static List<string> Titles(IEnumerable<FeedItem> ieItems)
        {
            return ieItems.Where(fi => !fi.IsContinuation).Select(fi => fi.Title).ToList();
        }

        [Fact]
        public void FeedsAndItemsOutliveRestartAndGoWithTheirFeed()
        {
            Store.Clear();
            Store.Open();
            Feed fNews, fBlog;
            StoreTwoFeeds(out fNews, out fBlog);
            Store.Close();

            IFeedDatabase fdDatabase = Store.Open();
            List<Feed> flFeeds = App.MainView.Feeds;
            Assert.Equal(new[] { "News", "Blog" }, flFeeds.Select(f => f.Name));
            Assert.Equal(new[] { "", "Friends" }, flFeeds.Select(f => f.CategoryName));
            // News keeps n2 and n3 unread, and Blog both of its items.
            Assert.Equal(new[] { 2, 2 }, flFeeds.Select(f => f.UnreadCount));

            Feed fNewsAgain = flFeeds[0];
            App.MainView.GetItemSettings(fNewsAgain.Id);
            // Items come back newest first with their flags.
            Assert.Equal(new[] { "n3", "n2", "n1" }, Titles(fNewsAgain.Items));
            Assert.Equal(new[] { false, false, true }, fNewsAgain.Items.Select(fi => fi.IsRead));
            Assert.Equal(new[] { true, false, false }, fNewsAgain.Items.Select(fi => fi.IsStarred));
            // Items[1] is n2, whose summary comes back exactly as stored.
            Assert.Equal("<p>n2</p>", fNewsAgain.Items[1].Summary);

            int iBlogId = flFeeds[1].Id;
            // Feeds are removed on the UI thread.
            Store.Ui(() => App.MainView.RemoveFeed(iBlogId));
            // -1 selects across all feeds, so only News' items remain after the removal.
            Assert.Empty(fdDatabase.Select(iBlogId, null, false));
            Assert.Equal(new[] { "n3", "n2", "n1" }, Titles(fdDatabase.Select(-1, null, false)));
            using (IsolatedStorageFile isfStore = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // The removed feed's folder "Feed" + id is gone as well.
                Assert.False(isfStore.DirectoryExists("Feed" + iBlogId));
            }
        }

        [Fact]
        public void PagesRunNewestFirstTwentyAtATimeAndContinueAfterTheirMarker()
        {
            Store.Clear();
            IFeedDatabase fdDatabase = Store.Open();
            Feed fFeed = Store.AddFeed("Many", "http://127.0.0.1/many");
            // Three items share each date, so a page ends inside a group of equal dates.
            Store.AddItems(fFeed, Enumerable.Range(0, 45).Select(i => Store.Item("i" + i, dtBase.AddHours(-(i / 3)))));
            // Within equal dates the expected order falls back to id, newest id first.
            List<string> lsExpected = fFeed.Items.OrderByDescending(fi => fi.Date).ThenByDescending(fi => fi.Id).Select(fi => fi.Title).ToList();

            List<string> lsPaged = new List<string>();
            List<int> liPageSizes = new List<int>();
            FeedContinuation fcNext = null;
            do
            {
                // The first call passes null for the first page; later calls pass the marker from
                // the previous page.
                List<FeedItem> filPage = fdDatabase.Select(fFeed.Id, fcNext);
                FeedItem fiLast = filPage.Last();
                // On the last page the final entry has no FeedContinuation, which ends the loop.
                fcNext = fiLast.Continuation as FeedContinuation;
                if (fcNext != null)
                {
                    // The marker follows the page's last real item and carries that item's date
                    // and id, both needed to resume inside a run of equal dates.
                    FeedItem fiLastItem = filPage[filPage.Count - 2];
                    Assert.Equal(fiLastItem.Date, fcNext.Date);
                    Assert.Equal(fiLastItem.Id, fcNext.FeedItemId);
                }
                liPageSizes.Add(Titles(filPage).Count);
                lsPaged.AddRange(Titles(filPage));
            }
            while (fcNext != null);

            // 45 items give 20 + 20 + 5. The first page holds six full date groups (18 items) and
            // two of the seventh, so it ends inside a group.
            Assert.Equal(new[] { 20, 20, 5 }, liPageSizes);
            Assert.Equal(lsExpected, lsPaged);
        }

        [Fact]
        public void DamagedIndexesAreRebuiltFromTheStoredFeedsAndItems()
        {
            Store.Clear();
            Store.Open();
            Feed fNews, fBlog;
            StoreTwoFeeds(out fNews, out fBlog);
            Store.Close();

            // Cut both indexes off inside their second entry. The starred n3 is the newest item, so
            // its entry comes first and survives with its flag.
            using (IsolatedStorageFile isfStore = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // The cut length adds fixed amounts to the Int32 read at offset 8. Truncate
                // asserts the file is longer, so a different layout fails here instead of leaving
                // the file whole.
                Truncate(isfStore, "FeedIndex.dat", 8 + 4 + ReadInt(isfStore, "FeedIndex.dat", 8) + 2);
                Truncate(isfStore, "FeedItemIndex.dat", 8 + 17 + 5);
            }

            RebuildIndexEventArgs riaResult = null;
            ManualResetEventSlim mreDone = new ManualResetEventSlim();
            FeedDatabase fdDamaged = new FeedDatabase();
            // The rebuild starts only when the database asks for it; completion records the
            // arguments and releases the wait.
            fdDamaged.OnRebuildIndexNeeded += (s, e) => fdDamaged.RebuildIndexes();
            fdDamaged.OnRebuildIndexComplete += (s, e) => { riaResult = e; mreDone.Set(); };
            bool bOpened = true;
            // Initialize runs on the UI thread and returns false when the indexes need rebuilding.
            Store.Ui(() => bOpened = fdDamaged.Initialize());
            Assert.False(bOpened);
            Assert.True(mreDone.Wait(10000), "rebuild did not complete");
            // The error, if any, becomes the failure message.
            Assert.True(riaResult.IndexesRebuilt, riaResult.Error?.ToString());

            // The clean-up after a failed rebuild keeps every stored item whose feed is kept, also
            // those whose ids are no feed's id.
            mreDone.Reset();
            // The clean-up reports through the same argument type and flag as the rebuild.
            fdDamaged.OnDeleteInvalidIndexesComplete += (s, e) => { riaResult = e; mreDone.Set(); };
            Store.Ui(() => fdDamaged.DeleteInvalidIndexes());
            Assert.True(mreDone.Wait(10000), "clean-up did not complete");
            Assert.True(riaResult.IndexesRebuilt, riaResult.Error?.ToString());
            // The damaged instance is shut down before the store is opened again through Store.
            fdDamaged.Shutdown();

            IFeedDatabase fdDatabase = Store.Open();
            Assert.Equal(new[] { "News", "Blog" }, App.MainView.Feeds.Select(f => f.Name));
            List<FeedItem> filAll = fdDatabase.Select(-1, null, false);
            // All five items are back, newest first, and n3 keeps its star.
            Assert.Equal(new[] { "n3", "n2", "n1", "b1", "b2" }, Titles(filAll));
            Assert.True(filAll[0].IsStarred);
        }

        [Fact]
        public void V1ExportIsImportedWithItsReadAndStarredItems()
        {
            Store.Clear();
            IFeedDatabase fdDatabase = Store.Open();
            Feed fNews, fBlog;
            StoreTwoFeeds(out fNews, out fBlog);

            // The export leaves the current database without feeds, as the next asserts show.
            fdDatabase.ExportV1Database();
            Assert.Equal(2.5f, FeedDatabase.CurrentVersion);
            Assert.Empty(fdDatabase.SelectFeed(-1));
            Store.Close();

            fdDatabase = Store.Open();
            // Names are sorted because the import order is not checked.
            Assert.Equal(new[] { "Blog", "News" }, fdDatabase.SelectFeed(-1).Select(f => f.Name).OrderBy(s => s));
            // Only items worth keeping come back: the read n1 and the starred n3.
            List<FeedItem> filAll = fdDatabase.Select(-1, null, false);
            Assert.Equal(new[] { "n3", "n1" }, Titles(filAll));
            Assert.Equal(new[] { true, false }, filAll.Select(fi => fi.IsStarred));
            Assert.Equal(new[] { false, true }, filAll.Select(fi => fi.IsRead));
            using (IsolatedStorageFile isfStore = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // The "Feeds" folder is gone after the import.
                Assert.False(isfStore.DirectoryExists("Feeds"));
            }
        }

        /// <summary>
        /// Reads the little-endian Int32 at the given offset.
        /// </summary>
        static int ReadInt(IsolatedStorageFile isfStore, string sFile, int iOffset)
        {
            using (Stream sStream = isfStore.OpenFile(sFile, FileMode.Open))
            using (BinaryReader brReader = new BinaryReader(sStream))
            {
                sStream.Position = iOffset;
                return brReader.ReadInt32();
            }
        }

        /// <summary>
        /// Asserts the file is longer than the cut, so a shorter file fails instead of growing.
        /// </summary>
        static void Truncate(IsolatedStorageFile isfStore, string sFile, int iLength)
        {
            using (Stream sStream = isfStore.OpenFile(sFile, FileMode.Open))
            {
                Assert.True(sStream.Length > iLength, sFile + " is shorter than expected");
                sStream.SetLength(iLength);
            }
        }
    }
}
