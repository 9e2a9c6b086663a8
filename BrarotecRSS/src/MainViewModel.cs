/*
 * Serves as the app-wide view model for a feed reader. It reads settings from
 * IsolatedStorageSettings and owns the feed database. It keeps three feed lists: the flat Feeds
 * list, the user-ordered SortedFeeds and the DisplayFeeds bound on the main page, plus the All,
 * Unread and Starred item collections. Initialize must run before nearly everything else, because
 * it creates the database, those collections and the text-to-speech player, then loads settings
 * and feeds. Each feed reports back through Loaded, PropertyChanged and ItemPropertyChanged
 * handlers, which save to the database, refresh pinned tiles and drive a total refresh that keeps
 * at most three feeds loading at once. GoogleReaderMode returns false, so every branch guarded by
 * it takes the local-database path.
 */
namespace BrarotecRSS
{
	using System;
	using System.IO;
	using System.Net;
	using System.Windows;
	using System.Threading;
	using System.Globalization;
	using System.Diagnostics;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Windows.Media;
	using System.Linq;
	using System.Collections.ObjectModel;
	using System.Windows.Documents;
	using System.IO.IsolatedStorage;
	using Microsoft.Xna.Framework.Audio;
	using Microsoft.Phone.Shell;
	using Microsoft.Phone.Tasks;
	using Microsoft.Phone.Marketplace;
	using Microsoft.Phone.Net.NetworkInformation;
	using Microsoft.Phone.Controls;
	using Rds.Diagnostics;
	using Rds.Utilities;
	using Rds.Utilities.Speech;
	using BrarotecRSS.Syndication;
	using MiveRex;

	public enum MobilizerV1
	{
		Google,
		InstaPaper,
		ReadItLaterText,
		ReadItLaterMobilized,
		Mercury,
		WebOnly
	}

    /// <summary>
    /// ViewModel to handle application settings, feeds and feed items.
    /// </summary>
	public class MainViewModel : INotifyPropertyChanged
	{
		#region Public Fields

		/// <summary>
		/// Set by Initialize: true for the free build, otherwise equal to the trial flag read from
		/// LicenseInformation.
		/// </summary>
		public bool ShowAds = false;

		/// <summary>
		/// Reset to false in Initialize and then set from LicenseInformation.IsTrial only when the
		/// build is not the free version.
		/// </summary>
		public bool TrialMode = false;
		public bool DoubleGoBack = false;
		/// <summary>
		/// Raised by MarkAllRead and cleared at the end of UpdateUnreadCount, so a page can poll it
		/// to know that a recount is due.
		/// </summary>
		public bool UpdateUnreadCountNeeded = false;
		/// <summary>
		/// Set at construction and whenever the reader credentials change while a reader client
		/// exists; UpdateFeed clears it when it asks the reader for the feed list.
		/// </summary>
		public bool GoogleReaderUpdateFeeds = false;

		// Main database object.
		public IFeedDatabase FeedDatabase;

		// Feed and feed item properties that trigger a save.
		public static string[] saSaveProperties = new string[] { "Name", "Url" };
		/// <summary>
		/// Item property names whose change makes fFeed_ItemPropertyChanged queue an index write
		/// through UpdateFeedItemIndex, unless bulk updates are suspended.
		/// </summary>
		public static readonly string[] saSaveItemProperties = new string[] { "IsRead", "IsStarred", "IsLiked", "IsShared" };

		#endregion	// Public Fields

		#region Private Fields

		// User setting fields.
		private string sSelectedCategory = string.Empty;
		/// <summary>
		/// Backing field for Status; a change raises PropertyChanged for "Status".
		/// </summary>
		private string sStatus = string.Empty;
		/// <summary>
		/// Upper bound on feeds loading at the same time during a total refresh;
		/// ContinueTotalRefresh compares GetLoadingFeedCount against it before starting more loads.
		/// </summary>
		private int iLoadingFeedsMax=3;

		// Manual update fields.
		private string sGoogleReaderUser=null;
		/// <summary>
		/// Kept decrypted in memory; GetSettings decrypts the stored value and SaveSettings
		/// encrypts it again, the latter only in reader mode.
		/// </summary>
		private string sGoogleReaderPassword=null;

		/// <summary>
		/// GetSettings assigns this field directly, so loading the setting raises no notification.
		/// </summary>
		private bool bStyleFeedItems = true;
		private bool bShowFeedListImages = true;
		/// <summary>
		/// Backing field for ShowReadArticle; GetSettings writes it directly with a default of
		/// true.
		/// </summary>
		private bool bShowReadArticle = true;

		/// <summary>
		/// Backing field for Loading; each flip starts or stops swTimer.
		/// </summary>
		private bool bLoading = false;
		/// <summary>
		/// Backing field for UpdatingFeedStorage, cleared by the index rebuild completion handlers.
		/// </summary>
		private bool bUpdatingFeedStorage = false;

		/// <summary>
		/// Created on first use by the GoogleReader property, which also hooks its events.
		/// </summary>
		private GoogleReader grReader = null;
		/// <summary>
		/// Latch for ReportNetworkError: once set, further errors show no message until
		/// NetworkOperationSucceeded clears it.
		/// </summary>
		private bool bNetworkErrorReported = false;

		/// <summary>
		/// Set around bulk mark-read loops so fFeed_ItemPropertyChanged skips per-item index writes
		/// and category recounts while every IsRead flips.
		/// </summary>
		private bool bPropChangedUpdatesSuspended = false;

		// Total refresh fields.
		private bool bTotalRefreshInterrupted = false;
		/// <summary>
		/// Position in SortedFeeds where ContinueTotalRefresh resumes; -1 means no matching feed
		/// was found at or after the old position.
		/// </summary>
		private int iCurrentFeedIndex = -1;

		// Text to Speech fields.
		private TtsMsTranslator tmtTextToSpeech;

		// Play sound fields.
		private bool bSoundStopped = false;
		/// <summary>
		/// Clip currently loaded by PlaySound; StopSound disposes it and sets it back to null.
		/// </summary>
		private SoundEffect seSound = null;
		/// <summary>
		/// Instance created alongside seSound; StopSound stops and disposes it, and its code
		/// assumes it is non-null whenever seSound is.
		/// </summary>
		private SoundEffectInstance seiSoundInst = null;
		/// <summary>
		/// Wall-clock time at which the current clip is expected to end, start time plus clip
		/// duration; PlayingSound compares DateTime.Now against it.
		/// </summary>
		private DateTime dtPlayStop = DateTime.MinValue;

		// Tile fields.
		private bool bRunUnderLockScreen = true;
		/// <summary>
		/// Backing field for ShowTileUnreadCount; UpdateTileCounts, UpdateTile and PinToStart read
		/// it directly.
		/// </summary>
		private bool bShowTileUnreadCounts = true;
		/// <summary>
		/// Backing field for ShowTileLatestArticle; read directly by the tile methods and the
		/// UnreadCount branch of fFeed_PropertyChanged.
		/// </summary>
		private bool bShowTileLatestArticle = true;
		/// <summary>
		/// Backing field for ContinuousRead; its setter combines it with DisableLockWhenReading to
		/// switch user idle detection.
		/// </summary>
		private bool bContinuousReading = false;
		/// <summary>
		/// Backing field for DisableLockWhenReading; GetSettings sets it directly with a default of
		/// true, so no idle-mode change happens on load.
		/// </summary>
		private bool bDisableLockWhenReading = false;

		// Feed store update fields.
		private double dFeedStorageUpdateProgress = 0;

		/// <summary>
		/// One-entry cache for GetFeed, holding the last feed found; RemoveFeed clears it when that
		/// feed is removed.
		/// </summary>
		private Feed fLastGetFeed = null;

		// Properties storage.
		private ShareLinks shShareLinks=null;
		/// <summary>
		/// Created on first read of RelatedLinks.
		/// </summary>
		private RelatedLinks shRelatedLinks = null;
		/// <summary>
		/// Starts at 32; Initialize and GetSettings overwrite it from theme resources or the stored
		/// setting.
		/// </summary>
		private int iFontSize = 32;

		/// <summary>
		/// Measures how long Loading stays true; the elapsed time is written to the debug log when
		/// loading ends.
		/// </summary>
		private Stopwatch swTimer = new Stopwatch();
		//---------------------------------------------------------------------
		public bool UpdateDisplayFeedsNeeded = true;
		/// <summary>
		/// Cleared by UpdateDisplayFeeds when it rebuilds SortedFeeds from Feeds.
		/// </summary>
		public bool UpdateSortedFeedsNeeded = true;

		#endregion	// Private Fields

		#region Generated Properties
		public bool           GoogleReaderMode
		{
			// Constant false, so saSaveProperties keeps its two-entry default and none of the
			// reader branches in this class run.
			get { return false; }
		}
		#endregion	// Generated Properties

		#region Properties

		#region Collection events
		/// <summary>
		/// Event to notify feed list that feed items have been updated by a feed update, or all
		/// items list have been updated.
		/// </summary>
		public event EventHandler<FeedItemListUpdated> OnFeedCollectionUpdated;
		#endregion	// Collection events

		#region Notify property changed event
		/// <summary>
		/// Event to notify UI that values have changed.
		/// </summary>
		//---------------------------------------------------------------------
		public event PropertyChangedEventHandler PropertyChanged;
		#endregion	// Notify property changed event

		#region Play sound failure event
		/// <summary>
		/// Event to notify app that sound failed to play.
		/// </summary>
		public event EventHandler PlaySoundFailed;
		#endregion	// Play sound failure event

		#region Play sound complete event
		/// <summary>
		///Event to notify app that sound is done playing.
		/// </summary>
		public event EventHandler PlaySoundComplete;
		#endregion	// Play sound complete event

		#region StyleFeedItems
		/// <summary>
		/// Sets or gets whether or not feed items should be styled with HTML (HTML code displayed).
		/// </summary>
		public bool StyleFeedItems
		{
			// The setter raises no PropertyChanged; the value reaches storage only through
			// SaveSettings.
			set
			{
				if (bStyleFeedItems != value)
				{
					bStyleFeedItems = value;
				}
			}

			get
			{
				return bStyleFeedItems;
			}
		}
		#endregion StyleFeedItems

		#region ShowFeedListImages
		/// <summary>
		/// Sets or gets whether or not article images should be displayed on the feed page.
		/// </summary>
		public bool ShowFeedListImages
		{
			set
			{
				if (bShowFeedListImages != value)
				{
					bShowFeedListImages = value;
				}
			}

			get
			{
				return bShowFeedListImages;
			}
		}
		#endregion

		#region ShowFeedListImagesWiFiOnly
		/// <summary>
		/// Sets or gets whether or not article images should be displayed on the feed page.
		/// </summary>
		public bool ShowFeedListImagesWiFiOnly
		{
			// Defaults to true in GetSettings when no stored bool exists.
			set;
			get;
		}
		#endregion

		#region ShowTileUnreadCount
		/// <summary>
		/// Sets or gets whether or not tile should show unread counts.
		/// </summary>
		public bool ShowTileUnreadCount
		{
			set
			{
				// Only a real change refreshes tiles; turning counts off makes UpdateTileCounts
				// write a count of 0 to every active tile.
				if (bShowTileUnreadCounts != value)
				{
					bShowTileUnreadCounts = value;
					UpdateTileCounts();
				}
			}

			get
			{
				return bShowTileUnreadCounts;
			}
		}
		#endregion

		#region ShowTileLatestArticle
		/// <summary>
		/// Sets or gets whether or not tile should latest article title.
		/// </summary>
		public bool ShowTileLatestArticle
		{
			set
			{
				// Only a real change refreshes tiles; turning it off makes UpdateTileArticles
				// blank the back content of every active tile.
				if (bShowTileLatestArticle != value)
				{
					bShowTileLatestArticle = value;
					UpdateTileArticles();
				}
			}

			get
			{
				return bShowTileLatestArticle;
			}
		}
		#endregion

		#region ShowReadArticle
		/// <summary>
		/// Sets or gets whether or not read articles should be shown.
		/// </summary>
		public bool ShowReadArticle
		{
			set
			{
				if (bShowReadArticle != value)
				{
					bShowReadArticle = value;
				}
			}

			get
			{
				return bShowReadArticle;
			}
		}
		#endregion

		#region DisableLockWhenReading
		/// <summary>
		/// Sets or gets whether or not device should be locked when reading.
		/// </summary>
		public bool DisableLockWhenReading
		{
			set
			{
				if (bDisableLockWhenReading != value)
				{
					bDisableLockWhenReading = value;
					// On switching off, idle detection is restored only if it is currently
					// disabled, so the screen can lock again even while continuous reading stays
					// on.
					if (!DisableLockWhenReading && (PhoneApplicationService.Current.UserIdleDetectionMode ==
							IdleDetectionMode.Disabled))
					{
						PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Enabled;
					}
				}
			}

			get
			{
				return bDisableLockWhenReading;
			}
		}
		#endregion

		#region ContinuousRead
		/// <summary>
		/// Sets or gets whether or not feed items should be read continuously.
		/// </summary>
		public bool ContinuousRead
		{
			set
			{
				if (bContinuousReading != value)
				{
					bContinuousReading = value;
					// Idle detection is disabled only when continuous reading and
					// DisableLockWhenReading are both on; switching continuous reading off
					// restores it only when the lock option is on, and otherwise nothing changes.
					if (bContinuousReading && DisableLockWhenReading)
					{
						PhoneApplicationService.Current.UserIdleDetectionMode =
							IdleDetectionMode.Disabled;
					}
					else if (DisableLockWhenReading)
					{
						PhoneApplicationService.Current.UserIdleDetectionMode =
							IdleDetectionMode.Enabled;
					}
				}
			}

			get
			{
				return bContinuousReading;
			}
		}
		#endregion

		#region TotalRefresh
		/// <summary>
		/// Sets or gets whether or not app is currently refreshing all feeds.
		/// </summary>
		//---------------------------------------------------------------------
		public bool TotalRefresh
		{
			set;
			get;
		}
		#endregion

		#region RunUnderLockScreen
		/// <summary>
		/// Sets or gets whether or not app should continue to run under lock screen.
		/// </summary>
		public bool RunUnderLockScreen
		{
			set
			{
				// Only true is applied to the platform setting; assigning false records the choice
				// but leaves ApplicationIdleDetectionMode as it is.
				bRunUnderLockScreen = value;
				if (value)
				{
					PhoneApplicationService.Current.ApplicationIdleDetectionMode = IdleDetectionMode.Disabled;
				}
			}

			get
			{
				return bRunUnderLockScreen;
			}
		}
		#endregion

		#region StartPage
		/// <summary>
		/// Sets or gets the starting page.
		/// </summary>
		/// <value>Start page.</value>
		public StartPageType StartPage
		{
			get;
			set;
		}
		/// <summary>
		/// Integer view of StartPage; the cast in the setter does no range check, so any int
		/// becomes a StartPageType value.
		/// </summary>
		public int StartPageInt
		{
			get
			{
				return (int)StartPage;
			}
			set
			{
				StartPage = (StartPageType)value;
			}
		}
		#endregion

		#region GoogleReaderUser
		/// <summary>
		/// Gets or sets the Google Reader user.
		/// </summary>
		public string GoogleReaderUser
		{
			set
			{
				if (sGoogleReaderUser != value)
				{
					sGoogleReaderUser = value;
					// Credentials reach the reader only if the client already exists; otherwise
					// the GoogleReader getter copies them when it first builds the client.
					if (GoogleReader != null)
					{
						GoogleReader.User = sGoogleReaderUser;
						GoogleReaderUpdateFeeds = true;
					}
					NotifyPropertyChanged("GoogleReaderUser");
				}
			}

			get
			{
				return sGoogleReaderUser;
			}
		}
		#endregion

		#region GoogleReaderPassword
		/// <summary>
		/// Gets or sets the Google Reader password.
		/// </summary>
		public string GoogleReaderPassword
		{
			set
			{
				if (sGoogleReaderPassword != value)
				{
					sGoogleReaderPassword = value;
					// Same rule as for the user: an existing client gets the new password and a
					// feed-list refresh is flagged.
					if (GoogleReader != null)
					{
						GoogleReader.Password = sGoogleReaderPassword;
						GoogleReaderUpdateFeeds = true;
					}
					NotifyPropertyChanged("GoogleReaderPassword");
				}
			}

			get
			{
				return sGoogleReaderPassword;
			}
		}
		#endregion

		#region WebPageMobilizer
		/// <summary>
		/// Sets or gets the web page mobilizer to use when article is displayed online.
		/// </summary>
		public Mobilizer WebPageMobilizer
		{
			// Defaults to Mobilizer.Google in both the constructor and GetSettings.
			get;
			set;
		}
		#endregion

		#region AccentColor
		/// <summary>
		/// Sets or gets the theme's accent color.
		/// </summary>
		//---------------------------------------------------------------------
		public Color AccentColor
		{
			set;
			get;
		}
		#endregion

		#region ReadBrush
		/// <summary>
		/// Sets or gets the theme's read article color brush.
		/// </summary>
		//---------------------------------------------------------------------
		public SolidColorBrush ReadBrush
		{
			set;
			get;
		}
		#endregion

		#region DisabledBrush
		/// <summary>
		/// Sets or gets the theme's disabled color brush.
		/// </summary>
		//---------------------------------------------------------------------
		public SolidColorBrush DisabledBrush
		{
			set;
			get;
		}
		#endregion

		#region DisabledTextBrush
		/// <summary>
		/// Sets or gets the theme's disabled color brush.
		/// </summary>
		//---------------------------------------------------------------------
		public SolidColorBrush DisabledTextBrush
		{
			set;
			get;
		}
		#endregion

		#region AccentBrush
		/// <summary>
		/// Sets or gets the theme's accent color brush.
		/// </summary>
		//---------------------------------------------------------------------
		public SolidColorBrush AccentBrush
		{
			set;
			get;
		}
		#endregion

		#region AccentTextBrush
		/// <summary>
		/// Sets or gets the theme's accent text color brush.
		/// </summary>
		//---------------------------------------------------------------------
		public SolidColorBrush AccentTextBrush
		{
			set;
			get;
		}
		#endregion

		#region Feeds
		/// <summary>
		/// Sets or gets the collection of feeds.
		/// </summary>
		//---------------------------------------------------------------------
		public List<Feed> Feeds
		{
			// Flat list in the order feeds were added; created in Initialize, so it is null until
			// then.
			private set;
			get;
		}
		#endregion

		#region Display Feeds
		/// <summary>
		/// Sets or gets the collection of display feeds.
		/// </summary>
		//---------------------------------------------------------------------
		public ObservableCollection<Feed> DisplayFeeds
		{
			// Rebuilt by UpdateDisplayFeeds. With no selected category it holds one synthetic
			// category Feed per category plus every uncategorized feed; otherwise it holds that
			// category's feeds.
			private set;
			get;
		}
		#endregion

		#region SortedFeeds
		/// <summary>
		/// Sets or gets a sorted list of feeds.
		/// </summary>
		//---------------------------------------------------------------------
		public List<Feed> SortedFeeds
		{
			// The user-defined order. Each feed's SortPos string mirrors its index here after
			// UpdateSortPositions, and the move methods rearrange this list in place.
			private set;
			get;
		}
		#endregion

		#region StarredItems
		/// <summary>
		/// Gets a bindable collection of starred items.
		/// </summary>
		public FeedItemCollection StarredItems
		{
			// Created in Initialize and filled by UpdateStarredItems; items that lose their star
			// are pruned on the next update.
			set;
			get;
		}
		#endregion

		#region AllItems
		/// <summary>
		/// Gets a bindable collection of items.
		/// </summary>
		public FeedItemCollection AllItems
		{
			// Created in Initialize and filled page by page by UpdateAllItems through the private
			// AddFeedItems merge.
			set;
			get;
		}
		#endregion

		#region UnreadItems
		/// <summary>
		/// Gets a bindable collection of unread items.
		/// </summary>
		public FeedItemCollection UnreadItems
		{
			// Created in Initialize; UpdateUnreadItems drops items already read before appending
			// the next page.
			set;
			get;
		}
		#endregion

		#region BuildVersion
		/// <summary>
		/// Gets application build version.
		/// </summary>
		public string BuildVersion
		{
			get
			{
				// Read from App.BuildVersion on every access.
				return App.BuildVersion;
			}
		}
		#endregion

