using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.IsolatedStorage;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Threading;
using BrarotecRSS;
using BrarotecRSS.Syndication;
using Xunit;

namespace BrarotecRSS.Tests
{
    /// <summary>All tests that touch isolated storage or App.MainView run one at a time.</summary>
    [CollectionDefinition("Store", DisableParallelization = true)]
    public class StoreCollection
    {
    }

    /// <summary>
    /// The process's isolated store lives in a fresh temp folder; the UI thread runs as on the phone.
    /// MainViewModel is driven on the UI thread, as the pages drive it.
    /// </summary>
    internal static class Store
    {
        [ModuleInitializer]
        internal static void Initialize()
        {
            string sRoot = Path.Combine(Path.GetTempPath(), "brarotec-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(sRoot);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", sRoot);
            AppDomain.CurrentDomain.ProcessExit += (s, e) =>
            {
                try { Directory.Delete(sRoot, true); }
                catch (IOException) { }
            };
            Dispatcher.UI.Start();
        }

        public static void Ui(Action aAction)
        {
            Dispatcher.UI.Invoke(aAction);
        }

        public static void WaitUntil(Func<bool> fCondition, string sWhat)
        {
            Stopwatch swWatch = Stopwatch.StartNew();
            while (!fCondition())
            {
                Assert.True(swWatch.ElapsedMilliseconds < 10000, "timed out waiting for " + sWhat);
                Thread.Sleep(20);
            }
        }

        /// <summary>Closes the database and empties the store.</summary>
        public static void Clear()
        {
            Close();
            using (IsolatedStorageFile isfStore = IsolatedStorageFile.GetUserStoreForApplication())
            {
                foreach (string sDir in isfStore.GetDirectoryNames())
                {
                    foreach (string sFile in isfStore.GetFileNames(sDir + "/*"))
                        isfStore.DeleteFile(sDir + "/" + sFile);
                    isfStore.DeleteDirectory(sDir);
                }
                foreach (string sFile in isfStore.GetFileNames())
                    isfStore.DeleteFile(sFile);
            }
        }

        public static void Close()
        {
            Ui(() => App.MainView.Shutdown());
        }

        /// <summary>Opens the database as the app starts it, and waits for its start-up import.</summary>
        public static IFeedDatabase Open()
        {
            ManualResetEventSlim mreImported = new ManualResetEventSlim();
            Ui(() =>
            {
                App.MainView.Initialize(false);
                App.MainView.FeedDatabase.OnImportComplete += (s, e) => mreImported.Set();
                App.MainView.UpdateDisplayFeeds(true);
            });
            Assert.True(mreImported.Wait(10000), "import did not complete");
            // The app builds its view model once per launch; here it outlives each test's store, so
            // its cache of the last feed looked up must not hand a previous store's feed to this one.
            typeof(MainViewModel).GetField("fLastGetFeed", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(App.MainView, null);
            return App.MainView.FeedDatabase;
        }

        public static Feed AddFeed(string sName, string sUrl, string sCategory = "")
        {
            Feed fFeed = new Feed { Name = sName, Url = sUrl, CategoryName = sCategory };
            Ui(() => App.MainView.AddFeed(fFeed, true, false));
            return fFeed;
        }

        /// <summary>Adds the items to the feed and stores them, as a feed does with new items.</summary>
        public static void AddItems(Feed fFeed, IEnumerable<FeedItem> ieItems)
        {
            List<FeedItem> filItems = new List<FeedItem>(ieItems);
            foreach (FeedItem fiItem in filItems)
                fFeed.AddFeedItem(fiItem);
            App.MainView.UpdateFeedItem(filItems);
        }

        public static FeedItem Item(string sTitle, DateTime dtPubDate)
        {
            return new FeedItem { Title = sTitle, Summary = "<p>" + sTitle + "</p>", Link = "http://127.0.0.1/" + sTitle, PubDate = dtPubDate };
        }
    }
}
