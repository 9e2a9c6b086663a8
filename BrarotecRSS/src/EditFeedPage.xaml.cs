/*
 * Adds a new feed or edits an existing one from name, URL, folder and language inputs.
 * OnNavigatedTo either restores the values saved in page state or builds the page from the FeedId
 * query string, and it sets the shared fields fFeed, iFeedId and bEdit that the save and delete
 * handlers later rely on. Saving checks the name and URL, reads the language and category from the
 * pickers, then either updates the loaded feed or adds a new one through App.MainView before going
 * back. OnNavigatedFrom stores the inputs only when leaving the app.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Evvevik.Diagnostics;
using Evvevik.Utilities;
using Evvevik.Utilities.Controls;
using BrarotecRSS.Syndication;
using MiveRex;
using System.Collections.Generic;

namespace BrarotecRSS
{
  public partial class EditFeedPage : PhoneApplicationPage
  {
    /// <summary>
    /// The feed being edited, fetched by id through App.MainView.GetFeed in both the restore and
    /// the query-string paths; it stays null while adding.
    /// </summary>
    Feed fFeed;
    /// <summary>
    /// Stays -1 until a FeedId is restored or parsed; the delete handler passes it to RemoveFeed.
    /// </summary>
    int iFeedId = -1;
    /// <summary>
    /// Chooses between updating fFeed and adding a new feed in abbSave_Click, and decides whether
    /// the delete button is shown.
    /// </summary>
    bool bEdit;
    /// <summary>
    /// Created once on the first UpdateApplicationBar call and reused on later calls.
    /// </summary>
    ApplicationBarIconButton abbSave;
    ApplicationBarIconButton abbCancel;
    /// <summary>
    /// Category names from the main view, appended to the folder picker after the two fixed
    /// entries.
    /// </summary>
    List<string> slCategories;

    public EditFeedPage()
    {
      InitializeComponent();

      // The order matters: "None" sits at index 0, which OnNavigatedTo selects for an empty
      // folder, and real categories start at index 2.
      lpFolder.Items.Add(Resource.None);
      lpFolder.Items.Add(Resource.NewFolder);
      slCategories = App.MainView.GetCurrentCategories();
      foreach (string sCategory in slCategories)
      {
        lpFolder.Items.Add(sCategory);
      }

      // Bound here for every mode; only the query-string edit path binds it again.
      lpLanguage.ItemsSource = MainViewModel.GetLanguages();
    }

    private void UpdateApplicationBar()
    {
      // The bar and both buttons are built only when the page has no bar yet.
      if (ApplicationBar == null)
      {
        ApplicationBar = new ApplicationBar();

        abbSave = new ApplicationBarIconButton();
        abbSave.IconUri = new Uri("/Images/appbar.save.png", UriKind.Relative);
        abbSave.Text = Resource.Save;
        abbSave.Click += abbSave_Click;

        abbCancel = new ApplicationBarIconButton();
        abbCancel.IconUri = new Uri("/Images/appbar.cancel.png", UriKind.Relative);
        abbCancel.Text = Resource.Cancel;
        abbCancel.Click += new EventHandler(abbCancel_Click);
      }

      // Clearing before adding keeps a repeated call on each arrival from stacking duplicate
      // buttons.
      ApplicationBar.Buttons.Clear();
      ApplicationBar.MenuItems.Clear();
      ApplicationBar.IsMenuEnabled = false;

      ApplicationBar.Buttons.Add(abbSave);
      ApplicationBar.Buttons.Add(abbCancel);

    }

    /// <summary>
    /// Page state is saved only when leaving for something whose URI does not start with "/",
    /// meaning not another in-app page.
    /// </summary>
    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
      if (!e.Uri.OriginalString.StartsWith("/"))
      {
        Tombstone.SaveStateSetting("FeedEditName", base.State, tbName.Text);
        Tombstone.SaveStateSetting("FeedEditUrl", base.State, tbUrl.Text);
        Tombstone.SaveStateSetting("FeedEditFolder", base.State, lpFolder.SelectedItem as string);
        Tombstone.SaveStateSetting("FeedEditNewFolder", base.State, tbFolder.Text);
        Tombstone.SaveStateSetting("FeedEditId", base.State, iFeedId);
        Tombstone.SaveStateSetting("FeedEditEdit", base.State, bEdit);

        Tombstone.SaveFocus("FocusedElement", base.State);
      }

      base.OnNavigatedFrom(e);
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {

      // sFeedFolder ends up holding the folder to select below, taken from saved state, from the
      // loaded feed, or from the main view's selected category when adding.
      string sFeedName, sFeedUrl, sSavedFolder, sFeedFolder = string.Empty;
      string sTemp;
      int iPosition = -1;

      // State is restored only when every saved value, including focus, is found; if any is
      // missing, the page rebuilds from the query string.
      if (Tombstone.GetStateSetting("FeedEditName", base.State, out sFeedName) && Tombstone.GetStateSetting("FeedEditUrl", base.State, out sFeedUrl)
        && Tombstone.GetStateSetting("FeedEditFolder", base.State, out sSavedFolder)
        && Tombstone.GetStateSetting("FeedEditNewFolder", base.State, out sTemp)
        && Tombstone.GetStateSetting("FeedEditId", base.State, out iFeedId)
        && Tombstone.GetStateSetting("FeedEditEdit", base.State, out bEdit)
          && Tombstone.GetFocus(this, "FocusedElement", base.State)
        )
      {
        // On this path the language picker keeps whatever selection the control restores by
        // itself, because nothing here sets it.
        fFeed = App.MainView.GetFeed(iFeedId);

        tbName.Text = sFeedName;
        tbUrl.Text = sFeedUrl;
        tbFolder.Text = sTemp;

        sFeedFolder = sSavedFolder;

        if (bEdit)
        {
          ListTitle.Text = Resource.EditFeedTitle;
          btDeleteFeed.Visibility = Visibility.Visible;
        }
        else
        {
          ListTitle.Text = Resource.AddFeed;
          btDeleteFeed.Visibility = Visibility.Collapsed;
        }
      }
      else
      {
        // A parsable FeedId that matches an existing feed switches to edit mode; otherwise the
        // page adds a new feed.
        if (NavigationContext.QueryString.TryGetValue("FeedId", out sTemp))
        {
          if (int.TryParse(sTemp, out iFeedId))
          {
            // If no feed has this id, fFeed stays null, bEdit stays false and the page falls
            // through to add mode.
            fFeed = App.MainView.GetFeed(iFeedId);
            if (fFeed != null)
            {
              tbName.Text = fFeed.Name;
              tbUrl.Text = fFeed.Url;
              sFeedFolder = fFeed.CategoryName;
              bEdit = true;
            }
          }
        }

        if (bEdit)
        {
          ListTitle.Text = Resource.EditFeed;
          btDeleteFeed.Visibility = Visibility.Visible;
          lpLanguage.ItemsSource = MainViewModel.GetLanguages();
        }
        else
        {
          // Prefills the start of an address so the user only types the host; FeedBrowser uses the
          // same prefix.
          tbUrl.Text = "http://www.";
          sFeedFolder = App.MainView.SelectedCategory;
          ListTitle.Text = Resource.AddFeed;
          btDeleteFeed.Visibility = Visibility.Collapsed;
        }


        if (fFeed != null && !string.IsNullOrEmpty(fFeed.Language))
        {
          foreach (Language thisLang in MainViewModel.GetLanguages())
          {
            // The match is exact and case-sensitive against IsoName; if nothing matches, no
            // language is selected.
            if (thisLang.IsoName == fFeed.Language)
            {
              lpLanguage.SelectedItem = thisLang;
              break;
            }
          }
        }
        else
        {
          // With no feed language, the current culture name, lowered, is matched against IsoName;
          // no match leaves no language selected.
          sTemp = Thread.CurrentThread.CurrentCulture.Name.ToLower();
          foreach (Language thisLang in MainViewModel.GetLanguages())
          {
            if (thisLang.IsoName == sTemp)
            {
              lpLanguage.SelectedItem = thisLang;
              break;
            }
          }
        }


      }

      // An empty folder selects index 0, "None"; a folder name not in the list leaves the
      // selection unchanged.
      if (string.IsNullOrEmpty(sFeedFolder))
      {
        lpFolder.SelectedIndex = 0;
      }
      else
      {
        // For example, a saved folder "News" at index 3 selects index 3; this works because
        // category items are plain strings.
        iPosition = lpFolder.Items.IndexOf(sFeedFolder);
        if (iPosition != -1)
        {
          lpFolder.SelectedIndex = iPosition;
        }
      }

      // Runs last, after the mode and selections are settled, so the bar is rebuilt on every
      // arrival.
      UpdateApplicationBar();
    }

    private void btDeleteFeed_Click(object sender, RoutedEventArgs e)
    {
      // fFeed is used without a null check, so this assumes the delete button shows only in edit
      // mode with a loaded feed.
      string sMessage = string.Format(Resource.DeleteFeedOK, fFeed.Name);
      if (MessageBox.Show(sMessage, Resource.Confirm, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
      {
        // The binding is cleared before the feed is removed from the main view.
        DataContext = null;
        App.MainView.RemoveFeed(iFeedId);

        try
        {
          if (NavigationService.CanGoBack)
          {
            // Set before GoBack, following the same pattern as the add path and the feed browser.
            App.MainView.DoubleGoBack = true;
            NavigationService.GoBack();
          }
        }
        catch (InvalidOperationException err)
        {
          EvvevikDebug.Log("Navigation Exception - " + err.ToString());
        }
      }
    }

    private void abbSave_Click(object sender, EventArgs e)
    {
      Feed fNewFeed = null;
      string sCategory = string.Empty;
      // Used when no language is selected.
      string sLanguage = "en-US";

      // Only empty text is rejected, so a name or URL made of whitespace passes. Focus moves to
      // the failing box before the message is shown.
      if (string.IsNullOrEmpty(tbName.Text))
      {
        tbName.Focus();
        MessageBox.Show(Resource.EnterName, Resource.Error, MessageBoxButton.OK);
        return;
      }

      if (string.IsNullOrEmpty(tbUrl.Text))
      {
        tbUrl.Focus();
        MessageBox.Show(Resource.EnterUrl, Resource.Error, MessageBoxButton.OK);
        return;
      }

      // The "en-US" default is replaced only when the selected item really is a Language.
      if (lpLanguage.SelectedItem != null)
      {
        Language selectedLanguage = lpLanguage.SelectedItem as Language;
        if (selectedLanguage != null)
        {
          sLanguage = selectedLanguage.IsoName;
        }
      }

      // For example, a selected "Tech" gives "Tech", while "New folder" with an empty box gives an
      // empty category, the same as "None".
      if (lpFolder.SelectedItem != null)
      {
        // Picking "New folder" takes the typed name; picking "None" leaves the category empty.
        if (lpFolder.SelectedItem.ToString() == Resource.NewFolder)
        {
          sCategory = tbFolder.Text;
        }
        else if (lpFolder.SelectedItem.ToString() != Resource.None)
        {
          sCategory = lpFolder.SelectedItem.ToString();
        }
      }


      if (bEdit)
      {
        // The loaded feed object is changed in place, so it already carries the new name, URL and
        // language when ChangeFeedCategory and UpdateFeed receive it.
        fFeed.Name = tbName.Text;
        fFeed.Url = tbUrl.Text;
        fFeed.Language = sLanguage;
        // Calls ChangeFeedCategory only when the category actually differs, and before UpdateFeed.
        if (!fFeed.CategoryName.Equals(sCategory))
        {
          App.MainView.ChangeFeedCategory(fFeed, fFeed.CategoryName, sCategory);
        }
        App.MainView.UpdateFeed(fFeed);
      }
      else
      {
        // A new Feed object is built from the inputs, with the category resolved above.
        fNewFeed = new Feed();
        fNewFeed.Name = tbName.Text;
        fNewFeed.Url = tbUrl.Text;
        fNewFeed.Language = sLanguage;
        fNewFeed.CategoryName = sCategory;
        // The boolean arguments are passed as they stand; the feed browser uses the same
        // combination when subscribing.
        App.MainView.AddFeed(fNewFeed, true, true, false, true);
        // Only the add path sets DoubleGoBack here; a save in edit mode goes back a single page.
        App.MainView.DoubleGoBack = true;
      }

      // If navigation fails, the error is only logged, the page stays open, and the changes are
      // already saved in the main view.
      try
      {
        if (NavigationService.CanGoBack)
        {
          NavigationService.GoBack();
        }
      }
      catch (InvalidOperationException err)
      {
        EvvevikDebug.Log("Navigation Exception - " + err.ToString());
      }
    }

    /// <summary>
    /// Cancel goes back without writing anything to the main view, so all edits on the page are
    /// discarded.
    /// </summary>
    private void abbCancel_Click(object sender, EventArgs e)
    {
      try
      {
        if (NavigationService.CanGoBack)
        {
          NavigationService.GoBack();
        }
      }
      catch (InvalidOperationException err)
      {
        EvvevikDebug.Log("Navigation Exception - " + err.ToString());
      }
    }

    private void tbName_KeyUp(object sender, KeyEventArgs e)
    {

    }

    /// <summary>
    /// The folder name box is shown only while "New folder" is selected.
    /// </summary>
    private void lpFolder_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      if (lpFolder.SelectedItem != null && lpFolder.SelectedItem.ToString() == Resource.NewFolder)
      {
        tbFolder.Visibility = Visibility.Visible;
      }
      else
      {
        tbFolder.Visibility = Visibility.Collapsed;
      }
    }

  }
}
