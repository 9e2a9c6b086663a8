/*
 * Three option sets with explicit numeric values; zero is each one's default value.
 */
namespace BrarotecRSS
{
	public enum DownloadOption
	{
		Ask = 0,
		Never = 1,
		Always = 2,
	}

	public enum Mobilizer
	{
		None = 0,
		Google = 1,
		GoogleNoImage = 2,
		Instapaper = 3,
	}

	public enum StartPageType
	{
		Feeds = 0,
		All = 1,
		Unread = 2,
		Starred = 3,
	}
}
