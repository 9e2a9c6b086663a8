/*
 * Wraps the Google Reader web API as an asynchronous client. Each public call builds a request URL
 * or form body, sends it with HttpWebRequest, and reports the outcome through one of the events,
 * with OnProcessing and OnProcessComplete around the work. Only one web request is tracked at a
 * time, in hwrRequest, while grrCurrentRequest and grrPendingRequest record what is running and
 * what is waiting for sign-in. A call made while not logged in is parked and Login runs first:
 * LoginCallback reads Auth, GetToken fetches Token, and GetTokenCallback replays the parked call
 * through GetPendingRequest. Every response passes through GetResponse, which inflates the body,
 * marks the current request complete and turns authorization errors into a fresh login and replay,
 * while PendingRequestCallback hands a failed login to the event the parked call would have
 * raised.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Xml;
using System.Text;
using Rds.Diagnostics;
using Rds.Utilities;
using BrarotecRSS.Syndication;
using Rds.Utilities.ZLib;

namespace BrarotecRSS.Syndication
{
	/// <summary>
	/// Contains methods used to communicate with Google Reader.
	/// </summary>
	public class GoogleReader
	{
		/// <summary>
		/// Occurs when a login request has completed.
		/// </summary>
		public event EventHandler<GoogleReaderEventArgs> OnLoggedIn;

		/// <summary>
		/// Occurs when a request to retrieve feeds has completed.
		/// </summary>
		public event EventHandler<GoogleReaderEventArgs> OnFeedsReceived;

		/// <summary>
		/// Occurs when the feed unread counts are received.
		/// </summary>
		public event EventHandler<GoogleReaderEventArgs> OnCountsReceived;

		/// <summary>
		/// Occurs when the feed items have completed being retrieved.
		/// </summary>
		public event EventHandler<GoogleReaderEventArgs> OnFeedItemsReceived;

		/// <summary>
		/// Occurs when a feed item has been tagged an request.
		/// </summary>
		public event EventHandler<GoogleReaderEventArgs> OnFeedItemTagged;

		/// <summary>
		/// Occurs when a feed edit request has completed.
		/// </summary>
		public event EventHandler<GoogleReaderEventArgs> OnEditFeedComplete;

		/// <summary>
		/// Occurs when a mark all read request has completed.
		/// </summary>
		public event EventHandler<GoogleReaderEventArgs> OnMarkedAllRead;

		/// <summary>
		/// Raised with the operation name, such as "GetFeeds", just before a request is sent. It is
		/// not raised when a call is parked for login or rejected as a duplicate.
		/// </summary>
		public event EventHandler<ProcessingEventArgs> OnProcessing; 
		/// <summary>
		/// Raised from the response callbacks with the same names OnProcessing used, and "Login"
		/// for both sign-in steps. It is not raised on a 0 result from GetResponse, on the early
		/// credential failures in Login and GetToken, or on the stream callbacks' early failures.
		/// </summary>
		public event EventHandler<ProcessingEventArgs> OnProcessComplete;

		/// <summary>
		/// Max number of items.
		/// </summary>
		public static int MaxCount
		{
			get;
			private set;
		}

		/// <summary>
		/// Auth is the value parsed from the login reply and sent as "GoogleLogin auth=" on every
		/// later request. The User and Password setters clear it on change, and GetResponse sets it
		/// to null before a re-login.
		/// </summary>
		public string Auth
		{
			get;
			set;
		}

		/// <summary>
		/// Token is the reply to the token request, sent as the T form field in every POST.
		/// IsLoggedIn needs both Token and Auth to be non-empty.
		/// </summary>
		public string Token
		{
			get;
			set;
		}


		// BRAROTECRSS_GOOGLE, when set, points every request below at another server.
		private static readonly string sGoogleUrl = Environment.GetEnvironmentVariable("BRAROTECRSS_GOOGLE") ?? "https://www.google.com";

		/// <summary>
		/// Static initializers run in source order, so sGoogleUrl must stay declared above these
		/// templates; otherwise they would be built with a null prefix, which concatenates as
		/// empty. Here {0} and {1} receive the escaped user name and password, so the credentials
		/// travel in the query string.
		/// </summary>
		private static readonly string sAuthUrl =
			sGoogleUrl + "/accounts/ClientLogin?service=reader&accountType=GOOGLE&source=BrarotecRSS" +
			"&Email={0}&Passwd={1}";

		private static readonly string sTokenUrl =
			sGoogleUrl + "/reader/api/0/token";

		/// <summary>
		/// {0} receives DateTime.Now.Ticks in the ck parameter, which makes each request URL
		/// distinct.
		/// </summary>
		private static readonly string sFeedRequestUrl =
			sGoogleUrl + "/reader/api/0/subscription/list?output=xml&ck={0}&client=BrarotecRSS";

		/// <summary>
		/// Like the feed list, this asks for all unread counts in one JSON reply; {0} is again a
		/// tick count.
		/// </summary>
		private static readonly string sUnreadCountUrl =
			sGoogleUrl + "/reader/api/0/unread-count?all=true&output=json&ck={0}&client=BrarotecRSS";

		/// <summary>
		/// Placeholders: {0} a state name appended unescaped to user/-/state/com.google/, {1} the
		/// item count, {2} an optional "&amp;c=" continuation fragment, {3} an optional "&amp;xt="
		/// exclusion fragment, {4} the tick count.
		/// </summary>
		private static readonly string sTagFeedItemList =
			sGoogleUrl + "/reader/api/0/stream/contents/user/-/state/com.google/{0}?" +
			"n={1}" +
			"{2}{3}" +
			"&ck={4}" +
			"&client=BrarotecRSS";

		/// <summary>
		/// Placeholders: {0} the escaped stream path, {1} a Unix time in seconds for ot, {2} the
		/// item count, {3} an optional continuation fragment, {4} the tick count.
		/// </summary>
		private static readonly string sFeedItemList =
			sGoogleUrl + "/reader/api/0/stream/contents/{0}?" +
			"ot={1}" +
			"&r=n" +
			"&n={2}" +
			"{3}" +
			"&ck={4}" +
			"&client=BrarotecRSS";

		private static readonly string sEditFeedUrl =
			sGoogleUrl + "/reader/api/0/subscription/edit?client=BrarotecRSS";

		/// <summary>
		/// Form body for subscription edits: {0} the stream id, {1} the action word, {2} an
		/// optional "&amp;t=" title fragment, {3} an optional label fragment, {4} the Token.
		/// </summary>
		private static readonly string sEditFeedPostData =
			"s={0}&ac={1}" +
			"{2}" +
			"{3}" +
			"&T={4}";

		private static readonly string sTagItemUrl =
			sGoogleUrl + "/reader/api/0/edit-tag?client=BrarotecRSS";

		/// <summary>
		/// Form body for tagging: {0} is "a" to add or "r" to remove, {1} the escaped tag stream,
		/// {2} the escaped feed stream, {3} the item identifier and {4} the Token.
		/// </summary>
		private static readonly string sTagItemPostData =
			"{0}={1}&async=true" +
			"&s={2}" +
			"&i={3}" +
			"&T={4}";

		private static readonly string sMarkAllReadUrl =
			sGoogleUrl + "/reader/api/0/mark-all-as-read?client=BrarotecRSS";

		/// <summary>
		/// Form body for mark-all-read: {0} the escaped stream, {1} a cutoff in microseconds, {2}
		/// the Token.
		/// </summary>
		private static readonly string sMarkAllReadPostData =
			"s={0}" +
			"&ts={1}" +
			"&T={2}";

		/// <summary>
		/// Built from the same server root as the API templates. IsCaptchaNeeded is set by
		/// GetResponse when a 403 reply body reports a captcha requirement.
		/// </summary>
		public static readonly string CaptchaUrl =
			sGoogleUrl + "/accounts/DisplayUnlockCaptcha";

		/// <summary>
		/// The web request now in flight. Each sender replaces it and GetResponse sets it back to
		/// null when the response arrives, so IsBusy stays true from sending until a response
		/// callback runs, including after AbortRequest, which does not clear it.
		/// </summary>
		private HttpWebRequest hwrRequest;

		// User properties
		private string sUser = string.Empty;

		// Passwod properties
		private string sPassword = string.Empty;

		/// <summary>
		/// grrCurrentRequest is the request being processed, and GetResponse marks it Complete.
		/// grrPendingRequest holds a single request parked in state Ready until sign-in succeeds;
		/// parking a newer request overwrites an older one.
		/// </summary>
		private GoogleReaderRequest grrCurrentRequest;
		private GoogleReaderRequest grrPendingRequest;

		/// <summary>
		/// Creates an instance of the GoogleReader object.
		/// This is for using the unauthorized calls.
		/// </summary>
		public GoogleReader()
		{
			// MaxCount is static, so this assignment affects every instance. The four-argument
			// constructor does not set it, so it stays 0 until some parameterless instance has
			// been built.
			MaxCount = 1000;
		}

		/// <summary>
		/// Creates an instance of the GoogleReader object.
		/// </summary>
		public GoogleReader(string sUserName, string sPassword, string sAuth, string sToken)
		{
			// User and Password are set first because their setters clear Auth and Token on any
			// change; assigning Auth and Token afterwards keeps the supplied values.
			User = sUserName;
			Password = sPassword;
			Auth = sAuth;
			Token = sToken;
		}

		/// <summary>
		/// Gets or sets the username.
		/// </summary>
		public string User
		{
			get { return sUser; }
			set
			{
				// Only a real change clears the credentials, so assigning the same user again
				// keeps the session. After a change the next authorized call finds IsLoggedIn
				// false and signs in again.
				if (sUser != value)
				{
					sUser = value;
					Token = string.Empty;
					Auth = string.Empty;
				}
			}
		}

		/// <summary>
		/// Gets or sets the password.
		/// </summary>
		public string Password
		{
			get { return sPassword; }
			set
			{
				// Same rule as User: a new password empties Auth and Token.
				if (sPassword != value)
				{
					sPassword = value;
					Token = string.Empty;
					Auth = string.Empty;
				}
			}
		}

		/// <summary>
		/// Gets a bool value indicating whether or not the HttpWebRequest is processing.
		/// </summary>
		public bool IsBusy
		{
			get { return (hwrRequest != null); }
		}

		/// <summary>
		/// Gets a value indicating whether user has the ability to 
		/// receive authorized Api requests.
		/// </summary>
		public bool IsLoggedIn
		{
			get
			{
				return !(string.IsNullOrEmpty(Token) || string.IsNullOrEmpty(Auth));
			}
		}

		/// <summary>
		/// Gets a value indicating whether or not a captcha is needed.
		/// </summary>
		public bool IsCaptchaNeeded
		{
			get;
			set;
		}

		public bool IsPendingRequest
		{
			get
			{
				// True while a web request is in flight or while a call is parked waiting for
				// sign-in.
				return IsBusy || grrPendingRequest != null;
			}
		}

		/// <summary>
		/// Attemtps to login user to Google Reader.
		/// </summary>
		public void Login(object oTag)
		{
			// Sends the credentials and, through LoginCallback, chains into GetToken. oTag travels
			// in GoogleReaderState and comes back in each OnLoggedIn event of this chain.
			// Exceptions are logged and swallowed, so a caller sees no event if setup throws.
			GoogleReaderRequest grrRequest = null;
			GoogleReaderEventArgs greaArgs = null;
			string sUrl = null;
			try
			{
				RdsDebug.Log("GoogleReader.Login: Running...");

				// ensure user and password are set
				if (string.IsNullOrEmpty(User) ||
					string.IsNullOrEmpty(Password))
				{
					// Without credentials the login fails at once. OnLoggedIn gets the error, then
					// PendingRequestCallback hands the same arguments to the event of any parked
					// request and clears it.
					greaArgs = new GoogleReaderEventArgs
					{
						Success = false,
						Error = new ArgumentNullException("Username, Password", "Username and/or password not set"),
						Tag = oTag
					};
					if (OnLoggedIn != null)
						OnLoggedIn(this, greaArgs);

					PendingRequestCallback(greaArgs);
					return;
				}

				grrRequest = new GoogleReaderRequest
				{
					Type = GoogleReaderRequestType.Login,
					State = GoogleReaderRequestState.Processing,
					Parameters = new object[] { oTag }
				};

				// IsPending returns true if an equal request is already current or parked and not
				// Complete. The duplicate call then returns without raising any event.
				if (IsPending(grrRequest))
					return;

				// From here the Login request is current, so GetResponse will not start another
				// login when an authorization error comes back for this request.
				grrCurrentRequest = grrRequest;

				if (OnProcessing != null)
					OnProcessing(this, new ProcessingEventArgs("Login"));

				// format Auth request url
				sUrl = string.Format(sAuthUrl,
						 Uri.EscapeDataString(User),
						 Uri.EscapeDataString(Password));

				// create HttpWebRequest 
				hwrRequest = WebRequest.CreateHttp(sUrl);

				// set request properties and begin request
				lock (hwrRequest)
				{
					// A POST with no body: the parameters are all in the query string, so
					// BeginGetResponse is called directly without writing a request stream. The
					// gzip header lets GetResponse inflate the reply.
					hwrRequest.Method = "POST";
					hwrRequest.Headers[HttpRequestHeader.AcceptEncoding] = "gzip";
					GoogleReaderState greaState = new GoogleReaderState { HttpRequest = hwrRequest, Tag = oTag };
					hwrRequest.BeginGetResponse(new AsyncCallback(LoginCallback), greaState);
					if (hwrRequest != null &&
						hwrRequest.RequestUri != null &&
						hwrRequest.RequestUri.AbsoluteUri != null)
					{
						RdsDebug.Log("Sent Google login...");
					}
				}
				RdsDebug.Log("GoogleReader.Login: Complete.");
			}
			catch (Exception ex)
			{
				RdsDebug.Log("GoogleReader.Login: Exception - " + ex);
			}
		}

		/// <summary>
		/// Attempts to retrieve the authorization token.
		/// </summary>
		public void GetToken(object oTag)
		{
			GoogleReaderRequest grrRequest = null;
			GoogleReaderEventArgs greaArgs = null;

			try
			{
				RdsDebug.Log("GoogleReader.GetToken: Running...");

				// ensure Auth is not null or empty string
				if (string.IsNullOrEmpty(Auth))
				{
					greaArgs = new GoogleReaderEventArgs
					{
						Success = false,
						Error = new MissingMemberException("Auth has not been received yet."),
						Tag = oTag
					};
					if (OnLoggedIn != null)
						OnLoggedIn(this, greaArgs);

					PendingRequestCallback(greaArgs);
					return;
				}

				grrRequest = new GoogleReaderRequest
				{
					Type = GoogleReaderRequestType.GetToken,
					State = GoogleReaderRequestState.Processing,
					Parameters = new object[] { oTag }
				};
				if (IsPending(grrRequest))
					return;

				grrCurrentRequest = grrRequest;

				// The token request is a GET authorized by Auth alone. GetTokenCallback stores the
				// plain-text reply as Token.
				hwrRequest = WebRequest.CreateHttp(sTokenUrl);

				lock (hwrRequest)
				{
					hwrRequest.Method = "GET";
					hwrRequest.Headers["Authorization"] = "GoogleLogin auth=" + Auth;
					hwrRequest.Headers[HttpRequestHeader.AcceptEncoding] = "gzip";
					GoogleReaderState greaState = new GoogleReaderState { HttpRequest = hwrRequest, Tag = oTag };
					hwrRequest.BeginGetResponse(new AsyncCallback(GetTokenCallback), greaState);
					if (hwrRequest != null &&
						hwrRequest.RequestUri != null &&
						hwrRequest.RequestUri.AbsoluteUri != null)
					{
						RdsDebug.Log("Sent " + hwrRequest.RequestUri.AbsoluteUri + "...");
					}
				}
				RdsDebug.Log("GoogleReader.GetToken: Complete.");
			}
			catch (Exception ex)
			{
				RdsDebug.Log("GoogleReader.GetToken: Exception - " + ex);
			}
		}

		/// <summary>
		/// Attempts to retrieve the feed list.
		/// </summary>
		public void GetFeeds(bool bGoogleReaderMode)
		{
			GoogleReaderRequest grrRequest = null;
			string sUrl = null;
			try
			{
				RdsDebug.Log("GoogleReader.GetFeeds: Running...");
				// The argument is recorded so GetPendingRequest can rebuild the same call after
				// sign-in; Parameters[0] must stay a bool.
				grrRequest = new GoogleReaderRequest
				{
					Type = GoogleReaderRequestType.FeedList,
					State = GoogleReaderRequestState.Processing,
					Parameters = new object[] { bGoogleReaderMode }
				};

				if (IsPending(grrRequest))
					return;

				grrCurrentRequest = grrRequest;
				// Not logged in: the request moves from current to pending in state Ready and
				// Login(null) starts the chain that ends in GetTokenCallback replaying it. Nothing
				// is sent now and OnProcessing is not raised.
				if (!IsLoggedIn)
				{
					grrPendingRequest = grrCurrentRequest;
					grrCurrentRequest = null;
					grrPendingRequest.State = GoogleReaderRequestState.Ready;
					Login(null);
					return;
				}

				if (OnProcessing != null)
					OnProcessing(this, new ProcessingEventArgs("GetFeeds"));

				// format feed request url
				sUrl = string.Format(sFeedRequestUrl, DateTime.Now.Ticks);

				hwrRequest = WebRequest.CreateHttp(sUrl);

				lock (hwrRequest)
				{
					hwrRequest.Method = "GET";
					hwrRequest.Headers["Authorization"] = "GoogleLogin auth=" + Auth;
					hwrRequest.Headers[HttpRequestHeader.AcceptEncoding] = "gzip";
					// The mode flag travels as the Tag, and GetFeedsCallback reads it back from
					// the response state.
					GoogleReaderState greaState = new GoogleReaderState { HttpRequest = hwrRequest, Tag = bGoogleReaderMode };
					hwrRequest.BeginGetResponse(new AsyncCallback(GetFeedsCallback), greaState);
					if (hwrRequest != null &&
						hwrRequest.RequestUri != null &&
						hwrRequest.RequestUri.AbsoluteUri != null)
					{
						RdsDebug.Log("Sent " + hwrRequest.RequestUri.AbsoluteUri + "...");
					}
				}
				RdsDebug.Log("GoogleReader.GetFeeds: Complete.");
			}
			catch (Exception ex)
			{
				RdsDebug.Log("GoogleReader.GetFeeds: Exception - " + ex);
			}
		}

		/// <summary>
		/// Attempts to retrieve the feed unread counts.
		/// </summary>
		public void GetUnreadCount()
		{
			GoogleReaderRequest grrRequest = null;
			string sUrl = null;
			try
			{
				RdsDebug.Log("GoogleReader.GetUnreadCount: Running...");
				// No parameters are stored, so a replay through GetPendingRequest calls
				// GetUnreadCount with nothing to check.
				grrRequest = new GoogleReaderRequest
				{
					Type = GoogleReaderRequestType.FeedUnreadCount,
					State = GoogleReaderRequestState.Processing
				};

				if (IsPending(grrRequest))
					return;

				grrCurrentRequest = grrRequest;
				if (!IsLoggedIn)
				{
					grrPendingRequest = grrCurrentRequest;
					grrCurrentRequest = null;
					grrPendingRequest.State = GoogleReaderRequestState.Ready;
					Login(null);
					return;
				}

				if (OnProcessing != null)
					OnProcessing(this, new ProcessingEventArgs("GetUnreadCount"));

				// format feed request url
				sUrl = string.Format(sUnreadCountUrl, DateTime.Now.Ticks);

				hwrRequest = WebRequest.CreateHttp(sUrl);

				lock (hwrRequest)
				{
					hwrRequest.Method = "GET";
					hwrRequest.Headers["Authorization"] = "GoogleLogin auth=" + Auth;
					hwrRequest.Headers[HttpRequestHeader.AcceptEncoding] = "gzip";
					// No Tag is set here; GetUnreadCallback receives it but does not use it.
					GoogleReaderState greaState = new GoogleReaderState { HttpRequest = hwrRequest };
					hwrRequest.BeginGetResponse(new AsyncCallback(GetUnreadCallback), greaState);
					if (hwrRequest != null &&
						hwrRequest.RequestUri != null &&
						hwrRequest.RequestUri.AbsoluteUri != null)
					{
						RdsDebug.Log("Sent " + hwrRequest.RequestUri.AbsoluteUri + "...");
					}
				}
				RdsDebug.Log("GoogleReader.GetUnreadCount: Complete.");
			}
			catch (Exception ex)
			{
				RdsDebug.Log("GoogleReader.GetUnreadCount: Exception - " + ex);
			}
		}

		/// <summary>
		/// Attempts to retrieve the feed items. Optional parameters include
		///     sContinuation and iCount.
		/// </summary>
		public void GetFeedItems(string sFeedPath, string sContinuation, int iCount)
		{
			GoogleReaderRequest grrRequest = null;
			int iMaxCount = -1;
			string sUrl = null;
			string sCont = string.Empty;
			try
			{
				RdsDebug.Log("GoogleReader.GetFeedItems: Running...");
				// Parameters keep path, continuation and count in this order. GetPendingRequest
				// checks the types in the same order before a replay, accepting a null
				// continuation.
				grrRequest = new GoogleReaderRequest
				{
					Type = GoogleReaderRequestType.FeedItemList,
					State = GoogleReaderRequestState.Processing,
					Parameters = new object[] { sFeedPath, sContinuation, iCount }
				};

				if (IsPending(grrRequest))
					return;

				grrCurrentRequest = grrRequest;

				// ?continuation token
				if (!string.IsNullOrEmpty(sContinuation))
					sCont = string.Format("&c={0}", sContinuation);

				// ?number of itmes to retrieve
				iMaxCount = iCount;
				// A count of zero or less becomes 15, so GetFeedItems(path, null, 0) asks for 15
				// items.
				if (iMaxCount <= 0)
					iMaxCount = 15;

				// format request url
				sUrl = string.Format(
					sFeedItemList,
					Uri.EscapeDataString(sFeedPath),
					Parsing.DateTimeToUnixtime(DateTime.Now.AddDays(-365)),
					iMaxCount,
					sCont,
					DateTime.Now.Ticks);
				// The private overload performs the login check and the sending. The
				// GoogleReaderFeedItemRequest comes back as Tag in OnFeedItemsReceived,
				// identifying the stream path and continuation of the page.
				GetFeedItems(sUrl, new GoogleReaderFeedItemRequest
				{
					Path = sFeedPath,
					Continuation = sContinuation
				});

				RdsDebug.Log("GoogleReader.GetFeedItems: Complete.");
			}
			catch (Exception ex)
			{
				RdsDebug.Log("GoogleReader.GetFeedItems: Exception - " + ex);
			}
		}

		/// <summary>
		/// Fetches items of a state stream under user/-/state/com.google/, optionally excluding
		/// items that carry a second state. It follows the same duplicate, count and continuation
		/// rules as GetFeedItems and sends through the same private overload.
		/// </summary>
		public void GetTagFeedItems(
			string sStream, string sExclude, string sContinuation, int iCount)
		{
			GoogleReaderRequest grrRequest = null;
			int iMaxCount = -1;
			string sUrl = null;
			string sCont = string.Empty;
			string sEx = string.Empty;
			string sPath = string.Empty;
			try
			{
				RdsDebug.Log("GoogleReader.GetTagFeedItems: Running...");
				grrRequest = new GoogleReaderRequest
				{
					Type = GoogleReaderRequestType.TagFeedItemList,
					State = GoogleReaderRequestState.Processing,
					Parameters = new object[] { sStream, sExclude, sContinuation, iCount }
				};

				if (IsPending(grrRequest))
					return;

				grrCurrentRequest = grrRequest;

				// ?continuation token
				if (!string.IsNullOrEmpty(sContinuation))
					sCont = string.Format("&c={0}", sContinuation);

				// ?number of itmes to retrieve
				iMaxCount = iCount;
				if (iMaxCount <= 0)
					iMaxCount = 15;

				// With sStream "starred" and sExclude "read", sPath becomes "starred,read" and the
				// URL gains "&xt=user/-/state/com.google/read". The combined path only goes into
				// the Tag, so pages with different exclusions are told apart in
				// OnFeedItemsReceived.
				sPath = sStream;
				if (!string.IsNullOrEmpty(sExclude))
				{
					sPath += ("," + sExclude);
					sEx = string.Format("&xt=user/-/state/com.google/{0}", sExclude);
				}

				// format request url
				sUrl = string.Format(
					sTagFeedItemList,
					sStream,
					iMaxCount,
					sCont,
					sEx,
					DateTime.Now.Ticks);
				GetFeedItems(sUrl, new GoogleReaderFeedItemRequest
				{
					Path = sPath,
					Continuation = sContinuation
				});
				RdsDebug.Log("GoogleReader.GetTagFeedItems: Complete.");
			}
			catch (Exception ex)
			{
				RdsDebug.Log("GoogleReader.GetTagFeedItems: Exception - " + ex);
			}
		}


		/// <summary>
		/// Shared sender for both item queries. The caller has already made its request current and
		/// built the full URL, so this overload only checks sign-in, raises OnProcessing and sends.
		/// When not logged in it parks grrCurrentRequest, which the caller set just before.
		/// </summary>
		private void GetFeedItems(string sUrl, object oTag)
		{
			try
			{
				RdsDebug.Log("GoogleReader.GetFeedItems: Running...");

				if (!IsLoggedIn)
				{
					grrPendingRequest = grrCurrentRequest;
					grrCurrentRequest = null;
					grrPendingRequest.State = GoogleReaderRequestState.Ready;
					Login(null);
					return;
				}

				if (OnProcessing != null)
					OnProcessing(this, new ProcessingEventArgs("GetFeedItems"));

				hwrRequest = WebRequest.CreateHttp(sUrl);

				lock (hwrRequest)
				{
					hwrRequest.Method = "GET";
					hwrRequest.Headers["Authorization"] = "GoogleLogin auth=" + Auth;
					hwrRequest.Headers[HttpRequestHeader.AcceptEncoding] = "gzip";
					GoogleReaderState greaState = new GoogleReaderState
					{
						HttpRequest = hwrRequest,
						Tag = oTag
					};
					hwrRequest.BeginGetResponse(new AsyncCallback(GetFeedItemsCallback), greaState);
					if (hwrRequest != null &&
						hwrRequest.RequestUri != null &&
						hwrRequest.RequestUri.AbsoluteUri != null)
					{
						RdsDebug.Log("Sent " + hwrRequest.RequestUri.AbsoluteUri + "...");
					}
				}
				RdsDebug.Log("GoogleReader.GetFeedItems: Complete.");
			}
			catch (Exception ex)
			{
				RdsDebug.Log("GoogleReader.GetFeedItems: Exception - " + ex);
			}
		}

		/// <summary>
		/// Attempts to subscribe a feed to the users Google Reader list.
		/// </summary>
		public void AddFeed(string sTitle, string sFeedUrl, string sLabel)
		{
			// subscribe keeps the URL exactly as given, and bAdd true turns a label into an "a"
			// add fragment.
			EditFeed("subscribe", sTitle, sFeedUrl, sLabel, true);
		}

		/// <summary>
		/// Attempts to unsubscribe a feed from the users Google Reader list.
		/// </summary>
		public void RemoveFeed(string sFeedUrl)
		{
			// unsubscribe sends no title or label; EditFeed adds the "feed/" prefix when the URL
			// lacks it.
			EditFeed("unsubscribe", null, sFeedUrl, null, false);
		}

		/// <summary>
		/// Attempts to edit a feed in the users Google Reader list.
		/// </summary>
		public void EditFeed(string sTitle, string sFeedUrl)
		{
			// Renames only: the title is sent and no label fragment, since the label is null.
			EditFeed("edit", sTitle, sFeedUrl, null, false);
		}

		/// <summary>
		/// Attempts to edit a feed in the users Google Reader list.
		/// </summary>
		public void EditFeed(string sTitle, string sFeedUrl, string sLabel)
		{
			EditFeed("edit", sTitle, sFeedUrl, sLabel, true);
		}

		/// <summary>
		/// Parameters hold URL, action, title, label and flag in that order, which differs from
		/// this method's argument order; GetPendingRequest maps them back when replaying.
		/// </summary>
		private void EditFeed(string sAction, string sTitle, string sFeedUrl, string sLabel, bool bAdd)
		{
			GoogleReaderRequest grrRequest = null;
			string sData = null;
			string sLb = null;
			string sTi = null;
			try
			{
				RdsDebug.Log("GoogleReader.EditFeed: Running...");

				grrRequest = new GoogleReaderRequest
				{
					Type = GoogleReaderRequestType.EditFeed,
					State = GoogleReaderRequestState.Processing,
					Parameters = new object[] { sFeedUrl, sAction, sTitle, sLabel, bAdd }
				};

				if (IsPending(grrRequest))
					return;

				grrCurrentRequest = grrRequest;
				if (!IsLoggedIn)
				{
					grrPendingRequest = grrCurrentRequest;
					grrCurrentRequest = null;
					grrPendingRequest.State = GoogleReaderRequestState.Ready;
					Login(null);
					return;
				}

				if (OnProcessing != null)
					OnProcessing(this, new ProcessingEventArgs("EditFeed"));

				hwrRequest = WebRequest.CreateHttp(sEditFeedUrl);

				lock (hwrRequest)
				{
					hwrRequest.Method = "POST";
					hwrRequest.Headers["Authorization"] = "GoogleLogin auth=" + Auth;
					hwrRequest.Headers[HttpRequestHeader.AcceptEncoding] = "gzip";
					// Label example: "News" with bAdd true gives "&a=user/-/label/News", with bAdd
					// false "&r=user/-/label/News". A title becomes "&t=" followed by the escaped
					// title.
					sLb = string.Empty;
					if (!string.IsNullOrEmpty(sLabel))
						sLb = string.Format("&{0}=user/-/label/{1}", bAdd ? "a" : "r", Uri.EscapeDataString(sLabel));

					sTi = string.Empty;
					if (!string.IsNullOrEmpty(sTitle))
						sTi = string.Format("&t={0}", Uri.EscapeDataString(sTitle));

					// For every action but subscribe the stream id must carry the "feed/" prefix,
					// so a bare address gets it and an already prefixed one is left alone. The id
					// goes into the body unescaped.
					if (sAction != "subscribe" && !sFeedUrl.StartsWith("feed/"))
						sFeedUrl = "feed/" + sFeedUrl;
						
					sData = string.Format(
						sEditFeedPostData,
						sFeedUrl,
						sAction,
						sTi,
						sLb,
						Token);
					hwrRequest.ContentType = "application/x-www-form-urlencoded";
					// The form body travels in Tag. The request stream is opened asynchronously,
					// and EditFeedStreamCallback writes the body and then asks for the response.
					GoogleReaderState greaState = new GoogleReaderState
					{
						HttpRequest = hwrRequest,
						Tag = sData
					};
					hwrRequest.BeginGetRequestStream(new AsyncCallback(EditFeedStreamCallback), greaState);
					if (hwrRequest != null &&
						hwrRequest.RequestUri != null &&
						hwrRequest.RequestUri.AbsoluteUri != null)
					{
						RdsDebug.Log("Sent " + hwrRequest.RequestUri.AbsoluteUri + "...");
					}
				}
				RdsDebug.Log("GoogleReader.EditFeed: Complete.");
			}
			catch (Exception ex)
			{
				RdsDebug.Log("GoogleReader.EditFeed: Exception - " + ex);
			}
		}

		/// <summary>
		/// Attempts to tag an item.
		/// </summary>
		public void TagItem(FeedItem fiItem, string sTag, bool bAdd)
		{
			GoogleReaderRequest grrRequest = null;
			string sData = null;
			try
			{
				RdsDebug.Log("GoogleReader.TagItem: Running...");

				// Parameters keep item, tag name and flag so the call can be replayed after
				// sign-in.
				grrRequest = new GoogleReaderRequest
				{
					Type = GoogleReaderRequestType.FeedItemTag,
					State = GoogleReaderRequestState.Processing,
					Parameters = new object[] { fiItem, sTag, bAdd }
				};

				if (IsPending(grrRequest))
					return;

				grrCurrentRequest = grrRequest;
				if (!IsLoggedIn)
				{
					grrPendingRequest = grrCurrentRequest;
					grrCurrentRequest = null;
					grrPendingRequest.State = GoogleReaderRequestState.Ready;
					Login(null);
					return;
				}

				if (OnProcessing != null)
					OnProcessing(this, new ProcessingEventArgs("TagItem"));

				hwrRequest = WebRequest.CreateHttp(sTagItemUrl);

				lock (hwrRequest)
				{
					hwrRequest.Method = "POST";
					hwrRequest.Headers["Authorization"] = "GoogleLogin auth=" + Auth;
					// The tag name is appended to user/-/state/com.google/ before escaping, so
					// sTag "starred" gives user%2F-%2Fstate%2Fcom.google%2Fstarred. The feed
					// stream is escaped too; the item identifier is used as it is.
					sData = string.Format(
						sTagItemPostData,
						bAdd ? "a" : "r",
						Uri.EscapeDataString("user/-/state/com.google/" + sTag),
						Uri.EscapeDataString(fiItem.FeedUrl),
						fiItem.Identifier,
						Token);
					hwrRequest.ContentType = "application/x-www-form-urlencoded";
					hwrRequest.Headers[HttpRequestHeader.AcceptEncoding] = "gzip";
					GoogleReaderState greaState = new GoogleReaderState
					{
						HttpRequest = hwrRequest,
						Tag = sData
					};
					hwrRequest.BeginGetRequestStream(new AsyncCallback(TagItemStreamCallback), greaState);
					if (hwrRequest != null &&
						hwrRequest.RequestUri != null &&
						hwrRequest.RequestUri.AbsoluteUri != null)
					{
						RdsDebug.Log("Sent " + hwrRequest.RequestUri.AbsoluteUri + "...");
					}
				}
				RdsDebug.Log("GoogleReader.TagItem: Complete.");
			}
			catch (Exception ex)
			{
				RdsDebug.Log("GoogleReader.TagItem: Exception - " + ex);
			}
		}

	
		/// <summary>
		/// Attempts to marl feed items with certain tag as read.
		/// </summary>
		public void MarkAllRead(string sStatus, DateTime dtBefore)
		{
			GoogleReaderRequest grrRequest = null;
			string sData = null;
			try
			{
				RdsDebug.Log("GoogleReader.MarkAllRead: Running...");

				grrRequest = new GoogleReaderRequest
				{
					Type = GoogleReaderRequestType.MarkAllRead,
					State = GoogleReaderRequestState.Processing,
					Parameters = new object[] { sStatus, dtBefore }
				};

				if (IsPending(grrRequest))
					return;

				grrCurrentRequest = grrRequest;
				if (!IsLoggedIn)
				{
					grrPendingRequest = grrCurrentRequest;
					grrCurrentRequest = null;
					grrPendingRequest.State = GoogleReaderRequestState.Ready;
					Login(null);
					return;
				}

				if (OnProcessing != null)
					OnProcessing(this, new ProcessingEventArgs("MarkAllRead"));

				hwrRequest = WebRequest.CreateHttp(sMarkAllReadUrl);

				lock (hwrRequest)
				{
					hwrRequest.Method = "POST";
					hwrRequest.Headers["Authorization"] = "GoogleLogin auth=" + Auth;

					// Stream forms: "label/News" becomes "user/-/label/News", a value starting
					// with "feed/" stays as given, and any other value such as "reading-list"
					// becomes "user/-/state/com.google/reading-list".
					if (sStatus.StartsWith("label/"))
						sStatus = "user/-/" + sStatus;
					else if (!sStatus.StartsWith("feed/"))
						sStatus = "user/-/state/com.google/" + sStatus;

					// ts is the cutoff in microseconds, Unix seconds times 1,000,000, so a cutoff
					// 1,500,000,000 seconds after the epoch is sent as 1,500,000,000,000,000. The
					// 1000000L literal keeps the product in long arithmetic.
					sData = string.Format(
						sMarkAllReadPostData,
						Uri.EscapeDataString(sStatus),
						Parsing.DateTimeToUnixtime(dtBefore) * 1000000L,
						Token);
					hwrRequest.ContentType = "application/x-www-form-urlencoded";
					hwrRequest.Headers[HttpRequestHeader.AcceptEncoding] = "gzip";
					GoogleReaderState greaState = new GoogleReaderState
					{
						HttpRequest = hwrRequest,
						Tag = sData
					};
					hwrRequest.BeginGetRequestStream(new AsyncCallback(MarkAllReadStreamCallback), greaState);
					if (hwrRequest != null &&
						hwrRequest.RequestUri != null &&
						hwrRequest.RequestUri.AbsoluteUri != null)
					{
						RdsDebug.Log("Sent " + hwrRequest.RequestUri.AbsoluteUri + "...");
					}
				}
				RdsDebug.Log("GoogleReader.MarkAllRead: Complete.");
			}
			catch (Exception ex)
			{
				RdsDebug.Log("GoogleReader.MarkAllRead: Exception - " + ex);
			}
		}

		/// <summary>
		/// Aborts currently executing request.
		/// </summary>
		public void AbortRequest()
		{
			try
			{
				RdsDebug.Log("GoogleReader.AbortRequest: Running...");

				// Both records are cleared first, so nothing is replayed after sign-in. When the
				// aborted request reaches a response callback, GetResponse resets hwrRequest and
				// returns -999, which that callback reports as a failure.
				grrCurrentRequest = null;
				grrPendingRequest = null;

				// abort any web request in process
				if (hwrRequest != null)
				{
					// Locks the same object the senders lock while they configure and start the
					// request, so Abort does not run in the middle of that setup.
					lock(hwrRequest)
					{
						hwrRequest.Abort();
					}
				}

				RdsDebug.Log("GoogleReader.AbortRequest: Complete.");
			}
			catch (Exception ex)
			{
				RdsDebug.Log("GoogleReader.AbortRequest: Exception - " + ex);
			}
		}


		/// <summary>
		/// Callback
		/// </summary>
		private void LoginCallback(IAsyncResult iarResult)
		{
			GoogleReaderEventArgs greaArgs = null;
			Exception exError = null;
			string sContent = null;
			try
			{
				RdsDebug.Log("GoogleReader.LoginCallback: Running...");
				// Login treats only negative results as failure. A failure raises OnLoggedIn with
				// LoginFailed set and the reply body as Return, routes the same arguments to the
				// parked request's event and reports "Login" to OnProcessComplete.
				if (GetResponse(iarResult, out sContent, out exError) < 0)
				{
					if (!string.IsNullOrEmpty(sContent))
						RdsDebug.Log("GoogleReader.LoginCallback: Error received. - " + sContent);
					else
						RdsDebug.Log("GoogleReader.LoginCallback: Error received.");

					greaArgs = new GoogleReaderEventArgs
					{
						Success = false,
						LoginFailed = true,
						Error = exError,
						Return = sContent,
						Tag = ((GoogleReaderState)iarResult.AsyncState).Tag
					};

					if (OnLoggedIn != null)
						OnLoggedIn(this, greaArgs);

					PendingRequestCallback(greaArgs);

					if (OnProcessComplete != null)
						OnProcessComplete(this, new ProcessingEventArgs("Login"));

					return;
				}

				// The reply is read as lines of name=value pairs and only the Auth line is used.
				// Splitting on "=" with empty entries removed must give exactly two parts, so a
				// line whose value itself contains "=" is not taken.
				string[] sLines = sContent.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);

				string[] sNameValue;
				foreach (string sLine in sLines)
				{
					sNameValue = sLine.Split(new string[] { "=" }, StringSplitOptions.RemoveEmptyEntries);
					if (sNameValue.Length == 2 && sNameValue[0] == "Auth")
					{
						Auth = sNameValue[1];
						break;
					}
				}

				// A reply without an Auth line raises a failed OnLoggedIn here, yet GetToken is
				// still called; with Auth empty it raises a second failure and hands that one to
				// the parked request.
				if (string.IsNullOrEmpty(Auth))
				{
					if (OnLoggedIn != null)
						OnLoggedIn(this, new GoogleReaderEventArgs
						{
							Success = false,
							Error = new WebException("SID not found."),
							Tag = ((GoogleReaderState)iarResult.AsyncState).Tag
						});
				}

				// The Login tag is passed on, so the final OnLoggedIn from GetTokenCallback
				// carries it.
				GetToken(((GoogleReaderState)iarResult.AsyncState).Tag);

				RdsDebug.Log("GoogleReader.LoginCallback: Complete.");
			}
			catch (Exception ex)
			{
				RdsDebug.Log("GoogleReader.LoginCallback: Exception - " + ex);
			}
		}

		/// <summary>
		/// Last step of sign-in. On success it stores Token, raises OnLoggedIn with the Login tag
		/// and replays any parked request; on failure it reports to OnLoggedIn and to the parked
		/// request's event. OnProcessComplete reports "Login" in both cases.
		/// </summary>
		private void GetTokenCallback(IAsyncResult iarResult)
		{
			GoogleReaderEventArgs greaArgs = null;
			Exception exError = null;
			string sContent = null;
			try
			{
				RdsDebug.Log("GoogleReader.GetTokenCallback: Running...");
				// Unlike LoginCallback, a 0 result counts as a failure here as well.
				if (GetResponse(iarResult, out sContent, out exError) <= 0)
				{
					greaArgs = new GoogleReaderEventArgs
					{
						Success = false,
						Error = exError,
						Tag = ((GoogleReaderState)iarResult.AsyncState).Tag
					};
					if (OnLoggedIn != null)
						OnLoggedIn(this, greaArgs);

					PendingRequestCallback(greaArgs);

					if (OnProcessComplete != null)
						OnProcessComplete(this, new ProcessingEventArgs("Login"));

					return;
				}

				// The token is stored without the line end that a plain-text body is read with.
				Token = sContent.Trim();
				if (OnLoggedIn != null)
				{
					OnLoggedIn(this, new GoogleReaderEventArgs
					{
						Success = true,
						Error = null,
						Tag = ((GoogleReaderState)iarResult.AsyncState).Tag
					});
				}
				// The queued request is replayed whether or not an OnLoggedIn handler is attached.
				GetPendingRequest();

				if (OnProcessComplete != null)
					OnProcessComplete(this, new ProcessingEventArgs("Login"));

				RdsDebug.Log("GoogleReader.GetTokenCallback: Complete.");
			}
			catch (Exception ex)
			{
				RdsDebug.Log("GoogleReader.GetTokenCallback: Exception - " + ex);
			}
		}

		private void GetFeedsCallback(IAsyncResult iarResult)
		{
			Exception exError = null;
			int iParsed = -1;
			string sContent = null;
			List<Feed> flFeeds = null;
			object oTag = null;

			try
			{
				RdsDebug.Log("GoogleReader.GetFeedsCallback: Running...");
				iParsed = GetResponse(iarResult, out sContent, out exError, out oTag);
				// A result of 0 means GetResponse parked this request and started a new sign-in,
				// so nothing is reported now and the replay raises the events later. Other
				// failures raise OnFeedsReceived with a new WebException, without setting Success
				// or Tag.
				if (iParsed <= 0)
				{
					if (iParsed != 0)
					{
						if (OnFeedsReceived != null)
							OnFeedsReceived(this, new GoogleReaderEventArgs
							{
								Error = new WebException("Failed to load feeds.")
							});

						if (OnProcessComplete != null)
							OnProcessComplete(this, new ProcessingEventArgs("GetFeeds"));
					}
					return;
				}

				// The mode flag comes back as Tag; anything other than a bool counts as false.
				bool bGoogleReaderMode = false;
				if (oTag is bool)
					bGoogleReaderMode = (bool)oTag;

				// In the default mode parsing runs on a thread-pool thread, so OnFeedsReceived and
				// OnProcessComplete fire there after this callback has returned. With
				// bGoogleReaderMode true they fire on the callback's own thread.
				if (bGoogleReaderMode == false)
				{
					ThreadPool.QueueUserWorkItem((oState) =>
							{
								ParseFeedList(sContent, bGoogleReaderMode, out flFeeds);

								if (OnFeedsReceived != null)
									OnFeedsReceived(this, new GoogleReaderEventArgs
									{
										Error = null,
										Success = true,
										Return = flFeeds
									});

								if (OnProcessComplete != null)
									OnProcessComplete(this, new ProcessingEventArgs("GetFeeds"));
							});
				}
				else
				{ ParseFeedList(sContent, bGoogleReaderMode, out flFeeds);

					if (OnFeedsReceived != null)
						OnFeedsReceived(this, new GoogleReaderEventArgs
						{
							Error = null,
							Success = true,
							Return = flFeeds
						});

					if (OnProcessComplete != null)
						OnProcessComplete(this, new ProcessingEventArgs("GetFeeds"));
				}

				RdsDebug.Log("GoogleReader.GetFeedsCallback: Complete.");
			}
			catch (Exception ex)
			{
				RdsDebug.Log("GoogleReader.GetFeedsCallback: Exception - " + ex);
			}
		}

		private void GetUnreadCallback(IAsyncResult iarResult)
		{
			Exception exError = null;
			int iParsed = -1;
			string sContent = null;
			List<FeedCount> fclFeedCounts = null;
			object oTag = null;

			try
			{
				RdsDebug.Log("GoogleReader.GetUnreadCallback: GetUnreadCallback...");
				iParsed = GetResponse(iarResult, out sContent, out exError, out oTag);
				// Same result rule as the other callbacks: 0 stays silent because the request is
				// being replayed after sign-in.
				if (iParsed <= 0)
				{
					if (iParsed != 0)
					{
						if (OnCountsReceived != null)
							OnCountsReceived(this, new GoogleReaderEventArgs
							{
								Error = new WebException("Failed to load unread counts.")
							});

						if (OnProcessComplete != null)
							OnProcessComplete(this, new ProcessingEventArgs("GetUnreadCount"));
					}
					return;
				}

				// ParseUnreadCount keeps only entries with an id and a positive count. Its return
				// value is not used, since the list itself is passed on as Return.
				ParseUnreadCount(sContent, out fclFeedCounts);

				if (OnCountsReceived != null)
					OnCountsReceived(this, new GoogleReaderEventArgs
					{
						Error = null,
						Success = true,
						Return = fclFeedCounts
					});

				if (OnProcessComplete != null)
					OnProcessComplete(this, new ProcessingEventArgs("GetUnreadCount"));

				RdsDebug.Log("GoogleReader.GetUnreadCallback: Complete.");
			}
			catch (Exception ex)
			{
				RdsDebug.Log("GoogleReader.GetUnreadCallback: Exception - " + ex);
			}
		}

		private void GetFeedItemsCallback(IAsyncResult iarResult)
		{
			Exception exError = null;
			int iParsed = -1;
			string sContent = null;
			List<FeedItem> fclFeedItems = null;
			FeedItem fiItem = null;
			object oItems = null;
			object oValue = null;
			object oTag = null;
			Dictionary<string, object> dicResponse = null;
			Dictionary<string, object> dicItem = null;
			Dictionary<string, object> dicValue = null;
			List<object> lItems = null;
			List<object> lValues = null;

			try
			{
				RdsDebug.Log("GoogleReader.GetFeedItemsCallback: Running...");
				iParsed = GetResponse(iarResult, out sContent, out exError, out oTag);
				if (iParsed <= 0)
				{
					if (iParsed != 0)
					{
						// The failure event carries the request's Tag, so the failed page can be
						// matched to its stream and continuation.
						if (OnFeedItemsReceived != null)
							OnFeedItemsReceived(this, new GoogleReaderEventArgs { Error = exError, Tag = oTag });

						if (OnProcessComplete != null)
							OnProcessComplete(this, new ProcessingEventArgs("GetFeedItems"));
					}
					return;
				}
				// The reply is JSON: a top object with an items array and optionally a
				// continuation string. If the body does not decode to an object, the event still
				// fires with an empty list.
				dicResponse = JSON.JsonDecode(sContent) as Dictionary<string, object>;
				fclFeedItems = new List<FeedItem>();
				if (dicResponse != null)
				{
					// parse items first
					if (dicResponse.TryGetValue("items", out oItems))
					{
						lItems = oItems as List<object>;
						if (lItems != null)
						{
							foreach (object oItem in lItems)
							{
								dicItem = oItem as Dictionary<string, object>;
								if (dicItem != null)
								{
									fiItem = new FeedItem();
									if (dicItem.TryGetValue("id", out oValue))
										fiItem.Identifier = oValue as string;
									// The title is read twice; the later read, with markup
									// stripped, replaces this one.
									if (dicItem.TryGetValue("title", out oValue))
										fiItem.Title = oValue as string;
									long lPubDate;
									// crawlTimeMsec arrives as a string of milliseconds since the
									// epoch. A non-string or unparsable value leaves PubDate
									// unset.
									if (dicItem.TryGetValue("crawlTimeMsec", out oValue))
									{
										if (oValue is string && long.TryParse((string)oValue, out lPubDate))
										{
											fiItem.PubDate = Parsing.UnixtimeMsToDateTime(lPubDate);
										}
									}
									if (dicItem.TryGetValue("title", out oValue))
									{
										fiItem.Title = Parsing.StripMarkup(oValue as string, false);
									}
									// Each category is matched by its suffix, so the user part in
									// front of state/com.google/ does not matter. The read,
									// starred, broadcast and like states set the four flags.
									if (dicItem.TryGetValue("categories", out oValue))
									{
										lValues = oValue as List<object>;
										foreach (string sCategory in lValues)
										{
											if (sCategory.EndsWith("state/com.google/read"))
											{
												fiItem.IsRead = true;
											}
											if (sCategory.EndsWith("state/com.google/starred"))
											{
												fiItem.IsStarred = true;
											}
											if (sCategory.EndsWith("state/com.google/broadcast"))
											{
												fiItem.IsShared = true;
											}
											if (sCategory.EndsWith("state/com.google/like"))
											{
												fiItem.IsLiked = true;
											}
										}
									}
									// Only the first alternate entry that has an href supplies the
									// link.
									if (dicItem.TryGetValue("alternate", out oValue))
									{
										lValues = oValue as List<object>;
										if (lValues != null)
										{
											foreach (object oLink in lValues)
											{
												dicValue = oLink as Dictionary<string, object>;
												if (dicValue != null && dicValue.TryGetValue("href", out oValue))
												{
													fiItem.Link = oValue as string;
													break;
												}
											}
										}
									}
									// origin supplies the feed stream id, later sent by TagItem as
									// the item's FeedUrl, and the feed's title.
									if (dicItem.TryGetValue("origin", out oValue))
									{
										dicValue = oValue as Dictionary<string, object>;
										if (dicValue != null)
										{
											if (dicValue.TryGetValue("streamId", out oValue))
												fiItem.FeedUrl = oValue as string;
											if (dicValue.TryGetValue("title", out oValue))
												fiItem.FeedTitle = oValue as string;
										}
									}
									if (dicItem.TryGetValue("summary", out oValue))
									{
										dicValue = oValue as Dictionary<string, object>;
										if (dicValue != null && dicValue.TryGetValue("content", out oValue))
											fiItem.Summary = oValue as string;
									}
									// content is read after summary, so when both exist the
									// content text replaces the summary.
									if (dicItem.TryGetValue("content", out oValue))
									{
										dicValue = oValue as Dictionary<string, object>;
										if (dicValue != null && dicValue.TryGetValue("content", out oValue))
											fiItem.Summary = oValue as string;
									}
									// Items with neither title nor summary are dropped. A missing
									// title is taken from the first 20 characters of the stripped
									// summary, so a 7-character summary gives a 7-character title;
									// a missing summary becomes a link to the item.
									if (!(string.IsNullOrEmpty(fiItem.Title) &&
										  string.IsNullOrEmpty(fiItem.Summary)))
									{
										if (string.IsNullOrEmpty(fiItem.Title) && !string.IsNullOrEmpty(fiItem.Summary))
										{
											string sStripped = Parsing.StripMarkup(fiItem.Summary, false);
											fiItem.Title = sStripped.Substring(0, Math.Min(20, sStripped.Length));
										}

										if(string.IsNullOrEmpty(fiItem.Summary) && !string.IsNullOrEmpty(fiItem.Link))
										{
											fiItem.Summary = string.Format("<a href=\"{0}\">{0}</a>", fiItem.Link);
										}
										// Entities are decoded only after the fallbacks are filled
										// in, and EncodeUnicode is applied to the summary alone.
										fiItem.Summary = System.Net.HttpUtility.HtmlDecode(fiItem.Summary);
										fiItem.Title = System.Net.HttpUtility.HtmlDecode(fiItem.Title);
										fiItem.Summary = Parsing.EncodeUnicode(fiItem.Summary);
										fiItem.DownloadDate = DateTime.UtcNow;
										fclFeedItems.Add(fiItem);
									}
								}
							}
						}
					}

					// add continuation token as fake feed item
					if (dicResponse.TryGetValue("continuation", out oValue))
					{
						fiItem = new FeedItem();
						// this is so this item will be sorted last if multiple continuation
						// gets created
						fiItem.PubDate = DateTime.MinValue + TimeSpan.FromSeconds(1);
						// Only PubDate and Continuation are set on this extra item. Its
						// Continuation value is what GetFeedItems and GetTagFeedItems accept as
						// sContinuation.
						fiItem.Continuation = oValue as string;
						fclFeedItems.Add(fiItem);
					}
				}

				// Success is reported even when nothing was parsed, with an empty list as Return.
				if (OnFeedItemsReceived != null)
					OnFeedItemsReceived(this, new GoogleReaderEventArgs
					{
						Error = null,
						Success = true,
						Return = fclFeedItems,
						Tag = oTag
					});

				if (OnProcessComplete != null)
					OnProcessComplete(this, new ProcessingEventArgs("GetFeedItems"));

				RdsDebug.Log("GoogleReader.GetFeedItemsCallback: Complete.");
			}
			catch (Exception ex)
			{
				RdsDebug.Log("GoogleReader.GetFeedItemsCallback: Exception - " + ex);
			}
		}

		/// <summary>
		/// Second step of a POST: ends the request-stream call, writes the form body from Tag as
		/// UTF-8, closes the stream and only then asks for the response, handing the same state to
		/// EditFeedCallback.
		/// </summary>
		private void EditFeedStreamCallback(IAsyncResult iarResult)
		{
			GoogleReaderState greaState = null;
			string sData = null;
			Stream sReqStream = null;
			byte[] bBytes = null;

			try
			{
				RdsDebug.Log("GoogleReader.EditFeedStreamCallback: Running...");
				greaState = iarResult.AsyncState as GoogleReaderState;
				// These early failures raise OnEditFeedComplete but not OnProcessComplete, and
				// GetResponse is never reached, so hwrRequest stays set.
				if (greaState == null)
				{
					if (OnEditFeedComplete != null)
						OnEditFeedComplete(this, new GoogleReaderEventArgs 
						{ 
							Error = new WebException("Failed to edit feed.") 
						});
					return;
				}

				sData = greaState.Tag as string;
				if (string.IsNullOrEmpty(sData))
				{
					if (OnEditFeedComplete != null)
						OnEditFeedComplete(this, new GoogleReaderEventArgs 
						{ 
							Error = new WebException("Failed to edit feed.") 
						});
					return;
				}

				// An exception here, for instance from EndGetRequestStream after an abort, is only
				// logged: no event is raised.
				sReqStream = greaState.HttpRequest.EndGetRequestStream(iarResult);
				bBytes = Encoding.UTF8.GetBytes(sData);
				sReqStream.Write(bBytes, 0, bBytes.Length);
				sReqStream.Close();
				// begin sending request
				greaState.HttpRequest.BeginGetResponse(new AsyncCallback(EditFeedCallback), iarResult.AsyncState);
				RdsDebug.Log("Sent Post Data.");

				RdsDebug.Log("GoogleReader.EditFeedStreamCallback: Complete.");
			}
			catch (Exception ex)
			{
				RdsDebug.Log("GoogleReader.EditFeedStreamCallback: Exception - " + ex);
			}
		}

		private void EditFeedCallback(IAsyncResult iarResult)
		{
			Exception exError = null;
			int iParsed = -1;

			try
			{
				RdsDebug.Log("GoogleReader.EditFeedCallback: Running...");
				string sContent;
				object oTag;
				iParsed = GetResponse(iarResult, out sContent, out exError, out oTag);
				// The body of a successful edit is not examined; any result of 1 counts as
				// success.
				if (iParsed <= 0)
				{
					if (iParsed != 0)
					{
						if (OnEditFeedComplete != null)
							OnEditFeedComplete(this, new GoogleReaderEventArgs 
							{ 
								Error = exError,
								Tag = oTag
							});

						if (OnProcessComplete != null)
							OnProcessComplete(this, new ProcessingEventArgs("EditFeed"));
					}
					return;
				}

				// Tag here is the form body that EditFeed posted, since that is what the sender
				// stored in GoogleReaderState.
				if (OnEditFeedComplete != null)
					OnEditFeedComplete(this, new GoogleReaderEventArgs 
					{ 
						Error = null,
						Success = true,
						Tag = oTag
					});

				if (OnProcessComplete != null)
					OnProcessComplete(this, new ProcessingEventArgs("EditFeed"));

				RdsDebug.Log("GoogleReader.EditFeedCallback: Complete.");
			}
			catch (Exception ex)
			{
				RdsDebug.Log("GoogleReader.EditFeedCallback: Exception - " + ex);
			}
		}

		/// <summary>
		/// Same write-then-respond sequence as EditFeedStreamCallback, reporting through
		/// OnFeedItemTagged.
		/// </summary>
		private void TagItemStreamCallback(IAsyncResult iarResult)
		{
			GoogleReaderState greaState = null;
			string sData = null;
			Stream sReqStream = null;
			byte[] bBytes = null;

			try
			{
				RdsDebug.Log("GoogleReader.TagItemStreamCallback: Running...");
				greaState = iarResult.AsyncState as GoogleReaderState;
				if (greaState == null)
				{
					if (OnFeedItemTagged != null)
						OnFeedItemTagged(this, new GoogleReaderEventArgs 
						{ 
							Error = new WebException("Failed to tag item.") 
						});
					return;
				}

				sData = greaState.Tag as string;
				if (string.IsNullOrEmpty(sData))
				{
					if (OnFeedItemTagged != null)
						OnFeedItemTagged(this, new GoogleReaderEventArgs 
						{ 
							Error = new WebException("Failed to tag item.") 
						});
					return;
				}

				sReqStream = greaState.HttpRequest.EndGetRequestStream(iarResult);
				bBytes = Encoding.UTF8.GetBytes(sData);
				sReqStream.Write(bBytes, 0, bBytes.Length);
				sReqStream.Close();
				// begin sending request
				greaState.HttpRequest.BeginGetResponse(new AsyncCallback(TagItemCallback), iarResult.AsyncState);
				RdsDebug.Log("Sent Post Data.");

				RdsDebug.Log("GoogleReader.TagItemStreamCallback: Complete.");
			}
			catch (Exception ex)
			{
				RdsDebug.Log("GoogleReader.TagItemStreamCallback: Exception - " + ex);
			}
		}

		private void TagItemCallback(IAsyncResult iarResult)
		{
			Exception exError = null;
			int iParsed = -1;

			try
			{
				RdsDebug.Log("GoogleReader.TagItemCallback: Running...");
				string sContent;
				object oTag;
				iParsed = GetResponse(iarResult, out sContent, out exError, out oTag);
				if (iParsed <= 0)
				{
					if (iParsed != 0)
					{
						if (OnFeedItemTagged != null)
							OnFeedItemTagged(this, new GoogleReaderEventArgs 
							{ 
								Error = exError, 
								Tag = oTag 
							});

						if (OnProcessComplete != null)
							OnProcessComplete(this, new ProcessingEventArgs("TagItem"));
					}
					return;
				}

				// As with edits, the Tag returned is the posted form body, not the FeedItem passed
				// to TagItem.
				if (OnFeedItemTagged != null)
					OnFeedItemTagged(this, new GoogleReaderEventArgs 
					{ 
						Error = null, 
						Success = true,
						Tag = oTag
					});

				if (OnProcessComplete != null)
					OnProcessComplete(this, new ProcessingEventArgs("TagItem"));

				RdsDebug.Log("GoogleReader.TagItemCallback: Complete.");
			}
			catch (Exception ex)
			{
				RdsDebug.Log("GoogleReader.TagItemCallback: Exception - " + ex);
			}
		}

		/// <summary>
		/// Same write-then-respond sequence as the other stream callbacks, reporting through
		/// OnMarkedAllRead.
		/// </summary>
		private void MarkAllReadStreamCallback(IAsyncResult iarResult)
		{
			GoogleReaderState greaState = null;
			string sData = null;
			Stream sReqStream = null;
			byte[] bBytes = null;

			try
			{
				RdsDebug.Log("GoogleReader.MarkAllReadStreamCallback: Running...");
				greaState = iarResult.AsyncState as GoogleReaderState;
				if (greaState == null)
				{
					if (OnMarkedAllRead != null)
						OnMarkedAllRead(this, new GoogleReaderEventArgs 
						{ 
							Error = new WebException("Failed to mark all read.") 
						});
					return;
				}

				sData = greaState.Tag as string;
				if (string.IsNullOrEmpty(sData))
				{
					if (OnMarkedAllRead != null)
						OnMarkedAllRead(this, new GoogleReaderEventArgs 
						{ 
							Error = new WebException("Failed to mark all read.") 
						});
					return;
				}

				sReqStream = greaState.HttpRequest.EndGetRequestStream(iarResult);
				bBytes = Encoding.UTF8.GetBytes(sData);
				sReqStream.Write(bBytes, 0, bBytes.Length);
				sReqStream.Close();
				// begin sending request
				greaState.HttpRequest.BeginGetResponse(new AsyncCallback(MarkAllReadCallback), iarResult.AsyncState);
				RdsDebug.Log("Sent Post Data.");

				RdsDebug.Log("GoogleReader.MarkAllReadStreamCallback: Complete.");
			}
			catch (Exception ex)
			{
				RdsDebug.Log("GoogleReader.MarkAllReadStreamCallback: Exception - " + ex);
			}
		}

		private void MarkAllReadCallback(IAsyncResult iarResult)
		{
			Exception exError = null;
			int iParsed = -1;

			try
			{
				RdsDebug.Log("GoogleReader.MarkAllReadCallback: Running...");
				string sContent;
				object oTag;
				iParsed = GetResponse(iarResult, out sContent, out exError, out oTag);
				if (iParsed <= 0)
				{
					if (iParsed != 0)
					{
						if (OnMarkedAllRead != null)
							OnMarkedAllRead(this, new GoogleReaderEventArgs 
							{ 
								Error = exError,
								Tag = oTag
							});

						if (OnProcessComplete != null)
							OnProcessComplete(this, new ProcessingEventArgs("MarkAllRead"));
					}
					return;
				}

				// The Tag returned is the posted form body carrying the stream and cutoff.
				if (OnMarkedAllRead != null)
					OnMarkedAllRead(this, new GoogleReaderEventArgs 
					{ 
						Error = null,
						Success = true,
						Tag = oTag
					});

				if (OnProcessComplete != null)
					OnProcessComplete(this, new ProcessingEventArgs("MarkAllRead"));

				RdsDebug.Log("GoogleReader.MarkAllReadCallback: Complete.");
			}
			catch (Exception ex)
			{
				RdsDebug.Log("GoogleReader.MarkAllReadCallback: Exception - " + ex);
			}
		}




		/// <summary>
		/// A request equal to the current or parked one by GoogleReaderRequest.Equals is rejected
		/// unless that one is already Complete. An exception during the check counts as not
		/// pending.
		/// </summary>
		private bool IsPending(GoogleReaderRequest grrRequest)
		{
			try
			{
				RdsDebug.Log("GoogleReader.IsPending: Running...");
				// if there is a current request and we are not completed with it
				if (grrCurrentRequest != null && grrCurrentRequest.Equals(grrRequest) &&
					grrCurrentRequest.State != GoogleReaderRequestState.Complete)
					return true;

				if (grrPendingRequest != null && grrPendingRequest.Equals(grrRequest) &&
					grrPendingRequest.State != GoogleReaderRequestState.Complete)
					return true;

				RdsDebug.Log("GoogleReader.IsPending: Complete.");
			}
			catch (Exception ex)
			{
				RdsDebug.Log("GoogleReader.IsPending: Exception - " + ex);
			}
			return false;
		}

		/// <summary>
		/// Replays the request parked before sign-in. The parked request is copied and cleared
		/// before the public method runs, so that method sees no pending duplicate and can park
		/// itself again if still not logged in. Returns false when nothing is ready or the stored
		/// parameters do not match.
		/// </summary>
		private bool GetPendingRequest()
		{
			GoogleReaderRequest grrNewRequest = null;
			try
			{
				RdsDebug.Log("GoogleReader.GetPendingRequest: Running...");
				grrNewRequest = null;
				if (grrPendingRequest == null ||
					grrPendingRequest == grrCurrentRequest ||
					grrPendingRequest.State != GoogleReaderRequestState.Ready)
					return false;

				// The checks are repeated under a lock on the parked object, so only one caller
				// copies and clears it.
				lock (grrPendingRequest)
				{
					if (grrPendingRequest == null ||
						grrPendingRequest == grrCurrentRequest ||
						grrPendingRequest.State != GoogleReaderRequestState.Ready)
						return false;

					grrNewRequest = new GoogleReaderRequest();
					grrNewRequest.Copy(grrPendingRequest);
					grrPendingRequest = null;
				}

				if (grrNewRequest == null ||
					grrNewRequest == grrCurrentRequest ||
					grrNewRequest.State != GoogleReaderRequestState.Ready)
					grrPendingRequest = null;
				grrNewRequest.State = GoogleReaderRequestState.Processing;

				// Each case checks the stored Parameters against the order the public method wrote
				// them, then calls that method, which builds a fresh request record. A mismatch
				// drops the request and returns false without raising an event.
				switch (grrNewRequest.Type)
				{
					case GoogleReaderRequestType.FeedList:
						if (grrNewRequest.Parameters == null ||
							grrNewRequest.Parameters.Length < 1 ||
							!(grrNewRequest.Parameters[0] is bool))
							return false;
						GetFeeds((bool)grrNewRequest.Parameters[0]);
						break;
					case GoogleReaderRequestType.FeedUnreadCount:
						GetUnreadCount();
						break;
					case GoogleReaderRequestType.FeedItemList:
						if (grrNewRequest.Parameters == null ||
							grrNewRequest.Parameters.Length < 3 ||
							!(grrNewRequest.Parameters[0] is string) ||
							(grrNewRequest.Parameters[1] != null &&
							!(grrNewRequest.Parameters[1] is string)) ||
							!(grrNewRequest.Parameters[2] is int))
						{
							grrNewRequest = null;
							return false;
						}
						GetFeedItems((string)grrNewRequest.Parameters[0],
									 (string)grrNewRequest.Parameters[1],
									 (int)grrNewRequest.Parameters[2]);
						break;
					case GoogleReaderRequestType.EditFeed:
						if (grrNewRequest.Parameters == null ||
							grrNewRequest.Parameters.Length < 5 ||
							!(grrNewRequest.Parameters[0] is string) ||
							!(grrNewRequest.Parameters[1] is string) ||
							(grrNewRequest.Parameters[2] != null &&
							!(grrNewRequest.Parameters[2] is string)) ||
							(grrNewRequest.Parameters[3] != null &&
							!(grrNewRequest.Parameters[3] is string)) ||
							!(grrNewRequest.Parameters[4] is bool))
						{
							grrNewRequest = null;
							return false;
						}
						// Stored order is URL, action, title, label, flag; the private EditFeed
						// takes action, title, URL, label, flag, hence indices 1, 2, 0, 3, 4.
						EditFeed((string)grrNewRequest.Parameters[1],
									 (string)grrNewRequest.Parameters[2],
									 (string)grrNewRequest.Parameters[0],
									 (string)grrNewRequest.Parameters[3],
									 (bool)grrNewRequest.Parameters[4]);
						break;
					case GoogleReaderRequestType.TagFeedItemList:
						if (grrNewRequest.Parameters == null ||
							grrNewRequest.Parameters.Length < 3 ||
							!(grrNewRequest.Parameters[0] is string) ||
							(grrNewRequest.Parameters[1] != null &&
							!(grrNewRequest.Parameters[1]  is string)) ||
							(grrNewRequest.Parameters[2] != null &&
							!(grrNewRequest.Parameters[2] is string)) ||
							!(grrNewRequest.Parameters[3] is int))
						{
							grrNewRequest = null;
							return false;
						}
						GetTagFeedItems((string)grrNewRequest.Parameters[0],
									 (string)grrNewRequest.Parameters[1],
									 (string)grrNewRequest.Parameters[2],
									 (int)grrNewRequest.Parameters[3]);
						break;
					case GoogleReaderRequestType.FeedItemTag:
						if (grrNewRequest.Parameters == null ||
							grrNewRequest.Parameters.Length < 3 ||
							!(grrNewRequest.Parameters[0] is FeedItem) ||
							!(grrNewRequest.Parameters[1] is string) ||
							!(grrNewRequest.Parameters[2] is bool))
						{
							grrNewRequest = null;
							return false;
						}
						TagItem((FeedItem)grrNewRequest.Parameters[0],
								(string)grrNewRequest.Parameters[1],
								(bool)grrNewRequest.Parameters[2]);
						break;
					case GoogleReaderRequestType.MarkAllRead:
						if (grrNewRequest.Parameters == null ||
							grrNewRequest.Parameters.Length < 2 ||
							!(grrNewRequest.Parameters[0] is string) ||
							!(grrNewRequest.Parameters[1] is DateTime))
						{
							grrNewRequest = null;
							return false;
						}
						MarkAllRead((string)grrNewRequest.Parameters[0],
									(DateTime)grrNewRequest.Parameters[1]);
						break;
					default:
						grrNewRequest = null;
						return false; 
				}
				
				RdsDebug.Log("GoogleReader.GetPendingRequest: Complete.");
			}
			catch (Exception ex)
			{
				RdsDebug.Log("GoogleReader.GetPendingRequest: Exception - " + ex);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Used when sign-in fails: forwards the failure arguments to the event the parked request
		/// would have raised, then clears it. Returns false with no event when nothing is parked or
		/// the type has no event here, such as Login or GetToken.
		/// </summary>
		private bool PendingRequestCallback(GoogleReaderEventArgs greaArgs)
		{
			try
			{
				RdsDebug.Log("GoogleReader.PendingRequestCallback: Running...");
				if (grrPendingRequest == null)
					return false;
				lock (grrPendingRequest)
				{
					switch (grrPendingRequest.Type)
					{
						case GoogleReaderRequestType.FeedList:
							if (OnFeedsReceived != null)
								OnFeedsReceived(this, greaArgs);
							break;
						case GoogleReaderRequestType.FeedUnreadCount:
							if (OnCountsReceived != null)
								OnCountsReceived(this, greaArgs);
							break;
						case GoogleReaderRequestType.FeedItemList:
							if (OnFeedItemsReceived != null)
								OnFeedItemsReceived(this, greaArgs);
							break;
						case GoogleReaderRequestType.TagFeedItemList:
							if (OnFeedItemsReceived != null)
								OnFeedItemsReceived(this, greaArgs);
							break;
						case GoogleReaderRequestType.FeedItemTag:
							if (OnFeedItemTagged != null)
								OnFeedItemTagged(this, greaArgs);
							break;
						case GoogleReaderRequestType.MarkAllRead:
							if (OnMarkedAllRead != null)
								OnMarkedAllRead(this, greaArgs);
							break;
						case GoogleReaderRequestType.EditFeed:
							if (OnEditFeedComplete != null)
								OnEditFeedComplete(this, greaArgs);
							break;
						default:
							grrPendingRequest = null;
							return false;
					}
				}
				grrPendingRequest = null;
				RdsDebug.Log("GoogleReader.PendingRequestCallback: Complete.");
			}
			catch (Exception ex)
			{
				RdsDebug.Log("GoogleReader.PendingRequestCallback: Exception - " + ex);
				return false;
			}
			return true;
		}

		/// <summary>
		/// For callers that do not need the Tag.
		/// </summary>
		private int GetResponse(IAsyncResult iarResult, out string sResult, out Exception exError)
		{
			object oTag = null;
			return GetResponse(iarResult, out sResult, out exError, out oTag);
		}

		/// <summary>
		/// Finishes a response and classifies it: 1 with the body in sResult, -1 when the async
		/// result is not completed, -2 to -4 for missing state, request or response, -999 when
		/// cancelled, 0 when an authorization error started a new sign-in, -5 for other web errors
		/// and -6 for anything else.
		/// </summary>
		private int GetResponse(IAsyncResult iarResult, out string sResult, out Exception exError, out object oTag)
		{
			GoogleReaderState greaState = null;
			HttpWebResponse hwrResponse = null;
			bool bRetry = false;
			byte[] byBin = null;

			sResult = null;
			oTag = null;
			exError = null;
			try
			{
				RdsDebug.Log("GoogleReader.GetResponse: Running...");

				// check that iar is completed
				if (!iarResult.IsCompleted)
					return -1;

				// check that iar.AsyncState is returned properly
				greaState = iarResult.AsyncState as GoogleReaderState;
				if (greaState == null)
				{
					exError = new MemberAccessException("iarResult.AsyncState invalid");
					return -2;
				}
				oTag = greaState.Tag;

				// end web request
				hwrRequest = null;

				// check that HttpRequest is present
				if (greaState.HttpRequest == null)
				{
					exError = new MemberAccessException("grsState.HttpRequest invalid");
					return -3;
				}

				// get web response
				hwrResponse = greaState.HttpRequest.EndGetResponse(iarResult) as HttpWebResponse;
				if (hwrResponse == null)
				{
					exError = new MemberAccessException("hwrResponse invalid");
					return -4;
				}
				// Compressed bodies are inflated in full with the ZLib helpers and decoded as
				// UTF-8; a null buffer leaves sResult null.
				if (hwrResponse.Headers[HttpRequestHeader.ContentEncoding] == "gzip")
				{
					byBin = GZipStream.UncompressBuffer(hwrResponse.GetResponseStream());
					if (byBin != null)
						sResult = Encoding.UTF8.GetString(byBin, 0, byBin.Length);
				}
				else if (hwrResponse.Headers[HttpRequestHeader.ContentEncoding] == "deflate")
				{
					byBin = ZlibStream.UncompressBuffer(hwrResponse.GetResponseStream());
					if (byBin != null)
						sResult = Encoding.UTF8.GetString(byBin, 0, byBin.Length);
				}
				else
				{
					// read the result
					using (StreamReader srResult = new StreamReader(hwrResponse.GetResponseStream()))
					{
						// Plain bodies are read line by line with "\n" appended to each, so a
						// one-line token reply ends in "\n", and an empty body leaves sResult
						// null.
						while (!srResult.EndOfStream)
						{
							sResult += (srResult.ReadLine() + "\n");
						}
					}
				}
				hwrResponse.Close();
			}
			catch (WebException wexException)
			{
				RdsDebug.Log("GetResponse: WebException - " + wexException);
				// A cancelled request, as after AbortRequest, returns -999 without reading any
				// error body.
				if (wexException.Status == WebExceptionStatus.RequestCanceled)
				{
					exError = wexException;
					return -999;
				}

				bRetry = false;
				// The error body is read when there is one; if there is no response to read, the
				// empty catch leaves sResult null.
				hwrResponse = wexException.Response as HttpWebResponse;
				try
				{
					using (StreamReader srError = new StreamReader(hwrResponse.GetResponseStream()))
					{
						sResult = srError.ReadToEnd();
					}
					RdsDebug.Log(sResult);
				}
				catch
				{
				}

				// A new sign-in is tried only when a request other than Login is current: on a 400
				// carrying the X-Reader-Google-Bad-Token header, matched case-insensitively, or on
				// any 401. A 403 whose body has Error=CaptchaRequired sets IsCaptchaNeeded and
				// still returns -5.
				if (hwrResponse != null && 
					grrCurrentRequest != null && grrCurrentRequest.Type != GoogleReaderRequestType.Login)
				{

					if (hwrResponse.StatusCode == HttpStatusCode.BadRequest) // 400
					{
						foreach (string sKey in hwrResponse.Headers.AllKeys)
						{
							RdsDebug.Log("GetResponse: WebException - Bad token.");
							if (sKey.Equals("X-Reader-Google-Bad-Token", StringComparison.InvariantCultureIgnoreCase))
							{
								bRetry = true;
								break;
							}
						}
					}
					else if (hwrResponse.StatusCode == HttpStatusCode.Unauthorized) // 401
					{
						bRetry = true;
					}
					else if (hwrResponse.StatusCode == HttpStatusCode.Forbidden &&
						         sResult.Contains("Error=CaptchaRequired"))
					{
						RdsDebug.Log("GetResponse: WebException - Captcha Required.");
						IsCaptchaNeeded = true;
					}

					// A retry moves the current request to pending, ready as a request parked
					// before sign-in is, and drops both credentials. Login then runs, and on
					// success GetTokenCallback replays the request.
					if (bRetry)
					{
						RdsDebug.Log("GetResponse: WebException - Authorization error trying to login and reprocess...");
						grrPendingRequest = grrCurrentRequest;
						grrCurrentRequest = null;
						grrPendingRequest.State = GoogleReaderRequestState.Ready;
						Auth = null;
						Token = null;
						Login(null);
						return 0;
					}
				}
				exError = wexException;
				return -5;
			}
			catch (Exception exException)
			{
				RdsDebug.Log("GetResponse: Exception - " + exException);
				exError = exException;
				return -6;
			}
			finally
			{
				// An aborted request, or a failed re-login, leaves no current request.
				if (grrCurrentRequest != null)
					grrCurrentRequest.State = GoogleReaderRequestState.Complete;
				RdsDebug.Log("GoogleReader.GetResponse: Complete.");
			}
			return 1;
		}

		/// <summary>
		/// Reads the unreadcounts array. A count is taken only when it arrives as a double and is
		/// truncated to int; newestItemTimestampUsec is a string of microseconds divided by
		/// 1,000,000, so "1500000000123456" gives 1500000000 seconds. Entries without an id or with
		/// a count of 0 are skipped, and the return is how many were kept.
		/// </summary>
		private int ParseUnreadCount(string sJson, out List<FeedCount> fclFeedCounts)
		{
			Dictionary<string, object> dicResult = null;
			Dictionary<string, object> dicItem = null;
			List<object> lvResult = null;
			object oResult = null;
			object oValue = null;
			object oTimestamp = null;
			long lTimestamp = -1;
			FeedCount fcFeedCount = null;

			fclFeedCounts = new List<FeedCount>();
			try
			{
				RdsDebug.Log("GoogleReader.ParseUnreadCount: Running...");
				dicResult = JSON.JsonDecode(sJson) as Dictionary<string, object>;
				if (dicResult != null)
				{
					if (dicResult.TryGetValue("unreadcounts", out oResult))
					{
						lvResult = oResult as List<object>;
						if (lvResult != null)
						{
							foreach (object oCount in lvResult)
							{
								dicItem = oCount as Dictionary<string, object>;
								if (dicItem != null)
								{
									fcFeedCount = new FeedCount();
									if (dicItem.TryGetValue("id", out oValue) && oValue is string)
										fcFeedCount.FeedId = oValue as string;
									if (dicItem.TryGetValue("count", out oResult) && oResult is double)
										fcFeedCount.Count = (int)((double)oResult);
									if (dicItem.TryGetValue("newestItemTimestampUsec", out oTimestamp))
									{
										if (oTimestamp is string && long.TryParse(oTimestamp as string, out lTimestamp))
										{
											lTimestamp /= 1000000;
											fcFeedCount.UpdateTime = Parsing.UnixtimeToDateTime(lTimestamp);
										}
									}
									if (!string.IsNullOrEmpty(fcFeedCount.FeedId) && fcFeedCount.Count > 0)
									{
										fclFeedCounts.Add(fcFeedCount);
									}
								}
							}
						}
					}
				}
				RdsDebug.Log("GoogleReader.ParseUnreadCount: Complete.");
			}
			catch (Exception ex)
			{
				RdsDebug.Log("GoogleReader.ParseUnreadCount: Exception - " + ex);
			}
			return fclFeedCounts.Count;
		}

		/// <summary>
		/// Streams the subscription XML: a depth 1 list named subscriptions, a depth 2 object per
		/// feed, depth 3 strings id, sortid and title, and depth 5 strings label and id for
		/// categories. Returns 0 for empty input and 1 otherwise, so the list's Count gives the
		/// number of feeds.
		/// </summary>
		private int ParseFeedList(string sXml, bool bGoogleReaderMode, out List<Feed> flFeeds)
		{
			bool bSubscriptionList = false;
			bool bFeedObject = false;
			bool bSkipRead = false;
			Feed fFeed = null;
			int iPos;
			List<string> lNodes = null;

			flFeeds = new List<Feed>();

			try
			{
				lNodes = new List<string>();
				if (string.IsNullOrEmpty(sXml))
				{
					return 0;
				}

				using (XmlReader xrFeeds = XmlReader.Create(new StringReader(sXml)))
				{
					// ReadElementContentAsString already moves the reader past the element, so
					// bSkipRead makes the next pass examine the node it landed on instead of
					// calling Read and skipping it.
					while (bSkipRead || (!bSkipRead && xrFeeds.Read()))
					{ 
						bSkipRead = false;
						if (xrFeeds.NodeType == XmlNodeType.Element)
						{
							if (xrFeeds.HasValue) lNodes.Add(xrFeeds.Name);
							if (xrFeeds.Depth == 1 && xrFeeds.Name == "list" && 
								xrFeeds.GetAttribute("name") == "subscriptions")
							{
								bSubscriptionList = true;
							}
							else if (bSubscriptionList)
							{
								if (xrFeeds.Depth == 2 && xrFeeds.Name == "object")
								{
									bFeedObject = true;
									fFeed = new Feed();
								}
								else if (bFeedObject)
								{
									if (xrFeeds.Depth == 3 && xrFeeds.Name == "string" && 
										xrFeeds.GetAttribute("name") == "id")
									{
										fFeed.Url = xrFeeds.ReadElementContentAsString();
										if (!bGoogleReaderMode)
										{
											iPos = fFeed.Url.IndexOf("http://");
											if (iPos == -1)
												iPos = fFeed.Url.IndexOf("https://");
											if (iPos != -1)
												fFeed.Url = fFeed.Url.Substring(iPos);
										}
										bSkipRead = true;
									}
									else if (xrFeeds.Depth == 3 && xrFeeds.Name == "string" && 
											 xrFeeds.GetAttribute("name") == "sortid")
									{
										fFeed.SortPos = xrFeeds.ReadElementContentAsString();
										bSkipRead = true;
									}
									else if (xrFeeds.Depth == 3 && xrFeeds.Name == "string" && 
										xrFeeds.GetAttribute("name") == "title")
									{
										fFeed.Name = xrFeeds.ReadElementContentAsString();
										bSkipRead = true;
									}
									else if (xrFeeds.Depth == 5 && xrFeeds.Name == "string" && 
										xrFeeds.GetAttribute("name") == "label")
									{
										// Category strings sit two levels below the feed object.
										// When a feed has several, each one overwrites the last,
										// so only the final label and id remain.
										fFeed.CategoryName = xrFeeds.ReadElementContentAsString();
										bSkipRead = true;
									}
									else if (xrFeeds.Depth == 5 && xrFeeds.Name == "string" && 
										xrFeeds.GetAttribute("name") == "id")
									{
										fFeed.CategoryPath = xrFeeds.ReadElementContentAsString();
										bSkipRead = true;
									}
								}
							}
						}
						else if (xrFeeds.NodeType == XmlNodeType.EndElement)
						{
							lNodes.Remove(xrFeeds.Name);
							if (bSubscriptionList && xrFeeds.Depth == 1 && xrFeeds.Name == "list")
							{
								bSubscriptionList = false;
							}
							// A feed is kept when its object closes with both a name and a URL;
							// objects missing either are dropped.
							if (bFeedObject && xrFeeds.Depth == 2 && xrFeeds.Name == "object")
							{
								bFeedObject = false;

								if (!string.IsNullOrEmpty(fFeed.Name) && 
									!string.IsNullOrEmpty(fFeed.Url))
								{
									flFeeds.Add(fFeed);
								}
							}
						}
					}
				}

				RdsDebug.Log("GoogleReader.ParseUnreadCount: Complete.");
			}
			catch (Exception ex)
			{
				RdsDebug.Log("GoogleReader.ParseUnreadCount: Exception - " + ex);
			}
			return 1;
		}
	}
}
