/*
 * A phone page hosting a web browser in which the user types addresses, browses, and picks one of
 * the feeds a page advertises in its link tags. The browser's events drive the flow: Navigating
 * clears the found feeds and slides their row shut, Navigated records the address in a history
 * list, and LoadCompleted scans the page's HTML for feed links and slides the row open when any
 * are found. The history is kept in the page's State through Tombstone, reopens its last address
 * once the browser loads, and lets the back key step back through visited pages before leaving.
 * Choosing a found feed adds it to the main view's selected category and goes back.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Evvevik.Diagnostics;
using Evvevik.Syndication;
using Rds.Utilities;
using Evvevik.Utilities.Compat;
using Evvevik.Utilities.Controls;
using BrarotecRSS.Syndication;
using MiveRex;

namespace BrarotecRSS
{
  public partial class FeedBrowser : PhoneApplicationPage
  {
    /// <summary>
    /// Bound as the list box's ItemsSource in the constructor, so each Clear and Add shows up in
    /// the list directly.
    /// </summary>
    ObservableCollection<FeedProperties> fplFeeds = new ObservableCollection<FeedProperties>();
    /// <summary>
    /// Addresses in visit order, the last being the current page; it is the base for relative feed
    /// addresses and the back key's stack, and is replaced by the restored list in OnNavigatedTo.
    /// </summary>
    List<string> slWebHistory = new List<string>();

    /// <summary>
    /// A double that mirrors the found-feeds row height: each change is copied into the row as a
    /// GridLength, so a double value can drive a row whose Height is a GridLength.
    /// </summary>
    static readonly DependencyProperty FoundFeedsHeightProperty = DependencyProperty.Register("FoundFeedsHeight", typeof(double), typeof(FeedBrowser), new PropertyMetadata(OnFoundFeedsHeightChanged));

    private static void OnFoundFeedsHeightChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
    {
      (o as FeedBrowser).rdFoundFeedsRow.Height = new GridLength((double)e.NewValue);
    }

    public double FoundFeedsHeight
    {
      get { return (double)GetValue(FoundFeedsHeightProperty); }
      set { SetValue(FoundFeedsHeightProperty, value); }
    }

    public FeedBrowser()
    {
      InitializeComponent();

      tbAddress.Text = "http://www.";
      lbFoundFeeds.ItemsSource = fplFeeds;
      wbBrowser.IsScriptEnabled = true;
    }

    /// <summary>
    /// Handlers are attached here and detached in OnNavigatedFrom, so each stays subscribed once
    /// per visit to the page.
    /// </summary>
    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
      base.OnNavigatedTo(e);
      wbBrowser.LoadCompleted += new LoadCompletedEventHandler(wbBrowser_LoadCompleted);
      wbBrowser.Navigating += new EventHandler<NavigatingEventArgs>(wbBrowser_Navigating);
      wbBrowser.Navigated += new EventHandler<NavigationEventArgs>(wbBrowser_Navigated);
      wbBrowser.Loaded += wbBrowser_Loaded;
      pbProgress.Visibility = Visibility.Collapsed;
      pbProgress.IsIndeterminate = false;
      tbFeedsFound.Text = "";
      rdFoundFeedsRow.Height = new GridLength(0);

      // Without saved history the page starts with an empty list.
      if (!Tombstone.GetStateSetting<List<string>>("History", base.State, out slWebHistory))
      {
        slWebHistory = new List<string>();
      }
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
      // A new delegate for the same method and instance compares equal, so each -= removes the
      // handler attached in OnNavigatedTo.
      wbBrowser.LoadCompleted -= new LoadCompletedEventHandler(wbBrowser_LoadCompleted);
      wbBrowser.Navigating -= new EventHandler<NavigatingEventArgs>(wbBrowser_Navigating);
      wbBrowser.Navigated -= new EventHandler<NavigationEventArgs>(wbBrowser_Navigated);
      wbBrowser.Loaded -= wbBrowser_Loaded;
      Tombstone.SaveStateSetting("History", base.State, slWebHistory);
      base.OnNavigatedFrom(e);
    }

    /// <summary>
    /// Reopens the last recorded address; with empty history or an address that isn't well-formed
    /// and absolute, the browser stays where it is.
    /// </summary>
    private void wbBrowser_Loaded(object sender, RoutedEventArgs e)
    {

      if (slWebHistory.Count > 0 && Uri.IsWellFormedUriString(slWebHistory[slWebHistory.Count - 1], UriKind.Absolute))
      {
        wbBrowser.Navigate(new Uri(slWebHistory[slWebHistory.Count - 1]));
      }
    }

    private void wbBrowser_Navigating(object sender, NavigatingEventArgs e)
    {
      fplFeeds.Clear();
      pbProgress.Visibility = Visibility.Visible;
      pbProgress.IsIndeterminate = true;
      tbFeedsFound.Text = Resource.Loading;

      // Slides shut only from fully open, by exact comparison with MaxHeight; a row still partway
      // through sliding is left as it is.
      if (rdFoundFeedsRow.Height.Value == rdFoundFeedsRow.MaxHeight)
      {
        daFoundFeedsSlide.From = rdFoundFeedsRow.MaxHeight;
        daFoundFeedsSlide.To = 0;
        sbFoundFeedsSlide.Begin();
      }
    }


    private void wbBrowser_Navigated(object sender, NavigationEventArgs e)
    {
      tbAddress.Text = e.Uri.AbsoluteUri;

      if (e.Uri != null)
      {
        // Only a repeat of the latest entry, ignoring case, is skipped, so reloading a page adds
        // nothing while A, B, A keeps all three.
        if (slWebHistory.Count == 0 || !slWebHistory[slWebHistory.Count - 1].Equals(e.Uri.OriginalString, StringComparison.InvariantCultureIgnoreCase)
          )
        {
          slWebHistory.Add(e.Uri.OriginalString);
        }
      }
    }

    private void wbBrowser_LoadCompleted(object sender, NavigationEventArgs e)
    {
      // Discovery runs before the progress bar hides, so the bar stays up during the scan.
      DiscoverFeeds();
      pbProgress.Visibility = Visibility.Collapsed;
      pbProgress.IsIndeterminate = false;
    }

    private void DiscoverFeeds()
    {
      try
      {

        int iStart, iPos;
        string sTag, sTitle, sURL;

        // Scans the rendered HTML, ignoring case, for link tags whose rel is alternate and whose
        // type is RSS or Atom, quoted or unquoted; titles and addresses keep their case.
        string sHTML = wbBrowser.SaveToString();
        fplFeeds.Clear();
        if (!string.IsNullOrEmpty(sHTML))
        {
          iStart = 0;
          // The tag keeps its closing ">", which ends an unquoted last attribute below.
          while ((iStart = Parsing.ExtractString(sHTML, iStart, "<link ", ">", true, false, true, out sTag)) >= 0)
          {
            // Only double-quoted or unquoted values with no spaces around the equals sign match.
            if (sTag.ToLower().Contains("rel=\"alternate\"") || sTag.ToLower().Contains("rel=alternate"))
            {
              if (sTag.ToLower().Contains("type=\"application/rss+xml\"") || sTag.ToLower().Contains("type=application/rss+xml")
                || sTag.ToLower().Contains("type=\"application/atom+xml\"") || sTag.ToLower().Contains("type=application/atom+xml"))
              {
                // Each attribute is tried quoted, then unquoted ending at a space, then unquoted
                // ending at the tag's ">".
                sTag.ExtractString(0, "title=\"", "\"", true, out sTitle);
                if (string.IsNullOrEmpty(sTitle))
                {
                  sTag.ExtractString(0, "title=", " ", true, out sTitle);
                  if (string.IsNullOrEmpty(sTitle))
                  {
                    sTag.ExtractString(0, "title=", ">", true, out sTitle);
                  }
                }
                sTag.ExtractString(0, "href=\"", "\"", true, out sURL);
                if (string.IsNullOrEmpty(sURL))
                {
                  sTag.ExtractString(0, "href=", " ", true, out sURL);
                  if (string.IsNullOrEmpty(sURL))
                  {
                    sTag.ExtractString(0, "href=", ">", true, out sURL);
                  }
                }
                sTitle = sTitle.Trim();
                sURL = sURL.Trim();

                // **************************************************************************** //
                // Following code fixes problems with relative urls                             //
                if ((!sURL.ToLower().StartsWith("http")) && (slWebHistory.Count > 0))
                {
                  String currentUrl = slWebHistory[slWebHistory.Count - 1];

                  //we check for / and then remove the characters after it
                  iPos = currentUrl.LastIndexOf('/');
                  if (iPos != -1)
                  {
                    currentUrl = currentUrl.Substring(0, iPos + 1);
                  }

                  //we merge the url together and check it's valid
                  if (sURL.StartsWith("/"))
                  {
                    // An address from the site's root goes on the host, not on the page's folder.
                    currentUrl = new Uri(new Uri(slWebHistory[slWebHistory.Count - 1]), sURL).AbsoluteUri;
                  }
                  else
                  {
                    currentUrl = currentUrl + sURL;
                  }

                  // A merge that isn't well-formed leaves the relative address in place, and it is
                  // still listed.
                  if (Uri.IsWellFormedUriString(currentUrl, UriKind.Absolute))
                  {
                    sURL = currentUrl;
                  }
                }
                // **************************************************************************** //

                if (!string.IsNullOrEmpty(sURL))
                {
                  fplFeeds.Add(new FeedProperties()
                  {
                    Name = sTitle,
                    FeedUrl = sURL,
                    Selected = false
                  });
                }
              }
            }
          }
        }
      }
      catch (Exception ex)
      {
        // A failure mid-scan is only logged; feeds added before it stay listed and are counted
        // below.
        EvvevikDebug.Log(ex.ToString());
      }

      if (fplFeeds.Count > 0)
      {
        tbFeedsFound.Text = string.Format(Resource.FeedsFound, fplFeeds.Count);
        // The found feeds slide open, as they slide shut when the next page starts loading.
        daFoundFeedsSlide.From = rdFoundFeedsRow.Height.Value;
        daFoundFeedsSlide.To = rdFoundFeedsRow.MaxHeight;
        sbFoundFeedsSlide.Begin();
      }
      else
      {
        tbFeedsFound.Text = Resource.NoFeedsFound;
      }
    }

    private void tbAddress_KeyDown(object sender, KeyEventArgs e)
    {
      string sUrl = null;

      if (e.Key == Key.Enter)
      {
        sUrl = tbAddress.Text;
        // Addresses beginning with https also pass this test and keep their scheme.
        if (!sUrl.ToLower().StartsWith("http"))
        {
          sUrl = "http://" + sUrl;
        }
        sUrl = Uri.EscapeUriString(sUrl);
        if (Uri.IsWellFormedUriString(sUrl, UriKind.Absolute))
        {
          wbBrowser.Navigate(new Uri(sUrl));
        }
      }
    }

    private void Grid_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
      // With feeds found, a tap toggles the list, and the header swaps between the count and the
      // close prompt.
      if (fplFeeds.Count > 0)
      {
        if (lbFoundFeeds.Visibility == Visibility.Visible)
        {
          lbFoundFeeds.Visibility = Visibility.Collapsed;
          tbFeedsFound.Text = string.Format(Resource.FeedsFound, fplFeeds.Count);
        }
        else
        {
          lbFoundFeeds.Visibility = Visibility.Visible;
          tbFeedsFound.Text = Resource.FeedFoundClose;
        }
      }
    }

    private void lbFoundFeeds_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
      FeedProperties selectedFeed = lbFoundFeeds.SelectedItem as FeedProperties;

      if (selectedFeed != null)
      {
        // The feed takes the found title and address and the main view's currently selected
        // category.
        App.MainView.AddFeed(new Feed()
          { Name = selectedFeed.Name, Url = selectedFeed.FeedUrl, CategoryName = App.MainView.SelectedCategory }, true, true, false, true);

        try
        {
          if (NavigationService.CanGoBack)
          {
            // DoubleGoBack is set on the main view before going back; a failure of GoBack is
            // logged and the page stays.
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

    private void tbAddress_GotFocus(object sender, RoutedEventArgs e)
    {
      // The untouched prefix is left unselected, so typing goes after it instead of replacing it.
      if (!tbAddress.Text.Equals("http://www.", StringComparison.InvariantCultureIgnoreCase))
      {
        tbAddress.SelectAll();
      }
    }

    protected override void OnBackKeyPress(CancelEventArgs e)
    {
      // With history A, B, C, back opens B and drops C; when Navigated fires, B is already last
      // and isn't added again. With one entry or none, back leaves the page.
      if (slWebHistory.Count > 1)
      {
        if (Uri.IsWellFormedUriString(slWebHistory[slWebHistory.Count - 2], UriKind.Absolute))
        {
          wbBrowser.Navigate(new Uri(slWebHistory[slWebHistory.Count - 2]));
        }
        slWebHistory.RemoveAt(slWebHistory.Count - 1);
        // The entry is dropped and the page kept even when the previous address can't be opened.
        e.Cancel = true;
      }
      base.OnBackKeyPress(e);
    }

  }
}
