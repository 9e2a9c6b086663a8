// Stand-in for Microsoft.Phone.Shell: the application bar, the application's lifetime service, the
// Start-screen tiles (the primary tile "/" is always there; pinned tiles are kept beside the app's
// isolated store so that they outlive a run) and the system tray.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;

namespace Microsoft.Phone.Shell
{
    public class ApplicationBarStateChangedEventArgs : EventArgs
    {
        public ApplicationBarStateChangedEventArgs(bool isMenuVisible)
        {
            IsMenuVisible = isMenuVisible;
        }

        public bool IsMenuVisible { get; private set; }
    }

    public interface IApplicationBarMenuItem
    {
        string Text { get; set; }

        bool IsEnabled { get; set; }

        event EventHandler Click;
    }

    public interface IApplicationBar
    {
        bool IsVisible { get; set; }

        bool IsMenuEnabled { get; set; }

        IList Buttons { get; }

        IList MenuItems { get; }

        event EventHandler<ApplicationBarStateChangedEventArgs> StateChanged;
    }

    public class ApplicationBar : IApplicationBar
    {
        private readonly ArrayList buttons = new ArrayList();
        private readonly ArrayList menuItems = new ArrayList();

        public bool IsVisible { get; set; } = true;

        public bool IsMenuEnabled { get; set; } = true;

        public IList Buttons
        {
            get { return buttons; }
        }

        public IList MenuItems
        {
            get { return menuItems; }
        }

        public event EventHandler<ApplicationBarStateChangedEventArgs> StateChanged;

        /// <summary>A finger opens the menu of the bar.</summary>
        internal void OpenMenu()
        {
            if (StateChanged != null)
            {
                StateChanged(this, new ApplicationBarStateChangedEventArgs(true));
            }
        }
    }

    public class ApplicationBarMenuItem : IApplicationBarMenuItem
    {
        public ApplicationBarMenuItem()
        {
        }

        public ApplicationBarMenuItem(string text)
        {
            Text = text;
        }

        public string Text { get; set; }

        public bool IsEnabled { get; set; } = true;

        public event EventHandler Click;

        internal void PerformClick()
        {
            if (IsEnabled && Click != null)
            {
                Click(this, EventArgs.Empty);
            }
        }
    }

    public class ApplicationBarIconButton : ApplicationBarMenuItem
    {
        public ApplicationBarIconButton()
        {
        }

        public ApplicationBarIconButton(Uri iconUri)
        {
            IconUri = iconUri;
        }

        public Uri IconUri { get; set; }
    }

    public enum IdleDetectionMode
    {
        Enabled = 0,
        Disabled = 1,
    }

    public sealed class LaunchingEventArgs : EventArgs
    {
    }

    public sealed class ActivatedEventArgs : EventArgs
    {
        public ActivatedEventArgs(bool preserved)
        {
            IsApplicationInstancePreserved = preserved;
        }

        public bool IsApplicationInstancePreserved { get; private set; }
    }

    public sealed class DeactivatedEventArgs : EventArgs
    {
    }

    public sealed class ClosingEventArgs : EventArgs
    {
    }

    public class PhoneApplicationService
    {
        private IdleDetectionMode applicationIdleDetectionMode;

        public PhoneApplicationService()
        {
            Current = this;
        }

        public static PhoneApplicationService Current { get; private set; }

        public IdleDetectionMode UserIdleDetectionMode { get; set; }

        /// <summary>Once disabled it cannot be enabled again while the app runs.</summary>
        public IdleDetectionMode ApplicationIdleDetectionMode
        {
            get
            {
                return applicationIdleDetectionMode;
            }

            set
            {
                if (applicationIdleDetectionMode == IdleDetectionMode.Disabled && value == IdleDetectionMode.Enabled)
                {
                    throw new InvalidOperationException("ApplicationIdleDetectionMode cannot be enabled again.");
                }

                applicationIdleDetectionMode = value;
            }
        }

        public event EventHandler<LaunchingEventArgs> Launching;

        public event EventHandler<ActivatedEventArgs> Activated;

        public event EventHandler<DeactivatedEventArgs> Deactivated;

        public event EventHandler<ClosingEventArgs> Closing;

        internal void RaiseLaunching()
        {
            if (Launching != null)
            {
                Launching(this, new LaunchingEventArgs());
            }
        }

        internal void RaiseActivated(bool preserved)
        {
            if (Activated != null)
            {
                Activated(this, new ActivatedEventArgs(preserved));
            }
        }

