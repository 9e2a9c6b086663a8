using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Linq;
using Rds.Diagnostics;

namespace BrarotecRSS.Syndication
{
	/// <summary>
	/// Raised when an asynchronous feed import finishes, with the found feeds or the failure.
	/// </summary>
	public delegate void FeedImportCompleteHandler(object sender, FeedImportCompleteEventArgs e);

	/// <summary>
	/// Reads lists of feeds: OPML documents (downloaded or pasted) and the feed finder's Atom
	/// answer, and writes the subscribed feeds out as OPML.
	/// </summary>
	public class FeedImport
	{
		/// <summary>
		/// A download still running after this long is given up and reported as cancelled.
		/// </summary>
		private static readonly HttpClient hcClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

		private static readonly XNamespace xnAtom = "http://www.w3.org/2005/Atom";

		/// <summary>
		/// Raised once per Import, on the UI thread.
		/// </summary>
		public event FeedImportCompleteHandler FeedImportComplete;

		/// <summary>
		/// Starts downloading the OPML document (bSearch false) or the feed finder's Atom answer
		/// (bSearch true) at sUrl. Returns false, and raises nothing, when the address is not an
		/// absolute http or https address.
		/// </summary>
		public bool Import(string sUrl, bool bSearch)
		{
			Uri uAddress;

			if (!Uri.TryCreate(sUrl, UriKind.Absolute, out uAddress)
			||  (uAddress.Scheme != Uri.UriSchemeHttp && uAddress.Scheme != Uri.UriSchemeHttps))
				return false;

			Download(uAddress, bSearch);
			return true;
		}

		/// <summary>
		/// Downloads and reads the document off the UI thread, then raises FeedImportComplete on
		/// the UI thread. The client's time-out ends in a TaskCanceledException: Cancelled.
		/// </summary>
		private async void Download(Uri uAddress, bool bSearch)
		{
			FeedImportCompleteEventArgs ficeArgs;

			try
			{
				string sText = await hcClient.GetStringAsync(uAddress).ConfigureAwait(false);
				XDocument xdDoc = XDocument.Parse(sText.Trim());

				ficeArgs = new FeedImportCompleteEventArgs(bSearch ? ReadFeedFinder(xdDoc) : ReadOpml(xdDoc), null, false);
			}
			catch (TaskCanceledException)
			{
				RdsDebug.Log("FeedImport.Download: Timed out - " + uAddress);
				ficeArgs = new FeedImportCompleteEventArgs(null, null, true);
			}
			catch (Exception ex)
			{
				RdsDebug.Log("FeedImport.Download: Exception - " + ex);
				ficeArgs = new FeedImportCompleteEventArgs(null, ex, false);
			}

			System.Windows.Deployment.Current.Dispatcher.BeginInvoke(() =>
			{
				FeedImportCompleteHandler fichHandler = FeedImportComplete;
				if (fichHandler != null)
					fichHandler(this, ficeArgs);
			});
		}

		/// <summary>
		/// Reads pasted OPML text. Text that is not XML gives an empty list, never null.
		/// </summary>
		public static List<FeedProperties> ImportOpml(string sOpml)
		{
			try
			{
				return ReadOpml(XDocument.Parse(sOpml.Trim()));
			}
			catch (Exception ex)
			{
				RdsDebug.Log("FeedImport.ImportOpml: Exception - " + ex);
				return new List<FeedProperties>();
			}
		}

		/// <summary>
		/// Every outline with an xmlUrl is a feed; the outline that encloses it, if any, names its
		/// category.
		/// </summary>
		private static List<FeedProperties> ReadOpml(XDocument xdDoc)
		{
			List<FeedProperties> fplFeeds = new List<FeedProperties>();

			foreach (XElement xeOutline in xdDoc.Descendants("outline"))
			{
				string sFeedUrl = (string)xeOutline.Attribute("xmlUrl");
				if (string.IsNullOrEmpty(sFeedUrl))
					continue;

				fplFeeds.Add(new FeedProperties
				{
					Name = OutlineName(xeOutline),
					FeedUrl = sFeedUrl,
					HtmlUrl = (string)xeOutline.Attribute("htmlUrl") ?? string.Empty,
					Description = (string)xeOutline.Attribute("description") ?? string.Empty,
					Category = xeOutline.Parent.Name == "outline" ? OutlineName(xeOutline.Parent) : string.Empty
				});
			}

			return fplFeeds;
		}

