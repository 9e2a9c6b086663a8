/*
 * Two byte-sized flag sets for item marks; TagMask adds Read, moving the others up a bit.
 */
using System.Xml.Serialization;

namespace BrarotecRSS.Syndication
{
	public enum FeedItemMaskV21 : byte
	{
		None = 0,
		Starred = 0x01,
		Liked = 0x02,
		Shared = 0x04,
	}

	public enum TagMask : byte
	{
		None = 0x00,
		Read = 0x01,
		Starred = 0x02,
		Liked = 0x04,
		Shared = 0x08,
	}
}
