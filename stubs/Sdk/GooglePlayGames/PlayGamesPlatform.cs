// Stand-in for Google Play Games for Unity (GooglePlayGames): sign-in plain stand-in.
// PlayGamesPlatform.Activate() makes it UnityEngine.Social's active platform; Authenticate signs in
// a local user whose id and name come from the settings GOOGLE_USER_ID / GOOGLE_USER_NAME (env vars,
// defaults "g00000000000000000001" / "Local Player") and calls back; the game's achievements are the
// ids in the setting GOOGLE_ACHIEVEMENTS; progress and scores are recorded in memory; the UI calls
// are only logged. Nothing reaches Google.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SocialPlatforms;

namespace GooglePlayGames
{
	public class PlayGamesPlatform : ISocialPlatform
	{
		const string DefaultUserId = "g00000000000000000001";
		const string DefaultUserName = "Local Player";

		class LocalUser : ILocalUser
		{
			public string id { get; private set; }
			public string userName { get; private set; }
			public bool authenticated { get; private set; }

			public void Authenticate(Action<bool> callback)
			{
				id = Setting("GOOGLE_USER_ID", DefaultUserId);
				userName = Setting("GOOGLE_USER_NAME", DefaultUserName);
				authenticated = true;
				if (callback != null)
					callback(true);
			}
		}

		class Achievement : IAchievement
		{
			public string id { get; set; }
			public double percentCompleted { get; set; }
			public bool completed { get { return percentCompleted >= 100.0; } }
			public bool hidden { get { return false; } }
		}

		readonly LocalUser _user = new LocalUser();
		readonly List<Achievement> _achievements = new List<Achievement>();
		readonly List<KeyValuePair<string, long>> _scores = new List<KeyValuePair<string, long>>();

		public ILocalUser localUser { get { return _user; } }

		// What has been reported: achievements with their progress, and (board, score) pairs.
		public IAchievement[] achievements { get { return _achievements.ToArray(); } }
		public IReadOnlyList<KeyValuePair<string, long>> scores { get { return _scores; } }

		// The platform of this run: made once, kept until the engine's Social.Active is replaced.
		public static PlayGamesPlatform Activate()
		{
			var platform = Social.Active as PlayGamesPlatform;
			if (platform == null)
			{
				platform = new PlayGamesPlatform();
				Social.Active = platform;
			}
			return platform;
		}

		// The game's achievements as the platform defines them: the ids in the setting
		// GOOGLE_ACHIEVEMENTS (comma-separated, default none) at 0 %, and any reported since.
		public void LoadAchievements(Action<IAchievement[]> callback)
		{
			foreach (var id in Setting("GOOGLE_ACHIEVEMENTS", "").Split(',', StringSplitOptions.RemoveEmptyEntries))
				if (_achievements.Find(x => x.id == id) == null)
					_achievements.Add(new Achievement { id = id });
			if (callback != null)
				callback(achievements);
		}

		public void ReportProgress(string achievementID, double progress, Action<bool> callback)
		{
			if (_user.authenticated)
			{
				var a = _achievements.Find(x => x.id == achievementID);
				if (a == null)
				{
					a = new Achievement { id = achievementID };
					_achievements.Add(a);
				}
				a.percentCompleted = progress;
			}
			if (callback != null)
				callback(_user.authenticated);
		}

		public void ReportScore(long score, string board, Action<bool> callback)
		{
			if (_user.authenticated)
				_scores.Add(new KeyValuePair<string, long>(board, score));
			if (callback != null)
				callback(_user.authenticated);
		}

		public void ShowAchievementsUI()
		{
			Debug.Log("GooglePlayGames: achievements UI");
		}
		public void ShowLeaderboardUI()
		{
			Debug.Log("GooglePlayGames: leaderboard UI");
		}

		static string Setting(string name, string fallback)
		{
			var value = Environment.GetEnvironmentVariable(name);
			return string.IsNullOrEmpty(value) ? fallback : value;
		}
	}
}
