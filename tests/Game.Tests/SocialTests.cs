using System.Collections.Generic;
using System.Linq;
using game;
using misc;
using GooglePlayGames;
using ui;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
	/// <summary>
	/// The world map, the profile, achievements, Facebook friends and the news. The map is panned and
	/// zoomed by tapping the map control (`tap OnlineMaps set_position lng,lat`, `set_zoom n`); a touch
	/// falls on what lies at the map's centre.
	/// </summary>
	public class SocialTests : GameTest
	{
		const string FRIEND_FB = "100000000000077";

		/// <summary>
		/// A new guest in Main with its castle placed at that map spot (lng,lat); its mines make nothing.
		/// </summary>
		static void EnterMainAt(string spot)
		{
			EnterMain();
			StopProduction(Me);
			Type("tap OnlineMaps set_position " + spot, "tap _grp_set_castle OnClickCheck", "tap _pop_okcancel OnOK", "wait 2");
		}

		static List<grpAchievement> Rows()
		{
			return Host.Get<List<grpAchievement>>(Host.Find("popProfile").GetComponent<popProfile>(), "_achieves");
		}

		static string[] TextsUnder(string path)
		{
			return Host.ActiveTexts().Where(t => Host.PathOf(t.gameObject).Contains(path)).Select(t => t.text).ToArray();
		}

		[Fact]
		public void BrowsingTheMapGreetsACastleAndClearsAProp()
		{
			EnterMainAt("127.01,37.5");
			Type("tap OnlineMaps set_zoom 15", "wait 1");
			// The zoom asked for the castles about: the stand-in castle, the player's own with its radius, and three props are placed.
			var castles = Host.Get<Dictionary<string, ctrlMapCastle>>(ctrlWorld.instance, "_map_castles");
			Assert.Equal("Stand-in Lv.2", Host.Get<TextMesh>(castles[GameServer.STANDIN].gameObject.GetComponentInChildren<CastleTag>(), "_txt_name").text);
			Assert.Equal(DataHelper.playerAlias + " Lv.1", Host.Get<TextMesh>(castles[DataHelper.playerCode].gameObject.GetComponentInChildren<CastleTag>(), "_txt_name").text);
			Assert.True(ctrlWorld.instance.obj_castle_radius.activeSelf);
			Assert.Equal(3, Host.Get<List<ctrlMapProp>>(ctrlWorld.instance, "_map_props").Count);

			// Centred on the stand-in castle, a touch on the map shows its greeting.
			Type("tap OnlineMaps set_position 127,37.5", "wait 1");
			Assert.Equal("Stand-in", TextOf("uiMain/_pop_okcancel/_txt_title"));
			Assert.Equal("Come and get it.", TextOf("uiMain/_pop_okcancel/_txt_message"));
			// A tap on the pop-up does not reach the castle under it.
			Type("tap _pop_okcancel OnOK", "wait 1");
			Assert.Null(Host.Find("uiMain/_pop_okcancel"));
			// A touch on the player's own castle greets no one.
			Type("tap OnlineMaps set_position 127.01,37.5", "wait 1");
			Assert.Null(Host.Find("uiMain/_pop_okcancel"));

			// The middle prop (food) is cleared 3 s after the touch, with its reward effect (up while
			// its particles play).
			var food = Me.food;
			Type("tap OnlineMaps set_position 127.01,37.501", "wait 2");
			Assert.Equal(3, Host.Get<List<ctrlMapProp>>(ctrlWorld.instance, "_map_props").Count);
			Type("wait 1.5");
			Assert.Equal(2, Host.Get<List<ctrlMapProp>>(ctrlWorld.instance, "_map_props").Count);
			Assert.Contains("/_txt_count: Mana +100\\nExp +10", Type("show"));
			Assert.Equal(food + 100, Me.food);
			Assert.Equal(StringHelper.MakeCommaNumber(Me.food) + " / 5,000", TextOf("uiMain/_txt_food"));
			Assert.Equal(2, Me.props.Count);
			Assert.Equal(1, Me.achieves["cprop"].acc);
		}

		[Fact]
		public void PropsHideFarOutAndTheZoomStopsAtItsEnds()
		{
			EnterMainAt("127.11,37.5");
			// At zoom 13 and below props are hidden once the map moves, and a touch leaves them.
			Type("tap OnlineMaps set_zoom 13", "wait 1", "tap OnlineMaps set_position 127.11,37.501", "wait 4");
			var props = Host.Get<List<ctrlMapProp>>(ctrlWorld.instance, "_map_props");
			Assert.Equal(3, props.Count);
			Assert.All(props, p => Assert.False(p.gameObject.activeSelf));
			Assert.Equal(3, Me.props.Count);
			// Zoomed in again they show; the zoom stops at 5 and 19 with a warning.
			Type("tap OnlineMaps set_zoom 14", "wait 1", "tap OnlineMaps set_position 127.11,37.5011", "wait 1");
			Assert.All(props, p => Assert.True(p.gameObject.activeSelf));
			Type("tap OnlineMaps set_zoom 2", "wait 1");
			Assert.Equal(5, OnlineMaps.instance.zoom);
			Assert.Equal("Cannot zoom out further.", TextOf("uiMain/_ui_warning/_txt_message"));
			Type("wait 5", "tap OnlineMaps set_zoom 25", "wait 1");
			Assert.Equal(19, OnlineMaps.instance.zoom);
			Assert.Equal("Cannot zoom in further.", TextOf("uiMain/_ui_warning/_txt_message"));
		}

		[Fact]
		public void ProfileShowsRankAndNameRenamesAndSetsTheGreeting()
		{
			EnterMainAt("127.02,37.5");
			Type("tap btn_profile OnPointerClick", "wait 1");
			Assert.Equal("Name: " + DataHelper.playerAlias, TextOf("popProfile/_grp_profile/_group/_txt_customer_name"));
			Assert.Equal("0", TextOf("popProfile/_grp_profile/_group/_txt_cur_rank_point"));
			Assert.Equal("0", TextOf("popProfile/_grp_profile/_group/_txt_best_rank_point"));

			Type("tap popProfile OnClickChangeName", "wait 1", "tap _input_name set_text Bobby", "tap popProfile OnConfirmChangeName", "wait 1");
			Assert.Equal("Bobby", TextOf("uiMain/_txt_alias"));
			Assert.Equal("Name: Bobby", TextOf("popProfile/_grp_profile/_group/_txt_customer_name"));
			Assert.Equal("Bobby", Me.alias);

			Type("tap _input_hello set_text \"Hi from Bobby\"", "tap popProfile OnClickApplyHello", "wait 1");
			Assert.Equal("Hi from Bobby", Me.hello);
			Assert.Null(Host.Find("uiMain/_pop_okcancel"));
		}

		[Fact]
		public void AGreetingFallsBackToTheDefaultAndABlankOneIsRefused()
		{
			EnterMainAt("127.03,37.5");
			Type("tap btn_profile OnPointerClick", "wait 1");
			// No greeting set yet: the default one, made with the alias.
			var hello = Host.Find("_input_hello").GetComponent<InputField>();
			Assert.Equal("Hello from " + DataHelper.playerAlias + "!", hello.text);
			Type("tap _input_hello set_text \"   \"", "tap popProfile OnClickApplyHello", "wait 1");
			Assert.Equal("Hello from " + DataHelper.playerAlias + "!", hello.text);
			Assert.Contains("Write a message first.", TextOf("uiMain/_ui_warning/_txt_message"));
			Assert.Equal("", Me.hello);
		}

		[Fact]
		public void AchievementsAreListedAndOneIsClaimed()
		{
			EnterMainAt("127.04,37.5");
			Type("tap OnlineMaps set_zoom 15", "wait 1", "tap OnlineMaps set_position 127.04,37.501", "wait 4");
			Type("tap btn_profile OnPointerClick", "wait 1", "tap _tab_contenst1 OnPointerClick", "wait 1");
			Assert.Equal(new[] { "Win 1 battles", "Collect 1 items", "Produce 1,000 gold", "Reach 100 rank points" }, TextsUnder("(Clone)/_txt_title"));
			// Only the reached one has its claim button; the others show their progress.
			Assert.Equal(new[] { false, true, false, false }, Rows().Select(r => Host.Get<Button>(r, "_btn_acquire").gameObject.activeSelf));
			Assert.Equal("0 / 1", TextsUnder("_txt_progress")[0]);
			var gold = Me.gold;

			Type("tap \"_obj_contents0(Clone)#2\" OnClickAcquire", "wait 1");
			Assert.Equal("Get!", TextOf("uiMain/_pop_okcancel/_txt_title"));
			Assert.Equal("100", TextOf("uiMain/_pop_okcancel/_grp_goods0/_group/_txt_value"));
			// The list is rebuilt with the next step, and the reward is in.
			Assert.Equal(new[] { "Win 1 battles", "Collect 10 items", "Produce 1,000 gold", "Reach 100 rank points" }, TextsUnder("(Clone)/_txt_title"));
			Assert.Equal("1 / 10", TextsUnder("_txt_progress")[1]);
			Assert.Equal(11, Me.achieves["cprop"].clear);
			Assert.Equal(gold + 100, Me.gold);
			Assert.Equal(StringHelper.MakeCommaNumber(Me.gold) + " / 5,000", TextOf("uiMain/_txt_gold"));
		}

		[Fact]
		public void GooglePlayAchievementsAndLeaderboardNeedTheSignIn()
		{
			EnterMainAt("127.06,37.5");
			Type("tap btn_profile OnPointerClick", "wait 1", "tap popProfile OnClickAchievement", "tap popProfile OnClickLeaderBoard", "wait 1");
			Assert.Equal("Sign in with Google first.\nSign in with Google first.", TextOf("uiMain/_ui_warning/_txt_message"));
			Assert.DoesNotContain(Host.TakeLog(), l => l.StartsWith("GooglePlayGames"));
		}

		[Fact]
		public void GooglePlayGetsAchievementsAndScoresAndShowsThem()
		{
			System.Environment.SetEnvironmentVariable("GOOGLE_ACHIEVEMENTS", "ACH_PLWIN_1,ACH_PLWIN_2,ACH_CPROP_1,ACH_CPROP_2");
			try
			{
				GooglePlay();
			}
			finally
			{
				System.Environment.SetEnvironmentVariable("GOOGLE_ACHIEVEMENTS", null);
			}
		}

		static void GooglePlay()
		{
			Host.LoadScene("Login");
			Type("wait 3", "tap _pop_agreements OnOK", "wait 1", "tap _pop_agreements OnOK", "wait 3",
				"tap uiLogin OnClickGoogle", "wait 2", "tap uiLogin OnClickTabToStart", "wait 5");
			Assert.True(DataHelper.googleAuthed);
			Type("tap OnlineMaps set_position 127.07,37.5", "tap _grp_set_castle OnClickCheck", "tap _pop_okcancel OnOK", "wait 2");
			// A prop cleared: the reply's achievements go to the leaderboard.
			Type("tap OnlineMaps set_zoom 15", "wait 1", "tap OnlineMaps set_position 127.07,37.501", "wait 4");
			var platform = (PlayGamesPlatform)Social.Active;
			Assert.Contains(new KeyValuePair<string, long>("LEADERBOARD_ID_CAPTURE_PROPERTY", 1), platform.scores);

			// The achievements tab brings the platform's achievements up to the progress: the step
			// reached in full, the next one in part; nothing for one not begun.
			Type("tap btn_profile OnPointerClick", "wait 1", "tap _tab_contenst1 OnPointerClick", "wait 1");
			var progress = platform.achievements.ToDictionary(a => a.id, a => a.percentCompleted);
			Assert.Equal(100, progress["ACH_CPROP_1"]);
			Assert.Equal(10, progress["ACH_CPROP_2"]);
			Assert.Equal(0, progress["ACH_PLWIN_1"]);
			Assert.Equal(0, progress["ACH_PLWIN_2"]);

			Host.TakeLog();
			Type("tap popProfile OnClickAchievement", "tap popProfile OnClickLeaderBoard", "wait 1");
			var log = Host.TakeLog();
			Assert.Contains("GooglePlayGames: achievements UI", log);
			Assert.Contains("GooglePlayGames: leaderboard UI", log);
		}

		[Fact]
		public void FacebookLinksFromTheProfileListsFriendsAndInvites()
		{
			var standin = Server.Players[GameServer.STANDIN];
			try
			{
				EnterMainAt("127.08,37.5");
				standin.facebook = FRIEND_FB;
				Me.friends.Add(FRIEND_FB);	// friends made on Facebook (the graph stand-in lists none)
				Type("tap btn_profile OnPointerClick", "wait 1", "tap _tab_contenst2 OnPointerClick", "wait 1");
				Assert.Equal("Invite your friends and play together.", TextOf("popProfile/_txt_invite_desc"));
				Assert.Null(Host.Find("_obj_contents2(Clone)"));

				// Not linked: inviting asks to connect first.
				Type("tap popProfile OnClickInviteMore", "wait 1");
				Assert.Equal("Connect to Facebook?", TextOf("uiMain/_pop_okcancel/_txt_message"));
				Type("tap _pop_okcancel OnOK", "wait 2");
				Assert.Equal("100000000000001", Me.facebook);
				Assert.Equal("100000000000001", DataHelper.facebookID);
				// The friend list came with the FriendUpdate reply: one row, the stand-in castle.
				Assert.StartsWith("Stand-in\nLv.2\n", TextOf("_obj_contents2(Clone)/_txt_desc1"));
				Assert.Equal("(0/" + DataHelper.instance.getCastleModel(DataHelper.instance.getBuildingModel(102).functiontid).maxfriendtroops + ")\nSend Troops",
					TextOf("_obj_contents2(Clone)/_txt_send"));

				Host.TakeLog();
				Type("tap popProfile OnClickInviteMore", "wait 1");
				Assert.Contains("Facebook: AppInvite https://fb.me/APP_LINK_ID", Host.TakeLog());
			}
			finally
			{
				standin.facebook = "";
			}
		}

		[Fact]
		public void FacebookLinksFromTheOptions()
		{
			EnterMainAt("127.09,37.5");
			Type("tap btn_option OnPointerClick", "wait 1");
			Assert.Equal("Facebook", TextOf("popOption/_txt_facebook"));
			Type("tap popOption OnClickFacebook", "wait 1");
			Assert.Equal("Connected", TextOf("popOption/_txt_facebook"));
			// Once linked, linking again only warns.
			Type("tap popOption OnClickFacebook", "wait 1");
			Assert.Equal("Already signed in to Facebook.", TextOf("uiMain/_ui_warning/_txt_message"));
		}

		[Fact]
		public void TheNewsAreReadInTheMail()
		{
			EnterMainAt("127.1,37.5");
			Type("tap btn_mail OnPointerClick", "wait 2");
			Assert.Equal(new[] { "Welcome", "Plunder" }, TextsUnder("(Clone)/_txt_title"));
			Assert.Equal("Search for targets, attack a castle and watch the replay in your mail.", TextsUnder("_txt_message")[1]);
			Assert.Equal(200, Host.Find("_obj_contents0(Clone)#2").GetComponent<RectTransform>().sizeDelta.y);
		}
	}
}
