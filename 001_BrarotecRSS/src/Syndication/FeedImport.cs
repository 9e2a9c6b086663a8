namespace BrarotecRSS.Syndication
{
	/// <summary>
	/// Raised when an asynchronous feed import finishes, with the found feeds or the failure.
	/// </summary>
	public delegate void FeedImportCompleteHandler(object sender, FeedImportCompleteEventArgs e);
}
