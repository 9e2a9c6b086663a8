/*
 * Serves feed documents from an in-memory map through an HttpListener on a free loopback port,
 * then loads Feed objects from it. The checks cover RSS 2.0, RSS 1.0 and Atom parsing, conversion
 * of dates to UTC, newest-first order, storage and reloads. xUnit builds a new instance, and so a
 * new listener, for each test, and Dispose closes it. Each test puts documents into cdDocuments by
 * path before loading; a path with no entry answers 404. Load calls LoadFeed on the UI thread and
 * blocks until Loaded, capturing the feed's state at that moment.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using BrarotecRSS;
using BrarotecRSS.Syndication;
using Xunit;

namespace BrarotecRSS.Tests
{
    [Collection("Store")]
    public class LoadFeedTests : IDisposable
    {
        /// <summary>
        /// {0} is filled by string.Format with extra items. The second item has a two-digit year, a
        /// +0200 offset and content:encoded beside a shorter description.
        /// </summary>
        const string sRss20 =
            "<?xml version=\"1.0\"?><rss version=\"2.0\" xmlns:content=\"http://purl.org/rss/1.0/modules/content/\"><channel><title>R</title>" +
            "<item><title>First &amp; best</title><link>http://127.0.0.1/1</link><description>one</description>" +
            "<pubDate>Tue, 10 Jun 2003 04:00:00 GMT</pubDate><enclosure url=\"http://127.0.0.1/1.mp3\" length=\"1\" type=\"audio/mpeg\"/></item>" +
            "<item><title>Second</title><link>http://127.0.0.1/2</link><description>short</description>" +
            "<content:encoded><![CDATA[<p>Full</p>]]></content:encoded><pubDate>Wed, 11 Jun 03 09:30 +0200</pubDate></item>" +
            "{0}</channel></rss>";

        const string sRss10 =
            "<rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\" xmlns=\"http://purl.org/rss/1.0/\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\">" +
            "<channel rdf:about=\"http://127.0.0.1/\"><title>D</title></channel>" +
            "<item rdf:about=\"http://127.0.0.1/r1\"><title>Rdf item</title><link>http://127.0.0.1/r1</link><description>desc</description>" +
            "<dc:date>2004-01-02T03:04:05-05:00</dc:date></item></rdf:RDF>";

        /// <summary>
        /// The first entry has both published and updated and an xhtml body. The second has neither
        /// summary nor content.
        /// </summary>
        const string sAtom =
            "<feed xmlns=\"http://www.w3.org/2005/Atom\"><title>A</title>" +
            "<entry><title type=\"html\">&lt;b&gt;Atom&lt;/b&gt; one</title><link rel=\"alternate\" href=\"http://127.0.0.1/e1\"/>" +
            "<link rel=\"enclosure\" href=\"http://127.0.0.1/e1.mp4\"/><summary>sum</summary>" +
            "<content type=\"xhtml\"><div xmlns=\"http://www.w3.org/1999/xhtml\"><p>Body</p></div></content>" +
            "<published>2005-07-31T12:29:29.5Z</published><updated>2005-08-01T00:00:00Z</updated></entry>" +
            "<entry><title>Atom two</title><link href=\"http://127.0.0.1/e2\"/><updated>2005-08-02T10:00:00+01:00</updated></entry></feed>";

        readonly HttpListener hlServer = new HttpListener();
        /// <summary>
        /// Keyed by absolute path. It is a concurrent map because the listener loop reads it while
        /// tests write to it.
        /// </summary>
        readonly ConcurrentDictionary<string, string> cdDocuments = new ConcurrentDictionary<string, string>();
        readonly string sBase;

        public LoadFeedTests()
        {
            TcpListener tlPort = new TcpListener(IPAddress.Loopback, 0);
            tlPort.Start();
            int iPort = ((IPEndPoint)tlPort.LocalEndpoint).Port;
            tlPort.Stop();

            sBase = "http://127.0.0.1:" + iPort + "/";
            hlServer.Prefixes.Add(sBase);
            hlServer.Start();
            // Answers one request at a time until Close makes GetContext throw, which ends the
            // loop.
            Task.Run(() =>
            {
                while (hlServer.IsListening)
                {
                    HttpListenerContext hlcContext;
                    try { hlcContext = hlServer.GetContext(); }
                    catch (Exception) { return; }
                    string sDocument;
                    // An absent path and an empty document both give an empty body, and so a 404.
                    byte[] baBody = cdDocuments.TryGetValue(hlcContext.Request.Url.AbsolutePath, out sDocument) ? Encoding.UTF8.GetBytes(sDocument) : new byte[0];
                    hlcContext.Response.StatusCode = baBody.Length > 0 ? 200 : 404;
                    hlcContext.Response.ContentType = "application/xml";
                    hlcContext.Response.OutputStream.Write(baBody, 0, baBody.Length);
                    hlcContext.Response.Close();
                }
            });
        }

        public void Dispose()
        {
            // Closing the listener also ends the serving loop through the exception from
            // GetContext.
            hlServer.Close();
        }

        /// <summary>Loads the feed from the UI thread and returns what its Loaded event saw.</summary>
        static FeedItemsLoadedEventArgs Load(Feed fFeed, out bool bUpdatingAtLoaded, out bool bOnUiThread)
        {
            FeedItemsLoadedEventArgs filArgs = null;
            bool bUpdating = true, bUi = false;
            ManualResetEventSlim mreLoaded = new ManualResetEventSlim();
            EventHandler<FeedItemsLoadedEventArgs> ehLoaded = (s, e) =>
            {
                Assert.Same(fFeed, s);
                filArgs = e;
                // Updating is read inside the handler, because the flag may change once the event
                // returns.
                bUpdating = fFeed.Updating;
                bUi = Dispatcher.UI.CheckAccess();
                mreLoaded.Set();
            };
            fFeed.Loaded += ehLoaded;
            // LoadFeed is started on the UI thread, and the wait below allows up to 20 seconds for
            // Loaded.
            Store.Ui(() => fFeed.LoadFeed());
            Assert.True(mreLoaded.Wait(20000), "Loaded was not raised");
            // Removed so that a later load of the same feed does not run this handler again.
            fFeed.Loaded -= ehLoaded;
            bUpdatingAtLoaded = bUpdating;
            bOnUiThread = bUi;
            return filArgs;
        }

        static FeedItemsLoadedEventArgs Load(Feed fFeed)
        {
            bool bUpdating, bUi;
            return Load(fFeed, out bUpdating, out bUi);
        }

        static DateTime Utc(int iYear, int iMonth, int iDay, int iHour, int iMinute, int iSecond, int iMs = 0)
        {
            return new DateTime(iYear, iMonth, iDay, iHour, iMinute, iSecond, iMs, DateTimeKind.Utc);
        }

        [Fact]
        public void ParsesRss20Rss10AndAtomIntoSortedStoredItems()
        {
            Store.Clear();
            IFeedDatabase fdDatabase = Store.Open();
            cdDocuments["/rss2"] = string.Format(sRss20, "");
            cdDocuments["/rss1"] = sRss10;
            cdDocuments["/atom"] = sAtom;
            Feed fRss20 = Store.AddFeed("rss2", sBase + "rss2");
            Feed fRss10 = Store.AddFeed("rss1", sBase + "rss1");
            Feed fAtom = Store.AddFeed("atom", sBase + "atom");
            // Taken before loading: LastUpdated and every DownloadDate must be at or after it.
            DateTime dtBefore = DateTime.UtcNow;

            bool bUpdating, bUi;
            FeedItemsLoadedEventArgs filArgs = Load(fRss20, out bUpdating, out bUi);
            Assert.True(filArgs.Success, filArgs.Error?.ToString());
            Assert.False(bUpdating);
            Assert.True(bUi);
            Assert.Equal(FeedType.RSS20, fRss20.FeedType);
            Assert.True(fRss20.LastUpdated >= dtBefore);
            Assert.Equal(2, fRss20.UnreadCount);
            // Newest first: Second's 09:30 at +0200 is 07:30 UTC on the day after First's 04:00
            // GMT.
            Assert.Equal(new[] { "Second", "First & best" }, fRss20.Items.Select(fi => fi.Title));
            Assert.Equal(new[] { Utc(2003, 6, 11, 7, 30, 0), Utc(2003, 6, 10, 4, 0, 0) }, fRss20.Items.Select(fi => fi.PubDate));
            // When both exist, content:encoded is used as the summary in place of the description.
            Assert.Equal(new[] { "<p>Full</p>", "one" }, fRss20.Items.Select(fi => fi.Summary));
            Assert.Equal(new[] { "http://127.0.0.1/2", "http://127.0.0.1/1" }, fRss20.Items.Select(fi => fi.Link));
            // After sorting, Items[1] is First, whose enclosure url becomes Media.
            Assert.Equal("http://127.0.0.1/1.mp3", fRss20.Items[1].Media);
            Assert.All(fRss20.Items, fi => Assert.True(fi.DownloadDate >= dtBefore));

            Assert.True(Load(fRss10).Success);
            Assert.Equal(FeedType.RSS10, fRss10.FeedType);
            FeedItem fiRdf = Assert.Single(fRss10.Items);
            // The dc:date time 03:04:05 at -05:00 gives 08:04:05 UTC.
            Assert.Equal(new object[] { "Rdf item", "desc", "http://127.0.0.1/r1", Utc(2004, 1, 2, 8, 4, 5) },
                new object[] { fiRdf.Title, fiRdf.Summary, fiRdf.Link, fiRdf.PubDate });

            Assert.True(Load(fAtom).Success);
            Assert.Equal(FeedType.Atom, fAtom.FeedType);
            Assert.Equal(new[] { "Atom two", "Atom one" }, fAtom.Items.Select(fi => fi.Title));
            // Atom two at 10:00 +01:00 gives 09:00 UTC. Atom one takes its published time, with a
            // .5 fraction read as 500 ms, rather than its updated time.
            Assert.Equal(new[] { Utc(2005, 8, 2, 9, 0, 0), Utc(2005, 7, 31, 12, 29, 29, 500) }, fAtom.Items.Select(fi => fi.PubDate));
            // An entry with no summary or content gets a link to itself. xhtml content keeps the
            // inner element with its namespace, without the wrapping div.
            Assert.Equal(new[] { "<a href=\"http://127.0.0.1/e2\">http://127.0.0.1/e2</a>", "<p xmlns=\"http://www.w3.org/1999/xhtml\">Body</p>" },
                fAtom.Items.Select(fi => fi.Summary));
            Assert.Equal(new[] { "http://127.0.0.1/e2", "http://127.0.0.1/e1" }, fAtom.Items.Select(fi => fi.Link));
            Assert.Equal("http://127.0.0.1/e1.mp4", fAtom.Items[1].Media);

            // Two RSS 2.0 items, one RSS 1.0 item and two Atom entries make five stored items.
            Assert.Equal(5, fdDatabase.Select(-1, null, false).Count);
        }

        [Fact]
        public void ReloadAddsOnlyNewTitlesAndKeepsTheStoredOnes()
        {
            Store.Clear();
            IFeedDatabase fdDatabase = Store.Open();
            cdDocuments["/rss2"] = string.Format(sRss20, "");
            Feed fFeed = Store.AddFeed("rss2", sBase + "rss2");
            Assert.True(Load(fFeed).Success);
            // Marks Second as read, so the store should hold only one unread item.
            Store.Ui(() => fFeed.Items.First(fi => fi.Title == "Second").IsRead = true);
            Store.WaitUntil(() => fdDatabase.SelectUnread(null).Count == 1, "read flag stored");

            // The items held in memory are dropped, as after "mark all read"; the reload must find
            // the stored ones again rather than store them twice.
            Store.Ui(() => fFeed.ClearFeedItems());
            // Second's title changes case and Third is added. The expected titles below show that
            // the stored Second is kept, with its read flag, rather than stored again.
            cdDocuments["/rss2"] = string.Format(sRss20.Replace("<title>Second</title>", "<title>SECOND</title>"),
                "<item><title>Third</title><link>http://127.0.0.1/3</link><pubDate>Thu, 12 Jun 2003 10:00:00 EST</pubDate></item>");
            Assert.True(Load(fFeed).Success);

            Assert.Equal(new[] { "Third", "Second", "First & best" }, fFeed.Items.Select(fi => fi.Title));
            // 10:00 EST is five hours behind UTC, giving 15:00 UTC.
            Assert.Equal(Utc(2003, 6, 12, 15, 0, 0), fFeed.Items[0].PubDate);
            Assert.True(fFeed.Items[1].IsRead);
            Assert.Equal(new[] { "Third", "Second", "First & best" }, fdDatabase.Select(fFeed.Id, null, false).Select(fi => fi.Title));

            // Removing the document makes the server answer 404 for this feed.
            cdDocuments.TryRemove("/rss2", out _);
            FeedItemsLoadedEventArgs filFailed = Load(fFeed);
            Assert.False(filFailed.Success);
            // A failed request sets the status to MiveRex.Resource.FeedRequestError and keeps the
            // three items already loaded.
            Assert.Equal(MiveRex.Resource.FeedRequestError, fFeed.Status);
            Assert.Equal(3, fFeed.Items.Count);
        }
    }
}
