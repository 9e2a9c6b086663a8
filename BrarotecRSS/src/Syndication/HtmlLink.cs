/*
 * A named link whose text form is its name, or its address when the name is null or empty.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using MiveRex;

namespace BrarotecRSS.Syndication
{
	public class HtmlLink
	{
		public string Name { get; set; }
		public string Url { get; set; }

		public override string ToString()
		{
			if (!string.IsNullOrEmpty(Name))
				return Name;
			else
				return Url;
		}
	}
}
