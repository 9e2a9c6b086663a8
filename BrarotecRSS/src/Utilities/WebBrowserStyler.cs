using System.Globalization;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Media;

namespace Rds.Utilities.Controls
{
    /// <summary>
    /// Makes an item's summary into a page for the WebBrowser.
    /// </summary>
    public static class WebBrowserStyler
    {
        /// <summary>
        /// A full HTML page for NavigateToString: a viewport as wide as the browser, the html as its body in
        /// the given font size and, with bApplyTheme, the phone theme's foreground, background and accent
        /// colours.
        /// </summary>
        public static string WrapHtml(string sTitle, string sHtml, double dWidth, bool bApplyTheme, int iFontSize)
        {
            StringBuilder sbPage = new StringBuilder();

            sbPage.Append("<!DOCTYPE html>\n<html>\n<head>\n");
            sbPage.Append("<meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\" />\n");
            sbPage.AppendFormat(CultureInfo.InvariantCulture, "<meta name=\"viewport\" content=\"width={0:0}\" />\n", dWidth);
            sbPage.Append("<title>").Append(WebUtility.HtmlEncode(sTitle)).Append("</title>\n");
            sbPage.Append("<style type=\"text/css\">\n");
            sbPage.AppendFormat(CultureInfo.InvariantCulture, "body {{ font-size: {0}px; word-wrap: break-word; }}\n", iFontSize);
            sbPage.Append("img { max-width: 100%; height: auto; }\n");
            if (bApplyTheme)
            {
                sbPage.AppendFormat("body {{ color: {0}; background-color: {1}; }}\n", ThemeColor("PhoneForegroundBrush"), ThemeColor("PhoneBackgroundBrush"));
                sbPage.AppendFormat("a {{ color: {0}; }}\n", ThemeColor("PhoneAccentBrush"));
            }
            sbPage.Append("</style>\n</head>\n<body>\n");
            sbPage.Append(sHtml);
            sbPage.Append("\n</body>\n</html>");

            return sbPage.ToString();
        }

        // The colour of a theme brush as #rrggbb.
        private static string ThemeColor(string sBrush)
        {
            Color cColor = ((SolidColorBrush)Application.Current.Resources[sBrush]).Color;

            return string.Format("#{0:x2}{1:x2}{2:x2}", cColor.R, cColor.G, cColor.B);
        }
    }
}