		#region UpdateCategory
		/// <summary>
		/// Sets or gets update category. 
		/// </summary>
		/// <value>Category name.</value>
		public string UpdateCategory
		{
			// Category that limits a total refresh. UpdateFeed copies SelectedCategory into it
			// when a refresh starts, and an empty value means all feeds.
			set;
			get;
		}
		#endregion

		#region SelectedCategory
		/// <summary>
		/// Sets or gets category to display. 
		/// </summary>
		/// <value>Category name.</value>
		public string SelectedCategory
		{
			get
			{
				return sSelectedCategory;
			}

			set
			{
				// Only a real change notifies and marks the display stale; the flag is set on the
				// shared App.MainView instance rather than on this object.
				if (sSelectedCategory != value)
				{
					sSelectedCategory = value;
					NotifyPropertyChanged("SelectedCategory");
					App.MainView.UpdateDisplayFeedsNeeded = true;
				}
			}
		}
		#endregion

		#region Loading
		/// <summary>
		/// Sets or gets whether a web request is pending.
		/// </summary>
		/// <value><c>true</c> if web request is pending; otherwise, <c>false</c>.</value>
		//---------------------------------------------------------------------
		public bool Loading
		{
			set
			{
				// The timer follows only real flips: true starts it, false stops it, logs the
				// elapsed milliseconds and resets it for the next run.
				if (bLoading != value)
				{
					bLoading = value;
					NotifyPropertyChanged("Loading");

					if (bLoading)
					{
						RdsDebug.Log("Loading started...");
						swTimer.Start();
					}
					else
					{
						swTimer.Stop();
						RdsDebug.Log("Loading complete (" + swTimer.ElapsedMilliseconds + " ms).");
						swTimer.Reset();
					}
				}
			}

			get
			{
				return bLoading;
			}
		}
		#endregion

		#region ShowUpdateAdvice
		/// <summary>
		/// Sets or gets whether or not to notify user to manually update all vs. auto update.
		/// </summary>
		public bool ShowUpdateAdvice
		{
			// Defaults to true outside reader mode, then takes the stored bool if one exists.
			set;
			get;
		}
		#endregion

		#region ShowMarkAllReadConfirmation
		/// <summary>
		/// Sets or gets whether or not to show confirmation when marking all articles as read on feeds page.
		/// </summary>
		public bool ShowMarkAllReadConfirmation
		{
			// Defaults to true in GetSettings; MarkAllRead checks it before marking every feed or
			// a category.
			set;
			get;
		}
		#endregion

		#region ShowMarkAllReadConfirmationOnFeedPage
		/// <summary>
		/// Sets or gets whether or not to show confirmation when marking all articles as read on single feed page.
		/// </summary>
		public bool ShowMarkAllReadConfirmationOnFeedPage
		{
			// Defaults to true in GetSettings; MarkAllRead checks it when one feed id is given.
			set;
			get;
		}
		#endregion

		#region ShowMarkVisibleReadConfirmation
		/// <summary>
		/// Sets or gets whether or not to show confirmation when marking all visible articles as read on reader page.
		/// </summary>
		public bool ShowMarkVisibleReadConfirmation
		{
			// Defaults to true in GetSettings; no method in this class reads it.
			set;
			get;
		}
		#endregion

		#region AutoUpdateOnStartup
		/// <summary>
		/// Sets or gets whether or not auto update on startup is enabled or not.
		/// </summary>
		public bool AutoUpdateOnStartup
		{
			// Defaults to false in GetSettings and is overridden by a stored bool.
			set;
			get;
		}
		#endregion

		#region UpdatingFeedStorage
		/// <summary>
		/// Gets whether or not app is currently refreshing all items in isolated storage.
		/// </summary>
		//---------------------------------------------------------------------
		public bool UpdatingFeedStorage
		{
			set
			{
				// Only a real change raises PropertyChanged; the rebuild and delete-index
				// completion handlers set it back to false.
				if (bUpdatingFeedStorage != value)
				{
					bUpdatingFeedStorage = value;
					NotifyPropertyChanged("UpdatingFeedStorage");
				}
			}

			get
			{
				return bUpdatingFeedStorage;
			}
		}
		#endregion

		#region FeedStorageUpdateProgress
		/// <summary>
		/// Gets percentage complete for isolated storage update.
		/// </summary>
		//---------------------------------------------------------------------
		public double FeedStorageUpdateProgress
		{
			set
			{
				// Only a real change raises PropertyChanged. No method in this class sets it, so
				// it stays at 0 unless assigned from outside.
				if (dFeedStorageUpdateProgress != value)
				{
					dFeedStorageUpdateProgress = value;
					NotifyPropertyChanged("FeedStorageUpdateProgress");
				}
			}

			get
			{
				return dFeedStorageUpdateProgress;
			}
		}
		#endregion

		#region StartupTime
		/// <summary>
		/// Sets or gets the startup time.
		/// </summary>
		public DateTime StartupTime
		{
			// NeedsUpdate treats any feed last updated before this time as stale.
			set;
			get;
		}
		#endregion

		#region Status
		/// <summary>
		/// Gets or sets the status of the app.
		/// </summary>
		//---------------------------------------------------------------------
		public string Status
		{
			set
			{
				// Only a real change raises PropertyChanged; fFeed_PropertyChanged copies each
				// feed's Status here.
				if (sStatus != value)
				{
					sStatus = value;
					NotifyPropertyChanged("Status");
				}
			}

			get
			{
				return sStatus;
			}
		}
		#endregion

		#region FontSize
		/// <summary>
		/// Gets or sets the font size (actually em size).
		/// </summary>
		//---------------------------------------------------------------------
		public int FontSize
		{
			set
			{
				// The setter raises no notification; GetSettings and Initialize assign it before
				// any binding is expected to read it.
				if (iFontSize != value)
				{
					iFontSize = value;
				}
			}

			get
			{
				return iFontSize;
			}
		}
		#endregion

		#region ShareLinks
		/// <summary>
		/// Gets or sets the collection of share links.
		/// </summary>
		public ShareLinks ShareLinks
		{
			get
			{
				// Created on first read; GetSettings and SaveSettings iterate it to load and store
				// each link's Enabled flag under the link's Name.
				if (shShareLinks == null)
				{
					shShareLinks = new ShareLinks();
				}
				return shShareLinks;
			}
		}
		#endregion	// ShareLinks

		#region RelatedLinks
		/// <summary>
		/// Gets or sets the collection of related links.
		/// </summary>
		//---------------------------------------------------------------------
		public RelatedLinks RelatedLinks
		{
			get
			{
				// Created on first read and then reused.
				if (shRelatedLinks == null)
				{
					shRelatedLinks = new RelatedLinks();
				}
				return shRelatedLinks;
			}
		}
		#endregion	// RelatedLinks

		#endregion	// Properties

		#region Public Methods
		#region Constructor
		/// <summary>
		/// Initializes a new instance of the <see cref="MainViewModel"/> class.
		/// </summary>
		public MainViewModel()
		{
			// Only scalar settings and the two sort and display lists are set up here; Feeds, the
			// item collections and the database stay null until Initialize runs.
			WebPageMobilizer = Mobilizer.Google;
			ContinuousRead = false;
			TotalRefresh = false;
			Status = string.Empty;

			GoogleReaderUpdateFeeds = true;

			SortedFeeds = new List<Feed>();
			DisplayFeeds = new ObservableCollection<Feed>();

			// Never taken while GoogleReaderMode is false; it would make UnreadCount changes
			// trigger saves as well.
			if (GoogleReaderMode)
			{
				saSaveProperties = new string[] { "Name", "Url", "UnreadCount" };
			}
		}
		#endregion

		#region Initialize
		/// <summary>
		/// Sets up the whole model in a fixed order. Speech and database objects and their event
		/// handlers come first, so index rebuild events raised during FeedDatabase.Initialize
		/// already have handlers. Collections are created next, and settings and licensing are read
		/// after that. Feeds are loaded only if the database reports a successful start;
		/// bClearFeeds only matters in reader mode.
		/// </summary>
		public void Initialize(bool bClearFeeds)
		{
			LicenseInformation licLicense = null;

			tmtTextToSpeech = new TtsMsTranslator();
			tmtTextToSpeech.PlayFunc = PlaySound;
			tmtTextToSpeech.SpeakItFailed += new EventHandler(TtsMsTranslator_PlaySoundFailed);

			FeedDatabase = new FeedDatabase();
			FeedDatabase.OnImportComplete += new EventHandler<ImportEventArgs>(FeedDatabase_OnImportComplete);

			FeedDatabase.OnRebuildIndexNeeded += new EventHandler<EventArgs>(FeedDatabase_OnRebuildIndexNeeded);
			FeedDatabase.OnRebuildIndexComplete += new EventHandler<RebuildIndexEventArgs>(FeedDatabase_OnRebuildIndexComplete);
			FeedDatabase.OnDeleteInvalidIndexesComplete +=
				new EventHandler<RebuildIndexEventArgs>(FeedDatabase_OnDeleteInvalidIndexesComplete);

			Feeds = new List<Feed>();
			StarredItems = new FeedItemCollection();
			AllItems = new FeedItemCollection();
			UnreadItems = new FeedItemCollection();

			try
			{
				// Theme resources box the size as double, hence the double unbox before
				// truncation; any failure, such as a missing key, falls back to 22. GetSettings
				// runs next and replaces this with the large theme size or the stored value.
				FontSize = (int)(double)Application.Current.Resources["PhoneFontSizeMedium"];
			}
			catch
			{
				FontSize = 22;
			}

			GetSettings();

			// Free builds always show ads. A paid build shows ads only while the license reports a
			// trial.
			ShowAds = App.FreeVersion;
			TrialMode = false;
			if (!App.FreeVersion)
			{
				licLicense = new LicenseInformation();
				TrialMode = licLicense.IsTrial();
				ShowAds = TrialMode;
			}

			// If the database fails to start, Feeds stays empty and no feed handlers are hooked.
			if (FeedDatabase.Initialize())
			{
				InitializeFeeds(bClearFeeds);
			}
		}
		#endregion

		#region InitializeFeeds
		/// <summary>
		/// Loads every stored feed (id -1) and registers each through AddFeed with bInitializing
		/// true, so no category placement or save happens. Feeds already in the list match through
		/// Equals and are updated rather than duplicated. Outside reader mode unread counts are
		/// then read from the database. bResetDisplay also empties the three item collections and
		/// rebuilds DisplayFeeds with a fresh sort.
		/// </summary>
		private void InitializeFeeds(bool bClearFeeds, bool bResetDisplay = false)
		{
			List<Feed> flFeeds = null;

			flFeeds = FeedDatabase.SelectFeed(-1);
			if (GoogleReaderMode)
			{
				flFeeds.Sort();
			}
			foreach (Feed fFeed in flFeeds)
			{
				if (bClearFeeds && GoogleReaderMode)
				{
					fFeed.NeedsToBeCleared = true;
				}
				AddFeed(fFeed, false, false, true);
			}
			if (!GoogleReaderMode)
			{
				FeedDatabase.LoadUnreadCounts(Feeds);
			}
			if (bResetDisplay)
			{
				AllItems.Clear();
				UnreadItems.Clear();
				StarredItems.Clear();
				UpdateDisplayFeeds(true);
			}
		}
		#endregion

		#region Shutdown
		/// <summary>
		/// Does nothing when Initialize never created the database. Otherwise it cancels every feed
		/// load, unhooks the database events and then shuts the database down, all through the
		/// shared App.MainView instance.
		/// </summary>
		public void Shutdown()
		{
			if (FeedDatabase != null)
			{
				App.MainView.UpdateFeedCancel();

				FeedDatabase.OnImportComplete -= FeedDatabase_OnImportComplete;
				FeedDatabase.OnRebuildIndexNeeded -= FeedDatabase_OnRebuildIndexNeeded;
				FeedDatabase.OnRebuildIndexComplete -= FeedDatabase_OnRebuildIndexComplete;
				FeedDatabase.OnDeleteInvalidIndexesComplete -= FeedDatabase_OnDeleteInvalidIndexesComplete;
				App.MainView.FeedDatabase.Shutdown();
			}
		}
		#endregion

		#region Speak
		/// <summary>
		/// Requires Initialize to have created the translator; the audio it produces comes back
		/// through PlaySound, which was set as its PlayFunc.
		/// </summary>
		public void Speak(string sText, string sLanguage)
		{
			tmtTextToSpeech.SpeakIt(sText, sLanguage); 
		}
		#endregion

		#region CancelSpeak
		public void CancelSpeak()
		{
			tmtTextToSpeech.Cancel();
		}
		#endregion

		#region PlaySound
		/// <summary>
		/// Plays a clip of spoken text. Loading is cleared because the audio has arrived, and any
		/// earlier clip is stopped and disposed before the new one is built from the stream. A pool
		/// thread then waits for the clip to end and raises PlaySoundComplete with sMore as the
		/// sender.
		/// </summary>
		public void PlaySound(Stream sSoundStream, string sMore)
		{
			App.MainView.Loading = false;

			StopSound();

			seSound = SoundEffect.FromStream(sSoundStream);
			seiSoundInst = seSound.CreateInstance();

			// Example: a 3.5 second clip started at 10:00:00.0 gives an end of 10:00:03.5;
			// PlayingSound turns false after that moment even if nothing polls it.
			dtPlayStop = DateTime.Now + seSound.Duration;

			// XNA audio in a phone app needs FrameworkDispatcher.Update before SoundEffect
			// playback.
			Microsoft.Xna.Framework.FrameworkDispatcher.Update();

			// Playback is started on the SoundEffect itself, not on seiSoundInst.
			seSound.Play();

			bSoundStopped = false;
			// The worker polls every 100 ms until the clip's estimated end (dtPlayStop) or until
			// StopSound sets bSoundStopped or releases this clip, as the next PlaySound does. When
			// stopped early, sMore is set to null so PlaySoundComplete does not continue reading
			// the rest.
			SoundEffect seClip = seSound;
			ThreadPool.QueueUserWorkItem((args) =>
			{
				if (!bSoundStopped)
				{
					while (PlayingSound())
					{
						Thread.Sleep(100);
						if (bSoundStopped || seClip.IsDisposed)
						{
							break;
						}
					}
				}

				if (bSoundStopped || seClip.IsDisposed)
				{
					sMore = null;
				}
				// Cleared so the next clip starts with a fresh stop flag.
				bSoundStopped = false;

				// Raised on the pool thread, not the UI thread; handlers must marshal UI work
				// themselves.
				if (PlaySoundComplete != null)
				{
					PlaySoundComplete(sMore, new EventArgs());
				}
			});
		}
		#endregion

		#region PlaySoundFailed
		/// <summary>
		/// Forwards the translator's failure event unchanged, keeping the original sender.
		/// </summary>
		public void TtsMsTranslator_PlaySoundFailed(object sender, EventArgs e)
		{
			if (PlaySoundFailed != null)
			{
				PlaySoundFailed(sender, e);
			}
		}
		#endregion

		#region PlayingSound
		public bool PlayingSound()
		{
			// True only while a clip is loaded, not disposed, and its estimated end time is still
			// ahead.
			return (seSound != null) && (!seSound.IsDisposed) && (DateTime.Now < dtPlayStop);
		}
		#endregion

		#region GetLanguages
		/// <summary>
		/// Shared across instances and filled once on the first call; GetLanguages locks on this
		/// list to guard that fill.
		/// </summary>
		static List<Language> llLanguages = new List<Language>();
		/// <summary>
		/// Culture names offered for speech; each becomes a CultureInfo for its display name.
		/// </summary>
		static string[] saIsoLangs = new string[]
		{
			"ca",
			"ca-es",
			"da",
			"da-dk",
			"de",
			"de-de",
			"en",
			"en-au",
			"en-ca",
			"en-gb",
			"en-in",
			"en-us",
			"es",
			"es-es",
			"es-mx",
			"fi",
			"fi-fi",
			"fr",
			"fr-ca",
			"fr-fr",
			"it",
			"it-it",
			"ja",
			"ja-jp",
			"ko",
			"ko-kr",
			"nb-no",
			"nl",
			"nl-nl",
			"no",
			"pl",
			"pl-pl",
			"pt",
			"pt-br",
			"pt-pt",
			"ru",
			"ru-ru",
			"sv",
			"sv-se",
			"zh-cn",
			"zh-hk",
			"zh-tw"
		};
		/// <summary>
		/// Builds the list once: each culture name that the platform accepts becomes a Language
		/// with its display name, names that throw are skipped, and the result is sorted by
		/// Language's own comparison. Every call returns the same shared list object, so callers
		/// must not change it.
		/// </summary>
		public static List<Language> GetLanguages()
		{
			lock (llLanguages)
			{
				if (llLanguages.Count <= 0)
				{
					CultureInfo ciLang = null;
					foreach (var sIsoLang in saIsoLangs)
					{
						try
						{
							ciLang = new CultureInfo(sIsoLang);
							if (ciLang != null)
							{
								llLanguages.Add(new Language { Name = ciLang.DisplayName, IsoName = sIsoLang });
							}
						}
						catch { }
					}
					llLanguages.Sort();
				}
			}
			return llLanguages;
		}
		#endregion

		#region StopSound
		public void StopSound()
		{
			// Set before disposal so a polling worker from PlaySound sees the stop and passes null
			// as the continuation text.
			bSoundStopped = true;

			if (seSound != null)
			{
				// seiSoundInst is dereferenced without a null check; PlaySound always assigns it
				// together with seSound.
				if (!seiSoundInst.IsDisposed)
				{
					if (seiSoundInst.State == SoundState.Playing)
					{
						seiSoundInst.Stop();
					}

					seiSoundInst.Dispose();
				}

				if (!seSound.IsDisposed)
				{
					seSound.Dispose();
				}

				// Both references are dropped, so PlayingSound returns false from here on.
				seiSoundInst = null;
				seSound = null;
			}
		}
		#endregion

		#region IsWifiEnabled
		public bool IsWifiEnabled()
		{
			// Reports whether the WiFi radio is enabled on the device, not whether a WiFi
			// connection is active.
			return DeviceNetworkInformation.IsWiFiEnabled;
		}
		#endregion

		#region FeedDatabase_OnRebuildIndexNeeded
		/// <summary>
		/// Raised by the database when its indexes need rebuilding. On Cancel the handler throws,
		/// and the exception travels back into whichever database call raised the event. On OK the
		/// rebuild starts, and its result comes back through FeedDatabase_OnRebuildIndexComplete.
		/// </summary>
		private void FeedDatabase_OnRebuildIndexNeeded(object sender, EventArgs e)
		{
			RdsDebug.Log("FeedDatabase_OnRebuildIndexNeeded: Running...");
			if (MessageBox.Show(string.Format(MiveRex.Resource.FeedIndexRebuildNeeded, 
				App.AppName), MiveRex.Resource.Error, MessageBoxButton.OKCancel) == MessageBoxResult.Cancel)
			{
				throw new Exception("FeedIndexRebuildCanceled");
			}
			RdsDebug.Log("FeedDatabase_OnRebuildIndexNeeded: Calling RebuildIndexes...");
			FeedDatabase.RebuildIndexes();
			RdsDebug.Log("FeedDatabase_OnRebuildIndexNeeded: Complete.");
		}
		#endregion

		#region FeedDatabase_OnRebuildIndexComplete
		void FeedDatabase_OnRebuildIndexComplete(object sender, RebuildIndexEventArgs e)
		{
			// Success clears the storage flag and reloads feeds. Failure tries
			// DeleteInvalidIndexes and returns, leaving the reload to
			// FeedDatabase_OnDeleteInvalidIndexesComplete.
			if (e.IndexesRebuilt && e.Error == null)
			{
				RdsDebug.Log("FeedDatabase_OnRebuildIndexComplete: Rebuild succeded.");
				MessageBox.Show(MiveRex.Resource.FeedIndexesRebuilt);
				App.MainView.UpdatingFeedStorage = false;
			}
			else
			{
				RdsDebug.Log("FeedDatabase_OnRebuildIndexComplete: Rebuild failed.");
				MessageBox.Show(MiveRex.Resource.FeedIndexRebuildFailed);
				FeedDatabase.DeleteInvalidIndexes();
				return;
			}

			RdsDebug.Log("FeedDatabase_OnRebuildIndexComplete: Calling InitializeFeeds...");
			// Reload with clearing and a display reset, so item lists built from the old indexes
			// are discarded.
			InitializeFeeds(true, true);
			RdsDebug.Log("FeedDatabase_OnRebuildIndexComplete: Complete.");
		}
		#endregion

