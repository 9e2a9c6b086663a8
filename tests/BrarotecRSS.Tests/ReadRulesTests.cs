using System;
using System.Collections.Generic;
using System.Linq;
using BrarotecRSS;
using BrarotecRSS.Syndication;
using Microsoft.Phone.Shell;
using Xunit;

namespace BrarotecRSS.Tests
{
    /// <summary>
    /// The rules reading and arranging feeds rest on, in the view model and storage: folder rows and tiles
    /// count their feeds' unread items and marking a folder read counts only its feeds; arranging
    /// moves whole folders at the top and single feeds inside one, stored as zero-padded sort
    /// positions.
    /// </summary>
    [Collection("Store")]
    public class ReadRulesTests
    {
        /// <summary>
        /// Item times are counted from this fixed base, an hour apart, so their order by date is
        /// always known.
        /// </summary>
        static readonly DateTime dtBase = new DateTime(2024, 5, 1, 0, 0, 0, DateTimeKind.Utc);

        static void AddItems(Feed fFeed, int iCount)
        {
            // Item titles are the feed name plus the index, so the first item of C is "C0". Item i
            // is i hours after the base, so a higher index is newer.
            Store.AddItems(fFeed, Enumerable.Range(0, iCount).Select(i => Store.Item(fFeed.Name + i, dtBase.AddHours(i))));
        }

        static List<string> Names(IEnumerable<Feed> ieFeeds)
        {
            return ieFeeds.Select(f => f.Name).ToList();
        }

        [Fact]
        public void FolderRowsAndTilesSumTheirFeedsUnreadCounts_AndMarkingAFolderReadCountsOnlyItsFeeds()
        {
            Store.Clear();
            Store.Open();
            Feed fA = Store.AddFeed("A", "http://127.0.0.1/a", "Sea & Shore");
            Feed fB = Store.AddFeed("B", "http://127.0.0.1/b", "Sea & Shore");
            Feed fC = Store.AddFeed("C", "http://127.0.0.1/c");
            AddItems(fA, 2);
            AddItems(fB, 3);
            AddItems(fC, 1);

            Feed fFolder = null;
            string sUrl = "/CategoryPage.xaml?Category=Sea%20%26%20Shore";
            // Finds the tile by its address. Single fails if pinning left no such tile or more
            // than one.
            Func<int> fTileCount = () => ShellTile.ActiveTiles.Single(t => t.NavigationUri.OriginalString == sUrl).Count;
            Store.Ui(() =>
            {
                // A count of 0 and a null title are passed here. The tile's count comes from
                // UpdateUnreadCount on the next line.
                App.MainView.PinToStart("Sea & Shore", sUrl, 0, null);
                App.MainView.UpdateUnreadCount();
                App.MainView.UpdateDisplayFeeds(true);
                fFolder = App.MainView.DisplayFeeds.Single(f => f.IsCategory);
            });
            Assert.Equal(new[] { "Sea & Shore", "C" }, Names(App.MainView.DisplayFeeds));
            // 5 is A's 2 plus B's 3. C's one item is outside the folder and is not counted.
            Assert.Equal(5, fFolder.UnreadCount);
            Assert.Equal(5, fTileCount());

            bool bMarked = false;
            Store.Ui(() =>
            {
                // The confirmation is turned off so the mark does not wait on a dialog. It is set
                // back afterwards because the tests in the "Store" collection share one view
                // model.
                App.MainView.ShowMarkAllReadConfirmation = false;
                bMarked = App.MainView.MarkAllRead(-1, "Sea & Shore");
                App.MainView.ShowMarkAllReadConfirmation = true;
            });
            Assert.True(bMarked);
            Assert.Equal(new[] { 0, 0, 1 }, new[] { fA, fB, fC }.Select(f => f.UnreadCount));
            Assert.Equal(0, fFolder.UnreadCount);
            Assert.Equal(0, fTileCount());
            // Pinning the same address a second time takes the tile off again, so later tests
            // start with no tile.
            Store.Ui(() => App.MainView.PinToStart("Sea & Shore", sUrl, 0, null));
            // Continuation rows are left out. Only C's one item is still unread.
            Assert.Equal(new[] { "C0" }, App.MainView.FeedDatabase.SelectUnread(null).Where(fi => !fi.IsContinuation).Select(fi => fi.Title));

            // Reopening the store reads the counts back from storage, which proves the marks were
            // saved.
            Store.Close();
            Store.Open();
            Assert.Equal(new[] { 0, 0, 1 }, App.MainView.Feeds.Select(f => f.UnreadCount));
        }

        [Fact]
        public void MovesShiftWholeFoldersAtTheTopAndSingleFeedsInsideOne_AndAreStoredAsZeroPaddedPositions()
        {
            Store.Clear();
            Store.Open();
            Feed fX = Store.AddFeed("X", "http://127.0.0.1/x");
            Feed fA = Store.AddFeed("A", "http://127.0.0.1/a", "Sea");
            Feed fB = Store.AddFeed("B", "http://127.0.0.1/b", "Sea");
            Feed fY = Store.AddFeed("Y", "http://127.0.0.1/y");
            Store.Ui(() => App.MainView.UpdateDisplayFeeds(true));
            Assert.Equal(new[] { "X", "A", "B", "Y" }, Names(App.MainView.SortedFeeds));

            Store.Ui(() =>
            {
                // Moving the folder to the top moves A and B together: X, A, B, Y becomes A, B, X,
                // Y. Y then moves up past X, and inside Sea A moves down past B.
                App.MainView.MoveFeedTop(App.MainView.DisplayFeeds.Single(f => f.IsCategory));
                App.MainView.MoveFeedUp(fY);
                App.MainView.SelectedCategory = "Sea";
                App.MainView.MoveFeedDown(fA);
                App.MainView.SelectedCategory = string.Empty;
            });
            Assert.Equal(new[] { "B", "A", "Y", "X" }, Names(App.MainView.SortedFeeds));

            // Previous and next stay among the feeds of the same folder, or of no folder.
            Assert.Equal(new[] { fA.Id, -1, fX.Id, -1 }, new[] { App.MainView.GetNextFeedId(fB), App.MainView.GetNextFeedId(fA),
                App.MainView.GetNextFeedId(fY), App.MainView.GetPrevFeedId(fY) });

            // To the bottom inside a folder is to the end of that folder, not of the whole list.
            Store.Ui(() =>
            {
                App.MainView.SelectedCategory = "Sea";
                App.MainView.MoveFeedBottom(fB);
                App.MainView.SelectedCategory = string.Empty;
            });
            Assert.Equal(new[] { "A", "B", "Y", "X" }, Names(App.MainView.SortedFeeds));

            Store.Close();
            Store.Open();
            Assert.Equal(new[] { "A", "B", "Y", "X" }, Names(App.MainView.SortedFeeds));
            // The positions are zero-padded to five digits, so their text order matches their
            // number order ("00002" sorts before "00010").
            Assert.Equal(new[] { "00000", "00001", "00002", "00003" }, App.MainView.SortedFeeds.Select(f => f.SortPos));
        }
    }
}
