using System;
using System.Linq;
using game;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
	/// <summary>
	/// The army: training in the academy (press and hold a unit), removing queued troops, finishing
	/// training for gems, a unit's stats, and sending troops to a friend.
	/// </summary>
	public class ArmyTests : GameTest
	{
		const string UNIT = "_pop_training/_tr_unit/_obj_unit(Clone)";		// the first row: Warrior
		const string QUEUED = "_pop_training/_tr_train/_obj_train(Clone)";

		[Fact]
		public void HoldingAUnitQueuesItAndTheAdditionsGoInOneBatch()
		{
			OpenTraining();
			Assert.Equal("Academy Lv.1", TextOf("_pop_training/_txt_name"));
			Assert.Equal("0 / 20", TextOf("_pop_training/_txt_capacity"));
			Assert.NotNull(Host.Find(UNIT + "#3"));		// Warrior, Archer, Cavalry
			Assert.Null(Host.Find(UNIT + "#4"));
			Assert.Equal("20", TextOf(UNIT + "/_grp_need1/_group/_txt_value"));

			// Held 1.1 s: one at the press, then at 0.5, 0.8 and 1.0 s.
			Hold(UNIT, 1.1f);
			Assert.Equal("4", TextOf(QUEUED + "/_txt_count"));
			Assert.Equal("0 ( +4 ) / 20", TextOf("_pop_training/_txt_capacity"));
			Assert.Equal("920 / 5,000", TextOf("uiMain/_txt_food"));
			// The new entry went at once; the three added to it wait for the batch.
			Assert.Equal(1, ServerQueue().Sum(t => t.count));
			Type("wait 2");
			Assert.Equal(4, ServerQueue().Sum(t => t.count));
			lock (Server) Assert.Equal(920, Me.food);
			Assert.Equal("16s", TextOf("Academy Lv.1/_txt_progress"));	// 5 s each, 3 s gone
		}

		[Fact]
		public void TappingAQueuedEntryRemovesOneAfterSendingThePendingAdditions()
		{
			OpenTraining();
			Hold(UNIT, 1.1f);
			// At once, before the batch: the three pending go first, so the server's entry matches.
			Type("tap " + QUEUED + " OnPointerClick", "wait 1");
			Assert.Equal("3", TextOf(QUEUED + "/_txt_count"));
			Assert.Equal("0 ( +3 ) / 20", TextOf("_pop_training/_txt_capacity"));
			Assert.Equal("940 / 5,000", TextOf("uiMain/_txt_food"));
			Assert.Equal(3, ServerQueue().Single().count);
		}

		[Fact]
		public void FinishingNowForGemsPutsTheTroopsInTheTroopList()
		{
			OpenTraining();
			Hold(UNIT, 1.1f);
			Assert.Equal("1", TextOf("_pop_training/_btn_endnow/_txt_endnow"));
			Type("tap _pop_training OnClickEndNow", "wait 1");
			Assert.Equal("End Now", TextOf("_pop_okcancel/_txt_title"));
			Assert.Equal("1", TextOf("_pop_okcancel/_grp_goods0/_group/_txt_value"));
			Type("tap _pop_okcancel OnOK", "wait 1");
			Assert.Equal("99", TextOf("uiMain/_txt_cash"));
			Assert.Null(Host.Find(QUEUED));
			Assert.Null(Host.Find("_pop_training/_btn_endnow"));
			Assert.Equal("4 / 20", TextOf("_pop_training/_txt_capacity"));
			Assert.Equal("4", TextOf(UNIT + "/_txt_count"));

			Type("tap _pop_training MoveOut", "tap btn_troops OnPointerClick", "wait 1");
			Assert.Equal("4", TextOf("_grp_troops/_obj_troop(Clone)/_txt_count"));
			Assert.Equal("4 / 20", TextOf("uiMain/_txt_troop_load"));
			lock (Server) Assert.Equal(4, Me.units[10100]);
			Assert.Empty(ServerQueue());
		}

		[Fact]
		public void TheAcademyRowFinishesNowOrOffersTheCashShopWhenGemsAreShort()
		{
			OpenTraining();
			Hold(UNIT, 1.1f);
			// The batch's reply brings the server's gems: none.
			lock (Server) Me.cash = 0;
			Type("tap _pop_training MoveOut", "wait 2");
			Assert.Equal("4", TextOf("Academy Lv.1/_tr_train/_obj_train(Clone)/_txt_count"));
			Assert.Equal("0", TextOf("uiMain/_txt_cash"));
			Type("tap \"Academy Lv.1\" OnClickEndNow", "wait 1");
			Assert.Equal("Confirm", TextOf("_pop_okcancel/_txt_title"));
			lock (Server) Me.cash = 10;		// bought meanwhile; the shop's reply brings it
			Type("tap _pop_okcancel OnOK", "wait 1");
			Assert.NotNull(Host.Find("uiMain/_grp_shop"));
			Assert.Equal("10", TextOf("uiMain/_txt_cash"));
			Assert.Equal(4, ServerQueue().Single().count);

			Type("tap _grp_shop MoveOut", "wait 1", "tap btn_buildings OnPointerClick", "wait 1");
			Type("tap \"Academy Lv.1\" OnClickEndNow", "wait 1");
			Assert.Equal("End Now", TextOf("_pop_okcancel/_txt_title"));
			Type("tap _pop_okcancel OnOK", "wait 1");
			Assert.Equal("Empty", TextOf("Academy Lv.1/_txt_progress"));
			lock (Server) Assert.Equal(4, Me.units[10100]);
		}

		[Fact]
		public void AUnitsStatsShowFromTheTrainingTheTroopListAndTheSendList()
		{
			OpenTraining();
			Type("tap " + UNIT + " OnClickInfo", "wait 1");
			Assert.Equal("Warrior Lv.1", TextOf("_pop_troops_info/_txt_name"));
			Assert.Equal("10", TextOf("_pop_troops_info/_txt_dps_value"));
			Assert.Equal("100", TextOf("_pop_troops_info/_txt_hp_value"));
			Assert.Equal("Melee", TextOf("_pop_troops_info/_txt_atktype_value"));
			Assert.Equal("1", TextOf("_pop_troops_info/_txt_capacity_value"));
			Assert.Equal("5s", TextOf("_pop_troops_info/_txt_needtime_value"));
			Assert.Equal("20", TextOf("_pop_troops_info/_grp_buy1/_icn_buy1_value"));
			Assert.Null(Host.Find("_pop_troops_info/_grp_buy2"));
			Assert.Equal("20.0", TextOf("_pop_troops_info/_txt_movespeed_value"));
			Assert.Equal("A sturdy fighter with sword and shield.", TextOf("_pop_troops_info/_txt_desc"));

			Type("tap _pop_troops_info MoveOut", "tap _pop_training MoveOut", "wait 1", "tap btn_troops OnPointerClick", "wait 1");
			Assert.Null(Host.Find("uiMain/_pop_troops_info"));
			Type("tap _grp_troops/_obj_troop(Clone)#3 OnClickInfo", "wait 1");
			Assert.Equal("Cavalry Lv.1", TextOf("_pop_troops_info/_txt_name"));
			Assert.Equal("12", TextOf("_pop_troops_info/_txt_dps_value"));		// 16 x 0.8
			Assert.Equal("2", TextOf("_pop_troops_info/_txt_capacity_value"));
			Assert.Equal("20", TextOf("_pop_troops_info/_grp_buy2/_icn_buy2_value"));
			// Back to the Warrior: no second cost, and the Cavalry's is not left showing.
			Type("tap _pop_troops_info MoveOut", "wait 1", "tap _grp_troops/_obj_troop(Clone) OnClickInfo", "wait 1");
			Assert.Equal("Warrior Lv.1", TextOf("_pop_troops_info/_txt_name"));
			Assert.Null(Host.Find("_icn_buy2_value"));
		}

		[Fact]
		public void SendingTroopsToAFriendRaisesTheirCountAndLowersMine()
		{
			var friend = FriendWithFacebook("100000000000092");
			StartAs("100000000000091");
			string me = DataHelper.playerCode;
			lock (Server) Me.friends.Add("100000000000092");	// what the graph would list
			TrainFour();

			Type("tap btn_profile OnPointerClick", "wait 1", "tap popProfile/_tab_contenst2 OnPointerClick", "wait 2");
			const string ROW = "popProfile/_grp_contents/_obj_contents2(Clone)";
			Assert.StartsWith(Alias(friend) + "\nLv.1\nCastle Lv. 1", TextOf(ROW + "/_txt_desc1"));
			Assert.Equal("(0/5)\nSend Troops", TextOf(ROW + "/_txt_send"));

			Type("tap " + ROW + " OnClickSend", "wait 1");
			Assert.Equal(Alias(friend), TextOf("_pop_send_troops/_txt_title"));
			Assert.Equal("4", TextOf("_pop_send_troops/_tr_units/_obj_unit(Clone)/_txt_count"));
			Type("tap _pop_send_troops/_tr_units/_obj_unit(Clone) OnClickInfo", "wait 1");
			Assert.Equal("Warrior Lv.1", TextOf("_pop_troops_info/_txt_name"));
			Type("tap _pop_troops_info MoveOut", "wait 1");

			Type("tap _pop_send_troops/_tr_units/_obj_unit(Clone) OnClickUnit", "wait 1");
			Assert.Equal("3", TextOf("_pop_send_troops/_tr_units/_obj_unit(Clone)/_txt_count"));
			Assert.Equal("(1/5)\nSend Troops", TextOf(ROW + "/_txt_send"));
			Assert.Equal("3 / 20", TextOf("uiMain/_txt_troop_load"));
			lock (Server)
			{
				Assert.Equal(3, Server.Players[me].units[10100]);
				Assert.Equal("10100", Castle(Server.Players[friend]).allies);
				Assert.Equal(1, Server.Players[me].sent[friend]);
			}
		}

		[Fact]
		public void AFriendAtItsSendOrTroopLimitIsRefusedWithAWarning()
		{
			var friend = FriendWithFacebook("100000000000094");
			StartAs("100000000000093");
			lock (Server)
			{
				Me.friends.Add("100000000000094");
				Me.sent[friend] = 5;			// FRIEND_SEND_MAX
			}
			TrainFour();
			const string ROW = "popProfile/_grp_contents/_obj_contents2(Clone)";
			const string UNIT_ROW = "_pop_send_troops/_tr_units/_obj_unit(Clone)";
			Type("tap btn_profile OnPointerClick", "wait 1", "tap popProfile/_tab_contenst2 OnPointerClick", "wait 2");
			// The send count resets when the server's day turns; the friend logged in 38 s ago.
			Assert.StartsWith("0m\nSend Reset : ", TextOf(ROW + "/_txt_desc2"));
			Assert.EndsWith("\n38s ago", TextOf(ROW + "/_txt_desc2"));
			Type("tap " + ROW + " OnClickSend", "wait 1", "tap " + UNIT_ROW + " OnClickUnit", "wait 1");
			Assert.Equal("No more sends left for today.", TextOf("_ui_warning/_txt_message"));
			Assert.Equal("4", TextOf(UNIT_ROW + "/_txt_count"));

			// Under the send limit, but the friend's castle holds its most allies (5 at castle level 1).
			lock (Server)
			{
				Me.sent[friend] = 0;
				Castle(Server.Players[friend]).allies = "10100:10100:10100:10100:10100";
			}
			Type("tap _pop_send_troops MoveOut", "tap popProfile/_tab_contenst0 OnPointerClick", "wait 2",
				"tap popProfile/_tab_contenst2 OnPointerClick", "wait 2");
			Assert.Equal("(5/5)\nSend Troops", TextOf(ROW + "/_txt_send"));
			Type("tap " + ROW + " OnClickSend", "wait 1", "tap " + UNIT_ROW + " OnClickUnit", "wait 1");
			Assert.Contains("Your friend's camp is full.", TextOf("_ui_warning/_txt_message"));
			lock (Server) Assert.Equal(4, Me.units[10100]);
		}

		[Fact]
		public void TooFewResourcesOffersTheResourceShopAndQueuesNothingMore()
		{
			OpenTraining();
			// The reply to the first press brings the server's food: 45 - 20 = 25, enough for one more.
			lock (Server) Me.food = 45;
			Type("tap " + UNIT + " OnPointerDown", "tap " + UNIT + " OnPointerUp", "wait 1");
			Assert.Equal("25 / 5,000", TextOf("uiMain/_txt_food"));
			Type("tap " + UNIT + " OnPointerDown", "tap " + UNIT + " OnPointerUp", "wait 1");
			Type("tap " + UNIT + " OnPointerDown", "tap " + UNIT + " OnPointerUp", "wait 1");
			Assert.Equal("Not enough resources. Go to the shop?", TextOf("_pop_okcancel/_txt_message"));
			Assert.Equal("2", TextOf(QUEUED + "/_txt_count"));
			Assert.Equal("5 / 5,000", TextOf("uiMain/_txt_food"));
			Type("tap _pop_okcancel OnOK", "wait 1");
			Assert.Equal("Gold", TextOf("_grp_shop/_obj_shop_item(Clone)/_txt_title"));
			Type("wait 2");
			Assert.Equal(2, ServerQueue().Single().count);
		}

		[Fact]
		public void ALockedUnitOrAFullQueueIsRefusedWithAWarning()
		{
			OpenTraining();
			Type("tap " + UNIT + "#2 OnPointerDown", "tap " + UNIT + "#2 OnPointerUp", "wait 1");
			Assert.Equal("Upgrade the academy first.", TextOf("_ui_warning/_txt_message"));
			Assert.Null(Host.Find(QUEUED));
			Assert.Equal("1,000 / 5,000", TextOf("uiMain/_txt_food"));

			// An academy of level 2 (the reply to the first press brings it) teaches Archers too;
			// alternating makes a new entry each press, up to five.
			lock (Server) Me.buildings.First(b => b.btype == (int)BuildType.Academy).btid = 802;
			foreach (var row in new[] { UNIT, UNIT + "#2", UNIT, UNIT + "#2", UNIT, UNIT + "#2" })
				Type("tap " + row + " OnPointerDown", "tap " + row + " OnPointerUp");
			Assert.EndsWith("The training queue is full.", TextOf("_ui_warning/_txt_message"));
			Assert.NotNull(Host.Find(QUEUED + "#5"));
			Assert.Null(Host.Find(QUEUED + "#6"));
			Assert.Equal(new[] { 10100, 10200, 10100, 10200, 10100 }, ServerQueue().Select(t => t.tid));
		}

		[Fact]
		public void AFullCampHoldsTrainingAndFinishingNowTakesOnlyWhatFits()
		{
			OpenTraining();
			Hold(UNIT, 6f);
			Type("wait 2");
			// One finished in the 6 s held; the rest wait, more than the camp's 20 in all.
			int total;
			lock (Server) total = Me.units[10100] + ServerQueue().Single().count;
			Assert.True(total > 20);
			Assert.Equal("1 ( +" + (total - 1) + " ) / 20", TextOf("_pop_training/_txt_capacity"));
			// The 19 that fit: about 19 x 5 s, 2 gems.
			Assert.Equal("2", TextOf("_pop_training/_btn_endnow/_txt_endnow"));
			Type("tap _pop_training OnClickEndNow", "wait 1", "tap _pop_okcancel OnOK", "wait 1");
			Assert.Equal("98", TextOf("uiMain/_txt_cash"));
			Assert.Equal("20 ( +" + (total - 20) + " ) / 20", TextOf("_pop_training/_txt_capacity"));
			Assert.Equal((total - 20).ToString(), TextOf(QUEUED + "/_txt_count"));
			Assert.Null(Host.Find("_pop_training/_btn_endnow"));
			// The rest wait while the camp is full.
			Type("tap _pop_training MoveOut", "wait 10");
			Assert.Equal("Full", TextOf("Academy Lv.1/_txt_progress"));
			Assert.Equal((total - 20).ToString(), TextOf("Academy Lv.1/_tr_train/_obj_train(Clone)/_txt_count"));
			lock (Server) Assert.Equal(20, Me.units[10100]);
			Assert.Equal(total - 20, ServerQueue().Single().count);
		}

		[Fact]
		public void AnUpgradingAcademyRowShowsNoTrainingRows()
		{
			OpenTraining();
			// The academy's next level needs castle level 2; the reply to the press brings it.
			lock (Server) Castle(Me).btid = 102;
			Type("tap " + UNIT + " OnPointerDown", "tap " + UNIT + " OnPointerUp", "tap _pop_training MoveOut", "wait 1");
			Assert.Equal("1", TextOf("Academy Lv.1/_tr_train/_obj_train(Clone)/_txt_count"));
			Type("tap \"Academy Lv.1\" OnClickUpgrade", "wait 1", "tap _pop_building OnClickUpgrade", "wait 1");
			Assert.Equal("20s", TextOf("Academy Lv.1/_txt_progress"));
			Assert.Null(Host.Find("Academy Lv.1/_tr_train/_obj_train(Clone)"));
		}

		//===================================================
		static System.Collections.Generic.List<TrainingEntry> ServerQueue()
		{
			lock (Server) return Me.buildings.First(b => b.btype == (int)BuildType.Academy).queue.ToList();
		}

		static void OpenTraining()
		{
			EnterMain();
			// The mines and orchards yield nothing meanwhile, so the food shown is the food paid.
			StopProduction(Me);
			Type("tap btn_buildings OnPointerClick", "wait 1", "tap \"Academy Lv.1\" OnClickTrain", "wait 1");
			Assert.NotNull(Host.Find("uiMain/_pop_training"));
		}

		/// <summary>
		/// Presses a row, holds it that long and lets go.
		/// </summary>
		static void Hold(string row, float seconds)
		{
			Type("tap " + row + " OnPointerDown", "wait " + seconds.ToString(System.Globalization.CultureInfo.InvariantCulture), "tap " + row + " OnPointerUp");
		}

		/// <summary>
		/// Four warriors queued and finished for a gem; the pop-ups closed.
		/// </summary>
		static void TrainFour()
		{
			Type("tap btn_buildings OnPointerClick", "wait 1", "tap \"Academy Lv.1\" OnClickTrain", "wait 1");
			Hold(UNIT, 1.1f);
			Type("tap _pop_training OnClickEndNow", "wait 1", "tap _pop_okcancel OnOK", "wait 1",
				"tap _pop_training MoveOut", "tap _grp_buildings MoveOut", "wait 1");
			lock (Server) Assert.Equal(4, Me.units[10100]);
		}

		/// <summary>
		/// Another phone: a new guest who links Facebook with that id. Returns its player code.
		/// </summary>
		static string FriendWithFacebook(string facebook_id)
		{
			StartAs(facebook_id);
			return DataHelper.playerCode;
		}

		/// <summary>
		/// A fresh phone (engine and data folder) whose Facebook user is that id: a new guest in
		/// Main with its castle placed, who links Facebook from the profile.
		/// </summary>
		static void StartAs(string facebook_id)
		{
			SignOutOfFacebook();
			Environment.SetEnvironmentVariable("FB_USER_ID", facebook_id);
			NewPhone();
			EnterMain();
			Type("tap _grp_set_castle OnClickCheck", "tap _pop_okcancel OnOK", "wait 2", "tap btn_profile OnPointerClick", "wait 1", "tap popProfile OnClickInviteMore", "wait 1",
				"tap _pop_okcancel OnOK", "wait 1", "tap popProfile MoveOut", "wait 1");
			lock (Server) Assert.Equal(facebook_id, Me.facebook);
		}
	}
}
