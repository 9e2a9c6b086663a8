/*
 * Edits the app settings held on App.MainView and writes them back when the user saves. The
 * constructor maps the stored font size, start page and mobilizer onto an index in each
 * ListPicker. abbSave_Click reads the check boxes and the chosen picker items, maps each item's
 * text back to a value, checks the Google Reader login when that mode is on, calls SaveSettings
 * and goes back. Picker text is compared with Resource strings, so the XAML items and Resource
 * must match. The page can also send the feed list out by email.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using MiveRex;
using Microsoft.Phone.Shell;

using System.Windows.Resources;
using System.IO.IsolatedStorage;
using System.Xml.Serialization;
using BrarotecRSS.Syndication;
using Evvevik.Diagnostics;

namespace BrarotecRSS
{
    public partial class SettingsPage : PhoneApplicationPage
    {
        #region Startup Code

        /// <summary>
        /// False until Loaded fires, so Checked events raised while the page is being set up do not
        /// show the restart notice.
        /// </summary>
        private bool bLoaded = false;

        private ApplicationBarIconButton abbSave;
        private ApplicationBarIconButton abbCancel;
        public SettingsPage()
        {
            InitializeComponent();

            // Set the data context.
            this.DataContext = App.MainView;

            // Set options according to registry
            try
            {
                // Theme font sizes are doubles in the app resources and are cast to int before
                // being compared with App.MainView.FontSize. A size matching none of the four
                // leaves the picker as it is. Any exception, such as a missing key or a value that
                // is not a double, is swallowed and the picker keeps its default.
                if (App.MainView.FontSize == (int)(double)App.Current.Resources["PhoneFontSizeSmall"]) lpFontSize.SelectedIndex = 0;
                else if (App.MainView.FontSize == (int)(double)App.Current.Resources["PhoneFontSizeMedium"]) lpFontSize.SelectedIndex = 1;
                else if (App.MainView.FontSize == (int)(double)App.Current.Resources["PhoneFontSizeLarge"]) lpFontSize.SelectedIndex = 2;
                else if (App.MainView.FontSize == (int)(double)App.Current.Resources["PhoneFontSizeExtraLarge"]) lpFontSize.SelectedIndex = 3;
            }
            catch { }

            try
            {
                // StartPageType.Feeds selects the first entry. Any value not listed leaves the
                // picker unchanged.
                if (App.MainView.StartPage == StartPageType.Feeds) lpStartPage.SelectedIndex = 0;
                else if (App.MainView.StartPage == StartPageType.All) lpStartPage.SelectedIndex = 1;
                else if (App.MainView.StartPage == StartPageType.Unread) lpStartPage.SelectedIndex = 2;
                else if (App.MainView.StartPage == StartPageType.Starred) lpStartPage.SelectedIndex = 3;
            }
            catch { }

            try
            {
                // Mobilizer.None selects the first entry, in the same way as the start
                // page.
                if (App.MainView.WebPageMobilizer == Mobilizer.None) lpMobilizer.SelectedIndex = 0;
                else if (App.MainView.WebPageMobilizer == Mobilizer.Google) lpMobilizer.SelectedIndex = 1;
                else if (App.MainView.WebPageMobilizer == Mobilizer.GoogleNoImage) lpMobilizer.SelectedIndex = 2;
                else if (App.MainView.WebPageMobilizer == Mobilizer.Instapaper) lpMobilizer.SelectedIndex = 3;
            }
            catch { }

            // Plug in the menu icons
            UpdateApplicationBar();
        }


        #endregion

        #region Application Bar

        private void UpdateApplicationBar()
        {
            // The bar and buttons are created only once. Clearing buttons and menu items before
            // adding keeps repeated calls from duplicating them, and the menu is turned off on
            // every call.
            if (ApplicationBar == null)
            {
                ApplicationBar = new ApplicationBar();

                this.abbSave = new ApplicationBarIconButton();
                this.abbSave.IconUri = new Uri("/Images/appbar.save.png", UriKind.Relative);
                this.abbSave.Text = Resource.Save;
                this.abbSave.Click += new System.EventHandler(this.abbSave_Click);

                this.abbCancel = new ApplicationBarIconButton();
                this.abbCancel.IconUri = new Uri("/Images/appbar.cancel.png", UriKind.Relative);
                this.abbCancel.Text = Resource.Cancel;
                this.abbCancel.Click += new System.EventHandler(this.abbCancel_Click);

            }

            // Remove all buttons
            ApplicationBar.Buttons.Clear();
            ApplicationBar.MenuItems.Clear();
            ApplicationBar.IsMenuEnabled = false;

            // Add buttons
            ApplicationBar.Buttons.Add(this.abbSave);
            ApplicationBar.Buttons.Add(this.abbCancel);
        }

        #endregion

        #region Event Handlers

        private void PhoneApplicationPage_Loaded(object sender, RoutedEventArgs e)
        {
            bLoaded = true;
        }

        private void abbSave_Click(object sender, EventArgs e)
        {
            TextBlock tbText = null;
            ListPickerItem lpi = lpFontSize.SelectedItem as ListPickerItem;
            // A null check state falls back to false for auto-update and to true for every other
            // option.
            App.MainView.AutoUpdateOnStartup = cbAutoUpdateOnStartup.IsChecked.GetValueOrDefault(false);
            App.MainView.RunUnderLockScreen = cbRunUnderLockScreen.IsChecked.GetValueOrDefault(true);
            App.MainView.ShowMarkAllReadConfirmation = cbShowMarkAllReadConfirmation.IsChecked.GetValueOrDefault(true);
            App.MainView.ShowMarkAllReadConfirmationOnFeedPage = cbShowMarkAllReadConfirmationOnFeedPage.IsChecked.GetValueOrDefault(true);
            App.MainView.ShowMarkVisibleReadConfirmation = cbShowMarkVisibleReadConfirmation.IsChecked.GetValueOrDefault(true);
            App.MainView.StyleFeedItems = cbApplyPhoneTheme.IsChecked.GetValueOrDefault(true);
            App.MainView.ShowFeedListImages = cbShowFeedListImages.IsChecked.GetValueOrDefault(true);
            App.MainView.ShowFeedListImagesWiFiOnly = cbShowFeedListImagesWiFiOnly.IsChecked.GetValueOrDefault(true);
            App.MainView.ShowReadArticle = cbShowReadArticle.IsChecked.GetValueOrDefault(true);
            App.MainView.DisableLockWhenReading = cbDisableLockWhenReading.IsChecked.GetValueOrDefault(true);
            App.MainView.ShowTileUnreadCount = cbShowTileUnreadCount.IsChecked.GetValueOrDefault(true);
            App.MainView.ShowTileLatestArticle = cbShowTileLatestArticle.IsChecked.GetValueOrDefault(true);

            // Each picker is mapped back by the text of its selected TextBlock item. An item whose
            // content is not a TextBlock, or whose text matches none of the Resource names, leaves
            // the setting unchanged.
            if (lpi != null)
            {
                tbText = lpi.Content as TextBlock;
                if (tbText != null)
                {
                    try
                    {
                        // For example, picking the item whose text equals Resource.Large stores
                        // the PhoneFontSizeLarge resource cast to int. If the lookup or the cast
                        // throws, the size falls back to 22.
                        if (tbText.Text == Resource.Small) App.MainView.FontSize = (int)(double)App.Current.Resources["PhoneFontSizeSmall"];
                        else if (tbText.Text == Resource.Medium) App.MainView.FontSize = (int)(double)App.Current.Resources["PhoneFontSizeMedium"];
                        else if (tbText.Text == Resource.Large) App.MainView.FontSize = (int)(double)App.Current.Resources["PhoneFontSizeLarge"];
                        else if (tbText.Text == Resource.ExtraLarge) App.MainView.FontSize = (int)(double)App.Current.Resources["PhoneFontSizeExtraLarge"];
                    }
                    catch
                    {
                        App.MainView.FontSize = 22;
                    }
                }
            }

            lpi = lpStartPage.SelectedItem as ListPickerItem;
            if (lpi != null)
            {
                tbText = lpi.Content as TextBlock;
                if (tbText != null)
                {
                    try
                    {
                        // If any of these assignments throws, the start page falls back to
                        // StartPageType.Feeds.
                        if (tbText.Text == Resource.Feeds) App.MainView.StartPage = StartPageType.Feeds;
                        else if (tbText.Text == Resource.All) App.MainView.StartPage = StartPageType.All;
                        else if (tbText.Text == Resource.Unread) App.MainView.StartPage = StartPageType.Unread;
                        else if (tbText.Text == Resource.Starred) App.MainView.StartPage = StartPageType.Starred;
                    }
                    catch
                    {
                        App.MainView.StartPage = StartPageType.Feeds;
                    }
                }
            }

            lpi = lpMobilizer.SelectedItem as ListPickerItem;
            if (lpi != null)
            {
                tbText = lpi.Content as TextBlock;
                if (tbText != null)
                {
                    try
                    {
                        // Resource.None maps to Mobilizer.None; if an assignment throws,
                        // Mobilizer.Google is set.
                        if (tbText.Text == Resource.GoogleMobilizer) App.MainView.WebPageMobilizer = Mobilizer.Google;
                        else if (tbText.Text == Resource.GoogleMobilizerNoImage) App.MainView.WebPageMobilizer = Mobilizer.GoogleNoImage;
                        else if (tbText.Text == Resource.InstapaperMobilizer) App.MainView.WebPageMobilizer = Mobilizer.Instapaper;
                        else if (tbText.Text == Resource.None) App.MainView.WebPageMobilizer = Mobilizer.None;
                    }
                    catch
                    {
                        App.MainView.WebPageMobilizer = Mobilizer.Google;
                    }
                }
            }

            // Check Google Reader
            if (App.MainView.GoogleReaderMode)
            {
                // In Google Reader mode both fields must be filled. Otherwise a prompt is shown
                // and the method returns before SaveSettings and navigation, so the user stays on
                // the page.
                if (string.IsNullOrEmpty(tbEmail.Text) || string.IsNullOrEmpty(pbPassword.Password))
                {
                    System.Windows.MessageBox.Show(Resource.PleaseEnterLogin);
                    return;
                }

                App.MainView.GoogleReaderUser = tbEmail.Text;
                App.MainView.GoogleReaderPassword = pbPassword.Password;
            }


            // Persists the values assigned above; the cancel button goes back without calling it.
            App.MainView.SaveSettings();

            // Check we are not already navigating away
            try
            {
                // An InvalidOperationException from going back is logged rather than thrown.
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

        private void abbCancel_Click(object sender, EventArgs e)
        {
            try
            {
                // Check we are not already navigating away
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

        private void RunUnderLockScreen_Checked(object sender, RoutedEventArgs e)
        {
            // Only changes made after Loaded show the restart notice.
            if (bLoaded)
            {
                System.Windows.MessageBox.Show(Resource.RunUnderLockScreenRestart);
            }
        }

        private void ExportFeedsToEmail_Click(object sender, RoutedEventArgs e)
        {
            // Opens the phone's email composer with a subject formatted from App.AppName and a
            // body produced by FeedImport.Export; the user sends it from there.
            new Microsoft.Phone.Tasks.EmailComposeTask()
            {
                Subject = string.Format(Resource.ExportEmailSubject, App.AppName),
                Body = FeedImport.Export()
            }.Show();
        }

        #endregion
    }
}
