/*
 * Starts one local HTTP server for this test class on a port chosen before any test code runs. It
 * seeds the server with RSS 2.0, Atom and RSS 1.0 feeds, an HTML page, an OPML list and a
 * tab-separated accounts file, then drives FeedImport and GoogleReader against it. The module
 * initializer picks the port and publishes it through BRAROTECRSS_GOOGLE, so the fixture's BaseUrl
 * and the app's reader address agree. Tests share the fixture through IClassFixture and belong to
 * the Store collection, so they do not run in parallel with other tests of that collection.
 * RunImport turns each asynchronous import into a blocking call that also records which thread
 * raised the completion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using BrarotecRSS.Syndication;
using Xunit;

namespace BrarotecRSS.Tests
{
    /// <summary>
    /// The Services stand-in, started once in this process on a free port with a folder of feeds and
    /// an accounts file. BRAROTECRSS_GOOGLE points the app's Google addresses at it; it is set before
    /// any test runs, because GoogleReader reads it once.
    /// </summary>
    public sealed class ServicesFixture : IDisposable
    {
        /// <summary>
        /// Static, because the module initializer sets it before any fixture exists and each
        /// fixture's field initializers read it later.
        /// </summary>
        private static int iPort;

        /// <summary>
        /// A module initializer runs when the assembly loads, ahead of every test, so the variable
        /// is in place before it is first read.
        /// </summary>
        [ModuleInitializer]
        internal static void ReservePort()
        {
            // Binding to port 0 lets the operating system pick a free port. The listener is
            // stopped at once so the server can bind that port afterwards.
            TcpListener tlFree = new TcpListener(IPAddress.Loopback, 0);
            tlFree.Start();
            iPort = ((IPEndPoint)tlFree.LocalEndpoint).Port;
            tlFree.Stop();
            Environment.SetEnvironmentVariable("BRAROTECRSS_GOOGLE", "http://127.0.0.1:" + iPort);
        }

        /// <summary>
        /// Built from the same iPort as the environment variable, so both point at one server.
        /// </summary>
        public readonly string BaseUrl = "http://127.0.0.1:" + iPort;
        /// <summary>
        /// A new GUID-named folder under the temp path for each fixture; Dispose removes it with
        /// everything in it.
        /// </summary>
        public readonly string FeedsDir = Path.Combine(Path.GetTempPath(), "brarotec-services-" + Guid.NewGuid().ToString("N"));
        internal readonly Services.Server sServer;

        public ServicesFixture()
        {
            Directory.CreateDirectory(FeedsDir);
            // The channel link embeds BaseUrl, and the finder test expects this link back as the
            // found feed's HtmlUrl.
            File.WriteAllText(Path.Combine(FeedsDir, "harbour.xml"),
                "<?xml version=\"1.0\"?><rss version=\"2.0\"><channel><title>Harbour News</title>" +
                "<link>" + BaseUrl + "/feeds/harbour.html</link><description>Boats &amp; tides of the bay</description></channel></rss>");
            // The word rain appears only in the subtitle. The q=rain search expects the link
            // without rel as HtmlUrl, not the self link.
            File.WriteAllText(Path.Combine(FeedsDir, "garden.atom"),
                "<?xml version=\"1.0\"?><feed xmlns=\"http://www.w3.org/2005/Atom\"><title>Garden Diary</title>" +
                "<subtitle>Roses, weeds and rain</subtitle><link rel=\"self\" href=\"" + BaseUrl + "/feeds/garden.atom\"/>" +
                "<link href=\"" + BaseUrl + "/feeds/garden.html\"/><id>urn:garden</id><updated>2024-05-01T00:00:00Z</updated></feed>");
            File.WriteAllText(Path.Combine(FeedsDir, "science.rdf"),
                "<?xml version=\"1.0\"?><rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\" xmlns=\"http://purl.org/rss/1.0/\">" +
                "<channel rdf:about=\"urn:science\"><title>Tide Science</title><link>" + BaseUrl + "/feeds/science.html</link>" +
                "<description>Moon and sea</description></channel></rdf:RDF>");
            // Contains both words of the first finder query, so the Assert.Single there shows that
            // this page is not returned among the feeds.
            File.WriteAllText(Path.Combine(FeedsDir, "harbour.html"), "<html><body>Harbour tides</body></html>");
            // One folder, Sea, holding one feed; the OPML import test expects Sea as that feed's
            // category.
            File.WriteAllText(Path.Combine(FeedsDir, "list.opml"),
                "<?xml version=\"1.0\"?><opml version=\"1.0\"><head/><body><outline text=\"Sea\">" +
                "<outline text=\"Harbour News\" xmlUrl=\"" + BaseUrl + "/feeds/harbour.xml\"/></outline></body></opml>");
            // Tab-separated columns after a # header line. The second account line has no label
            // column, so the subscription list gives Garden Diary an empty category.
            File.WriteAllText(Path.Combine(FeedsDir, "accounts.txt"),
                "# email, password, feed, title, label\n" +
                "ann@example.org\tsecret\t" + BaseUrl + "/feeds/harbour.xml\tHarbour News\tSea\n" +
                "ann@example.org\tsecret\t" + BaseUrl + "/feeds/garden.atom\tGarden Diary\n");

            // Started only after every file it serves has been written.
            sServer = Services.Server.Start(iPort, FeedsDir, Path.Combine(FeedsDir, "accounts.txt"));
        }

        /// <summary>The address the stand-in serves a file of FeedsDir at.</summary>
        public string Url(string sFile)
        {
            return BaseUrl + "/feeds/" + sFile;
        }

        public void Write(string sFile, string sText)
        {
            // Writes into the same folder that was handed to the server at start.
            File.WriteAllText(Path.Combine(FeedsDir, sFile), sText);
        }

        /// <summary>AddFeed, "add feed manually", the name and a served file's address, the folder, save.</summary>
        public string AddByHand(PhoneSession psPhone, string sName, string sFile, string sFolderPick = null, string sNewFolder = null)
        {
            // Each Do sends one scripted UI step: open the add menu, choose manual entry, then
            // fill in the name and the served address.
            psPhone.Do("bar add feeds");
            psPhone.Do("tap add feed manually");
            psPhone.Do("type tbName " + sName);
            psPhone.Do("type tbUrl " + Url(sFile));
            // Either folder step may be skipped. When both are given, the pick is made before the
            // new folder name is typed.
            if (sFolderPick != null)
                psPhone.Do("pick lpFolder " + sFolderPick);
            if (sNewFolder != null)
                psPhone.Do("type tbFolder " + sNewFolder);
            // Returns whatever the session answers to the save tap.
            return psPhone.Do("bar save");
        }

        public void Dispose()
        {
            // The server is stopped first, while the folder it serves still exists.
            sServer.Stop();
            Directory.Delete(FeedsDir, true);
        }
    }

    /// <summary>
    /// OPML import and export, the feed finder's answer read back by FeedImport, and the Google Reader
    /// sign-in and subscription list that ImportGoogle uses, against the Services stand-in.
    /// </summary>
    [Collection("Store")]
    public class ImportTests : IClassFixture<ServicesFixture>
    {
        private readonly ServicesFixture sfServices;

        public ImportTests(ServicesFixture sfFixture)
        {
            sfServices = sfFixture;
        }

        /// <summary>Starts an import and waits for its one completion, noting whether it came on the UI thread.</summary>
        internal static FeedImportCompleteEventArgs RunImport(string sUrl, bool bSearch, out bool bOnUiThread)
        {
            FeedImportCompleteEventArgs ficeResult = null;
            // The handler runs on another thread, so the counter is raised with Interlocked and
            // read with Volatile.Read.
            int iRaised = 0;
            bool bUi = false;
            FeedImport fiImport = new FeedImport();

            fiImport.FeedImportComplete += (s, e) =>
            {
                bUi = Dispatcher.UI.CheckAccess();
                ficeResult = e;
                Interlocked.Increment(ref iRaised);
            };
            // Import returns whether it started. The result arrives later through
            // FeedImportComplete.
            Assert.True(fiImport.Import(sUrl, bSearch));
            Store.WaitUntil(() => Volatile.Read(ref iRaised) > 0, "FeedImportComplete");
            // The pause gives a second, unwanted completion time to arrive, so the count check
            // below can catch it.
            Thread.Sleep(200);
            Assert.Equal(1, iRaised);
            bOnUiThread = bUi;
            return ficeResult;
        }

        [Fact]
        public void ImportOpml_NestedOutlines_GiveFeedsWithTheEnclosingFolderAsCategory()
        {
            List<FeedProperties> fplFeeds = FeedImport.ImportOpml(
                "  <?xml version=\"1.0\"?>\n<opml version=\"2.0\"><head><title>t</title></head><body>" +
                "<outline text=\"Top\" xmlUrl=\"http://127.0.0.1/top.xml\" htmlUrl=\"http://127.0.0.1/top\" description=\"Top feed\"/>" +
                "<outline text=\"News\" title=\"News &amp; Views\">" +
                "  <outline text=\"text name\" title=\"Daily\" xmlUrl=\"http://127.0.0.1/daily.xml\"/>" +
                "  <outline text=\"Local\"><outline text=\"Town\" xmlUrl=\"http://127.0.0.1/town.xml\"/></outline>" +
                "</outline>" +
                "<outline text=\"Empty folder\"/>" +
                "</body></opml>");

            // Top has no enclosing folder, so its category is empty. Daily takes its title
            // attribute over its text, and the News folder's title, News & Views, becomes its
            // category. Town takes Local, its nearest enclosing folder, not the outer News. Empty
            // folder has no xmlUrl and yields no feed. Leading spaces before the XML declaration
            // are accepted.
            Assert.Equal(new[] { "Top||http://127.0.0.1/top.xml|http://127.0.0.1/top|Top feed",
                                 "Daily|News & Views|http://127.0.0.1/daily.xml||",
                                 "Town|Local|http://127.0.0.1/town.xml||" },
                fplFeeds.Select(fp => fp.Name + "|" + fp.Category + "|" + fp.FeedUrl + "|" + fp.HtmlUrl + "|" + fp.Description));

            // Text that is not OPML and an empty string both give an empty list rather than an
            // exception.
            Assert.Empty(FeedImport.ImportOpml("this is not OPML"));
            Assert.Empty(FeedImport.ImportOpml(""));
        }

        [Fact]
        public void Export_IsReadBackByImportOpml_WithTheSameFeedsAndCategories()
        {
            // Clear then Open gives an empty store, so the export holds only the four feeds below.
            Store.Clear();
            Store.Open();
            Store.AddFeed("Plain", "http://127.0.0.1/plain.xml");
            // Angle brackets, ampersands and quotes in names and addresses must survive being
            // written out and parsed back.
            Store.AddFeed("Daily <News>", "http://127.0.0.1/daily.xml?a=1&b=2", "News & Views");
            Store.AddFeed("Town \"crier\"", "http://127.0.0.1/town.xml", "Local");
            Store.AddFeed("Weekly", "http://127.0.0.1/weekly.xml", "News & Views");

            string sOpml = null;
            Store.Ui(() => sOpml = FeedImport.Export());
            Store.Close();

            // An ordinal sort makes the check independent of the order in which Export writes
            // feeds. Plain has no folder and reads back with an empty category.
            Assert.Equal(new[] { "Daily <News>|http://127.0.0.1/daily.xml?a=1&b=2|News & Views",
                                 "Plain|http://127.0.0.1/plain.xml|",
                                 "Town \"crier\"|http://127.0.0.1/town.xml|Local",
                                 "Weekly|http://127.0.0.1/weekly.xml|News & Views" },
                FeedImport.ImportOpml(sOpml).Select(fp => fp.Name + "|" + fp.FeedUrl + "|" + fp.Category).OrderBy(s => s, StringComparer.Ordinal));
        }

        [Fact]
        public async Task FeedFinder_AnswerIsReadBackByImport_AndTheFoundFeedDownloads()
        {
            bool bUi;
            // Uri.EscapeDataString turns the space into %20. The test expects only harbour.xml to
            // match: it has Harbour in its title and tides in its description. Tide Science does
            // not contain harbour.
            FeedImportCompleteEventArgs ficeArgs = RunImport(sfServices.BaseUrl + "/reader/api/0/feed-finder?output=atom&q=" + Uri.EscapeDataString("TIDES harbour"), true, out bUi);

            Assert.True(bUi, "FeedImportComplete must run on the UI thread");
            Assert.False(ficeArgs.Cancelled);
            Assert.Null(ficeArgs.Error);
            FeedProperties fpFound = Assert.Single(ficeArgs.Feeds);
            Assert.Equal("Harbour News", fpFound.Name);
            Assert.Equal(sfServices.BaseUrl + "/feeds/harbour.xml", fpFound.FeedUrl);
            Assert.Equal(sfServices.BaseUrl + "/feeds/harbour.html", fpFound.HtmlUrl);
            Assert.Equal("Boats & tides of the bay", fpFound.Description);

            // The found address is fetched directly to check that the .xml file is served as
            // application/rss+xml with its exact text.
            using (HttpClient hcClient = new HttpClient())
            {
                HttpResponseMessage hrmFeed = await hcClient.GetAsync(fpFound.FeedUrl);
                Assert.Equal("application/rss+xml", hrmFeed.Content.Headers.ContentType.MediaType);
                Assert.Equal(File.ReadAllText(Path.Combine(sfServices.FeedsDir, "harbour.xml")), await hrmFeed.Content.ReadAsStringAsync());
            }

            // One word found in an Atom subtitle and in an RSS 1.0 title; no feed holds the second query.
            ficeArgs = RunImport(sfServices.BaseUrl + "/reader/api/0/feed-finder?output=atom&q=rain", true, out bUi);
            Assert.Equal(new[] { "Garden Diary|" + sfServices.BaseUrl + "/feeds/garden.atom|" + sfServices.BaseUrl + "/feeds/garden.html" },
                ficeArgs.Feeds.Select(fp => fp.Name + "|" + fp.FeedUrl + "|" + fp.HtmlUrl));
            // Matches only the RSS 1.0 channel title, Tide Science, which has a capital S.
            ficeArgs = RunImport(sfServices.BaseUrl + "/reader/api/0/feed-finder?output=atom&q=science", true, out bUi);
            Assert.Equal("Tide Science", Assert.Single(ficeArgs.Feeds).Name);
            // A query with no match completes without an error and with a non-null, empty list;
            // Assert.Empty would throw on null.
            ficeArgs = RunImport(sfServices.BaseUrl + "/reader/api/0/feed-finder?output=atom&q=volcano", true, out bUi);
            Assert.Null(ficeArgs.Error);
            Assert.Empty(ficeArgs.Feeds);
        }

        [Fact]
        public void Import_ReadsAServedOpmlFile_AndReportsAMissingOneAsError()
        {
            bool bUi;
            // With bSearch false, the address is read as an OPML file rather than as a finder
            // answer.
            FeedImportCompleteEventArgs ficeArgs = RunImport(sfServices.BaseUrl + "/feeds/list.opml", false, out bUi);
            Assert.Equal(new[] { "Harbour News|Sea|" + sfServices.BaseUrl + "/feeds/harbour.xml" },
                ficeArgs.Feeds.Select(fp => fp.Name + "|" + fp.Category + "|" + fp.FeedUrl));

            // A file the server does not have completes with Error set, Feeds null rather than
            // empty, and Cancelled false.
            ficeArgs = RunImport(sfServices.BaseUrl + "/feeds/missing.opml", false, out bUi);
            Assert.NotNull(ficeArgs.Error);
            Assert.False(ficeArgs.Cancelled);
            Assert.Null(ficeArgs.Feeds);

            // Text that is not an address makes Import return false, so no completion is awaited
            // for it.
            Assert.False(new FeedImport().Import("not an address", false));
        }

        [Fact]
        public void GoogleReader_LoginRefusesAWrongPassword_AndListsTheAccountsFeeds()
        {
            // Logins are appended under a lock because they are reported on another thread.
            List<GoogleReaderEventArgs> lgreaLogins = new List<GoogleReaderEventArgs>();
            GoogleReaderEventArgs greaFeeds = null;
            GoogleReader grReader = new GoogleReader();

            grReader.OnLoggedIn += (s, e) => { lock (lgreaLogins) lgreaLogins.Add(e); };
            grReader.OnFeedsReceived += (s, e) => greaFeeds = e;

            grReader.User = "ann@example.org";
            grReader.Password = "wrong";
            grReader.Login(null);
            Store.WaitUntil(() => { lock (lgreaLogins) return lgreaLogins.Count > 0; }, "the refused login");
            Assert.False(lgreaLogins[0].Success);
            Assert.True(lgreaLogins[0].LoginFailed);
            // On a failed sign-in, Return carries the server's reply text, which names
            // BadAuthentication.
            Assert.Contains("Error=BadAuthentication", lgreaLogins[0].Return as string);
            Assert.False(grReader.IsLoggedIn);

            // With the right password the page's path goes on: sign-in, token, subscription list.
            grReader.Password = "secret";
            grReader.Login(null);
            Store.WaitUntil(() => { lock (lgreaLogins) return lgreaLogins.Count > 1; }, "the login");
            Assert.True(lgreaLogins[1].Success);
            // Called only after the successful login, so the request uses the new sign-in.
            grReader.GetFeeds(false);
            Store.WaitUntil(() => greaFeeds != null, "the subscription list");

            Assert.True(greaFeeds.Success);
            // The order follows the accounts file. Harbour News has the label Sea, and Garden
            // Diary has no label, so its CategoryName is empty.
            Assert.Equal(new[] { "Harbour News|" + sfServices.BaseUrl + "/feeds/harbour.xml|Sea",
                                 "Garden Diary|" + sfServices.BaseUrl + "/feeds/garden.atom|" },
                ((List<Feed>)greaFeeds.Return).Select(f => f.Name + "|" + f.Url + "|" + f.CategoryName));
        }

        [Fact]
        public void GoogleReader_ARequestMadeBeforeSignInOrRefusedForAnOldSignIn_IsSentAgainAfterSignIn()
        {
            // Neither reader has an OnLoggedIn handler: the sign-in the request starts is its own.
            GoogleReaderEventArgs greaQueued = null, greaRefused = null;
            // grQueued has only credentials, so its request must wait for a sign-in. grRefused
            // starts with an auth and token the server does not know, so its first request is
            // refused and it signs in again.
            GoogleReader grQueued = new GoogleReader { User = "ann@example.org", Password = "secret" };
            GoogleReader grRefused = new GoogleReader("ann@example.org", "secret", "old-auth", "old-token");
            grQueued.OnFeedsReceived += (s, e) => greaQueued = e;
            grRefused.OnFeedsReceived += (s, e) => greaRefused = e;

            grQueued.GetFeeds(false);
            grRefused.GetFeeds(false);
            Store.WaitUntil(() => greaQueued != null && greaRefused != null, "both subscription lists");

            // Both readers receive the account's two feeds, so each request was sent again after
            // its sign-in.
            Assert.Equal(2, ((List<Feed>)greaQueued.Return).Count);
            Assert.Equal(2, ((List<Feed>)greaRefused.Return).Count);
            Assert.True(grRefused.IsLoggedIn);
            // The new write token as the server wrote it, with no line end taken along.
            Assert.Matches("^[0-9A-F]{48}\\z", grRefused.Token);
        }
    }
}
