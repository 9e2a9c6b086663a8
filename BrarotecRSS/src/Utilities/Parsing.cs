using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Rds.Utilities
{
    /// <summary>
    /// String helpers for feed content: token extraction, HTML text, media and YouTube links, dates.
    /// </summary>
    public static class Parsing
    {
        private static readonly string[] saMediaExtensions = new string[]
        {
            ".mp3", ".m4a", ".aac", ".wma", ".wav", ".mp4", ".m4v", ".wmv", ".3gp", ".3g2"
        };

        // The video id of a watch, /v/, /embed/ or youtu.be address.
        private static readonly Regex rxYoutubeId = new Regex(
            "^https?://(?:[\\w-]+\\.)*(?:(?:youtube\\.com|youtube-nocookie\\.com)/(?:watch\\?(?:[^#]*&)?v=|v/|embed/)|youtu\\.be/)([\\w-]{11})",
            RegexOptions.IgnoreCase);

        #region ExtractString
        /// <summary>
        /// Finds the first sStartToken at or after iStart and the next sEndToken after it, and gives the
        /// text between them in sResult (with both tokens when bIncludeTokens). With bEndOptional a missing
        /// end token takes the text to the end of sSource. Returns the index just after the end token, from
        /// which to look for the next one, or -1 when nothing is found; sResult is then empty, never null.
        /// </summary>
        public static int ExtractString(string sSource, int iStart, string sStartToken, string sEndToken, bool bIgnoreCase, bool bEndOptional, bool bIncludeTokens, out string sResult)
        {
            StringComparison scCompare = bIgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            int iFrom, iTo, iNext;

            sResult = string.Empty;

            iFrom = sSource.IndexOf(sStartToken, iStart, scCompare);
            if (iFrom < 0)
            {
                return -1;
            }

            iTo = sSource.IndexOf(sEndToken, iFrom + sStartToken.Length, scCompare);
            if (iTo >= 0)
            {
                iNext = iTo + sEndToken.Length;
            }
            else if (bEndOptional)
            {
                iTo = sSource.Length;
                iNext = iTo;
            }
            else
            {
                return -1;
            }

            if (bIncludeTokens)
            {
                sResult = sSource.Substring(iFrom, iNext - iFrom);
            }
            else
            {
                sResult = sSource.Substring(iFrom + sStartToken.Length, iTo - iFrom - sStartToken.Length);
            }

            return iNext;
        }

        /// <summary>
        /// As the full overload, without the tokens in the result.
        /// </summary>
        public static int ExtractString(string sSource, int iStart, string sStartToken, string sEndToken, bool bIgnoreCase, bool bEndOptional, out string sResult)
        {
            return ExtractString(sSource, iStart, sStartToken, sEndToken, bIgnoreCase, bEndOptional, false, out sResult);
        }

        /// <summary>
        /// As the full overload, with the end token required and without the tokens in the result.
        /// </summary>
        public static int ExtractString(this string sSource, int iStart, string sStartToken, string sEndToken, bool bIgnoreCase, out string sResult)
        {
            return ExtractString(sSource, iStart, sStartToken, sEndToken, bIgnoreCase, false, false, out sResult);
        }
        #endregion

        #region FindImageUrl
        /// <summary>
        /// The source of the first img element in the html, or an empty string.
        /// </summary>
        public static string FindImageUrl(string sHtml)
        {
            Match mImage;

            if (string.IsNullOrEmpty(sHtml))
            {
                return string.Empty;
            }

            mImage = Regex.Match(sHtml, "<img\\s[^>]*?src\\s*=\\s*[\"']?([^\"'\\s>]+)", RegexOptions.IgnoreCase);
            return mImage.Success ? WebUtility.HtmlDecode(mImage.Groups[1].Value) : string.Empty;
        }
        #endregion

        #region FormatDate
        /// <summary>
        /// The date in the current culture's short form, with the time when bIncludeTime. The date is
        /// shown as given; it is not converted.
        /// </summary>
        public static string FormatDate(DateTime dtDate, bool bIncludeTime)
        {
            return dtDate.ToString(bIncludeTime ? "g" : "d", CultureInfo.CurrentCulture);
        }
        #endregion

        #region Media links
        /// <summary>
        /// True for an address whose path ends in an audio or video file type the phone's player plays.
        /// </summary>
        public static bool IsMediaLink(string sUrl)
        {
            string sPath;
            int iEnd;

            if (string.IsNullOrEmpty(sUrl))
            {
                return false;
            }

            sPath = sUrl;
            iEnd = sPath.IndexOfAny(new char[] { '?', '#' });
            if (iEnd >= 0)
            {
                sPath = sPath.Substring(0, iEnd);
            }

            return Array.IndexOf(saMediaExtensions, Path.GetExtension(sPath).ToLowerInvariant()) >= 0;
        }

        /// <summary>
        /// True for a YouTube address that names a video.
        /// </summary>
        public static bool IsYoutubeLink(string sUrl)
        {
            return GetYoutubeId(sUrl) != null;
        }

        /// <summary>
        /// The watch page of the YouTube video the address names, for the browser; null when it names none.
        /// </summary>
        public static string GetYoutubeLink(string sUrl)
        {
            string sId = GetYoutubeId(sUrl);

            return sId == null ? null : "http://www.youtube.com/watch?v=" + sId;
        }

        /// <summary>
        /// The preview picture of the YouTube video the address names: the small thumbnail for a list when
        /// bThumbnail, else the large one for the item text. An empty string when it names no video.
        /// </summary>
        public static string GetYoutubeImageLink(string sUrl, bool bThumbnail)
        {
            string sId = GetYoutubeId(sUrl);

            if (sId == null)
            {
                return string.Empty;
            }

            return "http://img.youtube.com/vi/" + sId + (bThumbnail ? "/default.jpg" : "/0.jpg");
        }

        private static string GetYoutubeId(string sUrl)
        {
            Match mId;

            if (string.IsNullOrEmpty(sUrl))
            {
                return null;
            }

            mId = rxYoutubeId.Match(sUrl);
            return mId.Success ? mId.Groups[1].Value : null;
        }
        #endregion

        #region Text
        /// <summary>
        /// Turns numeric character references (&amp;#233; or &amp;#xE9;) back into characters.
        /// </summary>
        public static string DecodeUnicode(string sText)
        {
            if (string.IsNullOrEmpty(sText))
            {
                return sText;
            }

            return Regex.Replace(sText, "&#(?:([0-9]+)|[xX]([0-9a-fA-F]+));", m =>
            {
                int iCode;
                bool bParsed = m.Groups[1].Success
                    ? int.TryParse(m.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out iCode)
                    : int.TryParse(m.Groups[2].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out iCode);

                if (!bParsed || iCode > 0x10FFFF || (iCode >= 0xD800 && iCode <= 0xDFFF))
                {
                    return m.Value;
                }

                return char.ConvertFromUtf32(iCode);
            });
        }

        /// <summary>
        /// Writes every character outside ASCII as a numeric character reference, which the phone's browser
        /// shows correctly in a document given as a string.
        /// </summary>
        public static string EncodeUnicode(string sText)
        {
            StringBuilder sbText;

            if (string.IsNullOrEmpty(sText))
            {
                return sText;
            }

            sbText = new StringBuilder(sText.Length);
            for (int i = 0; i < sText.Length; i++)
            {
                char c = sText[i];

                if (c < 128)
                {
                    sbText.Append(c);
                }
                else if (char.IsHighSurrogate(c) && i + 1 < sText.Length && char.IsLowSurrogate(sText[i + 1]))
                {
                    sbText.Append("&#").Append(char.ConvertToUtf32(c, sText[i + 1])).Append(';');
                    i++;
                }
                else
                {
                    sbText.Append("&#").Append((int)c).Append(';');
                }
            }

            return sbText.ToString();
        }

        /// <summary>
        /// Replaces HTML character references (&amp;amp;, &amp;lt;, &amp;eacute;...) by their characters.
        /// </summary>
        public static string UnescapeHtml(string sText)
        {
            return WebUtility.HtmlDecode(sText);
        }

        /// <summary>
        /// The text of the html without its tags, scripts and styles. With bAsText, for text that is read
        /// aloud or mailed, paragraphs and line breaks become new lines and character references are
        /// decoded; without it, for titles, all becomes one line and references are left as they are.
        /// </summary>
        public static string StripMarkup(string sHtml, bool bAsText)
        {
            string sText;

            if (string.IsNullOrEmpty(sHtml))
            {
                return string.Empty;
            }

            sText = Regex.Replace(sHtml, "<(script|style)\\b[^>]*>.*?</\\1\\s*>", " ", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            sText = Regex.Replace(sText, "<br\\s*/?>|</?(?:p|div|li|ul|ol|h[1-6]|tr|table|blockquote)\\b[^>]*>", bAsText ? "\n" : " ", RegexOptions.IgnoreCase);
            sText = Regex.Replace(sText, "<[^>]*>", string.Empty);

            if (!bAsText)
            {
                return Regex.Replace(sText, "\\s+", " ").Trim();
            }

            sText = WebUtility.HtmlDecode(sText);
            sText = Regex.Replace(sText, "[^\\S\\n]+", " ");
            sText = Regex.Replace(sText, " ?\\n[\\s]*", "\r\n");

            return sText.Trim();
        }
        #endregion

        #region Unix time
        /// <summary>
        /// Seconds since 1970-01-01 UTC; a local or unspecified time is taken as local time.
        /// </summary>
        public static long DateTimeToUnixtime(DateTime dtDate)
        {
            return new DateTimeOffset(dtDate.ToUniversalTime()).ToUnixTimeSeconds();
        }

        /// <summary>
        /// The UTC time lMilliseconds after 1970-01-01 UTC.
        /// </summary>
        public static DateTime UnixtimeMsToDateTime(long lMilliseconds)
        {
            return DateTimeOffset.FromUnixTimeMilliseconds(lMilliseconds).UtcDateTime;
        }

        /// <summary>
        /// The UTC time lSeconds after 1970-01-01 UTC.
        /// </summary>
        public static DateTime UnixtimeToDateTime(long lSeconds)
        {
            return DateTimeOffset.FromUnixTimeSeconds(lSeconds).UtcDateTime;
        }
        #endregion
    }
}
