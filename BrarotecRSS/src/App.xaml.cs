/*
 * Hosts the phone application lifecycle. It builds the root frame and keeps one lazily created
 * MainViewModel, shared through App.MainView, which it drives through launch, activation,
 * deactivation and closing. Launching records a fresh startup time in isolated storage and
 * initializes with feeds cleared. Activation after tombstoning restores that time and initializes
 * without clearing, while a preserved instance skips initialization. Deactivation and closing both
 * call MainView.Shutdown, and launch and activation call ClearShutdown on the feed database when
 * it exists. GeneralInitialization derives the accent and contrast brushes before
 * MainView.Initialize runs, and unhandled exceptions are either filtered by message or offered to
 * the user as an email report.
 */
using System;
using System.Diagnostics;
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.IO.IsolatedStorage;
using System.Reflection;
using MiveRex;
using Microsoft.Phone.Marketplace;
using Evvevik.Diagnostics;
using Evvevik.Utilities;

namespace BrarotecRSS
{
    public partial class App : Application
    {
        /// <summary>
        /// AppName comes from the free-edition resource string and FreeVersion is fixed to true;
        /// AppName is also part of the subject line of crash report emails.
        /// </summary>
        public static readonly string AppName = Resource.AppNameFree;
        public static readonly bool FreeVersion = true;
        public static readonly string MarketplaceId = "00000000-0000-0000-0000-000000000000";
        public static readonly string AdAppId = "YOUR_AD_APP_ID";
        public static readonly string AdUnitId = "YOUR_AD_UNIT_ID";

        /// <summary>
        /// StartedFromLaunch is set to true by Application_Launching and to false by
        /// Application_Activated, so other code can tell a cold start from a resume.
        /// </summary>
        public static bool FeedsNeedToBeCleared = false;
        public static bool StartedFromLaunch = false;
        public static bool FeedsAutoUpdated = false;

        /// <summary>
        /// Backing field for MainView; it stays null until the property is first read.
        /// </summary>
        private static MainViewModel mainView = null;
        public static MainViewModel MainView
        {
            get
            {
                // Created on first access, so whichever lifecycle handler runs first creates the
                // single shared view model, and every later caller gets that same instance.
                if (mainView == null)
                {
                    mainView = new MainViewModel();
                }

                return mainView;
            }
        }
      
        public PhoneApplicationFrame RootFrame { get; private set; }

        /// <summary>
        /// The UnhandledException handler is attached before InitializeComponent, so exceptions
        /// thrown while the XAML loads are also routed to it.
        /// </summary>
        public App()
        {
            EvvevikDebug.Log("App.Ctor: Running...");

            UnhandledException += Application_UnhandledException;

            InitializeComponent();
            InitializePhoneApplication();

            EvvevikDebug.Log("App:Ctor: Complete.");
        }

        private void Application_Launching(object sender, LaunchingEventArgs e)
        {
            EvvevikDebug.Log("App.Application_Launching: Running...");

            App.StartedFromLaunch = true;

            // FeedDatabase may still be null here, so ClearShutdown is only called when it exists;
            // Application_Activated uses the same guard.
            if (MainView.FeedDatabase != null)
            {
                MainView.FeedDatabase.ClearShutdown();
            }

            MainView.StartupTime = DateTime.UtcNow;

            // IsolatedStorageSettings.Add throws when the key already exists, so any StartupTime
            // from an earlier run is removed first. This saved value is what Application_Activated
            // restores after tombstoning.
            if (IsolatedStorageSettings.ApplicationSettings.Contains("StartupTime"))
            {
                IsolatedStorageSettings.ApplicationSettings.Remove("StartupTime");
            }

            IsolatedStorageSettings.ApplicationSettings.Add("StartupTime", MainView.StartupTime);          

            // Passing true asks MainView.Initialize to clear feeds on a fresh launch; activation
            // passes false.
            GeneralInitialization(true);

            EvvevikDebug.Log("App.Application_Launching: Complete.");
        }

