/*
 * Import and export tests that drive the app through PhoneSession. Each UI test uses a fresh store
 * whose Google address points at the fixture. Many reopen a second session on that store to prove
 * the saved feeds and folders persist, then delete the store. The export test feeds its mailed
 * OPML to FeedImport.ImportOpml and to a second phone. The last two tests call
 * ImportTests.RunImport directly. They check how a feed-finder Atom answer and an OPML file with a
 * byte-order mark and leading blank lines are read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using BrarotecRSS.Syndication;
using Xunit;

namespace BrarotecRSS.Tests
{
    /// <summary>
    /// Importing and exporting feeds from the start program: OPML from an address and pasted, the feed search,
    /// the Google Reader import and the export by e-mail; then the reading rules they rest on.
    /// </summary>
    [Collection("Store")]
    public class ImportJobTests : IClassFixture<ServicesFixture>
    {
        private readonly ServicesFixture sfServices;
        /// <summary>
        /// Given to every session so that the Google sign-in, subscription and search requests
        /// reach the fixture.
        /// </summary>
        private readonly Dictionary<string, string> dSettings;

        public ImportJobTests(ServicesFixture sfFixture)
        {
            sfServices = sfFixture;
            dSettings = new Dictionary<string, string> { { "BRAROTECRSS_GOOGLE", sfServices.BaseUrl } };
            // The folder name is XML-escaped, so the app shows "Sea & Shore".
            sfServices.Write("jobs.opml", Opml("Sea &amp; Shore"));
        }

        /// <summary>Three feeds of the fixture, two of them in a folder, on one line.</summary>
        private string Opml(string sFolder)
        {
            // sFolder goes into the attribute as given, so callers pass it already XML-escaped.
            // Harbour News and Tide Science sit in the folder, and Garden Diary at the top level.
            return "<?xml version=\"1.0\"?><opml version=\"1.0\"><head/><body><outline title=\"" + sFolder + "\">" +
                "<outline text=\"Harbour News\" xmlUrl=\"" + sfServices.Url("harbour.xml") + "\"/><outline text=\"Tide Science\" xmlUrl=\"" + sfServices.Url("science.rdf") + "\"/>" +
                "</outline><outline text=\"Garden Diary\" xmlUrl=\"" + sfServices.Url("garden.atom") + "\"/></body></opml>";
        }

        /// <summary>Pastes the text on ImportFeeds' text pivot and confirms.</summary>
        private static string PasteOpml(PhoneSession psPhone, string sOpml)
        {
            psPhone.Do("bar add feeds");
            psPhone.Do("tap import opml");
            psPhone.Do("tap text");
            psPhone.Do("type tbOpmlText " + sOpml);
            // A pasted import asks for confirmation first.
            Assert.Contains("message: confirm: Continue with the direct OPML import?", psPhone.Do("tap import"));
            // The screen after confirming is what callers check.
            return psPhone.Do("answer ok");
        }

        /// <summary>SettingsPage's export: the e-mail's subject and its OPML body.</summary>
        private static string Export(PhoneSession psPhone)
        {
            psPhone.Do("bar settings");
            string sScreen = psPhone.Do("tap export feeds to email");
            Assert.Contains("opened: e-mail to", sScreen);
            Assert.Contains("subject: BrarotecRSS Free feed export", sScreen);
            int iStart = sScreen.IndexOf("<?xml");
            // Cuts from the XML declaration to the end of "</opml>" (7 characters); if either is
            // missing, IndexOf gives -1 and Substring throws.
            return sScreen.Substring(iStart, sScreen.IndexOf("</opml>") + 7 - iStart);
        }

        [Fact]
        public void ImportOpmlFromAddress_TicksTheSubscribedFeeds_AndSavesTheTickedOnesInTheirFolder()
        {
            string sStore = PhoneSession.NewStore();
            using (PhoneSession psPhone = new PhoneSession(sStore, null, dSettings))
            {
                psPhone.Do("bar add feeds");
                psPhone.Do("tap import opml");
                psPhone.Do("type tbUrl " + sfServices.Url("missing.opml"));
                psPhone.Do("tap import");
                // A missing file gives an error message naming the address, which "answer ok"
                // dismisses.
                Assert.Contains("message: error: Failed to download feeds from " + sfServices.Url("missing.opml") + ".", psPhone.Do("wait failed"));
                psPhone.Do("answer ok");

                psPhone.Do("type tbUrl " + sfServices.Url("jobs.opml"));
                psPhone.Do("tap import");
                // Imported feeds are listed unticked with their addresses.
                Assert.Contains("- [ ] · Garden Diary · " + sfServices.Url("garden.atom"), psPhone.Do("wait Garden Diary"));
                psPhone.Do("leave");
                // Leaving the page and returning must not list the feeds a second time.
                Assert.Single(psPhone.Do("return").Split('\n'), sLine => sLine.Contains("· Garden Diary ·"));
                psPhone.Do("tap Harbour News");
                psPhone.Do("tap Garden Diary");
                // Garden Diary is tapped twice, so it ends unticked while Harbour News stays
                // ticked.
                string sScreen = psPhone.Do("tap Garden Diary");
                Assert.Contains("- [x] · Harbour News", sScreen);
                Assert.Contains("- [ ] · Garden Diary", sScreen);
                sScreen = psPhone.Do("bar save");
                Assert.Contains("[/MainPage.xaml]", sScreen);
                // Saving returns to the main page with the folder; the unticked Garden Diary is
                // not saved.
                Assert.Contains("- Sea & Shore ·", sScreen);
                Assert.DoesNotContain("Garden Diary", sScreen);

                // Again: the feed now subscribed comes ticked.
                psPhone.Do("bar add feeds");
                psPhone.Do("tap import opml");
                psPhone.Do("type tbUrl " + sfServices.Url("jobs.opml"));
                psPhone.Do("tap import");
                sScreen = psPhone.Do("wait Tide Science");
                // Harbour News is now subscribed, so a second import shows it ticked.
                Assert.Contains("- [x] · Harbour News", sScreen);
                Assert.Contains("- [ ] · Tide Science", sScreen);
                psPhone.Do("tap Tide Science");
                psPhone.Do("bar save");
            }

            using (PhoneSession psPhone = new PhoneSession(sStore, null, dSettings))
            {
                Assert.DoesNotContain("Garden Diary", psPhone.Screen);
                string sScreen = psPhone.Do("tap Sea & Shore");
                // The category page's address escapes the space and the "&".
                Assert.Contains("[/CategoryPage.xaml?Category=Sea%20%26%20Shore]", sScreen);
                Assert.Contains("- Harbour News ·", sScreen);
                Assert.Contains("- Tide Science ·", sScreen);
                psPhone.Do("back");
                psPhone.Do("hold Sea & Shore / pin to start");
                // Pinning the folder makes a tile with that same address.
                Assert.Contains("[tile /CategoryPage.xaml?Category=Sea%20%26%20Shore] Sea & Shore", psPhone.Do("tiles"));
            }

            Directory.Delete(sStore, true);
        }

        [Fact]
        public void ImportPastedOpml_AddsTheFeedsWithTheirFolders_Unescaped()
        {
            string sStore = PhoneSession.NewStore();
            using (PhoneSession psPhone = new PhoneSession(sStore, null, dSettings))
            {
                string sScreen = PasteOpml(psPhone, Opml("Sea%20Side"));
                Assert.Contains("[/MainPage.xaml]", sScreen);
                // "%20" in the folder name is unescaped, so the folder is "Sea Side".
                Assert.Contains("- Sea Side ·", sScreen);
                Assert.Contains("- Garden Diary ·", sScreen);
            }

            using (PhoneSession psPhone = new PhoneSession(sStore, null, dSettings))
            {
                string sScreen = psPhone.Do("tap Sea Side");
                Assert.Contains("- Harbour News ·", sScreen);
                Assert.Contains("- Tide Science ·", sScreen);
            }

            Directory.Delete(sStore, true);
        }

        [Fact]
        public void SearchForFeed_ListsTheFinderResults_AndSavesTheTickedOne()
        {
            string sStore = PhoneSession.NewStore();
            using (PhoneSession psPhone = new PhoneSession(sStore, null, dSettings))
            {
                psPhone.Do("bar add feeds");
                psPhone.Do("tap search for feed");
                psPhone.Do("type tbSearch tide");
                psPhone.Do("tap search");
                string sScreen = psPhone.Do("wait Tide Science");
                // Only the two feeds whose entries the fixture returns for "tide" appear,
                // unticked.
                Assert.Contains("- [ ] · Harbour News · " + sfServices.Url("harbour.xml"), sScreen);
                Assert.Contains("- [ ] · Tide Science · " + sfServices.Url("science.rdf"), sScreen);
                Assert.DoesNotContain("Garden Diary", sScreen);

                psPhone.Do("tap Tide Science");
                sScreen = psPhone.Do("bar save");
                Assert.Contains("[/MainPage.xaml]", sScreen);
                Assert.Contains("- Tide Science ·", sScreen);
                // Only the ticked result is saved.
                Assert.DoesNotContain("Harbour News", sScreen);
            }

            Directory.Delete(sStore, true);
        }

        [Fact]
        public void ImportGoogleReader_RefusesAWrongPassword_ThenAddsTheSubscriptionsWithTheirFolders()
        {
            string sStore = PhoneSession.NewStore();
            using (PhoneSession psPhone = new PhoneSession(sStore, null, dSettings))
            {
                psPhone.Do("bar add feeds");
                psPhone.Do("tap import from google reader");
                psPhone.Do("type tbEmail ann@example.org");
                psPhone.Do("type pbPassword wrong");
                psPhone.Do("bar import");
                // A wrong password gives a login-failed message, and the next attempt is made on
                // the same page.
                Assert.Contains("message: Google Reader login failed.", psPhone.Do("wait login failed"));
                psPhone.Do("answer ok");

                psPhone.Do("type pbPassword secret");
                psPhone.Do("bar import");
                // The confirmation counts the subscriptions to import.
                Assert.Contains("message: confirm: Import 2 feeds from Google Reader?", psPhone.Do("wait Import 2"));
                string sScreen = psPhone.Do("answer ok");
                Assert.Contains("[/MainPage.xaml]", sScreen);
                Assert.Contains("- Sea ·", sScreen);
                // The Sea folder and the top-level feed are on the main page after the import.
                Assert.Contains("- Garden Diary ·", sScreen);
            }

            using (PhoneSession psPhone = new PhoneSession(sStore, null, dSettings))
                Assert.Contains("- Harbour News ·", psPhone.Do("tap Sea"));

            Directory.Delete(sStore, true);
        }

        [Fact]
        public void ImportGoogleReader_FromAServerThatDoesNotAnswer_GivesUpAfterItsTimeOut()
        {
            // A listener that accepts no connection: the sign-in request waits for an answer.
            TcpListener tlSilent = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 lets the system pick a free port, read back from LocalEndpoint below.
            tlSilent.Start();
            string sStore = PhoneSession.NewStore();
            using (PhoneSession psPhone = new PhoneSession(sStore, null, new Dictionary<string, string> { { "BRAROTECRSS_GOOGLE", "http://127.0.0.1:" + ((IPEndPoint)tlSilent.LocalEndpoint).Port } }))
            {
                psPhone.Do("bar add feeds");
                psPhone.Do("tap import from google reader");
                psPhone.Do("type tbEmail ann@example.org");
                psPhone.Do("type pbPassword secret");
                // Import is disabled while the sign-in waits.
                Assert.Contains("bar: import (disabled)", psPhone.Do("bar import"));
                string sScreen = psPhone.Do("wait login failed");
                Assert.Contains("message: Google Reader login failed.", sScreen);
                // After the time-out the page is usable again.
                Assert.Contains("bar: import | cancel", sScreen);
            }

            tlSilent.Stop();
            Directory.Delete(sStore, true);
        }

        [Fact]
        public void ExportByEmail_GivesOpmlThatImportsToTheSameFeeds()
        {
            string sStore = PhoneSession.NewStore();
            string sExported;
            using (PhoneSession psPhone = new PhoneSession(sStore, null, dSettings))
            {
                PasteOpml(psPhone, Opml("Sea"));
                sExported = Export(psPhone);
            }

            // Sorted with an ordinal comparer so the check does not depend on export order; Garden
            // Diary has no category.
            Assert.Equal(new[] { "Garden Diary||" + sfServices.Url("garden.atom"), "Harbour News|Sea|" + sfServices.Url("harbour.xml"), "Tide Science|Sea|" + sfServices.Url("science.rdf") },
                FeedImport.ImportOpml(sExported).Select(fp => fp.Name + "|" + fp.Category + "|" + fp.FeedUrl).OrderBy(s => s, StringComparer.Ordinal));

            // The mail's text, pasted on another phone, gives the same feeds there.
            string sOther = PhoneSession.NewStore();
            using (PhoneSession psPhone = new PhoneSession(sOther, null, dSettings))
            {
                // Each line of the export is trimmed and the lines joined, so the pasted text is a
                // single line.
                PasteOpml(psPhone, string.Join("", sExported.Split('\n').Select(s => s.Trim())));
                // Exporting again on the second phone gives the same text.
                Assert.Equal(sExported, Export(psPhone));
            }

            Directory.Delete(sStore, true);
            Directory.Delete(sOther, true);
        }

        [Fact]
        public void Import_FeedFinderAnswer_SkipsEntriesWithoutAFeedAddress_AndTakesARellessLinkAsTheSite()
        {
            sfServices.Write("finder.xml",
                "<feed xmlns=\"http://www.w3.org/2005/Atom\"><title>answer</title>" +
                "<entry><title>Site only</title><link rel=\"alternate\" href=\"http://127.0.0.1/site\"/></entry>" +
                "<entry><title>Plain</title><link href=\"http://127.0.0.1/plain\"/><link rel=\"self\" href=\"http://127.0.0.1/plain.xml\"/></entry>" +
                "<entry><link rel=\"self\" href=\"http://127.0.0.1/bare.xml\"/><summary>No title</summary></entry></feed>");

            bool bUi;
            FeedImportCompleteEventArgs ficeArgs = ImportTests.RunImport(sfServices.Url("finder.xml"), true, out bUi);

            // The entry with only an alternate link has no feed address and is skipped. In Plain,
            // the link without rel becomes the site and the self link the feed. The untitled entry
            // keeps an empty name and its summary as description.
            Assert.Equal(new[] { "Plain|http://127.0.0.1/plain.xml|http://127.0.0.1/plain|", "|http://127.0.0.1/bare.xml||No title" },
                ficeArgs.Feeds.Select(fp => fp.Name + "|" + fp.FeedUrl + "|" + fp.HtmlUrl + "|" + fp.Description));
        }

        [Fact]
        public void Import_ReadsADownloadedOpmlWithAByteOrderMarkAndLeadingBlankLines()
        {
            // UTF8Encoding(true) writes a byte-order mark before the two blank lines.
            File.WriteAllText(Path.Combine(sfServices.FeedsDir, "bom.opml"), "\r\n\r\n" + Opml("Sea"), new UTF8Encoding(true));

            bool bUi;
            FeedImportCompleteEventArgs ficeArgs = ImportTests.RunImport(sfServices.Url("bom.opml"), false, out bUi);

            Assert.Null(ficeArgs.Error);
            // Feeds come in document order, and Garden Diary has no folder.
            Assert.Equal(new[] { "Harbour News|Sea", "Tide Science|Sea", "Garden Diary|" }, ficeArgs.Feeds.Select(fp => fp.Name + "|" + fp.Category));
        }
    }
}
