/*
 * Drives the base screen through scripted taps and waits passed to Type, then checks both the
 * shown texts and the player's state on the test server (Me). EnterBase is the shared setup for
 * most tests: it enters Main, stops production, lets a test change the player on the server,
 * places the castle and opens the buildings list. Each test then walks one job (build, buy a
 * shortfall with gems, upgrade, cancel for a refund, finish now, hire a builder, deploy a tower)
 * or one rule or error path. The costs asserted are traced from a start of 1,000 gold, 1,000 food
 * and 100 gems: a balista costs 300 gold, a castle upgrade 500 gold and 200 food.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using game;
using ui;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
	/// <summary>
	/// The base: build, upgrade, cancel, finish now, builders, towers and the castle's place.
	/// </summary>
	public class BaseTests : GameTest
	{
		/// <summary>
		/// Path of the balista's row in the buildings list; Type commands wrap it in quotes because
		/// the name holds spaces.
		/// </summary>
		const string BALISTA = "_grp_buildings/Balista Tower Lv.1";

		/// <summary>
		/// Returns the first building of that type in the player's list on the server, and throws
		/// if there is none; with two balistas, as in the last test, it returns the first.
		/// </summary>
		static BuildingBean Mine(BuildType type)
		{
			return Me.buildings.First(b => b.btype == (int)type);
		}

		/// <summary>
		/// A new guest in Main with the castle placed (the town's timers run from then on) and the
		/// buildings list open; `setup` changes the player on the server before the castle's reply.
		/// </summary>
		static void EnterBase(System.Action<GameServer.PlayerState> setup = null)
		{
			EnterMain();
			// The mines make nothing during a test, so the goods change only by the jobs.
			StopProduction(Me);
			if (setup != null)
				setup(Me);
			// The castle tap opens a confirmation and OK places the castle; each "wait 1" gives
			// the reply time to arrive before the next step.
			Type("tap _grp_set_castle OnClickCheck", "tap _pop_okcancel OnOK", "wait 1", "tap btn_buildings OnPointerClick", "wait 1");
		}

		/// <summary>
		/// Builds the balista tower and finishes it for a gem.
		/// </summary>
		static void BuildBalista()
		{
			// OnClickCancel on a row under construction reopens the building pop-up, whose End Now
			// button finishes the job for one gem, so the player is left with 99 gems.
			Type("tap \"" + BALISTA + "\" OnClickBuild", "wait 1", "tap _pop_building OnClickUpgrade", "wait 1",
				"tap \"" + BALISTA + "\" OnClickCancel", "wait 1", "tap _pop_building OnClickEndNow", "tap _pop_okcancel OnOK", "wait 1");
		}

		/// <summary>
		/// True when Host.Find resolves the path to an object.
		/// </summary>
		static bool Shown(string path)
		{
			return Host.Find(path) != null;
		}

		// ---------------------------------------------------------------- the jobs

		[Fact]
		public void CastleIsPlacedOnTheMapTheFirstTime()
		{
			EnterMain();
			Assert.True(Shown("uiMain/_grp_set_castle"));
			// A new player starts at level 1 with no experience.
			Assert.Equal("LV.1(0.0%)", TextOf("_grp_set_castle/_txt_exp"));

			// Moves the map to longitude 127.52, latitude 37.5 before asking to build there.
			Type("tap OnlineMaps set_position 127.52,37.5", "tap _grp_set_castle OnClickCheck");
			Assert.Equal("Build your castle here?", TextOf("_pop_okcancel/_txt_message"));
			// On a phone whose culture writes a decimal comma, the place still goes out with a dot.
			var culture = CultureInfo.CurrentCulture;
			try
			{
				CultureInfo.CurrentCulture = new CultureInfo("de-DE");
				Type("tap _pop_okcancel OnOK", "wait 1");
			}
			finally
			{
				// The culture is put back even if a step throws, so later tests do not run under
				// German number formatting.
				CultureInfo.CurrentCulture = culture;
			}
			// The longitude sent while de-DE was current must still reach the server as 127.52,
			// checked to three decimals.
			Assert.Equal(127.52, Me.x, 3);

			Assert.False(Shown("uiMain/_grp_set_castle"));
			Vector2 centre = OnlineMaps.instance.position;
			// The phone's castle position, the server's coordinates and the map centre must all
			// agree.
			Assert.Equal(new Vector2(Me.x, Me.y), DataHelper.instance.castle_pos);
			Assert.Equal(centre.x, Me.x, 3);
			Assert.Equal(centre.y, Me.y, 3);
			NoErrors();
		}

		[Fact]
		public void NewBuildingIsBuiltAndCompletesAfterItsTime()
		{
			EnterBase();
			Assert.Equal("Build it!", TextOf(BALISTA + "/_grp_progress/_txt_progress"));
			// The starting gold is 1,000 in a storage that holds 5,000.
			Assert.Equal("1,000 / 5,000", TextOf("_grp_buildings/Gold Storage Lv.1/_txt_progress"));

			Type("tap \"" + BALISTA + "\" OnClickBuild", "wait 1");
			Assert.Equal("Build it", TextOf("_pop_building/_txt_title"));
			Assert.Equal("Balista Tower Lv.1", TextOf("_pop_building/_txt_name"));
			Assert.Equal("300", TextOf("_pop_building/_grp_needs0/_group/_txt_value"));
			Assert.Equal("15s", TextOf("_pop_building/_grp_time/_txt_time"));

			Type("tap _pop_building OnClickUpgrade", "wait 1");
			Assert.False(Shown("uiMain/_pop_building"));
			Assert.Equal((int)BuildState.Building, Mine(BuildType.BalistaTower).bstate);
			// 1,000 gold minus the 300 cost leaves 700, and the only builder is now busy.
			Assert.Equal("700 / 5,000", TextOf("uiMain/_txt_gold"));
			Assert.Equal("0 / 1", TextOf("uiMain/_txt_builders"));
			// One second of the 15 has passed during "wait 1", so 14 s remain.
			Assert.Equal("14s", TextOf(BALISTA + "/_grp_progress/_txt_progress"));
			Assert.Equal("700 / 5,000", TextOf("_grp_buildings/Gold Storage Lv.1/_txt_progress"));

			// After the full 15 s the tower is done and its builder is free again.
			Type("wait 15");
			Assert.Equal((int)BuildState.Normal, Mine(BuildType.BalistaTower).bstate);
			Assert.Equal("Balista Tower\nLv.1", TextOf(BALISTA + "/_txt_name"));
			Assert.Equal("1 / 1", TextOf("uiMain/_txt_builders"));
			NoErrors();
		}

		[Fact]
		public void TooFewResourcesBuysTheShortfallThenBuilds()
		{
			// 100 gold against a cost of 300 leaves a shortfall of 200.
			EnterBase(me => me.gold = 100);
			Type("tap \"" + BALISTA + "\" OnClickBuild", "wait 1");
			// The cost turns red when the player cannot pay; the needs rows are read through
			// Host.Get from the pop-up's _grp_needs field.
			Assert.Equal("Red", ColorName(Host.Get<Text>(Host.Get<popBuilding.grpNeed[]>(uiMain.instance.pop_building, "_grp_needs")[0], "_txt_value").color));

			Type("tap _pop_building OnClickUpgrade", "wait 1");
			Assert.Equal("Build it", TextOf("_pop_okcancel/_txt_title"));
			Assert.Equal("Not enough resources. Buy the rest with gems?", TextOf("_pop_okcancel/_txt_message"));
			Assert.Equal("200", TextOf("_pop_okcancel/_grp_goods0/_group/_txt_value"));	// gold missing
			Assert.Equal("2", TextOf("_pop_okcancel/_grp_goods2/_group/_txt_value"));		// its price in gems

			Type("tap _pop_okcancel OnOK", "wait 1");
			// Two gems buy the missing 200 gold: 100 − 2 leaves 98 gems, and all of the gold is
			// spent.
			Assert.Equal(98, Me.cash);
			Assert.Equal(0, Me.gold);
			Assert.Equal((int)BuildState.Building, Mine(BuildType.BalistaTower).bstate);
			Assert.Equal("98", TextOf("uiMain/_txt_cash"));
			Assert.False(Shown("uiMain/_pop_building"));
			NoErrors();
		}

		[Fact]
		public void LockedBuildingShowsItsUnlockMessage()
		{
			// A cannon tower needs a Lv.2 castle; this one is offered at Lv.1.
			EnterBase(me => me.buildings.Add(new BuildingBean { bid = me.next_bid++, btype = (int)BuildType.CannonTower, btid = 1401, bstate = (int)BuildState.Unlocked }));
			NetHelper.instance.RequestPing();
			Type("wait 1", "tap \"_grp_buildings/Cannon Tower Lv.1\" OnClickBuild", "wait 1");
			Assert.Equal("Requires Castle Lv.2.", TextOf("_pop_building/_grp_warn/_group/_txt_warning"));
			// The warning shows at once, with no wait, and the building stays Unlocked.
			Type("tap _pop_building OnClickUpgrade");
			Assert.Equal("Requires Castle Lv.2.", TextOf("uiMain/_ui_warning/_txt_message"));
			Assert.Equal((int)BuildState.Unlocked, Mine(BuildType.CannonTower).bstate);
			// The warning text is gone after the 4 s wait.
			Type("tap _pop_building MoveOut", "wait 4");
			Assert.False(Shown("uiMain/_ui_warning/_txt_message"));

			// Raising a gold mine to Lv.2 also needs castle Lv.2, so it is refused and the gold
			// stays at 1,000.
			Type("tap \"_grp_buildings/Gold Mine Lv.1\" OnClickUpgrade", "wait 1");
			Assert.Equal("Gold Mine Lv.2", TextOf("_pop_building/_txt_name"));
			Assert.Equal("Requires Castle Lv.2.", TextOf("_pop_building/_grp_warn/_group/_txt_warning"));

			Type("tap _pop_building OnClickUpgrade");
			Assert.Equal("Requires Castle Lv.2.", TextOf("uiMain/_ui_warning/_txt_message"));
			Assert.Equal((int)BuildState.Normal, Mine(BuildType.GoldMine).bstate);
			Assert.Equal(1000, Me.gold);
			NoErrors();
		}

		[Fact]
		public void CastleUpgradeCompletesAndShowsWhatItUnlocks()
		{
			EnterBase();
			Type("tap \"_grp_buildings/Castle Lv.1\" OnClickUpgrade", "wait 1");
			Assert.Equal("Upgrade", TextOf("_pop_building/_txt_title"));
			Assert.Equal("Castle Lv.2", TextOf("_pop_building/_txt_name"));
			// Castle Lv.2 costs 500 gold and 200 food.
			Assert.Equal("500", TextOf("_pop_building/_grp_needs0/_group/_txt_value"));
			Assert.Equal("200", TextOf("_pop_building/_grp_needs1/_group/_txt_value"));
			// Castle Lv.2 allows one more gold mine, orchard, camp and a cannon tower.
			Assert.Equal(4, Host.ActiveTexts().Count(t => Host.PathOf(t.gameObject).Contains("_pop_building/_grp_unlock/")));
			Assert.Null(Host.Find("_pop_building/_grp_desc"));

			Type("tap _pop_building OnClickUpgrade", "wait 1");
			Assert.Equal((int)BuildState.Upgrading, Mine(BuildType.Castle).bstate);
			// 1,000 − 500 leaves 500 gold and 1,000 − 200 leaves 800 food.
			Assert.Equal("500 / 5,000", TextOf("uiMain/_txt_gold"));
			Assert.Equal("800 / 5,000", TextOf("uiMain/_txt_food"));
			Assert.False(Shown("uiMain/_pop_complete"));

			Type("wait 30");
			// The castle's btid goes from 101 at Lv.1 to 102 at Lv.2.
			Assert.Equal(102, Mine(BuildType.Castle).btid);
			Assert.True(Shown("uiMain/_pop_complete"));
			Assert.Equal("Castle Lv.2", TextOf("_pop_complete/_txt_name"));
			// Each of the four unlocked buildings shows a count of 1.
			Assert.Equal(new[] { "1", "1", "1", "1" }, Host.ActiveTexts().Where(t => Host.PathOf(t.gameObject).Contains("_pop_complete/_tr_view/")).Select(t => t.text));
			Assert.Equal("Castle Lv.2", TextOf("_grp_buildings/Castle Lv.2/_txt_name"));
			Assert.Equal("Build it!", TextOf("_grp_buildings/Cannon Tower Lv.1/_grp_progress/_txt_progress"));
			NoErrors();
		}

		[Fact]
		public void UpgradedMineGivesItsFirstBatchOnThePhoneAndTheServerAlike()
		{
			// The castle is set to Lv.2 on the server so that the gold mine may be upgraded.
			EnterBase(me => Mine(BuildType.Castle).btid = 102);
			NetHelper.instance.RequestPing();
			Type("wait 1", "tap \"_grp_buildings/Gold Mine Lv.1\" OnClickUpgrade", "wait 1", "tap _pop_building OnClickUpgrade", "wait 1");
			// The mine upgrade costs 300, so 1,000 becomes 700.
			Assert.Equal("700 / 5,000", TextOf("uiMain/_txt_gold"));

			// Done after 20 s: the first batch of 20 comes at once, and the completion's ping keeps it.
			Type("wait 21");
			Assert.Equal((int)BuildState.Normal, Mine(BuildType.GoldMine).bstate);
			// 700 plus the first batch of 20 gives 720.
			Assert.Equal(720, Me.gold);
			Assert.Equal("720 / 5,000", TextOf("uiMain/_txt_gold"));
			NoErrors();
		}

		[Fact]
		public void ConstructionIsCancelledWithItsRefund()
		{
			EnterBase();
			Type("tap \"" + BALISTA + "\" OnClickBuild", "wait 1", "tap _pop_building OnClickUpgrade", "wait 1");
			Type("tap \"" + BALISTA + "\" OnClickCancel", "wait 1");
			Assert.Equal("Restoration", TextOf("_pop_building/_txt_subtitle"));
			Assert.Equal("240", TextOf("_pop_building/_grp_needs0/_group/_txt_value"));	// 80% of 300

			Type("tap _pop_building OnClickCancel");
			Assert.Equal("Cancel", TextOf("_pop_okcancel/_txt_title"));
			Assert.Equal("240", TextOf("_pop_okcancel/_grp_goods0/_group/_txt_value"));
			Type("tap _pop_okcancel OnOK", "wait 1");

			Assert.Equal((int)BuildState.Unlocked, Mine(BuildType.BalistaTower).bstate);
			// The refund of 240 on 700 gives 940, and the builder is free again.
			Assert.Equal(940, Me.gold);
			Assert.Equal("940 / 5,000", TextOf("uiMain/_txt_gold"));
			Assert.Equal("1 / 1", TextOf("uiMain/_txt_builders"));
			Assert.Equal("Build it!", TextOf(BALISTA + "/_grp_progress/_txt_progress"));
			Assert.False(Shown("uiMain/_pop_building"));
			NoErrors();
		}

		[Fact]
		public void FinishNowForGemsFromThePopUpAndFromTheShop()
		{
			EnterBase();
			Type("tap \"" + BALISTA + "\" OnClickBuild", "wait 1", "tap _pop_building OnClickUpgrade", "wait 1");
			Type("tap \"" + BALISTA + "\" OnClickCancel", "wait 1");
			// Finishing the job now costs one gem, so 100 gems become 99.
			Assert.Equal("1", TextOf("_pop_building/_btn_now/_txt_now_price"));
			Type("tap _pop_building OnClickEndNow");
			Assert.Equal("End Now", TextOf("_pop_okcancel/_txt_title"));
			Assert.Equal("1", TextOf("_pop_okcancel/_grp_goods0/_group/_txt_value"));
			Type("tap _pop_okcancel OnOK", "wait 1");
			Assert.Equal((int)BuildState.Normal, Mine(BuildType.BalistaTower).bstate);
			Assert.Equal("99", TextOf("uiMain/_txt_cash"));
			Assert.False(Shown("uiMain/_pop_building"));

			// From the gem shop: a row for the castle's upgrade at work.
			Type("tap \"_grp_buildings/Castle Lv.1\" OnClickUpgrade", "wait 1", "tap _pop_building OnClickUpgrade", "wait 1");
			Type("tap uiMain OnGoCashShop", "wait 1");
			Assert.Equal("Castle Lv.1", TextOf("_grp_shop/Castle Lv.1/_txt_name"));
			Assert.Equal("1", TextOf("_grp_shop/Castle Lv.1/_txt_end_price"));
			Type("tap \"_grp_shop/Castle Lv.1\" OnClickEndNow");
			Assert.Equal("End Now", TextOf("_pop_okcancel/_txt_title"));
			Type("tap _pop_okcancel OnOK", "wait 1");
			Assert.Equal(102, Mine(BuildType.Castle).btid);
			// A second gem is spent: 99 − 1 leaves 98.
			Assert.Equal(98, Me.cash);
			Assert.Equal("98", TextOf("uiMain/_txt_cash"));
			// Once the job is done, its row leaves the shop.
			Assert.Null(Host.Find("_grp_shop/Castle Lv.1"));
			Assert.True(Shown("uiMain/_pop_complete"));
			NoErrors();
		}

		[Fact]
		public void BuilderIsHiredWhenNoneIsFree()
		{
			EnterBase();
			// The balista takes the only builder, so the castle upgrade that follows finds none
			// free.
			Type("tap \"" + BALISTA + "\" OnClickBuild", "wait 1", "tap _pop_building OnClickUpgrade", "wait 1");
			Type("tap \"_grp_buildings/Castle Lv.1\" OnClickUpgrade", "wait 1");
			Assert.Equal("No free builder.", TextOf("_pop_building/_grp_warn/_group/_txt_warning"));
			Type("tap _pop_building OnClickUpgrade");
			Assert.Equal("All builders are busy. Hire another builder?", TextOf("_pop_okcancel/_txt_message"));

			Type("tap _pop_okcancel OnOK");		// uiMain.OnClickBuilders: the price
			// A second builder costs 50 gems.
			Assert.Equal("50", TextOf("_pop_okcancel/_grp_goods2/_group/_txt_value"));
			Type("tap _pop_okcancel OnOK", "wait 1");
			// The Sham building's btid holds the number of builders: 1 becomes 2.
			Assert.Equal(2, Mine(BuildType.Sham).btid);
			// 100 − 50 leaves 50 gems.
			Assert.Equal(50, Me.cash);
			Assert.Equal("1 / 2", TextOf("uiMain/_txt_builders"));
			Assert.Equal("50", TextOf("uiMain/_txt_cash"));

			// The building pop-up is still open, so tapping Upgrade again now starts the castle
			// job on the new builder.
			Type("tap _pop_building OnClickUpgrade", "wait 1");
			Assert.Equal((int)BuildState.Upgrading, Mine(BuildType.Castle).bstate);
			Assert.Equal("0 / 2", TextOf("uiMain/_txt_builders"));
			NoErrors();
		}

		[Fact]
		public void TowerIsDeployedAndWithdrawnAndItsInfoShown()
		{
			EnterBase();
			BuildBalista();
			Type("tap \"" + BALISTA + "\" OnClickInfo", "wait 1");
			Assert.Equal("Balista Tower Lv.1", TextOf("_pop_tower_info/_txt_name"));
			// A Lv.1 balista has 15 damage per second and 500 hit points.
			Assert.Equal("15", TextOf("_pop_tower_info/_txt_dps_value"));
			Assert.Equal("500", TextOf("_pop_tower_info/_txt_hp_value"));
			Type("tap _pop_tower_info MoveOut", "wait 1");

			Type("tap \"" + BALISTA + "\" OnClickDeploy", "wait 1");
			Assert.True(Shown("uiMain/_pop_deploy_tower"));
			Assert.Equal("Balista Tower\nLv.1", TextOf("_pop_deploy_tower/_grp_towers/_obj_towers(Clone)/_txt_name"));
			// Chooses slot 3, then deploys the tower's entry in the list.
			Type("tap _pop_deploy_tower OnClickSlot 3", "tap \"_obj_towers(Clone)\" OnClickDeploy", "wait 1");
			Assert.Equal(3, Mine(BuildType.BalistaTower).slot);
			Assert.True(Shown("_grp_towers/_obj_towers(Clone)/_btn_pullout"));
			Assert.True(Shown("_pop_deploy_tower/_slots3/_img_icon"));

			Type("tap \"_obj_towers(Clone)\" OnClickPullout", "wait 1");
			// A slot of −1 marks a tower that is not deployed.
			Assert.Equal(-1, Mine(BuildType.BalistaTower).slot);
			Assert.True(Shown("_grp_towers/_obj_towers(Clone)/_btn_deploy"));
			Assert.False(Shown("_pop_deploy_tower/_slots3/_img_icon"));
			NoErrors();
		}

		// ---------------------------------------------------------------- rules and error paths

		[Fact]
		public void ShortfallBeyondTheGemsOffersTheCashShopAndBuildsNothing()
		{
			// The shortfall of 200 gold needs 2 gems, one more than the player has.
			EnterBase(me => { me.gold = 100; me.cash = 1; });
			// The taps run with no wait between them.
			Type("tap \"" + BALISTA + "\" OnClickBuild", "wait 1", "tap _pop_building OnClickUpgrade", "tap _pop_okcancel OnOK");
			Assert.Equal("Not enough gems. Go to the gem shop?", TextOf("_pop_okcancel/_txt_message"));
			Type("tap _pop_okcancel OnOK", "wait 1");
			Assert.True(Shown("uiMain/_grp_shop"));
			Assert.Equal((int)BuildState.Unlocked, Mine(BuildType.BalistaTower).bstate);
			Assert.Equal(100, Me.gold);
			Assert.Equal(1, Me.cash);
			NoErrors();
		}

		[Fact]
		public void FinishNowAndBuildersWithoutGemsOfferTheCashShop()
		{
			// With no gems the balista can still be built with gold; only finishing now and hiring
			// need gems.
			EnterBase(me => me.cash = 0);
			Type("tap \"" + BALISTA + "\" OnClickBuild", "wait 1", "tap _pop_building OnClickUpgrade", "wait 1");

			Type("tap \"" + BALISTA + "\" OnClickCancel", "wait 1", "tap _pop_building OnClickEndNow");
			Assert.Equal("Not enough gems. Go to the gem shop?", TextOf("_pop_okcancel/_txt_message"));
			Type("tap _pop_okcancel OnCancel", "tap _pop_building MoveOut", "wait 1");

			// The shop's row for the balista at work also wants gems it cannot get.
			Type("tap uiMain OnGoCashShop", "wait 1", "tap \"_grp_shop/Balista Tower Lv.1\" OnClickEndNow");
			Assert.Equal("Not enough gems. Go to the gem shop?", TextOf("_pop_okcancel/_txt_message"));
			Type("tap _pop_okcancel OnCancel", "wait 1");

			// Hiring a builder with no gems is refused the same way.
			Type("tap uiMain OnClickBuilders");
			Assert.Equal("Not enough gems. Go to the gem shop?", TextOf("_pop_okcancel/_txt_message"));
			Type("tap _pop_okcancel OnOK", "wait 1");
			Assert.True(Shown("uiMain/_grp_shop"));
			Assert.Equal((int)BuildState.Building, Mine(BuildType.BalistaTower).bstate);
			// The number of builders stays at 1.
			Assert.Equal(1, Mine(BuildType.Sham).btid);
			NoErrors();
		}

		[Fact]
		public void CancelledUpgradeKeepsTheLevelAndRefundsTheNextLevelsCost()
		{
			EnterBase();
			Type("tap \"_grp_buildings/Castle Lv.1\" OnClickUpgrade", "wait 1", "tap _pop_building OnClickUpgrade", "wait 1");
			Type("tap \"_grp_buildings/Castle Lv.1\" OnClickCancel", "wait 1");
			Assert.Equal("Upgrade", TextOf("_pop_building/_txt_title"));
			Assert.Equal("Castle Lv.2", TextOf("_pop_building/_txt_name"));
			// The refund is 80% of the next level's cost: 400 of 500 gold and 160 of 200 food.
			Assert.Equal("400", TextOf("_pop_building/_grp_needs0/_group/_txt_value"));
			Assert.Equal("160", TextOf("_pop_building/_grp_needs1/_group/_txt_value"));

			Type("tap _pop_building OnClickCancel", "tap _pop_okcancel OnOK", "wait 1");
			Assert.Equal((int)BuildState.Normal, Mine(BuildType.Castle).bstate);
			Assert.Equal(101, Mine(BuildType.Castle).btid);
			// 500 + 400 gives 900 gold and 800 + 160 gives 960 food; the castle stays at btid 101.
			Assert.Equal(900, Me.gold);
			Assert.Equal(960, Me.food);
			Assert.Equal("Upgrade", TextOf("_grp_buildings/Castle Lv.1/_txt_upgrade"));
			Assert.Equal("1 / 1", TextOf("uiMain/_txt_builders"));
			NoErrors();
		}

		[Fact]
		public void HiringStopsAtTheLastBuilder()
		{
			// Castle Lv.2 is set so that a third builder is allowed; the first hire costs 50 gems,
			// which leaves 950.
			EnterBase(me => { me.cash = 1000; Mine(BuildType.Castle).btid = 102; });
			Type("tap uiMain OnClickBuilders", "tap _pop_okcancel OnOK", "wait 1");
			Type("tap uiMain OnClickBuilders");
			Assert.Equal("100", TextOf("_pop_okcancel/_grp_goods2/_group/_txt_value"));
			// The second hire costs 100, which leaves 850 from 1,000.
			Type("tap _pop_okcancel OnOK", "wait 1");
			Assert.Equal("3 / 3", TextOf("uiMain/_txt_builders"));
			Assert.Equal(850, Me.cash);

			Type("tap uiMain OnClickBuilders");
			// At three builders a further hire shows only a warning, with no price pop-up.
			Assert.Equal("You have the most builders already.", TextOf("uiMain/_ui_warning/_txt_message"));
			Assert.False(Shown("uiMain/_pop_okcancel"));
			Assert.Equal(3, Mine(BuildType.Sham).btid);
			NoErrors();
		}

		[Fact]
		public void TowerTakingAnOccupiedSlotWithdrawsTheOther()
		{
			EnterBase(me =>
			{
				// The existing balista is made a finished tower, and a second Lv.1 balista (btid
				// 1201) is added beside it.
				Mine(BuildType.BalistaTower).bstate = (int)BuildState.Normal;
				me.buildings.Add(new BuildingBean { bid = me.next_bid++, btype = (int)BuildType.BalistaTower, btid = 1201 });
			});
			NetHelper.instance.RequestPing();
			Type("wait 1", "tap \"" + BALISTA + "\" OnClickDeploy", "wait 1");
			// Reads the deploy pop-up's private list of tower entries, one for each balista.
			List<grpTowerEntry> towers = Host.Get<List<grpTowerEntry>>(uiMain.instance.pop_deploy_tower, "_towers");
			Assert.Equal(2, towers.Count);

			towers[0].OnClickDeploy();
			Type("wait 1");
			// Both deploys end on the same slot; by the result the second takes slot 1 and the
			// first is withdrawn to −1.
			towers[1].OnClickDeploy();
			Type("wait 1");
			var balistas = Me.buildings.Where(b => b.btype == (int)BuildType.BalistaTower).ToList();
			Assert.Equal(new[] { -1, 1 }, balistas.Select(b => b.slot));
			Assert.Equal(-1, towers[0].tower_bean.slot);
			Assert.True(Host.Get<Button>(towers[0], "_btn_deploy").gameObject.activeSelf);
			Assert.True(Host.Get<Button>(towers[1], "_btn_pullout").gameObject.activeSelf);
			NoErrors();
		}

		static string ColorName(Color c)
		{
			// Names exact red and white and otherwise falls back to Color.ToString, so a failed
			// assertion still shows the value.
			return c == Color.red ? "Red" : c == Color.white ? "White" : c.ToString();
		}
	}
}
