// Stand-in for System.Windows.Media and its animations: colours, brushes, fonts, the hit test a finger
// makes, and storyboards (which set their final value at once: the stand-in draws no frames).
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Markup;

namespace System.Windows.Media
{
    public struct Color : IEquatable<Color>
    {
        public byte A { get; set; }

        public byte R { get; set; }

        public byte G { get; set; }

        public byte B { get; set; }

        public static Color FromArgb(byte a, byte r, byte g, byte b)
        {
            return new Color { A = a, R = r, G = g, B = b };
        }

        /// <summary>Reads "#AARRGGBB" or "#RRGGBB", as XAML writes colours.</summary>
        internal static Color Parse(string s)
        {
            uint v = uint.Parse(s.TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return FromArgb(s.Length == 7 ? (byte)255 : (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
        }

        public static bool operator ==(Color a, Color b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(Color a, Color b)
        {
            return !a.Equals(b);
        }

        public bool Equals(Color other)
        {
            return A == other.A && R == other.R && G == other.G && B == other.B;
        }

        public override bool Equals(object obj)
        {
            return obj is Color && Equals((Color)obj);
        }

        public override int GetHashCode()
        {
            return (A << 24) | (R << 16) | (G << 8) | B;
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}{3:X2}", A, R, G, B);
        }
    }

    public static class Colors
    {
        public static Color Transparent
        {
            get { return Color.FromArgb(0, 255, 255, 255); }
        }

        public static Color White
        {
            get { return Color.FromArgb(255, 255, 255, 255); }
        }

        public static Color Black
        {
            get { return Color.FromArgb(255, 0, 0, 0); }
        }
    }

    public abstract class Brush : DependencyObject
    {
    }

    public sealed class SolidColorBrush : Brush
    {
        public SolidColorBrush()
        {
        }

        public SolidColorBrush(Color color)
        {
            Color = color;
        }

        public Color Color { get; set; }
    }

    public class FontFamily
    {
        public FontFamily(string familyName)
        {
            Source = familyName;
        }

        public string Source { get; private set; }
    }

    public static class VisualTreeHelper
    {
        /// <summary>The element the finger last touched.</summary>
        internal static UIElement Touched;

        /// <summary>The touched element and the elements holding it, inside subtree; a List, as on the phone.</summary>
        public static IEnumerable<UIElement> FindElementsInHostCoordinates(Point intersectingPoint, UIElement subtree)
        {
            // The point is ignored, unlike Silverlight, which hit-tests at it. The hits are
            // Touched and its parents up to subtree, or the whole chain when subtree is null.
            var hits = new List<UIElement>();
            for (var fe = Touched as FrameworkElement; fe != null; fe = fe.Parent)
            {
                hits.Add(fe);
                if (fe == subtree)
                {
                    return hits;
                }
            }

            return subtree == null ? hits : new List<UIElement>();
        }
    }
}

namespace System.Windows.Media.Animation
{
    public abstract class Timeline : DependencyObject
    {
        public static readonly DependencyProperty TargetNameProperty = DependencyProperty.RegisterAttached("TargetName", typeof(string), typeof(Storyboard), null);
        public static readonly DependencyProperty TargetPropertyProperty = DependencyProperty.RegisterAttached("TargetProperty", typeof(string), typeof(Storyboard), null);

        public event EventHandler Completed;

        internal void RaiseCompleted()
        {
            if (Completed != null)
            {
                Completed(this, EventArgs.Empty);
            }
        }
    }

    public class DoubleAnimation : Timeline
    {
        public double? From { get; set; }

        public double? To { get; set; }
    }

    public sealed class TimelineCollection : PresentationFrameworkCollection<Timeline>
    {
    }

    /// <summary>Begin sets each animation's final value on its target and completes.</summary>
    public sealed class Storyboard : Timeline
    {
        private readonly TimelineCollection children = new TimelineCollection();

        /// <summary>The element of the XAML the storyboard came from, whose names it targets.</summary>
        internal FrameworkElement Scope;

        public TimelineCollection Children
        {
            get { return children; }
        }

        public void Begin()
        {
            foreach (Timeline t in children)
            {
                var da = t as DoubleAnimation;
                string name = (string)t.GetValue(TargetNameProperty);
                string property = ((string)t.GetValue(TargetPropertyProperty) ?? string.Empty).Trim('(', ')');
                object target = name == null || Scope == null ? Scope : Scope.FindName(name);
                // Only a DoubleAnimation with To changes its target; other timelines change
                // nothing, where Silverlight would animate them.
                if (da != null && da.To != null && target is DependencyObject)
                {
                    XamlReader.SetMember((DependencyObject)target, property, da.To.Value);
                }

                // Completed is raised before Begin returns, whereas Silverlight raises it on the
                // UI thread once the duration has run.
                t.RaiseCompleted();
            }

            RaiseCompleted();
        }

        /// <summary>
        /// Empty here, so values set by Begin stay; Silverlight's Stop returns animated properties
        /// to their values from before the storyboard ran.
        /// </summary>
        public void Stop()
        {
        }
    }
}

namespace System.Net
{
    public static class HttpUtility
    {
        public static string HtmlDecode(string html)
        {
            return WebUtility.HtmlDecode(html);
        }
    }
}
