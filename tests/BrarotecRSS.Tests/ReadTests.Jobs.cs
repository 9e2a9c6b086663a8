using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace BrarotecRSS.Tests
{
    /// <summary>Reading feeds from the start program, continued: marks, arranging, tiles, storage repair, and a feed page that must not hang.</summary>
    public partial class ReadTests
    {
        [Fact]
        public void MarkFromTheRowMenusAndTheArticleMenu_IsStoredAndOutlivesARestart()
        {
            string sStore = Updated(), sFerry;
            using (PhoneSession psPhone = new PhoneSession(sStore))
            {
                psPhone.Do("tap Sea");
                psPhone.Do("tap Harbour");
                // Holding a row opens its menu. An unread, unstarred item offers "mark read" and
                // "pin item".
                Assert.Contains("menu: mark read | pin item", psPhone.Do("hold Ferry late again"));
                psPhone.Do("choose mark read");
                // A "/" after the row name picks that menu entry at once. Pinning stars the item
                // and leaves it unread.
                Assert.EndsWith("unread · starred", Row(psPhone.Do("hold New pier opens / pin item"), "New pier opens"));
                // Keeps the item's id part of its address, to reopen it directly in a later
                // session.
                sFerry = Regex.Match(psPhone.Do("tap Ferry late again"), @"FeedItemId=\d+").Value;
                psPhone.Do("back");
                // Harbour had 2 unread. Ferry is now read, which leaves 1.
                Assert.Contains("- Harbour · 1 ·", psPhone.Do("back"));
                psPhone.Do("back");

                psPhone.Do("tap all");
                psPhone.Do("hold Log entry 25 / mark read");
                psPhone.Do("tap Roses in bloom");
                psPhone.Do("bar pin item");
                psPhone.Do("back");
                // Opening Roses marked it read, so Garden drops from 1 to 0.
                Assert.Contains("- Garden · 0 ·", psPhone.Do("tap feeds"));
                psPhone.Do("tap all");
                psPhone.Do("tap Roses in bloom");
                // After "mark unread" the bar offers "mark read" again, and Garden goes back to 1
                // below.
                Assert.Contains("... mark read | unpin item", psPhone.Do("bar mark unread"));
                psPhone.Do("back");
                Assert.Contains("- Garden · 1 ·", psPhone.Do("tap feeds"));
            }

            // A read item opened by the unread list's address, as after a restore, keeps its new mark.
            using (PhoneSession psPhone = new PhoneSession(sStore, "/FeedItemPage.xaml?FeedCollection=unread&" + sFerry))
            {
                // Pinning a read item opened this way must leave it read, so the bar still offers
                // "mark unread".
                Assert.Contains("... mark unread | unpin item", psPhone.Do("bar pin item"));
            }

            using (PhoneSession psPhone = new PhoneSession(sStore))
            {
                // Sea is 3 - 1 = 2, Garden 1 after the mark unread, and Log is 25 - 1 = 24, all
                // read back after a restart.
                Assert.Equal(new[] { "Sea · 2", "Garden · 1", "Broken · 0", "Log · 24" }, Heads(psPhone.Screen, 2));
                Assert.Equal(new[] { "New pier opens", "Ferry late again", "Roses in bloom" }, Heads(psPhone.Do("tap starred"), 1));
                string sAll = psPhone.Do("tap all");
                Assert.DoesNotContain("unread", Row(sAll, "Ferry late again"));
                Assert.DoesNotContain("unread", Row(sAll, "Log entry 25"));
                Assert.EndsWith("unread · starred", Row(sAll, "Roses in bloom"));
            }
        }

        [Fact]
        public void MarkAllRead_OfAFeedAFolderAndAll_AsksAsTheSettingsSay_AndIsStored()
        {
            string sStore = Updated();
            using (PhoneSession psPhone = new PhoneSession(sStore))
            {
                // The feed wording of the question shows this is a feed. Cancel leaves Garden at
                // 1.
                Assert.Contains("mark all items in this feed as read", psPhone.Do("hold Garden / all read"));
                Assert.Contains("- Garden · 1 ·", psPhone.Do("answer cancel"));
                Assert.Contains("mark all items in this folder as read", psPhone.Do("hold Sea / all read"));
                psPhone.Do("answer cancel");
                psPhone.Do("tap Log");
                Assert.Contains("mark all items in this feed as read", psPhone.Do("bar all read"));
                // After ok, no row of Log's page ends in "unread".
                Assert.DoesNotContain(Rows(psPhone.Do("answer ok")), s => s.EndsWith("unread"));
                Assert.Contains("- Log · 0 ·", psPhone.Do("back"));
                psPhone.Do("tap Sea");
                Assert.Contains("mark all items in this folder as read", psPhone.Do("bar all read"));
                Assert.Equal(new[] { "Harbour · 0", "Tides · 0" }, Heads(psPhone.Do("answer ok"), 2));
                Assert.Contains("- Sea · 0 ·", psPhone.Do("back"));

                psPhone.Do("bar settings");
                // Turns off the confirmation for the start page's "all read", so the next tap
                // marks everything at once.
                psPhone.Do("tap show mark all read confirmation");
                psPhone.Do("bar save");
                string sScreen = psPhone.Do("bar all read");
                Assert.DoesNotContain("message:", sScreen);
                Assert.Contains("- Garden · 0 ·", sScreen);
            }

            using (PhoneSession psPhone = new PhoneSession(sStore))
            {
                Assert.Equal(new[] { "Sea · 0", "Garden · 0", "Broken · 0", "Log · 0" }, Heads(psPhone.Screen, 2));
                Assert.Empty(Rows(psPhone.Do("tap unread")));
            }
        }

        [Fact]
        public void MarkVisibleRead_AsksFirst_ThenMarksTheLoadedPageOfTheUnreadList()
        {
            string sStore = Updated();
            using (PhoneSession psPhone = new PhoneSession(sStore))
            {
                psPhone.Do("tap unread");
                // The loaded page is the 20 newest unread items.
                Assert.Contains("mark the visible items as read", psPhone.Do("bar mark read"));
                psPhone.Do("answer cancel");
                Assert.Equal(new[] { "Sea · 3", "Garden · 1", "Broken · 0", "Log · 25" }, Heads(psPhone.Do("tap feeds"), 2));
                psPhone.Do("tap unread");
                psPhone.Do("bar mark read");
                psPhone.Do("answer ok");
                // The 29 unread items are 3 in Sea, 1 in Garden and 25 in Log. The 20 newest are
                // the 4 outside Log and Log's 16 newest, so Log keeps 25 - 16 = 9.
                Assert.Equal(new[] { "Sea · 0", "Garden · 0", "Broken · 0", "Log · 9" }, Heads(psPhone.Do("tap feeds"), 2));
            }

            using (PhoneSession psPhone = new PhoneSession(sStore))
            {
                Assert.Equal(new[] { "Sea · 0", "Garden · 0", "Broken · 0", "Log · 9" }, Heads(psPhone.Screen, 2));
            }
        }

        [Fact]
        public void ArrangeFeeds_MovesFeedsAndWholeFolders_AndTheOrderIsStored()
        {
            string sStore = Updated();
            using (PhoneSession psPhone = new PhoneSession(sStore))
            {
                psPhone.Do("bar arrange feeds");
                psPhone.Do("tap Log");
                // Log moves from the bottom to the top.
                Assert.Equal(new[] { "Log", "Sea", "Garden", "Broken" }, Heads(psPhone.Do("bar move to top"), 1));
                psPhone.Do("tap Garden");
                psPhone.Do("bar move up");
                psPhone.Do("tap Sea");
                // Garden moved up past Sea. Sea, a folder, then moves to the bottom as a whole.
                Assert.Equal(new[] { "Log", "Garden", "Broken", "Sea" }, Heads(psPhone.Do("bar move to bottom"), 1));
                // A folder of two feeds that is already at the bottom stays there.
                Task<string> tBottom = Task.Run(() => psPhone.Do("bar move to bottom"));
                // The wait is bounded, so a hang fails this test instead of blocking the run.
                Assert.True(tBottom.Wait(30000), "moving the last folder to the bottom hung");
                Assert.Equal(new[] { "Log", "Garden", "Broken", "Sea" }, Heads(tBottom.Result, 1));
                psPhone.Do("tap Log");
                // Moving Log down gives Garden, Log, Broken, Sea, as the restart below checks.
                psPhone.Do("bar move down");
                // Saving returns to the start page, whose bar offers "add feeds".
                Assert.Contains("bar: add feeds", psPhone.Do("bar save"));

                psPhone.Do("tap Sea");
                psPhone.Do("bar arrange feeds");
                // Arranging inside Sea moves only the feeds of that folder: Tides goes above
                // Harbour.
                psPhone.Do("tap Tides");
                psPhone.Do("bar move up");
                psPhone.Do("bar save");
            }

            using (PhoneSession psPhone = new PhoneSession(sStore))
            {
                Assert.Equal(new[] { "Garden", "Log", "Broken", "Sea" }, Heads(psPhone.Screen, 1));
                Assert.Equal(new[] { "Tides", "Harbour" }, Heads(psPhone.Do("tap Sea"), 1));
            }
        }

        [Fact]
        public void PinToStart_TogglesTilesWithCountAndLatestTitleAsSet_AndTheirAddressesOpenTheFeedOrFolder()
        {
            string sStore = Updated();
            using (PhoneSession psPhone = new PhoneSession(sStore))
            {
                psPhone.Do("hold Garden / pin to start");
                psPhone.Do("hold Sea / pin to start");
                psPhone.Do("tap Log");
                psPhone.Do("bar pin to start");
                string sTiles = psPhone.Do("tiles");
                // The start tile counts all unread items: 3 + 1 + 25 = 29.
                Assert.Contains("[tile /]  (29)", sTiles);
                Assert.Contains("[tile /CategoryPage.xaml?Category=Sea] Sea (3)", sTiles);
                Assert.Matches(@"\[tile /FeedPage\.xaml\?FeedId=\d+\] Garden \(1\)", sTiles);
                // Captures the Log tile's address for reuse. Its back shows the newest entry.
                string sLog = Regex.Match(sTiles, @"\[tile (/FeedPage\.xaml\?FeedId=\d+)\] Log \(25\) / back: Log Log entry 25").Groups[1].Value;
                Assert.NotEqual(string.Empty, sLog);

                psPhone.Do("back");
                // Pinning Garden again takes its tile off.
                psPhone.Do("hold Garden / pin to start");
                Assert.DoesNotContain("Garden", psPhone.Do("tiles"));
                psPhone.Do("bar settings");
                psPhone.Do("tap show unread count on tile");
                psPhone.Do("tap show latest article on tile");
                psPhone.Do("bar save");
                sTiles = psPhone.Do("tiles");
                Assert.Contains("[tile " + sLog + "] Log", sTiles);
                // With both tile settings off, no tile shows a count or a back side.
                Assert.DoesNotContain("(", sTiles);
                Assert.DoesNotContain("back:", sTiles);

                // Opening the tile's address shows Log's page with all 25 items.
                string sScreen = psPhone.Do("open " + sLog);
                Assert.StartsWith("[" + sLog + "]", sScreen);
                Assert.Equal(25, Rows(sScreen).Count);
            }

            // Starting at a folder tile's address opens that folder.
            using (PhoneSession psPhone = new PhoneSession(sStore, "/CategoryPage.xaml?Category=Sea"))
            {
                Assert.Equal(new[] { "Harbour", "Tides" }, Heads(psPhone.Screen, 1));
            }
        }

        [Fact]
        public void DamagedIndex_IsFoundAtStart_RebuiltOnOk_AndCancelEndsTheApp()
        {
            string sStore = Damaged(Updated());
            using (PhoneSession psPhone = new PhoneSession(sStore))
            {
                Assert.Contains("feed indexes are damaged and need to be rebuilt", psPhone.Screen);
                psPhone.Do("answer ok");
                Assert.Contains("The feed indexes have been rebuilt.", psPhone.Do("wait rebuilt"));
                psPhone.Do("answer ok");
                Assert.Equal(new[] { "Sea · 3", "Garden · 1", "Broken · 0", "Log · 25" }, Heads(psPhone.Do("wait Log · 25"), 2));
            }

            // A fresh damaged copy, for the cancel path.
            using (PhoneSession psPhone = new PhoneSession(Damaged(Updated())))
            {
                psPhone.Do("answer cancel");
                Assert.Contains("(the app ended: FeedIndexRebuildCanceled)", psPhone.Close());
            }
        }

        private static string Damaged(string sStore)
        {
            // Single requires exactly one item index file in the store. Cutting it short makes the
            // start check find it damaged.
            using (FileStream fsIndex = File.OpenWrite(Directory.GetFiles(sStore, "FeedItemIndex.dat", SearchOption.AllDirectories).Single()))
            {
                fsIndex.SetLength(30);
            }

            return sStore;
        }

        [Fact]
        public void SwipingToTheNextFeedWhileTheItemsStillLoad_DoesNotHangTheFeedPage()
        {
            // 3000 items, so storing them takes long enough to still hold the storage while
            // Harbour loads.
            sfServices.Write("pile.xml", Rss("Pile", string.Concat(Enumerable.Range(1, 3000).Select(i => RssItem("Pile " + i, "-", "01 Jan 2024")))));
            string sStore = Updated();
            using (PhoneSession psPhone = new PhoneSession(sStore))
            {
                sfServices.AddByHand(psPhone, "Pile", "pile.xml");
            }

            using (PhoneSession psPhone = new PhoneSession(sStore))
            {
                // Storing Pile's 3000 new items holds the storage, so Harbour's items are still
                // loading when the finger swipes on to Tides.
                psPhone.Do("hold Pile / update");
                psPhone.Do("tap Sea");
                psPhone.Do("tap Harbour");
                Task<string> tSwipe = Task.Run(() => psPhone.Do("swipe left"));
                // The wait is bounded, so a hang fails this test instead of blocking the run.
                Assert.True(tSwipe.Wait(30000), "the feed page hung");
                // Swiping left from Harbour goes to the next feed in its folder, Tides.
                Assert.Equal(new[] { "Spring tides explained" }, Heads(psPhone.Do("wait Spring tides"), 1));
            }
        }
    }
}
