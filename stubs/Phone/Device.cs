// Stand-in for the phone's device services: memory figures, Wi-Fi state, the store's licence answer,
// the ad control (no ad service is called: it shows an empty ad slot), XNA's sound effects (the length
// of a clip comes from its WAV header) and the namespaces the app imports without using.
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace Microsoft.Phone.Info
{
    public static class DeviceExtendedProperties
    {
        public static object GetValue(string propertyName)
        {
            switch (propertyName)
            {
                case "ApplicationCurrentMemoryUsage":
                    return GC.GetTotalMemory(false);
                case "ApplicationPeakMemoryUsage":
                    return Process.GetCurrentProcess().PeakWorkingSet64;
                case "DeviceTotalMemory":
                    return GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
                default:
                    throw new ArgumentOutOfRangeException(nameof(propertyName));
            }
        }
    }
}

namespace Microsoft.Phone.Net.NetworkInformation
{
    public static class DeviceNetworkInformation
    {
        /// <summary>The stand-in phone is on Wi-Fi.</summary>
        public static bool IsWiFiEnabled
        {
            get { return true; }
        }
    }
}

namespace Microsoft.Phone.Marketplace
{
    /// <summary>The store's licence: the stand-in answers trial unless a test sets the answer itself.</summary>
    public sealed class LicenseInformation
    {
        public static bool TrialAnswer { get; set; } = true;

        public bool IsTrial()
        {
            return TrialAnswer;
        }
    }
}

namespace Microsoft.Advertising
{
    public sealed class AdErrorEventArgs : EventArgs
    {
        public AdErrorEventArgs(Exception error)
        {
            Error = error;
        }

        public Exception Error { get; private set; }
    }
}

namespace Microsoft.Advertising.Mobile.UI
{
    /// <summary>An ad slot; no ad service is called, so no ad ever arrives.</summary>
    public class AdControl : FrameworkElement
    {
        public AdControl(string applicationId, string adUnitId, bool isAutoRefreshEnabled)
        {
        }

        public string Keywords { get; set; }

        public event EventHandler<Microsoft.Advertising.AdErrorEventArgs> ErrorOccurred;

        public event EventHandler AdRefreshed;
    }
}

namespace Microsoft.Xna.Framework
{
    public static class FrameworkDispatcher
    {
        public static void Update()
        {
        }
    }
}

namespace Microsoft.Xna.Framework.Audio
{
    public enum SoundState
    {
        Playing = 0,
        Paused = 1,
        Stopped = 2,
    }

    /// <summary>A PCM WAV clip; playing it shows on the screen for as long as the clip lasts.</summary>
    public sealed class SoundEffect : IDisposable
    {
        private SoundEffect(TimeSpan duration, int bytes)
        {
            Duration = duration;
            Bytes = bytes;
        }

        public TimeSpan Duration { get; private set; }

        public bool IsDisposed { get; private set; }

        internal int Bytes { get; private set; }

        public static SoundEffect FromStream(Stream stream)
        {
            var reader = new BinaryReader(stream);
            if (new string(reader.ReadChars(4)) != "RIFF")
            {
                throw new ArgumentException("Not a RIFF WAV stream.");
            }

            reader.ReadInt32();
            if (new string(reader.ReadChars(4)) != "WAVE")
            {
                throw new ArgumentException("Not a WAV stream.");
            }

            int byteRate = 0;
            while (true)
            {
                string id = new string(reader.ReadChars(4));
                int size = reader.ReadInt32();
                if (id == "fmt ")
                {
                    byte[] fmt = reader.ReadBytes(size);
                    if (BitConverter.ToInt16(fmt, 0) != 1)
                    {
                        throw new ArgumentException("Only PCM WAV data can be played.");
                    }

                    byteRate = BitConverter.ToInt32(fmt, 8);
                }
                else if (id == "data")
                {
                    return new SoundEffect(TimeSpan.FromSeconds(size / (double)byteRate), size);
                }
                else
                {
                    reader.ReadBytes(size);
                }
            }
        }

        public SoundEffectInstance CreateInstance()
        {
            return new SoundEffectInstance(this);
        }

        public bool Play()
        {
            CreateInstance().Play();
            return true;
        }

        public void Dispose()
        {
            IsDisposed = true;
        }
    }

    public sealed class SoundEffectInstance : IDisposable
    {
        private readonly SoundEffect effect;
        private DateTime end;

        internal SoundEffectInstance(SoundEffect effect)
        {
            this.effect = effect;
        }

        public bool IsDisposed { get; private set; }

        public SoundState State
        {
            get { return DateTime.UtcNow < end ? SoundState.Playing : SoundState.Stopped; }
        }

        public void Play()
        {
            end = DateTime.UtcNow + effect.Duration;
            Microsoft.Phone.PhoneHost.Open("sound: " + effect.Duration.TotalSeconds.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " s of speech (" + effect.Bytes + " bytes)");
        }

        public void Stop()
        {
            end = DateTime.MinValue;
        }

        public void Dispose()
        {
            IsDisposed = true;
        }
    }
}

namespace System.Windows.Ink
{
    /// <summary>The app imports this namespace and uses none of its types.</summary>
    internal static class Imported
    {
    }
}

namespace System.Windows.Documents
{
    /// <summary>The app imports this namespace and uses none of its types.</summary>
    internal static class Imported
    {
    }
}

namespace System.Windows.Interop
{
    /// <summary>The app imports this namespace and uses none of its types.</summary>
    internal static class Imported
    {
    }
}

namespace System.Windows.Resources
{
    /// <summary>The app imports this namespace and uses none of its types.</summary>
    internal static class Imported
    {
    }
}

namespace System.Windows.Shapes
{
    /// <summary>The app imports this namespace and uses none of its types.</summary>
    internal static class Imported
    {
    }
}

namespace Microsoft.Phone.Scheduler
{
    /// <summary>The app imports this namespace and uses none of its types.</summary>
    internal static class Imported
    {
    }
}

namespace Microsoft.Xna.Framework.Media
{
    /// <summary>The app imports this namespace and uses none of its types.</summary>
    internal static class Imported
    {
    }
}

namespace Microsoft.Devices
{
    /// <summary>The app imports this namespace and uses none of its types.</summary>
    internal static class Imported
    {
    }
}
