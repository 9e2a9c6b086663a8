using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace BrarotecRSS.Tests
{
    /// <summary>
    /// Reading feeds from the start program, on RSS 2.0, RSS 1.0 and Atom documents served here and
    /// one address that answers 404: refresh, browse, read, mark, arrange, tiles, storage repair.
    /// Two stores are made once (feeds added; then refreshed) and each test works on a copy.
    /// </summary>
    [Collection("Store")]
    public partial class ReadTests : IClassFixture<ServicesFixture>, IDisposable
    {
        /// <summary>
        /// xUnit makes a new class instance for each test, so the two prepared stores are kept in
        /// statics and built only once per run.
        /// </summary>
        private static string sAddedStore, sUpdatedStore;
        private readonly ServicesFixture sfServices;
        /// <summary>
        /// The copies this test made, deleted in Dispose.
        /// </summary>
        private readonly List<string> lsStores = new List<string>();

        public ReadTests(ServicesFixture sfFixture)
        {
            sfServices = sfFixture;
            // The services fixture is shared by the whole class, and some tests rewrite the feeds
            // with news. Every test therefore starts from the base documents with 25 Log entries.
            WriteFeeds(false, 25);
        }

        public void Dispose()
        {
            lsStores.ForEach(s => Directory.Delete(s, true));
        }

        /// <summary>Harbour (RSS 2.0), Tides (RSS 1.0), Garden (Atom) and Log (RSS 2.0, iLog items); bNews adds one item to the first three.</summary>
        private void WriteFeeds(bool bNews, int iLog)
        {
            // The news item has the newest date and comes first.
            sfServices.Write("harbour.xml", Rss("Harbour News", (bNews ? RssItem("Storm warning", "Wind.", "08 May 2024") : "") +
                RssItem("New pier opens", "A pier opened.", "07 May 2024") + RssItem("Ferry late again", "The ferry was late.", "06 May 2024")));
            sfServices.Write("tides.rdf", "<?xml version=\"1.0\"?><rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\" xmlns=\"http://purl.org/rss/1.0/\" " +
                "xmlns:dc=\"http://purl.org/dc/elements/1.1/\"><channel rdf:about=\"urn:tides\"><title>Tide Science</title></channel>" +
                (bNews ? "<item rdf:about=\"urn:t2\"><title>Neap tides</title><link>http://127.0.0.1/t2</link><dc:date>2024-05-09T12:00:00Z</dc:date></item>" : "") +
                "<item rdf:about=\"urn:t1\"><title>Spring tides explained</title><link>http://127.0.0.1/t1</link><description>The moon pulls.</description>" +
                "<dc:date>2024-05-02T12:00:00Z</dc:date></item></rdf:RDF>");
            sfServices.Write("garden.atom", "<?xml version=\"1.0\"?><feed xmlns=\"http://www.w3.org/2005/Atom\"><title>Garden Diary</title>" +
                (bNews ? "<entry><title>Tulips</title><id>urn:g2</id><updated>2024-05-10T08:00:00Z</updated><summary>Yellow.</summary></entry>" : "") +
                "<entry><title>Roses in bloom</title><id>urn:g1</id><link href=\"http://127.0.0.1/g1\"/><updated>2024-05-03T08:00:00Z</updated>" +
                "<summary>Red roses.</summary></entry></feed>");
            // Entry numbers are two digits ("Log entry 01"). Entry i is dated day i of the month,
            // so a higher entry is newer.
            sfServices.Write("log.xml", Rss("Ship Log", string.Concat(Enumerable.Range(1, iLog).Select(i => RssItem("Log entry " + i.ToString("00"), "Entry " + i + ".", i + " Apr 2024")))));
        }

        private static string Rss(string sTitle, string sItems)
        {
            return "<?xml version=\"1.0\"?><rss version=\"2.0\"><channel><title>" + sTitle + "</title>" + sItems + "</channel></rss>";
        }

        private static string RssItem(string sTitle, string sText, string sDay)
        {
            // The title is escaped into the link, so titles with spaces still give a valid
            // address.
            return "<item><title>" + sTitle + "</title><link>http://127.0.0.1/" + Uri.EscapeDataString(sTitle) + "</link><description>" + sText +
                "</description><pubDate>" + sDay + " 10:00:00 GMT</pubDate></item>";
        }

        /// <summary>The list rows of a screen, without their marks.</summary>
        private static List<string> Rows(string sScreen)
        {
            // A row starts with "- " or "* ", which marks it. Those two characters are cut off.
            return sScreen.Split('\n').Select(s => s.Trim()).Where(s => s.StartsWith("- ") || s.StartsWith("* ")).Select(s => s.Substring(2)).ToList();
        }

        /// <summary>The first iParts parts of each row: its name, then its count or date.</summary>
        private static List<string> Heads(string sScreen, int iParts)
        {
            // For example, "Sea · 3 · last updated ..." with iParts 2 gives "Sea · 3".
            return Rows(sScreen).Select(s => string.Join(" · ", s.Split(" · ").Take(iParts))).ToList();
        }

        private static string Row(string sScreen, string sStart)
        {
            // The separator after the name keeps "Log" from matching "Log entry 25". Single
            // demands exactly one match.
            return Rows(sScreen).Single(s => s.StartsWith(sStart + " · "));
        }

        private static string CopyOf(string sFrom, string sTo = null)
        {
            // Without a target, a new empty store is made.
            sTo = sTo ?? PhoneSession.NewStore();
            foreach (string sFile in Directory.GetFiles(sFrom, "*", SearchOption.AllDirectories))
            {
                // Relative paths keep the store's folder layout in the copy.
                string sTarget = Path.Combine(sTo, Path.GetRelativePath(sFrom, sFile));
                Directory.CreateDirectory(Path.GetDirectoryName(sTarget));
                File.Copy(sFile, sTarget);
            }

            return sTo;
        }

        private string Store(string sPrepared)
        {
            // Each test works on its own copy, so the prepared store is never changed.
            lsStores.Add(CopyOf(sPrepared));
            return lsStores.Last();
        }

        /// <summary>Harbour and Tides in the folder Sea, Garden, Broken (404) and Log, added by hand and never updated.</summary>
        private string Added()
        {
            // Built on the first call only. Every later call returns a copy.
            if (sAddedStore == null)
            {
                string sStore = PhoneSession.NewStore();
                using (PhoneSession psPhone = new PhoneSession(sStore))
                {
                    // Harbour creates the folder Sea, and Tides is then put into it.
                    sfServices.AddByHand(psPhone, "Harbour", "harbour.xml", "new folder", "Sea");
                    sfServices.AddByHand(psPhone, "Tides", "tides.rdf", "Sea");
                    sfServices.AddByHand(psPhone, "Garden", "garden.atom");
                    sfServices.AddByHand(psPhone, "Broken", "broken.xml");
                    // A feed added but never updated shows 0.
                    Assert.Contains("- Log · 0 · never updated", sfServices.AddByHand(psPhone, "Log", "log.xml"));
                }

                sAddedStore = sStore;
                // The prepared store outlives every test, so it is deleted when the process exits.
                AppDomain.CurrentDomain.ProcessExit += (s, e) => Directory.Delete(sStore, true);
            }

            return Store(sAddedStore);
        }

        /// <summary>The added feeds, refreshed once: 29 unread items.</summary>
        private string Updated()
        {
            if (sUpdatedStore == null)
            {
                // Copied again, because the copy Added returns is deleted by this test's Dispose.
                string sStore = CopyOf(Added());
                using (PhoneSession psPhone = new PhoneSession(sStore))
                {
                    RefreshAll(psPhone);
                }

                sUpdatedStore = sStore;
                AppDomain.CurrentDomain.ProcessExit += (s, e) => Directory.Delete(sStore, true);
            }

            return Store(sUpdatedStore);
        }

        private static string RefreshAll(PhoneSession psPhone)
        {
            psPhone.Do("bar update");
            psPhone.Do("wait Log · 25");
            // Returns the screen once Broken's failure shows, after Log has reached 25.
            return psPhone.Do("wait request failed");
        }

        [Fact]
        public void RefreshAll_FromTheBarAndAtStart_CountsNewItemsAndSaysWhichFeedFailed()
        {
            string sStore = Added();
            using (PhoneSession psPhone = new PhoneSession(sStore))
            {
                // Sea's 3 is Harbour's 2 plus Tides' 1.
                string sScreen = RefreshAll(psPhone);
                Assert.Contains("- Sea · 3 ·", sScreen);
                Assert.StartsWith("Garden · 1 · last updated", Row(sScreen, "Garden"));
                Assert.Equal("Broken · 0 · The feed request failed.", Row(sScreen, "Broken"));
                Assert.Contains("- Log · 25 ·", sScreen);
                psPhone.Do("bar settings");
                psPhone.Do("tap auto update on startup");
                psPhone.Do("bar save");
            }

            // Adds one new item to Harbour, Tides and Garden. With auto update on, the next start
            // fetches them without a tap.
            WriteFeeds(true, 25);
            using (PhoneSession psPhone = new PhoneSession(sStore))
            {
                Assert.Contains("- Garden · 2 ·", psPhone.Do("wait Garden · 2"));
                Assert.Contains("- Sea · 5 ·", psPhone.Do("wait Sea · 5"));
            }
        }

        [Fact]
        public void RefreshFolderAndOneFeed_FromTheFolderTheRowMenuTheFeedPageAndOnOpening()
        {
            string sStore = Updated();
            // News for the first three feeds, and a 26th Log entry.
            WriteFeeds(true, 26);
            using (PhoneSession psPhone = new PhoneSession(sStore))
            {
                psPhone.Do("tap Sea");
                psPhone.Do("bar update");
                Assert.Contains("- Tides · 2 ·", psPhone.Do("wait Tides · 2"));
                Assert.Contains("- Harbour · 3 ·", psPhone.Do("wait Harbour · 3"));
                string sScreen = psPhone.Do("back");
                Assert.Contains("- Sea · 5 ·", sScreen);
                Assert.Contains("- Garden · 1 ·", sScreen);
                // Updating the folder did not touch Log, which stays at 25.
                Assert.Contains("- Log · 25 ·", sScreen);

                psPhone.Do("hold Garden / update");
                Assert.Contains("- Garden · 2 ·", psPhone.Do("wait Garden · 2"));

                // Log was last updated before this start, so opening it updates it.
                psPhone.Do("tap Log");
                // The newest entry, 26, is at the top.
                Assert.Equal("Log entry 26", Heads(psPhone.Do("wait Log entry 26"), 1)[0]);
                WriteFeeds(true, 27);
                psPhone.Do("bar update");
                Assert.Equal(27, Rows(psPhone.Do("wait Log entry 27")).Count);
                Assert.Contains("- Log · 27 ·", psPhone.Do("back"));
            }
        }

        [Fact]
        public void Browse_FolderToFeedToItems_AndTheListsTwentyAtATime()
        {
            using (PhoneSession psPhone = new PhoneSession(Updated()))
            {
                Assert.Equal(new[] { "Sea · 3", "Garden · 1", "Broken · 0", "Log · 25" }, Heads(psPhone.Screen, 2));
                Assert.Equal(new[] { "Harbour · 2", "Tides · 1" }, Heads(psPhone.Do("tap Sea"), 2));
                Assert.Equal(new[] { "New pier opens", "Ferry late again" }, Heads(psPhone.Do("tap Harbour"), 1));
                psPhone.Do("back");
                psPhone.Do("back");

                List<string> lsAll = Rows(psPhone.Do("tap all"));
                // 20 items plus the "more items" row.
                Assert.Equal(21, lsAll.Count);
                Assert.StartsWith("New pier opens · ", lsAll[0]);
                Assert.EndsWith("more items", lsAll[20]);
                lsAll = Rows(psPhone.Do("tap more items"));
                Assert.Equal(29, lsAll.Count);
                // All 29 items, oldest last.
                Assert.StartsWith("Log entry 01 · ", lsAll[28]);
                // The unread list also loads 20 at a time, plus its "more items" row.
                Assert.Equal(21, Rows(psPhone.Do("tap unread")).Count);
                Assert.Empty(Rows(psPhone.Do("tap starred")));
            }
        }

        [Fact]
        public void ReadAnArticle_ShowsItInTheBrowser_MarksItRead_AndStepsToTheNextAndBack()
        {
            using (PhoneSession psPhone = new PhoneSession(Updated()))
            {
                psPhone.Do("tap Sea");
                psPhone.Do("tap Harbour");
                string sScreen = psPhone.Do("tap New pier opens");
                Assert.Contains("[/FeedItemPage.xaml?FeedId=", sScreen);
                Assert.Contains("browser: A pier opened.", sScreen);
                Assert.Contains(" - Harbour", sScreen);
                Assert.Contains("... mark unread | pin item", sScreen);
                // "next" steps to the older item of the same feed. A swipe right goes back.
                Assert.Contains("browser: The ferry was late.", psPhone.Do("bar next"));
                Assert.Contains("browser: A pier opened.", psPhone.Do("swipe right"));
                Assert.Contains("browser: The ferry was late.", psPhone.Do("swipe left"));

                List<string> lsRows = Rows(psPhone.Do("back"));
                // Both items opened above are now read.
                Assert.DoesNotContain(lsRows, s => s.EndsWith("unread"));
                Assert.Contains("- Harbour · 0 ·", psPhone.Do("back"));
            }
        }
    }
}
