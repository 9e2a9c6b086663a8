/*
 * Logs in to Google Reader with an email and password, fetches the user's feeds and, once the user
 * confirms, adds them through App.MainView. The import button runs ImportStarted, then Login, then
 * starts a DispatcherTimer watch. The reader's OnLoggedIn handler requests the feed list, and
 * OnFeedsReceived asks for confirmation, navigates back and adds the feeds. ImportStarted and
 * ImportComplete toggle App.MainView.Loading and the input controls, and ImportComplete runs on
 * failure, on timeout, on finish and on each navigation. Only the email survives tombstoning; the
 * password is blanked when leaving the page.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Threading;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Evvevik.Diagnostics;
using Evvevik.Utilities.Controls;
using BrarotecRSS.Syndication;
using MiveRex;

namespace BrarotecRSS
{
    public partial class ImportGoogle : PhoneApplicationPage, INotifyPropertyChanged
    {
        #region Property Changed

        // Declare the Event
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Declarations

        /// <summary>
        /// Created on the first import and reused afterwards, so its event handlers are attached
        /// only once.
        /// </summary>
        private GoogleReader grReader;
        private ApplicationBarIconButton abbImport;
        private ApplicationBarIconButton abbCancel;
        /// <summary>
        /// Set each time Login is called; the timer measures elapsed time from here.
        /// </summary>
        private DateTime dtRequestStart = DateTime.MinValue;
        /// <summary>
        /// Created once on the first import, with a five-second interval.
        /// </summary>
        private DispatcherTimer dtTimer;

        #endregion

        #region Startup code

        public ImportGoogle()
        {
            this.InitializeComponent();
            // Puts the form in its idle state. abbImport is still null here, so only
            // App.MainView.Loading and the text boxes change.
            ImportComplete();

            // Set the data context.
            this.DataContext = App.MainView;
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // See if we have to pass back a value from tombstoning
            string email;
            // Restores the email that OnNavigatedFrom saved, if the page state holds it.
            if (Tombstone.GetStateSetting<string>("Email", State, out email))
            {
                tbEmail.Text = email;
            }

            // We have to set completed again
            ImportComplete();

            // Plug in the menu icons
            UpdateApplicationBar();

            // Carry on as normal
            base.OnNavigatedTo(e);
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            // Save the email state
            Tombstone.SaveStateSetting("Email", State, tbEmail.Text);

            // If in progress, stop
            if (grReader != null && grReader.IsBusy)
            {
                // Called only while the reader reports IsBusy, so an idle reader is left alone.
                grReader.AbortRequest();
            }

            // Blank password
            pbPassword.Password = string.Empty;

            // We have to set completed again
            ImportComplete();

            // Carry on as normal
            base.OnNavigatedFrom(e);
        }

        private void UpdateApplicationBar()
        {
            // The bar and both buttons are built only on the first call, and later calls such as
            // each OnNavigatedTo reuse them. Clearing Buttons before re-adding keeps them from
            // appearing twice.
            if (ApplicationBar == null)
            {
                ApplicationBar = new ApplicationBar();
                ApplicationBar.IsMenuEnabled = false;

                this.abbImport = new ApplicationBarIconButton();
                this.abbImport.IconUri = new Uri("/Images/appbar.import.png", UriKind.Relative);
                this.abbImport.Text = Resource.ImportButton;
                this.abbImport.Click += new System.EventHandler(this.abbImport_Click);

                this.abbCancel = new ApplicationBarIconButton();
                this.abbCancel.IconUri = new Uri("/Images/appbar.cancel.png", UriKind.Relative);
                this.abbCancel.Text = Resource.Cancel;
                this.abbCancel.Click += new System.EventHandler(this.abbCancel_Click);
            }

            // Remove all buttons
            ApplicationBar.Buttons.Clear();

            // Add buttons
            ApplicationBar.Buttons.Add(this.abbImport);
            ApplicationBar.Buttons.Add(this.abbCancel);

        }

        #endregion


        #region Event Handlers

        /// <summary>
        /// Both fields must be non-empty; otherwise a prompt is shown and nothing starts. Each
        /// start records dtRequestStart, passes the current email and password to the shared reader
        /// and starts the timeout timer.
        /// </summary>
        private void abbImport_Click(object sender, EventArgs e)
        {
            // Check details before we start
            if (string.IsNullOrEmpty(tbEmail.Text) || string.IsNullOrEmpty(pbPassword.Password))
            {
                System.Windows.MessageBox.Show(Resource.PleaseEnterLogin);
                return;
            }

            // Import
            ImportStarted();

            // Get start time
            dtRequestStart = DateTime.Now;

            if (grReader == null)
            {
                grReader = new GoogleReader();
                grReader.OnLoggedIn += new EventHandler<GoogleReaderEventArgs>(grReader_OnLoggedIn);
                grReader.OnFeedsReceived += new EventHandler<GoogleReaderEventArgs>(grReader_OnFeedsReceived);

            }
            grReader.User = tbEmail.Text;
            grReader.Password = pbPassword.Password;
            // The login result arrives through grReader_OnLoggedIn.
            grReader.Login(null);

            // Check for timeout
            if (dtTimer == null)
            {
                dtTimer = new DispatcherTimer();
                dtTimer.Interval = new TimeSpan(0, 0, 5);
                dtTimer.Tick += new EventHandler(dtTimer_Tick);
            }
            dtTimer.Start();
        }

        private void abbCancel_Click(object sender, EventArgs e)
        {
            // Check we are not already navigating away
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

        #endregion

        #region Timer Controls

        private void dtTimer_Tick(object sender, EventArgs e)
        {
            // See how long it has been since the last request started
            if (grReader != null && grReader.IsBusy)
            {
                // Times out once a busy request has run for at least the timer interval of five
                // seconds. For example, a login started at t = 0 s is aborted on the first tick at
                // or after t = 5 s. Ticks while the reader is idle do nothing.
                if ((DateTime.Now - dtRequestStart) >= dtTimer.Interval)
                {
                    // Timeout
                    dtTimer.Stop();
                    grReader.AbortRequest();

                    // Turn off progress bar
                    ImportComplete();
                }
            }
        }

        #endregion

        #region Google

        /// <summary>
        /// On success the feed request is sent straight from this handler, passing
        /// App.MainView.GoogleReaderMode, and its result comes back through
        /// grReader_OnFeedsReceived.
        /// </summary>
        private void grReader_OnLoggedIn(object sender, GoogleReaderEventArgs e)
        {
            if (!e.Success)
            {
                // The failure message and control changes are posted through the Dispatcher so
                // they run on the UI thread.
                Dispatcher.BeginInvoke(() => 
                    {
                        System.Windows.MessageBox.Show(Resource.GoogleReaderLoginFailed);
                        ImportComplete();
                    }
                );
                return;
            }

            // Get Feeds
            grReader.GetFeeds(App.MainView.GoogleReaderMode);
        }

        private void grReader_OnFeedsReceived(object sender, GoogleReaderEventArgs e)
        {
            List<BrarotecRSS.Syndication.Feed> flFeeds = null;

            // All of this runs on the UI thread via the Dispatcher, since it shows message boxes,
            // navigates and changes App.MainView.
            Dispatcher.BeginInvoke(() => 
                {
                    if (e.Success)
                    {
                        // The confirmation shows the number of feeds received; choosing Cancel
                        // adds nothing.
                        flFeeds = e.Return as List<BrarotecRSS.Syndication.Feed>;

                        // Show confirmation
                        if (MessageBox.Show(string.Format(Resource.GoogleReaderImportFeeds, flFeeds.Count), Resource.Confirm, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                        {
                            // Add the feeds
                            // First navigate back to main page - check we are not already navigating away
                            try
                            {
                                if (NavigationService.CanGoBack)
                                {
                                    // Setting DoubleGoBack before going back makes AddFeed, the
                                    // page this one was reached from, go back again on arrival, so
                                    // the user ends on the page before it. The flag is set only
                                    // when CanGoBack is true.
                                    App.MainView.DoubleGoBack = true;
                                    NavigationService.GoBack();
                                }
                            }
                            catch (InvalidOperationException ex)
                            {
                                EvvevikDebug.Log("Navigation Exception - " + ex.ToString());
                            }

                            // Add feeds
                            foreach (Feed fFeed in flFeeds)
                            {
                                // Feeds are added after navigation is requested, each passed to
                                // App.MainView.AddFeed with the same fixed flags.
                                App.MainView.AddFeed(fFeed, true, true, false, true);
                            }
                        }
                    }
                    else
                    {
                        MessageBox.Show(Resource.GoogleReaderGetFeedsFailed);
                    }
                    // Runs on success, on cancel and on failure, re-enabling the form.
                    ImportComplete();
                }
            );
        }
        #endregion

        #region Import Complete

        /// <summary>
        /// Shows loading and locks the inputs while a request is out; ImportComplete is its exact
        /// reverse. The button check covers calls made before UpdateApplicationBar has built the
        /// button.
        /// </summary>
        private void ImportStarted()
        {
            // Show progress indicator
            App.MainView.Loading = true;

            // Disable controls whilst importing
            tbEmail.IsEnabled = false;
            pbPassword.IsEnabled = false;
            if (abbImport != null)
            {
                abbImport.IsEnabled = false;
            }
        }

        private void ImportComplete()
        {
            // Hide progress indicator
            App.MainView.Loading = false;

            // Re-enable controls
            tbEmail.IsEnabled = true;
            pbPassword.IsEnabled = true;
            if (abbImport != null)
            {
                abbImport.IsEnabled = true;
            }
        }

        #endregion

        #region Property Changed

        /// <summary>
        /// Raises PropertyChanged for the named property only when there is a subscriber.
        /// </summary>
        private void NotifyPropertyChanged(String sProperty)
        {
            if (this.PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(sProperty));
            }
        }

        #endregion
    }
}
