using System;
using System.Linq;
using game;
using misc;
using ui;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
	public class LoginTests : GameTest
	{
		[Fact]
		public void NewGuestLogsInAndStartsIntoMain()
		{
			Host.LoadScene("Login");
			Host.Run(3);
			// The server is up: its notice, and the terms to accept.
			Assert.Equal("Welcome to the stand-in server.", TextOf("_pop_notice/_txt_notice"));
			Assert.NotNull(Host.Find("uiLogin/_pop_agreements"));

			Type("tap _pop_agreements OnOK", "wait 1");	// terms, then privacy
			Assert.Equal(3, DataHelper.instance.AgreeTerms);
			Assert.NotNull(Host.Find("uiLogin/_pop_agreements"));
			Type("tap _pop_agreements OnOK", "wait 3");	// privacy, then the 22 model tables
			Assert.Equal(3, DataHelper.instance.AgreePrivacy);
			Assert.Null(Host.Find("uiLogin/_pop_agreements"));
			var models = AssetManager.ReadFile<Models>(typeof(uiLogin).FullName);
			Assert.Equal(models.modeltime, DataHelper.instance.ModelTime);
			Assert.NotEmpty(models.values);
			Assert.NotEmpty(models.towers);
			Assert.NotNull(Host.Find("uiLogin/_btn_guest"));
			Assert.NotNull(Host.Find("uiLogin/_btn_google"));

			Type("tap uiLogin OnClickGuest", "wait 2");
			Assert.NotEmpty(DataHelper.deviceCode);
			Assert.NotEmpty(DataHelper.playerCode);
			Assert.True(DataHelper.instance.isLogin);
			Assert.Null(Host.Find("uiLogin/_btn_guest"));
			Assert.NotNull(Host.Find("uiLogin/_btn_tab_start"));

			// The loading screen fades to black over the login screen, then Main is up.
			Type("tap uiLogin OnClickTabToStart", "wait 0.3");
			Assert.NotNull(Host.Find("uiLogin"));
			Assert.NotNull(Host.Find("UISceneLoader(Clone)/_black_screen"));
			Type("wait 5");
			Assert.Null(Host.Find("uiLogin"));
			Assert.Null(Host.Find("UISceneLoader(Clone)"));
			Assert.NotNull(uiMain.instance);
			Assert.Equal(DataHelper.playerAlias, TextOf("uiMain/_txt_alias"));
			Assert.Equal("Lv.1", TextOf("uiMain/_txt_level"));
			Assert.Equal("1,000 / 5,000", TextOf("uiMain/_txt_gold"));
			// A new castle has no place yet: the player is asked to set it on the map.
			Assert.NotNull(Host.Find("uiMain/_grp_set_castle"));
			NoErrors();
		}

		[Fact]
		public void NextStartAsksNoTermsAndUsesTheCachedModelsWhileTheirTimeMatches()
		{
			Host.LoadScene("Login");
			Type("wait 3");
			Agree();
			// Mark the cache so a load from it shows.
			var cached = AssetManager.ReadFile<Models>(typeof(uiLogin).FullName);
			cached.values.First(v => v.name == "PLUNDER_BATTLE_TIME").num = 77;
			AssetManager.WriteFile(typeof(uiLogin).FullName, cached);

			Restart();
			Type("wait 3");
			Assert.Null(Host.Find("uiLogin/_pop_agreements"));
			Assert.Equal(77, DataHelper.instance.getGameValue("PLUNDER_BATTLE_TIME").num);
			Assert.NotNull(Host.Find("uiLogin/_btn_guest"));
			Assert.NotNull(Host.Find("uiLogin/_btn_google"));

			// New model data on the server: the 22 tables come again and replace the cache.
			var old_time = Server.ModelTime;
			try
			{
				Server.ModelTime = "2024-02-02 00:00:00";
				Restart();
				Type("wait 3");
				Assert.Equal("2024-02-02 00:00:00", DataHelper.instance.ModelTime);
				Assert.Equal("2024-02-02 00:00:00", AssetManager.ReadFile<Models>(typeof(uiLogin).FullName).modeltime);
				Assert.NotEqual(77, DataHelper.instance.getGameValue("PLUNDER_BATTLE_TIME").num);
				Assert.NotNull(Host.Find("uiLogin/_btn_guest"));
			}
			finally
			{
				Server.ModelTime = old_time;
			}
		}

		[Fact]
		public void ClosedServerOrOldAppStopsAtTheServerCheck()
		{
			var server = Environment.GetEnvironmentVariable("GAME_SERVER");
			try
			{
				// Maintenance: the notice and its message, no terms, no way to log in.
				Server.Open = 2;
				Host.LoadScene("Login");
				Type("wait 3");
				Assert.Equal("The server is under maintenance. Please try again later.", TextOf("uiLogin/_txt_message"));
				Assert.Equal("Welcome to the stand-in server.", TextOf("_pop_notice/_txt_notice"));
				Assert.Null(Host.Find("uiLogin/_pop_agreements"));
				Assert.Null(Host.Find("uiLogin/_btn_guest"));

				// Too old an app: the update pop-up, whose button opens the store link the error sent.
				Server.Open = 1;
				Server.MinAppVersion = "9.0";
				Restart();
				Type("wait 3");
				Assert.Equal("A new version is out. Please update the game.", TextOf("_pop_lowversion/_txt_lowversion"));
				Assert.Null(Host.Find("uiLogin/_pop_agreements"));
				Type("tap uiLogin OnClickMoveToMarket");
				Assert.Equal(new[] { Server.StoreUrl }, Host.OpenedUrls);
				Assert.Contains("log: Application.OpenURL: " + Server.StoreUrl, Type("show"));

				// No server answering at all reads as maintenance too.
				Environment.SetEnvironmentVariable("GAME_SERVER", "http://127.0.0.1:" + FreePort() + "/");
				Restart();
				Type("wait 3");
				Assert.Equal("The server is under maintenance. Please try again later.", TextOf("uiLogin/_txt_message"));
				Assert.Null(Host.Find("uiLogin/_pop_agreements"));
			}
			finally
			{
				Server.Open = 1;
				Server.MinAppVersion = null;
				Environment.SetEnvironmentVariable("GAME_SERVER", server);
			}
		}

		[Fact]
		public void ReturningGuestLogsInByItself()
		{
			NewGuest();
			var player = DataHelper.playerCode;

			Restart();
			Type("wait 3");
			Assert.Null(Host.Find("uiLogin/_btn_guest"));
			Assert.Equal(player, DataHelper.playerCode);
			Assert.True(DataHelper.instance.isLogin);
			Assert.NotNull(Host.Find("uiLogin/_btn_tab_start"));
			// A guest keeps the Google button to link an account later.
			Assert.NotNull(Host.Find("uiLogin/_btn_google"));
		}

		[Fact]
		public void FirstGoogleLoginCreatesTheAccount()
		{
			var id = "g" + Guid.NewGuid().ToString("N");
			Environment.SetEnvironmentVariable("GOOGLE_USER_ID", id);
			try
			{
				Host.LoadScene("Login");
				Type("wait 3");
				Agree();
				Assert.DoesNotContain(Server.Devices.Values, d => d.google == id);

				// The server knows no account for this id ("nogoogle"): one is made, then logged in.
				Type("tap uiLogin OnClickGoogle", "wait 2");
				Assert.Contains(Server.Devices.Values, d => d.google == id && d.dCode == DataHelper.deviceCode);
				Assert.True(DataHelper.googleAuthed);
				Assert.True(DataHelper.instance.isLogin);
				Assert.Equal("Local Player", DataHelper.playerAlias);
				Assert.Null(Host.Find("uiLogin/_btn_google"));
				Assert.NotNull(Host.Find("uiLogin/_btn_tab_start"));

				// The next start signs in with Google by itself, to the same account.
				var player = DataHelper.playerCode;
				Restart();
				Type("wait 3");
				Assert.True(DataHelper.instance.isLogin);
				Assert.Equal(player, DataHelper.playerCode);
			}
			finally
			{
				Environment.SetEnvironmentVariable("GOOGLE_USER_ID", null);
			}
		}

		[Fact]
		public void BaseUnderRaidWaitsForTheRaidToEnd()
		{
			NewGuest();
			Server.Raid(DataHelper.playerCode, 15);

			Restart();
			Type("wait 3");
			Assert.Equal("Your castle is under attack!", TextOf("_pop_under_attack/_txt_under_attack"));
			Assert.Equal("13s", TextOf("_pop_under_attack/_txt_under_attack_time"));
			Assert.Null(Host.Find("uiLogin/_btn_tab_start"));
			Assert.False(DataHelper.instance.isLogin);

			// It asks again every 10 s: a raid that goes on shows its new time.
			Server.Raid(DataHelper.playerCode, 30);
			Type("wait 8");
			Assert.True(int.Parse(TextOf("_pop_under_attack/_txt_under_attack_time").TrimEnd('s')) > 15);

			Type("wait 25");
			Assert.Null(Host.Find("uiLogin/_pop_under_attack"));
			Assert.True(DataHelper.instance.isLogin);
			Assert.NotNull(Host.Find("uiLogin/_btn_tab_start"));
		}

		[Fact]
		public void AwayForThirtySecondsReloadsToLogin()
		{
			EnterMain();
			var player = DataHelper.playerCode;
			Host.Away(31);
			Type("wait 0.1");
			Assert.Equal("Reload", TextOf("uiMain/_pop_okcancel/_txt_title"));
			Assert.Equal("You were away for a while. Please reload.", TextOf("uiMain/_pop_okcancel/_txt_message"));
			Assert.True(NetHelper.instance.stopped);

			Type("tap _pop_okcancel OnOK", "wait 5");
			Assert.Null(uiMain.instance);
			Assert.NotNull(Host.Find("uiLogin"));
			Assert.Equal(player, DataHelper.playerCode);
			Assert.NotNull(Host.Find("uiLogin/_btn_tab_start"));
			NoErrors();

			// Away again while the loading screen still fades out over Main: the reload to Login
			// replaces that loader, whole, and the new one is the loader in use until it goes.
			Type("tap uiLogin OnClickTabToStart", "wait 1.5");
			Assert.NotNull(uiMain.instance);
			Host.Away(31);
			Type("wait 0.1", "tap _pop_okcancel OnOK", "wait 0.3");
			Assert.Same(Host.Find("UISceneLoader(Clone)").GetComponent<SceneLoader>(), SceneLoader.instance);
			Type("wait 5");
			Assert.NotNull(Host.Find("uiLogin/_btn_tab_start"));
			Assert.Null(Host.Find("UISceneLoader(Clone)"));
		}

		[Fact]
		public void NoInputForFiveMinutesOrNewModelsReload()
		{
			EnterMain();
			// A touch keeps the game: 299 s idle after it is still fine.
			Type("tap uiMain OnPlayerBean", "wait 299");
			Assert.False(NetHelper.instance.stopped);
			Type("wait 1.1");
			Assert.True(NetHelper.instance.stopped);
			Assert.Equal("You were away for a while. Please reload.", TextOf("uiMain/_pop_okcancel/_txt_message"));
			Type("tap _pop_okcancel OnOK", "wait 5");
			Assert.NotNull(Host.Find("uiLogin/_btn_tab_start"));

			// New model data on the server: the next reply (the ping) asks for a reload.
			Type("tap uiLogin OnClickTabToStart", "wait 5");
			var old_time = Server.ModelTime;
			try
			{
				Server.ModelTime = "2024-03-03 00:00:00";
				Type("wait 61");
				Assert.Equal("Game data has changed. Please reload.", TextOf("uiMain/_pop_okcancel/_txt_message"));
				Type("tap _pop_okcancel OnOK", "wait 5");
				Assert.Equal("2024-03-03 00:00:00", DataHelper.instance.ModelTime);
				Assert.NotNull(Host.Find("uiLogin/_btn_tab_start"));
			}
			finally
			{
				Server.ModelTime = old_time;
			}
		}

		[Fact]
		public void BackKeyAsksBeforeQuitting()
		{
			EnterMain();
			Type("key Escape");
			Assert.Equal("Quit the game?", TextOf("uiMain/_pop_okcancel/_txt_message"));
			Type("tap _pop_okcancel OnCancel", "wait 1");
			Assert.False(Host.HasQuit);
			Assert.Null(Host.Find("uiMain/_pop_okcancel"));

			Type("key Escape", "tap _pop_okcancel OnOK");
			Assert.True(Host.HasQuit);
			Assert.False(example.Program.Do("show", System.IO.TextWriter.Null));

			// The login screen asks the same.
			Restart();
			Type("wait 3", "key Escape");
			Assert.Equal("Quit the game?", TextOf("uiLogin/_pop_okcancel/_txt_message"));
			Type("tap _pop_okcancel OnOK");
			Assert.True(Host.HasQuit);
		}

		[Fact]
		public void StayingConnectedTicksLocallyAndPingsWhenIdle()
		{
			EnterMain();
			Type("tap _grp_set_castle OnClickCheck", "wait 1", "tap _pop_okcancel OnOK", "wait 2");
			var gold = DataHelper.instance.gold;

			// The mines produce on the phone, and the storages hold what there is.
			Type("wait 20");
			Assert.True(DataHelper.instance.gold > gold);
			Assert.Equal(StringHelper.MakeCommaNumber(DataHelper.instance.gold) + " / 5,000", TextOf("uiMain/_txt_gold"));
			Assert.Equal(DataHelper.instance.gold, StorageLoad(BuildType.GoldStorage));

			// After 60 s without a request the ping brings what changed on the server.
			Me.cash = 500;
			Type("wait 30");
			Assert.Equal("100", TextOf("uiMain/_txt_cash"));
			Type("wait 15");
			Assert.Equal("500", TextOf("uiMain/_txt_cash"));
			NoErrors();
		}

		static int StorageLoad(BuildType type)
		{
			int load = 0;
			var it = DataHelper.instance.findBuildingType(type);
			while (it.MoveNext())
				load += it.Current.load;
			return load;
		}

		/// <summary>
		/// The app closed and started again on the same phone (same data folder).
		/// </summary>
		static void Restart()
		{
			Host.Reset(Application.persistentDataPath);
			Host.LoadScene("Login");
		}

		/// <summary>
		/// Accepts the terms, then the privacy policy; the model tables follow.
		/// </summary>
		static void Agree()
		{
			Type("tap _pop_agreements OnOK", "wait 1", "tap _pop_agreements OnOK", "wait 3");
		}

		/// <summary>
		/// From "Login" as a new guest, logged in, not yet started.
		/// </summary>
		static void NewGuest()
		{
			Host.LoadScene("Login");
			Type("wait 3");
			Agree();
			Type("tap uiLogin OnClickGuest", "wait 2");
		}
	}
}