		#region FeedDatabase_OnDeleteInvalidIndexesComplete
		void FeedDatabase_OnDeleteInvalidIndexesComplete(object sender, RebuildIndexEventArgs e)
		{
			// Cleared whether or not the delete worked, since either way the storage operation is
			// over.
			App.MainView.UpdatingFeedStorage = false;

			if ((!e.IndexesRebuilt) || (e.Error != null))
			{
				RdsDebug.Log("FeedDatabase_OnDeleteInvalidIndexesComplete: Rebuild failed.");
				MessageBox.Show(string.Format(MiveRex.Resource.FeedIndexDeleteFailed, 
					App.AppName), MiveRex.Resource.Error, MessageBoxButton.OK);
			}

			RdsDebug.Log("FeedDatabase_OnDeleteInvalidIndexesComplete: Calling InitializeFeeds...");
			// Feeds are reloaded even after a failure, so the app continues with whatever the
			// database still holds.
			InitializeFeeds(true, true);
			RdsDebug.Log("FeedDatabase_OnDeleteInvalidIndexesComplete: Complete.");
		}
		#endregion

		#region FeedDatabase_OnImportComplete
		void FeedDatabase_OnImportComplete(object sender, ImportEventArgs e)
		{
			// Only a successful import reloads; existing feeds are updated in place and new ones
			// appended, then the display is rebuilt.
			if (e.FeedsImported)
			{
				InitializeFeeds(false, true);
			}
		}
		#endregion

		#region UpdateSortFeeds
		private void UpdateSortFeeds()
		{
			// Rebuilds SortedFeeds from Feeds and sorts it with Feed's own comparison, so any
			// order kept only in SortedFeeds is replaced.
			SortedFeeds.Clear();
			SortedFeeds.AddRange(Feeds);
			SortedFeeds.Sort();
		}
		#endregion

		#region GetCurrentCategories
		/// <summary>
		/// Collects each distinct non-empty category name in SortedFeeds and sorts the result.
		/// Matching uses ordinal string equality, so names differing only in case appear as
		/// separate entries. An empty SortedFeeds gives an empty list.
		/// </summary>
		public List<string> GetCurrentCategories()
		{
			bool bFound;
			List<string> lsCategories = new List<string>();

			foreach (Feed fFeed in SortedFeeds)
			{
				if ((!string.IsNullOrEmpty(fFeed.CategoryName)) && (!lsCategories.Contains(fFeed.CategoryName)))
				{
					bFound = false;
					foreach (string sCategory in lsCategories)
					{
						if (sCategory.Equals(fFeed.CategoryName))
						{
							bFound = true;
							break;
						}
					}

					if (!bFound)
					{
						lsCategories.Add(fFeed.CategoryName);
					}
				}
			}

			lsCategories.Sort();
			return lsCategories;
		}
		#endregion

		#region ChangeFeedCategory
		/// <summary>
		/// Changes feed category and returns whether save needed or not.
		/// </summary>
		/// <param name="fFeed">Feed of interest.</param>
		/// <param name="sPrevCategory">Previous category.</param>
		/// <param name="sNewCategory">New category.</param>
		/// <returns>Bool indicated whether resave needed.</returns>
		public bool ChangeFeedCategory(Feed fFeed, string sPrevCategory, string sNewCategory)
		{
			// Sets the category and moves the feed within SortedFeeds, with three cases. A null
			// previous category means a new feed: it is placed after the index from
			// FindNextCategoryFeedEnd, or appended. An empty previous category means an
			// uncategorized feed: it moves only when the new category is non-empty and an end
			// index is found. A non-empty previous category means a recategorized feed: it is
			// removed, then appended, or inserted after the end index. Any move rewrites sort
			// positions.
			int iIndex = -1;
			bool bRet = false;

			fFeed.CategoryName = sNewCategory;
			if (sPrevCategory == null)
			{
				// Added first.
				iIndex = FindLastCategoryFeed(fFeed);
				if (!string.IsNullOrEmpty(sNewCategory))
				{
					// Example: SortedFeeds [a0, a1, b2, b3, c4] and a new feed in category a: the
					// scan returns 3, the end of the b block, so the feed is inserted at 4, just
					// after b3.
					iIndex = FindNextCategoryFeedEnd(fFeed);
					if ((iIndex != -1) && (iIndex < (SortedFeeds.Count - 1)))
					{
						SortedFeeds.Insert(++iIndex, fFeed);
					}
					else
					{
						SortedFeeds.Add(fFeed);
					}
				}
				else
				{
					SortedFeeds.Add(fFeed);
				}

				bRet = true;
			}
			else if (string.IsNullOrEmpty(sPrevCategory))
			{
				// Has no category previously.
				if (!string.IsNullOrEmpty(sNewCategory))
				{
					if ((iIndex = FindNextCategoryFeedEnd(fFeed)) >= 0)
					{
						// If already has index, make sure it is removed before adding.
						if (SortedFeeds.IndexOf(fFeed) <= iIndex)
						{
							// Remove shifts every later feed left by one. Example: a feed at 1
							// with a target end of 4 moves the target to 3, and the insert at 4
							// still lands right after that block.
							iIndex--;
						}

						SortedFeeds.Remove(fFeed);
						if (iIndex + 1 >= SortedFeeds.Count)
						{
							SortedFeeds.Add(fFeed);
						}
						else
						{
							SortedFeeds.Insert(iIndex + 1, fFeed);
						}
						bRet = true;
					}
				}
			}
			else
			{
				// Has a category previously.
				SortedFeeds.Remove(fFeed);
				if (string.IsNullOrEmpty(sNewCategory))
				{
					// Place at end if removing category.
					SortedFeeds.Add(fFeed);
				}
				else
				{
					// Insert after last member of category.
					iIndex = FindNextCategoryFeedEnd(fFeed);
					// An end index at or past the last slot, including the iCount value returned
					// when the category is last, means append.
					if ((iIndex < 0) || (iIndex >= SortedFeeds.Count - 1))
					{
						SortedFeeds.Add(fFeed);
					}
					else
					{
						SortedFeeds.Insert(iIndex + 1, fFeed);
					}
				}
				bRet = true;
			}

			if (bRet)
			{
				UpdateSortPositions();
			}

			// Returns true on every path; bRet only decides whether sort positions are rewritten.
			return true;
		}
		#endregion

		#region UpdateSortPositions
		/// <summary>
		/// Gives every feed in SortedFeeds a five-digit, zero-padded position equal to its index.
		/// Example: index 7 becomes "00007", and indexes above 99999 simply get more digits. Only
		/// feeds whose stored position differs are saved through UpdateFeed. Every feed is logged,
		/// and the display is marked stale.
		/// </summary>
		private void UpdateSortPositions()
		{
			int iCounter = 0;
			foreach (Feed fFeed in SortedFeeds)
			{
				if (!fFeed.SortPos.Equals(iCounter.ToString("00000")))
				{
					fFeed.SortPos = iCounter.ToString("00000");
					UpdateFeed(fFeed);
				}
				iCounter++;
				RdsDebug.Log(fFeed.ToString());
			}
			UpdateDisplayFeedsNeeded = true;
		}
		#endregion

		#region FindFirstCategoryFeed
		/// <summary>
		/// Returns the first SortedFeeds index of the feed's category, ignoring case by current
		/// culture. For a synthetic category feed the category is its Name. A feed without a
		/// category gets its own index, and -1 means no match. Every scanned feed must have a
		/// non-null CategoryName.
		/// </summary>
		private int FindFirstCategoryFeed(Feed fFeed)
		{
			int iCount = SortedFeeds.Count;
			string sCategory = null;

			sCategory = fFeed.CategoryName;
			if (fFeed.IsCategory)
			{
				sCategory = fFeed.Name;
			}

			if (string.IsNullOrEmpty(sCategory))
			{
				return SortedFeeds.IndexOf(fFeed);
			}

			for (int i = 0; i < iCount; i++)
			{
				if (SortedFeeds[i].CategoryName.Equals(sCategory, StringComparison.CurrentCultureIgnoreCase))
				{
					return i;
				}
			}

			return -1;
		}
		#endregion

		#region FindLastCategoryFeed
		/// <summary>
		/// Returns the index of the last feed in the first run of the feed's category. Example: [a,
		/// a, b] gives 1 for category a, but [b, a, a] gives -1, because a run that reaches the end
		/// of the list never meets a different category. MoveFeedBottom relies on that -1 to
		/// append. A feed without a category gets its own index.
		/// </summary>
		private int FindLastCategoryFeed(Feed fFeed)
		{
			int iCount = SortedFeeds.Count;
			Feed fCurFeed = null;
			bool bFound = false;

			if (string.IsNullOrEmpty(fFeed.CategoryName))
			{
				return SortedFeeds.IndexOf(fFeed);
			}

			for (int i = 0; i < iCount; i++)
			{
				fCurFeed = SortedFeeds[i];
				if ((!bFound) && (fCurFeed.CategoryName.Equals(fFeed.CategoryName, StringComparison.CurrentCultureIgnoreCase)))
				{
					bFound = true;
				}
				else if (bFound && (!fCurFeed.CategoryName.Equals(fFeed.CategoryName, 
						StringComparison.CurrentCultureIgnoreCase)))
				{
					return i - 1;
				}
			}

			return -1;
		}
		#endregion

		#region FindNextCategoryFeed
		/// <summary>
		/// Returns the index of the first feed after the category's run; -1 when the run reaches
		/// the end or the category is absent. An uncategorized feed gets its own index plus one, so
		/// a feed at the last slot yields SortedFeeds.Count, but MoveFeedDown returns before
		/// calling this in that case.
		/// </summary>
		private int FindNextCategoryFeed(Feed fFeed)
		{
			int iCount = SortedFeeds.Count;
			int iLoc;
			Feed fCurFeed = null;
			bool bFound = false;

			if (string.IsNullOrEmpty(fFeed.CategoryName))
			{
				iLoc = SortedFeeds.IndexOf(fFeed);

				if ((iLoc == -1) || (iLoc >= SortedFeeds.Count))
				{
					return -1;
				}

				return iLoc + 1;
			}

			for (int i = 0; i < iCount; i++)
			{
				fCurFeed = SortedFeeds[i];
				if ((!bFound) && (fCurFeed.CategoryName.Equals(fFeed.CategoryName, StringComparison.CurrentCultureIgnoreCase)))
				{
					bFound = true;
				}
				else if (bFound && (!fCurFeed.CategoryName.Equals(fFeed.CategoryName, StringComparison.CurrentCultureIgnoreCase)))
				{
					return i;
				}
			}

			return -1;
		}
		#endregion

		#region FindNextCategoryFeedEnd
		/// <summary>
		/// Returns the index of the last feed in the category that follows fFeed's category, so
		/// that an insert at index + 1 lands after that category. The feed itself is skipped while
		/// scanning.
		/// </summary>
		private int FindNextCategoryFeedEnd(Feed fFeed)
		{
			int iCount = SortedFeeds.Count;
			Feed fCurFeed = null;
			string sNextCategory = null;
			bool bFound = false;
			bool bFoundNext = false;

			if (string.IsNullOrEmpty(fFeed.CategoryName))
			{
				// Uncategorized feeds are their own block, so their end is their own index.
				return SortedFeeds.IndexOf(fFeed);
			}

			for (int i = 0; i < iCount; i++)
			{
				fCurFeed = SortedFeeds[i];
				// Skipped so a feed already in the list, but moving to this category, does not
				// count as a member.
				if (fCurFeed != fFeed)
				{
					if ((!bFound) && (fCurFeed.CategoryName.Equals(fFeed.CategoryName, 
							StringComparison.CurrentCultureIgnoreCase)))
					{
						bFound = true;
					}
					else if (bFound && (!bFoundNext) && (!fCurFeed.CategoryName.Equals(fFeed.CategoryName, 
							StringComparison.CurrentCultureIgnoreCase)))
					{
						bFoundNext = true;
						sNextCategory = fCurFeed.CategoryName;
						if (string.IsNullOrEmpty(sNextCategory))
						{
							// When the following block is uncategorized, the end of the feed's own
							// category is returned instead, which keeps new members ahead of the
							// loose feeds.
							return i - 1;
						}
					}
					else if (bFoundNext && (!fCurFeed.CategoryName.Equals(sNextCategory,
							StringComparison.CurrentCultureIgnoreCase)))
					{
						return i - 1;
					}
				}
			}

			if ((bFound) && (!bFoundNext))
			{
				// The category was found but is last in the list; callers treat this out-of-range
				// value as an append.
				return iCount;
			}

			return -1;
		}
		#endregion

		#region FindPrevCategoryFeed
		/// <summary>
		/// Returns the index where the block before the feed's block starts. Example: [x, b1, b2,
		/// a1] for a feed in a: the feed before a1 is b2, and the first b sits at 1, so the result
		/// is 1. An uncategorized previous feed is a block of one and returns its own index. The
		/// result is -1 when nothing precedes the block.
		/// </summary>
		private int FindPrevCategoryFeed(Feed fFeed)
		{
			int iCount = SortedFeeds.Count;
			int iLoc = -1;
			int iRet = -1;
			Feed fCurFeed = null;

			if (string.IsNullOrEmpty(fFeed.CategoryName))
			{
				iLoc = SortedFeeds.IndexOf(fFeed);
				if (iLoc <= 0)
				{
					return -1;
				}
				else
				{
					iRet = iLoc - 1;
					fCurFeed = SortedFeeds[iLoc - 1];
				}
			}
			else
			{
				fCurFeed = null;
				for (int i = 0; i < SortedFeeds.Count; i++)
				{
					if (SortedFeeds[i].CategoryName.Equals(fFeed.CategoryName, StringComparison.CurrentCultureIgnoreCase))
					{
						if (i <= 0)
						{
							return -1;
						}
						else
						{
							iRet = i - 1;
							fCurFeed = SortedFeeds[i - 1];
						}
						break;
					}
				}
			}

			// With no previous feed, or a previous feed without a category, that index is already
			// the block start.
			if ((iRet == -1) || (string.IsNullOrEmpty(fCurFeed.CategoryName)))
			{
				return iRet;
			}

			// Find first item of category.
			for (int i = 0; i < SortedFeeds.Count; i++)
			{
				if (SortedFeeds[i].CategoryName.Equals(fCurFeed.CategoryName, StringComparison.CurrentCultureIgnoreCase))
				{
					return i;
				}
			}

			return -1;
		}
		#endregion

		#region AddFeed
		/// <summary>
		/// Adds feed to feeds list.
		/// </summary>
		/// <param name="fFeed">Feed to add.</param>
		/// <param name="bSaveSettings">Whether feed should be saved to the database.</param>
		//---------------------------------------------------------------------
		public void AddFeed(Feed fFeed, bool bSaveSettings, bool bSaveOnGoogle, bool bInitializing = false, 
			bool bUpdateDisplayFeeds = true)
		{
			Feed fExistingFeed = null;

			if (fFeed == null)
			{
				return;
			}

			foreach (Feed tempFeed in Feeds)
			{
				if (tempFeed.Equals(fFeed))
				{
					fExistingFeed = tempFeed;
					break;
				}
			}

			if (fExistingFeed != null)
			{
				fExistingFeed.Name = fFeed.Name;
				fExistingFeed.SortPos = fFeed.SortPos;
				// Both CategoryName values must be non-null here, because Equals is called on the
				// existing one.
				if (!fExistingFeed.CategoryName.Equals(fFeed.CategoryName))
				{
					ChangeFeedCategory(fExistingFeed, fExistingFeed.CategoryName, fFeed.CategoryName);
				}
				fExistingFeed.CategoryPath = fFeed.CategoryPath;
				if (bSaveSettings)
				{
					FeedDatabase.AddModify(fExistingFeed);
				}
				if (GoogleReaderMode)
				{
					if (bSaveOnGoogle)
					{
						if (fFeed.Url.StartsWith("feed/"))
						{
							fFeed.Url = fFeed.Url + "feed/" + fFeed.Url;
						}
						grReader.EditFeed(fExistingFeed.Name, fExistingFeed.Url, fExistingFeed.CategoryName);
					}
				}
			}
			else
			{
				fFeed.Loaded += new EventHandler<FeedItemsLoadedEventArgs>(fFeed_Loaded);
				fFeed.PropertyChanged += new PropertyChangedEventHandler(fFeed_PropertyChanged);
				fFeed.ItemPropertyChanged += new PropertyChangedEventHandler(fFeed_ItemPropertyChanged);

				// During initialization SortedFeeds is filled later in one pass by
				// UpdateSortFeeds, so no per-feed placement happens.
				if (!bInitializing)
				{
					ChangeFeedCategory(fFeed, null, fFeed.CategoryName);
				}

				Feeds.Add(fFeed);

				if (bSaveSettings)
				{
					FeedDatabase.AddModify(fFeed);
					// The display is refreshed only on a saved add; bulk callers can pass false
					// and rebuild once at the end.
					if (bUpdateDisplayFeeds)
					{
						UpdateDisplayFeeds(true);
					}
				}

				if (GoogleReaderMode)
				{
					if (bSaveOnGoogle)
					{
						if (!fFeed.Url.StartsWith("feed/"))
						{
							fFeed.Url = "feed/" + fFeed.Url;
						}
						grReader.AddFeed(fFeed.Name, fFeed.Url, fFeed.CategoryName);
					}
				}
			}
		}
		#endregion	// AddFeed

		#region NeedsUpdate
		/// <summary>
		/// Returns whether feed needs to be updated.
		/// </summary>
		/// <param name="fFeed">Feed of interest.</param>
		//---------------------------------------------------------------------
		public bool NeedsUpdate(Feed fFeed)
		{
			// A feed is stale if it was never updated or was last updated before this app start.
			// Example: StartupTime 09:00 and LastUpdated 08:59 gives true; LastUpdated 09:01 gives
			// false.
			if (App.MainView.GoogleReaderMode)
			{
				if ((fFeed.LastGoogleUpdated == DateTime.MinValue) ||
					(fFeed.LastGoogleUpdated < App.MainView.StartupTime))
				{
					return true;
				}
			}
			else
			{
				if ((fFeed.LastUpdated == DateTime.MinValue) ||
					(fFeed.LastUpdated < App.MainView.StartupTime))
				{
					return true;
				}
			}

			return false;
		}
		#endregion	// NeedsUpdate

		#region UpdateFeed
		/// <summary>
		/// Saves feed to the database.
		/// </summary>
		/// <param name="fFeed">Feed to save.</param>
		//---------------------------------------------------------------------
		public void UpdateFeed(Feed fFeed)
		{
			// Null is ignored; otherwise the whole feed record is written through AddModify.
			if (fFeed == null)
			{
				return;
			}

			FeedDatabase.AddModify(fFeed);
		}
		#endregion	// UpdateFeed

		#region RemoveFeed
		/// <summary>
		/// Removes feed with passed in ID.
		/// </summary>
		/// <param name="iFeedId">Unique feed ID</param>
		//---------------------------------------------------------------------
		public void RemoveFeed(int iFeedId)
		{
			// Removes one feed from the database and memory. GetFeed runs first and sets
			// fLastGetFeed to this feed, so the cache check that follows always finds it and
			// clears it. Loaded and PropertyChanged are unhooked before the feed leaves Feeds, the
			// display is rebuilt with a fresh sort, and the feed is disposed. Any exception is
			// logged and swallowed, leaving whatever steps already ran in effect.
			string sFeedUrl;
			Feed fFeed = null;

			try
			{
				fFeed = GetFeed(iFeedId);
				if (fFeed == null)
				{
					return;
				}

				sFeedUrl = fFeed.Url;

				if (fLastGetFeed.Id == iFeedId)
				{
					fLastGetFeed = null;
				}

				FeedDatabase.Delete(fFeed);
				fFeed.Loaded -= fFeed_Loaded;
				fFeed.PropertyChanged -= fFeed_PropertyChanged;

				Feeds.Remove(fFeed);
				UpdateDisplayFeeds(true);
				fFeed.Dispose();
				fFeed = null;
				if (GoogleReaderMode)
				{
					grReader.RemoveFeed(sFeedUrl);
				}
			}
			catch (Exception e)
			{
				RdsDebug.Log(e.ToString());
			}
		}
		#endregion	// RemoveFeed

