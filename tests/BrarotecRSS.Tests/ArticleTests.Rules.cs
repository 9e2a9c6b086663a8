/*
 * Tests that reach LinkFinder by reflection and drive TtsMsTranslator against the fixture's
 * server. The LinkFinder test checks which links count as media, how their addresses are resolved
 * against a page, and how YouTube embeds are rewritten. The speech test captures each play call
 * through PlayFunc instead of playing sound. It checks how a text is split into a spoken part and
 * a rest, that empty text raises SpeakItFailed, and that a cancelled request plays nothing. Each
 * spoken case clears the captured list and waits for its own first entry, so the cases must run
 * one after another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BrarotecRSS;
using BrarotecRSS.Syndication;
using Rds.Utilities.Speech;
using Xunit;

namespace BrarotecRSS.Tests
{
    /// <summary>The rules playing media and reading aloud rest on: LinkFinder's media links and their addresses, and the speech service asked part by part.</summary>
    public partial class ArticleTests
    {
        /// <summary>
        /// Finds the type by full name in App's assembly and invokes the named public method with a
        /// null target, so only static methods work here; callers cast the boxed result.
        /// </summary>
        private static object LinkFinder(string sMethod, params object[] oaArguments)
        {
            return typeof(App).Assembly.GetType("BrarotecRSS.Syndication.LinkFinder").GetMethod(sMethod).Invoke(null, oaArguments);
        }

        [Fact]
        public void LinkFinder_FindsMediaAndYouTubeLinks_AndResolvesAddressesAgainstThePage()
        {
            // The input has relative, root-relative and absolute media links, a plain page link, a
            // YouTube short link around an image and a YouTube iframe.
            string sHtml = "<a href=\"clip.mp3\">Clip</a> <a href=\"/audio/talk.m4a\">Talk</a> <a href=\"https://cdn.example/x.wmv?s=1\">X</a> " +
                "<a href=\"page.html\">Page</a> <a href=\"https://youtu.be/abcdefghijk\"><img src=\"t.jpg\"/></a> " +
                "<iframe src=\"http://www.youtube.com/embed/ABCDEFGHIJK\" width=\"1\"></iframe>";

            // Addresses resolve against the page: "clip.mp3" gives ".../news/today/clip.mp3", and
            // "/audio/talk.m4a" goes to the host's root. The absolute address keeps its query.
            // "page.html" is not a media link, and the order follows the HTML.
            Assert.Equal(new[] { "http://127.0.0.1/news/today/clip.mp3", "http://127.0.0.1/audio/talk.m4a", "https://cdn.example/x.wmv?s=1",
                "https://youtu.be/abcdefghijk", "http://www.youtube.com/embed/ABCDEFGHIJK" },
                ((List<MediaLink>)LinkFinder("FindMediaLinks", sHtml, "http://127.0.0.1/news/today/")).Select(m => m.Url));

            // In the summary there is no page: relative addresses stay as written.
            Assert.Equal("clip.mp3", ((List<MediaLink>)LinkFinder("FindMediaLinks", sHtml, string.Empty))[0].Url);

            // The iframe becomes a link to the embed address, with an image built from the
            // 11-character video id; EndsWith works because the iframe is the input's last
            // element.
            Assert.EndsWith("<a href=\"http://www.youtube.com/embed/ABCDEFGHIJK\"><img src=\"http://img.youtube.com/vi/ABCDEFGHIJK/0.jpg\" /></a>",
                (string)LinkFinder("ReplaceYoutubeObjects", sHtml));
        }

        [Fact]
        public void Speech_AsksTheServiceForEachPartInTheLanguage_HandsOnTheRest_AndReportsFailure()
        {
            // Set before the translator is created so that its speech requests reach the fixture's
            // server.
            Environment.SetEnvironmentVariable("BRAROTECRSS_SPEECH", sfServices.BaseUrl);
            List<string> lsPlayed = new List<string>();
            int iFailed = 0;
            TtsMsTranslator tmtSpeech = new TtsMsTranslator();
            // The stand-in's WAV has 960 bytes a character after its 44-byte header.
            tmtSpeech.PlayFunc = (sWav, sRest) => lsPlayed.Add((sWav.Length - 44) / 960 + " chars, rest: " + sRest);
            // Counts SpeakItFailed raisings; the empty-text case waits for exactly one.
            tmtSpeech.SpeakItFailed += (s, e) => iFailed++;
            // Each call sees only the first part played for its own text, because the list is
            // cleared before speaking.
            Func<string, string> fnSpeak = sText =>
            {
                lsPlayed.Clear();
                tmtSpeech.SpeakIt(sText, "de-de");
                Store.WaitUntil(() => lsPlayed.Count > 0, "the part to be played");
                return lsPlayed[0];
            };

            // 30 copies of the 14-character phrase, 420 characters with the trailing space.
            string sWords = string.Concat(Enumerable.Repeat("wind and rain ", 30));
            Assert.Equal("6 chars, rest: ", fnSpeak("Sturm."));
            // "Gale. " (6) plus 282 characters plus "!" makes 289, so the part ends at the
            // exclamation mark and the sentence after it is handed on as the rest.
            Assert.Equal("289 chars, rest: Rain falls on the quay.", fnSpeak("Gale. " + sWords.Substring(0, 282) + "! Rain falls on the quay."));
            // Index 298 of the trimmed text is the space after a "wind" (298 = 21 × 14 + 4), so
            // the part stops at that word boundary and the rest starts at 299.
            Assert.Equal("298 chars, rest: " + sWords.Substring(299).Trim(), fnSpeak(sWords.Trim()));

            tmtSpeech.SpeakIt("", "de-de");
            Store.WaitUntil(() => iFailed == 1, "the failure");

            // A cancelled request's answer is dropped.
            lsPlayed.Clear();
            tmtSpeech.SpeakIt("Dropped.", "de-de");
            tmtSpeech.Cancel();
            // Waiting until the server has logged the request proves it was sent before the answer
            // was dropped.
            Store.WaitUntil(() => sfServices.sServer.Requests.Any(s => s.Contains("text=Dropped.")), "the request");
            // Gives the answer time to arrive, so an empty list means it was discarded rather than
            // still pending.
            Thread.Sleep(300);
            Assert.Empty(lsPlayed);
        }
    }
}
