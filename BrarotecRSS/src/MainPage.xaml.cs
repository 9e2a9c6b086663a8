/*
 * Runs the app's start page: a pivot with a feed list and three article lists (all, unread,
 * starred), all backed by the shared App.MainView model. On each navigation in, the page attaches
 * model and database handlers, picks item templates, and restores pivot index, edit mode, cached
 * list counts and scroll offsets from the page State. OnNavigatedFrom saves the same keys and
 * detaches the same handlers, so the two methods must stay in step. UpdateApplicationBar rebuilds
 * the bar from the selected pivot item's header whenever that item loads or edit mode changes.
 * Article lists are filled lazily when their pivot item loads, then kept in step with the model
 * through UpdateCollectionList. Context-menu handlers act on lbiContextItem, which the touch-down
 * handler records before a menu opens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;
using Evvevik.Utilities.Controls;
using Evvevik.Diagnostics;
using BrarotecRSS.Syndication;

namespace BrarotecRSS
{
    public partial class MainPage : PhoneApplicationPage
    {
        /// <summary>
        /// Backing field for EditMode; read directly by handlers that only test the mode and must
        /// not trigger the setter's side effects.
        /// </summary>
        bool bEditMode = false;
        /// <summary>
        /// Created once, on the first UpdateApplicationBar call, then re-added to the bar as the
        /// pivot item changes. abbUp and abbDown are only created when GoogleReaderMode is false at
        /// that moment, and stay null otherwise; they are only added under the same check.
        /// </summary>
        ApplicationBarIconButton abbAdd,
                                 abbUpdate,
                                 abbUp,
                                 abbDown,
                                 abbDelete,
                                 abbDone,
                                 abbMarkVisibleRead,
                                 abbMarkAllRead;
        /// <summary>
        /// Same lifetime as the buttons. miBuy exists only in trial mode, and miTop and miBottom
        /// only outside GoogleReaderMode; each is added to the menu under the condition it was
        /// created with.
        /// </summary>
        ApplicationBarMenuItem   miEdit,
                                 miBuy,
                                 miHelp,
                                 miSettings,
                                 miTop,
                                 miBottom;
        /// <summary>
        /// Set by OnNavigatedFrom and cleared by OnNavigatedTo, so the Loaded handler does nothing
        /// once the page is being left.
        /// </summary>
        private bool bLeaving = false;
        /// <summary>
        /// Becomes true on the page's Loaded event. Until then SelectedPage reports iSelectedPage
        /// rather than the pivot's own index.
        /// </summary>
        private bool bPivotLoaded = false;
        /// <summary>
        /// Set by the SelectedPage setter. pMainPivot_LoadedPivotItem only rebuilds the bar and
        /// skips all loading work until a page has been chosen this way.
        /// </summary>
        private bool bPivotItemSet = false;
        /// <summary>
        /// Set when a continuation entry is tapped. The next UpdateCollectionList call scrolls to
        /// the first newly fetched item and then clears the flag.
        /// </summary>
        private bool bContinuationClicked = false;

        /// <summary>
        /// The three counts come from page State and are passed as size hints to the model's
        /// Update*Items calls; -1 means nothing was saved. iSelectedPage holds the requested pivot
        /// index, with -1 meaning none was requested.
        /// </summary>
        int iAllItemsCount = -1,
            iUnreadItemsCount = -1,
            iStarredItemsCount = -1,
            iSelectedPage = -1;

        /// <summary>
        /// The list box item under the last touch-down, set by FeedListBoxItem_MouseLeftButtonDown
        /// and read by the article context-menu handlers.
        /// </summary>
        private ListBoxItem lbiContextItem = null;

        /// <summary>
        /// Switches the feed list between normal tap-to-open and arrange mode. Assigning the
        /// current value does nothing. A change clears the selection, rebuilds the app bar for the
        /// new mode, and swaps the item container style.
        /// </summary>
        private bool EditMode
        {
            get { return bEditMode; }
            set
            {
                if (bEditMode != value)
                {
                    bEditMode = value;

                    // Dropping the selection first keeps a row picked in one mode from carrying
                    // over into the other.
                    FeedList.SelectedItem = null;

                    UpdateApplicationBar();

                    // Deselect all items
                    for (int i = 0; i < FeedList.Items.Count; i++)
                    {
                        // ContainerFromIndex gives null for items that have no generated
                        // container, such as rows scrolled out of a virtualized list; those rows
                        // are skipped.
                        ListBoxItem lbiItem = FeedList.ItemContainerGenerator.ContainerFromIndex(i) as ListBoxItem;
                        if (lbiItem != null)
                        {
                            lbiItem.IsSelected = false;
                        }
                    }

                    // Both styles come from application resources; if a key is missing, the
                    // current style is kept and only the mode flag changes.
                    if (bEditMode)
                    {
                        // Turn on editing mode
                        Style style = App.Current.Resources["ListBoxItemStretchWithSelection"] as Style;
                        if (style != null)
                        {
                            FeedList.ItemContainerStyle = style;
                        }
                    }
                    else
                    {
                        Style style = App.Current.Resources["ListBoxItemStretch"] as Style;
                        if (style != null)
                        {
                            FeedList.ItemContainerStyle = style;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Before the pivot has loaded, the getter returns the stored request; afterwards it reads
        /// the live index. The setter always records the value and marks a page as chosen. It
        /// applies the value at once only when the pivot is loaded or the index is 0, 1 or 3. For
        /// example, 2 requested before load is only stored, and PhoneApplicationPage_Loaded applies
        /// it later.
        /// </summary>
        private int SelectedPage
        {
            get
            {
                if (bPivotLoaded == false)
                {
                    return iSelectedPage;
                }

                return pMainPivot.SelectedIndex;
            }
            set
            {
                iSelectedPage = value;
                bPivotItemSet = true;

                // The value is kept even when the pivot is missing, so Loaded can still apply it.
                if (pMainPivot == null)
                {
                    return;
                }

                // if page is already/now loaded, or if we are setting to feeds (this one doesn't need to be preloaded)
                if (bPivotLoaded == true || value == 0 || value == 1 || value == 3)
                {
                    pMainPivot.SelectedIndex = value;
                }
            }
        }

        // Constructor
        public MainPage()
        {
            EvvevikDebug.Log("MainPage: Running...");
            InitializeComponent();

            // Shows the storage-update banner if an update is already running when the page is
            // built; later changes arrive through MainView_PropertyChanged.
            this.bUpdating.Visibility = (App.MainView.UpdatingFeedStorage ? Visibility.Visible : Visibility.Collapsed);

            EvvevikDebug.Log("MainPage: Complete.");
        }

        /// <summary>
        /// Applies any pivot index deferred by SelectedPage and marks the pivot as loaded. It then
        /// runs the start-up auto update at most once.
        /// </summary>
        private void PhoneApplicationPage_Loaded(object sender, RoutedEventArgs e)
        {
            if (bLeaving == false)
            {
                if (iSelectedPage != -1)
                {
                    pMainPivot.SelectedIndex = iSelectedPage;
                }

                bPivotLoaded = true;

                // FeedsAutoUpdated is set on both branches, so only the first Loaded after a
                // launch can start the update. Later Loaded events, such as those on returning
                // from another page, never start one.
                if (App.MainView.AutoUpdateOnStartup && App.StartedFromLaunch && !App.FeedsAutoUpdated)
                {
                    App.FeedsAutoUpdated = true;
                    App.MainView.UpdateFeed(null, true);
                }
                else
                {
                    App.FeedsAutoUpdated = true;
                }
            }
        }

        /// <summary>
        /// Order matters here. Handlers are attached before state is restored, and SelectedPage is
        /// set before edit mode so that UpdateApplicationBar sees the final pivot item.
        /// </summary>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            EvvevikDebug.Log("OnNavigatedTo: Running...");
            int i = -1;
            bool bSavedEditMode = false;

            bLeaving = false;

            base.OnNavigatedTo(e);

            // Clear list selections
            FeedList.SelectedIndex = -1;
            AllList.SelectedIndex = -1;
            UnreadList.SelectedIndex = -1;
            StarredList.SelectedIndex = -1;

            // SelectedCategory is set when a category row is opened in FeedList_SelectionChanged;
            // back on this page, no category is current.
            App.MainView.SelectedCategory = string.Empty;
            // A feed deleted from EditFeedPage opened here asks for a second step back that only
            // AddFeed or FeedPage would take; this page is the end of it.
            App.MainView.DoubleGoBack = false;

            // Each += here has a matching -= in OnNavigatedFrom, so handlers don't pile up over
            // repeated visits.
            App.MainView.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(MainView_PropertyChanged);
            App.MainView.OnFeedCollectionUpdated += new EventHandler<FeedItemListUpdated>(MainView_OnFeedCollectionUpdated);
            App.MainView.FeedDatabase.OnImportComplete += new EventHandler<ImportEventArgs>(FeedDatabase_OnImportComplete);
            App.MainView.FeedDatabase.OnRebuildIndexComplete += new EventHandler<RebuildIndexEventArgs>(FeedDatabase_OnRebuildIndexComplete);
            App.MainView.FeedDatabase.OnDeleteInvalidIndexesComplete += new EventHandler<RebuildIndexEventArgs>(FeedDatabase_OnDeleteInvalidIndexesComplete);
            App.MainView.DisplayFeeds.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(DisplayFeeds_CollectionChanged);
            // Feeds added or removed while this page was left have not updated the prompt.
            DisplayFeeds_CollectionChanged(this, null);

            // The image template is used only when list images are on and either the Wi-Fi-only
            // setting is off or Wi-Fi is up. Every other case uses the no-image template, and all
            // three article lists always share one template.
            if (App.MainView.ShowFeedListImages == true)
            {
                if ((App.MainView.ShowFeedListImagesWiFiOnly == false) || App.MainView.IsWifiEnabled())
                {
                    AllList.ItemTemplate = Resources["FeedItemTemplateImage"] as DataTemplate;
                    UnreadList.ItemTemplate = Resources["FeedItemTemplateImage"] as DataTemplate;
                    StarredList.ItemTemplate = Resources["FeedItemTemplateImage"] as DataTemplate;
                }
                else
                {
                    AllList.ItemTemplate = Resources["FeedItemTemplateNoImage"] as DataTemplate;
                    UnreadList.ItemTemplate = Resources["FeedItemTemplateNoImage"] as DataTemplate;
                    StarredList.ItemTemplate = Resources["FeedItemTemplateNoImage"] as DataTemplate;
                }
            }
            else
            {
                AllList.ItemTemplate = Resources["FeedItemTemplateNoImage"] as DataTemplate;
                UnreadList.ItemTemplate = Resources["FeedItemTemplateNoImage"] as DataTemplate;
                StarredList.ItemTemplate = Resources["FeedItemTemplateNoImage"] as DataTemplate;
            }

            // Bound only once; later visits keep the same model instance as context.
            if (this.DataContext == null)
            {
                this.DataContext = App.MainView;
            }

            // After tombstoning, the saved pivot index wins. On a fresh start the StartPage
            // setting is cast to an index, so its values must line up with the pivot item order.
            if (Tombstone.GetStateSetting<int>("MainPagePivotIndex", this.State, out i) == false)
            {
                i = (int)App.MainView.StartPage;
            };
            SelectedPage = i;

            // The saved edit mode is applied further down, after the lists and their scroll
            // offsets are restored.
            Tombstone.GetStateSetting<bool>("MainPageEditMode", this.State, out bSavedEditMode);

            // Restores the feed list selection used by the arrange buttons.
            if (Tombstone.GetStateSetting<int>("MainPageFeedIndex", this.State, out i) == true)
            {
                FeedList.SelectedIndex = i;
            }

            // These counts become the size hints for the first page fetched when an article pivot
            // item loads.
            if (Tombstone.GetStateSetting<int>("MainPageAllItemsCount", this.State, out i) == true)
            {
                iAllItemsCount = i;
            }

            if (Tombstone.GetStateSetting<int>("MainPageUnreadItemsCount", this.State, out i) == true)
            {
                iUnreadItemsCount = i;
            }

            if (Tombstone.GetStateSetting<int>("MainPageStarredItemsCount", this.State, out i) == true)
            {
                iStarredItemsCount = i;
            }

            // Each list has its own State key, and these keys must match the ones written in
            // OnNavigatedFrom.
            Tombstone.GetScrollPosition(FeedList, "MainPageFeedListScrollOffset", this.State);
            Tombstone.GetScrollPosition(AllList, "MainPageAllListScrollOffset", this.State);
            Tombstone.GetScrollPosition(UnreadList, "MainPageUnreadListScrollOffset", this.State);
            Tombstone.GetScrollPosition(StarredList, "MainPageStarredListScrollOffset", this.State);

            if (bSavedEditMode == true)
            {
                EditMode = true;
            }

            // On a return visit to the feeds item, this does the same refresh that
            // pMainPivot_LoadedPivotItem does: it rebuilds the display list if flagged, updates in
            // GoogleReaderMode when asked, and recounts unread items if flagged.
            if (SelectedPage == 0)
            {
                if (App.MainView.UpdateDisplayFeedsNeeded == true)
                {
                    App.MainView.UpdateDisplayFeeds(App.MainView.UpdateSortedFeedsNeeded, false);
                    UpdateFeedList();
                }

                if ((App.MainView.GoogleReaderMode == true) && (App.MainView.GoogleReaderUpdateFeeds == true))
                {
                    App.MainView.UpdateFeed(null, true);
                }

                if (App.MainView.UpdateUnreadCountNeeded == true)
                {
                    App.MainView.UpdateUnreadCount();
                }
            }

            UpdateApplicationBar();
            EvvevikDebug.Log("OnNavigatedTo: Complete.");
        }

        /// <summary>
        /// Sets the get-started prompt. In GoogleReaderMode the button shows until a user name is
        /// set; otherwise it shows while there are no feeds. The same rule is repeated in
        /// abbDelete_Click and FeedDatabase_OnImportComplete. The event args are never read, which
        /// is why OnNavigatedTo can pass null.
        /// </summary>
        void DisplayFeeds_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (App.MainView.GoogleReaderMode == true)
            {
                if ((App.MainView.GoogleReaderUser == null) || (App.MainView.GoogleReaderUser.Length == 0))
                {
                    btGetStarted.Visibility = Visibility.Visible;
                }
                else
                {
                    btGetStarted.Visibility = Visibility.Collapsed;
                }

                tbGetStarted.Text = MiveRex.Resource.GoogleReaderGetStarted;
            }
            else
            {
                if ((App.MainView.Feeds == null) || (App.MainView.Feeds.Count == 0))
                {
                    btGetStarted.Visibility = Visibility.Visible;
                }
                else
                {
                    btGetStarted.Visibility = Visibility.Collapsed;
                }

                tbGetStarted.Text = MiveRex.Resource.PleaseAddFeeds;
            }
        }

        /// <summary>
        /// Writes every State key that OnNavigatedTo reads back, then detaches the handlers. An
        /// InvalidOperationException from any step is logged and skips the steps after it, but
        /// base.OnNavigatedFrom still runs.
        /// </summary>
        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            try
            {
                bLeaving = true;

                Tombstone.SaveScrollPosition(FeedList, "MainPageFeedListScrollOffset", this.State);
                Tombstone.SaveScrollPosition(AllList, "MainPageAllListScrollOffset", this.State);
                Tombstone.SaveScrollPosition(UnreadList, "MainPageUnreadListScrollOffset", this.State);
                Tombstone.SaveScrollPosition(StarredList, "MainPageStarredListScrollOffset", this.State);

                // Saving the model's item counts lets the next visit ask for a first page of the
                // same size.
                Tombstone.SaveStateSetting("MainPageAllItemsCount", this.State, App.MainView.AllItems.Count);
                Tombstone.SaveStateSetting("MainPageUnreadItemsCount", this.State, App.MainView.UnreadItems.Count);
                Tombstone.SaveStateSetting("MainPageStarredItemsCount", this.State, App.MainView.StarredItems.Count);

                Tombstone.SaveStateSetting("MainPageEditMode", this.State, bEditMode);
                Tombstone.SaveStateSetting("MainPageFeedIndex", this.State, FeedList.SelectedIndex);
                // The live pivot index is saved here, not iSelectedPage, so a pivot item picked by
                // swiping is restored.
                Tombstone.SaveStateSetting("MainPagePivotIndex", this.State, pMainPivot.SelectedIndex);

                App.MainView.PropertyChanged -= new System.ComponentModel.PropertyChangedEventHandler(MainView_PropertyChanged);
                App.MainView.OnFeedCollectionUpdated -= new EventHandler<FeedItemListUpdated>(MainView_OnFeedCollectionUpdated);
                App.MainView.FeedDatabase.OnImportComplete -= new EventHandler<ImportEventArgs>(FeedDatabase_OnImportComplete);
                App.MainView.FeedDatabase.OnRebuildIndexComplete -= new EventHandler<RebuildIndexEventArgs>(FeedDatabase_OnRebuildIndexComplete);
                App.MainView.FeedDatabase.OnDeleteInvalidIndexesComplete -= new EventHandler<RebuildIndexEventArgs>(FeedDatabase_OnDeleteInvalidIndexesComplete);
                // Removal with a new delegate works because delegates to the same method on the
                // same target compare equal.
                App.MainView.DisplayFeeds.CollectionChanged -= new System.Collections.Specialized.NotifyCollectionChangedEventHandler(DisplayFeeds_CollectionChanged);
            }
            catch (InvalidOperationException ioex)
            {
                EvvevikDebug.Log("OnNavigatedFrom: Exception - " + ioex.ToString());
            }

            base.OnNavigatedFrom(e);
        }

        /// <summary>
        /// On the first call it builds every control that the current mode allows. On every call it
        /// empties the bar and re-adds controls by the selected header. Feeds normal gives Add,
        /// Mark all read, Update, with menu Edit, Settings, About and Buy. Feeds edit gives Up,
        /// Down, Delete, Done, with menu Top and Bottom. All and Unread give Mark visible read,
        /// Mark all read, Update. Starred gives Update only.
        /// </summary>
        private void UpdateApplicationBar()
        {
            string sHeader = null;
            PivotItem piItem = null;

            if (this.ApplicationBar == null)
            {
                // Configure the page to use the ApplicationBar
                this.ApplicationBar = new ApplicationBar();

                abbUpdate = new ApplicationBarIconButton();
                // Icon paths are relative to the app package, so the images must be included as
                // content at these paths.
                abbUpdate.IconUri = new Uri("/Images/appbar.update.png", UriKind.Relative);
                abbUpdate.Text = MiveRex.Resource.Update;
                abbUpdate.Click += new EventHandler(abbUpdate_Click);

                abbMarkVisibleRead = new ApplicationBarIconButton();
                abbMarkVisibleRead.IconUri = new Uri("/Images/appbar.markread.png", UriKind.Relative);
                abbMarkVisibleRead.Text = MiveRex.Resource.MarkReadButton;
                abbMarkVisibleRead.Click += new EventHandler(abbMarkVisibleRead_Click);

                abbMarkAllRead = new ApplicationBarIconButton();
                abbMarkAllRead.IconUri = new Uri("/Images/appbar.markallread.png", UriKind.Relative);
                abbMarkAllRead.Text = MiveRex.Resource.AllReadButton;
                abbMarkAllRead.Click += new EventHandler(abbMarkAllRead_Click);

                abbAdd = new ApplicationBarIconButton();
                abbAdd.IconUri = new Uri("/Images/appbar.add.png", UriKind.Relative);
                abbAdd.Text = MiveRex.Resource.AddFeeds;
                abbAdd.Click += new EventHandler(abbAdd_Click);

                abbDelete = new ApplicationBarIconButton();
                abbDelete.IconUri = new Uri("/Images/appbar.delete.png", UriKind.Relative);
                abbDelete.Text = MiveRex.Resource.DeleteFeed;
                abbDelete.Click += new EventHandler(abbDelete_Click);

                abbDone = new ApplicationBarIconButton();
                abbDone.IconUri = new Uri("/Images/appbar.save.png", UriKind.Relative);
                abbDone.Text = MiveRex.Resource.Save;
                abbDone.Click += new EventHandler(abbDone_Click);

                miEdit = new ApplicationBarMenuItem();
                miEdit.Text = MiveRex.Resource.ArrangeFeeds;
                miEdit.Click += new EventHandler(miEdit_Click);

                if (App.MainView.TrialMode == true)
                {
                    miBuy = new ApplicationBarMenuItem();
                    miBuy.Text = MiveRex.Resource.BuyFullVersion;
                    miBuy.Click += new EventHandler(miBuy_Click);
                }

                if (App.MainView.GoogleReaderMode == false)
                {
                    abbUp = new ApplicationBarIconButton();
                    abbUp.IconUri = new Uri("/Images/appbar.moveup.png", UriKind.Relative);
                    abbUp.Text = MiveRex.Resource.MoveUp;
                    abbUp.Click += new EventHandler(abbUp_Click);

                    abbDown = new ApplicationBarIconButton();
                    abbDown.IconUri = new Uri("/Images/appbar.movedown.png", UriKind.Relative);
                    abbDown.Text = MiveRex.Resource.MoveDown;
                    abbDown.Click += new EventHandler(abbDown_Click);

                    miTop = new ApplicationBarMenuItem();
                    miTop.Text = MiveRex.Resource.MoveToTop;
                    miTop.Click += new EventHandler(miTop_Click);

                    miBottom = new ApplicationBarMenuItem();
                    miBottom.Text = MiveRex.Resource.MoveToBottom;
                    miBottom.Click += new EventHandler(miBottom_Click);
                }

                miHelp = new ApplicationBarMenuItem();
                // The About entry joins the localized word with App.AppName, separated by a space.
                miHelp.Text = MiveRex.Resource.About + " " + App.AppName;
                miHelp.Click += new EventHandler(miHelp_Click);

                miSettings = new ApplicationBarMenuItem();
                miSettings.Text = MiveRex.Resource.Settings;
                miSettings.Click += new EventHandler(miSettings_Click);

                this.ApplicationBar.IsMenuEnabled = true;
            }

            // The bar is emptied before the header check, so if no pivot item or header is found
            // the bar stays empty.
            this.ApplicationBar.Buttons.Clear();
            this.ApplicationBar.MenuItems.Clear();

            piItem = pMainPivot.SelectedItem as PivotItem;
            if (piItem == null)
            {
                return;
            }

            // Headers are matched exactly against resource strings, so each pivot header must be
            // the same localized text.
            sHeader = piItem.Header as string;
            if (string.IsNullOrEmpty(sHeader))
            {
                return;
            }

            if (sHeader == MiveRex.Resource.Feeds)
            {
                if (bEditMode == true)
                {
                    // Reordering is hidden in GoogleReaderMode, so the null abbUp, abbDown, miTop
                    // and miBottom are never added.
                    if (App.MainView.GoogleReaderMode == false)
                    {
                        this.ApplicationBar.Buttons.Add(abbUp);
                        this.ApplicationBar.Buttons.Add(abbDown);
                    }
                    this.ApplicationBar.Buttons.Add(abbDelete);
                    this.ApplicationBar.Buttons.Add(abbDone);

                    if (App.MainView.GoogleReaderMode == false)
                    {
                        this.ApplicationBar.MenuItems.Add(miTop);
                        this.ApplicationBar.MenuItems.Add(miBottom);
                    }
                }
                else
                {
                    if (App.MainView.GoogleReaderMode == false)
                    {
                        this.ApplicationBar.Buttons.Add(abbAdd);
                    }

                    this.ApplicationBar.Buttons.Add(abbMarkAllRead);
                    this.ApplicationBar.Buttons.Add(abbUpdate);

                    // On the feeds item, Update is disabled while the model is loading, and
                    // MainView_PropertyChanged keeps this in step. On the article items it is
                    // always enabled.
                    this.abbUpdate.IsEnabled = !App.MainView.Loading;

                    if (App.MainView.GoogleReaderMode == false)
                    {
                        this.ApplicationBar.MenuItems.Add(miEdit);
                    }
                    this.ApplicationBar.MenuItems.Add(miSettings);
                    this.ApplicationBar.MenuItems.Add(miHelp);

                    if (App.MainView.TrialMode == true)
                    {
                        this.ApplicationBar.MenuItems.Add(miBuy);
                    }
                }

                this.ApplicationBar.IsVisible = true;
            }
            else if (sHeader == MiveRex.Resource.All || sHeader == MiveRex.Resource.Unread)
            {
                this.ApplicationBar.Buttons.Add(abbMarkVisibleRead);
                this.ApplicationBar.Buttons.Add(abbMarkAllRead);
                this.ApplicationBar.Buttons.Add(abbUpdate);
                this.ApplicationBar.MenuItems.Add(miSettings);
                this.ApplicationBar.MenuItems.Add(miHelp);
                this.ApplicationBar.IsVisible = true;

                this.abbUpdate.IsEnabled = true;
            }
            else if (sHeader == MiveRex.Resource.Starred)
            {
                this.ApplicationBar.Buttons.Add(abbUpdate);
                this.ApplicationBar.MenuItems.Add(miSettings);
                this.ApplicationBar.MenuItems.Add(miHelp);
                this.ApplicationBar.IsVisible = true;

                this.abbUpdate.IsEnabled = true;
            }
        }

        private void UpdateFeedList()
        {
        }

        /// <summary>
        /// A change to Loading only affects the Update button on the feeds item; abbUpdate is null
        /// until the bar has been built. A change to UpdatingFeedStorage shows or hides the banner.
        /// </summary>
        void MainView_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Loading")
            {
                if (abbUpdate != null)
                {
                    string sHeader = null;

                    if (pMainPivot.SelectedItem == null)
                    {
                        return;
                    }

                    // SelectedItem is cast directly here, unlike the as-casts elsewhere, so every
                    // pivot item must be a PivotItem.
                    sHeader = ((PivotItem)pMainPivot.SelectedItem).Header as string;

                    if (sHeader == MiveRex.Resource.Feeds)
                    {
                        abbUpdate.IsEnabled = !(App.MainView.Loading);
                    }
                }
            }
            else if (e.PropertyName == "UpdatingFeedStorage")
            {
                this.bUpdating.Visibility = (App.MainView.UpdatingFeedStorage ? Visibility.Visible : Visibility.Collapsed);
            }
        }

        /// <summary>
        /// Finds which of the model's three collections changed by reference and merges it into the
        /// matching ListBox. A null or unknown collection is ignored. Any exception is logged
        /// rather than thrown back into the model.
        /// </summary>
        void MainView_OnFeedCollectionUpdated(object sender, FeedItemListUpdated e)
        {
            try
            {
                if (e.Collection == null)
                {
                    return;
                }

                if ((App.MainView.AllItems != null) && (e.Collection == App.MainView.AllItems))
                {
                    UpdateCollectionList(App.MainView.AllItems, AllList, e.FirstNewItem);
                }
                else if ((App.MainView.UnreadItems != null) && (e.Collection == App.MainView.UnreadItems))
                {
                    UpdateCollectionList(App.MainView.UnreadItems, UnreadList, e.FirstNewItem);
                }
                else if ((App.MainView.StarredItems != null) && (e.Collection == App.MainView.StarredItems))
                {
                    UpdateCollectionList(App.MainView.StarredItems, StarredList, e.FirstNewItem);
                }
            }
            catch (Exception ex)
            {
                EvvevikDebug.Log("MainView_OnFeedCollectionUpdated: Exception - " + ex.ToString());
                return;
            }
        }

        /// <summary>
        /// Does a preferential merge of two feed item collections. (Assumes ordered collections)
        /// 1) Compares current items in list and removes those not in new collection.
        /// 2) Inserts items inorder assuming collections are ordered.
        /// </summary>
        private void UpdateCollectionList(FeedItemCollection ficCollection, ListBox lbList, int iFirstNewItem)
        {
            // First pass: it removes list entries that aren't FeedItems, are continuation entries,
            // or are no longer in the collection. After each RemoveAt, both the index and the
            // bound step back so the entry that shifted into that slot is checked. For example,
            // with [A, more, B] and a collection holding A and B, the pass removes 'more' at index
            // 1 and then checks B at index 1.
            int iCount,
                iMax;
            FeedItem fiItem = null,
                     fiFirstItem = null;

            if (ficCollection != null && ficCollection.Count > 0 && lbList != null)
            {
                EvvevikDebug.Log("UpdateCollectionList: Adding collection to list box.");
                iMax = lbList.Items.Count;
                for (iCount = 0; iCount < iMax; iCount++)
                {
                    fiItem = lbList.Items[iCount] as FeedItem;

                    if (fiItem == null || fiItem.IsContinuation == true || ficCollection.Contains(fiItem) == false)
                    {
                        lbList.Items.RemoveAt(iCount);
                        iMax--;
                        iCount--;
                    }
                }

                // Second pass: each collection item not yet listed goes before the first entry it
                // compares less than (CompareTo < 0), or after the last entry if there is none.
                // For example, with [X, Z], a new Y where Y.CompareTo(X) >= 0 and Y.CompareTo(Z) <
                // 0 lands at index 1.
                foreach (FeedItem fiCollectionItem in ficCollection)
                {
                    iMax = lbList.Items.Count;
                    // iFirstNewItem is the Id of the first item in the newly fetched page; that
                    // item is the scroll target below.
                    if (fiCollectionItem.Id == iFirstNewItem)
                    {
                        fiFirstItem = fiCollectionItem;
                    }

                    // An empty list just takes items in collection order, so a first fill keeps
                    // the model's order.
                    if (iMax == 0)
                    {
                        lbList.Items.Add(fiCollectionItem);
                    }
                    else
                    {
                        // Simple search, maybe something better later on!
                        if (lbList.Items.Contains(fiCollectionItem) == false)
                        {
                            // Contains and this scan are both linear, so merging n new items into
                            // m listed ones costs about n·m comparisons.
                            for (iCount = 0; iCount < iMax; iCount++)
                            {
                                if (fiCollectionItem.CompareTo(lbList.Items[iCount] as FeedItem) < 0)
                                {
                                    lbList.Items.Insert(iCount, fiCollectionItem);
                                    break;
                                }
                                else if (iCount == iMax - 1)
                                {
                                    lbList.Items.Add(fiCollectionItem);
                                }
                            }
                        }
                    }
                }
            }

            // Scrolls only after a continuation tap, so the reader lands on the start of the new
            // page. The flag is cleared on every call, whichever list the update was for.
            if (bContinuationClicked == true && ficCollection != null && lbList != null && fiFirstItem != null)
            {
                EvvevikDebug.Log("UpdateCollectionList: Scrolling to first item.");
                lbList.ScrollIntoView(fiFirstItem);
            }

            bContinuationClicked = false;
        }

        #region Event Handlers
        /// <summary>
        /// Each article list passes its own collection name; FeedItemSelected uses the name both to
        /// pick the model's fetch method and in the item page query.
        /// </summary>
        private void AllList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            FeedItemSelected(AllList, "all", e);
        }

        private void StarredList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            FeedItemSelected(StarredList, "starred", e);
        }

        private void UnreadList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            FeedItemSelected(UnreadList, "unread", e);
        }

        /// <summary>
        /// Returns when the selection becomes -1, which is what the resets in OnNavigatedTo cause.
        /// A continuation entry asks the model for the next page using its Continuation token, and
        /// the rows arrive later through MainView_OnFeedCollectionUpdated. Any other item opens the
        /// item page by collection name and Id.
        /// </summary>
        private void FeedItemSelected(ListBox lbList, string sPath, SelectionChangedEventArgs e)
        {
            FeedItem fiItem = null;

            if (lbList.SelectedIndex == -1)
            {
                return;
            }

            if (lbList.SelectedItem is FeedItem)
            {
                // Reads the item from the event args; single selection makes index 0 the row just
                // picked.
                fiItem = (FeedItem)e.AddedItems[0];

                if (fiItem.IsContinuation == true)
                {
                    bContinuationClicked = true;

                    if (sPath == "all")
                    {
                        App.MainView.UpdateAllItems(fiItem.Continuation, -1, -1);
                    }
                    else if (sPath == "unread")
                    {
                        App.MainView.UpdateUnreadItems(fiItem.Continuation, -1, -1);
                    }
                    else if (sPath == "starred")
                    {
                        App.MainView.UpdateStarredItems(fiItem.Continuation, -1, -1);
                    }
                }
                else
                {
                    // Jump page
                    NavigationService.Navigate(new Uri("/FeedItemPage.xaml?FeedCollection=" + sPath + "&FeedItemId=" + fiItem.Id, UriKind.Relative));
                }
            }
        }

        /// <summary>
        /// In edit mode, a tap only selects the row for the arrange and delete buttons. Otherwise
        /// it opens the category or feed page and resets the selection so the same row can be
        /// opened again. The reset re-enters this handler, which returns at the -1 check.
        /// </summary>
        private void FeedList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Feed fRss = null;

            if (FeedList.SelectedIndex == -1)
            {
                return;
            }

            if (bEditMode == false)
            {
                fRss = FeedList.SelectedItem as Feed;
                if (fRss.IsCategory == true)
                {
                    App.MainView.SelectedCategory = fRss.Name;
                    // The category name is escaped because it travels in the query string and may
                    // hold spaces or symbols.
                    NavigationService.Navigate(new Uri("/CategoryPage.xaml?Category=" + Uri.EscapeDataString(fRss.Name), UriKind.Relative));
                }
                else
                {
                    NavigationService.Navigate(new Uri("/FeedPage.xaml?FeedId=" + fRss.Id, UriKind.Relative));
                }

                FeedList.SelectedIndex = -1;
            }
        }

        /// <summary>
        /// Shared by the app bar button and feed context-menu entries. A menu item tagged with a
        /// Feed updates only that feed, and only when the feeds item is showing. The app bar button
        /// is not a MenuItem, so it takes the per-pivot branch.
        /// </summary>
        private void abbUpdate_Click(object sender, EventArgs e)
        {
            string sCurrentName = string.Empty;
            MenuItem mi = sender as MenuItem;
            PivotItem pi = pMainPivot.SelectedItem as PivotItem;

            if (pi == null)
            {
                return;
            }

            sCurrentName = pi.Header as string;
            if (sCurrentName == null)
            {
                return;
            }

            if (mi != null && mi.Tag is Feed)
            {
                if (sCurrentName == MiveRex.Resource.Feeds)
                {
                    App.MainView.UpdateFeed(mi.Tag as Feed, true);
                }

            }
            else
            {
                if (sCurrentName == MiveRex.Resource.Feeds)
                {
                    App.MainView.UpdateFeed(null, true);
                }
                else if (sCurrentName == MiveRex.Resource.All)
                {
                    // The update advice is shown once: the flag is cleared and saved right after
                    // the message, so later taps go straight to the fetch.
                    if (App.MainView.ShowUpdateAdvice == true)
                    {
                        MessageBox.Show(MiveRex.Resource.UpdateNotification);
                        App.MainView.ShowUpdateAdvice = false;
                        App.MainView.SaveSettings();
                    }

                    // A null token with -1 hints asks for a fresh first page rather than a
                    // continuation.
                    App.MainView.UpdateAllItems(null, -1, -1);
                }
                else if (sCurrentName == MiveRex.Resource.Unread)
                {
                    if (App.MainView.ShowUpdateAdvice == true)
                    {
                        MessageBox.Show(MiveRex.Resource.UpdateNotification);
                        App.MainView.ShowUpdateAdvice = false;
                        App.MainView.SaveSettings();
                    }

                    App.MainView.UpdateUnreadItems(null, -1, -1);
                }
                else if (sCurrentName == MiveRex.Resource.Starred)
                {
                    if (App.MainView.ShowUpdateAdvice == true)
                    {
                        MessageBox.Show(MiveRex.Resource.UpdateNotification);
                        App.MainView.ShowUpdateAdvice = false;
                        App.MainView.SaveSettings();
                    }

                    App.MainView.UpdateStarredItems(null, -1, -1);
                }
            }
        }

        private void abbAdd_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/AddFeed.xaml", UriKind.Relative));
        }

        private void miEdit_Click(object sender, EventArgs e)
        {
            EditMode = true;
        }

        private void miSettings_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/SettingsPage.xaml", UriKind.Relative));
        }

        private void miHelp_Click(object sender, EventArgs e)
        {
            if (App.MainView.GoogleReaderMode == true)
            {
                NavigationService.Navigate(new System.Uri("/BrarotecReaderHelp.xaml", System.UriKind.Relative));
            }
            else
            {
                NavigationService.Navigate(new Uri("/Help.xaml", UriKind.Relative));
            }
        }

        /// <summary>
        /// In GoogleReaderMode, the get-started button leads to settings, where the account is
        /// entered; otherwise it opens the add-feed page.
        /// </summary>
        private void GetStarted_Click(object sender, RoutedEventArgs e)
        {
            if (App.MainView.GoogleReaderMode == true)
            {
                miSettings_Click(this, e);
            }
            else
            {
                abbAdd_Click(this, e);
            }
        }

        /// <summary>
        /// The first row can't move up. The selection follows the moved feed, so row 3 becomes row
        /// 2 after MoveFeedUp.
        /// </summary>
        private void abbUp_Click(object sender, EventArgs e)
        {
            int iTemp = -1;

            if (FeedList.SelectedIndex != -1) // must check if not null due to possibly selecting the last remaining item to an empty list
            {
                if ((FeedList.SelectedIndex - 1 >= 0))
                {
                    iTemp = FeedList.SelectedIndex;

                    App.MainView.MoveFeedUp(FeedList.SelectedItem as Feed);
                    UpdateFeedList();

                    FeedList.SelectedIndex = iTemp - 1;
                }
            }
        }

        /// <summary>
        /// The last row can't move down; for example, with 5 rows, index 4 is refused and index 2
        /// moves to 3.
        /// </summary>
        private void abbDown_Click(object sender, EventArgs e)
        {
            int iTemp = -1;

            if (FeedList.SelectedIndex != -1) // must check if not null due to possibly selecting the last remaining item to an empty list
            {
                if ((FeedList.SelectedIndex + 1 < FeedList.Items.Count))
                {
                    iTemp = FeedList.SelectedIndex;

                    App.MainView.MoveFeedDown(FeedList.SelectedItem as Feed);
                    UpdateFeedList();

                    FeedList.SelectedIndex = iTemp + 1;
                }
            }
        }

        /// <summary>
        /// After moving the feed to the top, the selection goes to index 0 so it stays on the same
        /// feed.
        /// </summary>
        private void miTop_Click(object sender, EventArgs e)
        {
            if (FeedList.SelectedIndex != -1) // must check if not null due to possibly selecting the last remaining item to an empty list
            {
                App.MainView.MoveFeedTop(FeedList.SelectedItem as Feed);
                UpdateFeedList();

                FeedList.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Selects the last row, where the moved feed now sits; Items.Count is read after the move.
        /// </summary>
        private void miBottom_Click(object sender, EventArgs e)
        {
            if (FeedList.SelectedIndex != -1) // must check if not null due to possibly selecting the last remaining item to an empty list
            {
                App.MainView.MoveFeedBottom(FeedList.SelectedItem as Feed);
                UpdateFeedList();

                FeedList.SelectedIndex = FeedList.Items.Count - 1;
            }
        }

        private void abbDone_Click(object sender, EventArgs e)
        {
            EditMode = false;
        }

        /// <summary>
        /// Marks only the items currently held in the All or Unread list box, not items on pages
        /// not yet fetched. If confirmation is enabled and the user cancels, nothing changes. The
        /// Starred item never shows this button.
        /// </summary>
        private void abbMarkVisibleRead_Click(object sender, EventArgs e)
        {
            string sCurrentName = null;
            PivotItem pi = null;

            pi = pMainPivot.SelectedItem as PivotItem;
            if (pi == null)
            {
                return;
            }

            sCurrentName = pi.Header as string;
            if (string.IsNullOrEmpty(sCurrentName))
            {
                return;
            }

            if (App.MainView.ShowMarkVisibleReadConfirmation == true)
            {
                if (MessageBox.Show(MiveRex.Resource.MarkVisibleReadAreYouSure,
                        MiveRex.Resource.Confirm,
                        MessageBoxButton.OKCancel) != MessageBoxResult.OK)
                {
                    return;
                }
            }

            if (sCurrentName == MiveRex.Resource.All)
            {
                foreach (FeedItem fiItem in AllList.Items)
                {
                    fiItem.IsRead = true;
                }
            }
            else if (sCurrentName == MiveRex.Resource.Unread)
            {
                foreach (FeedItem fiItem in UnreadList.Items)
                {
                    fiItem.IsRead = true;
                }
            }

            // As for a single item marked read, the feeds page counts again when it loads.
            App.MainView.UpdateUnreadCountNeeded = true;
        }

        /// <summary>
        /// From a feed context menu, the sender is a MenuItem tagged with the Feed. A category is
        /// marked by name with id -1, a feed by its Id, and only on success are the feed's cached
        /// items cleared and its unread count set to 0. From the app bar, the sender is not a
        /// MenuItem, so everything is marked with (-1, null) and the result is not checked.
        /// </summary>
        private void abbMarkAllRead_Click(object sender, EventArgs e)
        {
            MenuItem mi = sender as MenuItem;
            Feed feedTag = null;

            if (mi != null)
            {
                feedTag = mi.Tag as Feed;

                if (feedTag == null)
                {
                    return;
                }

                if (feedTag.IsCategory == true)
                {
                    if (!App.MainView.MarkAllRead(-1, feedTag.Name))
                    {
                        return;
                    }
                }
                else
                {
                    if (!App.MainView.MarkAllRead(feedTag.Id, null))
                    {
                        return;
                    }
                }

                feedTag.ClearFeedItems();
                feedTag.SetUnreadCount(0);
            }
            else
            {
                App.MainView.MarkAllRead(-1, null);
            }
        }

        /// <summary>
        /// The target is the selected row in edit mode; failing that, it is the Feed tag of the
        /// context-menu entry. A category is removed by name and a feed by Id, each after its own
        /// confirmation. Cancelling leaves everything as it was.
        /// </summary>
        private void abbDelete_Click(object sender, EventArgs e)
        {
            Feed f = null;
            int iTemp = -1;
            string sMessage = null;
            MenuItem mi = sender as MenuItem;

            if (FeedList.SelectedIndex != -1) // must check if not null due to possibly selecting the last remaining item to an empty list
            {
                iTemp = FeedList.SelectedIndex;
                f = FeedList.SelectedItem as Feed;
            }
            else if (mi != null && mi.Tag is Feed)
            {
                f = mi.Tag as Feed;
            }

            if (f != null)
            {
                if (f.IsCategory == true)
                {
                    sMessage = string.Format(MiveRex.Resource.DeleteCategoryOK, f.Name);
                    if (MessageBox.Show(sMessage, MiveRex.Resource.DeleteFeed,
                                MessageBoxButton.OKCancel) != MessageBoxResult.OK)
                    {
                        return;
                    }

                    App.MainView.RemoveCategory(f.Name);
                }
                else
                {
                    sMessage = string.Format(MiveRex.Resource.DeleteFeedOK, f.Name);
                    if (MessageBox.Show(sMessage, MiveRex.Resource.DeleteFeed,
                                MessageBoxButton.OKCancel) != MessageBoxResult.OK)
                    {
                        return;
                    }

                    App.MainView.RemoveFeed(f.Id);
                }

                UpdateFeedList(); // if feed list is loaded, update it

                // Selection moves to the row above the deleted one: deleting row 3 selects row 2
                // if it still exists. Deleting row 0 leaves nothing selected, and a context-menu
                // delete sets no selection.
                if (iTemp != -1)
                {
                    if ((iTemp - 1 >= 0) && (iTemp - 1 < FeedList.Items.Count))
                    {
                        FeedList.SelectedIndex = iTemp - 1;
                    }
                }
            }

            // The prompt is refreshed here because deleting the last feed should bring the
            // get-started button back.
            if (App.MainView.GoogleReaderMode)
            {
                if ((App.MainView.GoogleReaderUser == null) || (App.MainView.GoogleReaderUser.Length == 0))
                {
                    btGetStarted.Visibility = Visibility.Visible;
                }
                else
                {
                    btGetStarted.Visibility = Visibility.Collapsed;
                }

                tbGetStarted.Text = MiveRex.Resource.GoogleReaderGetStarted;
            }
            else
            {
                if ((App.MainView.Feeds == null) || (App.MainView.Feeds.Count == 0))
                {
                    btGetStarted.Visibility = Visibility.Visible;
                }
                else
                {
                    btGetStarted.Visibility = Visibility.Collapsed;
                }

                tbGetStarted.Text = MiveRex.Resource.PleaseAddFeeds;
            }
        }

        /// <summary>
        /// Opens the store detail page for App.MarketplaceId; this entry only exists in trial mode.
        /// </summary>
        private void miBuy_Click(object sender, EventArgs e)
        {
            MarketplaceDetailTask mdtStoreTask = new MarketplaceDetailTask();

            mdtStoreTask.ContentIdentifier = App.MarketplaceId;
            mdtStoreTask.ContentType = MarketplaceContentType.Applications;
            mdtStoreTask.Show();
        }
        #endregion

        /// <summary>
        /// Runs as each pivot item finishes loading. The bar is rebuilt for every item; the data
        /// work waits until SelectedPage has been set at least once. Headers are compared here
        /// ignoring case, while UpdateApplicationBar matches them exactly.
        /// </summary>
        private void pMainPivot_LoadedPivotItem(object sender, PivotItemEventArgs e)
        {
            string sHeader = null;
            EvvevikDebug.Log("pMainPivot_LoadedPivotItem: Running...");

            UpdateApplicationBar();

            if (bPivotItemSet == false || pMainPivot == null || !(pMainPivot.SelectedItem is PivotItem))
            {
                return;
            }

            sHeader = ((PivotItem)pMainPivot.SelectedItem).Header as string;

            if (sHeader == null)
            {
                return;
            }

            EvvevikDebug.Log("pMainPivot_LoadedPivotItem: " + sHeader);
            if (MiveRex.Resource.Feeds.Equals(sHeader, StringComparison.InvariantCultureIgnoreCase))
            {
                // The display list is rebuilt when flagged, or when it is empty while feeds exist,
                // for example after the model was reloaded.
                if (App.MainView.UpdateDisplayFeedsNeeded == true || (App.MainView.DisplayFeeds.Count == 0 && App.MainView.Feeds.Count > 0))
                {
                    App.MainView.UpdateDisplayFeeds(App.MainView.UpdateSortedFeedsNeeded, false);
                    UpdateFeedList();
                }

                // With no feeds at all, an update is started; in GoogleReaderMode this fetches the
                // account's subscriptions when the model asks for it.
                if (App.MainView.Feeds.Count == 0 || ((App.MainView.GoogleReaderMode == true) && (App.MainView.GoogleReaderUpdateFeeds == true)))
                {
                    App.MainView.UpdateFeed(null, true);
                }

                if (App.MainView.UpdateUnreadCountNeeded == true)
                {
                    App.MainView.UpdateUnreadCount();
                }
            }
            else if (MiveRex.Resource.All.Equals(sHeader, StringComparison.InvariantCultureIgnoreCase))
            {
                // An empty model collection fetches its first page with an empty token and the
                // count saved at the last departure (-1 if none); the rows then arrive through
                // MainView_OnFeedCollectionUpdated. If the model already holds items but the list
                // box is empty, as on a newly built page, they are copied in model order before
                // statuses are refreshed.
                if (App.MainView.AllItems.Count == 0)
                {
                    App.MainView.UpdateAllItems(string.Empty, iAllItemsCount, -1);
                }
                else
                {
                    if (AllList.Items.Count == 0)
                    {
                        foreach (FeedItem fiItem in App.MainView.AllItems)
                        {
                            AllList.Items.Add(fiItem);
                        }
                    }

                    App.MainView.UpdateFeedItemStatuses("all");
                }
            }
            else if (MiveRex.Resource.Unread.Equals(sHeader, StringComparison.InvariantCultureIgnoreCase))
            {
                if (App.MainView.UnreadItems.Count == 0)
                {
                    App.MainView.UpdateUnreadItems(string.Empty, iUnreadItemsCount, -1);
                }
                else
                {
                    if (UnreadList.Items.Count == 0)
                    {
                        foreach (FeedItem fiItem in App.MainView.UnreadItems)
                        {
                            UnreadList.Items.Add(fiItem);
                        }
                    }

                    App.MainView.UpdateFeedItemStatuses("unread");
                }
            }
            else if (MiveRex.Resource.Starred.Equals(sHeader, StringComparison.InvariantCultureIgnoreCase))
            {
                if (App.MainView.StarredItems.Count == 0)
                {
                    App.MainView.UpdateStarredItems(string.Empty, iStarredItemsCount, -1);
                }
                else
                {
                    if (StarredList.Items.Count == 0)
                    {
                        foreach (FeedItem fiItem in App.MainView.StarredItems)
                        {
                            StarredList.Items.Add(fiItem);
                        }
                    }

                    App.MainView.UpdateFeedItemStatuses("starred");
                }
            }

            EvvevikDebug.Log("pMainPivot_LoadedPivotItem: Complete.");
        }

        /// <summary>
        /// Refreshes the get-started prompt with the same rule as DisplayFeeds_CollectionChanged.
        /// It then re-applies the stored pivot index, which also marks a page as chosen, so a pivot
        /// item loaded during the database work can do its loading. The rebuild and invalid-index
        /// completion events reuse this handler.
        /// </summary>
        private void FeedDatabase_OnImportComplete(object sender, EventArgs e)
        {
            EvvevikDebug.Log("FeedDatabase_OnImportComplete: Running...");
            if (App.MainView.GoogleReaderMode)
            {
                if ((App.MainView.GoogleReaderUser == null) || (App.MainView.GoogleReaderUser.Length == 0))
                {
                    btGetStarted.Visibility = Visibility.Visible;
                }
                else
                {
                    btGetStarted.Visibility = Visibility.Collapsed;
                }

                tbGetStarted.Text = MiveRex.Resource.GoogleReaderGetStarted;
            }
            else
            {
                if ((App.MainView.Feeds == null) || (App.MainView.Feeds.Count == 0))
                {
                    btGetStarted.Visibility = Visibility.Visible;
                }
                else
                {
                    btGetStarted.Visibility = Visibility.Collapsed;
                }

                tbGetStarted.Text = MiveRex.Resource.PleaseAddFeeds;
            }

            SelectedPage = iSelectedPage;
            EvvevikDebug.Log("FeedDatabase_OnImportComplete: Complete.");
        }

        private void FeedDatabase_OnDeleteInvalidIndexesComplete(object sender, RebuildIndexEventArgs e)
        {
            FeedDatabase_OnImportComplete(sender, e);
        }

        private void FeedDatabase_OnRebuildIndexComplete(object sender, RebuildIndexEventArgs e)
        {
            FeedDatabase_OnImportComplete(sender, e);
        }

        /// <summary>
        /// Finds the Update and Edit feed entries by their header text and turns them off for
        /// categories and on for feeds. Entries without a Feed tag keep their current state.
        /// </summary>
        private void ContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            ContextMenu cm = sender as ContextMenu;
            Feed fTag = null;

            if (cm == null)
            {
                return;
            }

            // Only do this on feed objects..
            foreach (MenuItem mi in cm.Items)
            {
                if ((mi.Header as string == MiveRex.Resource.Update) || (mi.Header as string == MiveRex.Resource.EditFeed))
                {
                    fTag = mi.Tag as Feed;
                    if (fTag != null)
                    {
                        if (fTag.IsCategory == true)
                        {
                            mi.IsEnabled = false;
                        }
                        else
                        {
                            mi.IsEnabled = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Depends on menu order: entry 0 toggles read and entry 1 toggles the star. Their labels
        /// are flipped to the opposite of the touched item's current state. With fewer than two
        /// entries, or no recorded article, the menu is left unchanged.
        /// </summary>
        private void FeedItemContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            ContextMenu cm = sender as ContextMenu;
            MenuItem miFirst = null,
                     miSecond = null;
            FeedItem fiItem = null;

            if (cm == null || cm.Items.Count < 2)
            {
                return;
            }

            miFirst = cm.Items[0] as MenuItem;
            if (miFirst == null)
            {
                return;
            }

            miSecond = cm.Items[1] as MenuItem;
            if (miSecond == null)
            {
                return;
            }

            if (lbiContextItem == null)
            {
                return;
            }

            if (!(lbiContextItem.Content is FeedItem))
            {
                return;
            }

            fiItem = lbiContextItem.Content as FeedItem;
            if (fiItem == null)
            {
                return;
            }

            if (fiItem.IsRead == true)
            {
                miFirst.Header = MiveRex.Resource.MarkUnread;
            }
            else
            {
                miFirst.Header = MiveRex.Resource.MarkReadButton;
            }

            if (fiItem.IsStarred)
            {
                miSecond.Header = MiveRex.Resource.UnpinItem;
            }
            else
            {
                miSecond.Header = MiveRex.Resource.PinItem;
            }
        }

        /// <summary>
        /// Toggles read state on the touched article and flags an unread recount, which the feeds
        /// item performs when it next loads.
        /// </summary>
        private void MarkRead_Click(object sender, RoutedEventArgs e)
        {
            FeedItem fiItem = null;

            if (lbiContextItem != null && lbiContextItem.Content is FeedItem)
            {
                fiItem = lbiContextItem.Content as FeedItem;
                if (fiItem != null)
                {
                    fiItem.IsRead = !fiItem.IsRead;
                    App.MainView.UpdateUnreadCountNeeded = true;
                }
            }
        }

        /// <summary>
        /// Toggles the star on the touched article. No recount is flagged, since the unread state
        /// is unchanged.
        /// </summary>
        private void AddStar_Click(object sender, RoutedEventArgs e)
        {
            FeedItem fiItem = null;

            if (lbiContextItem != null && lbiContextItem.Content is FeedItem)
            {
                fiItem = lbiContextItem.Content as FeedItem;
                if (fiItem != null)
                {
                    fiItem.IsStarred = !fiItem.IsStarred;
                }
            }
        }

        /// <summary>
        /// Opens the edit page for the tagged feed; a menu entry without a Feed tag does nothing.
        /// </summary>
        private void FeedSettings_Click(object sender, RoutedEventArgs e)
        {
            MenuItem mi = sender as MenuItem;
            Feed fTag = null;

            if (mi != null)
            {
                fTag = mi.Tag as Feed;
                if (fTag == null)
                {
                    return;
                }

                NavigationService.Navigate(new Uri("/EditFeedPage.xaml?FeedId=" + fTag.Id, UriKind.Relative));
            }
        }

        /// <summary>
        /// Hit-tests at the touch point in page coordinates and keeps the first ListBoxItem in the
        /// returned list. The field is reset first, so a touch outside any row leaves the context
        /// handlers with nothing to act on.
        /// </summary>
        private void FeedListBoxItem_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Point pMouseDownPosition = e.GetPosition(null);

            lbiContextItem = null;

            List<UIElement> lObjectsUnderMouse = (List<UIElement>)VisualTreeHelper.FindElementsInHostCoordinates(pMouseDownPosition, this);
            foreach (UIElement uie in lObjectsUnderMouse)
            {
                if (uie is ListBoxItem)
                {
                    lbiContextItem = (ListBoxItem)uie;
                    break;
                }
            }
        }

        /// <summary>
        /// A category tile links to the category page with its escaped name and unread count. A
        /// feed tile links to the feed page and, when ShowTileLatestArticle is on, also passes the
        /// title of the newest item whose Read bit in TagFlags is clear.
        /// </summary>
        private void PinToStart_Click(object sender, RoutedEventArgs e)
        {
            MenuItem mi = sender as MenuItem;
            Feed fTag = null;

            if (mi != null)
            {
                fTag = mi.Tag as Feed;
                if (fTag == null)
                {
                    return;
                }

                if (fTag.IsCategory == true)
                {
                    App.MainView.PinToStart(fTag.Name, "/CategoryPage.xaml?Category=" + Uri.EscapeDataString(fTag.Name),
                                        fTag.UnreadCount, null);
                }
                else
                {
                    FeedItem fiLatestUnreadItem = null;
                    if (App.MainView.ShowTileLatestArticle == true)
                    {
                        // Items are ordered newest first by Date, so FirstOrDefault gives the
                        // latest unread item, or null if all are read.
                        fiLatestUnreadItem = fTag.Items.OrderByDescending(i => i.Date).FirstOrDefault(i => ((i.TagFlags & TagMask.Read) == 0));
                    }

                    // With no unread item, or with the setting off, the tile gets null in place of
                    // a title.
                    if (fiLatestUnreadItem != null)
                    {
                        App.MainView.PinToStart(fTag.Name, "/FeedPage.xaml?FeedId=" + fTag.Id.ToString(),
                                            fTag.UnreadCount, fiLatestUnreadItem.Title);
                    }
                    else
                    {
                        App.MainView.PinToStart(fTag.Name, "/FeedPage.xaml?FeedId=" + fTag.Id.ToString(),
                                            fTag.UnreadCount, null);
                    }
                }
            }
        }
    }
}
