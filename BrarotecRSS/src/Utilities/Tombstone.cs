using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;

namespace Rds.Utilities.Controls
{
    /// <summary>
    /// Keeps a page's values, scroll positions and focus in its State, so a page that comes back after
    /// the app was tombstoned shows what it showed before.
    /// </summary>
    public static class Tombstone
    {
        #region State settings
        /// <summary>
        /// True, with the value, only when the key is present and holds a T; otherwise tValue is default.
        /// </summary>
        public static bool GetStateSetting<T>(string sKey, IDictionary<string, object> dicState, out T tValue)
        {
            object oValue;

            if (dicState.TryGetValue(sKey, out oValue) && oValue is T)
            {
                tValue = (T)oValue;
                return true;
            }

            tValue = default(T);
            return false;
        }

        public static void SaveStateSetting(string sKey, IDictionary<string, object> dicState, object oValue)
        {
            dicState[sKey] = oValue;
        }

        public static void RemoveStateSetting(string sKey, IDictionary<string, object> dicState)
        {
            dicState.Remove(sKey);
        }
        #endregion

        #region Scroll position
        /// <summary>
        /// Saves the index of the selected item, the one the user last went to from the list.
        /// </summary>
        public static void SaveScrollPosition(ListBox lbList, string sKey, IDictionary<string, object> dicState)
        {
            dicState[sKey] = lbList.SelectedIndex;
        }

        /// <summary>
        /// Scrolls the saved item, if the list still has it, into view again.
        /// </summary>
        public static void GetScrollPosition(ListBox lbList, string sKey, IDictionary<string, object> dicState)
        {
            int iIndex;

            if (GetStateSetting(sKey, dicState, out iIndex) && iIndex >= 0 && iIndex < lbList.Items.Count)
            {
                lbList.ScrollIntoView(lbList.Items[iIndex]);
            }
        }

        /// <summary>
        /// Saves the document's vertical scroll offset, read by script. A browser whose document cannot
        /// be asked (no document, script off) saves nothing.
        /// </summary>
        public static void SaveScrollPosition(WebBrowser wbBrowser, string sKey, IDictionary<string, object> dicState)
        {
            int iOffset;

            try
            {
                if (int.TryParse(wbBrowser.InvokeScript("eval", "document.body.scrollTop.toString()") as string, out iOffset))
                {
                    dicState[sKey] = iOffset;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Scrolls the next document the browser loads to the saved offset.
        /// </summary>
        public static void GetScrollPosition(WebBrowser wbBrowser, string sKey, IDictionary<string, object> dicState)
        {
            int iOffset;
            LoadCompletedEventHandler lcehScroll = null;

            if (GetStateSetting(sKey, dicState, out iOffset))
            {
                lcehScroll = (sender, e) =>
                {
                    wbBrowser.LoadCompleted -= lcehScroll;
                    try
                    {
                        wbBrowser.InvokeScript("eval", "window.scrollTo(0, " + iOffset + ")");
                    }
                    catch (Exception)
                    {
                    }
                };
                wbBrowser.LoadCompleted += lcehScroll;
            }
        }
        #endregion

        #region Focus
        /// <summary>
        /// Saves the name of the focused element; an empty name when no named element has focus.
        /// </summary>
        public static void SaveFocus(string sKey, IDictionary<string, object> dicState)
        {
            FrameworkElement feFocused = FocusManager.GetFocusedElement() as FrameworkElement;

            dicState[sKey] = feFocused != null && feFocused.Name != null ? feFocused.Name : string.Empty;
        }

        /// <summary>
        /// Gives focus back to the saved element of the page. True when the focus was restored: the
        /// element was found and took focus, or no element had focus.
        /// </summary>
        public static bool GetFocus(PhoneApplicationPage papPage, string sKey, IDictionary<string, object> dicState)
        {
            string sName;
            Control cFocused;

            if (!GetStateSetting(sKey, dicState, out sName))
            {
                return false;
            }

            if (sName.Length == 0)
            {
                return true;
            }

            cFocused = papPage.FindName(sName) as Control;
            return cFocused != null && cFocused.Focus();
        }
        #endregion
    }
}