		#region RemoveCategory
		/// <summary>
		/// Removes all feeds in a category.
		/// </summary>
		/// <param name="sCategory">Category to remove.</param>
		public void RemoveCategory(string sCategory)
		{
			// Removes every feed whose category equals sCategory by ordinal, case-sensitive
			// comparison. A null or empty name does nothing. Feeds leave the list at once;
			// database deletes and disposal run later on a pool thread. The display is rebuilt
			// even if the loop throws.
			List<Feed> flDeleteFeeds = new List<Feed>();
			Feed fFeed = null;
			int iIndex = 0;
			int iCount = 0;

			if (string.IsNullOrEmpty(sCategory))
			{
				return;
			}

			try
			{
				iCount = Feeds.Count;
				for (iIndex = 0; iIndex < iCount; iIndex++)
				{
					fFeed = Feeds[iIndex];
					if (fFeed.CategoryName.Equals(sCategory))
					{
						flDeleteFeeds.Add(fFeed);
						fFeed.Loaded -= fFeed_Loaded;
						fFeed.PropertyChanged -= fFeed_PropertyChanged;

						// Removing shifts the next feed into this slot, so the counters step back
						// and the same index is checked again. Example: removing at 2 with 5 feeds
						// leaves 4, and the next pass reads the new feed at 2.
						Feeds.RemoveAt(iIndex);
						iCount--;
						iIndex--;
					}
				}
				ThreadPool.QueueUserWorkItem((func) =>
				{
					foreach (Feed fDelFeed in flDeleteFeeds)
					{
						FeedDatabase.Delete(fDelFeed);
						fDelFeed.Dispose();
					}
				});
			}
			catch (Exception e)
			{
				RdsDebug.Log(e.ToString());
			}
			UpdateDisplayFeeds(true);
		}
		#endregion	// RemoveCategory

		#region GetFeed
		/// <summary>
		/// Returns feed with passed in ID.  
		/// </summary>
		/// <param name="iFeedId">Unique feed ID.</param>
		/// <returns>Matching feed, null if nothing matches.</returns>
		//---------------------------------------------------------------------
		public Feed GetFeed(int iFeedId)
		{
			// The one-entry cache skips the linear scan when the same id is asked for repeatedly,
			// as the tile and page code tends to do.
			if ((fLastGetFeed != null) && (fLastGetFeed.Id == iFeedId))
			{
				return fLastGetFeed;
			}

			foreach (Feed fFeed in Feeds)
			{
				if (fFeed.Id == iFeedId)
				{
					fLastGetFeed = fFeed;
					return fFeed;
				}
			}

			return null;
		}
		#endregion	// GetFeed

		#region GetFeedIndex
		/// <summary>
		/// Returns index of feed with passed in ID.  
		/// </summary>
		/// <param name="iFeedId">Unique feed ID.</param>
		/// <returns>Feed index, -1 if no match found.</returns>
		//---------------------------------------------------------------------
		public int GetFeedIndex(int iFeedId)
		{
			// Returns a position in Feeds, the insertion-order list, not in SortedFeeds.
			int iCount = Feeds.Count;
			for (int i = 0; i < iCount; i++)
			{
				if (Feeds[i].Id == iFeedId)
				{
					return i;
				}
			}

			return -1;
		}
		#endregion	// GetFeedIndex

		#region UpdateFeedItem
		/// <summary>
		/// Updates passed in feed item in its feed.
		/// </summary>
		/// <param name="fiItem">Updated feed item.</param>
		//---------------------------------------------------------------------
		public void UpdateFeedItem(FeedItem fiItem)
		{
			// Outside reader mode the save is queued on the thread pool, so it may finish after
			// the caller has moved on, and save errors do not reach the caller.
			if (fiItem == null)
			{
				return;
			}

			if (GoogleReaderMode)
			{
				FeedDatabase.AddModify(fiItem);
			}
			else
			{
				ThreadPool.QueueUserWorkItem((func) =>
				{
					FeedDatabase.AddModify(fiItem);
				});
			}
		}
		#endregion	// UpdateFeedItem

		#region UpdateFeedItem
		/// <summary>
		/// Updates passed in feed items in their feeds.
		/// </summary>
		/// <param name="filItems">Updated feed items.</param>
		//---------------------------------------------------------------------
		public void UpdateFeedItem(List<FeedItem> filItems)
		{
			// Runs on the calling thread; null or empty lists are ignored.
			if ((filItems == null) || (filItems.Count == 0))
			{
				return;
			}

			RdsDebug.Log("Calling AddModify for " + filItems.Count + " items.");
			FeedDatabase.AddModify(filItems);
			RdsDebug.Log("Complete.");
		}
		#endregion	// UpdateFeedItem

		#region UpdateFeedItemIndex
		/// <summary>
		/// Updates index of passed in feed item.
		/// </summary>
		/// <param name="fiItem">Updated feed item.</param>
		//---------------------------------------------------------------------
		public void UpdateFeedItemIndex(FeedItem fiItem)
		{
			// Queued on the thread pool; fFeed_ItemPropertyChanged calls this for each flag
			// change.
			if (fiItem == null)
			{
				return;
			}

			ThreadPool.QueueUserWorkItem((func) =>
			{
				FeedDatabase.AddModifyIndex(fiItem);
			});
		}
		#endregion	// UpdateFeedItemIndex

		#region RemoveFeedItem
		/// <summary>
		/// Removes passed in feed item in its feed.
		/// </summary>
		/// <param name="fiItem">Feed item to remove.</param>
		//---------------------------------------------------------------------
		public void RemoveFeedItem(FeedItem fiItem)
		{
			if (fiItem == null)
			{
				return;
			}

			// The delete runs later on a pool thread, so the item may still be in the database
			// when this returns.
			ThreadPool.QueueUserWorkItem((func) =>
			{
				FeedDatabase.Delete(fiItem);
			});

		}
		#endregion	// RemoveFeedItem

		#region RemoveFeedItem
		/// <summary>
		/// Removes passed in feed items in their feeds.
		/// </summary>
		/// <param name="filItems">Feed items to remove.</param>
		//---------------------------------------------------------------------
		public void RemoveFeedItem(List<FeedItem> filItems)
		{
			// Runs on the calling thread, unlike the single-item overload.
			if ((filItems == null) || (filItems.Count == 0))
			{
				return;
			}

			RdsDebug.Log("Calling Delete for " + filItems.Count + " items.");
			FeedDatabase.Delete(filItems);
			RdsDebug.Log("Complete.");
		}
		#endregion	// RemoveFeedItem

		#region GetFeedItem
		/// <summary>
		/// Returns feed item matching to passed in feed id.
		/// </summary>
		/// <param name="iFeedId">Feed of interest.</param>
		/// <param name="iItemId">Item of interest.</param>
		/// <returns>Matching feed item.</returns>
		//---------------------------------------------------------------------
		public FeedItem GetFeedItem(int iFeedId, int iItemId)
		{
			// Searches only items already loaded into the feed's Items; an item stored only in the
			// database returns null.
			Feed fFeed = GetFeed(iFeedId);

			if (fFeed == null)
			{
				return null;
			}

			foreach (FeedItem fiItem in fFeed.Items)
			{
				if (fiItem.Id == iItemId)
				{
					return fiItem;
				}
			}

			return null;
		}
		#endregion	// GetFeedItem

		#region MoveFeedUp
		/// <summary>
		/// Moves a feed, or a whole category block, one step up. When the feed belongs to the
		/// selected category, it trades places only with the previous feed of the same category,
		/// and both SortPos values must parse as integers. Otherwise the feed's block moves to the
		/// start of the previous block. Example: [x, a1, a2] moving category a gives [a1, a2, x].
		/// Sort positions are rewritten and the display rebuilt.
		/// </summary>
		public void MoveFeedUp(Feed fFeed)
		{
			int iFirstFeedLoc;
			int iPrevFeedLoc;
			int iPrevFirstFeedLoc;
			int iCurSortPos;
			int iPrevSortPos;
			string sCategory;
			Feed fCurFeed = null;
			Feed fPrevFeed = null;

			if (fFeed == null)
			{
				return;
			}

			if (fFeed.IsCategory)
			{
				iFirstFeedLoc = FindFirstCategoryFeed(fFeed);
				// A synthetic category feed is replaced by the first real feed of that category.
				fFeed = SortedFeeds[iFirstFeedLoc];
			}
			else
			{
				iFirstFeedLoc = SortedFeeds.IndexOf(fFeed);
			}

			if ((iFirstFeedLoc == -1) || (iFirstFeedLoc - 1) < 0)
			{
				return;
			}
			else
			{
				iPrevFeedLoc = iFirstFeedLoc - 1;
				fCurFeed = SortedFeeds[iFirstFeedLoc];
				fPrevFeed = SortedFeeds[iPrevFeedLoc];
			}

			if ((!string.IsNullOrEmpty(fCurFeed.CategoryName)) &&
				(fCurFeed.CategoryName.Equals(SelectedCategory, StringComparison.CurrentCultureIgnoreCase)))
			{
				if ((string.IsNullOrEmpty(fPrevFeed.CategoryName)) || 
					(!fPrevFeed.CategoryName.Equals(fCurFeed.CategoryName, StringComparison.CurrentCultureIgnoreCase)))
				{
					return;
				}

				if ((iPrevFeedLoc == -1) || (!int.TryParse(fCurFeed.SortPos, out iCurSortPos)) ||
					(!int.TryParse(fPrevFeed.SortPos, out iPrevSortPos)))
				{
					return;
				}

				// Removing the feed and inserting it one slot earlier swaps it with the previous
				// feed.
				SortedFeeds.RemoveAt(iFirstFeedLoc);
				SortedFeeds.Insert(iPrevFeedLoc, fCurFeed);
			}
			else
			{
				iFirstFeedLoc = FindFirstCategoryFeed(fCurFeed);
				iPrevFirstFeedLoc = FindPrevCategoryFeed(fCurFeed);
				if ((iFirstFeedLoc == -1) || (iPrevFirstFeedLoc == -1))
				{
					return;
				}

				sCategory = SortedFeeds[iFirstFeedLoc].CategoryName;
				// Each block member is lifted out and reinserted at the previous block's start
				// plus its offset in the block. Example: first=1 and previous block start=0: a1
				// goes to 0 and a2 to 1.
				for (int i = iFirstFeedLoc; i < SortedFeeds.Count; i++)
				{
					if (!SortedFeeds[i].CategoryName.Equals(sCategory, StringComparison.CurrentCultureIgnoreCase))
					{
						break;
					}

					fCurFeed = SortedFeeds[i];
					SortedFeeds.RemoveAt(i);
					SortedFeeds.Insert(iPrevFirstFeedLoc + (i - iFirstFeedLoc), fCurFeed);

					// An uncategorized feed is a block of one; without this stop the loop would
					// also carry every following uncategorized feed.
					if (string.IsNullOrEmpty(sCategory))
					{
						break;
					}
				}
			}

			UpdateSortPositions();
			UpdateDisplayFeeds(true);
		}
		#endregion

		#region MoveFeedDown
		/// <summary>
		/// Mirror of MoveFeedUp. Inside the selected category, the next feed of the same category
		/// is moved in front of this one. Otherwise the whole next block moves in front of this
		/// feed's block. Example: [a1, a2, y] moving category a: y is an uncategorized block of one
		/// and is inserted at 0, giving [y, a1, a2].
		/// </summary>
		public void MoveFeedDown(Feed fFeed)
		{
			int iFirstFeedLoc;
			int iNextFirstFeedLoc;
			int iNextFeedLoc;
			int iCurSortPos;
			int iNextSortPos;
			string sCategory;
			Feed fCurFeed = null;
			Feed fNextFeed = null;

			if (fFeed == null)
			{
				return;
			}

			if (fFeed.IsCategory)
			{
				iFirstFeedLoc = FindFirstCategoryFeed(fFeed);
				fFeed = SortedFeeds[iFirstFeedLoc];
			}
			else
			{
				iFirstFeedLoc = SortedFeeds.IndexOf(fFeed);
			}

			if ((iFirstFeedLoc == -1) || (iFirstFeedLoc + 1) >= SortedFeeds.Count)
			{
				return;
			}
			else
			{
				iNextFeedLoc = iFirstFeedLoc + 1;
				fCurFeed = SortedFeeds[iFirstFeedLoc];
				fNextFeed = SortedFeeds[iNextFeedLoc];
			}

			if ((!string.IsNullOrEmpty(fCurFeed.CategoryName)) &&
				(fCurFeed.CategoryName.Equals(SelectedCategory, StringComparison.CurrentCultureIgnoreCase)))
			{
				if ((string.IsNullOrEmpty(fNextFeed.CategoryName)) ||
					(!fNextFeed.CategoryName.Equals(fCurFeed.CategoryName, StringComparison.CurrentCultureIgnoreCase)))
				{
					return;
				}

				if ((iNextFeedLoc == -1) || (!int.TryParse(fCurFeed.SortPos, out iCurSortPos)) ||
					(!int.TryParse(fNextFeed.SortPos, out iNextSortPos)))
				{
					return;
				}

				// Moving the next feed in front of the current one is the same as moving the
				// current one down.
				SortedFeeds.RemoveAt(iNextFeedLoc);
				SortedFeeds.Insert(iFirstFeedLoc, fNextFeed);
			}
			else
			{
				iFirstFeedLoc = FindFirstCategoryFeed(fCurFeed);
				iNextFirstFeedLoc = FindNextCategoryFeed(fCurFeed);
				if ((iFirstFeedLoc == -1) || (iNextFirstFeedLoc == -1))
				{
					return;
				}

				sCategory = SortedFeeds[iNextFirstFeedLoc].CategoryName;
				for (int i = iNextFirstFeedLoc; i < SortedFeeds.Count; i++)
				{
					if (!SortedFeeds[i].CategoryName.Equals(sCategory, StringComparison.CurrentCultureIgnoreCase))
					{
						break;
					}

					fCurFeed = SortedFeeds[i];
					SortedFeeds.RemoveAt(i);
					// Each member of the next block goes to this block's first index plus its
					// offset, pushing this block down by the size of the next block.
					SortedFeeds.Insert(iFirstFeedLoc + (i - iNextFirstFeedLoc), fCurFeed);

					if (string.IsNullOrEmpty(sCategory))
					{
						break;
					}
				}
			}

			UpdateSortPositions();
			UpdateDisplayFeeds(true);
		}
		#endregion

		#region MoveFeedTop
		/// <summary>
		/// Moves a feed or block to the top of its scope. Inside the selected category, the feed
		/// goes to the category's first slot. Otherwise its block moves to the head of SortedFeeds.
		/// Example: [x, y, a1, a2] moving category a: a1 goes to 0 and then a2 to 1, giving [a1,
		/// a2, x, y].
		/// </summary>
		public void MoveFeedTop(Feed fFeed)
		{
			int iFirstFeedLoc;
			int iPrevFeedLoc;
			int iEndFeed;
			string sCategory;
			Feed fCurFeed = null;

			if (fFeed == null)
			{
				return;
			}

			if (fFeed.IsCategory)
			{
				iFirstFeedLoc = FindFirstCategoryFeed(fFeed);
				fFeed = SortedFeeds[iFirstFeedLoc];
			}
			else
			{
				iFirstFeedLoc = SortedFeeds.IndexOf(fFeed);
			}

			if ((iFirstFeedLoc == -1) || (iFirstFeedLoc - 1) < 0)
			{
				return;
			}
			else
			{
				fCurFeed = SortedFeeds[iFirstFeedLoc];
			}

			if ((!string.IsNullOrEmpty(fCurFeed.CategoryName)) &&
				(fCurFeed.CategoryName.Equals(SelectedCategory, StringComparison.CurrentCultureIgnoreCase)))
			{
				// Removing before inserting keeps the found first index valid, since the feed sits
				// at or after it.
				iEndFeed = FindFirstCategoryFeed(fCurFeed);
				if (iEndFeed != -1)
				{
					SortedFeeds.Remove(fCurFeed);
					SortedFeeds.Insert(iEndFeed, fCurFeed);
				}
			}
			else
			{
				iPrevFeedLoc = FindFirstCategoryFeed(fCurFeed);
				iEndFeed = 0;
				if (iPrevFeedLoc == -1)
				{
					return;
				}

				sCategory = SortedFeeds[iPrevFeedLoc].CategoryName;
				for (int i = iPrevFeedLoc; i < SortedFeeds.Count; i++)
				{
					if (!SortedFeeds[i].CategoryName.Equals(sCategory, StringComparison.CurrentCultureIgnoreCase))
					{
						break;
					}

					fCurFeed = SortedFeeds[i];
					SortedFeeds.RemoveAt(i);
					SortedFeeds.Insert(i - iPrevFeedLoc, fCurFeed);

					if (string.IsNullOrEmpty(sCategory))
					{
						break;
					}
				}
			}

			UpdateSortPositions();
			UpdateDisplayFeeds(true);
		}
		#endregion

		#region MoveFeedBottom
		/// <summary>
		/// Moves a feed or block to the bottom of its scope. Inside the selected category, the feed
		/// goes to the end of its category. Otherwise its block goes to the end of SortedFeeds,
		/// keeping the block's order.
		/// </summary>
		public void MoveFeedBottom(Feed fFeed)
		{
			int iFirstFeedLoc;
			int iEndFeed = -1;
			string sCategory;
			Feed fCurFeed = null;

			if (fFeed == null)
			{
				return;
			}

			if (fFeed.IsCategory)
			{
				iFirstFeedLoc = FindFirstCategoryFeed(fFeed);
				fFeed = SortedFeeds[iFirstFeedLoc];
			}
			else
			{
				iFirstFeedLoc = SortedFeeds.IndexOf(fFeed);
			}

			if ((iFirstFeedLoc == -1) || (iFirstFeedLoc >= SortedFeeds.Count - 1))
			{
				return;
			}
			else
			{
				fCurFeed = SortedFeeds[iFirstFeedLoc];
			}

			if ((!string.IsNullOrEmpty(fCurFeed.CategoryName)) &&
				(fCurFeed.CategoryName.Equals(SelectedCategory, StringComparison.CurrentCultureIgnoreCase)))
			{
				// Within a category, the feed is sent to the end of its category, which may also
				// be the end of the whole list.
				iEndFeed = FindLastCategoryFeed(fCurFeed);
				SortedFeeds.Remove(fCurFeed);
				// -1 means the category runs to the end of the list. Otherwise the removal shifts
				// the old last member one slot left, so inserting at the old end index places the
				// feed just after it. Example: [a1, a2, a3, b] moving a1: end=2, then [a2, a3, b]
				// becomes [a2, a3, a1, b].
				if (iEndFeed == -1)
				{
					SortedFeeds.Add(fCurFeed);
				}
				else
				{
					SortedFeeds.Insert(iEndFeed, fCurFeed);
				}
			}
			else
			{
				iEndFeed = FindFirstCategoryFeed(fCurFeed);
				if (iEndFeed == -1)
				{
					return;
				}

				sCategory = SortedFeeds[iEndFeed].CategoryName;
				// Each block feed goes to the end and the next one moves up into slot i; the
				// moved feeds are not visited again, so a block already at the end stops.
				for (int i = iEndFeed, iEnd = SortedFeeds.Count; i < iEnd; iEnd--)
				{
					// Example: [a1, a2, x]: a1 goes to the end and the list is [a2, x, a1]; a2
					// follows and the list is [x, a1, a2]; then slot 0 holds x, which ends the
					// loop.
					if (!SortedFeeds[i].CategoryName.Equals(sCategory, StringComparison.CurrentCultureIgnoreCase))
					{
						break;
					}

					fCurFeed = SortedFeeds[i];
					SortedFeeds.RemoveAt(i);
					SortedFeeds.Add(fCurFeed);

					if (string.IsNullOrEmpty(sCategory))
					{
						break;
					}
				}
			}

			UpdateSortPositions();
			UpdateDisplayFeeds(true);
		}
		#endregion

