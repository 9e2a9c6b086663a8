/*
 * Checks subscribing in two ways. Session tests drive the app through PhoneSession against feed
 * files that ServicesFixture serves. Direct tests call App.MainView on the UI thread through Store
 * to check folder order and duplicate addresses. The direct tests start with Store.Clear and
 * Store.Open, and they close and reopen the database so the second look proves what was stored.
 * The Store collection keeps all of these from running alongside other tests that use the store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BrarotecRSS;
using BrarotecRSS.Syndication;
using Xunit;

namespace BrarotecRSS.Tests
{
    /// <summary>
    /// Subscribing from the start program: add a feed by hand, edit it, delete feeds and folders,
    /// browse the web for a feed and add popular feeds; then the rules they rest on.
    /// </summary>
    [Collection("Store")]
    public class SubscribeTests : IClassFixture<ServicesFixture>
    {
        /// <summary>
        /// Serves the test files over a local address; Url gives a file's full address under it,
        /// and AddByHand adds a feed through the edit page.
        /// </summary>
        private readonly ServicesFixture sfServices;

        public SubscribeTests(ServicesFixture sfFixture)
        {
            sfServices = sfFixture;
            // xUnit builds a new instance of this class for each test, so these files are written
            // again before every test. The page mixes upper- and lower-case tags, quoted and
            // unquoted attributes, an absolute and a relative href, and a stylesheet link that is
            // not a feed.
            sfServices.Write("quay.xml", Rss("Quay Notes", "Ferry late", "Tide high"));
            sfServices.Write("Moor-Walks.xml", Rss("Moor Walks", "Heather in bloom"));
            sfServices.Write("walks.html",
                "<HTML><HEAD><TITLE>Walks</TITLE>" +
                "<LINK REL=\"alternate\" TYPE=\"application/rss+xml\" TITLE=\"Quay Notes\" HREF=\"/feeds/quay.xml\">" +
                "<link rel=\"stylesheet\" href=\"walks.css\">" +
                "<link rel=alternate type=application/rss+xml title=\"Moor Walks\" href=Moor-Walks.xml>" +
                "</HEAD><BODY>Walks by the sea</BODY></HTML>");
        }

        private static string Rss(string sTitle, params string[] saItems)
        {
            return "<rss version=\"2.0\"><channel><title>" + sTitle + "</title>" + string.Concat(saItems.Select((s, i) =>
                "<item><title>" + s + "</title><link>http://127.0.0.1/" + i + "</link><pubDate>0" + (i + 1) + " Apr 2024 10:00 GMT</pubDate></item>")) + "</channel></rss>";
        }

        /// <summary>
        /// Save refuses an empty name, then an empty address, each time with a message, and stays
        /// on the new-feed page (FeedId=-1). A new folder is then typed in, and after the restart
        /// the feed is found inside it.
        /// </summary>
        [Fact]
        public void AddFeedByHand_RefusesAnEmptyNameOrAddress_AndKeepsTheFeedAfterARestart()
        {
            string sStore = PhoneSession.NewStore();
            using (PhoneSession psPhone = new PhoneSession(sStore))
            {
                psPhone.Do("tap Please add some feeds to get started.");
                Assert.Contains("[/EditFeedPage.xaml?FeedId=-1]", psPhone.Do("tap add feed manually"));
                Assert.Contains("message: error: Please enter a name. [ok]", psPhone.Do("bar save"));
                psPhone.Do("answer ok");
                psPhone.Do("type tbName Harbour News");
                // Typing no text leaves the address empty, so save asks for a URL next.
                psPhone.Do("type tbUrl");
                Assert.Contains("message: error: Please enter a URL. [ok]", psPhone.Do("bar save"));
                Assert.Contains("[/EditFeedPage.xaml?FeedId=-1]", psPhone.Do("answer ok"));

                psPhone.Do("type tbUrl " + sfServices.Url("harbour.xml"));
                psPhone.Do("pick lpFolder new folder");
                psPhone.Do("type tbFolder Sea");
                string sScreen = psPhone.Do("bar save");
                Assert.Contains("[/MainPage.xaml]", sScreen);
                // The new folder appears as a row on the main page, and the empty-list hint is
                // gone.
                Assert.Contains("- Sea ·", sScreen);
                Assert.DoesNotContain("Please add some feeds", sScreen);

                Assert.Contains("- Garden Diary ·", sfServices.AddByHand(psPhone, "Garden Diary", "garden.atom"));
            }

            using (PhoneSession psPhone = new PhoneSession(sStore))
            {
                Assert.Contains("- Garden Diary ·", psPhone.Screen);
                // A folder's feeds appear only after its row is tapped.
                Assert.Contains("- Harbour News ·", psPhone.Do("tap Sea"));
                string sScreen = psPhone.Do("hold Harbour News / edit feed");
                Assert.Contains("[tbUrl: " + sfServices.Url("harbour.xml") + "]", sScreen);
                Assert.Contains("lpFolder: < Sea >", sScreen);
                // The picked folder outlives a switch to another app and back.
                psPhone.Do("leave");
                Assert.Contains("lpFolder: < Sea >", psPhone.Do("return"));
            }
        }

        [Fact]
        public void EditFeed_FromTheRowMenuAndFromFeedPage_StoresNameAddressFolderAndLanguage()
        {
            string sStore = PhoneSession.NewStore();
            // The first session runs with LC_ALL set to C.UTF-8. The final check reads the
            // unedited feed's language in a session started without it.
            using (PhoneSession psPhone = new PhoneSession(sStore, null, new Dictionary<string, string> { { "LC_ALL", "C.UTF-8" } }))
            {
                sfServices.AddByHand(psPhone, "Harbour News", "harbour.xml");
                sfServices.AddByHand(psPhone, "Garden Diary", "garden.atom");

                // Feeds are numbered in the order they were added, so the second one has FeedId 2.
                Assert.Contains("[/EditFeedPage.xaml?FeedId=2]", psPhone.Do("hold Garden Diary / edit feed"));
                psPhone.Do("type tbName Quay Notes");
                psPhone.Do("type tbUrl " + sfServices.Url("quay.xml"));
                psPhone.Do("pick lpFolder new folder");
                psPhone.Do("type tbFolder Sea");
                psPhone.Do("pick lpLanguage French");
                string sScreen = psPhone.Do("bar save");
                Assert.Contains("- Sea ·", sScreen);
                Assert.DoesNotContain("Garden Diary", sScreen);

                psPhone.Do("tap Harbour News");
                // Editing opened from the feed page returns to that page on save, not to the main
                // page.
                Assert.Contains("[/EditFeedPage.xaml?FeedId=1]", psPhone.Do("bar edit feed"));
                psPhone.Do("type tbName Harbour Log");
                // Picks the folder created by the first edit.
                psPhone.Do("pick lpFolder Sea");
                sScreen = psPhone.Do("bar save");
                Assert.Contains("[/FeedPage.xaml?FeedId=1]", sScreen);
                Assert.Contains("Harbour Log", sScreen);
            }

            using (PhoneSession psPhone = new PhoneSession(sStore))
            {
                Assert.Contains("- Quay Notes ·", psPhone.Do("tap Sea"));
                Assert.Contains("- Harbour Log ·", psPhone.Screen);
                string sScreen = psPhone.Do("hold Quay Notes / edit feed");
                Assert.Contains("[tbUrl: " + sfServices.Url("quay.xml") + "]", sScreen);
                Assert.Contains("lpFolder: < Sea >", sScreen);
                Assert.Contains("lpLanguage: < French >", sScreen);
                psPhone.Do("back");
                Assert.Contains("lpLanguage: < English (United States) >", psPhone.Do("hold Harbour Log / edit feed"));
            }
        }

        [Fact]
        public void DeleteFeedsAndAFolder_EachAfterItsConfirmation_TakesTheirItemsAlong()
        {
            string sStore = PhoneSession.NewStore();
            using (PhoneSession psPhone = new PhoneSession(sStore))
            {
                sfServices.AddByHand(psPhone, "Quay Notes", "quay.xml", "new folder", "Sea");
                sfServices.AddByHand(psPhone, "Moor Walks", "Moor-Walks.xml", "Sea");
                sfServices.AddByHand(psPhone, "Garden Diary", "garden.atom");
                sfServices.AddByHand(psPhone, "Harbour News", "harbour.xml");
                psPhone.Do("bar update");
                // After the update, three item files named Item*.dat sit somewhere under the store
                // folder.
                Assert.Equal(3, Directory.GetFiles(sStore, "Item*.dat", SearchOption.AllDirectories).Length);

                // EditFeedPage's button, opened from MainPage's row menu; then AddFeed stays open.
                psPhone.Do("hold Harbour News / edit feed");
                // The delete button asks first; cancel leaves the edit page of feed 4 open.
                Assert.Contains("message: confirm: Delete the feed 'Harbour News'? [ok] [cancel]", psPhone.Do("tap delete feed"));
                Assert.Contains("[/EditFeedPage.xaml?FeedId=4]", psPhone.Do("answer cancel"));
                psPhone.Do("tap delete feed");
                Assert.DoesNotContain("Harbour News", psPhone.Do("answer ok"));
                Assert.Contains("[/AddFeed.xaml]", psPhone.Do("bar add feeds"));
                psPhone.Do("back");

                // Arrange mode: select, delete.
                psPhone.Do("bar arrange feeds");
                psPhone.Do("tap Garden Diary");
                // In arrange mode the selected feed is deleted from the app bar after its own
                // prompt.
                Assert.Contains("message: delete feed: Delete the feed 'Garden Diary'? [ok] [cancel]", psPhone.Do("bar delete feed"));
                Assert.DoesNotContain("Garden Diary", psPhone.Do("answer ok"));
                psPhone.Do("bar save");

                // The row menu on a folder.
                Assert.Contains("message: delete feed: Delete the folder 'Sea' and all its feeds? [ok] [cancel]", psPhone.Do("hold Sea / delete"));
                // Confirming the folder deletion removes both of its feeds and leaves the list
                // empty.
                Assert.Contains("(Please add some feeds to get started.)", psPhone.Do("answer ok"));
            }

            using (PhoneSession psPhone = new PhoneSession(sStore))
                Assert.Contains("(Please add some feeds to get started.)", psPhone.Screen);

            // After both sessions, no item file and no Settings.dat remains anywhere under the
            // store folder.
            Assert.Empty(Directory.GetFiles(sStore, "Item*.dat", SearchOption.AllDirectories));
            Assert.Empty(Directory.GetFiles(sStore, "Settings.dat", SearchOption.AllDirectories));
        }

        [Fact]
        public void BrowseForFeed_ListsTheFeedsAPageAnnounces_AndSubscribesToTheTappedOne()
        {
            string sStore = PhoneSession.NewStore();
            using (PhoneSession psPhone = new PhoneSession(sStore))
            {
                psPhone.Do("bar add feeds");
                psPhone.Do("tap browse for feed");
                psPhone.Do("type tbAddress " + sfServices.BaseUrl.Substring(7) + "/feeds/walks.html");
                psPhone.Do("enter");
                // Both alternate links are listed with full addresses: the relative href is
                // resolved against the page's folder, and the stylesheet link is left out.
                string sScreen = psPhone.Do("wait feeds found");
                Assert.Contains("2 feeds found", sScreen);
                Assert.Contains("- Quay Notes · " + sfServices.Url("quay.xml"), sScreen);
                Assert.Contains("- Moor Walks · " + sfServices.Url("Moor-Walks.xml"), sScreen);

                // Tapping a found feed subscribes to it and returns to the main page; an update
                // then fetches its item.
                sScreen = psPhone.Do("tap Moor Walks");
                Assert.Contains("[/MainPage.xaml]", sScreen);
                Assert.Contains("- Moor Walks ·", sScreen);
                psPhone.Do("bar update");
                Assert.Contains("Heather in bloom", psPhone.Do("tap all"));
            }
        }

        [Fact]
        public void AddPopularFeeds_SavesTheTickedFeedsNotYetSubscribed()
        {
            string sStore = PhoneSession.NewStore();
            using (PhoneSession psPhone = new PhoneSession(sStore))
            {
                psPhone.Do("tap Please add some feeds to get started.");
                string sScreen = psPhone.Do("tap add popular feeds");
                // The list shows its entries unticked before any has been picked.
                Assert.Contains("- [ ] · BBC News · http://feeds.bbci.co.uk/news/rss.xml", sScreen);
                Assert.Contains("- [ ] · xkcd · https://xkcd.com/rss.xml", sScreen);

                // Ticks two entries, then unticks one of them again, so save stores just the
                // other.
                psPhone.Do("tap xkcd");
                psPhone.Do("tap BBC News");
                Assert.Contains("- [ ] · BBC News", psPhone.Do("tap BBC News"));
                sScreen = psPhone.Do("bar save");
                Assert.Contains("[/MainPage.xaml]", sScreen);
                Assert.DoesNotContain("BBC News", sScreen);

                psPhone.Do("bar add feeds");
                // On the second visit the subscribed entry shows as ticked. Saving with it still
                // ticked and one more entry added leaves a single row for it.
                Assert.Contains("- [x] · xkcd", psPhone.Do("tap add popular feeds"));
                psPhone.Do("tap Slashdot");
                sScreen = psPhone.Do("bar save");
                Assert.Single(Regex.Matches(sScreen, "- xkcd ·"));
                Assert.Contains("- Slashdot ·", sScreen);
            }

            using (PhoneSession psPhone = new PhoneSession(sStore))
            {
                Assert.Contains("- xkcd ·", psPhone.Screen);
                Assert.Contains("- Slashdot ·", psPhone.Screen);
            }
        }

        /// <summary>The folder change EditFeedPage makes on save.</summary>
        private static void MoveToFolder(Feed fFeed, string sCategory)
        {
            // Runs on the UI thread as the page does: first the category change, then the feed is
            // stored.
            Store.Ui(() =>
            {
                App.MainView.ChangeFeedCategory(fFeed, fFeed.CategoryName, sCategory);
                App.MainView.UpdateFeed(fFeed);
            });
        }

        private static string Order()
        {
            // Lists SortedFeeds as position:name/folder, for example '00001:B/Sea'; a feed outside
            // any folder ends with a bare slash.
            return string.Join(" ", App.MainView.SortedFeeds.Select(f => f.SortPos + ":" + f.Name + "/" + f.CategoryName));
        }

        [Fact]
        public void FolderChanges_KeepAFolderTogether_AndTheSortPositionsAreStored()
        {
            Store.Clear();
            Store.Open();
            Feed fA = Store.AddFeed("A", "http://127.0.0.1/a");
            Feed fB = Store.AddFeed("B", "http://127.0.0.1/b", "Sea");
            Store.AddFeed("C", "http://127.0.0.1/c");
            Store.AddFeed("D", "http://127.0.0.1/d", "Sea");
            // A feed added to a folder goes after the folder's last feed.
            Assert.Equal("00000:A/ 00001:B/Sea 00002:D/Sea 00003:C/", Order());

            // Into a folder: after its last feed; out of a folder: to the end.
            MoveToFolder(fA, "Sea");
            // A moved into Sea goes after D, the folder's last feed, and the positions are
            // renumbered from 00000.
            Assert.Equal("00000:B/Sea 00001:D/Sea 00002:A/Sea 00003:C/", Order());
            MoveToFolder(fB, "");
            // B leaving Sea goes to the end, behind C.
            Assert.Equal("00000:D/Sea 00001:A/Sea 00002:C/ 00003:B/", Order());
            Store.Close();

            // After reopening, the positions are unchanged, so they were stored. The display list
            // folds Sea's feeds into one Sea entry ahead of C and B.
            Store.Open();
            Assert.Equal("00000:D/Sea 00001:A/Sea 00002:C/ 00003:B/", Order());
            Assert.Equal(new[] { "Sea", "C", "B" }, App.MainView.DisplayFeeds.Select(f => f.Name));
            Store.Close();
        }

        [Fact]
        public void AddingASubscribedAddress_UpdatesThatFeed_InsteadOfAddingASecond()
        {
            Store.Clear();
            Store.Open();
            Feed fHarbour = Store.AddFeed("Harbour", "http://127.0.0.1/harbour.xml");
            Store.AddFeed("Garden", "http://127.0.0.1/garden.atom", "Land");

            // As EditFeedPage, FeedBrowser and the pick lists add a feed.
            Store.Ui(() => App.MainView.AddFeed(new Feed { Name = "Harbour News", Url = "http://127.0.0.1/harbour.xml", CategoryName = "Land" }, true, true, false, true));
            // The same address with a new name and folder updates the existing feed object. Two
            // feeds remain, and the first object added now sits in Land after Garden under its new
            // name.
            Assert.Equal(2, App.MainView.Feeds.Count);
            Assert.Same(fHarbour, App.MainView.SortedFeeds[1]);
            Assert.Equal("00000:Garden/Land 00001:Harbour News/Land", Order());
            Store.Close();

            Store.Open();
            // The updated name, folder and position survive a reopen.
            Assert.Equal("00000:Garden/Land 00001:Harbour News/Land", Order());
            Store.Close();
        }
    }
}