		/// <summary>
		/// An outline's title, or its text when it has no title.
		/// </summary>
		private static string OutlineName(XElement xeOutline)
		{
			string sName = (string)xeOutline.Attribute("title");

			if (string.IsNullOrEmpty(sName))
				sName = (string)xeOutline.Attribute("text") ?? string.Empty;

			return sName;
		}

		/// <summary>
		/// The feed finder answers an Atom feed with one entry per found feed: title is the feed's
		/// title, summary its description, link rel="self" the feed's own address and link
		/// rel="alternate" its web site. Entries without a feed address are skipped.
		/// </summary>
		private static List<FeedProperties> ReadFeedFinder(XDocument xdDoc)
		{
			List<FeedProperties> fplFeeds = new List<FeedProperties>();

			foreach (XElement xeEntry in xdDoc.Root.Elements(xnAtom + "entry"))
			{
				string sFeedUrl = LinkAddress(xeEntry, "self");
				if (string.IsNullOrEmpty(sFeedUrl))
					continue;

				fplFeeds.Add(new FeedProperties
				{
					Name = (string)xeEntry.Element(xnAtom + "title") ?? string.Empty,
					FeedUrl = sFeedUrl,
					HtmlUrl = LinkAddress(xeEntry, "alternate"),
					Description = (string)xeEntry.Element(xnAtom + "summary") ?? string.Empty
				});
			}

			return fplFeeds;
		}

		/// <summary>
		/// The href of an entry's first link with the given rel; a link without rel is an
		/// alternate link, as Atom says.
		/// </summary>
		private static string LinkAddress(XElement xeEntry, string sRel)
		{
			XElement xeLink = xeEntry.Elements(xnAtom + "link").FirstOrDefault(xe => ((string)xe.Attribute("rel") ?? "alternate") == sRel);

			return xeLink == null ? string.Empty : ((string)xeLink.Attribute("href") ?? string.Empty);
		}

		/// <summary>
		/// The subscribed feeds as OPML, in the feeds' own order; the feeds of a category sit in
		/// one outline named after it. ImportOpml reads it back to the same feeds and categories.
		/// </summary>
		public static string Export()
		{
			List<Feed> flFeeds = new List<Feed>(App.MainView.Feeds);
			Dictionary<string, XElement> dCategories = new Dictionary<string, XElement>();
			XElement xeBody = new XElement("body");
			XElement xeCategory;

			flFeeds.Sort();

			foreach (Feed fFeed in flFeeds)
			{
				if (fFeed.IsCategory)
					continue;

				XElement xeFeed = new XElement("outline",
					new XAttribute("type", "rss"),
					new XAttribute("text", fFeed.Name ?? string.Empty),
					new XAttribute("title", fFeed.Name ?? string.Empty),
					new XAttribute("xmlUrl", fFeed.Url ?? string.Empty));

				if (string.IsNullOrEmpty(fFeed.CategoryName))
				{
					xeBody.Add(xeFeed);
					continue;
				}

				if (!dCategories.TryGetValue(fFeed.CategoryName, out xeCategory))
				{
					xeCategory = new XElement("outline",
						new XAttribute("text", fFeed.CategoryName),
						new XAttribute("title", fFeed.CategoryName));
					dCategories.Add(fFeed.CategoryName, xeCategory);
					xeBody.Add(xeCategory);
				}

				xeCategory.Add(xeFeed);
			}

			XDocument xdDoc = new XDocument(new XDeclaration("1.0", "utf-8", null),
				new XElement("opml", new XAttribute("version", "1.0"),
					new XElement("head", new XElement("title", App.AppName)),
					xeBody));

			return xdDoc.Declaration + Environment.NewLine + xdDoc.ToString();
		}
	}
}
