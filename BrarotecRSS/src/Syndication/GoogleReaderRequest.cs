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

	/// <summary>
	/// One reader service request: what it asks for, how far it got, and its arguments. Two
	/// requests are equal when they ask for the same thing with equal arguments, whatever their
	/// state, so a request made again while the first is still open can be recognised.
	/// </summary>
	public class GoogleReaderRequest
	{
		#region Public Properties

		public GoogleReaderRequestType Type
		{
			get;
			set;
		}

		public GoogleReaderRequestState State
		{
			get;
			set;
		}

		public object[] Parameters
		{
			get;
			set;
		}

		#endregion

		public GoogleReaderRequest()
		{
			// default
			Type = GoogleReaderRequestType.Login;
			State = GoogleReaderRequestState.Ready;
			Parameters = null;
		}

		#region Copy
		/// <summary>
		/// Copies type, state and arguments. The argument array is shared, not cloned.
		/// </summary>
		public void Copy(GoogleReaderRequest grrRequest)
		{
			Type = grrRequest.Type;
			State = grrRequest.State;
			Parameters = grrRequest.Parameters;
		}
		#endregion

		#region Equals
		public override bool Equals(object obj)
		{
			GoogleReaderRequest grrOther = obj as GoogleReaderRequest;
			int i;

			if (grrOther == null || grrOther.Type != Type)
				return false;

			if (Parameters == null || grrOther.Parameters == null)
				return Parameters == grrOther.Parameters;

			if (Parameters.Length != grrOther.Parameters.Length)
				return false;

			for (i = 0; i < Parameters.Length; i++)
			{
				if (!object.Equals(Parameters[i], grrOther.Parameters[i]))
					return false;
			}

			return true;
		}

		public override int GetHashCode()
		{
			return ((int)Type * 31) + (Parameters == null ? -1 : Parameters.Length);
		}
		#endregion
	}
}
