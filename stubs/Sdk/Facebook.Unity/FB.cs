// Stand-in for the Facebook SDK for Unity (Facebook.Unity): sign-in plain stand-in. Init calls back,
// a login signs in a local user whose id comes from the setting FB_USER_ID (env var, default
// "100000000000001"), graph queries answer an empty list, AppInvite is logged and calls back as token
// refresh does.
// Nothing reaches Facebook.
using System;
using System.Collections.Generic;

namespace Facebook.Unity
{
	public delegate void InitDelegate();

	public delegate void FacebookDelegate<T>(T result) where T : IResult;

	public enum HttpMethod
	{
		GET,
	}

	public interface IResult
	{
		string Error { get; }
		bool Cancelled { get; }
		string RawResult { get; }
	}

	public interface ILoginResult : IResult
	{
	}

	public interface IGraphResult : IResult
	{
		IList<object> ResultList { get; }
	}

	public class AccessToken
	{
		public static AccessToken CurrentAccessToken { get; internal set; }

		public string UserId { get; private set; }

		internal AccessToken(string userId)
		{
			UserId = userId;
		}
	}

	internal class Result : ILoginResult, IGraphResult
	{
		public string Error { get; set; }
		public bool Cancelled { get; set; }
		public string RawResult { get; set; }
		public IList<object> ResultList { get; set; }
	}

	public static class FB
	{
		const string DefaultUserId = "100000000000001";

		public static bool IsInitialized { get; private set; }

		public static bool IsLoggedIn
		{
			get { return AccessToken.CurrentAccessToken != null; }
		}

		public static void Init(InitDelegate onInitComplete)
		{
			IsInitialized = true;
			if (onInitComplete != null)
				onInitComplete();
		}

		public static void ActivateApp()
		{
		}

		// Signs in the local user; the raw result names only that user id.
		public static void LogInWithReadPermissions(IEnumerable<string> permissions, FacebookDelegate<ILoginResult> callback)
		{
			var userId = Environment.GetEnvironmentVariable("FB_USER_ID");
			if (string.IsNullOrEmpty(userId))
				userId = DefaultUserId;
			AccessToken.CurrentAccessToken = new AccessToken(userId);
			if (callback != null)
				callback(new Result { RawResult = "{\"user_id\":\"" + userId + "\"}" });
		}

		// Every graph query answers an empty list.
		public static void API(string query, HttpMethod method, FacebookDelegate<IGraphResult> callback, IDictionary<string, string> formData)
		{
			if (callback != null)
				callback(new Result { RawResult = "{\"data\":[]}", ResultList = new List<object>() });
		}

		public static class Mobile
		{
			public static void AppInvite(Uri appLinkUrl, Uri previewImageUrl, FacebookDelegate<IResult> callback)
			{
				UnityEngine.Debug.Log("Facebook: AppInvite " + appLinkUrl);
				if (callback != null)
					callback(new Result { RawResult = "{}" });
			}

			public static void RefreshCurrentAccessToken(FacebookDelegate<IResult> callback)
			{
				if (callback != null)
					callback(new Result { RawResult = "{}" });
			}
		}
	}
}
