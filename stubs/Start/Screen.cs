// The phone's screen read as text: the page, its pivot, its texts, boxes, buttons, images and list rows, the
// browser's text and links, the application bar, an open message box and what a launcher opened.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Microsoft.Advertising.Mobile.UI;
using Microsoft.Phone;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace Start
{
    public static class Screen
    {
        /// <summary>The screen; with keepOpened, what the launchers opened is shown again on the next read.</summary>
        public static string Read(bool keepOpened = false)
        {
            var sb = new StringBuilder();
            Action render = () =>
            {
                var page = PhoneHost.Frame == null ? null : PhoneHost.Frame.Content as PhoneApplicationPage;
                if (page != null)
                {
                    sb.AppendLine("[" + PhoneHost.Frame.NavigationService.CurrentSource + "]");
                    Render(page, 0, sb);
                    Bar(page.ApplicationBar, sb);
                }
            };

            // An open message box holds the UI thread until it is answered: the screen is read as it stands.
            if (PhoneHost.Question != null)
            {
                render();
            }
            else
            {
                Dispatcher.UI.Invoke(render);
            }

            foreach (string opened in PhoneHost.TakeOpened(keepOpened))
            {
                sb.AppendLine("opened: " + opened);
            }

            if (PhoneHost.Question != null)
            {
                sb.AppendLine("message: " + PhoneHost.Question);
            }

            return sb.ToString().TrimEnd();
        }

        /// <summary>The elements a finger can see: shown, and not in a row of no height.</summary>
        public static IEnumerable<FrameworkElement> Visible(FrameworkElement e)
        {
            // Only Visibility, context menus and grid rows of no height hide an element here.
            // Opacity, clipping and scrolling are not checked, so an element that is scrolled out
            // of view or fully transparent still counts as seen, unlike on a phone's screen.
            if (e.Visibility != Visibility.Visible || e is ContextMenu)
            {
                yield break;
            }

            yield return e;
            var pivot = e as Pivot;
            IEnumerable<FrameworkElement> children = pivot != null
                ? new[] { pivot.SelectedItem as FrameworkElement }.Where(p => p != null)
                : e.Nodes.Where(c => !Hidden(e as Grid, c));
            foreach (FrameworkElement child in children)
            {
                foreach (FrameworkElement v in Visible(child))
                {
                    yield return v;
                }
            }
        }

        /// <summary>The text of a list row or an element: its texts and marks on one line.</summary>
        public static string Text(FrameworkElement e)
        {
            var parts = new List<string>();
            foreach (FrameworkElement v in Visible(e))
            {
                string s = Own(v);
                if (!string.IsNullOrWhiteSpace(s))
                {
                    parts.Add(s.Trim());
                }
            }

            return string.Join(" · ", parts);
        }

        internal static string BrowserText(WebBrowser wb)
        {
            // The browser's text is its saved HTML with script, style and head blocks and then
            // every tag removed, entities decoded and white space collapsed. It is not the page as
            // a browser lays it out, so text that CSS hides is still read.
            string html = Regex.Replace(wb.SaveToString(), "<(script|style|head)[^>]*>.*?</\\1>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            string text = System.Net.WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]+>", " "));
            return Regex.Replace(text, "\\s+", " ").Trim();
        }

        internal static IEnumerable<KeyValuePair<string, string>> Links(WebBrowser wb)
        {
            // Only anchors with a quoted href and a closing tag are listed, with the tags in their
            // text dropped. A link with an unquoted href is left out, though a browser would
            // follow it.
            foreach (Match m in Regex.Matches(wb.SaveToString(), "<a\\s[^>]*href\\s*=\\s*[\"']([^\"']*)[\"'][^>]*>(.*?)</a>", RegexOptions.Singleline | RegexOptions.IgnoreCase))
            {
                yield return new KeyValuePair<string, string>(Regex.Replace(m.Groups[2].Value, "<[^>]+>", string.Empty).Trim(), System.Net.WebUtility.HtmlDecode(m.Groups[1].Value));
            }
        }

        private static bool Hidden(Grid grid, FrameworkElement child)
        {
            if (grid == null || grid.RowDefinitions.Count == 0)
            {
                return false;
            }

            RowDefinition row = grid.RowDefinitions[Math.Min(Grid.GetRow(child), grid.RowDefinitions.Count - 1)];
            // Only a row capped at MaxHeight 0 or given a fixed height of 0 hides its children. An
            // Auto or star row that ends up with no height still shows them.
            return row.MaxHeight == 0 || (row.Height.IsAbsolute && row.Height.Value == 0);
        }

        private static void Render(FrameworkElement e, int indent, StringBuilder sb)
        {
            if (e.Visibility != Visibility.Visible || e is ContextMenu)
            {
                return;
            }

            string pad = new string(' ', indent * 2);
            var pivot = e as Pivot;
            var items = e as ItemsControl;
            if (pivot != null)
            {
                if (pivot.Title != null)
                {
                    sb.AppendLine(pad + pivot.Title);
                }

                sb.AppendLine(pad + string.Join(" | ", pivot.Items.OfType<PivotItem>().Select(p => p == pivot.SelectedItem ? "[" + p.Header + "]" : Convert.ToString(p.Header))));
                var item = pivot.SelectedItem as FrameworkElement;
                if (item != null)
                {
                    Render(item, indent, sb);
                }

                return;
            }

            if (items != null && !(e is MenuItem))
            {
                var selector = items as Selector;
                if (e is ListPicker)
                {
                    sb.AppendLine(pad + Label(e) + "< " + Text(items.ItemContainerGenerator.ContainerFromIndex(selector.SelectedIndex) as FrameworkElement ?? new TextBlock())
                        + " >  of: " + string.Join(" | ", items.Items.Cast<object>().Select((o, i) => Text((FrameworkElement)items.ItemContainerGenerator.ContainerFromIndex(i)))));
                    return;
                }

                for (int i = 0; i < items.Items.Count; i++)
                {
                    var row = (FrameworkElement)items.ItemContainerGenerator.ContainerFromIndex(i);
                    if (row.Visibility == Visibility.Visible)
                    {
                        sb.AppendLine(pad + (selector != null && selector.SelectedIndex == i ? "* " : "- ") + Text(row));
                    }
                }

                return;
            }

            string own = Own(e);
            if (!string.IsNullOrWhiteSpace(own))
            {
                sb.AppendLine(pad + own.Trim());
            }

            var wb = e as WebBrowser;
            if (wb != null)
            {
                foreach (KeyValuePair<string, string> link in Links(wb))
                {
                    sb.AppendLine(pad + "  link: " + link.Key + " -> " + link.Value);
                }
            }

            if (!(e is ButtonBase) && wb == null)
            {
                foreach (FrameworkElement child in e.Nodes.Where(c => !Hidden(e as Grid, c)))
                {
                    Render(child, e is Panel || e is Border || e is UserControl ? indent : indent + 1, sb);
                }
            }
        }

        /// <summary>What the element itself shows, apart from its children.</summary>
        private static string Own(FrameworkElement e)
        {
            if (e is TextBlock)
            {
                return ((TextBlock)e).Text;
            }

            if (e is TextBox)
            {
                return "[" + Label(e) + ((TextBox)e).Text + "]" + Disabled(e);
            }

            if (e is PasswordBox)
            {
                return "[" + Label(e) + new string('*', ((PasswordBox)e).Password.Length) + "]" + Disabled(e);
            }

            if (e is ToggleButton)
            {
                return (((ToggleButton)e).IsChecked == true ? "[x] " : "[ ] ") + Caption(e) + Disabled(e);
            }

            if (e is ButtonBase)
            {
                return "(" + Caption(e) + ")" + Disabled(e);
            }

            if (e is ProgressBar && ((ProgressBar)e).IsIndeterminate)
            {
                return "(working...)";
            }

            if (e is WebBrowser)
            {
                return "browser: " + BrowserText((WebBrowser)e);
            }

            if (e is AdControl)
            {
                return "[ad]";
            }

            if (e is Image)
            {
                return string.IsNullOrEmpty(Convert.ToString(((Image)e).Source)) ? null : "[image]";
            }

            var cc = e as ContentControl;
            return cc != null && cc.Content != null && !(cc.Content is FrameworkElement) && !cc.Nodes.Any() ? cc.Content.ToString() : null;
        }

        internal static string Caption(FrameworkElement e)
        {
            var cc = (ContentControl)e;
            string text = cc.Content is FrameworkElement ? Text((FrameworkElement)cc.Content) : Convert.ToString(cc.Content);
            return string.IsNullOrEmpty(text) ? e.Name : text;
        }

        private static string Label(FrameworkElement e)
        {
            return string.IsNullOrEmpty(e.Name) ? string.Empty : e.Name + ": ";
        }

        private static string Disabled(FrameworkElement e)
        {
            var c = e as Control;
            return c != null && !c.IsEnabled ? " (disabled)" : string.Empty;
        }

        private static void Bar(IApplicationBar bar, StringBuilder sb)
        {
            if (bar == null || !bar.IsVisible)
            {
                return;
            }

            Func<ApplicationBarMenuItem, string> text = b => b.Text + (b.IsEnabled ? string.Empty : " (disabled)");
            sb.AppendLine("bar: " + string.Join(" | ", bar.Buttons.Cast<ApplicationBarMenuItem>().Select(text))
                + (bar.MenuItems.Count > 0 && bar.IsMenuEnabled ? "  ... " + string.Join(" | ", bar.MenuItems.Cast<ApplicationBarMenuItem>().Select(text)) : string.Empty));
        }
    }
}
