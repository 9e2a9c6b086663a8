/*
 * Finds media and YouTube links in HTML, and rewrites embedded YouTube players as linked preview
 * images. FindMediaLinks walks every anchor, resolves its href against the base address, and keeps
 * media or YouTube targets, using the anchor's text as the name. It then looks for embedded
 * YouTube sources in object, embed and iframe elements, in that order, and stops at the first kind
 * that yields any. ReplaceYoutubeObjects runs the same three element kinds through a regex
 * rewrite, each pass working on the previous pass's output.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Evvevik.Utilities;
using MiveRex;

namespace BrarotecRSS.Syndication
{
	internal static class LinkFinder
	{
		public static List<MediaLink> FindMediaLinks(string sHtml, string sBaseUrl)
		{
			List<MediaLink> mlLinks = new List<MediaLink>();
			bool bFoundEmbedded;
			string sElement;
			int iIndex = 0;

			// Each pass takes the next anchor from iIndex onward, and a negative return ends the
			// scan.
			while ((iIndex = Parsing.ExtractString(sHtml, iIndex, "<a ", "</a>", true, false, true, out sElement)) >= 0)
			{
				MediaLink ml = new MediaLink();
				// The capture stops at the first quote or white space, so href="/a.mp3" gives
				// /a.mp3.
				Match mHref = Regex.Match(sElement, "href=[\"']?(.*?)[\"'\\s]", RegexOptions.IgnoreCase | RegexOptions.Multiline);

				if (mHref.Success)
				{
					ml.Url = mHref.Groups[1].Value;
					if (Uri.TryCreate(sBaseUrl, UriKind.Absolute, out Uri uriBase) && Uri.TryCreate(uriBase, ml.Url, out Uri uriLink))
						ml.Url = uriLink.AbsoluteUri;

					if (Parsing.IsMediaLink(ml.Url) || Parsing.IsYoutubeLink(ml.Url))
					{
						// Removes tags and the white space around them to leave the anchor text.
						// Without Singleline, a tag spanning lines is not matched.
						string sText = Regex.Replace(sElement, "\\s*<.*?>\\s*", "", RegexOptions.IgnoreCase | RegexOptions.Multiline);
						ml.Name = Parsing.DecodeUnicode(Parsing.UnescapeHtml(sText));

						if (Parsing.IsYoutubeLink(ml.Url))
						{
							if (string.IsNullOrEmpty(ml.Name))
								ml.Name = Resource.YoutubeVideo;

							ml.ImageUrl = Parsing.GetYoutubeImageLink(ml.Url, true);
							if (!ml.ImageUrl.StartsWith("http://", StringComparison.InvariantCultureIgnoreCase))
								ml.ImageUrl = sBaseUrl + ml.ImageUrl;
						}

						mlLinks.Add(ml);
					}
				}
			}

			// Later element kinds are searched only when the earlier ones added nothing.
			bFoundEmbedded = AddYoutubeLinks(mlLinks, sHtml, sBaseUrl, "<object", "</object>");

			if (!bFoundEmbedded)
				bFoundEmbedded = AddYoutubeLinks(mlLinks, sHtml, sBaseUrl, "<embed", "</embed>");

			if (!bFoundEmbedded)
				AddYoutubeLinks(mlLinks, sHtml, sBaseUrl, "<iframe", "</iframe>");

			return mlLinks;
		}

		// Adds youtube links found in the source attribute of the given elements; returns true if any were added
		private static bool AddYoutubeLinks(List<MediaLink> mlLinks, string sHtml, string sBaseUrl, string sStartTag, string sEndTag)
		{
			bool bFound = false;
			string sElement;
			int iIndex = 0;

			while ((iIndex = Parsing.ExtractString(sHtml, iIndex, sStartTag, sEndTag, true, false, true, out sElement)) >= 0)
			{
				MediaLink ml = new MediaLink();
				Match mSource = Regex.Match(sElement, "src=[\"']?(.*?)[\"'\\s]", RegexOptions.IgnoreCase | RegexOptions.Multiline);

				if (mSource.Success)
				{
					ml.Url = mSource.Groups[1].Value;
					if (Uri.TryCreate(sBaseUrl, UriKind.Absolute, out Uri uriBase) && Uri.TryCreate(uriBase, ml.Url, out Uri uriLink))
						ml.Url = uriLink.AbsoluteUri;

					if (Parsing.IsYoutubeLink(ml.Url))
					{
						// Singleline here lets a tag spanning several lines be removed too.
						string sText = Regex.Replace(sElement, "\\s*<.*?>\\s*", "", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Singleline);
						ml.Name = Parsing.DecodeUnicode(Parsing.UnescapeHtml(sText));

						if (string.IsNullOrEmpty(ml.Name))
							ml.Name = Resource.YoutubeVideo;

						ml.ImageUrl = Parsing.GetYoutubeImageLink(ml.Url, true);
						if (!ml.ImageUrl.StartsWith("http://", StringComparison.InvariantCultureIgnoreCase))
							ml.ImageUrl = sBaseUrl + ml.ImageUrl;

						mlLinks.Add(ml);
						bFound = true;
					}
				}
			}

			return bFound;
		}

		public static string ReplaceYoutubeObjects(string sHtml)
		{
			sHtml = ReplaceYoutubeElements(sHtml, "(<object.*?>.*?</object>)");
			sHtml = ReplaceYoutubeElements(sHtml, "(<embed.*?>.*?</embed>)");
			sHtml = ReplaceYoutubeElements(sHtml, "(<iframe.*?>.*?</iframe>)");

			return sHtml;
		}

		// Replaces each matching element whose source is a youtube link by a linked preview image
		private static string ReplaceYoutubeElements(string sHtml, string sPattern)
		{
			// The lazy patterns pair each opening tag with the nearest following closing tag.
			MatchCollection mcElements = Regex.Matches(sHtml, sPattern, RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Singleline);

			foreach (Match mElement in mcElements)
			{
				Match mSource = Regex.Match(mElement.Groups[1].Value, "src=[\"']?(.*?)[\"'\\s]", RegexOptions.IgnoreCase | RegexOptions.Multiline);

				if (mSource.Success)
				{
					string sUrl = mSource.Groups[1].Value;

					if (Parsing.IsYoutubeLink(sUrl))
						sHtml = sHtml.Replace(mElement.Value, string.Format("<a href=\"{0}\"><img src=\"{1}\" /></a>", sUrl, Parsing.GetYoutubeImageLink(sUrl, false)));
				}
			}

			return sHtml;
		}
	}
}
