using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace BrarotecRSS.Syndication
{
	/// <summary>
	/// The result of one FeedImport.Import: the found feeds, or why there are none. Cancelled
	/// means the download timed out; Error holds any other failure. Feeds is null on failure.
	/// </summary>
	public class FeedImportCompleteEventArgs : AsyncCompletedEventArgs
	{
		public FeedImportCompleteEventArgs(List<FeedProperties> fplFeeds, Exception exError, bool bCancelled)
			: base(exError, bCancelled, null)
		{
			Feeds = fplFeeds;
		}

		/// <summary>
		/// The feeds read from the OPML document or the feed finder's answer.
		/// </summary>
		public List<FeedProperties> Feeds
		{
			get;
			private set;
		}
	}
}
