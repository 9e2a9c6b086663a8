namespace BrarotecRSS
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using Microsoft.Phone.Controls;
    using Microsoft.Phone.Shell;
    using Rds.Diagnostics;
    using Rds.Utilities.Controls;
    using BrarotecRSS.Syndication;
    using MiveRex;

    /// <summary>
    /// The main Feed Category-view page.  This is where users see the list of RSS feeds they're already
    /// subscribed to. 
    /// </summary>
    public partial class CategoryPage : PhoneApplicationPage
    {
        //
        //  Fields:
        //

        private bool bEditMode;
        private ApplicationBarIconButton abbAdd;
        private ApplicationBarIconButton abbUpdate;
        private ApplicationBarIconButton abbUp;
        private ApplicationBarIconButton abbDown;
        private ApplicationBarIconButton abbDone;
        private ApplicationBarIconButton abbDelete;
        private ApplicationBarIconButton abbMarkAllRead;
        private ApplicationBarMenuItem miEdit;
        private ApplicationBarMenuItem miTop;
        private ApplicationBarMenuItem miBottom;

        //
        //  Properties:
        //
        
        /// <summary>
        /// Indicates whether or not this page is in edit-feed mode.
        /// </summary>
        private bool EditMode
        {
            get { return this.bEditMode; }
            set
            {
                if (this.bEditMode != value)
                {
                    // The field is set before UpdateApplicationBar runs, because that method reads
                    // bEditMode to choose which buttons to show.
                    this.bEditMode = value;

                    // De-select items
                    this.FeedList.SelectedItem = null;
                    this.UpdateApplicationBar();
                    for (int i = 0; i < this.FeedList.Items.Count; ++i)
                    {
                        // ContainerFromIndex returns null for rows that have no generated
                        // container yet. Those rows are skipped and have no selection state to
                        // clear.
                        ListBoxItem item = this.FeedList.ItemContainerGenerator.ContainerFromIndex(i) as ListBoxItem;
                        if (item != null)
                        {
                            item.IsSelected = false;
                        }
                    }

                    if (this.bEditMode == true)
                    {
                        // If the style resource is missing, the list keeps its current container
                        // style rather than getting a null style.
                        Style style = Application.Current.Resources["ListBoxItemStretchWithSelection"] as Style;
                        if (style != null)
                        {
                            this.FeedList.ItemContainerStyle = style;
                        }
                    }
                    else
                    {
                        Style style = Application.Current.Resources["ListBoxItemStretch"] as Style;
                        if (style != null)
                        {
                            this.FeedList.ItemContainerStyle = style;
                        }
                    }
                }
            }
        }
        //
        //  Constructors:
        //
        
        /// <summary>
        /// Initializes a new instance of the CategoryPage class.
        /// </summary>
        public CategoryPage()
        {
            RdsDebug.Log("CategoryPage.CategoryPage: Running...");

            this.InitializeComponent();
            
            RdsDebug.Log("CategoryPage.CategoryPage: Complete.");
        }

        //
        //  Event Handlers/Overrides:
        //

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            // Local members
            int iSelectedFeedIndex = -1;
            // This local shadows the field. It holds only the restored value until it is applied
            // through the EditMode setter further down.
            bool bEditMode = false;
            string strSelectedCategory = null;

            RdsDebug.Log("CategoryPage.OnNavigatedTo: Running...");
            base.OnNavigatedTo(e);

            // Set default value of UI
            this.FeedList.SelectedIndex = -1;
            // A feed deleted from EditFeedPage opened here asks for a second step back that only
            // AddFeed or FeedPage would take; this page is the end of it.
            App.MainView.DoubleGoBack = false;

            // Subscribe to the main view events
            App.MainView.PropertyChanged += MainView_PropertyChanged;
            // Both handlers are removed again in OnNavigatedFrom. That pairing stops a handler
            // from being added once more on every return to the page.
            App.MainView.OnFeedCollectionUpdated += MainView_OnFeedCollectionUpdated;

            // Set the page DataContext property to the View Model.
            if (this.DataContext == null)
            {
                // The DataContext is only assigned when empty, so a page instance that is
                // navigated to again keeps its existing context.
                this.DataContext = App.MainView;
            }

            // Get variables from tombstone state
            if (Tombstone.GetStateSetting<string>("CatPageSelectedCategory", this.State, out strSelectedCategory) == false)
            {
                // Try grabbing it from the query string
                base.NavigationContext.QueryString.TryGetValue("Category", out strSelectedCategory);
            }

            // Set the category name
            App.MainView.SelectedCategory = strSelectedCategory;

            // Get the edit mode and feed index variables from tombstoning
            Tombstone.GetStateSetting("CatPageEditMode", this.State, out bEditMode);
            if(Tombstone.GetStateSetting("CatPageFeedIndex", this.State, out iSelectedFeedIndex) == true)
            {
                FeedList.SelectedIndex = iSelectedFeedIndex;
            }

            // Restore the scroll position
            Tombstone.GetScrollPosition(this.FeedList, "CatPageScrollOffset", this.State);

            // Force UI into a valid state
            if (App.MainView.UpdateDisplayFeedsNeeded == true)
            {
                // DisplayFeeds has to be current before UpdateFeedList below copies it into the
                // list.
                App.MainView.UpdateDisplayFeeds(App.MainView.UpdateSortedFeedsNeeded, true);
            }

            // If feeds are empty or Google Reader mode has been changed, force the user to update
            // feeds to dump them into the UI
            if (App.MainView.Feeds.Count == 0 ||
                (App.MainView.GoogleReaderMode == true && App.MainView.GoogleReaderUpdateFeeds == true))
            {
                // Update the category feeds with no wait set to true. 
                App.MainView.UpdateFeed(null, true);
            }

            // Update unread count
            if (App.MainView.UpdateUnreadCountNeeded == true)
            {
                App.MainView.UpdateUnreadCount();
            }

            // Sync UI with state
            this.UpdateFeedList();

            // Update the application bar
            if (bEditMode == true)
            {
                // The setter only acts when the value changes. A new page starts with the field
                // false, so assigning true here rebuilds the bar in edit layout.
                this.EditMode = true;
            }
            else
            {
                // Outside edit mode the setter would do nothing, so the bar is built directly.
                this.UpdateApplicationBar();
            }

            RdsDebug.Log("CategoryPage.OnNavigatedTo: Complete.");
        }

        /// <summary>
        /// Updates the related UI, breathes new life into the list of dispalyed feeds. 
        /// </summary>
        private void UpdateFeedList()
        {
            // Clear display
            this.FeedList.Items.Clear();

            // Add back the sorted items in order
            foreach (Feed feed in App.MainView.DisplayFeeds)
            {
                this.FeedList.Items.Add(feed);
            }
        }

        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            // Save the scroll position
            Tombstone.SaveScrollPosition(this.FeedList, "CatPageScrollOffset", this.State);

            // State variables
            Tombstone.SaveStateSetting("CatPageSelectedCategory", this.State, App.MainView.SelectedCategory);
            Tombstone.SaveStateSetting("CatPageEditMode", this.State, this.bEditMode);
            Tombstone.SaveStateSetting("CatPageFeedIndex", this.State, this.FeedList.SelectedIndex);

            // Unsubscribe to the main view events
            App.MainView.PropertyChanged -= MainView_PropertyChanged;
            App.MainView.OnFeedCollectionUpdated -= MainView_OnFeedCollectionUpdated;

            base.OnNavigatedFrom(e);            
        }

        /// <summary>
        /// Updates the state of the application bar.
        /// </summary>
        private void UpdateApplicationBar()
        {
            if (this.ApplicationBar == null)
            {
                // The bar and its buttons are created once per page instance. Later calls only
                // swap which of them are shown.
                this.ApplicationBar = new ApplicationBar();

                // Init the update button
                this.abbUpdate = new ApplicationBarIconButton();
                this.abbUpdate.IconUri = new Uri("/Images/appbar.update.png", UriKind.Relative);
                this.abbUpdate.Text = Resource.Update;
                this.abbUpdate.IsEnabled = !App.MainView.Loading;
                this.abbUpdate.Click += new EventHandler(abbUpdate_Click);

                // Init the mark all read button
                this.abbMarkAllRead = new ApplicationBarIconButton();
                this.abbMarkAllRead.IconUri = new Uri("/Images/appbar.markallread.png", UriKind.Relative);
                this.abbMarkAllRead.Text = Resource.AllReadButton;
                this.abbMarkAllRead.Click += new EventHandler(abbMarkAllRead_Click);

                // Init the add button
                this.abbAdd = new ApplicationBarIconButton();
                this.abbAdd.IconUri = new Uri("/Images/appbar.add.png", UriKind.Relative);
                this.abbAdd.Text = Resource.AddFeeds;
                this.abbAdd.Click += new EventHandler(abbAdd_Click);


                // Init the delete button
                this.abbDelete = new ApplicationBarIconButton();
                this.abbDelete.IconUri = new Uri("/Images/appbar.delete.png", UriKind.Relative);
                this.abbDelete.Text = Resource.DeleteFeed;
                this.abbDelete.Click += new EventHandler(abbDelete_Click);

                // Init the done button
                this.abbDone = new ApplicationBarIconButton();
                this.abbDone.IconUri = new Uri("/Images/appbar.save.png", UriKind.Relative);
                this.abbDone.Text = Resource.Save;
                this.abbDone.Click += new EventHandler(abbDone_Click);

                // Init the edit feeds menu item
                this.miEdit = new ApplicationBarMenuItem();
                this.miEdit.Text = Resource.ArrangeFeeds;
                this.miEdit.Click += new EventHandler(miEdit_Click);

                // Google reader mode the edit buttons don't apply, since we'll be letting syncing take
                // care of the ordering for us. 
                if (App.MainView.GoogleReaderMode == false)
                {
                    // Init the up button
                    this.abbUp = new ApplicationBarIconButton();
                    this.abbUp.IconUri = new Uri("/Images/appbar.moveup.png", UriKind.Relative);
                    this.abbUp.Text = Resource.MoveUp;
                    this.abbUp.Click += new EventHandler(abbUp_Click);

                    // Init the down button
                    this.abbDown = new ApplicationBarIconButton();
                    this.abbDown.IconUri = new Uri("/Images/appbar.movedown.png", UriKind.Relative);
                    this.abbDown.Text = Resource.MoveDown;
                    this.abbDown.Click += new EventHandler(abbDown_Click);

                    // Init the move-to-top menu item
                    this.miTop = new ApplicationBarMenuItem();
                    this.miTop.Text = Resource.MoveToTop;
                    this.miTop.Click += new EventHandler(miTop_Click);

                    // Init the move-to-bottom menu item
                    this.miBottom = new ApplicationBarMenuItem();
                    this.miBottom.Text = Resource.MoveToBottom;
                    this.miBottom.Click += new EventHandler(miBottom_Click);
                }

                // Might aswell turn the menu on
                this.ApplicationBar.IsMenuEnabled = true;
            }

            // Reset the buttons
            this.ApplicationBar.Buttons.Clear();
            this.ApplicationBar.MenuItems.Clear();

            if (bEditMode == true)
            {
                // Google reader mode the edit buttons don't apply, since we'll be letting syncing take
                // care of the ordering for us. 
                if (App.MainView.GoogleReaderMode == false)
                {
                    this.ApplicationBar.Buttons.Add(this.abbUp);
                    this.ApplicationBar.Buttons.Add(this.abbDown);
                }
                this.ApplicationBar.Buttons.Add(this.abbDelete);
                this.ApplicationBar.Buttons.Add(this.abbDone);

                // Google reader mode the edit buttons don't apply, since we'll be letting syncing take
                // care of the ordering for us. 
                if (App.MainView.GoogleReaderMode == false)
                {
                    this.ApplicationBar.MenuItems.Add(this.miTop);
                    this.ApplicationBar.MenuItems.Add(this.miBottom);
                }
            }
            else
            {
                // If we're in google reader mode, don't show the add button, since we're displaying all
                // the user's google reader subscriptions. 
                if (App.MainView.GoogleReaderMode == false)
                {
                    this.ApplicationBar.Buttons.Add(this.abbAdd);
                }
                this.ApplicationBar.Buttons.Add(this.abbMarkAllRead);
                this.ApplicationBar.Buttons.Add(this.abbUpdate);

                // The Loading state may have changed while the button was off the bar, so it is
                // resynced each time the bar is rebuilt.
                this.abbUpdate.IsEnabled = !App.MainView.Loading;

                // Google reader mode the edit buttons don't apply, since we'll be letting syncing take
                // care of the ordering for us. 
                if (App.MainView.GoogleReaderMode == false)
                {
                    this.ApplicationBar.MenuItems.Add(this.miEdit);
                }
            }

            // Make sure it displays
            this.ApplicationBar.IsVisible = true;
        }

        /// <summary>
        /// Handle when properties are changed for the main view. 
        /// </summary>
        private void MainView_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Update the application bar
            if (e.PropertyName == "Loading" && this.abbUpdate != null)
            {
                this.abbUpdate.IsEnabled = !App.MainView.Loading;
            }
        }

        /// <summary>
        /// Handles when the feed list changes.
        /// </summary>
        private void MainView_OnFeedCollectionUpdated(object sender, FeedItemListUpdated e)
        {
        }

        private void FeedList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Feed selectedFeed = null;

            // Resetting SelectedIndex to -1 after navigating raises this event again. The -1 check
            // ends that second call. In edit mode a tap only selects the row for moving or
            // deleting.
            if (this.FeedList.SelectedIndex == -1 || this.bEditMode == true)
            {
                return;
            }

            selectedFeed = this.FeedList.SelectedItem as Feed;
            if (selectedFeed == null)
            {
                return;
            }

            // Navigate to the new page
            NavigationService.Navigate(new Uri("/FeedPage.xaml?FeedId=" + selectedFeed.Id, UriKind.Relative));

            // Reset selected item, without doing this, after navigating back, the selection will still be set
            this.FeedList.SelectedIndex = -1;
        }

        private void btToMain_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // GoBack is only tried when there is a back entry, and a navigation exception is
                // logged rather than allowed to escape the click handler.
                if (this.NavigationService.CanGoBack == true)
                {
                    this.NavigationService.GoBack();
                }
            }
            catch (InvalidOperationException exp)
            {
                RdsDebug.Log("Navigation Exception - " + exp.ToString());
            }
        }

        private void abbUpdate_Click(object sender, EventArgs e)
        {
            // An application bar button is not a MenuItem, so from the bar this is null and all
            // feeds are updated. Only a context menu item tagged with a Feed updates that one
            // feed.
            MenuItem miSender = sender as MenuItem;

            if (miSender != null && miSender.Tag is Feed)
            {
                App.MainView.UpdateFeed(miSender.Tag as Feed, true);
            }
            else
            {
                App.MainView.UpdateFeed(null, true);
            }
        }

        private void abbAdd_Click(object sender, EventArgs e)
        {
            this.NavigationService.Navigate(new Uri("/AddFeed.xaml", UriKind.Relative));
        }

        private void miEdit_Click(object sender, EventArgs e)
        {
            this.EditMode = true;
        }

        private void abbUp_Click(object sender, EventArgs e)
        {
            int selectedIndex = -1;

            // Invalid situation
            if (this.FeedList.SelectedIndex == -1 || (this.FeedList.SelectedIndex - 1) < 0)
            {
                return;
            }

            // Move the feed up
            selectedIndex = this.FeedList.SelectedIndex;
            // The index is captured before the list is rebuilt, because UpdateFeedList clears the
            // list and its selection.
            App.MainView.MoveFeedUp(this.FeedList.SelectedItem as Feed);

            // Force refresh of UI
            UpdateFeedList();

            // Reset selection to reflect change in position
            FeedList.SelectedIndex = selectedIndex - 1;
        }

        private void abbDown_Click(object sender, EventArgs e)
        {
            int selectedIndex = -1;

            // No item selected
            if (this.FeedList.SelectedIndex == -1 || this.FeedList.SelectedIndex + 1 >= this.FeedList.Items.Count)
            {
                return;
            }

            // Move the feed down
            selectedIndex = this.FeedList.SelectedIndex;
            App.MainView.MoveFeedDown(this.FeedList.SelectedItem as Feed);

            // Force refresh of UI
            this.UpdateFeedList();

            // Reset seletion to reflect change in position
            this.FeedList.SelectedIndex = selectedIndex + 1;
        }

        private void miTop_Click(object sender, EventArgs e)
        {
            // No item selected
            if (this.FeedList.SelectedIndex == -1)
            {
                return;
            }

            // Move the feed to the top
            App.MainView.MoveFeedTop(this.FeedList.SelectedItem as Feed);

            // Force refresh of UI
            this.UpdateFeedList();

            // Reset selection to reflect change in position
            this.FeedList.SelectedIndex = 0;   
        }

        private void miBottom_Click(object sender, EventArgs e)
        {
            // No item selected
            if (FeedList.SelectedIndex == -1)
            {
                return;
            }

            // Move the feed to the bottom
            App.MainView.MoveFeedBottom(this.FeedList.SelectedItem as Feed);

            // Force refresh of UI
            this.UpdateFeedList();

            // Reset selection to reflect change in position
            this.FeedList.SelectedIndex = this.FeedList.Items.Count - 1; 
        }

        private void abbDone_Click(object sender, EventArgs e)
        {
            this.EditMode = false;
        }

        private void abbMarkAllRead_Click(object sender, EventArgs e)
        {
            // When invoked from the application bar the sender is not a MenuItem, so the else
            // branch marks every feed read.
            MenuItem miSender = sender as MenuItem;
            Feed feedToRead = null;

            if (miSender != null)
            {
                feedToRead = miSender.Tag as Feed;
                // A context menu item without a Feed tag does nothing.
                if (feedToRead == null)
                {
                    return;
                }

                // Check if this is a category
                if (feedToRead.IsCategory == true)
                {
                    // If so, mark the whole category read
                    if (!App.MainView.MarkAllRead(-1, feedToRead.Name))
                    {
                        return;
                    }
                }
                else
                {
                    // Mark this feed all read
                    if (!App.MainView.MarkAllRead(feedToRead.Id, null))
                    {
                        return;
                    }
                }
                // The local feed object is emptied and zeroed as well, so its row shows no unread
                // items straight away.
                feedToRead.ClearFeedItems();
                feedToRead.SetUnreadCount(0);
            }
            else
            {
                // -1 with a null name applies to all feeds.
                App.MainView.MarkAllRead(-1, null);
            }
        }

        private void abbDelete_Click(object sender, EventArgs e)
        {
            Feed toRemove = null;
            int iOldIndex = -1;
            string strMessage = null;
            MenuItem miSender = sender as MenuItem;

            // A row selected in the list takes priority over the item a context menu was opened
            // on.
            if (this.FeedList.SelectedIndex != -1)
            {
                // Only deletes from a selected row record an index, so a delete from the context
                // menu never reselects a row.
                iOldIndex = this.FeedList.SelectedIndex;
                toRemove = this.FeedList.SelectedItem as Feed;
            }
            else if (miSender != null && miSender.Tag is Feed)
            {                
                toRemove = miSender.Tag as Feed;
            }
            
            if (toRemove != null)
            {
                if (toRemove.IsCategory == true)
                {
                    strMessage = String.Format(Resource.DeleteCategoryOK, toRemove.Name);
                    // Anything other than OK, including dismissing the box, leaves the feed list
                    // unchanged.
                    if (MessageBox.Show(strMessage, Resource.DeleteFeed, MessageBoxButton.OKCancel) != MessageBoxResult.OK)
                    {
                        return;
                    }

                    // A category is removed by its category name, while a single feed is removed
                    // by its Id.
                    App.MainView.RemoveCategory(toRemove.CategoryName);
                }
                else
                {
                    strMessage = String.Format(Resource.DeleteFeedOK, toRemove.Name);
                    if (MessageBox.Show(strMessage, Resource.DeleteFeed, MessageBoxButton.OKCancel) != MessageBoxResult.OK)
                    {
                        return;
                    }

                    App.MainView.RemoveFeed(toRemove.Id);
                }
                
                // Update UI
                this.UpdateFeedList();

                // Reset the index for the user
                if (iOldIndex != -1 &&
                    (iOldIndex - 1) >= 0 &&
                    (iOldIndex - 1) < this.FeedList.Items.Count)
                {
                    this.FeedList.SelectedIndex = iOldIndex - 1;
                }
            }            
        }

        private void FeedSettings_Click(object sender, RoutedEventArgs e)
        {
            MenuItem senderItem = sender as MenuItem;
            Feed selectedFeed = null;

            if (senderItem != null)
            {
                // The menu item's Tag carries the feed the menu was opened on. An untagged item
                // does nothing.
                selectedFeed = senderItem.Tag as Feed;
                if (selectedFeed == null)
                {
                    return;
                }

                // Navigate to the new page
                NavigationService.Navigate(new Uri("/EditFeedPage.xaml?FeedId=" + selectedFeed.Id, UriKind.Relative));
            }
        }

        private void ContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            ContextMenu senderMenu = sender as ContextMenu;
            Feed senderFeed = null;

            if (senderMenu == null)
            {
                return;
            }

            // Grab feed item for tagging
            foreach (MenuItem item in senderMenu.Items)
            {
                // Menu items are recognised by comparing header text with the resource strings.
                // Renaming either one means that item is no longer enabled or disabled here.
                if ((item.Header as string == Resource.Update) || (item.Header as string == Resource.EditFeed))
                {
                    senderFeed = item.Tag as Feed;
                    if (senderFeed != null)
                    {
                        // Categories have neither update nor edit actions, so these items are
                        // disabled for them and enabled again for ordinary feeds, because the menu
                        // may be reused.
                        if (senderFeed.IsCategory)
                        {
                            // We can't use update when we're selecting a category or edit a category
                            item.IsEnabled = false;
                        }
                        else
                        {
                            // Enable the update and edit feed for this feed
                            item.IsEnabled = true;
                        }
                    }
                }
            }
        }
    }
}
