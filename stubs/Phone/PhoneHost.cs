// Stand-in for the phone itself: it starts the app as the phone does (App, Launching, the first page),
// runs its UI thread, presses the back key, leaves and returns to the app, closes it, asks the person the
// message boxes' questions and keeps what the launchers opened. Also the phone's theme resources.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.IsolatedStorage;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Threading;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

[assembly: InternalsVisibleTo("Start")]
[assembly: InternalsVisibleTo("BrarotecRSS.Tests")]

namespace Microsoft.Phone
{
    public static class PhoneHost
    {
        private static readonly object gate = new object();
        private static readonly List<string> opened = new List<string>();
        private static MessageBoxResult? answer;
        private static int busy;

        /// <summary>The app runs: it was launched and has not closed or crashed.</summary>
        public static bool Running { get; private set; }

        /// <summary>The exception that ended the app, if one did.</summary>
        public static Exception Crash { get; private set; }

        /// <summary>The message box waiting for an answer: caption, text and buttons.</summary>
        public static string Question { get; private set; }

        public static PhoneApplicationFrame Frame { get; private set; }

        internal static string ShellFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PhoneShell"); }
        }

        /// <summary>Starts the UI thread, makes the app, raises Launching and opens the first page.</summary>
        public static void Launch(Func<Application> createApp, string page)
        {
            // A phone always has a display language: a machine with none (the invariant culture) gets en-US.
            if (CultureInfo.CurrentCulture.Name == "" && CultureInfo.CurrentUICulture.Name == "")
            {
                CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = new CultureInfo("en-US");
            }

            Dispatcher.UI.Start();
            Dispatcher.UI.Invoke(() =>
            {
                createApp();
                Frame = PhoneApplicationFrame.Last;
                Running = true;
            });

            // Launching may ask a question (a message box) before the first page opens.
            Do(() =>
            {
                PhoneApplicationService.Current.RaiseLaunching();
                Frame.Navigate(new Uri(page, UriKind.Relative));
            });
        }

        /// <summary>Runs an action on the UI thread, as a finger does, and waits until the phone is idle.</summary>
        public static void Do(Action action)
        {
            Dispatcher.UI.BeginInvoke(action);
            WaitIdle();
        }

        /// <summary>Waits until the UI thread and the browser have had nothing to do for a while, or a message box asks.</summary>
        public static void WaitIdle()
        {
            var quiet = Stopwatch.StartNew();
            var total = Stopwatch.StartNew();
            while (Running && Question == null && quiet.ElapsedMilliseconds < 300 && total.ElapsedMilliseconds < 30000)
            {
                Thread.Sleep(10);
                if (Dispatcher.UI.Busy || Volatile.Read(ref busy) > 0)
                {
                    quiet.Restart();
                }
            }
        }

        /// <summary>The back key: the page may cancel it; otherwise the frame goes back, or the app closes.</summary>
        public static void Back()
        {
            Do(() =>
            {
                var e = new CancelEventArgs();
                var page = Frame.Content as PhoneApplicationPage;
                if (page != null)
                {
                    page.PressBack(e);
                }

                if (!e.Cancel)
                {
                    if (Frame.CanGoBack)
                    {
                        Frame.GoBack();
                    }
                    else
                    {
                        End();
                    }
                }
            });
        }

        /// <summary>The screen locks: an app that disabled its idle detection runs on under the lock screen (true), any other is deactivated.</summary>
        public static bool Lock()
        {
            if (PhoneApplicationService.Current.ApplicationIdleDetectionMode == IdleDetectionMode.Disabled)
            {
                return true;
            }

            Leave();
            return false;
        }

        /// <summary>The person switches to another app (Deactivated) or comes back to this one (Activated).</summary>
        public static void Leave()
        {
            Do(() => LeaveApp(PhoneApplicationService.Current.RaiseDeactivated));
        }

        public static void Return()
        {
            Do(() =>
            {
                PhoneApplicationService.Current.RaiseActivated(true);
                var page = Frame.Content as Page;
                if (page != null)
                {
                    page.NavigatedTo(new NavigationEventArgs(page, Frame.NavigationService.CurrentSource));
                }
            });
        }

        /// <summary>The app closes (back on its first page, or the end of the person's input).</summary>
        public static void Close()
        {
            if (Running)
            {
                Do(End);
            }
        }

        /// <summary>A tile or a link from outside opens a page of the app.</summary>
        public static void Open(Uri page)
        {
            Do(() => Frame.Navigate(page));
        }

