/*
 * Article-page tests that drive the app through PhoneSession text commands and check the returned
 * screen text. The constructor writes the feeds and pages to the shared ServicesFixture before
 * each test. Phone() builds a store with both feeds subscribed and loaded the first time it is
 * called, then hands each test its own copy, opened on Quay's feed page with speech pointed at the
 * fixture; Dispose deletes those copies. Some assertions also read the requests the fixture's
 * server logged. The "Store" collection keeps these tests from running in parallel with the other
 * classes in that collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using Xunit;

namespace BrarotecRSS.Tests
{
    /// <summary>
    /// The article page's actions from the start program, on a French feed of three articles served here:
    /// share, related content, open the link, play media, read aloud, ads.
    /// </summary>
    [Collection("Store")]
    public partial class ArticleTests : IClassFixture<ServicesFixture>, IDisposable
    {
        /// <summary>
        /// The title holds characters that must be written as "&amp;amp;" in the feed's XML and
        /// escaped in query strings, but are shown plain on screen.
        /// </summary>
        private const string sPier = "Pier & Quay: 50% off?";
        /// <summary>
        /// Used wherever a share or search address carries the title as a query value.
        /// </summary>
        private static readonly string sPierEscaped = Uri.EscapeDataString(sPier);
        /// <summary>
        /// The article's address with two query parameters; the feed writes its "&amp;" as
        /// "&amp;amp;".
        /// </summary>
        private readonly string sLink;
        /// <summary>
        /// Static, so it outlives the per-test instances xUnit creates: the prepared store is built
        /// once per process and copied by every later Phone() call.
        /// </summary>
        private static string sPrepared;
        private readonly ServicesFixture sfServices;
        /// <summary>
        /// The copies this instance made, deleted in Dispose.
        /// </summary>
        private readonly List<string> lsStores = new List<string>();

        /// <summary>
        /// Runs before each test and rewrites every file, so each test sees the same feeds and
        /// pages.
        /// </summary>
        public ArticleTests(ServicesFixture sfFixture)
        {
            sfServices = sfFixture;
            sLink = sfServices.Url("pier.html?a=1&b=2");
            // Quay has three items dated the 8th, 7th and 5th of May. The Storm item has an
            // enclosure, and the Pier summary is CDATA so its HTML, with a YouTube link and a
            // root-relative link, stays raw.
            sfServices.Write("quay.xml", "<?xml version=\"1.0\"?><rss version=\"2.0\"><channel><title>Quay</title>" +
                Item("Storm warning", "storm.html", "Wind.", "08", "<enclosure url=\"" + sfServices.Url("storm.mp3") + "\" type=\"audio/mpeg\" length=\"1\"/>") +
                Item("Pier &amp; Quay: 50% off?", "pier.html?a=1&amp;b=2", "<![CDATA[<p>Boats.</p><a href=\"https://www.youtube.com/watch?v=abcdefghijk\">Pier video</a> " +
                    "<a href=\"/feeds/pier.html\">more</a>]]>", "07") + Item("Ferry late", "ferry.html", "Late.", "05") + "</channel></rss>");
            // Tides' single item, dated the 6th, sits between Pier and Ferry when all items are
            // listed by date.
            sfServices.Write("tides.xml", "<?xml version=\"1.0\"?><rss version=\"2.0\"><channel><title>Tides</title>" + Item("Neap tide", "tide.html", "Low.", "06") + "</channel></rss>");
            // The Storm page holds a relative page link, an absolute https media link and a
            // root-relative media link.
            sfServices.Write("storm.html", "<p>Storm page.</p><a href=\"tide.html\">Tide page</a> <a href=\"https://cdn.example/gale.mp3\">Gale sound</a> " +
                "<a href=\"/feeds/wave.mp3\">Wave sound</a>");
            sfServices.Write("tide.html", "Tide page text.");
            sfServices.Write("pier.html", "Pier page.");
        }

        public void Dispose()
        {
            // Recursive delete of each copied store.
            lsStores.ForEach(s => Directory.Delete(s, true));
        }

        /// <summary>
        /// sDay becomes the day of a May 2024 date. sMore, such as an enclosure, goes between the
        /// description and the date.
        /// </summary>
        private string Item(string sTitle, string sPage, string sText, string sDay, string sMore = "") =>
            "<item><title>" + sTitle + "</title><link>" + sfServices.Url(sPage) + "</link><description>" + sText + "</description>" + sMore +
            "<pubDate>" + sDay + " May 2024 10:00:00 GMT</pubDate></item>";

        /// <summary>The lines in turn; the last screen.</summary>
        private static string Do(PhoneSession psPhone, params string[] saLines) => saLines.Aggregate("", (sScreen, sLine) => psPhone.Do(sLine));

        /// <summary>
        /// Joins with Environment.NewLine, so Contains checks that the lines appear consecutively
        /// on the screen.
        /// </summary>
        private static string Lines(params string[] saLines) => string.Join(Environment.NewLine, saLines);

        /// <summary>The feed page of Quay (French; Tides is German), both loaded once, on a copy of the store; speech is served here.</summary>
        private PhoneSession Phone()
        {
            // Built only on the first call; every later call just copies the result.
            if (sPrepared == null)
            {
                string sStore = PhoneSession.NewStore();
                using (PhoneSession psPhone = new PhoneSession(sStore))
                {
                    // Tides is subscribed first, in German, then Quay, in French. Each feed's
                    // address comes from its lower-cased name, and opening the feed loads its
                    // items.
                    foreach (string[] saFeed in new[] { new[] { "Tides", "German (Germany)", "Neap tide" }, new[] { "Quay", "French (France)", "Ferry late" } })
                    {
                        Do(psPhone, "bar add feeds", "tap add feed manually", "type tbName " + saFeed[0], "type tbUrl " + sfServices.Url(saFeed[0].ToLower() + ".xml"),
                            "pick lpLanguage " + saFeed[1], "bar save", "tap " + saFeed[0]);
                        // The wait returns once the feed's oldest item title shows, proving the
                        // feed was downloaded into the store.
                        Assert.Contains(saFeed[2], psPhone.Do("wait " + saFeed[2]));
                        psPhone.Do("back");
                    }
                }

                // Recorded only after the preparing session is disposed, so the store is complete
                // before any copy is taken.
                sPrepared = sStore;
                // Shared by all tests, so it is deleted only when the process exits.
                AppDomain.CurrentDomain.ProcessExit += (s, e) => Directory.Delete(sStore, true);
            }

            string sCopy = PhoneSession.NewStore();
            Microsoft.VisualBasic.FileIO.FileSystem.CopyDirectory(sPrepared, sCopy);
            lsStores.Add(sCopy);
            // The speech address is passed into the session's environment, which the read-aloud
            // test relies on.
            PhoneSession psNew = new PhoneSession(sCopy, null, new Dictionary<string, string> { { "BRAROTECRSS_SPEECH", sfServices.BaseUrl } });
            // Every test starts on Quay's feed page.
            psNew.Do("tap Quay");
            return psNew;
        }

        [Fact]
        public void Share_ByMailTextTheSharingTaskAndASite_HandsOverTheArticle()
        {
            using (PhoneSession psPhone = Phone())
            {
                psPhone.Do("tap " + sPier);
                // The share list includes the site choice; going back closes it.
                Assert.Contains("- newsvine", psPhone.Do("bar share bookmark"));
                Assert.DoesNotContain("- newsvine", psPhone.Do("back"));
                // The mail carries the title as subject and the link. It then has the summary with
                // its HTML dropped, one line per block, and the app's signature.
                Assert.Contains(Lines("opened: e-mail to ", "subject: " + sPier, sLink, "", "Boats.", "Pier video more", "", "Sent using BrarotecRSS Free"),
                    Do(psPhone, "bar share bookmark", "tap email"));
                Assert.Contains("opened: text message to : " + sLink, Do(psPhone, "bar share bookmark", "tap text message"));
                Assert.Contains("opened: share link: " + sPier + " " + sLink, Do(psPhone, "bar share bookmark", "tap built-in sharing"));
                // The site address carries the escaped title as h and the escaped link as u. The
                // page browser cannot show external addresses, and back returns to the summary.
                Assert.Contains("browser: http://www.newsvine.com/_wine/save?h=" + sPierEscaped + "&u=" + Uri.EscapeDataString(sLink) + " cannot be shown",
                    Do(psPhone, "bar share bookmark", "tap newsvine"));
                Assert.Contains("browser: Boats. Pier video more", psPhone.Do("back"));
            }
        }

        [Fact]
        public void RelatedContent_SearchesTheTitle()
        {
            using (PhoneSession psPhone = Phone())
            {
                // The four search choices offered for the article.
                Assert.Contains(Lines("- bing web", "- bing images", "- google web", "- google images"), Do(psPhone, "tap " + sPier, "bar related content"));
                // The escaped title becomes the query, with site=images for the image search.
                Assert.Contains("browser: http://www.google.com/m/search?q=" + sPierEscaped + "&site=images cannot be shown", psPhone.Do("tap google images"));
                Assert.Contains("browser: Boats.", psPhone.Do("back"));
            }
        }

        [Fact]
        public void OpenLink_InThePageWithItsHistory_InThePhonesBrowser_AndThroughTheChosenMobilizer()
        {
            using (PhoneSession psPhone = Phone())
            {
                // Open link loads the article's page in the in-app browser.
                Assert.Contains("browser: Storm page.", Do(psPhone, "tap Storm warning", "bar open link"));
                Assert.Contains("browser: Tide page text.", psPhone.Do("link Tide page"));
                // Back first walks the browser's history, then returns to the summary view; the 8
                // May date shows as "5/8/2024".
                Assert.Contains("browser: Storm page.", psPhone.Do("back"));
                Assert.Contains(Lines("Storm warning", "5/8/2024 - Quay", "browser: Wind."), psPhone.Do("back"));
                // One more back leaves the article for the feed page.
                Assert.Contains("[/FeedPage.xaml?FeedId=", psPhone.Do("back"));

                // A link of the summary from the site's root is read against the feed's address.
                Assert.Contains("browser: Pier page.", Do(psPhone, "tap " + sPier, "link more"));
                // Open in browser hands the article's own link to the phone's browser.
                Assert.Contains("opened: web browser: " + sLink, Do(psPhone, "back", "bar open in browser"));
                // The default mobilizer wraps the escaped link in Google's address.
                Assert.Contains("browser: http://www.google.com/gwt/x?u=" + Uri.EscapeDataString(sLink) + " cannot be shown", psPhone.Do("bar open in mobilizer"));

                // Back three times reaches the main page. Choosing Instapaper in settings also
                // renames the article's bar entry.
                Do(psPhone, "back", "back", "back", "bar settings", "pick lpMobilizer instapaper mobilizer", "bar save", "tap Quay", "tap " + sPier);
                Assert.Contains("browser: http://www.instapaper.com/m?u=" + Uri.EscapeDataString(sLink) + " cannot be shown", psPhone.Do("bar open in instapaper mobilizer"));
            }
        }

        [Fact]
        public void PlayMedia_TheEnclosureAndFoundLinks_GoToThePlayer_AndYouTubeToTheBrowser()
        {
            using (PhoneSession psPhone = Phone())
            {
                // "read article" comes first, then the Storm item's enclosure.
                Assert.Contains(Lines("- read article", "- " + sfServices.Url("storm.mp3")), Do(psPhone, "tap Storm warning", "bar play media"));
                Assert.Contains("opened: media player: " + sfServices.Url("storm.mp3"), psPhone.Do("tap " + sfServices.Url("storm.mp3")));
                Assert.Contains("opened: media player: " + sfServices.Url("storm.mp3"), Do(psPhone, "bar play media", "tap " + sfServices.Url("storm.mp3")));

                // On the article's web page: its own links, an https one and one from the site's root.
                Assert.Contains(Lines("- " + sfServices.Url("storm.mp3"), "- https://cdn.example/gale.mp3", "- " + sfServices.Url("wave.mp3")), Do(psPhone, "bar open link", "bar play media"));
                // The page's root-relative "/feeds/wave.mp3" resolves to the fixture's own
                // address.
                Assert.Contains("opened: media player: " + sfServices.Url("wave.mp3"), psPhone.Do("tap " + sfServices.Url("wave.mp3")));
                // Tapping the media link inside the page also goes to the player, not the browser.
                Assert.Contains("opened: media player: https://cdn.example/gale.mp3", psPhone.Do("link Gale sound"));

                // Next moves from Storm to Pier, the next item by date. Its YouTube watch link
                // opens in the web browser over http.
                Assert.Contains("opened: web browser: http://www.youtube.com/watch?v=abcdefghijk",
                    Do(psPhone, "back", "bar next", "bar play media", "tap https://www.youtube.com/watch?v=abcdefghijk"));
            }
        }

        [Fact]
        public void ReadAloud_SpeaksEachSummaryInItsFeedsLanguage_GoesOnToTheNextItem_AndStops()
        {
            // Only requests made after this point are checked at the end.
            int iBefore = sfServices.sServer.Requests.Count;
            using (PhoneSession psPhone = Phone())
            {
                // Each sound shows once, on the screen read after it began to play.
                string sScreens = Do(psPhone, "back", "tap all", "tap Storm warning", "bar play media", "tap read article") +
                    psPhone.Do("wait | read article | next (disabled)");
                // Reading goes on from item to item under "all" until the last one, Ferry late,
                // where Next is disabled.
                Assert.Contains(Lines("Ferry late", "5/5/2024 - Quay", "browser: Late."), sScreens);
                // Sizes are 960 bytes a character: "Wind." is 5, the Pier summary with its CRLF is
                // 23, "Low." is 4 and "Late." is 5, in date order across both feeds.
                Assert.Equal(new[] { "0.3 s of speech (4800 bytes)", "1.4 s of speech (22080 bytes)", "0.2 s of speech (3840 bytes)", "0.3 s of speech (4800 bytes)" },
                    Regex.Matches(sScreens, "opened: sound: (.*)").Select(m => m.Groups[1].Value.Trim()));

                // Two steps back from Ferry land on Pier, passing Neap tide.
                string sScreen = Do(psPhone, "bar previous", "bar previous", "bar play media", "tap read article");
                // The sound may already be on the screen returned by the tap; otherwise the test
                // waits for it.
                Assert.Contains("opened: sound: 1.4 s", sScreen.Contains("opened:") ? sScreen : psPhone.Do("wait opened: sound"));
                // Stopping restores the "play media" bar entry.
                Assert.Contains("| play media |", psPhone.Do("bar stop media"));
                sScreen = psPhone.Do("wait");
                Assert.Contains(sPier, sScreen);
                // After stopping, no further sound is opened and the page stays on Pier.
                Assert.DoesNotContain("opened:", sScreen);
            }

            // Each request uses the language of its item's feed. The fifth is Pier's second
            // reading, and ParseQueryString decodes the text.
            Assert.Equal(new[] { "fr-fr: Wind.", "fr-fr: Boats.\r\nPier video more", "de-de: Low.", "fr-fr: Late.", "fr-fr: Boats.\r\nPier video more" },
                sfServices.sServer.Requests.Skip(iBefore).Where(s => s.StartsWith("GET /V2/Http.svc/Speak?"))
                    .Select(s => HttpUtility.ParseQueryString(s.Substring(s.IndexOf('?')))).Select(q => q["language"] + ": " + q["text"]));
        }

        [Fact]
        public void Ads_TheFreeBuildShowsTheAdSlotUnderTheArticle()
        {
            using (PhoneSession psPhone = Phone())
            {
                // The ad slot is the line right after the summary.
                Assert.Contains(Lines("browser: Late.", "[ad]"), psPhone.Do("tap Ferry late"));
            }
        }
    }
}
