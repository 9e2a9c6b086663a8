namespace BrarotecRSS.Syndication
{
	/// <summary>
	/// Moves from Ready to Processing to Complete.
	/// </summary>
	public enum GoogleReaderRequestState
	{
		Ready = 0,
		Processing = 1,
		Complete = 2,
	}

	public enum GoogleReaderRequestType
	{
		Login = 0,
		GetToken = 1,
		FeedList = 2,
		FeedUnreadCount = 3,
		FeedItemList = 4,
		FeedItemTag = 5,
		EditFeed = 6,
		MarkAllRead = 7,
		TagFeedItemList = 8,
	}
}
