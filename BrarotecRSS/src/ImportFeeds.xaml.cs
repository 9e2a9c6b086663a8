/*
 * Page that imports feeds either from an OPML document downloaded from a typed address or from
 * OPML text pasted into a second pivot. A download is started by btImport_Click, and its result
 * arrives in fiImport_FeedImportComplete, which fills FoundFeeds and pre-selects feeds already
 * subscribed. Taps toggle each found feed's Selected flag. Save then adds the selected feeds that
 * are not yet subscribed and navigates back. On the text pivot, save instead runs the pasted-text
 * import, which adds every unsubscribed feed after a confirmation. The typed address and the found
 * list are saved to page State on leaving and restored on return.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Phone;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;
using BrarotecRSS.Syndication;
using MiveRex;
using System.Collections.ObjectModel;
using Evvevik.Diagnostics;

namespace BrarotecRSS
{
	public partial class ImportFeeds : PhoneApplicationPage
	{
		/// <summary>
		/// Created once, together with the application bar. Its enabled state follows whether any
		/// found feed is selected.
		/// </summary>
		ApplicationBarIconButton abbSave;
		ApplicationBarIconButton abbCancel;

		/// <summary>
		/// Holds the feeds from the last successful download and is shown by lbFoundFeeds. Each
		/// item's Selected flag decides whether save adds it.
		/// </summary>
		public ObservableCollection<FeedProperties> FoundFeeds { get; set; }

		public ImportFeeds()
		{
			InitializeComponent();

			UpdateApplicationBar();

			FoundFeeds = new ObservableCollection<FeedProperties>();
			// The page binds to the shared main view, while the list is bound to this page so that
			// it sees FoundFeeds.
			DataContext = App.MainView;

			lbFoundFeeds.DataContext = this;
			tbUrl.Text = "http://www.";
		}

		protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
		{
			string sValue;
			ObservableCollection<FeedProperties> ofpList = null;

			base.OnNavigatedTo(e);

			// With no selected index, every tap raises SelectionChanged, which is used as a
			// toggle.
			lbFoundFeeds.SelectedIndex = -1;

			if (Rds.Utilities.Controls.Tombstone.GetStateSetting("OpmlUrl", State, out sValue))
				tbUrl.Text = sValue;

			// A kept page still holds its list; a rebuilt page is filled from the saved one.
			if (Rds.Utilities.Controls.Tombstone.GetStateSetting("FoundFeeds", State, out ofpList) && ofpList != FoundFeeds)
				foreach (FeedProperties fp in ofpList)
					FoundFeeds.Add(fp);
		}

		protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
		{
			Rds.Utilities.Controls.Tombstone.SaveStateSetting("OpmlUrl", State, tbUrl.Text);
			// Stores the collection object itself, so that OnNavigatedTo can tell a kept page from
			// a rebuilt one.
			Rds.Utilities.Controls.Tombstone.SaveStateSetting("FoundFeeds", State, FoundFeeds);

			base.OnNavigatedFrom(e);
		}

		private void btImport_Click(object sender, RoutedEventArgs e)
		{
			FeedImport fiImport = new FeedImport();

			App.MainView.Loading = true;
			// Stays off until the completion handler, or the failure branch below, turns it back
			// on.
			btImport.IsEnabled = false;

			fiImport.FeedImportComplete += new FeedImportCompleteHandler(fiImport_FeedImportComplete);

			// A malformed address never reaches Import. Import also returns false, and raises no
			// completion event, for addresses that are not http or https, so this branch must undo
			// the loading state itself.
			if (!Uri.IsWellFormedUriString(tbUrl.Text, UriKind.Absolute)
			||  !fiImport.Import(tbUrl.Text, false))
			{
				App.MainView.Loading = false;
				btImport.IsEnabled = true;

				MessageBox.Show(string.Format(Resource.FailedToDownload, tbUrl.Text), Resource.Error, MessageBoxButton.OK);
			}
		}

		private void btImportOpmlText_Click(object sender, RoutedEventArgs e)
		{
			bool bFound;
			List<FeedProperties> fpFeeds = null;

			App.MainView.Loading = true;

			// ImportOpml gives an empty list, not null, for text that is not XML. Empty input
			// returns silently with no message.
			fpFeeds = FeedImport.ImportOpml(tbOpmlText.Text);

			if (fpFeeds.Count == 0)
			{
				App.MainView.Loading = false;
				btImportOpmlText.IsEnabled = true;
				
				return;
			}

			if (MessageBox.Show(Resource.ContinueDirectOpmlImport, Resource.Confirm, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
			{
				foreach (FeedProperties fp in fpFeeds)
				{
					bFound = false;

					foreach (Feed f in App.MainView.Feeds)
					{
						if (f.Url.Equals(fp.FeedUrl, StringComparison.InvariantCultureIgnoreCase))
						{
							bFound = true;
							break;
						}
					}

					if (!bFound)
					{
						// The following is necessary to resolve a potential bug with the trim.  The unescape fails with an 'Invalid Sequence' exception
						try { fp.Name = Uri.UnescapeDataString(fp.Name); } catch { }
						// Each field is unescaped on its own, so a failure leaves only that value
						// as read. For example, "Tech%20News" becomes "Tech News".
						try { fp.FeedUrl = Uri.UnescapeDataString(fp.FeedUrl); } catch { }
						try { fp.Category = Uri.UnescapeDataString(fp.Category); } catch { }
						App.MainView.AddFeed(new Feed { Name = fp.Name, Url = fp.FeedUrl, CategoryName = fp.Category }, true, true, false, true);
					}
				}

				App.MainView.Loading = false;
				btImportOpmlText.IsEnabled = true;

				// Back navigation happens only when there is a page to return to. A navigation
				// InvalidOperationException is logged and not rethrown.
				try { if (NavigationService.CanGoBack) { App.MainView.DoubleGoBack = true; NavigationService.GoBack(); } }
				catch (InvalidOperationException ioe) { EvvevikDebug.Log("Navigation Exception - " + ioe.ToString()); }
			}

			// Runs after both OK and Cancel, so the loading state is always cleared.
			App.MainView.Loading = false;
			btImportOpmlText.IsEnabled = true;
		}

		private void UpdateApplicationBar()
		{
			// The bar and both buttons are built only on the first call. Clearing the lists below
			// keeps later calls from adding the buttons twice.
			if (ApplicationBar == null)
			{
				ApplicationBar = new ApplicationBar();

				abbSave = new ApplicationBarIconButton { IconUri = new Uri("/Images/appbar.save.png", UriKind.Relative), Text = Resource.Save };
				abbSave.Click += new EventHandler(abbSave_Click);

				abbCancel = new ApplicationBarIconButton { IconUri = new Uri("/Images/appbar.cancel.png", UriKind.Relative), Text = Resource.Cancel };
				abbCancel.Click += new EventHandler(abbCancel_Click);
			}

			ApplicationBar.Buttons.Clear();
			ApplicationBar.MenuItems.Clear();
			ApplicationBar.IsMenuEnabled = false;

			ApplicationBar.Buttons.Add(abbSave);
			ApplicationBar.Buttons.Add(abbCancel);
		}

		void fiImport_FeedImportComplete(object sender, FeedImportCompleteEventArgs e)
		{
			App.MainView.Loading = false;
			btImport.IsEnabled = true;

			// Every kind of failure shows the same message. An address longer than 100 characters
			// is cut, so a 250-character address shows only its first 100.
			if (e.Cancelled || e.Error != null || e.Feeds == null || e.Feeds.Count == 0)
			{
				if (tbUrl.Text.Length > 100)
					MessageBox.Show(string.Format(Resource.FailedToDownload, tbUrl.Text.Substring(0, 100)), Resource.Error, MessageBoxButton.OK);
				else
					MessageBox.Show(string.Format(Resource.FailedToDownload, tbUrl.Text), Resource.Error, MessageBoxButton.OK);

				return;
			}

			// Each successful download replaces the previous list rather than adding to it.
			FoundFeeds.Clear();

			foreach (FeedProperties fp in e.Feeds)
			{
				foreach (Feed f in App.MainView.Feeds)
				{
					if (f.Url.Equals(fp.FeedUrl, StringComparison.InvariantCultureIgnoreCase))
					{
						// Feeds already subscribed start out selected. Save still skips them
						// because it checks for duplicates again.
						fp.Selected = true;
						break;
					}
				}

				FoundFeeds.Add(fp);
			}
		}

		void abbSave_Click(object sender, EventArgs e)
		{
			EvvevikDebug.Log("ImportOpmlFeed: Save...");

			// On the text pivot, save runs the pasted-text import; its event argument is passed as
			// null and is not used there.
			if (pPivot.SelectedItem == piText)
				btImportOpmlText_Click(sender, null);
			else
			{
				bool bFound;

				foreach (FeedProperties fp in FoundFeeds)
				{
					if (fp.Selected)
					{
						bFound = false;

						foreach (Feed f in App.MainView.Feeds)
						{
							if (f.Url.Equals(fp.FeedUrl, StringComparison.InvariantCultureIgnoreCase))
							{
								bFound = true;
								break;
							}
						}

						if (!bFound)
							App.MainView.AddFeed(new Feed { Name = fp.Name, Url = fp.FeedUrl, CategoryName = fp.Category }, true, true, false, true);
					}
				}

				try { if (NavigationService.CanGoBack) { App.MainView.DoubleGoBack = true; NavigationService.GoBack(); } }
				catch (InvalidOperationException ioe) { EvvevikDebug.Log("Navigation Exception - " + ioe.ToString()); }
			}

			EvvevikDebug.Log("ImportOpmlFeed: Save.");
		}

		void abbCancel_Click(object sender, EventArgs e)
		{
			try { if (NavigationService.CanGoBack) NavigationService.GoBack(); }
			catch (InvalidOperationException ioe) { EvvevikDebug.Log("Navigation Exception - " + ioe.ToString()); }
		}

		private void lbFoundFeeds_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// A tap flips Selected instead of keeping a list selection. Resetting SelectedIndex
			// afterwards lets the same item be tapped again.
			foreach (FeedProperties fp in e.AddedItems)
				fp.Selected = !fp.Selected;

			// Recomputed on every tap, so Save is enabled only while at least one found feed is
			// selected.
			if (FoundFeeds.Count(f => f.Selected == true) > 0)
				abbSave.IsEnabled = true;
			else
				abbSave.IsEnabled = false;
		
			lbFoundFeeds.SelectedIndex = -1;
		}

		private void tbUrl_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Enter)
			{
				if (!tbUrl.Text.ToLower().StartsWith("http"))
					tbUrl.Text = "http://" + tbUrl.Text;

				if (Uri.IsWellFormedUriString(tbUrl.Text, UriKind.Absolute))
					btImport_Click(sender, e);
			}
		}
	}
}
