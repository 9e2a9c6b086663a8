/*
 * Drives the app through PhoneSession, where each command returns the screen text that follows, to
 * check settings, help, the debug page and crash reports. A further test drives App.MainView
 * directly to check tiles. Tests that check what persists create a store folder with
 * PhoneSession.NewStore and run one session on it. A second session on the same folder then stands
 * for a restart, and the folder is deleted at the end. TileSettingsTests belongs to the Store
 * collection, so it runs apart from other tests that touch isolated storage and App.MainView.
 */
using System;
using System.IO;
using System.Linq;
using BrarotecRSS;
using BrarotecRSS.Syndication;
using Microsoft.Phone.Shell;
using Xunit;

namespace BrarotecRSS.Tests
{
    /// <summary>
    /// The settings, help, debug page and crash report from the start program, and the
    /// rules they rest on: the settings kept across a restart and the crash report's filter.
    /// </summary>
    public class SettingsTests
    {
        /// <summary>The page's check box lines, by their text, with their default marks.</summary>
        static readonly string[] saBoxes =
        {
            "[ ] auto update on startup", "[x] run under lock screen", "[x] disable lock when reading",
            "[x] show mark all read confirmation", "[x] show mark all read confirmation on feed page",
            "[x] show mark visible read confirmation", "[x] apply style", "[x] show feed list images",
            "[x] show feed list images on wi-fi only", "[x] show read article",
            "[x] show unread count on tile", "[x] show latest article on tile",
        };

        /// <summary>
        /// Splits a screen dump into lines and trims each one. A check box line such as '[x] apply
        /// style' can then be matched whole with Assert.Contains on the array, whatever its
        /// indentation or a trailing carriage return.
        /// </summary>
        static string[] Lines(string sScreen)
        {
            return sScreen.Split('\n').Select(s => s.Trim()).ToArray();
        }

        /// <summary>
        /// Cancel throws away both a check box change and a list pick. Save applies them at once,
        /// except the lock screen choice, which shows up only in the next session.
        /// </summary>
        [Fact]
        public void SettingsTakeEffectAndCancelKeepsTheOldValues()
        {
            string sStore = PhoneSession.NewStore();
            using (PhoneSession psPhone = new PhoneSession(sStore))
            {
                // Under the default settings, mark all read asks for confirmation first; cancel
                // dismisses the prompt.
                Assert.Contains("message: confirm: Are you sure you want to mark all items as read?", psPhone.Do("bar all read"));
                psPhone.Do("answer cancel");

                // Changes left with cancel are not kept.
                psPhone.Do("bar settings");
                // Unticks the confirmation box, picks the unread start page, then cancels. The
                // reopened page must still show the old mark and the feeds start page.
                psPhone.Do("tap cbShowMarkAllReadConfirmation");
                psPhone.Do("pick lpStartPage unread");
                psPhone.Do("bar cancel");
                string sScreen = psPhone.Do("bar settings");
                Assert.Contains("[x] show mark all read confirmation", Lines(sScreen));
                Assert.Contains("lpStartPage: < feeds >", sScreen);

                // The same two changes again, this time kept with save.
                psPhone.Do("tap cbShowMarkAllReadConfirmation");
                psPhone.Do("pick lpStartPage unread");
                // Flipping the lock screen box raises a restart notice, which is answered with ok
                // before saving.
                Assert.Contains("message: Please restart the app for the lock screen setting to take effect. [ok]", psPhone.Do("tap cbRunUnderLockScreen"));
                psPhone.Do("answer ok");
                Assert.Contains("[/MainPage.xaml]", psPhone.Do("bar save"));

                // With confirmation unticked, mark all read now acts without a prompt.
                Assert.DoesNotContain("message:", psPhone.Do("bar all read"));
                // The lock screen setting waits for the restart.
                Assert.Contains("(locked: the app runs under the lock screen)", psPhone.Do("lock"));
            }

            // The restarted session opens on the unread start page, and the lock screen change now
            // applies.
            using (PhoneSession psPhone = new PhoneSession(sStore))
            {
                Assert.Contains("feeds | all | [unread] | starred", psPhone.Screen);
                Assert.Contains("(locked: the app was deactivated)", psPhone.Do("lock"));
            }

            // The store folder is removed only after both sessions have been disposed.
            Directory.Delete(sStore, true);
        }

