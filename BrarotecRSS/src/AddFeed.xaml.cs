/*
 * Shows a list of ways to add a feed and opens the page for the one the user picks. The option
 * labels come from Resource and are matched back by value when one is selected, so the list and
 * the selection handler must use the same Resource entries. On arrival the page checks
 * App.MainView.DoubleGoBack, which ImportGoogle sets after an import, so that control passes
 * straight back through this page to the one before it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;

using Evvevik.Diagnostics;
using MiveRex;

using System.Collections.Generic;

using BrarotecRSS.Syndication;

namespace BrarotecRSS
{
    public partial class AddFeed : PhoneApplicationPage
    {
        #region Declarations

        /// <summary>
        /// Option labels bound to lbAddListBox; the list is rebuilt on every Loaded event.
        /// </summary>
        private List<string> slOptions = new List<string>();

        #endregion

        #region Startup Code

        public AddFeed()
        {
            this.InitializeComponent();

            // Set the data context.
            this.DataContext = App.MainView;
        }

        /// <summary>
        /// OnNavigatedTo - React to the show sequence
        /// </summary>
        /// <param name="e"></param>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // ImportGoogle sets this flag and goes back after the user confirms an import, landing
            // here. Clearing it before GoBack means the next ordinary visit stays on this page. A
            // failed GoBack is only logged.
            if (App.MainView.DoubleGoBack)
            {
                // Check we are not already navigating away
                try
                {
                    App.MainView.DoubleGoBack = false;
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

        #endregion

        #region Event Handlers

        private void PhoneApplicationPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Clearing the selection lets the same option be picked again after returning from its
            // page. Doing so raises SelectionChanged with a null item, which the handler ignores.
            // Clearing slOptions keeps the options from doubling on each load.
            lbAddListBox.SelectedIndex = -1;
            slOptions.Clear();
            slOptions.Add(Resource.AddFeedManually);
            slOptions.Add(Resource.AddPopularFeeds);
            slOptions.Add(Resource.BrowseForFeed);
            slOptions.Add(Resource.SearchForFeed);
            slOptions.Add(Resource.ImportGoogleReader);
            slOptions.Add(Resource.ImportOPML);
            lbAddListBox.ItemsSource = slOptions;
        }

        private void lbAddListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string content = null;
            // Null when the selection was reset in PhoneApplicationPage_Loaded.
            if (lbAddListBox.SelectedItem == null)
            {
                return;
            }

            content = lbAddListBox.SelectedItem as string;
            if (content == Resource.AddFeedManually)
            {
                // The manual option opens the feed editor with FeedId -1; text matching no option
                // navigates nowhere.
                NavigationService.Navigate(new Uri("/EditFeedPage.xaml?FeedId=-1", UriKind.Relative));
            }
            else if (content == Resource.AddPopularFeeds)
            {
                NavigationService.Navigate(new Uri("/AddPopularFeed.xaml", UriKind.Relative));
            }
            else if (content == Resource.BrowseForFeed)
            {
                NavigationService.Navigate(new Uri("/FeedBrowser.xaml", UriKind.Relative));
            }
            else if (content == Resource.SearchForFeed)
            {
                NavigationService.Navigate(new Uri("/SearchForFeed.xaml", UriKind.Relative));
            }
            else if (content == Resource.ImportGoogleReader)
            {
                NavigationService.Navigate(new Uri("/ImportGoogle.xaml", UriKind.Relative));
            }
            else if (content == Resource.ImportOPML)
            {
                NavigationService.Navigate(new Uri("/ImportFeeds.xaml", UriKind.Relative));
            }
        }
        #endregion
    }
}
