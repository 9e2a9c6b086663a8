/*
 * Fixed list of sharing targets, in display order. Web targets are string.Format patterns, with
 * {0} placed in url parameters and {1} in title parameters. The entries BuiltIn, Email and Text
 * are bare words, not address patterns.
 */
using System.Collections.Generic;
using MiveRex;

namespace BrarotecRSS.Syndication
{
	public class ShareLinks : List<ShareLink>
	{
		public ShareLinks()
		{
			Add(new ShareLink { Name = Resource.ShareBuiltIn, Url = "BuiltIn" });
			Add(new ShareLink { Name = Resource.ShareDelicous, Url = "http://del.icio.us/post?url={0}&title={1}" });
			Add(new ShareLink { Name = Resource.ShareDigg, Url = "http://digg.com/submit?phase=2&url={0}&title={1}" });
			Add(new ShareLink { Name = Resource.ShareEmail, Url = "Email" });
			Add(new ShareLink { Name = Resource.ShareFacebook, Url = "http://www.facebook.com/share.php?u={0}&t={1}" });
			Add(new ShareLink { Name = Resource.ShareGoogle, Url = "http://www.google.com/bookmarks/mark?op=edit&bkmk={0}&title={1}" });
			Add(new ShareLink { Name = Resource.ShareLive, Url = "https://favorites.live.com/quickadd.aspx?marklet=1&mkt=en-us&url={0}&title={1}" });
			// Here {1} comes before {0}, so each value goes to the slot with its number, whatever
			// its position.
			Add(new ShareLink { Name = Resource.ShareNewsvine, Url = "http://www.newsvine.com/_wine/save?h={1}&u={0}" });
			Add(new ShareLink { Name = Resource.ShareReddit, Url = "http://reddit.com/submit?url={0}&title={1}" });
			Add(new ShareLink { Name = Resource.ShareStumbleUpon, Url = "http://www.stumbleupon.com/submit?url={0}&title={1}" });
			Add(new ShareLink { Name = Resource.ShareText, Url = "Text" });
			// Twitter and Technorati use only {0}, so any title argument is ignored for them.
			Add(new ShareLink { Name = Resource.ShareTwitter, Url = "http://twitter.com/home?status={0}" });
			Add(new ShareLink { Name = Resource.ShareTechnorati, Url = "http://www.technorati.com/faves?add={0}" });
			Add(new ShareLink { Name = Resource.ShareYahoo, Url = "http://myweb2.search.yahoo.com/myresults/bookmarklet?u={0}&t={1}" });
		}
	}
}
