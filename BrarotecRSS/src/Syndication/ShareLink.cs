/*
 * A sharing target with a name, an address pattern and an on/off flag that starts on. Its text
 * form is the name, or the address when unnamed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using MiveRex;

namespace BrarotecRSS.Syndication
{
	public class ShareLink
	{
		public string Name { get; set; }
		public string Url { get; set; }
		public bool Enabled { get; set; }

		public ShareLink()
		{
			Enabled = true;
		}

		public override string ToString()
		{
			if (!string.IsNullOrEmpty(Name))
				return Name;
			else
				return Url;
		}
	}
}