		#region GetPrevFeedId
		/// <summary>
		/// Returns the id of the nearest earlier feed in SortedFeeds with the same category,
		/// ignoring case; -1 when the feed is first, absent or has no such neighbour. SortedFeeds
		/// is built first if it is empty, which is the case before the first display update.
		/// </summary>
		public int GetPrevFeedId(Feed fFeed)
		{
			if (SortedFeeds.Count == 0)
			{
				UpdateSortFeeds();
			}

			int iCount;
			int iIndex = SortedFeeds.IndexOf(fFeed);

			if (iIndex <= 0)
			{
				return -1;
			}

			for (iCount = iIndex - 1; iCount >= 0; iCount--)
			{
				if (SortedFeeds[iCount].CategoryName.Equals(fFeed.CategoryName, StringComparison.CurrentCultureIgnoreCase))
				{
					return SortedFeeds[iCount].Id;
				}
			}

			return -1;
		}
		#endregion

		#region GetNextFeedId
		/// <summary>
		/// Returns the id of the nearest later feed in SortedFeeds with the same category, ignoring
		/// case, or -1. SortedFeeds is built first if it is empty.
		/// </summary>
		public int GetNextFeedId(Feed fFeed)
		{
			if (SortedFeeds.Count == 0)
			{
				UpdateSortFeeds();
			}

			int iCount;
			int iTotalCount = SortedFeeds.Count;
			int iIndex = SortedFeeds.IndexOf(fFeed);

			if ((iIndex < 0) && (iIndex < iTotalCount - 1))
			{
				return -1;
			}

			for (iCount = iIndex + 1; iCount < iTotalCount; iCount++)
			{
				if (SortedFeeds[iCount].CategoryName.Equals(fFeed.CategoryName, StringComparison.CurrentCultureIgnoreCase))
				{
					return SortedFeeds[iCount].Id;
				}
			}

			return -1;
		}
		#endregion

		#region IsPrevFeed
		/// <summary>
		/// True when GetPrevFeedId finds a same-category feed earlier in the order.
		/// </summary>
		public bool IsPrevFeed(Feed fFeed)
		{
			return (GetPrevFeedId(fFeed) >= 0);
		}
		#endregion

		#region IsNextFeed
		/// <summary>
		/// True when GetNextFeedId finds a same-category feed later in the order.
		/// </summary>
		public bool IsNextFeed(Feed fFeed)
		{
			return (GetNextFeedId(fFeed) >= 0);
		}
		#endregion

		#region UpdateFeedCancel
		/// <summary>
		/// With a feed, only that load is cancelled. Without one, TotalRefresh is cleared first so
		/// Loaded handlers start no further feeds, then every feed's load is cancelled.
		/// </summary>
		public void UpdateFeedCancel(Feed fFeed = null)
		{
			if (fFeed != null)
			{
				RdsDebug.Log("Canceling feed update...");

				fFeed.CancelLoadFeed();
			}
			else
			{
				RdsDebug.Log("Canceling all feed updates...");

				TotalRefresh = false;
				foreach (Feed feed in Feeds)
				{
					feed.CancelLoadFeed();
				}
			}
		}
		#endregion

		#region UpdateFeed
		/// <summary>
		/// Starts a single-feed or a total refresh; the return value says whether a refresh could
		/// be started. For one feed, loading happens only if forced or stale, and the network check
		/// runs only when forced. A forced load during a total refresh pauses that refresh;
		/// fFeed_Loaded resumes it. A null feed starts a total refresh over SelectedCategory from
		/// the top of SortedFeeds.
		/// </summary>
		public bool UpdateFeed(Feed fFeed, bool bForceUpdate)
		{
			Loading = true;
			Status = MiveRex.Resource.Updating;

			if (fFeed != null)
			{
				if (bForceUpdate || App.MainView.NeedsUpdate(fFeed))
				{
					if (bForceUpdate && (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable()))
					{
						Loading = false;
						MessageBox.Show(MiveRex.Resource.NetworkError);
						return false;
					}

					// Handle Google Reader perform update via Google Reader.
					if (GoogleReaderMode)
					{
						GoogleReader.GetFeedItems(fFeed.Url, string.Empty, -1);
					}
					else
					{
						// A non-forced request during a total refresh starts nothing itself; the
						// running refresh will reach the feed.
						if (TotalRefresh && (!bForceUpdate))
						{
						}
						else
						{
							if (TotalRefresh)
							{
								TotalRefresh = false;
								// The flag lets fFeed_Loaded switch TotalRefresh back on when this
								// feed finishes.
								bTotalRefreshInterrupted = true;
							}

							fFeed.LoadFeed();
						}
					}
				}
				else
				{
					Loading = false;
				}
			}
			else
			{
				if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
				{
					Loading = false;
					MessageBox.Show(MiveRex.Resource.NetworkError);
					return false;
				}

				if (GoogleReaderMode)
				{
					GoogleReaderUpdateFeeds = false;
					if (string.IsNullOrEmpty(GoogleReaderUser) || string.IsNullOrEmpty(GoogleReaderPassword))
					{
						Loading = false;
						return false;
					}

					GoogleReader.GetFeeds(GoogleReaderMode);
				}
				else
				{
					// Handle total feed refresh.
					if (SortedFeeds.Count == 0)
					{
						// With no feeds at all there is nothing to refresh, and false is returned.
						if ((Feeds.Count > 0) && (SortedFeeds.Count == 0))
						{
							UpdateSortFeeds();
						}
						else
						{
							Loading = false;
							return false;
						}
					}

					// The refresh starts at the first sorted feed, and UpdateCategory fixes the
					// scope so that later changes to SelectedCategory do not alter a running
					// refresh.
					iCurrentFeedIndex = 0;
					TotalRefresh = true;
					UpdateCategory = SelectedCategory;
					ContinueTotalRefresh();
				}
			}
			return true;
		}
		#endregion

		#region UpdateDisplayFeeds
		/// <summary>
		/// Rebuilds DisplayFeeds from SortedFeeds. With no selected category, the first feed of
		/// each category creates a synthetic category Feed whose unread count is summed over its
		/// members; uncategorized feeds are listed as themselves. With a selected category, only
		/// feeds whose category equals it exactly are listed. Example: a(3), a(5) and an
		/// uncategorized feed u(2) give [category a with 8, u]. bUpdateSortFeeds re-sorts first.
		/// </summary>
		public void UpdateDisplayFeeds(bool bUpdateSortFeeds = false, bool bNotifyDisplayFeeds = false)
		{
			List<Feed> flSortedFeeds = new List<Feed>();
			List<Feed> flCategories = new List<Feed>();
			CategoryCount ccCount = null;
			Dictionary<string, CategoryCount> dCategories = new Dictionary<string, CategoryCount>();

			Loading = true;
			Status = MiveRex.Resource.Updating;

			RdsDebug.Log("UpdateDisplayFeeds: Running...");

			if (bUpdateSortFeeds)
			{
				UpdateSortFeeds();
				UpdateSortedFeedsNeeded = false;
			}
			foreach (Feed fFeed in SortedFeeds)
			{
				// Show category feeds.
				if ((string.IsNullOrEmpty(sSelectedCategory)) && (!string.IsNullOrEmpty(fFeed.CategoryName)))
				{
					if (dCategories.TryGetValue(fFeed.CategoryName, out ccCount))
					{
						ccCount.UnreadCount += fFeed.UnreadCount;
						// Later members overwrite the category's LastUpdated, so it ends with the
						// last member's value in sort order, not the newest.
						ccCount.Feed.LastUpdated = fFeed.LastUpdated;
					}
					else
					{
						ccCount = new CategoryCount();
						ccCount.Feed = new Feed();
						ccCount.Feed.Name = fFeed.CategoryName;
						ccCount.Feed.Url = fFeed.CategoryPath;
						ccCount.Feed.IsCategory = true;
						ccCount.UnreadCount = fFeed.UnreadCount;
						ccCount.Feed.LastUpdated = fFeed.LastUpdated;
						dCategories.Add(fFeed.CategoryName, ccCount);
						flSortedFeeds.Add(ccCount.Feed);
						continue;
					}
				}

				// Later members of a listed category fail both tests here, since their category is
				// non-empty and differs from the empty selection, so only the category entry
				// represents them.
				if (((string.IsNullOrEmpty(sSelectedCategory)) && (string.IsNullOrEmpty(fFeed.CategoryName))) || 
					(fFeed.CategoryName.Equals(sSelectedCategory)))
				{
					if (!flSortedFeeds.Contains(fFeed))
					{
						flSortedFeeds.Add(fFeed);
					}
				}
			}

			foreach (string sCategory in dCategories.Keys)
			{
				// Totals are applied once after the scan, through SetUnreadCount, rather than on
				// each addition.
				dCategories[sCategory].Feed.SetUnreadCount(dCategories[sCategory].UnreadCount);
			}

			if (DisplayFeeds == null)
			{
				DisplayFeeds = new ObservableCollection<Feed>();
				NotifyPropertyChanged("DisplayFeeds");
			}
			// The collection is cleared and refilled rather than replaced, so existing bindings
			// keep the same object; the property notification is raised only on request.
			DisplayFeeds.Clear();
			foreach (Feed fFeed in flSortedFeeds)
			{
				DisplayFeeds.Add(fFeed);
			}

			if (bNotifyDisplayFeeds)
			{
				NotifyPropertyChanged("DisplayFeeds");
			}
			UpdateDisplayFeedsNeeded = false;

			RdsDebug.Log("UpdateDisplayFeeds: Complete.");
			Loading = false;
		}
		#endregion

		#region UpdateDisplayCategory
		/// <summary>
		/// Refreshes one synthetic category entry, in the all-categories view only. Its unread
		/// total and Updating flag are recomputed from member feeds using ordinal name matching,
		/// all its bindings are refreshed, and a pinned category tile gets the new count. The tile
		/// URL uses the escaped name, the same form UpdateTileCounts unescapes. A missing entry
		/// does nothing.
		/// </summary>
		void UpdateDisplayCategory(string sCategoryName)
		{
			Feed fFeed = null;
			if (!string.IsNullOrEmpty(sSelectedCategory))
			{
				return;
			}

			foreach (Feed f in DisplayFeeds)
			{
				if (f.IsCategory && f.Name.Equals(sCategoryName))
				{
					fFeed = f;
					break;
				}
			}

			if (fFeed == null)
			{
				return;
			}

			fFeed.UnreadCount = 0;
			fFeed.Updating = false;
			foreach (Feed f2 in SortedFeeds)
			{
				if ((!string.IsNullOrEmpty(f2.CategoryName)) && f2.CategoryName.Equals(sCategoryName))
				{
					fFeed.UnreadCount += f2.UnreadCount;
					if (f2.Updating)
					{
						fFeed.Updating = true;
					}
				}
			}
			// A null property name tells bindings that every property of the entry may have
			// changed.
			fFeed.NotifyPropertyChanged(null);
			App.MainView.UpdateTile("/CategoryPage.xaml?Category=" + Uri.EscapeDataString(fFeed.Name), fFeed.UnreadCount, null);
		}
		#endregion

		#region UpdateFeedItems
		/// <summary>
		/// Updates the display items.
		/// </summary>
		/// <param name="iFeedId">Feed ID of feed to display.</param>
		//---------------------------------------------------------------------
		public void UpdateFeedItems(int iFeedId, object oContinuation)
		{
			// Refreshes one feed's items. Outside reader mode this is UpdateFeed without forcing,
			// so only a stale feed loads. Loading is cleared as soon as UpdateFeed returns; later
			// Loading changes come from the feed's Updating notifications in
			// fFeed_PropertyChanged. An unknown id does nothing.
			Feed fFeed = null;

			fFeed = GetFeed(iFeedId);
			if (fFeed == null)
			{
				return;
			}

			if (GoogleReaderMode)
			{
				if (string.IsNullOrEmpty(GoogleReaderUser) || string.IsNullOrEmpty(GoogleReaderPassword))
				{
					Loading = false;
					return;
				}

				// Cancel any pending request.
				if (App.MainView.GoogleReader.IsBusy)
				{
					App.MainView.GoogleReader.AbortRequest();
				}

				App.MainView.GoogleReader.GetFeedItems(fFeed.Url, oContinuation as string, -1);
			}
			else
			{
				Loading = true;
				Status = MiveRex.Resource.Updating;
				UpdateFeed(fFeed, false);
				Loading = false;
			}
		}
		#endregion	// UpdateFeedItems

		#region UpdateAllItems
		/// <summary>
		/// Updates the display items.
		/// </summary>
		/// <param name="oContinuation">Continuation of a previous request.</param>
		//---------------------------------------------------------------------
		public void UpdateAllItems(object oContinuation, int iMaxCount = -1, int iFeedItemId = -1)
		{
			// Appends the next page of items across all feeds. Outside reader mode, a
			// FeedContinuation passed in selects the page; any other object means the first page.
			// iFeedItemId goes through to the database query, and the page is merged into AllItems
			// by the private AddFeedItems.
			FeedContinuation fcContinuation = null;
			if (GoogleReaderMode)
			{
				if (string.IsNullOrEmpty(GoogleReaderUser) || string.IsNullOrEmpty(GoogleReaderPassword))
				{
					Loading = false;
					return;
				}

				// Cancel any pending request.
				if (App.MainView.GoogleReader.IsBusy)
				{
					App.MainView.GoogleReader.AbortRequest();
				}

				App.MainView.GoogleReader.GetTagFeedItems("reading-list", null, oContinuation as string, iMaxCount);
			}
			else
			{
				Loading = true;
				Status = MiveRex.Resource.Updating;

				fcContinuation = oContinuation is FeedContinuation ? (FeedContinuation)oContinuation : null;
				AddFeedItems(AllItems, "AllItems",
					FeedDatabase.Select(-1, fcContinuation, true, iFeedItemId, null));

				Loading = false;
			}
		}
		#endregion	// UpdateAllItems

		#region UpdateUnreadItems
		/// <summary>
		/// Updates the display items.
		/// </summary>
		/// <param name="oContinuation">Continuation of a previous request.</param>
		//---------------------------------------------------------------------
		public void UpdateUnreadItems(object oContinuation, int iMaxCount = -1, int iFeedItemId = -1)
		{
			// Outside reader mode, drops unread-list items that are already read, then merges the
			// next page of unread items. When an item id is given, that item is also fetched by
			// id, added and the list sorted. iMaxCount is used only by the reader path.
			int iCount, iTotal;
			FeedContinuation fcContinuation = null;
			FeedItem fiNextItem = null;

			if (GoogleReaderMode)
			{
				if (string.IsNullOrEmpty(GoogleReaderUser) || string.IsNullOrEmpty(GoogleReaderPassword))
				{
					Loading = false;
					return;
				}

				// Remove any items marked read.
				iTotal = UnreadItems.Count;
				for (iCount = 0; iCount < iTotal; iCount++)
				{
					if (UnreadItems[iCount].IsRead)
					{
						UnreadItems.RemoveAt(iCount);
						iTotal--;
						iCount--;
					}
				}

				// Cancel any pending request.
				if (App.MainView.GoogleReader.IsBusy)
				{
					App.MainView.GoogleReader.AbortRequest();
				}

				App.MainView.GoogleReader.GetTagFeedItems("reading-list", "read", oContinuation as string, iMaxCount);
			}
			else
			{
				Loading = true;
				Status = MiveRex.Resource.Updating;

				// Handle below like unread: if item was read, remove.
				fcContinuation = oContinuation is FeedContinuation ? (FeedContinuation)oContinuation : null;
				iTotal = UnreadItems.Count;
				// Removing an item shifts the rest left, so the loop steps back to recheck the
				// same index.
				for (iCount = 0; iCount < iTotal; iCount++)
				{
					if (UnreadItems[iCount].IsRead)
					{
						UnreadItems.RemoveAt(iCount);
						iTotal--;
						iCount--;
					}
				}
				AddFeedItems(UnreadItems, "UnreadItems",
					FeedDatabase.SelectUnread(fcContinuation, iFeedItemId));

				// When an item id is given, that item is added as well and the list is
				// re-sorted, so it stays visible even if the unread query left it out.
				if (iFeedItemId != -1)
				{
					fiNextItem = FeedDatabase.Select(iFeedItemId);
					if (fiNextItem != null)
					{
						fiNextItem.PropertyChanged += new PropertyChangedEventHandler(fFeed_ItemPropertyChanged);
						UnreadItems.Add(fiNextItem);
						UnreadItems.Sort();
					}
				}

				Loading = false;
			}
		}
		#endregion	// UpdateUnreadItems

		#region UpdateStarredItems
		/// <summary>
		/// Updates the display items.
		/// </summary>
		/// <param name="oContinuation">Continuation of a previous request.</param>
		//---------------------------------------------------------------------
		public void UpdateStarredItems(object oContinuation, int iMaxCount = -1, int iFeedItemId = -1)
		{
			// Outside reader mode, drops items that are no longer starred, then merges the next
			// page of starred items from the database. iMaxCount is used only by the reader path.
			int iCount, iTotal;
			FeedContinuation fcContinuation = null;

			if (GoogleReaderMode)
			{
				if (string.IsNullOrEmpty(GoogleReaderUser) || string.IsNullOrEmpty(GoogleReaderPassword))
				{
					Loading = false;
					return;
				}

				// Remove any items that are unstarred.
				iTotal = StarredItems.Count;
				for (iCount = 0; iCount < iTotal; iCount++)
				{
					if (!StarredItems[iCount].IsStarred)
					{
						StarredItems.RemoveAt(iCount);
						iTotal--;
						iCount--;
					}
				}

				// Cancel any pending request.
				if (App.MainView.GoogleReader.IsBusy)
				{
					App.MainView.GoogleReader.AbortRequest();
				}

				App.MainView.GoogleReader.GetTagFeedItems("starred", null, oContinuation as string, iMaxCount);
			}
			else
			{
				Loading = true;
				Status = MiveRex.Resource.Updating;

				// Remove any items that are unstarred.
				fcContinuation = oContinuation is FeedContinuation ? (FeedContinuation)oContinuation : null;
				iTotal = StarredItems.Count;
				for (iCount = 0; iCount < iTotal; iCount++)
				{
					if (!StarredItems[iCount].IsStarred)
					{
						StarredItems.RemoveAt(iCount);
						iTotal--;
						iCount--;
					}
				}
				AddFeedItems(StarredItems, "StarredItems",
					FeedDatabase.SelectStarred(fcContinuation, iFeedItemId));

				Loading = false;
			}
		}
		#endregion	// UpdateStarredItems

		#region AddFeedItems
		/// <summary>
		/// Routes a page of items by path key: "all" or "reading-list" go to AllItems, "starred" to
		/// StarredItems, and "unread" or "reading-list,read" to UnreadItems. Any other path is
		/// matched against feed URLs, and that feed's status refresh is posted to the UI thread. A
		/// null list or an unknown URL does nothing.
		/// </summary>
		public void AddFeedItems(string sPath, List<FeedItem> filItems)
		{
			if (filItems == null)
			{
				return;
			}

			if ((sPath.Equals("all")) || (sPath.Equals("reading-list")))
			{
				AddFeedItems(AllItems, "AllItems", filItems);
			}
			else if (sPath.Equals("starred"))
			{
				AddFeedItems(StarredItems, "StarredItems", filItems);
			}
			else if ((sPath.Equals("unread")) || (sPath.Equals("reading-list,read")))
			{
				AddFeedItems(UnreadItems, "UnreadItems", filItems);
			}
			else
			{
				foreach (Feed fFeed in Feeds)
				{
					if (fFeed.Url.Equals(sPath))
					{
						AddFeedItems(fFeed, filItems);
						Deployment.Current.Dispatcher.BeginInvoke(new Action(() =>
						{
							fFeed.TriggerUIStatusUpdates();
						}));
						break;
					}
				}
			}
		}
		#endregion