        /// <summary>The message box's answer; with an OK button alone it is OK.</summary>
        public static void Answer(MessageBoxResult result)
        {
            lock (gate)
            {
                if (Question == null)
                {
                    throw new InvalidOperationException("No message box is open.");
                }

                answer = result;
                Monitor.PulseAll(gate);
                while (answer != null)
                {
                    Monitor.Wait(gate);
                }
            }

            WaitIdle();
        }

        /// <summary>What the launchers opened since the last call; with keep, it is shown again next time.</summary>
        public static string[] TakeOpened(bool keep = false)
        {
            lock (gate)
            {
                string[] all = opened.ToArray();
                if (!keep)
                {
                    opened.Clear();
                }

                return all;
            }
        }

        internal static void Open(string what)
        {
            lock (gate)
            {
                opened.Add(what);
            }
        }

        internal static void OpenLink(Uri uri)
        {
            if (uri.IsAbsoluteUri)
            {
                Open("web browser: " + uri.OriginalString);
            }
            else
            {
                Frame.Navigate(uri);
            }
        }

        internal static void Busy(bool start)
        {
            Interlocked.Add(ref busy, start ? 1 : -1);
        }

        internal static MessageBoxResult Ask(string caption, string text, MessageBoxButton button)
        {
            lock (gate)
            {
                Question = (string.IsNullOrEmpty(caption) ? string.Empty : caption + ": ") + text + (button == MessageBoxButton.OK ? " [ok]" : " [ok] [cancel]");
                while (answer == null)
                {
                    Monitor.Wait(gate);
                }

                MessageBoxResult result = button == MessageBoxButton.OK ? MessageBoxResult.OK : answer.Value;
                answer = null;
                Question = null;
                Monitor.PulseAll(gate);
                return result;
            }
        }

        internal static void Terminate(Exception ex)
        {
            Crash = ex;
            Running = false;
        }

        private static void End()
        {
            LeaveApp(PhoneApplicationService.Current.RaiseClosing);
            Running = false;
        }

        /// <summary>The page is left for outside the app, the service raises its event, and the settings are saved.</summary>
        private static void LeaveApp(Action raise)
        {
            var page = Frame.Content as Page;
            if (page != null)
            {
                page.NavigatedFrom(new NavigationEventArgs(null, new Uri("app://external/")));
            }

            raise();
            IsolatedStorageSettings.ApplicationSettings.Save();
        }
    }

    /// <summary>The phone's theme resources: dark theme, blue accent.</summary>
    internal static class Theme
    {
        internal static ResourceDictionary Resources()
        {
            var accent = new SolidColorBrush(Color.FromArgb(255, 27, 161, 226));
            var d = new ResourceDictionary();
            d.Add("PhoneAccentColor", accent.Color);
            d.Add("PhoneAccentBrush", accent);
            d.Add("PhoneForegroundBrush", new SolidColorBrush(Colors.White));
            d.Add("PhoneBackgroundBrush", new SolidColorBrush(Colors.Black));
            d.Add("PhoneContrastBackgroundBrush", new SolidColorBrush(Colors.White));
            d.Add("PhoneChromeBrush", new SolidColorBrush(Color.FromArgb(255, 31, 31, 31)));
            d.Add("PhoneSubtleBrush", new SolidColorBrush(Color.FromArgb(153, 255, 255, 255)));
            d.Add("PhoneDisabledBrush", new SolidColorBrush(Color.FromArgb(102, 255, 255, 255)));
            d.Add("PhoneBorderBrush", new SolidColorBrush(Color.FromArgb(191, 255, 255, 255)));
            foreach (string font in new[] { "Normal", "Light", "SemiLight", "SemiBold" })
            {
                d.Add("PhoneFontFamily" + font, new FontFamily("Segoe WP " + font));
            }

            string[] sizes = { "Small", "Normal", "Medium", "MediumLarge", "Large", "ExtraLarge", "ExtraExtraLarge", "Huge" };
            double[] points = { 18.667, 20, 22.667, 25.333, 32, 42.667, 72, 186.667 };
            for (int i = 0; i < sizes.Length; i++)
            {
                d.Add("PhoneFontSize" + sizes[i], points[i]);
            }

            foreach (string style in new[] { "Normal", "Small", "Large", "ExtraLarge", "Title1", "Title2", "Title3", "Subtle", "GroupHeader", "Contrast" })
            {
                d.Add("PhoneText" + style + "Style", new Style(typeof(TextBlock)));
            }

            var accentStyle = new Style(typeof(TextBlock));
            accentStyle.Setters.Add(new Setter("Foreground", accent));
            d.Add("PhoneTextAccentStyle", accentStyle);
            return d;
        }
    }
}
