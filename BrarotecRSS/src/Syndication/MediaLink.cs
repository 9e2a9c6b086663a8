/*
 * A link found in HTML, adding a preview image address; its text is its name, else its address.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using MiveRex;
using Evvevik.Utilities;

namespace BrarotecRSS.Syndication
{
	public class MediaLink : HtmlLink
	{
		public string ImageUrl { get; set; }

		public override string ToString()
		{
			if (!string.IsNullOrEmpty(Name))
				return Name;
			else
				return Url;
		}
	}
}