		#region AddFeedItems
		/// <summary>
		/// Merges a page of items into a collection in sort order. A trailing continuation
		/// placeholder is removed first. An item equal to one already present is not added again;
		/// only reader mode copies its read, star, like and share flags, on the UI thread. A new
		/// item is inserted before the first existing item it sorts ahead of, or appended. The
		/// collection notification and OnFeedCollectionUpdated are posted to the UI thread.
		/// </summary>
		private void AddFeedItems(FeedItemCollection ficCollection, string sNotifyProperty, 
			List<FeedItem> filFeedItems)
		{
			int iMinId;
			int iCount;
			int iIndex = 0;
			int iInsertIndex;
			int iTotal;
			bool bFound;
			int iFirstNewItemId = -1;
			FeedItem fiCurItem = null;

			if (filFeedItems == null)
			{
				return;
			}

			if ((ficCollection.Count > 0) && (ficCollection[ficCollection.Count - 1].IsContinuation))
			{
				ficCollection.RemoveAt(ficCollection.Count - 1);
				// iTotal is the item count before merging, but only when a continuation was
				// removed; otherwise it is 0, and the first item in the list is reported as the
				// first new one.
				iTotal = ficCollection.Count;
			}
			else
			{
				iTotal = 0;
			}

			// New items without an id get ids counting down from one below the current minimum.
			// Example: a minimum id of 40 gives 39, 38 and so on; an empty collection starts at
			// int.MaxValue - 1.
			iMinId = ficCollection.Min(fi => (int?)fi.Id).GetValueOrDefault(int.MaxValue);
			iMinId--;

			foreach (FeedItem fiNewItem in filFeedItems)
			{
				iInsertIndex = -1;
				bFound = false;
				for (iCount = 0; iCount < ficCollection.Count; iCount++)
				{
					fiCurItem = ficCollection[iCount];
					if (fiCurItem.Equals(fiNewItem))
					{
						bFound = true;
						if (!GoogleReaderMode)
						{
							// Feed database will already have been updated.
							break;
						}

						if (fiCurItem.IsRead != fiNewItem.IsRead)
						{
							Deployment.Current.Dispatcher.BeginInvoke(new Action(() =>
							{
								fiCurItem.IsRead = fiNewItem.IsRead;
							}));
						}

						if (fiCurItem.IsStarred != fiNewItem.IsStarred)
						{
							Deployment.Current.Dispatcher.BeginInvoke(new Action(() =>
							{
								fiCurItem.IsStarred = fiNewItem.IsStarred;
							}));
						}

						if (fiCurItem.IsLiked != fiNewItem.IsLiked)
						{
							Deployment.Current.Dispatcher.BeginInvoke(new Action(() =>
							{
								fiCurItem.IsLiked = fiNewItem.IsLiked;
							}));
						}

						if (fiCurItem.IsShared != fiNewItem.IsShared)
						{
							Deployment.Current.Dispatcher.BeginInvoke(new Action(() =>
							{
								fiCurItem.IsShared = fiNewItem.IsShared;
							}));
						}
						break;
					}

					// The first existing item that the new item sorts ahead of becomes the insert
					// point. The scan continues to the end so that a later equal item is still
					// detected.
					iIndex = fiNewItem.CompareTo(fiCurItem);
					if ((iInsertIndex == -1) && (iIndex < 0))
					{
						iInsertIndex = iCount;
					}
				}

				if (!bFound)
				{
					fiNewItem.PropertyChanged += new PropertyChangedEventHandler(fFeed_ItemPropertyChanged);
					foreach (Feed fFeed in Feeds)
					{
						// Parent is the loaded feed whose URL matches the item's FeedUrl; with no
						// match it stays unset.
						if (fFeed.Url == fiNewItem.FeedUrl)
						{
							fiNewItem.Parent = fFeed;
							break;
						}
					}
					if (fiNewItem.Id == -1)
					{
						fiNewItem.Id = iMinId--;
					}
					if ((iInsertIndex >= 0) && (iInsertIndex < ficCollection.Count))
					{
						ficCollection.Insert(iInsertIndex, fiNewItem);
					}
					else
					{
						ficCollection.Add(fiNewItem);
					}
				}
			}

			// FirstNewItem is whatever item now sits at the old count; since inserts follow sort
			// order, that need not be one of the new items.
			if ((iTotal >= 0) && (iTotal < ficCollection.Count))
			{
				iFirstNewItemId = ficCollection[iTotal].Id;
			}
			Deployment.Current.Dispatcher.BeginInvoke(new Action(() =>
			{
				NotifyPropertyChanged(sNotifyProperty);
				if (this.OnFeedCollectionUpdated != null)
				{
					this.OnFeedCollectionUpdated(this,
						new FeedItemListUpdated
						{
							Collection = ficCollection,
							FirstNewItem = iFirstNewItemId,
							FeedId = -1
						});
				}
			}));
		}

		/// <summary>
		/// Merges a page of items into one feed. Items match by exact Title: a match takes the new
		/// item's data through Copy, and anything else is inserted in sort order through
		/// AddFeedItem. A pending NeedsToBeCleared empties the feed after the continuation is
		/// removed but before merging. OnFeedCollectionUpdated is posted with the feed's id.
		/// </summary>
		private void AddFeedItems(Feed fFeed, List<FeedItem> filFeedItems)
		{
			int iCount;
			int iIndex;
			int iInsertIndex;
			int iTotal;
			bool bFound;
			int iFirstNewItemId = -1;
			FeedItem fiCurItem = null;

			if ((fFeed.Items.Count > 0) && (fFeed.Items[fFeed.Items.Count - 1].IsContinuation))
			{
				fFeed.RemoveFeedItem(fFeed.Items.Count - 1);
				iTotal = fFeed.Items.Count;
			}
			else
			{
				iTotal = 0;
			}

			if (fFeed.NeedsToBeCleared)
			{
				fFeed.NeedsToBeCleared = false;
				fFeed.RemoveFeedItems();
			}

			int iMinId = fFeed.Items.Min(fi => (int?)fi.Id).GetValueOrDefault(int.MaxValue);
			iMinId--;

			foreach (FeedItem fiNewItem in filFeedItems)
			{
				iInsertIndex = -1;
				bFound = false;
				for (iCount = 0; iCount < fFeed.Items.Count; iCount++)
				{
					fiCurItem = fFeed.Items[iCount];
					// Title is the identity here, so two different articles with the same title
					// merge into one entry.
					if (fiCurItem.Title.Equals(fiNewItem.Title))
					{
						bFound = true;
						fiCurItem.Copy(fiNewItem);
						break;
					}

					iIndex = fiNewItem.CompareTo(fiCurItem);
					if ((iInsertIndex == -1) && (iIndex < 0))
					{
						iInsertIndex = iCount;
					}
				}

				if (!bFound)
				{
					if ((iInsertIndex >= 0) && (iInsertIndex < fFeed.Items.Count))
					{
						fFeed.AddFeedItem(fiNewItem, true, iInsertIndex);
					}
					else
					{
						fFeed.AddFeedItem(fiNewItem, true, -1);
					}
				}
			}

			if ((iTotal >= 0) && (iTotal < fFeed.Items.Count))
			{
				iFirstNewItemId = fFeed.Items[iTotal].Id;
			}
			Deployment.Current.Dispatcher.BeginInvoke(new Action(() =>
			{
				if (this.OnFeedCollectionUpdated != null)
				{
					this.OnFeedCollectionUpdated(this, 
						new FeedItemListUpdated
						{
							Collection = fFeed.Items,
							FeedId = fFeed.Id,
							FirstNewItem = iFirstNewItemId
						});
				}
			}));
		}
		#endregion

		#region UpdateUnreadCount
		//---------------------------------------------------------------------
		public void UpdateUnreadCount()
		{
			if (GoogleReaderMode)
			{
				if (string.IsNullOrEmpty(GoogleReaderUser) || string.IsNullOrEmpty(GoogleReaderPassword))
				{
					Loading = false;
					return;
				}

				GoogleReader.GetUnreadCount();
			}
			else
			{
				FeedDatabase.LoadUnreadCounts(Feeds);
				foreach (Feed fFeed in DisplayFeeds)
				{
					if (fFeed.IsCategory)
					{
						int iUnreadCount = 0;
						foreach (Feed fFeed2 in Feeds)
						{
							if ((fFeed2.CategoryName != null) && 
									(fFeed2.CategoryName.Equals(fFeed.Name, StringComparison.CurrentCultureIgnoreCase)))
							{		
								iUnreadCount += fFeed2.UnreadCount;
							}
						}
						fFeed.SetUnreadCount(iUnreadCount);
					}
					fFeed.TriggerUnreadCountUpdates();
				}


			}
			UpdateTileCounts();
			UpdateUnreadCountNeeded = false;
		}
		#endregion

		#region UpdateTileCounts
		/// <summary>
		/// Writes unread counts to every pinned tile. The "/" tile gets the total over all feeds, a
		/// tile whose URI carries FeedId= gets that feed's count, and a tile with Category= gets
		/// the sum over feeds whose category equals the unescaped name. Counts above 1000 are
		/// capped at 1000 (1234 shows as 1000). Tiles that match nothing, or name an unknown feed,
		/// get 0, and with counts switched off every tile gets 0.
		/// </summary>
		public void UpdateTileCounts()
		{
			int iId = -1;
			int iCount;
			string sIdString;
			string sCategory = null;
			Feed fFeed = null;

			// Update current tiles.
			if (bShowTileUnreadCounts)
			{
				foreach (ShellTile tile in ShellTile.ActiveTiles)
				{
					iId = -1;
					iCount = -1;

					if (tile.NavigationUri.OriginalString == "/")
					{
						iCount = Feeds.Sum(f => f.UnreadCount);
					}
					else if ((Rds.Utilities.Parsing.ExtractString(tile.NavigationUri.OriginalString, 0, "FeedId=", "&", true, true, out sIdString) > 0) && 
							(int.TryParse(sIdString, out iId)))
					{
						fFeed = GetFeed(iId);
						if (fFeed != null)
						{
							iCount = fFeed.UnreadCount;
						}
					}
					else if (Rds.Utilities.Parsing.ExtractString(tile.NavigationUri.OriginalString, 0, "Category=", "&", true, true, out sCategory) > 0)
					{
						sCategory = Uri.UnescapeDataString(sCategory);
						iCount = Feeds.Where(f => f.CategoryName == sCategory).Sum(f => f.UnreadCount);
					}
					if (iCount > 1000)
					{
						iCount = 1000;
					}
					if (iCount >= 0)
					{
						tile.Update(new StandardTileData()
						{
							Count = iCount
						});
					}
					else
					{
						tile.Update(new StandardTileData()
						{
							Count = 0
						});
					}
				}
			}
			else
			{
				foreach (ShellTile tile in ShellTile.ActiveTiles)
				{
					tile.Update(new StandardTileData()
					{
						Count = 0
					});
				}
			}
		}
		#endregion

		#region UpdateTileArticles
		/// <summary>
		/// With the option on, each pinned feed tile shows the title of its newest unread item by
		/// Date on the back; feed tiles with no unread item, and tiles without FeedId=, are left
		/// unchanged. With it off, every active tile's back content is set to empty.
		/// </summary>
		public void UpdateTileArticles()
		{
			int iId = -1;
			string sIdString;
			Feed fFeed = null;

			// Update current tiles.
			if (bShowTileLatestArticle)
			{
				foreach (ShellTile tile in ShellTile.ActiveTiles)
				{
					iId = -1;
					if ((Rds.Utilities.Parsing.ExtractString(tile.NavigationUri.OriginalString, 0, "FeedId=", "&", true, true, out sIdString) > 0) && 
							(int.TryParse(sIdString, out iId)))
					{
						fFeed = GetFeed(iId);
						if (fFeed != null)
						{
							FeedItem fi = null;
							if (bShowTileLatestArticle)
							{
								fi = fFeed.Items.OrderByDescending(i => i.Date).FirstOrDefault(i => ((i.TagFlags & TagMask.Read) == 0));
							}
							if (fi != null)
							{
								tile.Update(new StandardTileData()
								{
									BackContent = fi.Title
								});
							}
						}
					}
				}
			}
			else
			{
				foreach (ShellTile tile in ShellTile.ActiveTiles)
				{
					tile.Update(new StandardTileData()
					{
						BackContent = string.Empty
					});
				}
			}
		}
		#endregion

		#region UpdateTile
		/// <summary>
		/// Updates one pinned tile whose NavigationUri string equals sUrl, and does nothing when it
		/// is not pinned. The count is capped at 1000, and becomes 0 when counts are off or iCount
		/// is negative. The back text is cleared when article titles are off or no message is
		/// given.
		/// </summary>
		public void UpdateTile(string sUrl, int iCount, string sMessage)
		{
			ShellTile stTile = ShellTile.ActiveTiles.FirstOrDefault(s => s.NavigationUri.ToString() == sUrl);
			StandardTileData std;

			if (stTile != null)
			{
				std = new StandardTileData();
				if (bShowTileUnreadCounts && (iCount >= 0))
				{
					if (iCount > 1000)
					{
						iCount = 1000;
					}
					std.Count = iCount;
				}
				else
				{
					std.Count = 0;
				}

				if (bShowTileLatestArticle && (sMessage != null))
				{
					std.BackContent = sMessage;
				}
				else
				{
					std.BackContent = null;
				}
				stTile.Update(std);
			}
		}
		#endregion

		#region PinToStart
		/// <summary>
		/// Toggles a tile: if a tile with this URL is already pinned it is deleted; otherwise one
		/// is created with Background.png and the same count and back-text rules as UpdateTile.
		/// </summary>
		public void PinToStart(string sTitle, string sUrl, int iCount, string sMessage)
		{
			ShellTile stTile = ShellTile.ActiveTiles.FirstOrDefault(x => x.NavigationUri.ToString() == sUrl);
			StandardTileData std;

			if (stTile != null)
			{
				stTile.Delete();
			}
			else
			{
				std = new StandardTileData
				{
					BackgroundImage = new Uri("Background.png", UriKind.Relative),
					BackBackgroundImage = null,
					Title = sTitle,
					BackTitle = sTitle
				};
				if (bShowTileUnreadCounts && (iCount >= 0))
				{
					if (iCount > 1000)
					{
						iCount = 1000;
					}
					std.Count = iCount;
				}
				else
				{
					std.Count = 0;
				}

				if (bShowTileLatestArticle && (sMessage != null))
				{
					std.BackContent = sMessage;
				}
				else
				{
					std.BackContent = null;
				}
				ShellTile.Create(new Uri(sUrl, UriKind.Relative), std);
			}
		}
		#endregion

		#region UpdateFeedItemStatus
		/// <summary>
		/// Picks a collection with the same path rules as AddFeedItems, then reloads each item's
		/// current status from the database. An unknown path does nothing.
		/// </summary>
		public void UpdateFeedItemStatuses(string sPath)
		{
			FeedItemCollection fic = null;

			if ((sPath.Equals("all")) || (sPath.Equals("reading-list")))
			{
				fic = AllItems;
			}
			else if (sPath.Equals("starred"))
			{
				fic = StarredItems;
			}
			else if ((sPath.Equals("unread")) || (sPath.Equals("reading-list,read")))
			{
				fic = UnreadItems;
			}
			else
			{
				foreach (Feed fFeed in Feeds)
				{
					if (fFeed.Url.Equals(sPath))
					{
						fic = fFeed.Items;
						break;
					}
				}
			}
			if (fic == null)
			{
				return;
			}

			foreach (FeedItem fi in fic)
			{
				FeedDatabase.LoadCurrentStatus(fi);
			}
		}
		#endregion

		#region MarkAllRead
		/// <summary>
		/// Marks all items in a feed as read.
		/// </summary>
		/// <param name="iFeedId">Unique ID for feed.</param>
		public bool MarkAllRead(int iFeedId, string sCategory = null)
		{
			string sMessage = null;
			Feed fFeed = null;

			RdsDebug.Log("MarkAllRead: Running...");

			if (sCategory == null)
			{
				sCategory = App.MainView.SelectedCategory;
			}

			// A negative feed id means "all feeds", limited to sCategory when a category is given or
			// selected. A non-negative id marks just that one feed.
			if (iFeedId < 0)
			{
				if (App.MainView.ShowMarkAllReadConfirmation)
				{
					if (App.MainView.GoogleReaderMode)
					{
						sMessage = MiveRex.Resource.MarkAllReadAreYouSureListReader;
					}
					else if (!string.IsNullOrEmpty(sCategory))
					{
						sMessage = MiveRex.Resource.MarkAllReadAreYouSureCategory;
					}
					else
					{
						sMessage = MiveRex.Resource.MarkAllReadAreYouSureList;
					}

					if (MessageBox.Show(sMessage, MiveRex.Resource.Confirm, MessageBoxButton.OKCancel) == MessageBoxResult.Cancel)
					{
						return false;
					}
				}

				RdsDebug.Log("MarkAllRead: FeedId invalid marking all read."); 

				// Flags a recount so pages showing counts call UpdateUnreadCount next.
				UpdateUnreadCountNeeded = true;

				if (GoogleReaderMode)
				{
					RdsDebug.Log("MarkAllRead: Marking google items.");

					DateTime dtTimeStamp = DateTime.UtcNow;
					if ((AllItems.Count > 0) && (AllItems[0].DownloadDate != DateTime.MinValue))
					{
						dtTimeStamp = AllItems[0].DownloadDate.AddSeconds(1);
					}

					if (!string.IsNullOrEmpty(sCategory))
					{
						GoogleReader.MarkAllRead("label/" + sCategory, dtTimeStamp);
					}
					else
					{
						GoogleReader.MarkAllRead("reading-list", dtTimeStamp);
					}
				}
				else
				{
					if (!string.IsNullOrEmpty(sCategory))
					{
						RdsDebug.Log("MarkAllRead: Marking category " + sCategory); 
						foreach (var tfFeed in Feeds)
						{
							if ((tfFeed.CategoryName != null) && (tfFeed.CategoryName.Equals(sCategory, 
									StringComparison.CurrentCultureIgnoreCase)))
							{
								// The database is marked per feed. The in-memory items are marked
								// with item notifications suspended, because each IsRead change
								// would otherwise queue an index write and recount the category.
								FeedDatabase.MarkAllRead(tfFeed.Id);
								bPropChangedUpdatesSuspended = true;
								tfFeed.MarkAllItemsRead();
								bPropChangedUpdatesSuspended = false;
							}
						}
						// The category path returns here, so the in-memory AllItems and
						// UnreadItems marking below is skipped for a category.
						NotifyPropertyChanged("DisplayFeeds");

						return true;
					}

					RdsDebug.Log("MarkAllRead: Marking all.");

					// Marks every feed's items read in the database in one call.
					FeedDatabase.MarkAllRead(-1);
				}

				if (string.IsNullOrEmpty(sCategory))
				{
					// Only a full mark touches AllItems and UnreadItems in memory; bulk flags stay
					// suspended for the whole pass and are released at the end.
					bPropChangedUpdatesSuspended = true;
					foreach (Feed tfFeed in Feeds)
					{
						// Mark child feed items as read (to have icon change with page change).
						tfFeed.MarkAllItemsRead();
					}

					// Don't wait for results from Google, mark items that are read now and listing
					// will be updated next time they show up in update.
					if (AllItems != null)
					{
						foreach (FeedItem tfiItem in AllItems)
						{
							if (!tfiItem.IsRead)
							{
								tfiItem.IsRead = true;
							}
						}
					}
					if (UnreadItems != null)
					{
						foreach (FeedItem tfiItem in UnreadItems)
						{
							if (!tfiItem.IsRead)
							{
								tfiItem.IsRead = true;
							}
						}
					}
					bPropChangedUpdatesSuspended = false;
				}
			}
			else
			{
				if (App.MainView.ShowMarkAllReadConfirmationOnFeedPage)
				{
					if (App.MainView.GoogleReaderMode)
					{
						sMessage = MiveRex.Resource.MarkAllReadAreYouSureFeedReader;
					}
					else
					{
						sMessage = MiveRex.Resource.MarkAllReadAreYouSureFeed;
					}

					if (MessageBox.Show(sMessage, MiveRex.Resource.Confirm, MessageBoxButton.OKCancel) == MessageBoxResult.Cancel)
					{
						return false;
					}
				}

				RdsDebug.Log("MarkAllRead: Marking items for feed id - " + iFeedId); 
				fFeed = GetFeed(iFeedId);
				if (fFeed == null)
				{
					return false;
				}

				UpdateUnreadCountNeeded = true;

				if (GoogleReaderMode)
				{
					if (fFeed.Items[0].DownloadDate != DateTime.MinValue)
					{
						GoogleReader.MarkAllRead(fFeed.Url, fFeed.Items[0].DownloadDate.AddSeconds(1));
					}
				}
				else
				{
					// For one feed only the database is marked; the feed's loaded items keep their
					// flags until they are reloaded.
					FeedDatabase.MarkAllRead(fFeed.Id);
				}
			}


			RdsDebug.Log("MarkAllRead: Complete."); 

			return true;
		}
		#endregion