        /// <summary>Every value changed from its default comes back after a restart, enums and all.</summary>
        [Fact]
        public void SettingsComeBackAfterARestart()
        {
            string sStore = PhoneSession.NewStore();
            using (PhoneSession psPhone = new PhoneSession(sStore))
            {
                psPhone.Do("bar settings");
                // Taps each box by its text and so flips every one from its default. Substring(4)
                // drops the four-character mark such as '[x] '. Any notice a tap raises, such as
                // the lock screen one, is answered with ok.
                foreach (string sBox in saBoxes)
                {
                    if (psPhone.Do("tap " + sBox.Substring(4)).Contains("message:"))
                        psPhone.Do("answer ok");
                }
                // Moves all three pick lists off their defaults and taps one entry of the ticked
                // list further down the page.
                psPhone.Do("pick lpFontSize small");
                psPhone.Do("pick lpStartPage starred");
                psPhone.Do("pick lpMobilizer instapaper mobilizer");
                psPhone.Do("tap yahoo");
                psPhone.Do("bar save");
            }

            using (PhoneSession psPhone = new PhoneSession(sStore))
            {
                // The starred start page picked before the restart is selected at launch.
                Assert.Contains("feeds | all | unread | [starred]", psPhone.Screen);
                string sScreen = psPhone.Do("bar settings");
                // Each expected line is the default with its mark flipped. For '[x] apply style',
                // sBox[1] is 'x', so the check looks for '[ ] apply style'. Substring(3) keeps the
                // space and the text.
                foreach (string sBox in saBoxes)
                    Assert.Contains((sBox[1] == 'x' ? "[ ]" : "[x]") + sBox.Substring(3), Lines(sScreen));
                Assert.Contains("lpFontSize: < small >", sScreen);
                Assert.Contains("lpMobilizer: < instapaper mobilizer >", sScreen);
                // Only the tapped entry comes back unticked; its neighbour stays ticked.
                Assert.Contains("- [ ] yahoo", Lines(sScreen));
                Assert.Contains("- [x] twitter", Lines(sScreen));
            }

            Directory.Delete(sStore, true);
        }

        /// <summary>
        /// The about entry opens the help page. Its links start an e-mail, a web browser, a store
        /// review and the debug page, and back from the debug page returns to help.
        /// </summary>
        [Fact]
        public void HelpOpensFeedbackTranslatorReviewAndDebugPage()
        {
            using (PhoneSession psPhone = new PhoneSession(PhoneSession.NewStore()))
            {
                Assert.Contains("[/Help.xaml]", psPhone.Do("bar about BrarotecRSS Free"));
                string sScreen = psPhone.Do("tap email");
                Assert.Contains("opened: e-mail to feedback@reader.example", sScreen);
                // Only the part of the mail subject after its closing parenthesis is matched.
                Assert.Contains(") Comment or Suggestion", sScreen);
                Assert.Contains("opened: web browser: http://www.translator.example/", psPhone.Do("tap french translation"));
                Assert.Contains("opened: marketplace review", psPhone.Do("tap review app"));
                Assert.Contains("[/DebugPage.xaml]", psPhone.Do("tap debug log"));
                Assert.Contains("[/Help.xaml]", psPhone.Do("back"));
            }
        }

        [Fact]
        public void DebugPageShowsAndMailsMemoryAndLog()
        {
            using (PhoneSession psPhone = new PhoneSession(PhoneSession.NewStore()))
            {
                psPhone.Do("bar about BrarotecRSS Free");
                // The page lists the log, including the app constructor's entry. Below the page
                // header line, the block up to the first empty line must hold exactly two
                // all-digit lines.
                string sScreen = psPhone.Do("tap debug log");
                Assert.Contains("App.Ctor: Running...", sScreen);
                // The current and the peak memory, one figure a line.
                Assert.Equal(2, Lines(sScreen).SkipWhile(s => s != "[/DebugPage.xaml]").Skip(1).TakeWhile(s => s.Length > 0).Count(s => s.All(char.IsDigit)));

                sScreen = psPhone.Do("bar email");
                Assert.Contains("opened: e-mail to developer@mail.example", sScreen);
                // Searches only from the first 'opened:' onward, so the log must be in the mail
                // itself, not just on the page above it.
                Assert.Contains("App.Ctor: Running...", sScreen.Substring(sScreen.IndexOf("opened:")));
                Assert.Contains("Memory: ", sScreen);
            }
        }

        /// <summary>A page address that names no page, opened from outside, fails unhandled.</summary>
        [Fact]
        public void CrashReportMailsTheExceptionAndTheLog()
        {
            using (PhoneSession psPhone = new PhoneSession(PhoneSession.NewStore()))
            {
                // Opening an address that names no page raises an unhandled exception, and the app
                // offers to mail a report.
                Assert.Contains("message: error: An unexpected error occurred. Would you like to send an error report by email? [ok] [cancel]", psPhone.Do("open /Nope.xaml"));
                string sMail = psPhone.Do("answer ok");
                // Cuts the screen so it starts at the opened mail, so the checks below read the
                // mail and not the page.
                sMail = sMail.Substring(sMail.IndexOf("opened: "));
                Assert.StartsWith("opened: e-mail to feedback@mail.example", sMail);
                Assert.Contains(") Unhandled Exception", sMail);
                Assert.Contains("No XAML file at /Nope.xaml", sMail);
                Assert.Contains("App.Ctor: Running...", sMail);
                Assert.Contains("Memory: ", sMail);
                // Closing the session reports that the app ended with the exception's message.
                Assert.Contains("(the app ended: No XAML file at /Nope.xaml)", psPhone.Close());
            }
        }