        internal void RaiseDeactivated()
        {
            if (Deactivated != null)
            {
                Deactivated(this, new DeactivatedEventArgs());
            }
        }

        internal void RaiseClosing()
        {
            if (Closing != null)
            {
                Closing(this, new ClosingEventArgs());
            }
        }
    }

    public abstract class ShellTileData
    {
        public string Title { get; set; }
    }

    public class StandardTileData : ShellTileData
    {
        public int? Count { get; set; }

        public Uri BackgroundImage { get; set; }

        public string BackTitle { get; set; }

        public string BackContent { get; set; }

        public Uri BackBackgroundImage { get; set; }
    }

    /// <summary>A tile on Start. Update changes only what the data sets; "" clears a text.</summary>
    public sealed class ShellTile
    {
        private static List<ShellTile> tiles;

        private ShellTile(Uri uri)
        {
            NavigationUri = uri;
        }

        public Uri NavigationUri { get; private set; }

        internal string Title { get; private set; }

        internal int Count { get; private set; }

        internal string BackTitle { get; private set; }

        internal string BackContent { get; private set; }

        public static IEnumerable<ShellTile> ActiveTiles
        {
            get { return Tiles.ToArray(); }
        }

        private static string StoreFile
        {
            get { return Path.Combine(Microsoft.Phone.PhoneHost.ShellFolder, "tiles.txt"); }
        }

        private static List<ShellTile> Tiles
        {
            get
            {
                if (tiles == null)
                {
                    tiles = new List<ShellTile> { new ShellTile(new Uri("/", UriKind.Relative)) };
                    if (File.Exists(StoreFile))
                    {
                        foreach (string line in File.ReadAllLines(StoreFile))
                        {
                            string[] f = line.Split('\t');
                            ShellTile t = f[0] == "/" ? tiles[0] : new ShellTile(new Uri(f[0], UriKind.Relative));
                            t.Title = f[1];
                            t.Count = int.Parse(f[2]);
                            t.BackTitle = f[3];
                            t.BackContent = f[4];
                            if (t != tiles[0])
                            {
                                tiles.Add(t);
                            }
                        }
                    }
                }

                return tiles;
            }
        }

        /// <summary>
        /// Unlike the phone, where creating a secondary tile leaves the app for Start and
        /// deactivates it, this stub only stores the tile; the app stays in front and no
        /// Deactivated event is raised.
        /// </summary>
        public static void Create(Uri navigationUri, ShellTileData initialData)
        {
            if (Tiles.Any(t => t.NavigationUri.OriginalString == navigationUri.OriginalString))
            {
                throw new InvalidOperationException("Tiles can only be created once for each navigation URI.");
            }

            var tile = new ShellTile(navigationUri);
            Tiles.Add(tile);
            tile.Update(initialData);
        }

        public void Update(ShellTileData data)
        {
            var d = data as StandardTileData;
            if (data.Title != null)
            {
                Title = data.Title;
            }

            if (d != null)
            {
                if (d.Count != null)
                {
                    Count = d.Count.Value;
                }

                if (d.BackTitle != null)
                {
                    BackTitle = d.BackTitle;
                }

                if (d.BackContent != null)
                {
                    BackContent = d.BackContent;
                }
            }

            Keep();
        }

        public void Delete()
        {
            if (this == Tiles[0])
            {
                throw new InvalidOperationException("The application tile cannot be deleted.");
            }

            Tiles.Remove(this);
            Keep();
        }

        public override string ToString()
        {
            return "[tile " + NavigationUri.OriginalString + "] " + Title + (Count > 0 ? " (" + Count + ")" : string.Empty)
                + (string.IsNullOrEmpty(BackContent) ? string.Empty : " / back: " + BackTitle + " " + BackContent);
        }

        private static void Keep()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StoreFile));
            File.WriteAllLines(StoreFile, Tiles.Select(t => string.Join("\t", t.NavigationUri.OriginalString, Clean(t.Title), t.Count, Clean(t.BackTitle), Clean(t.BackContent))));
        }

        private static string Clean(string s)
        {
            return (s ?? string.Empty).Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');
        }
    }

    public static class SystemTray
    {
        /// <summary>
        /// Unlike the phone's SystemTray, which also offers static GetIsVisible and SetIsVisible
        /// methods, this stub declares only the attached property.
        /// </summary>
        public static readonly DependencyProperty IsVisibleProperty = DependencyProperty.RegisterAttached("IsVisible", typeof(bool), typeof(SystemTray), new PropertyMetadata(true));
    }
}
