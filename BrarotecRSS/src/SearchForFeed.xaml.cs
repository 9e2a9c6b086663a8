/*
 * Searches for feeds by keyword and lets the user pick which results to subscribe to. The search
 * button or Enter sends the escaped text to a feed-finder URL through FeedImport. The completion
 * handler moves the results onto the UI thread, pre-selects any whose URL is already subscribed,
 * and fills FoundFeeds. Tapping a result toggles its Selected flag; Save adds each selected feed
 * not yet subscribed to MainView and goes back, while Cancel just goes back. The search text and
 * result list are saved to page State on leaving and restored on return, so a tombstoned page
 * comes back with them.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using BrarotecRSS.Syndication;
using Microsoft.Phone.Shell;
using System.ComponentModel;
using System.Windows.Threading;
using System.Threading;
using System.Windows.Navigation;
using System.Collections.ObjectModel;
using Evvevik.Utilities.Controls;
using Evvevik.Diagnostics;
using MiveRex;

namespace BrarotecRSS
{
    public partial class SearchForFeed : PhoneApplicationPage, INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field for Searching; the property setter raises a notification only when the
        /// value actually changes.
        /// </summary>
        private bool bSearching = false;     
        /// <summary>
        /// Time at which the most recent search was started.
        /// </summary>
        private DateTime dtRequestStart = DateTime.Now;
        /// <summary>
        /// Both buttons are created once in UpdateApplicationBar and kept as fields, so their
        /// enabled state can be changed later.
        /// </summary>
        private ApplicationBarIconButton abbSave;
        private ApplicationBarIconButton abbCancel;

        public ObservableCollection<FeedProperties> FoundFeeds { get; set; }
        public bool Searching 
        {
            get { return bSearching; }
            private set 
            {
                if (bSearching != value)
                {
                    bSearching = value;
                    NotifyPropertyChanged("Searching");
                }
            }
        }

        /// <summary>
        /// DataContext is the page itself, so bindings resolve against its own properties such as
        /// FoundFeeds and Searching.
        /// </summary>
        public SearchForFeed()
        {
            EvvevikDebug.Log("SearchForFeed: Running...");

            DataContext = this;
            InitializeComponent();
            UpdateApplicationBar();

            FoundFeeds = new ObservableCollection<FeedProperties>();
            tbSearch.Focus();

            Searching = false;

            EvvevikDebug.Log("AddPopularFeed: Complete.");      
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            // Clearing the selection lets a tap on any item raise SelectionChanged, because the
            // list is used for toggling rather than for holding a selection.
            lbFoundFeeds.SelectedIndex = -1;

            string sSavedText;
            // Restores the text and results saved by OnNavigatedFrom; each value replaces the
            // current one only when it is present in State.
            if (Tombstone.GetStateSetting("SearchText", State, out sSavedText))
            {
                tbSearch.Text = sSavedText;
            }

            ObservableCollection<FeedProperties> oSavedFoundFeeds;
            if (Tombstone.GetStateSetting("FoundFeeds", State, out oSavedFoundFeeds))
            {
                FoundFeeds = oSavedFoundFeeds;
            }

            // Save is enabled only when there are results to pick from.
            if (FoundFeeds.Count > 0)
            {
                abbSave.IsEnabled = true;          
            }
            else
            {
                abbSave.IsEnabled = false;            
            }
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            Tombstone.SaveStateSetting("SearchText", State, tbSearch.Text);
            Tombstone.SaveStateSetting("FoundFeeds", State, FoundFeeds);

            base.OnNavigatedFrom(e);
        }

        private void UpdateApplicationBar()
        {
            // The bar and buttons are built only the first time; later calls clear it and re-add
            // the same two buttons with the menu disabled.
            if (ApplicationBar == null)
            {
                ApplicationBar = new ApplicationBar();

                abbSave = new ApplicationBarIconButton(new Uri("/Images/appbar.save.png", UriKind.Relative));
                abbSave.Text = Resource.Save;
                abbSave.Click += new EventHandler(abbSave_Click);

                abbCancel = new ApplicationBarIconButton(new Uri("/Images/appbar.cancel.png", UriKind.Relative));
                abbCancel.Text = Resource.Cancel;
                abbCancel.Click += new EventHandler(abbCancel_Click);
            }

            ApplicationBar.Buttons.Clear();
            ApplicationBar.MenuItems.Clear();
            ApplicationBar.IsMenuEnabled = false;

            ApplicationBar.Buttons.Add(abbSave);
            ApplicationBar.Buttons.Add(abbCancel);         
        }

        private void lbFoundFeeds_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Each tapped item flips its Selected flag. Resetting SelectedIndex to -1 lets the
            // same item be tapped again to flip it back, and Save becomes enabled once any item is
            // tapped.
            foreach (FeedProperties oFeed in e.AddedItems)
            {
                oFeed.Selected = !oFeed.Selected;
            }

            lbFoundFeeds.SelectedIndex = -1;
            abbSave.IsEnabled = true;
        }

        private void btSearch_Click(object sender, RoutedEventArgs e)
        {
            FeedImport fiImport = new FeedImport();

            // Blank or whitespace-only input shows a prompt, and no request is made.
            string sSearchText = tbSearch.Text.Trim();
            if (string.IsNullOrEmpty(sSearchText))
            {
                System.Windows.MessageBox.Show(Resource.PleaseEnterSearchString);
                return;
            }

            Searching = true;
            // Save stays disabled while a search runs, and earlier results are cleared before the
            // request.
            abbSave.IsEnabled = false;

            dtRequestStart = DateTime.Now;
            FoundFeeds.Clear();

            // The text is percent-escaped because it is appended as the q query value.
            sSearchText = Uri.EscapeDataString(sSearchText);

            // Each search uses a new FeedImport with its own completion handler.
            fiImport.FeedImportComplete += new FeedImportCompleteHandler(fiImport_FeedImportComplete);

            // A French UI culture selects a different default host. In both cases the
            // BRAROTECRSS_GOOGLE environment variable, when set, replaces the host, and the path
            // and query stay the same.
            if (System.Threading.Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName == "fr")
            {
                fiImport.Import((Environment.GetEnvironmentVariable("BRAROTECRSS_GOOGLE") ?? "http://www.google.fr") + "/reader/api/0/feed-finder?output=atom&q=" + sSearchText, true);
            }
            else
            {
                fiImport.Import((Environment.GetEnvironmentVariable("BRAROTECRSS_GOOGLE") ?? "http://www.google.com") + "/reader/api/0/feed-finder?output=atom&q=" + sSearchText, true);
            }
        }

        private void tbSearch_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter in the search box runs the same path as the search button.
            if (e.Key == Key.Enter)
            {
                btSearch_Click(sender, e);
            }
        }

        /// <summary>
        /// Timeouts, errors and the found feeds are shown through the Dispatcher because this
        /// handler may run off the UI thread. Searching is cleared on every path, including failure.
        /// </summary>
        private void fiImport_FeedImportComplete(object sender, FeedImportCompleteEventArgs e)
        {
            if (e.Cancelled)
            {
                this.Dispatcher.BeginInvoke(delegate()
                {
                    System.Windows.MessageBox.Show(Resource.SearchTimeout);
                });
            }
            else if (e.Error != null)
            {
                this.Dispatcher.BeginInvoke(delegate()
                {
                    System.Windows.MessageBox.Show(Resource.SearchError);
                });
            }
            else
            {
                this.Dispatcher.BeginInvoke(delegate()
                {
                    // A result whose URL matches an existing subscription is marked selected
                    // before it is added, so already subscribed feeds show as checked.
                    foreach (FeedProperties feedFound in e.Feeds)
                    {
                        SelectSubscribed(feedFound);
                        FoundFeeds.Add(feedFound);
                    }

                    NotifyPropertyChanged("FoundFeeds");               
                });
            }

            // Runs on the handler's own thread, possibly before the delegates queued above have
            // run.
            Searching = false;
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        /// Send notification a property has changed
        private void NotifyPropertyChanged(String sProperty)
        {
            // The event is raised through the Dispatcher, so listeners get it on the UI thread
            // even when the property was set from a background callback; with no listeners,
            // nothing is queued.
            if (null != PropertyChanged)
            {
                this.Dispatcher.BeginInvoke(delegate() { PropertyChanged(this, new PropertyChangedEventArgs(sProperty)); });
            }
        }

        #endregion

        /// <summary>
        /// Scans the subscribed feeds linearly, comparing URLs case-insensitively; it only ever
        /// sets Selected to true and never clears it.
        /// </summary>
        internal static void SelectSubscribed(FeedProperties feedFound)
        {
            foreach (Feed feedSubscribed in App.MainView.Feeds)
            {
                if (feedSubscribed.Url.Equals(feedFound.FeedUrl, StringComparison.OrdinalIgnoreCase))
                {
                    feedFound.Selected = true;
                    break;
                }
            }
        }

        /// <summary>
        /// Only entries with Selected true are considered. Each is skipped if a subscribed feed
        /// already has the same URL ignoring case, so pre-selected existing subscriptions are not
        /// added again. New feeds take the category currently selected in MainView.
        /// </summary>
        internal static void AddSelectedFeeds(IEnumerable<FeedProperties> ieFeeds)
        {
            bool bFound;

            foreach (FeedProperties feedProperties in ieFeeds)
            {
                if (feedProperties.Selected == true)
                {
                    bFound = false;

                    foreach (Feed feedOld in App.MainView.Feeds)
                    {
                        if (feedOld.Url.Equals(feedProperties.FeedUrl, StringComparison.OrdinalIgnoreCase))
                        {
                            bFound = true;
                            break;
                        }
                    }

                    if (bFound == false)
                    {
                        Feed feed = new Feed();

                        feed.Name = feedProperties.Name;
                        feed.Url = feedProperties.FeedUrl;
                        feed.CategoryName = App.MainView.SelectedCategory;

                        App.MainView.AddFeed(feed, true, true, false, true);
                    }
                }
            }
        }

        private void abbSave_Click(object sender, EventArgs e)
        {
            EvvevikDebug.Log("SearchForFeed: Save...");

            AddSelectedFeeds(FoundFeeds);

            try
            {
                // DoubleGoBack is set on the shared view model before going back, even when
                // CanGoBack is false.
                App.MainView.DoubleGoBack = true;

                if (NavigationService.CanGoBack)
                {
                    NavigationService.GoBack();
                }
            }
            catch (InvalidOperationException ex)
            {
                EvvevikDebug.Log("Navigation Exception - " + ex.ToString());
            }

            EvvevikDebug.Log("SearchForFeed: Save.");
        }

        private void abbCancel_Click(object sender, EventArgs e)
        {
            // Cancel adds nothing and leaves DoubleGoBack untouched.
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
        }
    }
}
