// The person's finger on the phone, one typed line an action:
//   tap <text or name>        a button, check box, link, pivot header, list row or text that reacts
//   type <box name> <text>    writes into a text or password box;  enter   presses Enter in it
//   pick <picker name> <item> picks an item of a list picker
//   hold <row> [/ <menu item>] holds a list row: its context menu opens; choose <menu item> taps one
//   bar <text>                an application bar button or menu item
//   link <text or address>    follows a link of the page in the browser
//   swipe left|right, back, answer ok|cancel, leave, return (switch away and back),
//   open <page address> (a tile or link from outside), tiles, wait [text], screen, help
//   lock                      the screen locks (return unlocks it if the app was deactivated)
//   crash <message>           an exception no code catches, raised on the UI thread as the phone's runtime does
// After each action the screen is read again (Screen.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Phone;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace Start
{
    public static class Finger
    {
        private static ContextMenu held;
        private static TextBox typedInto;

        public static string Do(string line)
        {
            line = line.Trim();
            int space = line.IndexOf(' ');
            string verb = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant();
            string rest = space < 0 ? string.Empty : line.Substring(space + 1).Trim();
            string problem = null;
            switch (verb)
            {
                case "":
                case "screen":
                    break;
                case "back":
                    PhoneHost.Back();
                    break;
                case "leave":
                    PhoneHost.Leave();
                    break;
                case "return":
                    PhoneHost.Return();
                    break;
                case "answer":
                    if (PhoneHost.Question == null)
                    {
                        problem = "no message box is open";
                    }
                    else
                    {
                        PhoneHost.Answer(rest.StartsWith("c", StringComparison.OrdinalIgnoreCase) ? MessageBoxResult.Cancel : MessageBoxResult.OK);
                    }

                    break;
                case "open":
                    PhoneHost.Open(new Uri(rest, UriKind.Relative));
                    break;
                case "lock":
                    problem = PhoneHost.Lock() ? "locked: the app runs under the lock screen" : "locked: the app was deactivated";
                    break;
                case "crash":
                    PhoneHost.Do(() => { throw new Exception(rest); });
                    break;
                case "tiles":
                    return string.Join(Environment.NewLine, ShellTile.ActiveTiles.Select(t => t.ToString()));
                case "wait":
                    Wait(rest);
                    break;
                case "help":
                    return "tap <text|name> | type <box> <text> | enter | pick <picker> <item> | hold <row> [/ <item>] | choose <item> | bar <text> | link <text> | swipe left|right | back | answer ok|cancel | leave | return | open <page> | tiles | wait [text] | screen | lock | crash <message>";
                default:
                    problem = OnUi(() => Act(verb, rest));
                    break;
            }

            string screen = Screen.Read();
            return problem == null ? screen : "(" + problem + ")" + Environment.NewLine + screen;
        }

        private static string OnUi(Func<string> action)
        {
            string problem = null;
            PhoneHost.Do(() => problem = action());
            return problem;
        }

        private static void Wait(string text)
        {
            for (int i = 0; i < 150 && PhoneHost.Running && PhoneHost.Question == null; i++)
            {
                if (text.Length > 0 && Screen.Read(true).IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return;
                }

                Thread.Sleep(100);
                PhoneHost.WaitIdle();
                if (text.Length == 0 && i >= 10)
                {
                    return;
                }
            }
        }

        private static string Act(string verb, string rest)
        {
            var page = PhoneHost.Frame.Content as PhoneApplicationPage;
            List<FrameworkElement> seen = Screen.Visible(page).ToList();
            switch (verb)
            {
                case "tap":
                    return Tap(seen, rest);
                case "type":
                    int space = rest.IndexOf(' ');
                    string name = space < 0 ? rest : rest.Substring(0, space);
                    string text = space < 0 ? string.Empty : rest.Substring(space + 1);
                    // A box is found by its exact Name and must be enabled, but IsReadOnly is not
                    // checked, so text goes into a read-only TextBox that a phone's keyboard could
                    // not change.
                    FrameworkElement box = seen.FirstOrDefault(e => (e is TextBox || e is PasswordBox) && e.Name == name);
                    if (box == null || !((Control)box).IsEnabled)
                    {
                        return "no text box " + name;
                    }

                    ((Control)box).Focus();
                    if (box is PasswordBox)
                    {
                        ((PasswordBox)box).Password = text;
                    }
                    else
                    {
                        typedInto = (TextBox)box;
                        // The whole text replaces the box's content in one assignment, not key by
                        // key as on a phone's keyboard, and no key events are raised for the
                        // letters.
                        typedInto.Text = text;
                    }

                    return null;
                case "enter":
                    var focused = FocusManager.GetFocusedElement() as Control ?? typedInto;
                    if (focused == null)
                    {
                        return "nothing to press Enter in";
                    }

                    focused.RaiseKey(new KeyEventArgs(Key.Enter));
                    return null;
                case "pick":
                    int sp = rest.IndexOf(' ');
                    var picker = seen.OfType<ListPicker>().FirstOrDefault(p => p.Name == (sp < 0 ? rest : rest.Substring(0, sp)));
                    string wanted = sp < 0 ? string.Empty : rest.Substring(sp + 1);
                    int index = picker == null ? -1 : Rows(picker).FindIndex(r => Screen.Text(r).Equals(wanted, StringComparison.OrdinalIgnoreCase));
                    if (index < 0)
                    {
                        return "nothing to pick: " + rest;
                    }

                    // Picking sets SelectedIndex directly. The picker is never opened or expanded
                    // first, as a real tap on a ListPicker does. IsEnabled is not checked, so a
                    // disabled picker can still be picked.
                    picker.SelectedIndex = index;
                    return null;
                case "hold":
                    string[] parts = rest.Split(new[] { " / " }, 2, StringSplitOptions.None);
                    FrameworkElement row = FindRow(seen, parts[0]);
                    held = row == null ? null : row.Nodes.Concat(Screen.Visible(row)).Select(ContextMenuService.GetContextMenu).FirstOrDefault(m => m != null);
                    if (held == null)
                    {
                        return "no row with a menu: " + parts[0];
                    }

                    Touch(row);
                    held.IsOpen = true;
                    return parts.Length > 1 ? Choose(parts[1]) : "menu: " + string.Join(" | ", held.Items.OfType<MenuItem>().Select(m => m.Header + (m.IsEnabled ? string.Empty : " (disabled)")));
                case "choose":
                    return Choose(rest);
                case "bar":
                    ApplicationBarMenuItem item = page.ApplicationBar == null ? null
                        : page.ApplicationBar.Buttons.Cast<ApplicationBarMenuItem>().Concat(page.ApplicationBar.MenuItems.Cast<ApplicationBarMenuItem>())
                            .FirstOrDefault(b => string.Equals(b.Text, rest, StringComparison.OrdinalIgnoreCase));
                    if (item == null || !item.IsEnabled)
                    {
                        return "no bar item " + rest;
                    }

                    if (page.ApplicationBar.MenuItems.Contains(item))
                    {
                        ((ApplicationBar)page.ApplicationBar).OpenMenu();
                    }

                    item.PerformClick();
                    return null;
                case "link":
                    WebBrowser wb = seen.OfType<WebBrowser>().FirstOrDefault();
                    string href = wb == null ? null : Screen.Links(wb).Where(l => l.Key.Equals(rest, StringComparison.OrdinalIgnoreCase) || l.Value == rest).Select(l => l.Value).FirstOrDefault();
                    if (href == null)
                    {
                        return "no link " + rest;
                    }

                    wb.Follow(href);
                    return null;
                case "swipe":
                    // A swipe raises only ManipulationCompleted on the page, with none of the
                    // ManipulationStarted and ManipulationDelta events that a real drag brings
                    // first. Any word other than exactly left, such as Left or up, swipes right.
                    page.RaiseManipulationCompleted(new ManipulationCompletedEventArgs(rest == "left" ? -200 : 200, 0));
                    return null;
                default:
                    return "what is " + verb + "? (help lists the actions)";
            }
        }

        private static string Tap(List<FrameworkElement> seen, string target)
        {
            Func<FrameworkElement, bool> named = e => e.Name == target;
            Func<FrameworkElement, bool> shows = e => Screen.Text(e).Equals(target, StringComparison.OrdinalIgnoreCase);
            var button = seen.OfType<ButtonBase>().FirstOrDefault(b => named(b) || string.Equals(Screen.Caption(b), target, StringComparison.OrdinalIgnoreCase));
            if (button != null)
            {
                if (!button.IsEnabled)
                {
                    return target + " is disabled";
                }

                Touch(button);
                button.PerformClick();
                return null;
            }

            foreach (Pivot pivot in seen.OfType<Pivot>())
            {
                int page = pivot.Items.Cast<object>().ToList().FindIndex(p => string.Equals(Convert.ToString(((PivotItem)p).Header), target, StringComparison.OrdinalIgnoreCase));
                if (page >= 0)
                {
                    pivot.SelectedIndex = page;
                    return null;
                }
            }

            FrameworkElement row = FindRow(seen, target);
            if (row != null)
            {
                Touch(row);
                var list = (Selector)row.Parent;
                list.SelectedIndex = list.ItemContainerGenerator.IndexFromContainer(row);
                return null;
            }

            FrameworkElement other = seen.FirstOrDefault(e => named(e) || (e is TextBlock && shows(e)));
            if (other is Control)
            {
                ((Control)other).Focus();
                return null;
            }

            if (other != null)
            {
                Touch(other);
                return null;
            }

            return "nothing to tap: " + target;
        }

        /// <summary>A row of a shown list whose text is the target, or holds it.</summary>
        private static FrameworkElement FindRow(List<FrameworkElement> seen, string target)
        {
            List<FrameworkElement> rows = seen.OfType<Selector>().Where(s => !(s is Pivot) && !(s is ListPicker)).SelectMany(Rows).Where(r => r.Visibility == Visibility.Visible).ToList();
            return rows.FirstOrDefault(r => Screen.Text(r).Equals(target, StringComparison.OrdinalIgnoreCase))
                ?? rows.FirstOrDefault(r => Screen.Text(r).IndexOf(target, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private static List<FrameworkElement> Rows(ItemsControl list)
        {
            return Enumerable.Range(0, list.Items.Count).Select(i => (FrameworkElement)list.ItemContainerGenerator.ContainerFromIndex(i)).ToList();
        }

        /// <summary>The finger comes down on the element (the deepest shown one inside it).</summary>
        private static void Touch(FrameworkElement e)
        {
            // The touched element is the last one in Visible's depth-first order, not one found by
            // hit testing at a point. Only the press is raised, with none of the MouseLeftButtonUp
            // or Tap events that a real finger also brings.
            FrameworkElement deepest = Screen.Visible(e).LastOrDefault() ?? e;
            deepest.RaiseMouseLeftButtonDown(new MouseButtonEventArgs());
        }

        private static string Choose(string header)
        {
            MenuItem mi = held == null ? null : held.Items.OfType<MenuItem>().FirstOrDefault(m => string.Equals(Convert.ToString(m.Header), header, StringComparison.OrdinalIgnoreCase));
            if (mi == null || !mi.IsEnabled)
            {
                return "no menu item " + header;
            }

            mi.PerformClick();
            held = null;
            return null;
        }
    }
}
