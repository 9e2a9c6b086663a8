using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using BrarotecRSS.Syndication;
using Evvevik.Diagnostics;
using MiveRex;

namespace BrarotecRSS
{
    public partial class AddPopularFeed : PhoneApplicationPage
    {
        private ApplicationBarIconButton abbSave;
        private ApplicationBarIconButton abbCancel;

        /// <summary>
        /// The feeds offered, read from the OPML list that ships inside the app.
        /// </summary>
        public List<FeedProperties> PopularFeeds { get; private set; }

        /// <summary>
        /// The list is read and the subscribed feeds are ticked before InitializeComponent, so the
        /// PopularFeeds binding finds it filled.
        /// </summary>
        public AddPopularFeed()
        {
            EvvevikDebug.Log("AddPopularFeed: Running...");

            PopularFeeds = ReadPopularFeeds();

            // A feed already subscribed to is shown ticked.
            foreach (FeedProperties feedPopular in PopularFeeds)
            {
                SearchForFeed.SelectSubscribed(feedPopular);
            }

            DataContext = this;
            InitializeComponent();
            UpdateApplicationBar();

            EvvevikDebug.Log("AddPopularFeed: Complete.");
        }

        /// <summary>
        /// Reads the embedded PopularFeeds.opml with FeedImport.ImportOpml.
        /// </summary>
        private static List<FeedProperties> ReadPopularFeeds()
        {
            using (Stream stOpml = typeof(AddPopularFeed).Assembly.GetManifestResourceStream("BrarotecRSS.PopularFeeds.opml"))
            using (StreamReader srOpml = new StreamReader(stOpml))
            {
                return FeedImport.ImportOpml(srOpml.ReadToEnd());
            }
        }

        /// <summary>
        /// The selection is reset so that coming back to the page does not toggle an item.
        /// </summary>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            lbPopularFeeds.SelectedIndex = -1;
        }

        private void UpdateApplicationBar()
        {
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

        /// <summary>
        /// A tap flips the row's tick; the selection is then cleared so the same row can be tapped
        /// again. Clearing it raises this event again with no added items, which does nothing.
        /// </summary>
        private void lbPopularFeeds_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            foreach (FeedProperties oFeed in e.AddedItems)
            {
                oFeed.Selected = !oFeed.Selected;
            }

            lbPopularFeeds.SelectedIndex = -1;
        }

        /// <summary>
        /// Ticked feeds not yet subscribed to are added to the selected category, then the page goes
        /// back past AddFeed as SearchForFeed does.
        /// </summary>
        private void abbSave_Click(object sender, EventArgs e)
        {
            EvvevikDebug.Log("AddPopularFeed: Save...");

            SearchForFeed.AddSelectedFeeds(PopularFeeds);

            try
            {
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

            EvvevikDebug.Log("AddPopularFeed: Save.");
        }

        private void abbCancel_Click(object sender, EventArgs e)
        {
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