        [Fact]
        public void CrashReportLetsPassWhatTheCodeLetsPass()
        {
            using (PhoneSession psPhone = new PhoneSession(PhoneSession.NewStore()))
            {
                // Both messages are let through: no prompt appears and the app keeps running, as
                // the settings page still opens. The second message is given in capitals and still
                // passes.
                Assert.DoesNotContain("message:", psPhone.Do("crash Element is already the child of another element."));
                Assert.DoesNotContain("message:", psPhone.Do("crash NAVIGATION IS NOT ALLOWED WHEN THE TASK IS NOT IN THE FOREGROUND."));
                Assert.Contains("[/SettingsPage.xaml]", psPhone.Do("bar settings"));

                // A near miss of the first text, lacking 'already', is not let through. Cancelling
                // the prompt opens no mail, and the app then ends with that message.
                Assert.Contains("message: error: An unexpected error occurred.", psPhone.Do("crash Element is the child of another element."));
                Assert.DoesNotContain("opened:", psPhone.Do("answer cancel"));
                Assert.Contains("(the app ended: Element is the child of another element.)", psPhone.Close());
            }

            // A damaged feed index whose rebuild is cancelled ends the app with no report.
            string sStore = PhoneSession.NewStore();
            // One session is run and disposed so that the settings file exists.
            new PhoneSession(sStore).Dispose();
            // Finds the settings file by searching the store folder; Single requires it to be the
            // only match. Its folder is where the feed index lives.
            string sSettings = Directory.GetFiles(sStore, "__ApplicationSettings", SearchOption.AllDirectories).Single();
            // Overwrites FeedIndex.dat with six bytes, which the next launch reports as damaged.
            File.WriteAllBytes(Path.Combine(Path.GetDirectoryName(sSettings), "FeedIndex.dat"), new byte[6]);
            using (PhoneSession psPhone = new PhoneSession(sStore))
            {
                Assert.Contains("feed indexes are damaged and need to be rebuilt", psPhone.Screen);
                // Cancelling the rebuild offers no error report, and the app ends with the
                // cancellation as its reason.
                Assert.DoesNotContain("message:", psPhone.Do("answer cancel"));
                Assert.Contains("(the app ended: FeedIndexRebuildCanceled)", psPhone.Close());
            }

            Directory.Delete(sStore, true);
        }
    }

    /// <summary>The tile settings change what the pinned tiles show as soon as they are switched.</summary>
    [Collection("Store")]
    public class TileSettingsTests
    {
        [Fact]
        public void TileSettingsClearAndRestoreCountAndLatestArticle()
        {
            // Clear followed by Open gives the shared App.MainView a fresh database; Open waits
            // for the start-up import to finish.
            Store.Clear();
            Store.Open();
            Feed fFeed = Store.AddFeed("Harbour", "http://127.0.0.1/harbour");
            Store.AddItems(fFeed, new[] { Store.Item("Tide tables out", new DateTime(2024, 5, 6)), Store.Item("Ferry returns", new DateTime(2024, 5, 7)) });
            // The pinned tile is later found by this navigation address.
            string sUrl = "/FeedPage.xaml?FeedId=" + fFeed.Id;
            // Gives the feed the unread count an update would set, then pins a tile showing 2 and
            // the latest title.
            Store.Ui(() =>
            {
                // The count an update leaves on the feed.
                fFeed.SetUnreadCount(2);
                App.MainView.PinToStart("Harbour", sUrl, 2, "Ferry returns");
            });
            // Reads the tile again on each call, so every check sees its current text. Single
            // fails if the address is pinned twice or not at all.
            Func<string> fTile = () => ShellTile.ActiveTiles.Single(t => t.NavigationUri.OriginalString == sUrl).ToString();
            try
            {
                // The front shows the name with the count in brackets; the back shows the name and
                // the latest article.
                Assert.EndsWith("Harbour (2) / back: Harbour Ferry returns", fTile());

                // Switching the latest article setting off and on drops and restores the back
                // text. The count setting below does the same with '(2)' and leaves the back
                // alone.
                Store.Ui(() => App.MainView.ShowTileLatestArticle = false);
                Assert.EndsWith("Harbour (2)", fTile());
                Store.Ui(() => App.MainView.ShowTileLatestArticle = true);
                Assert.EndsWith("Harbour (2) / back: Harbour Ferry returns", fTile());

                Store.Ui(() => App.MainView.ShowTileUnreadCount = false);
                Assert.EndsWith("Harbour / back: Harbour Ferry returns", fTile());
                Store.Ui(() => App.MainView.ShowTileUnreadCount = true);
                Assert.EndsWith("Harbour (2) / back: Harbour Ferry returns", fTile());
            }
            finally
            {
                // Restores both settings and re-pins the tile with count 0 and no article, so the
                // shared App.MainView and its tile are not left changed even when an assertion
                // fails.
                Store.Ui(() =>
                {
                    App.MainView.ShowTileLatestArticle = true;
                    App.MainView.ShowTileUnreadCount = true;
                    App.MainView.PinToStart("Harbour", sUrl, 0, null);
                });
            }
        }
    }
}
