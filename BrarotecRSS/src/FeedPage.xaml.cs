/*
 * Shows one feed's items in a list and lets the user step between feeds, refresh, mark items read,
 * star them and pin the feed. OnNavigatedTo works out iFeedId and hooks the worker and MainView
 * events. Loaded then calls UpdateUI, which loads the Feed, builds the application bar and runs
 * the BackgroundWorker. The worker's completed handler merges fFeed.Items into FeedListBox in
 * sorted order and requests a feed update, whose results come back through
 * MainView_OnFeedCollectionUpdated and are merged the same way. OnNavigatedFrom cancels the
 * worker, unhooks every handler and saves the feed id and scroll position in page State.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Evvevik.Diagnostics;
using Evvevik.Utilities.Controls;
using BrarotecRSS.Syndication;

namespace BrarotecRSS
{
    public partial class FeedPage : PhoneApplicationPage
    {
        /// <summary>
        /// Id of the shown feed: -1 until OnNavigatedTo restores it from State or reads the FeedId
        /// query value, and replaced by the previous and next handlers.
        /// </summary>
        private int iFeedId = -1;
        private string sStatus = String.Empty;
        /// <summary>
        /// DoWork and RunWorkerCompleted are attached in OnNavigatedTo and detached in
        /// OnNavigatedFrom, so the worker only reports back while the page is shown.
        /// </summary>
        private BackgroundWorker bwWorker = new BackgroundWorker();

        #region PRIVATE VARIABLE DECLARATIONS
        /// <summary>
        /// Reloaded from MainView by every UpdateUI call; null before the first call or when
        /// GetFeed finds no feed for iFeedId.
        /// </summary>
        private Feed fFeed = null;

        private ApplicationBarIconButton abbPrevious;
        private ApplicationBarIconButton abbAllReadFeed;
        private ApplicationBarIconButton abbNext;

        private ApplicationBarMenuItem miUpdateFeed;
        private ApplicationBarMenuItem miEditFeed;
        private ApplicationBarMenuItem miPinToStart;

        /// <summary>
        /// Set when the continuation entry is tapped, so that the next collection update for this
        /// feed scrolls to the first new item; that update clears it again.
        /// </summary>
        private bool bContinuationClicked = false;
        /// <summary>
        /// The ListBoxItem under the last touch, found by FeedListBoxItem_MouseLeftButtonDown; the
        /// context menu handlers act on the FeedItem it holds.
        /// </summary>
        private ListBoxItem lbiContextItem = null;
        /// <summary>
        /// Set by UpdateUI when it cancels a busy run; the completed handler clears it and starts
        /// the replacement run instead of merging items.
        /// </summary>
        private bool bRestartWorker = false;
        #endregion
		
		#region CONSTRUCTOR
        public FeedPage()
        {
            InitializeComponent();

            // The progress bar's bindings resolve against App.MainView, not against the page
            // DataContext, which UpdateUI sets to the feed.
            pbUpdate.DataContext = App.MainView;
            // Required by the CancelAsync calls in UpdateUI and OnNavigatedFrom; without it
            // CancelAsync throws InvalidOperationException.
            bwWorker.WorkerSupportsCancellation = true;

		}
		#endregion

        #region EVENT HANDLERS
        /// <summary>
        /// Runs on a background thread, so it touches no controls; item settings are loaded only
        /// when the feed has no items yet.
        /// </summary>
        private void bwWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // This is checked at the start; a cancel that arrives while item settings load is
            // passed on through the worker argument, and either one marks the run cancelled.
            if (bwWorker.CancellationPending)
            {
                e.Cancel = true;
                return;
            }

            if (fFeed.Items.Count == 0)
            {
                App.MainView.GetItemSettings(fFeed.Id, bwWorker);
            }
            e.Cancel = bwWorker.CancellationPending;
        }


        /// <summary>
        /// Runs on the UI thread after DoWork ends, whether cancelled or not. A pending restart
        /// takes priority over the result, and any exception is logged and swallowed.
        /// </summary>
        private void bwWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                // A run cancelled by UpdateUI is followed by the run UpdateUI asked for.
                if (bRestartWorker)
                {
                    bRestartWorker = false;
                    bwWorker.RunWorkerAsync(fFeed);
                    return;
                }

                // Only a run that ended normally merges items; a cancelled or failed run just
                // clears Loading.
                if (!e.Cancelled && e.Error == null)
                {
                    App.MainView.UpdateFeedItemStatuses(fFeed.Url);

                    // This is a little sneaky, but it makes the UI snappy even with a
                    // lot of items.
                    int iCount = FeedListBox.Items.Count;
                    // Removes rows that are no longer in fFeed.Items. Decrementing i keeps the
                    // index on the row that slid into the freed slot: for rows [A,B,C] with only A
                    // and C kept, i=1 removes B, iCount drops to 2, and i=1 then checks C.
                    for (int i = 0; i < iCount; ++i)
                    {
                        FeedItem fi = FeedListBox.Items[i] as FeedItem;
                        if (fi == null || !fFeed.Items.Contains(fi))
                        {
                            FeedListBox.Items.RemoveAt(i);
                            --iCount;
                            --i;
                        }
                    }

                    // Adds each missing item in front of the first row that CompareTo ranks after
                    // it, so the list stays in FeedItem's order without a full rebuild. For
                    // example, with rows ranked [1,3], an item ranked 2 is inserted at index 1,
                    // and an item ranked 4 falls through to the end.
                    foreach (FeedItem fi in fFeed.Items)
                    {
                        iCount = FeedListBox.Items.Count;
                        if (iCount == 0)
                        {
                            FeedListBox.Items.Add(fi);
                        }
                        else if (!FeedListBox.Items.Contains(fi))
                        {
                            for (int i = 0; i < iCount; ++i)
                            {
                                if (fi.CompareTo(FeedListBox.Items[i] as FeedItem) < 0)
                                {
                                    FeedListBox.Items.Insert(i, fi);
                                    break;
                                }

                                // This point is reached on the last index only when no row ranked
                                // after the item, so the item is appended.
                                if (i == iCount - 1)
                                {
                                    FeedListBox.Items.Add(fi);
                                }
                                
                            }
                        }
                    }

                    App.MainView.Loading = false;
                    EvvevikDebug.Log("bwWorker_RunWorkerCompleted: Updating "+fFeed.Url);
                    // Outside a total refresh, an update of this feed is requested. When
                    // UpdateFeed returns false the menu item is re-enabled here; otherwise
                    // MainView_OnFeedCollectionUpdated re-enables it.
                    if (!App.MainView.TotalRefresh && !App.MainView.UpdateFeed(fFeed, false))
                    {
                        App.MainView.Loading = false;
                        miUpdateFeed.IsEnabled = true;
                    }
                }
                else
                {
                    App.MainView.Loading = false;
                }
            }
            catch (Exception ex)
            {
                EvvevikDebug.Log("bwWorker_RunWorkerCompleted: Exception - " + ex.ToString());
            }
        }
        #endregion

        #region PAGE EVENTS
        private void PhoneApplicationPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Fires after OnNavigatedTo has set iFeedId, so UpdateUI can load the right feed.
            UpdateUI(false);
        }


        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // When the flag is set, the page steps back once more and returns before hooking any
            // handler. The flag is cleared first so this happens only once.
            if (App.MainView.DoubleGoBack)
            {
                App.MainView.DoubleGoBack = false;
                try
                {
                    if (NavigationService.CanGoBack)
                    {
                        NavigationService.GoBack();
                    }
                }
                catch (InvalidOperationException ex)
                {
                    EvvevikDebug.Log("Navigation Exception - " + ex.ToString());
                }
                
                return;
            }

            // These subscriptions are paired with the removals in OnNavigatedFrom, so repeated
            // visits do not stack handlers.
            bwWorker.DoWork += bwWorker_DoWork;
            bwWorker.RunWorkerCompleted += bwWorker_RunWorkerCompleted;

            App.MainView.OnFeedCollectionUpdated += MainView_OnFeedCollectionUpdated;

            // Initialize Template
            if (App.MainView.ShowFeedListImages)
            {
                // The image template is used unless WiFi-only is on and WiFi is off. For example,
                // with images on, WiFi-only on and WiFi off, the no-image template is chosen.
                if ((App.MainView.ShowFeedListImagesWiFiOnly && App.MainView.IsWifiEnabled()) || !App.MainView.ShowFeedListImagesWiFiOnly)
                {
                    FeedListBox.ItemTemplate = Resources["FeedItemTemplateImage"] as DataTemplate;
                }
                else
                {
                    FeedListBox.ItemTemplate = Resources["FeedItemTemplateNoImage"] as DataTemplate;
                }
            }
            else
            {
                FeedListBox.ItemTemplate = Resources["FeedItemTemplateNoImage"] as DataTemplate;
            }

            // Clears any selection; the SelectionChanged handler returns at once for -1.
            FeedListBox.SelectedIndex = -1;

            // Get the Feed ID
            string sId = "";
            // A feed id saved in State, as after tombstoning, wins over the FeedId query value.
            if (!Tombstone.GetStateSetting(@"FeedPageSelectedFeedId", State, out iFeedId))
            {
                if (NavigationContext.QueryString.TryGetValue("FeedId", out sId))
                {
                    // When the query value does not parse, int.TryParse leaves iFeedId at 0.
                    int.TryParse(sId, out iFeedId);
                }
            }

            // Reads the position under the same key that OnNavigatedFrom saves to and the previous
            // and next handlers remove.
            Tombstone.GetScrollPosition(FeedListBox, @"FeedPageScrollPosition", State);
                
            base.OnNavigatedTo(e);
        }



        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            // The completed handler is detached just below, so a cancelled run no longer reaches
            // this page.
            if (bwWorker.IsBusy)
            {
                bwWorker.CancelAsync();
            }
            bwWorker.DoWork -= bwWorker_DoWork;
            bwWorker.RunWorkerCompleted -= bwWorker_RunWorkerCompleted;

            App.MainView.OnFeedCollectionUpdated -= MainView_OnFeedCollectionUpdated;

            try
            {
                // Saving to page State can throw InvalidOperationException; it is logged, and
                // navigation continues.
                Tombstone.SaveScrollPosition(FeedListBox, @"FeedPageScrollPosition", State);
                Tombstone.SaveStateSetting(@"FeedPageSelectedFeedId", State, iFeedId);
            }
            catch (InvalidOperationException ex)
            {
                EvvevikDebug.Log("FeedPage.OnNavigatedFrom: Exception - " + ex.ToString());
            }

            base.OnNavigatedFrom(e);
        }
        #endregion
		
        #region PROTECTED METHODS
		#endregion
		
		#region PRIVATE METHODS
        private void UpdateApplicationBar()
        {
            // The bar and its items are built only on the first call. Later calls only refresh the
            // previous and next buttons for the current fFeed.
            if (ApplicationBar == null)
            {
                ApplicationBar = new ApplicationBar();

                abbPrevious = new ApplicationBarIconButton();
                abbPrevious.Text = MiveRex.Resource.Previous;
                abbPrevious.Click += new EventHandler(abbPrevious_Click);
                abbPrevious.IconUri = new Uri(@"/Images/appbar.previous.png", UriKind.Relative);

                abbAllReadFeed = new ApplicationBarIconButton();
                abbAllReadFeed.Text = MiveRex.Resource.AllReadButton;
                abbAllReadFeed.Click += new EventHandler(abbAllReadFeed_Click);
                abbAllReadFeed.IconUri = new System.Uri(@"/Images/appbar.markallread.png", UriKind.Relative);

                abbNext = new ApplicationBarIconButton();
                abbNext.Text = MiveRex.Resource.Next;
                abbNext.Click += new EventHandler(abbNext_Click);
                abbNext.IconUri = new Uri(@"/Images/appbar.next.png", UriKind.Relative);

                miUpdateFeed = new ApplicationBarMenuItem();
                miUpdateFeed.Text = MiveRex.Resource.Update;
                miUpdateFeed.Click += new EventHandler(miUpdateFeed_Click);

                miEditFeed = new ApplicationBarMenuItem();
                miEditFeed.Text = MiveRex.Resource.EditFeed;
                miEditFeed.Click += new EventHandler(miEditFeed_Click);

                miPinToStart = new ApplicationBarMenuItem();
                miPinToStart.Text = MiveRex.Resource.PinToStart;
                miPinToStart.Click += new EventHandler(miPinToStart_Click);

                ApplicationBar.Buttons.Add(abbPrevious);
                ApplicationBar.Buttons.Add(abbAllReadFeed);
                ApplicationBar.Buttons.Add(abbNext);

                ApplicationBar.MenuItems.Add(miUpdateFeed);
                ApplicationBar.MenuItems.Add(miPinToStart);
                if (!App.MainView.GoogleReaderMode)
                {
                    ApplicationBar.MenuItems.Add(miEditFeed);
                }
            }

            // Each button is enabled only when MainView reports a neighbouring feed for fFeed.
            abbPrevious.IsEnabled = App.MainView.IsPrevFeed(this.fFeed);
            abbNext.IsEnabled = App.MainView.IsNextFeed(this.fFeed);
        }


        private void UpdateUI(bool bScrollToTop)
        {
            fFeed = App.MainView.GetFeed(iFeedId);

            // With no feed for iFeedId, Loading, DataContext, the bar and the worker are all left
            // unchanged.
            if (fFeed == null)
            {
                return;
            }

            // Cleared again by the completed handler on every path except a restart, which hands
            // the work to the next run.
            App.MainView.Loading = true;

            // Bindings in the page now resolve against the feed.
            DataContext = fFeed;

            UpdateApplicationBar();

            // A worker cannot be started while busy, and its end is posted to this thread, so it
            // cannot be waited for here: the old run is cancelled and its completed handler starts
            // the new one.
            if (bwWorker.IsBusy)
            {
                bwWorker.CancelAsync();
                bRestartWorker = true;
                return;
            }
            bwWorker.RunWorkerAsync(fFeed);
        }


        protected override void OnManipulationCompleted(ManipulationCompletedEventArgs e)
        {
            // A horizontal swipe longer than 150 with a vertical drift under 75 changes feed:
            // leftwards goes to the next feed, rightwards to the previous. For example, X=-200
            // with Y=30 goes next, and X=-200 with Y=100 does nothing.
            if (Math.Abs(e.TotalManipulation.Translation.Y) < 75 && e.TotalManipulation.Translation.X < -150)
            {
                abbNext_Click(this, e);
            }
            else if (Math.Abs(e.TotalManipulation.Translation.Y) < 75 && e.TotalManipulation.Translation.X > 150)
            {
                abbPrevious_Click(this, e);
            }

            base.OnManipulationCompleted(e);
        }
        #endregion

        #region APP BAR EVENT HANDLERS
        /// <summary>
        /// Does nothing when GetPrevFeedId returns -1.
        /// </summary>
        private void abbPrevious_Click(object sender, EventArgs e)
        {
            int iNext = App.MainView.GetPrevFeedId(fFeed);
            if (iNext != -1)
            {
                iFeedId = iNext;
                // The old scroll position belongs to the previous feed, so it is dropped before
                // the switch.
                Tombstone.RemoveStateSetting(@"FeedPageScrollPosition", State);
                // Emptying the list makes the completed handler rebuild it from the new feed's
                // items alone.
                FeedListBox.Items.Clear();
                UpdateUI(true);
            }
        }

        private void abbNext_Click(object sender, EventArgs e)
        {
            // Mirrors abbPrevious_Click, using the next feed id.
            int iNext = App.MainView.GetNextFeedId(fFeed);
            if (iNext != -1)
            {
                iFeedId = iNext;
                Tombstone.RemoveStateSetting(@"FeedPageScrollPosition", State);
                FeedListBox.Items.Clear();
                UpdateUI(true);
            }
        }

        private void FeedListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            FeedItem fi = null;

            // Also stops the second pass that the reset to -1 at the end of this handler raises.
            if (FeedListBox.SelectedIndex == -1) return;
            fi = (FeedItem)FeedListBox.SelectedItem;

            if (fi == null)
                return;

            // A continuation entry asks MainView for more items from its Continuation instead of
            // opening an item page.
            if (fi.IsContinuation)
            {
                bContinuationClicked = true;
                App.MainView.UpdateFeedItems(fFeed.Id, fi.Continuation);
            }
            else
            {
                NavigationService.Navigate(new Uri(@"/FeedItemPage.xaml?FeedId=" + fi.Parent.Id + @"&FeedItemId=" + fi.Id, UriKind.Relative));
            }

            // Resetting the selection lets the same row be tapped again.
            FeedListBox.SelectedIndex = -1;
        }

        private void MainView_OnFeedCollectionUpdated(object sender, FeedItemListUpdated e)
        {
            // Updates for other feeds are ignored.
            if (iFeedId == e.FeedId)
            {
                try
                {
                    // The event can arrive before UpdateUI has loaded the feed, so a load is
                    // attempted here.
                    if (fFeed == null)
                    {
                        EvvevikDebug.Log("MainView_OnFeedCollectionUpdated: fFeed null, trying to load.");
                        fFeed = App.MainView.GetFeed(iFeedId);
                        if (fFeed == null)
                        {
                            EvvevikDebug.Log("MainView_OnFeedCollectionUpdated: fFeed still null, failed to load.");
                        }
                    }

                    if (e.Collection != null && e.Collection.Count > 0 && FeedListBox != null)
                    {
                        EvvevikDebug.Log("MainView_OnFeedCollectionUpdated: Adding collection to list box.");

                        // A trailing continuation entry is dropped before the merge, which then
                        // adds only what e.Collection holds.
                        if (FeedListBox.Items.Count > 0 && FeedListBox.Items[FeedListBox.Items.Count - 1] is FeedItem && (FeedListBox.Items[FeedListBox.Items.Count - 1] as FeedItem).IsContinuation)
                        {
                            FeedListBox.Items.RemoveAt(FeedListBox.Items.Count - 1);
                        }
                        // This is a little sneaky, but it makes the UI snappy even with a
                        // lot of items.
                        int iCount = FeedListBox.Items.Count;
                        // Same merge as in the completed handler, but it keeps the rows found in
                        // e.Collection rather than in fFeed.Items.
                        for (int i = 0; i < iCount; ++i)
                        {
                            if (!e.Collection.Contains(FeedListBox.Items[i] as FeedItem))
                            {
                                FeedListBox.Items.RemoveAt(i);
                                --iCount;
                                --i;
                            }
                        }

                        foreach (FeedItem fi in e.Collection)
                        {
                            iCount = FeedListBox.Items.Count;
                            if (iCount == 0)
                            {
                                FeedListBox.Items.Add(fi);
                            }
                            else if (!FeedListBox.Items.Contains(fi))
                            {
                                for (int i = 0; i < iCount; ++i)
                                {
                                    if (fi.CompareTo(FeedListBox.Items[i] as FeedItem) < 0)
                                    {
                                        FeedListBox.Items.Insert(i, fi);
                                        break;
                                    }

                                    if (i == iCount - 1)
                                    {
                                        FeedListBox.Items.Add(fi);
                                    }

                                }
                            }
                        }

                    }

                    // FirstNewItem indexes fFeed.Items and is checked against its bounds before
                    // the scroll.
                    if (bContinuationClicked && fFeed != null && FeedListBox != null && e.FirstNewItem >= 0 && e.FirstNewItem < fFeed.Items.Count)
                    {
                        EvvevikDebug.Log("MainView_OnFeedCollectionUpdated: Scrolling to first item.");
                        FeedListBox.ScrollIntoView(fFeed.Items[e.FirstNewItem]);
                    }
                }
                catch (Exception ex)
                {
                    EvvevikDebug.Log("MainView_OnFeedCollectionUpdated: Exception - " + ex.ToString());
                }

                // Reset even when the merge threw, so a later update does not scroll unasked and
                // the update item does not stay disabled.
                bContinuationClicked = false;
                if (miUpdateFeed != null)
                {
                    miUpdateFeed.IsEnabled = true;
                }
            }
        }

        private void miUpdateFeed_Click(object sender, EventArgs e)
        {
            // Disabled while the update runs. A false return re-enables it at once; otherwise the
            // collection update handler re-enables it.
            miUpdateFeed.IsEnabled = false;
            if (!App.MainView.UpdateFeed(fFeed, true))
            {
                miUpdateFeed.IsEnabled = true;
            }
        }

        private void abbAllReadFeed_Click(object sender, EventArgs e)
        {
            try
            {
                // The local feed is marked only when MainView reports success.
                if (App.MainView.MarkAllRead(iFeedId, null))
                {
                    fFeed.MarkAllItemsRead();
                }
            }
            catch (Exception ex)
            {
                EvvevikDebug.Log("miAllReadFeed_Click: ERROR - Exception - " + ex.ToString());
            }
        }

        private void miEditFeed_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri(@"/EditFeedPage.xaml?FeedId=" + iFeedId, UriKind.Relative));
        }

        private void miPinToStart_Click(object sender, EventArgs e)
        {
            FeedItem fi = null;

            if (App.MainView.ShowTileLatestArticle)
            {
                // Newest by Date among items whose Read flag is clear; this stays null when the
                // setting is off or every item is read.
                fi = (from i in fFeed.Items orderby i.Date descending where (i.TagFlags & TagMask.Read) == 0 select i).FirstOrDefault();
            }

            if (fi != null)
            {
                // The tile link uses the same FeedId query key that OnNavigatedTo reads.
                App.MainView.PinToStart(fFeed.Name, "/FeedPage.xaml?FeedId=" + fFeed.Id, fFeed.UnreadCount, fi.Title);
            }
            else
            {
                App.MainView.PinToStart(fFeed.Name, @"/FeedPage.xaml?FeedId=" + fFeed.Id, fFeed.UnreadCount, null);
            }
        }

        private void FeedItemContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            ContextMenu cm = sender as ContextMenu;
            MenuItem miRead = null;
            MenuItem miStar = null;
            FeedItem fi = null;

            // The menu must hold the read toggle at index 0 and the star toggle at index 1; any
            // other layout, or no touched item, leaves the headers unchanged.
            if (cm == null || cm.Items.Count < 2)
                return;
            miRead = cm.Items[0] as MenuItem;
            if (miRead == null)
                return;
            miStar = cm.Items[1] as MenuItem;
            if (miStar == null)
                return;
            if (lbiContextItem == null || !(lbiContextItem.Content is FeedItem))
                return;
            fi = lbiContextItem.Content as FeedItem;
            if (fi == null)
                return;

            // Each header names the opposite of the item's current state.
            if (fi.IsRead)
            {
                miRead.Header = MiveRex.Resource.MarkUnread;
            }
            else
            {
                miRead.Header = MiveRex.Resource.MarkReadButton;
            }

            if (fi.IsStarred)
            {
                miStar.Header = MiveRex.Resource.UnpinItem;
            }
            else
            {
                miStar.Header = MiveRex.Resource.PinItem;
            }
        }

        private void MarkRead_Click(object sender, RoutedEventArgs e)
        {
            FeedItem fi = null;
            if (lbiContextItem != null && lbiContextItem.Content is FeedItem)
            {
                fi = lbiContextItem.Content as FeedItem;
                if (fi != null)
                {
                    // Toggles the state, so one menu entry both marks and unmarks.
                    fi.IsRead = !fi.IsRead;
                    // Flags the unread counts for recalculation when the feed lists show again.
                    App.MainView.UpdateUnreadCountNeeded = true;
                }
            }
        }

        private void AddStar_Click(object sender, RoutedEventArgs e)
        {
            FeedItem fi = null;
            if (lbiContextItem != null && lbiContextItem.Content is FeedItem)
            {
                fi = lbiContextItem.Content as FeedItem;
                if (fi != null)
                {
                    // Toggles the star state in the same way that MarkRead_Click toggles read.
                    fi.IsStarred = !fi.IsStarred;
                }
            }
        }

        private void FeedListBoxItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            lbiContextItem = null;

            // Hit-tests the touch point in page coordinates and keeps the first ListBoxItem among
            // the hit elements; if none is found, lbiContextItem stays null.
            var items = VisualTreeHelper.FindElementsInHostCoordinates(e.GetPosition(null), this);
            foreach (UIElement item in items)
            {
                if (item is ListBoxItem)
                {
                    lbiContextItem = item as ListBoxItem;
                    break;
                }
            }
        }
        #endregion
    }
}