        private void Application_Activated(object sender, ActivatedEventArgs e)
        {
            EvvevikDebug.Log("App.Application_Activated: Running...");

            App.StartedFromLaunch = false;

            if (MainView.FeedDatabase != null)
            {
                MainView.FeedDatabase.ClearShutdown();
            }

            // When the instance was preserved in memory, the view model and its brushes are still
            // valid, so initialization is skipped. Otherwise the process was restarted and its
            // state must be rebuilt.
            if (!e.IsApplicationInstancePreserved)
            {
                // The type check covers a missing or differently typed entry; in either case the
                // current UTC time is used instead.
                if (IsolatedStorageSettings.ApplicationSettings.Contains("StartupTime")
                  && IsolatedStorageSettings.ApplicationSettings["StartupTime"] is DateTime)
                {
                    MainView.StartupTime = (DateTime)IsolatedStorageSettings.ApplicationSettings["StartupTime"];
                }
                else
                {
                    MainView.StartupTime = DateTime.UtcNow;                 
                }

                GeneralInitialization(false);
            }

            EvvevikDebug.Log("App.Application_Activated: Complete.");
        }

        private void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {
            EvvevikDebug.Log("App.Application_Deactivated: Running...");

            // Deactivation and closing both shut the view model down, because a deactivated app
            // may be tombstoned and never receive a Closing event.
            MainView.Shutdown();

            EvvevikDebug.Log("App.Application_Deactivated: Complete.");
        }

        private void Application_Closing(object sender, ClosingEventArgs e)
        {
            EvvevikDebug.Log("App.Application_Closing: Running...");

            MainView.Shutdown();

            EvvevikDebug.Log("App.Application_Closing: Complete.");
        }

        private void RootFrame_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            EvvevikDebug.Log("RootFrame_NavigationFailed: Navigation failed. Exception: " + e.Exception.ToString());

