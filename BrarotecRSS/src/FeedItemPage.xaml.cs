/*
 * Shows one feed item in a WebBrowser control and lets the user step through the list it came
 * from, open its link or a mobilized copy, play its media or have it read aloud, share it, and
 * toggle its read and starred flags. OnNavigatedTo restores the collection name, feed id, item id
 * and browsing history from page State or the query string, and UpdateUI turns them into
 * fiocCollection and fiItem, renders the item and refreshes the application bar. The browser's
 * navigation events maintain slWebHistory, which decides whether the styled summary or a web page
 * is shown, and ProcessMediaLinks refills MediaLinks after each load so the play button matches
 * what was found. Speech and sound go through App.MainView, whose completion and failure events
 * drive continuous reading from item to item. A one-shot timer uncovers the browser if a styled
 * summary has not finished loading within two seconds.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using System.Windows.Threading;
using System.Threading;
using System.Collections.ObjectModel;
using System.IO.IsolatedStorage;
using System.Net.NetworkInformation;

using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Devices;
using Microsoft.Phone.Scheduler;
using Microsoft.Phone.Tasks;

using MiveRex;
using BrarotecRSS.Syndication;
using Microsoft.Xna.Framework.Media;
using Microsoft.Advertising;
using Microsoft.Advertising.Mobile.UI;
using Rds.Diagnostics;
using Rds.Utilities;
using Rds.Utilities.Controls;

namespace BrarotecRSS
{
    public partial class FeedItemPage : PhoneApplicationPage, IDisposable
    {
        /// <summary>
        /// Feed whose Items list is used when sFeedCollection is null or empty; -1 until a value
        /// comes from page State or the query string.
        /// </summary>
        private int iFeedId = -1;
        /// <summary>
        /// Id of the item on screen. UpdateUI searches the collection for it when no valid index is
        /// passed, and falls back to FeedDatabase.Select when the search finds nothing.
        /// </summary>
        private int iFeedItemId = -1;
        /// <summary>
        /// Name of a shared list ("all", "reading-list", "starred", "unread" or
        /// "reading-list,read"). Null or empty means the single feed given by iFeedId; any other
        /// value leaves fiocCollection as it was.
        /// </summary>
        private string sFeedCollection = null;
        /// <summary>
        /// Set by btLoadMore_Click so that the next matching collection update moves the page to
        /// e.FirstNewItem instead of redrawing the current item.
        /// </summary>
        private bool bContinuationLoading = false;
        /// <summary>
        /// True after the first Loaded event; OnNavigatedTo uses it to decide whether it must call
        /// UpdateUI itself.
        /// </summary>
        private bool bLoaded = false;
        /// <summary>
        /// URLs visited inside the browser, newest last. Empty means the styled summary is on
        /// screen; the list is saved across tombstoning and unwound by the back key.
        /// </summary>
        private List<string> slWebHistory = new List<string>();
        /// <summary>
        /// Bound to lbMediaLinks through DataContext = this. Its count decides whether the play
        /// button is enabled and whether pressing it opens the list or acts on the single entry.
        /// </summary>
        public ObservableCollection<MediaLink> MediaLinks { get; set; }

        /// <summary>
        /// Feed of the current item; its Language is passed to every Speak call.
        /// </summary>
        Feed fFeed;
        FeedItem fiItem;
        /// <summary>
        /// List that previous and next move through; positions are always found with
        /// IndexOf(fiItem), so an item that is not in it has no neighbours.
        /// </summary>
        List<FeedItem> fiocCollection;

        /// <summary>
        /// Application bar buttons are created once, lazily, in UpdateApplicationBar. Until then
        /// they are null, which is why StopReading and UpdatePlayButton check abbPlayMedia before
        /// using it.
        /// </summary>
        ApplicationBarIconButton abbPrevious;
        ApplicationBarIconButton abbOpenLink;
        ApplicationBarIconButton abbPlayMedia;
        ApplicationBarIconButton abbNext;
        /// <summary>
        /// Menu items built in UpdateApplicationBar; miStar's text is refreshed on every update
        /// from fiItem.IsStarred.
        /// </summary>
        ApplicationBarMenuItem miStar;
        ApplicationBarMenuItem miLike;
        ApplicationBarMenuItem miShare;
        ApplicationBarMenuItem miShareBookmark;
        ApplicationBarMenuItem miOpenBrowser;
        ApplicationBarMenuItem miOpenMobilizer;
        ApplicationBarMenuItem miRelatedContent;

        /// <summary>
        /// Text toggles between MarkUnread and MarkReadButton to match fiItem.IsRead.
        /// </summary>
        ApplicationBarMenuItem miMarkUnread;
        /// <summary>
        /// Created on the first UpdateUI with ShowAds on and placed in grid row 5 of LayoutRoot;
        /// later calls only change its keywords.
        /// </summary>
        AdControl acAdControl;
        /// <summary>
        /// One-shot timer armed for 2000 ms by HideWebBrowser; its tick reveals the browser, and
        /// LoadCompleted, previous and next disarm it.
        /// </summary>
        private Timer tTimer;

        /// <summary>
        /// Fills the share list with the enabled ShareLinks only, binds the progress indicator, its
        /// text and the related-content list to App.MainView and the media list to this page, and
        /// creates the timer disarmed: with an Infinite due time and period it fires only after a
        /// later Change call.
        /// </summary>
        public FeedItemPage()
        {
            InitializeComponent();

            // Clearing first leaves exactly the enabled entries of App.MainView.ShareLinks in the
            // list.
            lbShare.Items.Clear();
            foreach (ShareLink slLink in App.MainView.ShareLinks)
            {
                if (slLink.Enabled)
                {
                    lbShare.Items.Add(slLink);
                }
            }

            MediaLinks = new ObservableCollection<MediaLink>();

            pbUpdate.DataContext = App.MainView;
            tbUpdateText.DataContext = App.MainView;
            lbRelatedContent.DataContext = App.MainView;
            lbMediaLinks.DataContext = this;

            // The page is passed as the timer's state because tTimer_Tick is static and reaches
            // the page only through that argument.
            tTimer = new Timer(new TimerCallback(tTimer_Tick), this, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// The first UpdateUI runs here; after that bLoaded lets OnNavigatedTo refresh the page
        /// itself when it is returned to.
        /// </summary>
        private void PhoneApplicationPage_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateUI();
            bLoaded = true;
        }

        /// <summary>
        /// Stops speech and continuous reading, unsubscribes every handler that OnNavigatedTo
        /// subscribed so a later visit does not attach them twice, then saves the ids, history and
        /// scroll offset into State so a tombstoned page can be rebuilt. Any exception is logged
        /// and swallowed, and in that case base.OnNavigatedFrom is skipped.
        /// </summary>
        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            try
            {
                StopReading(true);

                App.MainView.PlaySoundComplete -= new EventHandler(MainView_PlaySoundComplete);
                App.MainView.PlaySoundFailed -= new EventHandler(MainView_PlaySoundFailed);
                wbItemText.LoadCompleted -= new LoadCompletedEventHandler(wbItemText_LoadCompleted);
                wbItemText.Navigating -= new EventHandler<NavigatingEventArgs>(wbItemText_Navigating);
                wbItemText.Navigated -= new EventHandler<NavigationEventArgs>(wbItemText_Navigated);

                App.MainView.OnFeedCollectionUpdated -= new EventHandler<FeedItemListUpdated>(MainView_OnFeedCollectionUpdated);

                // These keys must match the ones read back in OnNavigatedTo.
                Tombstone.SaveStateSetting("FeedItemPageFeedCollection", State, sFeedCollection);
                Tombstone.SaveStateSetting("FeedItemPageFeedId", State, iFeedId);
                Tombstone.SaveStateSetting("FeedItemPageFeedItemId", State, iFeedItemId);
                Tombstone.SaveStateSetting("FeedItemPageHistory", State, slWebHistory);
                Tombstone.SaveScrollPosition(wbItemText, "FeedItemPageScrollOffset", State);
                base.OnNavigatedFrom(e);
            }
            catch (Exception ex)
            {
                RdsDebug.Log("FeedItemPage.OnNavigatedFrom: Exception - " + ex.ToString());
            }
        }

        /// <summary>
        /// Each value prefers page State written by OnNavigatedFrom and falls back to the query
        /// string only when State has none. For example, a first visit with FeedId=12 and
        /// FeedItemId=345 in the query string sets iFeedId to 12 and iFeedItemId to 345; after
        /// tombstoning the saved values win even if the query string is still present.
        /// </summary>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            String sTemp = "";

            base.OnNavigatedTo(e);

            // Every subscription here has a matching removal in OnNavigatedFrom, keeping one
            // handler per visit.
            App.MainView.PlaySoundComplete += new EventHandler(MainView_PlaySoundComplete);
            App.MainView.PlaySoundFailed += new EventHandler(MainView_PlaySoundFailed);
            wbItemText.LoadCompleted += new LoadCompletedEventHandler(wbItemText_LoadCompleted);
            wbItemText.Navigating += new EventHandler<NavigatingEventArgs>(wbItemText_Navigating);
            wbItemText.Navigated += new EventHandler<NavigationEventArgs>(wbItemText_Navigated);

            if (App.MainView.GoogleReaderMode)
            {
                Tombstone.GetStateSetting<FeedItem>("FeedItemPageFeedItemClass", State, out fiItem);
            }

            if (Tombstone.GetStateSetting<string>("FeedItemPageFeedCollection", State, out sFeedCollection) == false)
            {
                NavigationContext.QueryString.TryGetValue("FeedCollection", out sFeedCollection);
            }

            if (Tombstone.GetStateSetting<int>("FeedItemPageFeedId", State, out iFeedId) == false)
            {
                if (NavigationContext.QueryString.TryGetValue("FeedId", out sTemp) == true)
                {
                    // A non-numeric FeedId leaves iFeedId at 0, because int.TryParse writes 0 on
                    // failure.
                    int.TryParse(sTemp, out iFeedId);
                }
            }

            if (Tombstone.GetStateSetting<int>("FeedItemPageFeedItemId", State, out iFeedItemId) == false)
            {
                if (NavigationContext.QueryString.TryGetValue("FeedItemId", out sTemp) == true)
                {
                    int.TryParse(sTemp, out iFeedItemId);
                }
            }

            // Without saved history a new empty list is used, which makes UpdateUI render the
            // summary rather than reopen a web page.
            if (Tombstone.GetStateSetting<List<string>>("FeedItemPageHistory", State, out slWebHistory) == false)
            {
                slWebHistory = new List<string>();
            }

            Tombstone.GetScrollPosition(wbItemText, "FeedItemPageScrollOffset", State);

            App.MainView.OnFeedCollectionUpdated += new EventHandler<FeedItemListUpdated>(MainView_OnFeedCollectionUpdated);
            // On a first visit Loaded calls UpdateUI later, so nothing is drawn here. On a return
            // to an already loaded page the UI is rebuilt only when no item is held; a page that
            // still holds fiItem keeps its current display.
            if (bLoaded == true && fiItem == null)
            {
                UpdateUI();
            }
        }


        /// <summary>
        /// The sender carries any text still to be spoken; a non-empty string is passed straight
        /// back to Speak in the feed's language. Otherwise, in continuous reading, the next item is
        /// loaded and its summary spoken; at the end of the list ContinuousRead is switched off and
        /// the play button reset.
        /// </summary>
        void MainView_PlaySoundComplete(object sender, EventArgs e)
        {
            String sPlayResult = sender as String;

            if (!String.IsNullOrEmpty(sPlayResult))
            {
                App.MainView.Loading = true;
                App.MainView.Speak(sPlayResult, fFeed.Language);

                return;
            }

            if (App.MainView.ContinuousRead == true)
            {
                if (IsNextFeedItem())
                {
                    // LoadNext and the application bar changes are marshalled onto the UI thread
                    // through the page Dispatcher.
                    Dispatcher.BeginInvoke(delegate()
                    {
                        LoadNext();

                        App.MainView.Loading = true;
                        // LoadNext has already replaced fiItem, so this speaks the new item's
                        // summary with markup stripped. Speech is started only after LoadNext
                        // because its UpdateUI calls StopReading(false), which cancels any speech
                        // while keeping ContinuousRead set.
                        App.MainView.Speak(Parsing.StripMarkup(fiItem.Summary, true), fFeed.Language);

                        // Set after LoadNext because UpdateUI ends in UpdateApplicationBar, which
                        // may reset the button to its play look.
                        abbPlayMedia.Text = Resource.StopMedia;

                        abbPlayMedia.IconUri = new Uri("/Images/appbar.pause.png", UriKind.Relative);
                    });
                    return;
                }
                else
                {
                    App.MainView.ContinuousRead = false;
                    UpdatePlayButton();
                }
            }
            else
            {
                UpdatePlayButton();
            }
        }

        /// <summary>
        /// A failed sound still advances continuous reading in the same way as a completed one, so
        /// one bad item does not stop the chain. When no advance happens, Loading is cleared and
        /// the play button restored.
        /// </summary>
        void MainView_PlaySoundFailed(object sender, EventArgs e)
        {
            if (App.MainView.ContinuousRead == true)
            {
                if (IsNextFeedItem())
                {
                    Dispatcher.BeginInvoke(delegate()
                    {
                        LoadNext();

                        App.MainView.Loading = true;
                        App.MainView.Speak(Parsing.StripMarkup(fiItem.Summary, true), fFeed.Language);

                        abbPlayMedia.Text = Resource.StopMedia;

                        abbPlayMedia.IconUri = new Uri("/Images/appbar.pause.png", UriKind.Relative);
                    });
                    return;
                }
            }

            App.MainView.Loading = false;
            UpdatePlayButton();
        }

        /// <summary>
        /// Treats a mostly horizontal drag as a swipe: vertical travel must stay under 75 and
        /// horizontal travel exceed 150. For example X = -200, Y = 30 opens the next item; X = 120
        /// does nothing; Y = 80 does nothing whatever X is.
        /// </summary>
        protected override void OnManipulationCompleted(ManipulationCompletedEventArgs e)
        {
            if (Math.Abs(e.TotalManipulation.Translation.Y) < 75)
            {
                if (e.TotalManipulation.Translation.X < -150)
                {
                    abbNext_Click(this, e);
                }
                else if (e.TotalManipulation.Translation.X > 150)
                {
                    abbPrevious_Click(this, e);
                }
            }

            base.OnManipulationCompleted(e);
        }

        /// <summary>
        /// Central redraw. It optionally adopts a new item id, cancels speech without ending
        /// continuous reading, picks the source list, finds the item by index or by id with a
        /// database fallback, marks it read, renders either the last history URL or the styled
        /// summary, sets DataContext, updates ads and refreshes the application bar. Both
        /// parameters default to -1, meaning "keep iFeedItemId" and "search by id".
        /// </summary>
        void UpdateUI(int iNewFeedItemId = -1, int iFeedIndex = -1)
        {
            String sKeywords = null;
            String sNiceHtml = String.Empty;

            RdsDebug.Log("UpdateUI: Running...");

            // Scripts stay off for the styled summary; wbItemText_Navigating turns them on when a
            // real page is opened.
            wbItemText.IsScriptEnabled = false;

            if (iNewFeedItemId != -1)
            {
                iFeedItemId = iNewFeedItemId;
            }

            // False keeps ContinuousRead set, so the LoadNext call made by the speech handlers
            // does not end the continuous reading it is part of.
            StopReading(false);

            // Single-feed mode. An unknown feed id makes the browser visible and returns before
            // fiItem, DataContext or the application bar are touched.
            if (String.IsNullOrEmpty(sFeedCollection))
            {
                fFeed = App.MainView.GetFeed(iFeedId);
                if (fFeed == null)
                {
                    wbItemText.Visibility = System.Windows.Visibility.Visible;
                    return;
                }

                if (fFeed.Items.Count == 0)
                {
                    // With an empty item list, GetItemSettings is called for the feed before its
                    // Items list is taken.
                    App.MainView.GetItemSettings(fFeed.Id, null);
                }


                fiocCollection = fFeed.Items;
            }
            else if (sFeedCollection.Equals("all") == true ||
                     sFeedCollection.Equals("reading-list") == true)
            {
                // For shared lists an empty list triggers an update that is told iFeedItemId.
                // fiocCollection holds a reference to the list in App.MainView, not a copy, so
                // MainView_OnFeedCollectionUpdated can recognise it by reference.
                if (App.MainView.AllItems.Count == 0)
                {
                    App.MainView.UpdateAllItems(null, -1, iFeedItemId);
                }

                fiocCollection = App.MainView.AllItems;
            }
            else if (sFeedCollection.Equals("starred") == true)
            {
                if (App.MainView.StarredItems.Count == 0)
                {
                    App.MainView.UpdateStarredItems(null, -1, iFeedItemId);
                }

                fiocCollection = App.MainView.StarredItems;
            }
            else if (sFeedCollection.Equals("unread") == true ||
                     sFeedCollection.Equals("reading-list,read") == true)
            {
                if (App.MainView.UnreadItems.Count == 0)
                {
                    App.MainView.UpdateUnreadItems(null, -1, iFeedItemId);
                }

                fiocCollection = App.MainView.UnreadItems;
            }

            // Previous and next pass the index they already know; other callers pass -1 and the
            // list is searched by Id. For example, with 10 items, iFeedIndex = 3 takes the fourth
            // item directly, while -1 or 10 falls through to the search.
            if (fiocCollection != null)
            {
                if (iFeedIndex >= 0 && iFeedIndex < fiocCollection.Count)
                {
                    fiItem = fiocCollection[iFeedIndex];
                }
                else
                {
                    foreach (FeedItem fi in fiocCollection)
                    {
                        if (fi.Id == iFeedItemId)
                        {
                            fiItem = fi;
                            break;
                        }
                    }
                }
            }

            // An item missing from the list is read from the database by id.
            if (fiItem == null)
            {
                fiItem = App.MainView.FeedDatabase.Select(iFeedItemId);
            }

            if (fiItem != null)
            {
                // In a shared list items can come from different feeds, so the feed is taken from
                // the item's parent; in single-feed mode fFeed was already set from iFeedId.
                if (fFeed == null || !String.IsNullOrEmpty(sFeedCollection))
                {
                    fFeed = fiItem.Parent;
                }

                RdsDebug.Log(String.Format("{0}, {1}, {2}, {3}", iFeedIndex, iFeedItemId, fiItem, fFeed));

                // Items flagged IsContinuation show gContinuation instead of content and are
                // neither rendered nor marked read.
                if (fiItem.IsContinuation == false)
                {
                    gContinuation.Visibility = System.Windows.Visibility.Collapsed;

                    // The first view of an unread item marks it read, asks App.MainView to recount
                    // unread items and, in GoogleReaderMode, sends the "read" tag.
                    if (fiItem.IsRead == false)
                    {
                        App.MainView.UpdateUnreadCountNeeded = true;
                        if (App.MainView.GoogleReaderMode)
                        {
                            App.MainView.GoogleReader.TagItem(fiItem, "read", true);
                        }
                        fiItem.IsRead = true;
                    }

                    try
                    {
                        // A well-formed absolute URL at the end of the history (for example after
                        // returning from tombstoning) is reopened instead of the summary.
                        if (slWebHistory.Count > 0 && Uri.IsWellFormedUriString(slWebHistory[slWebHistory.Count - 1], UriKind.Absolute))
                        {
                            ShowWebBrowser();
                            wbItemText.Navigate(new Uri(slWebHistory[slWebHistory.Count - 1]));
                        }
                        else
                        {
                            // With styling on, bBlankPage covers the browser while the summary
                            // loads; LoadCompleted or the two-second timer uncovers it.
                            HideWebBrowser();

                            TitlePanel.Visibility = System.Windows.Visibility.Visible;

                            sNiceHtml = WebBrowserStyler.WrapHtml(fiItem.Title, fiItem.Summary, wbItemText.ActualWidth, App.MainView.StyleFeedItems, App.MainView.FontSize);

                            // Media links are collected from the wrapped HTML before
                            // ReplaceYoutubeObjects rewrites it.
                            ProcessMediaLinks(sNiceHtml);

                            sNiceHtml = LinkFinder.ReplaceYoutubeObjects(sNiceHtml);

                            wbItemText.NavigateToString(sNiceHtml);
                        }
                    }
                    catch (InvalidOperationException ioe)
                    {
                        RdsDebug.Log("WebBrowser Navigate failed with exception: " + ioe.ToString());
                    }
                }
                else
                {
                    gContinuation.Visibility = System.Windows.Visibility.Visible;
                }

                // XAML bindings on the page read from the item itself.
                DataContext = fiItem;

                try
                {
                    if (App.MainView.ShowAds)
                    {
                        RdsDebug.Log("UpdateUI: Adding ads...");

                        if (acAdControl == null)
                        {
                            acAdControl = new AdControl(App.AdAppId, App.AdUnitId, true);

                            acAdControl.Name = "acAdControl";
                            acAdControl.Width = 480;
                            acAdControl.Height = 80;
                            acAdControl.SetValue(Grid.RowProperty, 5);
                            acAdControl.ErrorOccurred += new EventHandler<AdErrorEventArgs>(acAdControl_ErrorOccurred);
                            acAdControl.AdRefreshed += new EventHandler(acAdControl_AdRefreshed);

                            LayoutRoot.Children.Add(acAdControl);
                        }

                        // Ad keywords are the title's words joined by commas. For example "Rain
                        // (heavy) & wind - today" splits on spaces and punctuation, drops empty
                        // pieces and becomes "Rain,heavy,wind,today".
                        sKeywords = fiItem.Title;
                        if (!string.IsNullOrEmpty(sKeywords))
                        {
                            sKeywords = string.Join(",", sKeywords.Split(new char[] { ' ', ';', ':', ',', '.', '(', ')', '&', '-' }, StringSplitOptions.RemoveEmptyEntries));
                            if (sKeywords.Length > 500)
                            {
                                // Longer keyword strings are cut at 500 characters, which may
                                // split the last word.
                                sKeywords = sKeywords.Substring(0, 500);
                            }
                            if (acAdControl != null)
                            {
                                acAdControl.Keywords = sKeywords;
                            }
                        }
                    }
                    RdsDebug.Log("UpdateUI: Ads Complete.");
                }
                catch (Exception e)
                {
                    RdsDebug.Log("Ads failed with exception: " + e.ToString());
                }
            }

            UpdateApplicationBar();

            RdsDebug.Log("UpdateUI: Complete.");
        }

        /// <summary>
        /// Builds the application bar the first time an item is present and, on every call,
        /// refreshes the menu texts and the enabled state of each command from fiItem and its
        /// position. Without fiItem it returns at once, so the bar does not exist until some item
        /// resolves.
        /// </summary>
        void UpdateApplicationBar()
        {
            int iIndex = -1;

            if (fiItem == null)
            {
                return;
            }

            if (ApplicationBar == null)
            {
                ApplicationBar = new ApplicationBar();
                ApplicationBar.StateChanged += new EventHandler<ApplicationBarStateChangedEventArgs>(ApplicationBar_StateChanged);

                abbPrevious = new ApplicationBarIconButton();

                abbPrevious.Text = Resource.Previous;
                abbPrevious.Click += new EventHandler(abbPrevious_Click);
                abbPrevious.IconUri = new Uri("/Images/appbar.previous.png", UriKind.Relative);

                abbOpenLink = new ApplicationBarIconButton();
                abbOpenLink.Click += new EventHandler(abbOpenLink_Click);
                abbOpenLink.Text = Resource.OpenLink;
                abbOpenLink.IconUri = new Uri("/Images/appbar.openlink.png", UriKind.Relative);

                abbPlayMedia = new ApplicationBarIconButton();
                abbPlayMedia.Click += new EventHandler(abbPlayMedia_Click);
                abbPlayMedia.Text = Resource.PlayMedia;
                abbPlayMedia.IconUri = new Uri("/Images/appbar.play.png", UriKind.Relative);

                abbNext = new ApplicationBarIconButton();

                abbNext.Text = Resource.Next;
                abbNext.Click += new EventHandler(abbNext_Click);
                abbNext.IconUri = new Uri("/Images/appbar.next.png", UriKind.Relative);

                miMarkUnread = new ApplicationBarMenuItem();
                miMarkUnread.Click += new EventHandler(miMarkUnread_Click);

                miStar = new ApplicationBarMenuItem();
                miStar.Click += new EventHandler(miStar_Click);

                miOpenBrowser = new ApplicationBarMenuItem();
                miOpenBrowser.Text = Resource.OpenBrowserLong;
                miOpenBrowser.Click += new EventHandler(miOpenBrowser_Click);

                miOpenMobilizer = new ApplicationBarMenuItem();
                miOpenMobilizer.Text = Resource.OpenMobilizer;
                miOpenMobilizer.Click += new EventHandler(miOpenMobilizer_Click);

                // One mobilizer setting gets its own label text.
                if (App.MainView.WebPageMobilizer == Mobilizer.Instapaper)
                {
                    miOpenMobilizer.Text = Resource.OpenInstapaperMobilizer;
                }

                miRelatedContent = new ApplicationBarMenuItem();
                miRelatedContent.Text = Resource.RelatedContent;
                miRelatedContent.Click += new EventHandler(miRelatedContent_Click);

                miShareBookmark = new ApplicationBarMenuItem();
                miShareBookmark.Text = Resource.ShareBookmark;
                miShareBookmark.Click += new EventHandler(miShareBookmark_Click);

                ApplicationBar.Buttons.Add(abbPrevious);
                ApplicationBar.Buttons.Add(abbOpenLink);
                ApplicationBar.Buttons.Add(abbPlayMedia);
                ApplicationBar.Buttons.Add(abbNext);

                miMarkUnread.Text = (fiItem != null && fiItem.IsRead == true) ? Resource.MarkUnread : Resource.MarkReadButton;
                miStar.Text = (fiItem != null && fiItem.IsStarred == true) ? Resource.UnpinItem : Resource.PinItem;

                ApplicationBar.MenuItems.Add(miMarkUnread);
                ApplicationBar.MenuItems.Add(miStar);
                ApplicationBar.MenuItems.Add(miOpenBrowser);
                // Whether the mobilizer item is present is decided once, when the bar is built; a
                // later change of the setting does not add or remove it on this page.
                if (App.MainView.WebPageMobilizer != Mobilizer.None)
                {
                    ApplicationBar.MenuItems.Add(miOpenMobilizer);
                }
                ApplicationBar.MenuItems.Add(miShareBookmark);
                ApplicationBar.MenuItems.Add(miRelatedContent);
            }
            else
            {
                miMarkUnread.Text = (fiItem != null && fiItem.IsRead == true) ? Resource.MarkUnread : Resource.MarkReadButton;
                miStar.Text = (fiItem != null && fiItem.IsStarred == true) ? Resource.UnpinItem : Resource.PinItem;
            }

            // IndexOf gives -1 when fiItem is not in fiocCollection, for example after a database
            // fallback, which disables both previous and next. With 5 items and index 4, previous
            // is enabled and next disabled.
            iIndex = fiocCollection.IndexOf(fiItem);

            // Update states of app bar items  
            abbPrevious.IsEnabled = (fiItem != null && iIndex > 0);
            abbOpenLink.IsEnabled = (fiItem != null && !string.IsNullOrEmpty(fiItem.Link) && Uri.IsWellFormedUriString(fiItem.Link, UriKind.Absolute));

            // While a sound plays the button keeps its stop look; otherwise UpdatePlayButton
            // derives label and icon from MediaLinks.
            if (App.MainView.PlayingSound())
            {
                abbPlayMedia.Text = Resource.StopMedia;
                abbPlayMedia.IconUri = new Uri("/Images/appbar.pause.png", UriKind.Relative);
            }
            else
            {
                UpdatePlayButton();
            }
            abbPlayMedia.IsEnabled = (MediaLinks.Count > 0);

            abbNext.IsEnabled = (fiItem != null && iIndex >= 0 && iIndex < (fiocCollection.Count - 1));

            miStar.IsEnabled = (fiItem != null && fiItem.IsContinuation == false);
            miOpenBrowser.IsEnabled = abbOpenLink.IsEnabled;
            // The mobilizer is offered only for valid links that Parsing.IsMediaLink does not
            // classify as media.
            miOpenMobilizer.IsEnabled = (abbOpenLink.IsEnabled == true && Parsing.IsMediaLink(fiItem.Link) == false);
            miShareBookmark.IsEnabled = abbOpenLink.IsEnabled;
            miRelatedContent.IsEnabled = true;

        }

        void ApplicationBar_StateChanged(object sender, ApplicationBarStateChangedEventArgs e)
        {
        }

        /// <summary>
        /// The ad control becomes visible only once an ad arrives and is collapsed again on an
        /// error; both changes run through the deployment dispatcher.
        /// </summary>
        void acAdControl_AdRefreshed(object sender, EventArgs e)
        {
            RdsDebug.Log("Microsoft Ad Received");

            Deployment.Current.Dispatcher.BeginInvoke(delegate()
            {
                acAdControl.Visibility = System.Windows.Visibility.Visible;
            });
        }

        void acAdControl_ErrorOccurred(object sender, Microsoft.Advertising.AdErrorEventArgs e)
        {
            RdsDebug.Log("Microsoft Ad Control Error - " + e.Error.ToString());
            Deployment.Current.Dispatcher.BeginInvoke(delegate()
            {
                acAdControl.Visibility = System.Windows.Visibility.Collapsed;
            });
        }

        /// <summary>
        /// Only with StyleFeedItems on: covers the browser with bBlankPage and arms the timer for
        /// two seconds as a fallback in case LoadCompleted does not uncover it first. With styling
        /// off nothing is hidden and the timer stays idle.
        /// </summary>
        void HideWebBrowser()
        {
            if (App.MainView.StyleFeedItems == true)
            {
                RdsDebug.Log("HideBrowser: Hiding browser...");
                bBlankPage.Visibility = System.Windows.Visibility.Visible;
                tTimer.Change(2000, Timeout.Infinite);
            }
        }

        void ShowWebBrowser()
        {
            RdsDebug.Log("ShowWebBrowser: Showing browser...");
            bBlankPage.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Runs on a timer thread with the page as its state; it disarms the timer and shows the
        /// browser on the UI thread.
        /// </summary>
        static void tTimer_Tick(object sender)
        {
            FeedItemPage fipPage;

            fipPage = sender as FeedItemPage;

            RdsDebug.Log("tTimer_Tick: Running...");
            Deployment.Current.Dispatcher.BeginInvoke(delegate()
            {
                RdsDebug.Log("tTimer_Tick: Invoke Running...");

                fipPage.tTimer.Change(Timeout.Infinite, Timeout.Infinite);
                fipPage.ShowWebBrowser();
            });
        }

        /// <summary>
        /// Opens the system media player for any link Parsing.IsMediaLink accepts, or for any link
        /// when bForceLaunch is true. The return value tells callers such as wbItemText_Navigating
        /// whether to cancel their own navigation.
        /// </summary>
        private bool LaunchMedia(Uri uriLink, bool bForceLaunch = false)
        {
            MediaPlayerLauncher mplMediaPlayer = null;

            if (bForceLaunch || Parsing.IsMediaLink(uriLink.AbsoluteUri))
            {
                mplMediaPlayer = new MediaPlayerLauncher();

                mplMediaPlayer.Controls = MediaPlaybackControls.All;
                mplMediaPlayer.Media = uriLink;
                mplMediaPlayer.Show();

                return true;
            }

            return false;
        }

        /// <summary>
        /// Parsing.GetYoutubeLink maps the link; a non-empty result opens in the external browser
        /// task and returns true, otherwise false and nothing happens.
        /// </summary>
        private bool LaunchYoutubeVideo(Uri uriLink)
        {
            WebBrowserTask wbtBrowser = null;
            String sYoutubeLink = null;

            sYoutubeLink = Parsing.GetYoutubeLink(uriLink.AbsoluteUri);

            if (!String.IsNullOrEmpty(sYoutubeLink))
            {
                wbtBrowser = new WebBrowserTask();

                wbtBrowser.URL = sYoutubeLink;
                wbtBrowser.Show();

                return true;
            }

            return false;
        }


        /// <summary>
        /// A user step ends continuous reading. At index 0, or when the item is not in the list,
        /// nothing else happens; otherwise history is cleared so the previous item opens as its
        /// summary, and the fallback timer is disarmed before the redraw.
        /// </summary>
        void abbPrevious_Click(object sender, EventArgs e)
        {
            RdsDebug.Log("abbPrevious_Click: Running...");
            int iIndex = fiocCollection.IndexOf(fiItem);
            App.MainView.ContinuousRead = false;
            if (iIndex > 0)
            {
                iIndex--;
                CloseLists();
                tTimer.Change(Timeout.Infinite, Timeout.Infinite);
                iFeedItemId = fiocCollection[iIndex].Id;
                slWebHistory.Clear();
                UpdateUI(-1, iIndex);
            }
        }


        /// <summary>
        /// A user tap ends continuous reading before moving on, whereas the speech handlers call
        /// LoadNext directly so the chain keeps going.
        /// </summary>
        void abbNext_Click(object sender, EventArgs e)
        {
            RdsDebug.Log("abbNext_Click: Running...");

            App.MainView.ContinuousRead = false;

            LoadNext();
        }

        /// <summary>
        /// Advances one position and redraws with cleared history and a disarmed timer. An item
        /// missing from the list counts as position 0, so with 3 items it opens the second one; on
        /// the last item nothing happens.
        /// </summary>
        private void LoadNext()
        {
            RdsDebug.Log("LoadNext: Running...");

            int index = fiocCollection.IndexOf(fiItem);
            if (index < 0)
            {
                index = 0;
            }
            if (index < fiocCollection.Count - 1)
            {
                index++;
                tTimer.Change(Timeout.Infinite, Timeout.Infinite);
                CloseLists();
                iFeedItemId = fiocCollection[index].Id;
                slWebHistory.Clear();
                UpdateUI(-1, index);
            }
        }

        /// <summary>
        /// Same test as abbNext.IsEnabled; unlike LoadNext, an item missing from the list gives
        /// false, so continuous reading stops there.
        /// </summary>
        private bool IsNextFeedItem()
        {
            int index = fiocCollection.IndexOf(fiItem);

            return (fiItem != null && index >= 0 && index < (fiocCollection.Count - 1));
        }

        /// <summary>
        /// Every navigation stops speech. When history is empty, a URI beginning with "about:"
        /// comes from the summary view and is treated as a relative link: a leading slash keeps
        /// only the scheme and host of the feed's parent Url and appends the path, while anything
        /// else is resolved against the full parent Url, so "post/2" replaces its last path
        /// segment. YouTube and media links go to external apps; other pages open inside the
        /// browser with scripts on.
        /// </summary>
        void wbItemText_Navigating(object sender, NavigatingEventArgs e)
        {
            bool bChangeUri = false;
            bool bUriSkip = false;
            String sNewUri = null;
            Uri uriUri = null;

            StopReading(true);

            if (slWebHistory.Count == 0) //Clear previous selection as it no longer is valid after navigating to new webpage. 
            {
                abbPlayMedia.IsEnabled = false;
            }

            if (slWebHistory.Count == 0 && e.Uri.OriginalString.StartsWith("about:"))
            {
                try
                {
                    sNewUri = e.Uri.OriginalString.Replace("about:", "");
                }
                catch
                {
                    uriUri = e.Uri;
                    bUriSkip = true;
                }
                if (bUriSkip == false)
                {
                    if (sNewUri.StartsWith("/"))
                    {
                        uriUri = new Uri(fiItem.Parent.Url);

                        sNewUri = string.Format("{0}://{1}{2}", uriUri.Scheme, uriUri.Authority, sNewUri);
                    }
                    else
                    {
                        uriUri = new Uri(fiItem.Parent.Url);

                        sNewUri = new Uri(uriUri, sNewUri).AbsoluteUri;
                    }

                    // A link that still does not form an absolute URL is dropped by cancelling the
                    // navigation.
                    if (Uri.IsWellFormedUriString(sNewUri, UriKind.Absolute))
                    {
                        uriUri = new Uri(sNewUri);
                    }
                    else
                    {
                        e.Cancel = true;
                        return;
                    }

                    bChangeUri = true;
                }
            }
            else
            {
                uriUri = e.Uri;
            }

            // Links handed to an external app cancel the in-page navigation so the page stays as
            // it was.
            if (LaunchYoutubeVideo(uriUri) == true || LaunchMedia(uriUri) == true)
            {
                e.Cancel = true;
                return;
            }

            // The original relative navigation is cancelled and replaced by the absolute one; this
            // handler runs again for it, and since the new URI no longer starts with "about:" it
            // takes the plain path.
            if (bChangeUri == true)
            {
                e.Cancel = true;
                wbItemText.Navigate(uriUri);
            }

            // Leaving the summary hides the title panel, enables scripts for the real page and
            // shows progress until LoadCompleted clears it.
            TitlePanel.Visibility = System.Windows.Visibility.Collapsed;
            wbItemText.IsScriptEnabled = true;

            App.MainView.Loading = true;
        }

        /// <summary>
        /// Appends each new URL unless it equals the last entry ignoring case, so a reload or the
        /// page the back key returns to is not recorded twice. A navigation without a URI string,
        /// such as the summary view, adds nothing and leaves history empty.
        /// </summary>
        void wbItemText_Navigated(object sender, NavigationEventArgs e)
        {
            if (e.Uri != null && !String.IsNullOrEmpty(e.Uri.OriginalString))
            {
                if (slWebHistory.Count == 0 || slWebHistory[slWebHistory.Count - 1].Equals(e.Uri.OriginalString, StringComparison.InvariantCultureIgnoreCase) == false)
                {
                    slWebHistory.Add(e.Uri.OriginalString);
                }
            }

            if (slWebHistory.Count > 0)
            {
                // Once a web page is on screen its saved HTML is rescanned for media links.
                ProcessMediaLinks(wbItemText.SaveToString());
            }
        }

        /// <summary>
        /// Rebuilds MediaLinks from scratch. In a web page the base for relative links is the last
        /// history URL cut after its final slash, so a page at ".../news/story.html" gives
        /// ".../news/". In the summary view the ReadArticle entry is added first when
        /// ShowReadArticle is on, its Url being the resource text used as a marker. Then come the
        /// item's Media enclosure and every link LinkFinder finds, and the play button is
        /// refreshed.
        /// </summary>
        private void ProcessMediaLinks(String sHtml)
        {
            String htmlPageUrl = String.Empty;
            MediaLinks.Clear();

            if (slWebHistory.Count > 0)
            {
                htmlPageUrl = slWebHistory[slWebHistory.Count - 1];
                int lastSlashIndex = htmlPageUrl.LastIndexOf('/');
                if (lastSlashIndex != -1)
                {
                    htmlPageUrl = htmlPageUrl.Substring(0, lastSlashIndex + 1);
                }
            }
            else if (App.MainView.ShowReadArticle == true && slWebHistory.Count == 0)
            {
                MediaLinks.Add(new MediaLink() { Url = Resource.ReadArticle });
            }

            if (String.IsNullOrEmpty(fiItem.Media) == false)
            {
                this.MediaLinks.Add(new MediaLink() { Url = fiItem.Media });
            }

            List<MediaLink> mlLinks = LinkFinder.FindMediaLinks(sHtml, htmlPageUrl);
            foreach (MediaLink ml in mlLinks)
            {
                MediaLinks.Add(ml);
            }

            UpdatePlayButton();
        }

        /// <summary>
        /// A finished load disarms the fallback timer, uncovers the browser, rescans media links
        /// when a web page is shown and clears the progress indicator.
        /// </summary>
        void wbItemText_LoadCompleted(object sender, NavigationEventArgs e)
        {
            tTimer.Change(Timeout.Infinite, Timeout.Infinite);

            ShowWebBrowser();

            if (slWebHistory.Count > 0)
            {
                ProcessMediaLinks(wbItemText.SaveToString());
            }

            App.MainView.Loading = false;
        }

        /// <summary>
        /// Requests the next batch for the current source using the item's Continuation value. The
        /// button stays disabled and bContinuationLoading set until
        /// MainView_OnFeedCollectionUpdated sees the matching update; a null sFeedCollection means
        /// the item's own feed.
        /// </summary>
        void btLoadMore_Click(object sender, RoutedEventArgs e)
        {
            CloseLists();
            if (sFeedCollection == null)
            {
                App.MainView.UpdateFeedItems(fiItem.Parent.Id, fiItem.Continuation);
            }
            else if (sFeedCollection.Equals("all") ||
                     sFeedCollection.Equals("reading-list"))
            {
                App.MainView.UpdateAllItems(fiItem.Continuation, -1, -1);
            }
            else if (sFeedCollection.Equals("starred"))
            {
                App.MainView.UpdateStarredItems(fiItem.Continuation, -1, -1);
            }
            else if (sFeedCollection.Equals("unread") ||
                     sFeedCollection.Equals("reading-list,read"))
            {
                App.MainView.UpdateUnreadItems(fiItem.Continuation, -1, -1);
            }

            btLoadMore.Content = Resource.Loading;
            btLoadMore.IsEnabled = false;
            bContinuationLoading = true;

            App.MainView.Loading = true;
        }

        /// <summary>
        /// An update applies when it names this page's feed id or carries the very list this page
        /// reads. After a continuation load the page moves to the first new item, otherwise it
        /// redraws the current one, and in both cases the load-more button is reset.
        /// </summary>
        void MainView_OnFeedCollectionUpdated(object sender, FeedItemListUpdated e)
        {
            if (iFeedId == e.FeedId || fiocCollection == e.Collection)
            {
                // The value passed is an item id, not an index, so UpdateUI finds it by searching
                // the list.
                UpdateUI((bContinuationLoading == true) ? e.FirstNewItem : -1);
                App.MainView.Loading = false;

                btLoadMore.IsEnabled = true;
                btLoadMore.Content = Resource.MoreItems;

                bContinuationLoading = false;
            }
        }


        /// <summary>
        /// Clears history so the opened page becomes the first entry. A link Parsing.IsMediaLink
        /// accepts goes to the system media player; any other absolute link opens inside the page
        /// browser with scripts on, and an unparsable one shows InvalidLink.
        /// </summary>
        void abbOpenLink_Click(object sender, EventArgs e)
        {
            MediaPlayerLauncher mplMediaPlayer = null;

            Uri uriUri = null;

            fiItem.Link.ToLower();

            CloseLists();
            slWebHistory.Clear();
            if (Uri.TryCreate(fiItem.Link, UriKind.Absolute, out uriUri) == true)
            {
                if (Parsing.IsMediaLink(fiItem.Link) == true)
                {
                    mplMediaPlayer = new MediaPlayerLauncher();

                    mplMediaPlayer.Controls = MediaPlaybackControls.All;
                    mplMediaPlayer.Media = uriUri;
                    mplMediaPlayer.Show();
                }
                else
                {
                    wbItemText.IsScriptEnabled = true;
                    wbItemText.Navigate(uriUri);
                }
            }
            else
            {
                MessageBox.Show(Resource.InvalidLink);
            }
        }

        /// <summary>
        /// Builds the mobilizer service URL chosen by WebPageMobilizer and appends the item link
        /// escaped with Uri.EscapeDataString, so characters such as '&amp;' become "%26" and stay
        /// inside the single parameter. The result opens in the page browser with cleared history.
        /// </summary>
        void miOpenMobilizer_Click(object sender, EventArgs e)
        {
            String sNewUrl = null;

            Uri uriUri = null;

            fiItem.Link.ToLower();

            sNewUrl = "http://www.google.com/gwt/x?u=";
            if (App.MainView.WebPageMobilizer == Mobilizer.GoogleNoImage)
            {
                sNewUrl = "http://www.google.com/gwt/x?noimg=1&u=";
            }
            else if (App.MainView.WebPageMobilizer == Mobilizer.Instapaper)
            {
                sNewUrl = "http://www.instapaper.com/m?u=";
            }

            CloseLists();
            slWebHistory.Clear();

            sNewUrl += Uri.EscapeDataString(fiItem.Link);

            if (Uri.TryCreate(sNewUrl, UriKind.Absolute, out uriUri) == true)
            {
                wbItemText.IsScriptEnabled = true;
                wbItemText.Navigate(uriUri);
            }
            else
            {
                MessageBox.Show(Resource.InvalidLink);
            }
        }

        /// <summary>
        /// While a sound plays, the button stops it. Otherwise more than one link toggles the list,
        /// and exactly one link acts at once: the ReadArticle marker starts continuous reading or
        /// stops it if the button already shows StopMedia, a YouTube link goes to the external
        /// browser, and any other link goes to LaunchMedia, which opens the player only for links
        /// Parsing.IsMediaLink accepts. With no links nothing happens.
        /// </summary>
        void abbPlayMedia_Click(object sender, EventArgs e)
        {
            WebBrowserTask wbtBrowser = null;

            Uri uriUri = null;

            if (App.MainView.PlayingSound())
            {
                StopReading();
            }
            else
            {
                if (MediaLinks.Count > 1)
                {
                    CloseLists(lbMediaLinks);
                    lbMediaLinks.Visibility = lbMediaLinks.Visibility == System.Windows.Visibility.Visible ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
                }
                else if (MediaLinks.Count == 1)
                {
                    CloseLists();
                    // The ReadArticle entry is recognised by comparing its Url with the resource
                    // text.
                    if (MediaLinks[0].Url == Resource.ReadArticle)
                    {
                        // The button text doubles as state: StopMedia means reading is in
                        // progress.
                        if (abbPlayMedia.Text != Resource.StopMedia)
                        {
                            App.MainView.Loading = true;
                            App.MainView.ContinuousRead = true;
                            App.MainView.Speak(Parsing.StripMarkup(fiItem.Summary, true), fFeed.Language);

                            abbPlayMedia.Text = Resource.StopMedia;

                            abbPlayMedia.IconUri = new Uri("/Images/appbar.pause.png", UriKind.Relative);
                        }
                        else
                        {
                            StopReading();
                        }
                    }
                    else if (Uri.TryCreate(MediaLinks[0].Url, UriKind.Absolute, out uriUri) == true)
                    {
                        if (Parsing.IsYoutubeLink(MediaLinks[0].Url) == true)
                        {
                            if (LaunchYoutubeVideo(uriUri) == false)
                            {
                                wbtBrowser = new WebBrowserTask();

                                wbtBrowser.Uri = uriUri;
                                wbtBrowser.Show();
                            }
                        }
                        else
                        {
                            LaunchMedia(uriUri);
                        }
                    }
                    else
                    {
                        MessageBox.Show(Resource.InvalidLink);
                    }
                }
            }
        }


        /// <summary>
        /// Stops speech and opens the item's link in the external browser; an unparsable link shows
        /// InvalidLink.
        /// </summary>
        void miOpenBrowser_Click(object sender, EventArgs e)
        {
            WebBrowserTask wbtBrowser = null;

            Uri uriUri = null;

            StopReading();
            CloseLists();

            if (Uri.TryCreate(fiItem.Link, UriKind.Absolute, out uriUri) == true)
            {
                wbtBrowser = new WebBrowserTask();

                wbtBrowser.Uri = uriUri;
                wbtBrowser.Show();
            }
            else
            {
                MessageBox.Show(Resource.InvalidLink);
            }
        }

        /// <summary>
        /// Flips the read flag, asks for an unread recount, sends the matching "read" tag in
        /// GoogleReaderMode and swaps the menu text to offer the opposite action.
        /// </summary>
        void miMarkUnread_Click(object sender, EventArgs e)
        {
            CloseLists();

            fiItem.IsRead = !fiItem.IsRead;
            App.MainView.UpdateUnreadCountNeeded = true;
            if (fiItem.IsRead)
            {
                if (App.MainView.GoogleReaderMode)
                {
                    App.MainView.GoogleReader.TagItem(fiItem, "read", true);
                }
                miMarkUnread.Text = Resource.MarkUnread;
            }
            else
            {
                if (App.MainView.GoogleReaderMode)
                {
                    App.MainView.GoogleReader.TagItem(fiItem, "read", false);
                }
                miMarkUnread.Text = Resource.MarkReadButton;
            }
        }

        /// <summary>
        /// Flips the starred flag, sends the matching "starred" tag in GoogleReaderMode and swaps
        /// the menu text.
        /// </summary>
        void miStar_Click(object sender, EventArgs e)
        {
            CloseLists();

            fiItem.IsStarred = !fiItem.IsStarred;
            if (fiItem.IsStarred)
            {
                if (App.MainView.GoogleReaderMode)
                {
                    App.MainView.GoogleReader.TagItem(fiItem, "starred", true);
                }
                miStar.Text = Resource.UnpinItem;
            }
            else
            {
                if (App.MainView.GoogleReaderMode)
                {
                    App.MainView.GoogleReader.TagItem(fiItem, "starred", false);
                }
                miStar.Text = Resource.PinItem;
            }
        }

        /// <summary>
        /// Flips IsLiked, sends the "like" tag in GoogleReaderMode and sets miLike's text to the
        /// opposite action.
        /// </summary>
        void miLike_Click(object sender, EventArgs e)
        {
            CloseLists();
            fiItem.IsLiked = !fiItem.IsLiked;
            if (fiItem.IsLiked)
            {
                if (App.MainView.GoogleReaderMode)
                {
                    App.MainView.GoogleReader.TagItem(fiItem, "like", true);
                }
                miLike.Text = Resource.UnlikeItem;
            }
            else
            {
                if (App.MainView.GoogleReaderMode)
                {
                    App.MainView.GoogleReader.TagItem(fiItem, "like", false);
                }
                miLike.Text = Resource.LikeItem;
            }
        }

        /// <summary>
        /// Flips IsShared, sends the "broadcast" tag in GoogleReaderMode and sets miShare's text to
        /// the opposite action.
        /// </summary>
        void miShare_Click(object sender, EventArgs e)
        {
            CloseLists();
            fiItem.IsShared = !fiItem.IsShared;
            if (fiItem.IsShared)
            {
                if (App.MainView.GoogleReaderMode)
                {
                    App.MainView.GoogleReader.TagItem(fiItem, "broadcast", true);
                }
                miShare.Text = Resource.UnshareItem;
            }
            else
            {
                if (App.MainView.GoogleReaderMode)
                {
                    App.MainView.GoogleReader.TagItem(fiItem, "broadcast", false);
                }
                miShare.Text = Resource.ShareItem;
            }
        }

        /// <summary>
        /// The subject is the title; the body is the link when present, then the summary without
        /// markup and a SentUsing line with the app name, each part separated by a blank line.
        /// </summary>
        void miEmail_Click(object sender, EventArgs e)
        {
            EmailComposeTask ectEmail = new EmailComposeTask();

            ectEmail.Subject = fiItem.Title;
            ectEmail.Body = string.Empty;
            if (!string.IsNullOrEmpty(fiItem.Link))
            {
                ectEmail.Body = fiItem.Link;
            }
            ectEmail.Body = ectEmail.Body + "\r\n\r\n" + Parsing.StripMarkup(fiItem.Summary, true) + "\r\n\r\n" + string.Format(Resource.SentUsing, App.AppName) + "\r\n\r\n";
            ectEmail.Show();
        }

        /// <summary>
        /// The text message body is just the item's link.
        /// </summary>
        void miText_Click(object sender, EventArgs e)
        {
            SmsComposeTask sctTemp = new SmsComposeTask();

            sctTemp.Body = fiItem.Link;
            sctTemp.Show();
        }

        /// <summary>
        /// The back key first closes whichever overlay list is open, then steps back through web
        /// history, then returns from the last page to the summary, and only then leaves the page.
        /// For example, history [A, B, C] goes to B and becomes [A, B]; the next press gives [A];
        /// the next shows the summary with [] and the one after that navigates away.
        /// </summary>
        void PhoneApplicationPage_BackKeyPress(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (lbShare.Visibility == System.Windows.Visibility.Visible)
            {
                lbShare.Visibility = System.Windows.Visibility.Collapsed;
                e.Cancel = true;
            }
            else if (lbRelatedContent.Visibility == System.Windows.Visibility.Visible)
            {
                lbRelatedContent.Visibility = System.Windows.Visibility.Collapsed;
                e.Cancel = true;
            }
            else if (lbMediaLinks.Visibility == System.Windows.Visibility.Visible)
            {
                lbMediaLinks.Visibility = System.Windows.Visibility.Collapsed;
                e.Cancel = true;
            }
            else if (slWebHistory.Count > 1)
            {
                // If the previous entry is not a well-formed URL the last entry is still removed,
                // without navigating.
                if (Uri.IsWellFormedUriString(slWebHistory[slWebHistory.Count - 2], UriKind.Absolute) == true)
                {
                    wbItemText.Navigate(new Uri(slWebHistory[slWebHistory.Count - 2]));
                }

                slWebHistory.RemoveAt(slWebHistory.Count - 1);
                e.Cancel = true;
            }
            else if (slWebHistory.Count == 1 && fiItem != null)
            {
                // Rebuilds the summary exactly as UpdateUI does, without resolving the item again.
                wbItemText.IsScriptEnabled = false;

                slWebHistory.RemoveAt(slWebHistory.Count - 1);

                TitlePanel.Visibility = System.Windows.Visibility.Visible;

                String sNiceHtml = WebBrowserStyler.WrapHtml(fiItem.Title, fiItem.Summary, wbItemText.ActualWidth, App.MainView.StyleFeedItems, App.MainView.FontSize);

                ProcessMediaLinks(sNiceHtml);

                sNiceHtml = LinkFinder.ReplaceYoutubeObjects(sNiceHtml);

                wbItemText.NavigateToString(sNiceHtml);

                App.MainView.Loading = false;

                e.Cancel = true;
            }
        }

        /// <summary>
        /// CloseLists(lbShare) closes the other overlays, so only the share list toggles.
        /// </summary>
        void miShareBookmark_Click(object sender, EventArgs e)
        {
            CloseLists(lbShare);
            lbShare.Visibility = lbShare.Visibility == System.Windows.Visibility.Visible ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        }

        void miRelatedContent_Click(object sender, EventArgs e)
        {
            CloseLists(lbRelatedContent);
            lbRelatedContent.Visibility = lbRelatedContent.Visibility == System.Windows.Visibility.Visible ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// A share entry's Url is either one of the keywords "Email", "Text" or "BuiltIn", or a
        /// format string where {0} becomes the escaped link and {1} the escaped title, for example
        /// a link "a b" gives "a%20b". The result opens inside the page browser. Resetting
        /// SelectedIndex to -1 raises this handler again with no selection, which only collapses
        /// the list.
        /// </summary>
        void lbShare_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            String sShareUri = null;
            String sShareCompleteUri = null;

            Uri uriUri = null;
            ShareLink slTemp = null;
            ShareLinkTask sltTask = null;

            if (lbShare.SelectedItem == null)
            {
                lbShare.Visibility = System.Windows.Visibility.Collapsed;
                lbShare.SelectedIndex = -1;
                return;
            }

            slTemp = lbShare.SelectedItem as ShareLink;
            if (slTemp != null)
            {
                sShareUri = slTemp.Url;
            }

            if (sShareUri == null)
            {
                lbShare.Visibility = System.Windows.Visibility.Collapsed;
                lbShare.SelectedIndex = -1;
                return;
            }

            if (sShareUri == "Email")
            {
                miEmail_Click(sender, e);
            }
            else if (sShareUri == "Text")
            {
                miText_Click(sender, e);
            }
            else if (sShareUri == "BuiltIn")
            {
                // The system share task gets a title and link only when the item link parses;
                // otherwise it is shown without them.
                sltTask = new ShareLinkTask();
                if (Uri.TryCreate(fiItem.Link, UriKind.Absolute, out uriUri) == true)
                {
                    sltTask.Title = fiItem.Title;
                    sltTask.LinkUri = uriUri;
                }
                sltTask.Show();
            }
            else
            {
                sShareCompleteUri = string.Format(sShareUri, Uri.EscapeDataString(fiItem.Link), Uri.EscapeDataString(fiItem.Title));

                if (Uri.TryCreate(sShareCompleteUri, UriKind.Absolute, out uriUri) == true)
                {
                    wbItemText.IsScriptEnabled = true;

                    slWebHistory.Clear();
                    wbItemText.Navigate(uriUri);
                }
                else
                {
                    MessageBox.Show(Resource.InvalidLink);
                }
            }

            lbShare.SelectedIndex = -1;
            CloseLists();
        }

        /// <summary>
        /// Same flow as the share list for related-content entries; a reset of SelectedIndex
        /// re-enters here and only collapses the list.
        /// </summary>
        void lbRelatedContent_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            String sShareUri = null;
            String sShareCompleteUri = null;

            Uri uriUri = null;
            HtmlLink hlTemp = null;

            if (lbRelatedContent.SelectedItem == null)
            {
                lbRelatedContent.Visibility = System.Windows.Visibility.Collapsed;
                lbRelatedContent.SelectedIndex = -1;
                return;
            }

            hlTemp = lbRelatedContent.SelectedItem as HtmlLink;
            if (hlTemp != null)
            {
                sShareUri = hlTemp.Url;
            }

            if (sShareUri == null)
            {
                lbRelatedContent.Visibility = System.Windows.Visibility.Collapsed;
                lbRelatedContent.SelectedIndex = -1;
                return;
            }

            // Related-content URLs use the same {0} link and {1} title format as share links. An
            // item without a link still searches its title.
            sShareCompleteUri = string.Format(sShareUri, Uri.EscapeDataString(fiItem.Link ?? string.Empty), Uri.EscapeDataString(fiItem.Title));

            if (Uri.TryCreate(sShareCompleteUri, UriKind.Absolute, out uriUri) == true)
            {
                wbItemText.IsScriptEnabled = true;

                slWebHistory.Clear();
                wbItemText.Navigate(uriUri);
            }
            else
            {
                MessageBox.Show(Resource.InvalidLink);
            }

            lbRelatedContent.SelectedIndex = -1;
            CloseLists();
        }

        /// <summary>
        /// Collapses the share, related-content and media lists except the one passed in; with no
        /// argument all three close. Toggling callers pass their own list and flip its visibility
        /// themselves afterwards.
        /// </summary>
        void CloseLists(ListBox lbSelectedList = null)
        {
            if (lbSelectedList != lbShare)
            {
                lbShare.Visibility = System.Windows.Visibility.Collapsed;
            }
            if (lbSelectedList != lbRelatedContent)
            {
                lbRelatedContent.Visibility = System.Windows.Visibility.Collapsed;
            }
            if (lbSelectedList != lbMediaLinks)
            {
                lbMediaLinks.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Resetting SelectedIndex re-enters this handler with no selected item, which the null
        /// check ends. The chosen entry is handled exactly as the single-link case in
        /// abbPlayMedia_Click.
        /// </summary>
        void lbMediaLinks_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            MediaLink mlLink = lbMediaLinks.SelectedItem as MediaLink;

            if (mlLink == null)
            {
                return;
            }

            CloseLists();
            lbMediaLinks.SelectedIndex = -1;
            if (mlLink.Url == Resource.ReadArticle)
            {
                if (abbPlayMedia.Text != Resource.StopMedia)
                {
                    App.MainView.Loading = true;

                    App.MainView.ContinuousRead = true;
                    App.MainView.Speak(Parsing.StripMarkup(fiItem.Summary, true), fFeed.Language);

                    abbPlayMedia.Text = Resource.StopMedia;

                    abbPlayMedia.IconUri = new Uri("/Images/appbar.pause.png", UriKind.Relative);
                }
                else
                {
                    StopReading();
                }
            }
            else
            {
                Uri uriUri = null;

                if (Uri.TryCreate(mlLink.Url, UriKind.Absolute, out uriUri) == true)
                {
                    if (Parsing.IsYoutubeLink(mlLink.Url) == true)
                    {
                        if (LaunchYoutubeVideo(uriUri) == false)
                        {
                            var wbtBrowser = new WebBrowserTask();

                            wbtBrowser.Uri = uriUri;
                            wbtBrowser.Show();
                        }
                    }
                    else
                    {
                        LaunchMedia(uriUri);
                    }
                }
                else
                {
                    MessageBox.Show(Resource.InvalidLink);
                }
            }
        }

        /// <summary>
        /// With true it ends continuous reading and restores the play button; in every case speech
        /// is cancelled and any sound stopped. UpdateUI passes false so moving to another item
        /// keeps continuous reading alive, while the default true serves user actions.
        /// </summary>
        void StopReading(bool bStopContinuousRead = true)
        {
            if (bStopContinuousRead == true)
            {
                App.MainView.ContinuousRead = false;
                UpdatePlayButton();
                if (abbPlayMedia != null)
                {
                    abbPlayMedia.IconUri = new Uri("/Images/appbar.play.png", UriKind.Relative);
                }
            }

            App.MainView.CancelSpeak();
            App.MainView.StopSound();
        }

        /// <summary>
        /// Does nothing before the application bar exists. Otherwise it restores the play icon,
        /// enables the button only when MediaLinks has entries, and labels it ReadArticle when the
        /// ReadArticle marker is the only entry, PlayMedia otherwise.
        /// </summary>
        void UpdatePlayButton()
        {
            if (abbPlayMedia != null)
            {
                abbPlayMedia.IconUri = new Uri("/Images/appbar.play.png", UriKind.Relative);
                if (MediaLinks.Count > 0)
                {
                    abbPlayMedia.IsEnabled = true;
                    if (MediaLinks.Count == 1 && MediaLinks[0].Url == Resource.ReadArticle)
                    {
                        abbPlayMedia.Text = Resource.ReadArticle;
                    }
                    else
                    {
                        abbPlayMedia.Text = Resource.PlayMedia;
                    }
                }
                else
                {
                    abbPlayMedia.IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// Releases the timer; tTimer is set to null, so a second Dispose does nothing.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool bManaged)
        {
            if (bManaged == true && tTimer != null)
            {
                tTimer.Dispose();
                tTimer = null;
            }
        }
    }
}
