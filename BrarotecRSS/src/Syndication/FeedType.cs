/*
 * Feed formats told apart, with Unknown as the zero default.
 */
namespace BrarotecRSS.Syndication
{
	public enum FeedType
	{
		Unknown = 0,
		RSS10 = 1,
		RSS20 = 2,
		Atom = 3,
	}
}
