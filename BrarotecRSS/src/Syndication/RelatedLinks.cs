/*
 * Fixed list of four search links: web and image searches on two services. Each Url has only a {1}
 * slot in its query, so formatting it with string.Format needs at least two arguments, of which
 * the first goes unused.
 */
using System.Collections.Generic;
using MiveRex;

namespace BrarotecRSS.Syndication
{
	public class RelatedLinks : List<HtmlLink>
	{
		public RelatedLinks()
		{
			Add(new HtmlLink { Name = Resource.RelatedBingWeb, Url = "http://m.bing.com/search/search.aspx?Q={1}&a=results" });
			Add(new HtmlLink { Name = Resource.RelatedBingImages, Url = "http://m.bing.com/search/search.aspx?A=imageresults&Q={1}&D=Image" });
			Add(new HtmlLink { Name = Resource.RelatedGoogleWeb, Url = "http://www.google.com/m/search?q={1}" });
			Add(new HtmlLink { Name = Resource.RelatedGoogleImages, Url = "http://www.google.com/m/search?q={1}&site=images" });
		}
	}
}