            // Breaks into an attached debugger; without one, the failure is only logged.
            if (Debugger.IsAttached)
            {
                Debugger.Break();
            }
        }

        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            try
            {
                // A null ExceptionObject gets no logging or dialog, only the debugger break at the
                // end.
                if (e.ExceptionObject != null)
                {
                    EvvevikDebug.Log("Application_UnhandledException: " + e.ExceptionObject.ToString());

                    // This message returns without setting Handled, so the exception stays
                    // unhandled and no report dialog is offered, as the log line about closing the
                    // app indicates.
                    if (e.ExceptionObject.Message == "FeedIndexRebuildCanceled")
                    {
                        EvvevikDebug.Log("Application_UnhandledException: Rebuild index canceled closing app...");
                        return;
                    }
                    else if (e.ExceptionObject.Message != null
                        && e.ExceptionObject.Message.Equals("Element is already the child of another element.", StringComparison.OrdinalIgnoreCase))
                    {
                        EvvevikDebug.Log("Application_UnhandledException: Ad control exception handled.  Returning...");
                        e.Handled = true;
                        return;
                    }
                    else if (e.ExceptionObject.Message != null
                        && e.ExceptionObject.Message.Equals("Navigation is not allowed when the task is not in the foreground.", StringComparison.OrdinalIgnoreCase))
                    {
                        EvvevikDebug.Log("Application_UnhandledException: Navigation failed exception handled.  Returning...");
                        e.Handled = true;
                        return;
                    }                   
                    else if (Deployment.Current.Dispatcher.CheckAccess())
                    {
                        // Choosing OK builds and shows a feedback email; Cancel skips the report.
                        if (MessageBox.Show(Resource.UnhandledException, Resource.Error, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                        {
                            Microsoft.Phone.Tasks.EmailComposeTask emailComposer = new Microsoft.Phone.Tasks.EmailComposeTask();

                            emailComposer.To = "feedback@mail.example";
                            emailComposer.Subject += AppName +" (" + BuildVersion + ") Unhandled Exception";

                            if (MainView.TrialMode)
                            {
                                emailComposer.Subject += " Trial Mode";
                            }

                            emailComposer.Body = "Please describe what you where doing at the time of this error:\r\n\r\n\r\nThe following exception occurred at " + DateTime.UtcNow.ToString() + "\r\n\r\n" + e.ExceptionObject.ToString() + "\r\n\r\n";
                            // The body carries the UTC time, the full exception text and the log
                            // buffer kept by EvvevikDebug.
                            emailComposer.Body += EvvevikDebug.GetDebugBuffer();
                            
                            // Memory figures are optional: if the device property query throws,
                            // the email is still shown without them.
                            try
                            {
                                emailComposer.Body += ("Memory: " + Microsoft.Phone.Info.DeviceExtendedProperties.GetValue("ApplicationCurrentMemoryUsage") + ", Peak Memory: " + Microsoft.Phone.Info.DeviceExtendedProperties.GetValue("ApplicationPeakMemoryUsage"));
                            }
                            catch
                            {
                            }

                            emailComposer.Show();
                        }
                    }
                    else
                    {
                        // Runs the same report flow later on the UI thread. By then this handler
                        // has already returned without marking the exception handled.
                        Deployment.Current.Dispatcher.BeginInvoke(delegate()
                        {
                            if (MessageBox.Show(Resource.UnhandledException, Resource.Error, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                            {
                                Microsoft.Phone.Tasks.EmailComposeTask emailComposer = new Microsoft.Phone.Tasks.EmailComposeTask();

                                emailComposer.To = "feedback@mail.example";
                                emailComposer.Subject += AppName + " (" + BuildVersion + ") Unhandled Exception";

                                if (MainView.TrialMode)
                                {
                                    emailComposer.Subject += " Trial Mode";
                                }

                                emailComposer.Body = "Please describe what you where doing at the time of this error:\r\n\r\n\r\nThe following exception occurred at " + DateTime.UtcNow.ToString() + "\r\n\r\n" + e.ExceptionObject.ToString() + "\r\n\r\n";
                                emailComposer.Body += EvvevikDebug.GetDebugBuffer();

                                try
                                {
                                    emailComposer.Body += ("Memory: " + Microsoft.Phone.Info.DeviceExtendedProperties.GetValue("ApplicationCurrentMemoryUsage") + ", Peak Memory: " + Microsoft.Phone.Info.DeviceExtendedProperties.GetValue("ApplicationPeakMemoryUsage"));
                                }
                                catch
                                {
                                }

                                emailComposer.Show();
                            }
                        });
                    }
                }                        
            }          
            catch (Exception ex)
            {
                // Any failure while building the report is only logged, so the handler itself does
                // not throw.
                EvvevikDebug.Log("Application_UnhandledException: Exception - " + ex.ToString());
            }

            if (Debugger.IsAttached)
            {
                Debugger.Break();
            }
        }

        public static string BuildVersion
        {
            get
            {
                try
                {
                    // Identifies the current version of the application
                    // based on the version of the current assembly.
                    string sAssemblyInfo = Assembly.GetExecutingAssembly().FullName;

                    // Create an object to access the version       
                    AssemblyName oApplicationVersion = new AssemblyName(sAssemblyInfo);

                    Version version = oApplicationVersion.Version;
                    return version.ToString();
                }
                catch
                {
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Runs on launch and on activation after tombstoning. It sets the shared brushes and
        /// resolves the accent color from the current theme, then calls MainView.Initialize last,
        /// so the model starts with its brushes in place; bClearFeeds is passed through unchanged.
        /// </summary>
        private void GeneralInitialization(bool bClearFeeds)
        {        
            // Transparent black is the not-found marker checked after the setter loop.
            Color accentColor = Color.FromArgb(0, 0, 0, 0);

            EvvevikDebug.Log("GeneralInitialization: Running...");

            // Points ResourceFinder at the resource set with this name inside the executing
            // assembly.
            ResourceFinder.Initialize("MiveRex.Resource", Assembly.GetExecutingAssembly());       
     
            // ReadBrush is light gray at alpha 64 of 255, roughly a quarter opacity; the two
            // disabled brushes are fully opaque.
            MainView.ReadBrush = new SolidColorBrush(Color.FromArgb(64, 184, 184, 184));
            MainView.DisabledBrush = new SolidColorBrush(Color.FromArgb(255, 184, 184, 184));
            MainView.DisabledTextBrush = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));

            Style accentStyle = this.Resources["PhoneTextAccentStyle"] as Style;
            // Every SolidColorBrush setter overwrites accentColor and is saved to settings right
            // away. The last such setter wins, and the saved copy follows the current theme so it
            // can serve as a later fallback.
            foreach (Setter setter in accentStyle.Setters)
            {
                if (setter.Value is SolidColorBrush)
                {
                    accentColor = (setter.Value as SolidColorBrush).Color;

                    MainView.AccentColor = accentColor;

                    if (IsolatedStorageSettings.ApplicationSettings.Contains("AccentColor"))
                    {
                        IsolatedStorageSettings.ApplicationSettings.Remove("AccentColor");
                    }

                    IsolatedStorageSettings.ApplicationSettings.Add("AccentColor", MainView.AccentColor);
                    IsolatedStorageSettings.ApplicationSettings.Save();
                }
            }

            // If accentColor is still transparent, the style held no SolidColorBrush. The last
            // saved accent is then used, or the fixed default color (226, 161, 27) when nothing
            // valid is stored.
            if (accentColor == Color.FromArgb(0, 0, 0, 0))
            {
                if (IsolatedStorageSettings.ApplicationSettings.Contains("AccentColor") 
                    && IsolatedStorageSettings.ApplicationSettings["AccentColor"] is Color)
                {
                    accentColor = (Color)IsolatedStorageSettings.ApplicationSettings["AccentColor"];
                }
                else
                {
                    accentColor = Color.FromArgb(255, 226, 161, 27);
                }
            }

            MainView.AccentBrush = new SolidColorBrush(accentColor);        
            // Text drawn on the accent brush gets black or white from ContrastColor.
            MainView.AccentTextBrush = new SolidColorBrush(ContrastColor(accentColor));
        
            MainView.Initialize(bClearFeeds);
        }

        /// <summary>
        /// Picks black or white text for the given color using the weighted luminance 0.299R +
        /// 0.587G + 0.114B, where a is one minus that sum over 255. For (226, 161, 27) the sum is
        /// about 165.2, so a is about 0.35, below 0.4, giving black; for pure black a is 1, giving
        /// white. The input alpha is ignored and the result is always opaque.
        /// </summary>
        private Color ContrastColor(Color color)
        {
            byte iContrast = 0; 
            double a = 1 - ( 0.299 * color.R + 0.587 * color.G + 0.114 * color.B)/255;
            if (a < 0.4)
            {
                iContrast = 0; 
            }
            else
            {
                iContrast = 255; 
            }

            return Color.FromArgb(255, iContrast, iContrast, iContrast);
        }

        #region Phone application initialization

        /// <summary>
        /// Guards InitializePhoneApplication so a second call does not create another frame.
        /// </summary>
        bool phoneApplicationInitialized = false;

        private void InitializePhoneApplication()
        {
            if (phoneApplicationInitialized)
                return;

            RootFrame = new PhoneApplicationFrame();
            // RootVisual is assigned only after the first navigation completes, in
            // CompleteInitializePhoneApplication, which keeps the splash screen up until the first
            // page is ready.
            RootFrame.Navigated += CompleteInitializePhoneApplication;
            RootFrame.NavigationFailed += RootFrame_NavigationFailed;

            phoneApplicationInitialized = true;
        }

        private void CompleteInitializePhoneApplication(object sender, NavigationEventArgs e)
        {
            if (RootVisual != RootFrame)
                RootVisual = RootFrame;

            // Detaching makes this handler run once; later navigations leave RootVisual alone.
            RootFrame.Navigated -= CompleteInitializePhoneApplication;
        }

        #endregion
    }
}