		#region GetItemSettings
		/// <summary>
		/// Loads a feed's stored items into its Items list, skipping items already present by
		/// Contains, and sets ItemsLoaded when any items exist. bwWorker goes through to the
		/// database query. An unknown feed does nothing. Isolated storage errors are logged and
		/// swallowed; other exceptions propagate.
		/// </summary>
		public void GetItemSettings(int iFeedId, BackgroundWorker bwWorker = null)
		{
			List<FeedItem> flItems = null;
			Feed fFeed = null;

			try
			{
				fFeed = GetFeed(iFeedId);
				if (fFeed == null)
				{
					return;
				}

				if (GoogleReaderMode && (fFeed.NeedsToBeCleared))
				{
					fFeed.NeedsToBeCleared = false;
					fFeed.RemoveFeedItems();
					return;
				}

				flItems = FeedDatabase.Select(iFeedId, null, false, -1, bwWorker);
				if (flItems == null)
				{
					return;
				}

				foreach (FeedItem fiItem in flItems)
				{
					if (!fFeed.Items.Contains(fiItem))
					{
						fFeed.AddFeedItem(fiItem, false);
					}
				}
				
				if (fFeed.Items.Count > 0)
				{
					fFeed.ItemsLoaded = true;
				}
			}
			catch (IsolatedStorageException e)
			{
				RdsDebug.Log("MainViewModel.GetItemSetting: IsolatedStorageException - " + e.ToString());
			}
		}
		#endregion

		#region GetSettings
		/// <summary>
		/// Reads every stored setting: each one first takes its default and is then replaced by the
		/// stored value only when the key exists and holds the expected type. Some settings go
		/// through property setters with side effects, such as tile refreshes or the lock-screen
		/// mode; others write backing fields directly. Any exception logs, returns false and leaves
		/// later settings at their previous values.
		/// </summary>
		public bool GetSettings()
		{
			try
			{
				// Replaces the medium size set by Initialize with the large theme size before any
				// stored value is applied.
				FontSize = (int)(double)Application.Current.Resources["PhoneFontSizeLarge"];
				if ((IsolatedStorageSettings.ApplicationSettings.Contains("FontSize")) &&
					(IsolatedStorageSettings.ApplicationSettings["FontSize"] is int))
				{
					FontSize = (int)IsolatedStorageSettings.ApplicationSettings["FontSize"];
				}

				StartPage = StartPageType.Feeds;
				if ((IsolatedStorageSettings.ApplicationSettings.Contains("StartPage")) &&
					(IsolatedStorageSettings.ApplicationSettings["StartPage"] is StartPageType))
				{
					StartPage = (StartPageType)IsolatedStorageSettings.ApplicationSettings["StartPage"];
				}

				if (GoogleReaderMode)
				{
					ShowUpdateAdvice = false;
				}
				else
				{
					ShowUpdateAdvice = true;
				}
				if ((IsolatedStorageSettings.ApplicationSettings.Contains("ShowUpdateAdvice")) &&
					(IsolatedStorageSettings.ApplicationSettings["ShowUpdateAdvice"] is bool))
				{
					ShowUpdateAdvice = (bool)IsolatedStorageSettings.ApplicationSettings["ShowUpdateAdvice"];
				}

				AutoUpdateOnStartup = false;
				if ((IsolatedStorageSettings.ApplicationSettings.Contains("AutoUpdateOnStartup")) &&
					(IsolatedStorageSettings.ApplicationSettings["AutoUpdateOnStartup"] is bool))
				{
					AutoUpdateOnStartup = (bool)IsolatedStorageSettings.ApplicationSettings["AutoUpdateOnStartup"];
				}


				WebPageMobilizer = Mobilizer.Google;
				if ((IsolatedStorageSettings.ApplicationSettings.Contains("WebPageMobilizer")) &&
					(IsolatedStorageSettings.ApplicationSettings["WebPageMobilizer"] is Mobilizer))
				{
					WebPageMobilizer = (Mobilizer)IsolatedStorageSettings.ApplicationSettings["WebPageMobilizer"];
				}

				ShowMarkAllReadConfirmation = true;
				if ((IsolatedStorageSettings.ApplicationSettings.Contains("ShowMarkAllReadConfirmation")) &&
					(IsolatedStorageSettings.ApplicationSettings["ShowMarkAllReadConfirmation"] is bool))
				{
					ShowMarkAllReadConfirmation = (bool)IsolatedStorageSettings.ApplicationSettings["ShowMarkAllReadConfirmation"];
				}

				ShowMarkAllReadConfirmationOnFeedPage = true;
				if ((IsolatedStorageSettings.ApplicationSettings.Contains("ShowMarkAllReadConfirmationOnFeedPage")) &&
					(IsolatedStorageSettings.ApplicationSettings["ShowMarkAllReadConfirmationOnFeedPage"] is bool))
				{
					ShowMarkAllReadConfirmationOnFeedPage = (bool)IsolatedStorageSettings.ApplicationSettings["ShowMarkAllReadConfirmationOnFeedPage"];
				}

				ShowMarkVisibleReadConfirmation = true;
				if ((IsolatedStorageSettings.ApplicationSettings.Contains("ShowMarkVisibleReadConfirmation")) &&
					(IsolatedStorageSettings.ApplicationSettings["ShowMarkVisibleReadConfirmation"] is bool))
				{
					ShowMarkVisibleReadConfirmation = (bool)IsolatedStorageSettings.ApplicationSettings["ShowMarkVisibleReadConfirmation"];
				}

				if (IsolatedStorageSettings.ApplicationSettings.Contains("GoogleReaderUser"))
				{
					// Stored credentials are decrypted on load; assigning them through the
					// properties also raises PropertyChanged.
					GoogleReaderUser = Encryption.Decrypt(IsolatedStorageSettings.ApplicationSettings["GoogleReaderUser"] as string);
				}

				if (IsolatedStorageSettings.ApplicationSettings.Contains("GoogleReaderPassword"))
				{
					GoogleReaderPassword = Encryption.Decrypt(IsolatedStorageSettings.ApplicationSettings["GoogleReaderPassword"] as string);
				}

				bShowFeedListImages = true;
				if ((IsolatedStorageSettings.ApplicationSettings.Contains("ShowFeedListImages")) &&
						(IsolatedStorageSettings.ApplicationSettings["ShowFeedListImages"] is bool))
				{
					bShowFeedListImages = (bool)IsolatedStorageSettings.ApplicationSettings["ShowFeedListImages"];
				}

				ShowFeedListImagesWiFiOnly = true;
				if ((IsolatedStorageSettings.ApplicationSettings.Contains("ShowFeedListImagesWiFiOnly")) &&
						(IsolatedStorageSettings.ApplicationSettings["ShowFeedListImagesWiFiOnly"] is bool))
				{
					ShowFeedListImagesWiFiOnly = (bool)IsolatedStorageSettings.ApplicationSettings["ShowFeedListImagesWiFiOnly"];
				}


				bShowReadArticle = true;
				if ((IsolatedStorageSettings.ApplicationSettings.Contains("ShowReadArticle")) &&
					(IsolatedStorageSettings.ApplicationSettings["ShowReadArticle"] is bool))
				{
					bShowReadArticle = (bool)IsolatedStorageSettings.ApplicationSettings["ShowReadArticle"];
				}

				// Goes through the property, so a stored false changes the value and zeroes every
				// tile's count.
				ShowTileUnreadCount = true;
				if ((IsolatedStorageSettings.ApplicationSettings.Contains("ShowTileUnreadCount")) &&
					(IsolatedStorageSettings.ApplicationSettings["ShowTileUnreadCount"] is bool))
				{
					ShowTileUnreadCount = (bool)IsolatedStorageSettings.ApplicationSettings["ShowTileUnreadCount"];
				}

				bShowTileLatestArticle = true;
				if ((IsolatedStorageSettings.ApplicationSettings.Contains("ShowTileLatestArticle")) &&
					(IsolatedStorageSettings.ApplicationSettings["ShowTileLatestArticle"] is bool))
				{
					bShowTileLatestArticle = (bool)IsolatedStorageSettings.ApplicationSettings["ShowTileLatestArticle"];
				}

				bDisableLockWhenReading = true;
				if ((IsolatedStorageSettings.ApplicationSettings.Contains("DisableLockWhenReading")) &&
					(IsolatedStorageSettings.ApplicationSettings["DisableLockWhenReading"] is bool))
				{
					bDisableLockWhenReading = (bool)IsolatedStorageSettings.ApplicationSettings["DisableLockWhenReading"];
				}

				if ((IsolatedStorageSettings.ApplicationSettings.Contains("StyleFeedItems")) &&
					(IsolatedStorageSettings.ApplicationSettings["StyleFeedItems"] is bool))
				{
					bStyleFeedItems = (bool)IsolatedStorageSettings.ApplicationSettings["StyleFeedItems"];
				}

				// A missing key means true, which disables application idle detection; a stored
				// non-bool value leaves the current choice untouched.
				if (IsolatedStorageSettings.ApplicationSettings.Contains("RunUnderLockScreen"))
				{
					if (IsolatedStorageSettings.ApplicationSettings["RunUnderLockScreen"] is bool)
					{
						RunUnderLockScreen = (bool)IsolatedStorageSettings.ApplicationSettings["RunUnderLockScreen"];
					}
				}
				else
				{
					RunUnderLockScreen = true;
				}

				// Each share link's Enabled flag is stored under the link's own Name.
				foreach (ShareLink slLink in ShareLinks)
				{
					if (IsolatedStorageSettings.ApplicationSettings.Contains(slLink.Name) &&
						IsolatedStorageSettings.ApplicationSettings[slLink.Name] is bool)
					{
						slLink.Enabled = (bool)IsolatedStorageSettings.ApplicationSettings[slLink.Name];
					}
				}
			}
			catch (Exception e)
			{
				RdsDebug.Log("MainViewModel.SaveGoogleSettings: IsolatedStorageException - " + e.ToString());
				return false;
			}

			return true;
		}
		#endregion

		#region SaveSettings
		/// <summary>
		/// Writes every setting by removing any old key and adding the new value, then saves once
		/// at the end. Enum values are stored as their enum types, which is what the type checks in
		/// GetSettings expect. Credentials are written, encrypted, only in reader mode. On failure
		/// the error is logged, a message is posted to the UI thread and false is returned; keys
		/// already replaced stay replaced in memory.
		/// </summary>
		public bool SaveSettings()
		{
			try
			{
				if (IsolatedStorageSettings.ApplicationSettings.Contains("StyleFeedItems"))
				{
					IsolatedStorageSettings.ApplicationSettings.Remove("StyleFeedItems");
				}
				IsolatedStorageSettings.ApplicationSettings.Add("StyleFeedItems", bStyleFeedItems);

				if (IsolatedStorageSettings.ApplicationSettings.Contains("RunUnderLockScreen"))
				{
					IsolatedStorageSettings.ApplicationSettings.Remove("RunUnderLockScreen");
				}
				IsolatedStorageSettings.ApplicationSettings.Add("RunUnderLockScreen", RunUnderLockScreen);

				if (IsolatedStorageSettings.ApplicationSettings.Contains("FontSize"))
				{
					IsolatedStorageSettings.ApplicationSettings.Remove("FontSize");
				}
				IsolatedStorageSettings.ApplicationSettings.Add("FontSize", iFontSize);

				if (IsolatedStorageSettings.ApplicationSettings.Contains("StartPage"))
				{
					IsolatedStorageSettings.ApplicationSettings.Remove("StartPage");
				}
				IsolatedStorageSettings.ApplicationSettings.Add("StartPage", StartPage);

				if (IsolatedStorageSettings.ApplicationSettings.Contains("ShowFeedListImages"))
				{
					IsolatedStorageSettings.ApplicationSettings.Remove("ShowFeedListImages");
				}
				IsolatedStorageSettings.ApplicationSettings.Add("ShowFeedListImages", ShowFeedListImages);

				if (IsolatedStorageSettings.ApplicationSettings.Contains("ShowFeedListImagesWiFiOnly"))
				{
					IsolatedStorageSettings.ApplicationSettings.Remove("ShowFeedListImagesWiFiOnly");
				}
				IsolatedStorageSettings.ApplicationSettings.Add("ShowFeedListImagesWiFiOnly", ShowFeedListImagesWiFiOnly);

				if (IsolatedStorageSettings.ApplicationSettings.Contains("ShowReadArticle"))
				{
					IsolatedStorageSettings.ApplicationSettings.Remove("ShowReadArticle");
				}
				IsolatedStorageSettings.ApplicationSettings.Add("ShowReadArticle", ShowReadArticle);

				if (IsolatedStorageSettings.ApplicationSettings.Contains("ShowTileUnreadCount"))
				{
					IsolatedStorageSettings.ApplicationSettings.Remove("ShowTileUnreadCount");
				}
				IsolatedStorageSettings.ApplicationSettings.Add("ShowTileUnreadCount", ShowTileUnreadCount);

				if (IsolatedStorageSettings.ApplicationSettings.Contains("ShowTileLatestArticle"))
				{
					IsolatedStorageSettings.ApplicationSettings.Remove("ShowTileLatestArticle");
				}
				IsolatedStorageSettings.ApplicationSettings.Add("ShowTileLatestArticle", ShowTileLatestArticle);

				if (IsolatedStorageSettings.ApplicationSettings.Contains("DisableLockWhenReading"))
				{
					IsolatedStorageSettings.ApplicationSettings.Remove("DisableLockWhenReading");
				}
				IsolatedStorageSettings.ApplicationSettings.Add("DisableLockWhenReading", DisableLockWhenReading);

				if (IsolatedStorageSettings.ApplicationSettings.Contains("ShowUpdateAdvice"))
				{
					IsolatedStorageSettings.ApplicationSettings.Remove("ShowUpdateAdvice");
				}
				IsolatedStorageSettings.ApplicationSettings.Add("ShowUpdateAdvice", ShowUpdateAdvice);

				if (IsolatedStorageSettings.ApplicationSettings.Contains("WebPageMobilizer"))
				{
					IsolatedStorageSettings.ApplicationSettings.Remove("WebPageMobilizer");
				}
				IsolatedStorageSettings.ApplicationSettings.Add("WebPageMobilizer", WebPageMobilizer);

				if (IsolatedStorageSettings.ApplicationSettings.Contains("AutoUpdateOnStartup"))
				{
					IsolatedStorageSettings.ApplicationSettings.Remove("AutoUpdateOnStartup");
				}
				IsolatedStorageSettings.ApplicationSettings.Add("AutoUpdateOnStartup", AutoUpdateOnStartup);

				if (IsolatedStorageSettings.ApplicationSettings.Contains("ShowMarkAllReadConfirmation"))
				{
					IsolatedStorageSettings.ApplicationSettings.Remove("ShowMarkAllReadConfirmation");
				}
				IsolatedStorageSettings.ApplicationSettings.Add("ShowMarkAllReadConfirmation", ShowMarkAllReadConfirmation);

				if (IsolatedStorageSettings.ApplicationSettings.Contains("ShowMarkAllReadConfirmationOnFeedPage"))
				{
					IsolatedStorageSettings.ApplicationSettings.Remove("ShowMarkAllReadConfirmationOnFeedPage");
				}
				IsolatedStorageSettings.ApplicationSettings.Add("ShowMarkAllReadConfirmationOnFeedPage", ShowMarkAllReadConfirmationOnFeedPage);

				if (IsolatedStorageSettings.ApplicationSettings.Contains("ShowMarkVisibleReadConfirmation"))
				{
					IsolatedStorageSettings.ApplicationSettings.Remove("ShowMarkVisibleReadConfirmation");
				}
				IsolatedStorageSettings.ApplicationSettings.Add("ShowMarkVisibleReadConfirmation", ShowMarkVisibleReadConfirmation);

				if (GoogleReaderMode)
				{
					if (IsolatedStorageSettings.ApplicationSettings.Contains("GoogleReaderUser"))
					{
						IsolatedStorageSettings.ApplicationSettings.Remove("GoogleReaderUser");
					}
					IsolatedStorageSettings.ApplicationSettings.Add("GoogleReaderUser", 
						Encryption.Encrypt(GoogleReaderUser));

					if (IsolatedStorageSettings.ApplicationSettings.Contains("GoogleReaderPassword"))
					{
						IsolatedStorageSettings.ApplicationSettings.Remove("GoogleReaderPassword");
					}
					IsolatedStorageSettings.ApplicationSettings.Add("GoogleReaderPassword", 
						Encryption.Encrypt(GoogleReaderPassword));
				}

				foreach (ShareLink slLink in ShareLinks)
				{
					if (IsolatedStorageSettings.ApplicationSettings.Contains(slLink.Name))
					{
						IsolatedStorageSettings.ApplicationSettings.Remove(slLink.Name);
					}
					IsolatedStorageSettings.ApplicationSettings.Add(slLink.Name, slLink.Enabled);
				}

				// Save persists the whole settings dictionary; without it, changes live only in
				// memory for this run.
				IsolatedStorageSettings.ApplicationSettings.Save();
			}
			catch (Exception e)
			{
				RdsDebug.Log("MainViewModel.SaveGoogleSettings: Exception - " + e.ToString());
				Deployment.Current.Dispatcher.BeginInvoke(() =>
				{
					MessageBox.Show(MiveRex.Resource.FailedToSaveSettings, 
						MiveRex.Resource.Error, MessageBoxButton.OK);
				});
				return false;
			}
			return true;
		}
		#endregion
		#endregion

		#region Private Methods
		#region fFeed_PropertyChanged
		/// <summary>
		/// Reacts to one feed's property changes. Updating sets Loading to that feed's state, so
		/// the last feed to report decides the flag, and refreshes its category entry. Status is
		/// copied to the model. UnreadCount updates the feed's tile, with the newest unread title
		/// when titles are on, and the main tile's total. Saves happen for the names in
		/// saSaveProperties, and a CategoryName change rebuilds the display without re-sorting.
		/// </summary>
		void fFeed_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			Feed fFeed = null;
			if (e.PropertyName == "Updating")
			{
				fFeed = sender as Feed;
				if (fFeed != null)
				{
					Loading = fFeed.Updating;

					if ((string.IsNullOrEmpty(sSelectedCategory)) && (!string.IsNullOrEmpty(fFeed.CategoryName)))
					{
						UpdateDisplayCategory(fFeed.CategoryName);
					}
				}
			}
			else if (e.PropertyName == "Status")
			{
				fFeed = sender as Feed;
				if (fFeed != null)
				{
					Status = fFeed.Status;
				}
			}
			else if (e.PropertyName == "UnreadCount")
			{
				fFeed = sender as Feed;
				if (bShowTileUnreadCounts && (fFeed != null))
				{
					FeedItem fiLatestItem = null;
					if (bShowTileLatestArticle)
					{
						fiLatestItem = 
							fFeed.Items.OrderByDescending(i => i.Date).FirstOrDefault(i => ((i.TagFlags & TagMask.Read) == 0));
					}
					if (fiLatestItem != null)
					{
						App.MainView.UpdateTile("/FeedPage.xaml?FeedId=" + fFeed.Id, fFeed.UnreadCount, fiLatestItem.Title);
					}
					else
					{
						App.MainView.UpdateTile("/FeedPage.xaml?FeedId=" + fFeed.Id, fFeed.UnreadCount, null);
					}
				}
				if (bShowTileUnreadCounts)
				{
					int iItemsUnread = Feeds.Sum(f => f.UnreadCount);
					App.MainView.UpdateTile("/", iItemsUnread, null);
				}

				if ((fFeed != null) && (string.IsNullOrEmpty(sSelectedCategory)) && 
						(!string.IsNullOrEmpty(fFeed.CategoryName)))
				{
					UpdateDisplayCategory(fFeed.CategoryName);
				}
			}

			foreach (string sProp in saSaveProperties)
			{
				if (sProp == e.PropertyName)
				{
					// A non-Feed sender becomes null here, and UpdateFeed ignores null.
					UpdateFeed(sender as Feed);
					break;
				}
			}

			if (e.PropertyName == "CategoryName")
			{
				UpdateDisplayFeeds();
			}
		}

		/// <summary>
		/// Queues an index write for read, star, like and share changes, and refreshes the parent's
		/// category entry when IsRead changes. Both steps are skipped while bulk updates are
		/// suspended.
		/// </summary>
		void fFeed_ItemPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			FeedItem fiItem = sender as FeedItem;
			Feed fFeed = null;

			foreach (string sProp in saSaveItemProperties)
			{
				if (sProp == e.PropertyName)
				{
					if (bPropChangedUpdatesSuspended)
					{
						break;
					}
					UpdateFeedItemIndex(fiItem);
					break;
				}
			}

			if ((!bPropChangedUpdatesSuspended) && (e.PropertyName == "IsRead"))
			{
				fFeed = fiItem.Parent;
				if ((fFeed != null) && (!string.IsNullOrEmpty(fFeed.CategoryName)))
				{
					UpdateDisplayCategory(fFeed.CategoryName);
				}
			}
		}
		#endregion

		#region fFeed_Loaded
		/// <summary>
		/// Called when a feed finishes loading. A total refresh paused by a forced single update is
		/// switched back on first. Then either the next feeds are started, or Loading is cleared
		/// when no total refresh is running. OnFeedCollectionUpdated is raised with the feed as
		/// sender and FirstNewItem -1.
		/// </summary>
		void fFeed_Loaded(object sender, EventArgs e)
		{
			Feed fFeed = sender as Feed;

			if (bTotalRefreshInterrupted)
			{
				TotalRefresh = true;
				bTotalRefreshInterrupted = false;
			}

			if (TotalRefresh)
			{
				ContinueTotalRefresh();
			}
			else
			{
				Loading = false;
			}

			if (this.OnFeedCollectionUpdated != null)
			{
				this.OnFeedCollectionUpdated(fFeed, 
					new FeedItemListUpdated 
					{ 
						Collection = fFeed.Items, 
						FeedId = fFeed.Id, 
						FirstNewItem = -1 
					});
			}
		}

		/// <summary>
		/// Starts more feeds in a total refresh. It finds the first in-scope feed from
		/// iCurrentFeedIndex; if there is none, the refresh and Loading end. While fewer than
		/// iLoadingFeedsMax feeds are loading, it starts in-scope feeds that are not updating,
		/// moving the index past each feed it visits. Example with 5 feeds and none loading: feeds
		/// 0 to 2 start and the index becomes 3; each Loaded then starts one more until the index
		/// reaches 5 and TotalRefresh turns off.
		/// </summary>
		void ContinueTotalRefresh()
		{
			int iCount;

			if (Feeds.Count > iCurrentFeedIndex)
			{
				iCount = iCurrentFeedIndex;
				iCurrentFeedIndex = -1;
				for (; iCount < SortedFeeds.Count; iCount++)
				{
					// Category scope uses exact, case-sensitive equality with UpdateCategory; an
					// empty scope takes every feed.
					if ((string.IsNullOrEmpty(UpdateCategory)) || 
							(SortedFeeds[iCount].CategoryName == UpdateCategory))
					{
						iCurrentFeedIndex = iCount;
						break;
					}
				}

				if (iCurrentFeedIndex == -1)
				{
					TotalRefresh = false;
					Loading = false;
					return;
				}

				int iLoadingFeeds = GetLoadingFeedCount();
				if (iLoadingFeeds < iLoadingFeedsMax)
				{
					iCount = iCurrentFeedIndex;
					for (; iCount < SortedFeeds.Count; iCount++)
					{
						if (!SortedFeeds[iCount].Updating)
						{
							if ((string.IsNullOrEmpty(UpdateCategory)) ||
									(SortedFeeds[iCount].CategoryName == UpdateCategory))
							{		
								SortedFeeds[iCount].LoadFeed();
								iLoadingFeeds++;
								if (iLoadingFeeds >= iLoadingFeedsMax)
								{
									iCurrentFeedIndex++;
									break;
								}
							}
						}
						iCurrentFeedIndex++;
					}

					// Reaching the end only stops new starts; feeds still loading clear Loading
					// through their own Loaded events.
					if (SortedFeeds.Count == iCurrentFeedIndex)
					{
						TotalRefresh = false;
					}
				}
			}
		}
		#endregion

		#region GetLoadingFeedCount
		/// <summary>
		/// Counts feeds in SortedFeeds whose Updating flag is set; the total-refresh cap is checked
		/// against this.
		/// </summary>
		private int GetLoadingFeedCount()
		{
			int iRet = 0;
			foreach (Feed fFeed in SortedFeeds)
			{
				if (fFeed.Updating)
				{
					iRet++;
				}
			}
			return iRet;
		}
		#endregion

		#region Items_CollectionChanged
		/// <summary>
		/// Passes any collection change on as a change of a property named "Items".
		/// </summary>
		private void Items_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			NotifyPropertyChanged("Items");
		}
		#endregion

		#region GoogleReader
		//-----------------------------------------------------------------------------------------
		public GoogleReader GoogleReader
		{
			get
			{
				if (grReader == null)
				{
					grReader = new GoogleReader();
					grReader.User = GoogleReaderUser;
					grReader.Password = GoogleReaderPassword;
					grReader.OnLoggedIn += new EventHandler<GoogleReaderEventArgs>(grReader_OnLoggedIn);
					grReader.OnFeedsReceived += new EventHandler<GoogleReaderEventArgs>(grReader_OnFeedsReceived);
					grReader.OnCountsReceived += new EventHandler<GoogleReaderEventArgs>(grReader_OnCountsReceived);
					grReader.OnEditFeedComplete += new EventHandler<GoogleReaderEventArgs>(grReader_OnEditFeedComplete);
					grReader.OnFeedItemsReceived += new EventHandler<GoogleReaderEventArgs>(grReader_OnFeedItemsReceived);
					grReader.OnFeedItemTagged += new EventHandler<GoogleReaderEventArgs>(grReader_OnFeedItemTagged);
					grReader.OnMarkedAllRead += new EventHandler<GoogleReaderEventArgs>(grReader_OnMarkedAllRead);
					grReader.OnProcessing += new EventHandler<ProcessingEventArgs>(grReader_OnProcessing);
					grReader.OnProcessComplete += new EventHandler<ProcessingEventArgs>(grReader_OnProcessComplete);
				}

				return grReader;
			}
		}

		/// <summary>
		/// Handles a login result. Cancelled web requests are ignored. Other failures read the
		/// response text: with none, a bad-authentication error is shown. Otherwise known error
		/// markers are matched case-insensitively and reported together with the Url= value from
		/// the response, so the user can open that page. Success clears the error latch.
		/// </summary>
		void grReader_OnLoggedIn(object sender, GoogleReaderEventArgs e)
		{
			string sReturn = null;
			string sUrl = null;

			if ((e.Error != null) || (!e.Success))
			{
				if ((e.Error != null) && (e.Error is WebException) && 
						(((WebException)e.Error).Status == WebExceptionStatus.RequestCanceled))
				{
					// Ignore this exception.
				}
				else
				{
					sReturn = e.Return as string;
					if (string.IsNullOrEmpty(sReturn))
					{
						ReportNetworkError(Resource.GoogleLoginErrorBadAuthentication);
					}
					else
					{
						Parsing.ExtractString(sReturn, 0, "Url=", "\n", true, out sUrl);
						if (grReader.IsCaptchaNeeded || (sReturn.ToLower().Contains("captcharequired")))
						{
							ReportNetworkError("CaptchaRequired", GoogleReader.CaptchaUrl);
						}
						else if (sReturn.ToLower().Contains("error=termsnotagreed"))
						{
							ReportNetworkError(MiveRex.Resource.GoogleLoginErrorTermsNotAgreed, sUrl);
						}
						else if (sReturn.ToLower().Contains("error=notverified"))
						{
							ReportNetworkError(MiveRex.Resource.GoogleLoginErrorNotVerified, sUrl);
						}
						else if (sReturn.ToLower().Contains("error=accountdeleted"))
						{
							ReportNetworkError(MiveRex.Resource.GoogleLoginErrorAccountDeleted, sUrl);
						}
						else if (sReturn.ToLower().Contains("error=accountdisabled"))
						{
							ReportNetworkError(MiveRex.Resource.GoogleLoginErrorAccountDisabled, sUrl);
						}
						else if (sReturn.ToLower().Contains("error=servicedisabled"))
						{
							ReportNetworkError(MiveRex.Resource.GoogleLoginErrorServiceDisabled, sUrl);
						}
						else if (sReturn.ToLower().Contains("error=serviceunavailable"))
						{
							ReportNetworkError(MiveRex.Resource.GoogleLoginErrorServiceUnavailable, sUrl);
						}
						else if (sReturn.ToLower().Contains("error=unknown"))
						{
							ReportNetworkError(MiveRex.Resource.GoogleLoginErrorUnknown, sUrl);
						}
						else
						{
							ReportNetworkError(MiveRex.Resource.GoogleLoginErrorBadAuthentication);
						}
					}
				}
			}
			else
			{
				NetworkOperationSucceeded();
			}
		}

		/// <summary>
		/// Syncs the local feed list with the server list on the UI thread. Local feeds whose URL
		/// is missing from the server list are deleted; each server feed is then added or updated
		/// with a database save. Feeds is rebuilt in sorted order, each feed is stamped with the
		/// current UTC time, and unread counts are requested.
		/// </summary>
		void grReader_OnFeedsReceived(object sender, GoogleReaderEventArgs e)
		{
			int i;
			int iCount;
			bool bFound;
			Feed fFeed = null;
			List<Feed> flFeeds = e.Return as List<Feed>;
			if (e.Success && flFeeds != null)
			{
				NetworkOperationSucceeded();
				Deployment.Current.Dispatcher.BeginInvoke(new Action(() => {
					// First, remove feeds in local list that don't match google list.
					iCount = Feeds.Count;
					for (i = 0; i < iCount; i++)
					{
						bFound = false;
						foreach (Feed f in flFeeds)
						{
							if (f.Url == Feeds[i].Url)
							{
								bFound = true;
								break;
							}
						}
						if (!bFound)
						{
							fFeed = Feeds[i];
							App.MainView.FeedDatabase.Delete(fFeed);
							RemoveFeed(fFeed.Id);
							fFeed.Dispose();
							fFeed = null;
							iCount--;
							// RemoveFeed removes this feed from Feeds, so the counters step back
							// to recheck the same index.
							i--;
						}
					}

					// Add the sorted feeds, then sort everything.
					foreach (Feed f in flFeeds)
					{
						AddFeed(f, true, false, false);
					}
					flFeeds = new List<Feed>(Feeds);
					flFeeds.Sort();
					Feeds.Clear();
					foreach (var f in flFeeds)
					{
						Feeds.Add(f);
						f.LastUpdated = DateTime.UtcNow;
					}

					// Get unread count.
					GoogleReader.GetUnreadCount();
				}));
			}
			else if (!e.LoginFailed)
			{
				if ((e.Error != null) && (e.Error is WebException) &&
						(((WebException)e.Error).Status == WebExceptionStatus.RequestCanceled))
				{
					// Ignore this exception.
					return;
				}
				ReportNetworkError(Resource.GoogleReaderGetFeedsFailed);
			}
		}

		/// <summary>
		/// Applies server unread counts on the UI thread: each feed takes the count whose FeedId
		/// equals its URL, and feeds missing from the list get 0. A null list does nothing;
		/// failures other than login and cancellation are reported.
		/// </summary>
		void grReader_OnCountsReceived(object sender, GoogleReaderEventArgs e)
		{
			bool bFound;
			List<FeedCount> fcCounts = e.Return as List<FeedCount>;

			if (fcCounts == null)
			{
				return;
			}
			Deployment.Current.Dispatcher.BeginInvoke(new Action(() => {
				if (e.Success && fcCounts != null)
				{
					NetworkOperationSucceeded();
					foreach (Feed fFeed in Feeds)
					{
						bFound = false;
						foreach (FeedCount fCurrentCount in fcCounts)
						{
							if (fFeed.Url == fCurrentCount.FeedId)
							{
								fFeed.SetUnreadCount(fCurrentCount.Count);
								bFound = true;
								break;
							}
						}
						if (!bFound)
						{
							fFeed.SetUnreadCount(0);
						}
					}
				}
				else if (!e.LoginFailed)
				{
					if ((e.Error != null) && (e.Error is WebException) &&
							(((WebException)e.Error).Status == WebExceptionStatus.RequestCanceled))
					{
						// Ignore this exception.
						return;
					}
					ReportNetworkError(Resource.GoogleReaderGetCountsFailed);
				}
			}));
		}

		/// <summary>
		/// A successful feed edit requests the full feed list again, so the local list follows the
		/// server.
		/// </summary>
		void grReader_OnEditFeedComplete(object sender, GoogleReaderEventArgs e)
		{
			if (e.Success)
			{
				NetworkOperationSucceeded();
				grReader.GetFeeds(true);
			}
			else if (!e.LoginFailed)
			{
				if ((e.Error != null) && (e.Error is WebException) &&
						(((WebException)e.Error).Status == WebExceptionStatus.RequestCanceled))
				{
					// Ignore this exception.
					return;
				}
				ReportNetworkError(Resource.GoogleReaderEditFeedFailed);
			}
		}

		/// <summary>
		/// Handles a page of reader items: a failure only sets Status. A success routes the items
		/// by request path, as AddFeedItems does, and stamps a matched feed's LastGoogleUpdated so
		/// NeedsUpdate treats it as fresh.
		/// </summary>
		void grReader_OnFeedItemsReceived(object sender, GoogleReaderEventArgs e)
		{
			GoogleReaderFeedItemRequest grfiRequest = null;
			List<FeedItem> flItems = null;

			grfiRequest = e.Tag as GoogleReaderFeedItemRequest;
			if ((e.Error != null) || (!e.Success))
			{
				Status = MiveRex.Resource.NetworkError;
			}
			else if (e.Success)
			{
				NetworkOperationSucceeded();
				// Get feed items.
				flItems = e.Return as List<FeedItem>;
				if ((flItems != null) && (grfiRequest != null))
				{
					if ((grfiRequest.Path.Equals("all")) || 
						(grfiRequest.Path.Equals("reading-list")))
					{
						AddFeedItems(AllItems, "AllItems", flItems);
					}
					else if (grfiRequest.Path.Equals("starred"))
					{
						AddFeedItems(StarredItems, "StarredItems", flItems);
					}
					else if ((grfiRequest.Path.Equals("unread")) ||
							(grfiRequest.Path.Equals("reading-list,read")))
					{
						AddFeedItems(UnreadItems, "UnreadItems", flItems);
					}
					else
					{
						foreach (Feed fFeed in Feeds)
						{
							if (fFeed.Url.Equals(grfiRequest.Path))
							{
								fFeed.LastGoogleUpdated = DateTime.UtcNow;
								AddFeedItems(fFeed, flItems);
								Deployment.Current.Dispatcher.BeginInvoke(new Action(() =>
								{
									fFeed.TriggerUIStatusUpdates();
								}));
								break;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Same routing as grReader_OnFeedItemsReceived, but a matched feed's LastGoogleUpdated is
		/// left unchanged.
		/// </summary>
		void grReader_OnTagFeedItemsReceived(object sender, GoogleReaderEventArgs e)
		{
			GoogleReaderFeedItemRequest grfiRequest = null;
			List<FeedItem> flItems = null;

			grfiRequest = e.Tag as GoogleReaderFeedItemRequest;
			if ((e.Error != null) || (!e.Success))
			{
				Status = MiveRex.Resource.NetworkError;
			}
			else if (e.Success)
			{
				NetworkOperationSucceeded();
				// Get feed items.
				flItems = e.Return as List<FeedItem>;
				if ((flItems != null) && (grfiRequest != null))
				{
					if ((grfiRequest.Path.Equals("all")) || 
							(grfiRequest.Path.Equals("reading-list")))
					{
						AddFeedItems(AllItems, "AllItems", flItems);
					}
					else if (grfiRequest.Path.Equals("starred"))
					{
						AddFeedItems(StarredItems, "StarredItems", flItems);
					}
					else if ((grfiRequest.Path.Equals("unread")) ||
							(grfiRequest.Path.Equals("reading-list,read")))
					{
						AddFeedItems(UnreadItems, "UnreadItems", flItems);
					}
					else
					{
						foreach (Feed fFeed in Feeds)
						{
							if (fFeed.Url.Equals(grfiRequest.Path))
							{
								AddFeedItems(fFeed, flItems);
								Deployment.Current.Dispatcher.BeginInvoke(new Action(() =>
								{
									fFeed.TriggerUIStatusUpdates();
								}));
								break;
							}
						}
					}
				}
			}
		}

		void grReader_OnFeedItemTagged(object sender, GoogleReaderEventArgs e)
		{
		}

		/// <summary>
		/// On success, a mark-all whose request parameters start with the reading-list state clears
		/// UnreadItems locally, and unread counts are requested again. Cancelled requests are
		/// ignored and login failures are not reported here.
		/// </summary>
		void grReader_OnMarkedAllRead(object sender, GoogleReaderEventArgs e)
		{
			string sMarkAllParams = e.Tag as string;

			if ((e.Error != null) || (!e.Success))
			{
				if ((e.Error != null) && (e.Error is WebException) && 
						(((WebException)e.Error).Status == WebExceptionStatus.RequestCanceled))
				{
					// Ignore this exception.
					return;
				}
				if (!e.LoginFailed)
				{
					ReportNetworkError(Resource.GoogleReaderMarkAllReadFailed);
				}
			}
			else
			{
				NetworkOperationSucceeded();
				if (sMarkAllParams.StartsWith("s=user/-/state/com.google/reading-list"))
				{
					UnreadItems.Clear();
				}
				if (GoogleReaderMode)
				{
					GoogleReader.GetUnreadCount();
				}
			}
		}

		void grReader_OnProcessing(object sender, ProcessingEventArgs e)
		{
			// Any reader activity turns Loading on.
			App.MainView.Loading = true;
		}

		void grReader_OnProcessComplete(object sender, ProcessingEventArgs e)
		{
			// Loading is cleared only when the client reports no pending request, so overlapping
			// requests keep the indicator on.
			if (!grReader.IsPendingRequest)
			{
				App.MainView.Loading = false;
			}
		}
		#endregion GoogleReader

		#region ReportNetworkError
		/// <summary>
		/// Shows one network error message until the next success clears the latch. With a message
		/// and a well-formed absolute URL, OK opens that URL in the browser. Otherwise a missing
		/// network connection shows the generic network error instead of sError, and an empty
		/// sError with a network shows nothing. The latch is set even when the message is
		/// suppressed.
		/// </summary>
		void ReportNetworkError(string sError, string sUrl = null)
		{
			if (!bNetworkErrorReported)
			{
				Deployment.Current.Dispatcher.BeginInvoke(new Action(() =>
				{
					if ((!string.IsNullOrEmpty(sError)) && (!string.IsNullOrEmpty(sUrl)) && 
							(Uri.IsWellFormedUriString(sUrl, UriKind.Absolute)))
					{
						if (MessageBox.Show(sError, "", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
						{
							WebBrowserTask wbtTask = new WebBrowserTask();
							wbtTask.Uri = new Uri(sUrl, UriKind.RelativeOrAbsolute);
							wbtTask.Show();
						}
					}
					else
					{
						if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
						{
							MessageBox.Show(MiveRex.Resource.NetworkError, MiveRex.Resource.Error, MessageBoxButton.OK);
						}
						else if (!string.IsNullOrEmpty(sError))
						{
							MessageBox.Show(sError, MiveRex.Resource.Error, MessageBoxButton.OK);
						}
					}
				}));
			}
			bNetworkErrorReported = true;
		}
		#endregion

		#region NetworkOperationSucceeded
		void NetworkOperationSucceeded()
		{
			// Re-arms ReportNetworkError so the next failure is shown to the user.
			bNetworkErrorReported = false;
		}
		#endregion

		#region NotifyPropertyChanged
		/// <summary>
		/// Raises PropertyChanged directly on the UI thread; from any other thread it posts the
		/// event to the dispatcher, so it arrives after the caller has moved on.
		/// </summary>
		private void NotifyPropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
			{
				if (Deployment.Current.Dispatcher.CheckAccess())
				{
					PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
				}
				else
				{
					Deployment.Current.Dispatcher.BeginInvoke(new Action(() =>
					{
						PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
					}));
				}
			}
		}
		#endregion
		#endregion	// Private Methods

		#region Private class
		/// <summary>
		/// Pairs a synthetic category entry with its running unread total while UpdateDisplayFeeds
		/// scans; the total is applied through SetUnreadCount after the scan.
		/// </summary>
		private class CategoryCount
		{
			#region Properties
			public Feed Feed
			{
				get;
				set;
			}
			public int UnreadCount
			{
				get;
				set;
			}
			#endregion
		}
		#endregion
	}
}
