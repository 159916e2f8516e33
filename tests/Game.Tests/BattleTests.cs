using System;
using System.Collections.Generic;
using System.Linq;
using game;
using misc;
using ui;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
	/// <summary>
	/// Plunder: the search, a battle against a player's castle or the NPC, retreat and cancel, the
	/// attack and defence logs, revenge and the replay; then the battle rules they rest on.
	/// </summary>
	public class BattleTests : GameTest
	{
		//===================================================
		// jobs
		//===================================================
		[Fact]
		public void SearchListsTargetsAndAnExpiredSearchAsksToSearchAgain()
		{
			var (target, _) = NewDefender("127.51,37.5");
			EnterWithWarriors(5, "127.5,37.5");

			Type("tap uiMain OnClickSearchPlunder", "wait 1");
			Assert.NotNull(Host.Find("uiMain/_grp_plunder"));
			var names = RowNames();
			Assert.Contains("Stand-in Lv.2", names);
			Assert.Contains(Alias(target) + " Lv.1", names);
			Assert.Equal("Goblin Camp", names.Last());
			Assert.InRange(DataHelper.instance.plunder_research_time, 299, 300);

			// Five minutes on, the research time has run out: attacking asks to search again, and OK
			// searches anew. (The player touches the screen meanwhile, or the game would reload.)
			for (int i = 0; i < 3; i++)
			{
				Host.Touch();
				Type("wait 100.5");
			}
			Assert.Equal(0, DataHelper.instance.plunder_research_time);
			TapRow(Alias(target), "OnClickAttack");
			Assert.Equal(StringHelper.GetContentString("askatkresearch"), TextOf("_pop_okcancel/_txt_message"));
			Type("tap _pop_okcancel OnOK", "wait 1");
			Assert.InRange(DataHelper.instance.plunder_research_time, 299, 300);
			Assert.Null(Host.Find("uiBattle/_grp_start/_pop"));
			lock (Server) Assert.Null(Me.battle);
			NoErrors();
		}

		[Fact]
		public void AttackOnAPlayersCastleEndsWithItsFallAndReachesTheServer()
		{
			var (target, _) = NewDefender("127.53,37.5");
			EnterWithWarriors(20, "127.52,37.5");
			int gold = DataHelper.instance.gold;

			Type("tap uiMain OnClickSearchPlunder", "wait 1");
			TapRow(Alias(target), "OnClickAttack");
			PassTutorial();
			// The battle screen: the target, the loot and rank points on offer, the troops, the countdown.
			Assert.Equal(Alias(target), TextOf("uiBattle/_txt_alias"));
			Assert.Equal("200", TextOf("uiBattle/_grp_plunder/_txt_gold"));
			Assert.Equal("Win : +20\nLose : -10", TextOf("uiBattle/_grp_plunder/_grp_rank/_txt_rank"));
			Assert.Equal("20", TextOf("uiBattle/_tr_units/_obj_units(Clone)/_txt_count"));
			Assert.Equal("00:30", TextOf("uiBattle/_txt_battle_time"));
			Assert.NotNull(Host.Find("uiBattle/_grp_start/_pop/_txt_count"));
			lock (Server) Assert.Equal(target, Me.battle.defender.pcode);

			// The countdown runs out by itself; holding the troop button sends the squads.
			Type("wait 10");
			Assert.Null(Host.Find("uiBattle/_grp_start/_pop"));
			Assert.Equal(ctrlWorld.WorldState.OnBattle, ctrlWorld.instance.world_state);
			Type("tap _obj_units(Clone) OnPointerDown", "wait 4", "tap _obj_units(Clone) OnPointerUp");
			Assert.Equal("0", TextOf("uiBattle/_tr_units/_obj_units(Clone)/_txt_count"));
			Assert.Equal(20, Units().Count(u => u.team == (int)EntityTeam.ETV_ATK));

			// They line up, rush the castle and hit it through their attack clip until it falls.
			Type("wait 8");
			Assert.Contains(Units(), u => u.unit_state == ctrlUnit.UnitState.Rush);
			WaitForEnd();
			Assert.InRange(ctrlWorld.instance.battle_time, 1, 10);
			Assert.Equal(0, ctrlWorld.instance.enemy_info.remain_castle_hp);
			Assert.NotNull(Host.Find("uiBattle/_grp_result/_pop"));
			Assert.Equal("(100%)", TextOf("_grp_result/_pop/_txt_rate"));
			Assert.Equal("+ 200", TextOf("_grp_result/_pop/_gold_value"));
			Assert.Equal("+ 20", TextOf("_grp_result/_pop/_rank_value"));
			Assert.Equal(3, Host.Get<int>(Host.Find("_grp_result/_pop/_icn_stars").GetComponent<icnStars>(), "_count"));
			// The events reached the server, which reckons the same result.
			lock (Server)
			{
				var battle = Server.Battles.Last(b => b.attacker == Me);
				Assert.True(battle.ended);
				Assert.Equal(3, battle.stars);
				Assert.Equal(200, battle.gold);
				Assert.Equal(20, battle.rank);
				Assert.Equal(0, Me.units.GetValueOrDefault(10100));
				// Castle hits went out while it stood (one batch at most every 5 s), not only with its fall.
				Assert.True(battle.events.Sum(e => e.Split("\"evtCastleHitted\"").Length - 1) > 1);
			}

			// Closing the result goes back to the map through the loading screen.
			Type("tap uiBattle OnClickResultClose", "wait 2");
			Assert.Null(Host.Find("uiBattle/_txt_alias"));
			Assert.Equal(ctrlWorld.WorldState.Normal, ctrlWorld.instance.world_state);
			Assert.Empty(Units());
			Assert.Equal(gold + 200, DataHelper.instance.gold);
			// The profile shows the rank points won, the best reached so far.
			Type("tap btn_profile OnPointerClick", "wait 1");
			Assert.Equal("20", TextOf("popProfile/_grp_profile/_group/_txt_cur_rank_point"));
			Assert.Equal("20", TextOf("popProfile/_grp_profile/_group/_txt_best_rank_point"));
			NoErrors();
		}

		[Fact]
		public void AttackOnTheNPCFacesItsTowerAndReachesTheServer()
		{
			EnterWithWarriors(20, "127.54,37.5");

			Type("tap uiMain OnClickSearchPlunder", "wait 1");
			TapRow("Goblin Camp", "OnClickAttack");
			PassTutorial();
			Assert.Equal("Goblin Camp", TextOf("uiBattle/_txt_alias"));
			Assert.Equal("500", TextOf("uiBattle/_grp_plunder/_txt_gold"));
			Assert.Null(Host.Find("uiBattle/_grp_plunder/_grp_rank/_txt_rank"));

			Type("tap uiBattle OnClickStartAttack", "tap _obj_units(Clone) OnPointerDown", "wait 4", "tap _obj_units(Clone) OnPointerUp");
			// The warriors fight the defenders and bring the tower down.
			WaitForEnd();
			Assert.Equal(0, ctrlWorld.instance.enemy_info.remain_tower_cnt);
			Assert.Contains(Units(), u => u.team == (int)EntityTeam.ETV_ATK && u.is_dead == false);
			Assert.NotNull(Host.Find("uiBattle/_grp_result/_pop"));
			lock (Server)
			{
				Assert.Null(Me.battle);
				Assert.Equal(1000 + 399, Me.gold);	// 500 on offer, at the rate the battle's events give (0.799)
				Assert.DoesNotContain(Server.Battles, b => b.attacker == Me);
			}
			NoErrors();
		}

		[Fact]
		public void CancelInTheCountdownAndRetreatInTheBattle()
		{
			var (target, _) = NewDefender("127.55,37.5");
			EnterWithWarriors(5, "127.56,37.5");
			Type("tap uiMain OnClickSearchPlunder", "wait 1");
			TapRow(Alias(target), "OnClickAttack");
			PassTutorial();
			lock (Server) Assert.True(Server.Players[target].raid_end > 0);

			// Cancelled in the countdown: back to the map, the target free again, nothing logged.
			Type("tap uiBattle OnClickStartCancel", "wait 2");
			Assert.Null(Host.Find("uiBattle/_txt_alias"));
			Assert.Equal(ctrlWorld.WorldState.Normal, ctrlWorld.instance.world_state);
			lock (Server)
			{
				Assert.Null(Me.battle);
				Assert.Equal(0, Server.Players[target].raid_end);
				Assert.DoesNotContain(Server.Battles, b => b.attacker == Me);
			}

			// A retreat, once confirmed, ends the battle at once with what was reached.
			Type("tap uiMain OnClickSearchPlunder", "wait 1");
			TapRow(Alias(target), "OnClickAttack");
			Type("wait 1", "tap uiBattle OnClickStartAttack", "tap _obj_units(Clone) OnPointerDown", "wait 1",
				"tap _obj_units(Clone) OnPointerUp", "wait 2", "tap uiBattle OnClickOption", "wait 1");
			Assert.Equal("Retreat", TextOf("_pop_okcancel/_txt_title"));
			Assert.Equal(StringHelper.GetContentString("confirmretreat"), TextOf("_pop_okcancel/_txt_message"));
			Type("tap _pop_okcancel OnOK", "wait 1");
			Assert.Equal(ctrlWorld.WorldState.Ending, ctrlWorld.instance.world_state);
			WaitForEnd();
			Assert.Equal("(0%)", TextOf("_grp_result/_pop/_txt_rate"));
			Assert.Equal("- 10", TextOf("_grp_result/_pop/_rank_value"));
			lock (Server)
			{
				var battle = Server.Battles.Last(b => b.attacker == Me);
				Assert.True(battle.ended);
				Assert.Equal(0, battle.stars);
				Assert.Equal(10, Server.Players[target].rank);
			}
			NoErrors();
		}

		[Fact]
		public void AttackAndDefenceLogsShowTheBattleToBothSides()
		{
			var (target, phone) = NewDefender("127.57,37.5");
			EnterWithWarriors(5, "127.58,37.5");
			var alias = DataHelper.playerAlias;
			FightAndRetreat(Alias(target));

			Type("tap btn_mail OnPointerClick", "wait 2", "tap _tab_contenst1 OnPointerClick", "wait 2");
			const string ROW = "_pop_mail/_grp_contents/_obj_contents1(Clone)";
			Assert.Equal("Lv.1 " + Alias(target), TextOf(ROW + "/_txt_name"));
			Assert.Equal("-10", TextOf(ROW + "/_txt_rank"));
			Assert.Equal("0", TextOf(ROW + "/_txt_gold"));
			Assert.NotNull(Host.Find(ROW + "/_obj_lose"));
			Assert.NotNull(Host.Find(ROW + "/_btn_replay"));
			Assert.Null(Host.Find(ROW + "/_btn_revenge"));

			// The defender's phone: the same battle, won, with revenge on offer.
			Back(phone);
			Type("tap btn_mail OnPointerClick", "wait 2", "tap _tab_contenst2 OnPointerClick", "wait 2");
			Assert.Equal("Lv.1 " + alias, TextOf(ROW + "/_txt_name"));
			Assert.Equal("+10", TextOf(ROW + "/_txt_rank"));
			Assert.Equal("-0", TextOf(ROW + "/_txt_gold"));
			Assert.NotNull(Host.Find(ROW + "/_obj_win"));
			Assert.True(Host.Find(ROW + "/_btn_revenge").GetComponent<UnityEngine.UI.Button>().interactable);
			NoErrors();
		}

		[Fact]
		public void RevengeFromADefenceLogAttacksBackAndMarksTheLog()
		{
			var (target, phone) = NewDefender("127.59,37.5");
			EnterWithWarriors(5, "127.6,37.5");
			var attacker = DataHelper.playerCode;
			FightAndRetreat(Alias(target));

			// The defender trains troops, opens its defence log and takes revenge.
			lock (Server) Server.Players[target].units[10100] = 5;
			Back(phone);
			Type("tap btn_mail OnPointerClick", "wait 2", "tap _tab_contenst2 OnPointerClick", "wait 2",
				"tap _obj_contents1(Clone) OnClickRevenge", "wait 1");
			PassTutorial();
			Assert.Equal(Alias(attacker), TextOf("uiBattle/_txt_alias"));
			Type("tap uiBattle OnClickStartAttack", "wait 1");
			lock (Server)
			{
				var logged = Server.Battles.First(b => b.attacker.pcode == attacker && b.defender == Me);
				Assert.Equal(PlunderResult.Revenged, logged.state);
				Assert.True(Me.battle.revenge);
				Assert.Equal(attacker, Me.battle.defender.pcode);
			}
			NoErrors();
		}

		[Fact]
		public void ReplayOfALoggedBattlePlaysItsEventsToTheEnd()
		{
			var (target, _) = NewDefender("127.61,37.5");
			EnterWithWarriors(5, "127.62,37.5");
			FightAndRetreat(Alias(target));

			Type("tap btn_mail OnPointerClick", "wait 2", "tap _tab_contenst1 OnPointerClick", "wait 2",
				"tap _obj_contents1(Clone) OnClickReplay", "wait 1");
			Assert.True(ctrlWorld.instance.is_replay);
			Assert.Equal(Alias(target), TextOf("uiBattle/_txt_alias"));
			Assert.Null(Host.Find("uiBattle/_grp_bottom"));
			Assert.Null(Host.Find("uiBattle/_grp_start/_pop"));
			Type("wait 2");
			Assert.Equal(5, Units().Count(u => u.team == (int)EntityTeam.ETV_ATK));
			WaitForEnd();
			Assert.NotNull(Host.Find("uiBattle/_pop_replay_end"));
			Assert.Null(Host.Find("uiBattle/_grp_result/_pop"));
			Type("tap uiBattle OnClickResultClose", "wait 2");
			Assert.Equal(ctrlWorld.WorldState.Normal, ctrlWorld.instance.world_state);
			Assert.Null(Host.Find("uiBattle/_txt_alias"));
			NoErrors();
		}

		//===================================================
		// rules
		//===================================================
		[Fact]
		public void AdjustDamageHitsWhatItsRangeIncludeAndTargetTypesAllow()
		{
			EnterWithWarriors(1, "127.63,37.5");
			Type("tap uiMain OnClickSearchPlunder", "wait 1");
			TapRow("Goblin Camp", "OnClickAttack");
			PassTutorial();
			var world = ctrlWorld.instance;
			var castle = Entity(BattleType.Castle, (int)EntityTeam.ETV_DEF_CASTLE);
			var own = Entity(BattleType.Castle, (int)EntityTeam.ETV_ATK);
			var tower = Entity(BattleType.Tower, (int)EntityTeam.ETV_DEF_CASTLE);
			var at = castle.local_position;
			Func<ctrlEntityBase, int> hp = e => Host.Get<int>(e, "_cur_hp");
			Action<int, RangeType, float, float, ctrlEntityBase, int> hit = (include, range, x, y, hitter, targets) =>
				world.AdjustDamage(new UnitDamageModel { includetype = include, damagerate = -1, rangetype = (int)range, sizex = x, sizey = y, prefab = "" },
					100, null, hitter, (int)EntityTeam.ETV_ATK, targets, at, Vector3.forward);
			const int AREA = IncludeType.Enemies | IncludeType.Player, BUILDINGS = TargetType.Castle | TargetType.Ground;

			// A full circle of 40 round the castle reaches the castle, one of 120 the tower as well.
			hit(AREA, RangeType.Circle, 40, 6.3f, null, BUILDINGS);
			Assert.Equal((900, 500, 1000), (hp(castle), hp(tower), hp(own)));
			Assert.Equal(900, world.enemy_info.remain_castle_hp);
			hit(AREA, RangeType.Circle, 120, 6.3f, null, BUILDINGS);
			Assert.Equal((800, 400), (hp(castle), hp(tower)));
			// An arc of one radian about +x misses both; so does a circle whose targets leave out buildings.
			hit(AREA, RangeType.Circle, 120, 1, null, BUILDINGS);
			hit(AREA, RangeType.Circle, 120, 6.3f, null, TargetType.Ground);
			Assert.Equal((800, 400), (hp(castle), hp(tower)));
			// A small box on the castle hits it alone.
			hit(AREA, RangeType.Box, 20, 20, null, BUILDINGS);
			Assert.Equal((700, 400), (hp(castle), hp(tower)));
			// Without the area bit only the hitter is hit, whatever the range and targets.
			hit(IncludeType.Hitter, RangeType.Circle, 500, 6.3f, tower, 0);
			Assert.Equal((700, 300), (hp(castle), hp(tower)));
			// Allies without Player: the area hits the attacker's own side only.
			hit(IncludeType.Enemies | IncludeType.Allies, RangeType.Circle, 1000, 6.3f, null, BUILDINGS);
			Assert.Equal((700, 300, 900), (hp(castle), hp(tower), hp(own)));
			// A box's place is its centre, as the castle's is: one 30 beside the castle still reaches its square.
			at = castle.local_position + new Vector3(-30, 0, 0);
			hit(AREA, RangeType.Box, 20, 20, null, BUILDINGS);
			Assert.Equal((600, 300), (hp(castle), hp(tower)));
			NoErrors();
		}

		[Fact]
		public void TowersShootBoltsAndBurnAnArea()
		{
			var (target, _) = NewDefender("127.72,37.5", tower: true, cannon: true);
			EnterWithWarriors(10, "127.73,37.5");
			Type("tap uiMain OnClickSearchPlunder", "wait 1");
			TapRow(Alias(target), "OnClickAttack");
			PassTutorial();
			var cannon = Host.Get<List<Transform>>(Entity(BattleType.Tower, (int)EntityTeam.ETV_DEF_CASTLE, "Cannon01"), "_tr_fire")[0];
			Type("tap uiBattle OnClickStartAttack", "tap _obj_units(Clone) OnPointerDown", "wait 2", "tap _obj_units(Clone) OnPointerUp");

			// The balista's bolts fly at the squads; the cannon's flame shows while it burns the area
			// in front of it, once an attack interval (2 s), so the warriors bring both towers down.
			bool bolt = false, flame = false;
			for (int i = 0; i < 80 && ctrlWorld.instance.world_state != ctrlWorld.WorldState.EndBattle; i++)
			{
				Type("wait 0.5");
				bolt |= Host.Get<List<ctrlEntityBase>>(ctrlWorld.instance, "_update_effects").Any(e => e is ctrlBullet);
				flame |= cannon.childCount > 0 && cannon.GetChild(0).gameObject.activeSelf;
			}
			Assert.True(bolt);
			Assert.True(flame);
			Assert.Equal(0, ctrlWorld.instance.enemy_info.remain_tower_cnt);
			Assert.Contains(Units(), u => u.team == (int)EntityTeam.ETV_ATK && !u.is_dead);
			NoErrors();
		}

		[Fact]
		public void RateAndStarsCountCastleTroopsAndTowers()
		{
			var (target, _) = NewDefender("127.64,37.5", warriors: 2, tower: true);
			EnterWithWarriors(1, "127.65,37.5");
			Type("tap uiMain OnClickSearchPlunder", "wait 1");
			TapRow(Alias(target), "OnClickAttack");
			PassTutorial();
			var enemy = ctrlWorld.instance.enemy_info;
			Assert.Equal((1000, 200, 1), (enemy.whole_castle_hp, enemy.whole_troops_hp, enemy.whole_tower_cnt));
			Assert.Equal((0f, 0), Rate());

			// Castle half down and the troops dead: 0.15 + 0.4, one star; the tower too: two.
			enemy.remain_castle_hp = 500;
			enemy.remain_troops_hp = 0;
			Assert.Equal((0.55f, 1), Rate());
			enemy.remain_tower_cnt = 0;
			Assert.Equal((0.85f, 2), Rate());
			enemy.remain_castle_hp = 0;
			Assert.Equal((1f, 3), Rate());
			// The screen follows: the rate shown and the stars lit.
			Type("tap uiBattle OnClickStartAttack", "wait 3");
			Assert.Equal("(100%)", TextOf("uiBattle/_grp_rate/_txt_rate"));
			Assert.Equal(3, Host.Get<int>(Host.Get<object>(uiBattle.instance, "_grp_rate"), "_star_count"));

			// With neither troops nor towers, those parts follow the castle.
			enemy.whole_troops_hp = enemy.remain_troops_hp = 0;
			enemy.whole_tower_cnt = enemy.remain_tower_cnt = 0;
			enemy.remain_castle_hp = 1;
			Assert.Equal(0, Rate().Item2);
			enemy.remain_castle_hp = 0;
			Assert.Equal((1f, 3), Rate());
		}

		[Fact]
		public void RankPointsComeFromTheTableAndScaleWithTheStars()
		{
			EnterWithWarriors(5, "127.66,37.5");
			// The row: by the point gap (below -100, from -100, from 0, from 100), then the attacker's points.
			Assert.Equal((30, 5), WinLose(DataHelper.instance.getRankScoreModel(-150, 0)));
			Assert.Equal((30, 5), WinLose(DataHelper.instance.getRankScoreModel(-100, 500)));
			Assert.Equal((20, 10), WinLose(DataHelper.instance.getRankScoreModel(0, 99)));
			Assert.Equal((15, 12), WinLose(DataHelper.instance.getRankScoreModel(99, 100)));
			Assert.Equal((10, 15), WinLose(DataHelper.instance.getRankScoreModel(100, 0)));

			// A win of 20 points: 1 star 6 (6.7 cut), 2 stars 14 (13.3 rounded up); a loss 10.
			var (target, _) = NewDefender("127.67,37.5", warriors: 2, tower: true);
			EnterWithWarriors(5, "127.68,37.5");
			foreach (var (stars, points) in new[] { (1, 6), (2, 14), (0, 10) })
			{
				lock (Server) Me.rank = Server.Players[target].rank = 0;
				Type("tap uiMain OnClickSearchPlunder", "wait 1");
				TapRow(Alias(target), "OnClickAttack");
				PassTutorial();
				Type("tap uiBattle OnClickStartAttack", "tap _obj_units(Clone) OnPointerDown", "tap _obj_units(Clone) OnPointerUp");
				var enemy = ctrlWorld.instance.enemy_info;
				enemy.remain_castle_hp = stars >= 1 ? 0 : enemy.whole_castle_hp;
				enemy.remain_tower_cnt = stars >= 2 ? 0 : 1;
				enemy.remain_troops_hp = stars >= 3 ? 0 : enemy.whole_troops_hp;
				Type("tap uiBattle OnClickOption", "tap _pop_okcancel OnOK");
				Assert.Equal(stars, Rate().Item2);
				Assert.Equal(points, ctrlWorld.instance.acq_rank_point);
				WaitForEnd();
				Assert.Equal((stars > 0 ? "+ " : "- ") + points, TextOf("_grp_result/_pop/_rank_value"));
				Type("tap uiBattle OnClickResultClose", "wait 2");
			}
			NoErrors();
		}

		[Fact]
		public void BattleEndsOnTimeOrWhenNoAttackerIsLeft()
		{
			var (target, _) = NewDefender("127.69,37.5", warriors: 5);
			var (empty, _) = NewDefender("127.7,37.5");
			EnterWithWarriors(2, "127.71,37.5");

			// Nothing sent in: the time runs out and the map comes back with no result.
			Type("tap uiMain OnClickSearchPlunder", "wait 1");
			TapRow(Alias(empty), "OnClickAttack");
			PassTutorial();
			Type("tap uiBattle OnClickStartAttack", "wait 29");
			Assert.Equal(ctrlWorld.WorldState.OnBattle, ctrlWorld.instance.world_state);
			Type("wait 2");
			Assert.Equal(ctrlWorld.WorldState.Normal, ctrlWorld.instance.world_state);
			Assert.Null(Host.Find("uiBattle/_grp_result/_pop"));

			// One warrior against an empty castle: it still stands when the time runs out.
			Type("tap uiMain OnClickSearchPlunder", "wait 1");
			TapRow(Alias(empty), "OnClickAttack");
			Type("wait 1", "tap uiBattle OnClickStartAttack", "tap _obj_units(Clone) OnPointerDown", "tap _obj_units(Clone) OnPointerUp");
			WaitForEnd();
			Assert.Equal(0, ctrlWorld.instance.battle_time);
			Assert.InRange(ctrlWorld.instance.enemy_info.remain_castle_hp, 1, 999);
			Assert.NotNull(Host.Find("uiBattle/_grp_result/_pop"));
			Type("tap uiBattle OnClickResultClose", "wait 2");

			// The last warrior falls to five defenders: the battle ends before its time.
			Type("tap uiMain OnClickSearchPlunder", "wait 1");
			TapRow(Alias(target), "OnClickAttack");
			Type("wait 1", "tap uiBattle OnClickStartAttack", "tap _obj_units(Clone) OnPointerDown", "tap _obj_units(Clone) OnPointerUp");
			WaitForEnd();
			Assert.True(ctrlWorld.instance.battle_time > 0);
			Assert.Equal(ctrlWorld.instance.enemy_info.whole_castle_hp, ctrlWorld.instance.enemy_info.remain_castle_hp);
			Assert.DoesNotContain(Units(), u => u.team == (int)EntityTeam.ETV_ATK && !u.is_dead);
			Assert.Equal("- 10", TextOf("_grp_result/_pop/_rank_value"));
			NoErrors();
		}

		//===================================================
		// helpers
		//===================================================
		/// <summary>
		/// A new guest in Main with its castle placed at that map spot (lng,lat); the troops are put
		/// in its camp on the server and reach the phone with the placing's reply.
		/// </summary>
		static void EnterWithWarriors(int count, string spot)
		{
			EnterMain();
			StopProduction(Me);
			lock (Server) Me.units[10100] = count;
			Type("tap OnlineMaps set_position " + spot, "tap _grp_set_castle OnClickCheck", "tap _pop_okcancel OnOK", "wait 2");
		}

		/// <summary>
		/// Another phone: a new guest with its castle at that spot, those warriors and maybe its balista
		/// (slot 0) and a cannon (slot 1) on the server. Returns
		/// its player code and data folder; the engine is then reset for the test's own phone.
		/// </summary>
		static (string pcode, string phone) NewDefender(string spot, int warriors = 0, bool tower = false, bool cannon = false)
		{
			var phone = NewPhone();
			EnterMain();
			Type("tap OnlineMaps set_position " + spot, "tap _grp_set_castle OnClickCheck", "tap _pop_okcancel OnOK", "wait 2");
			var pcode = DataHelper.playerCode;
			StopProduction(Me);
			lock (Server)
			{
				var p = Server.Players[pcode];
				p.units[10100] = warriors;
				if (tower)
				{
					var balista = p.buildings.First(b => b.btype == (int)BuildType.BalistaTower);
					balista.bstate = (int)BuildState.Normal;
					balista.slot = 0;
				}
				if (cannon)
					p.buildings.Add(new BuildingBean { bid = p.next_bid++, btype = (int)BuildType.CannonTower, btid = 1401, slot = 1 });
			}
			NewPhone();
			return (pcode, phone);
		}

		/// <summary>
		/// Back on that phone: the saved guest logs in by itself, then the start into Main.
		/// </summary>
		static void Back(string phone)
		{
			Phone(phone);
			Host.LoadScene("Login");
			Type("wait 3", "tap uiLogin OnClickTabToStart", "wait 5");
			Assert.NotNull(uiMain.instance);
		}

		/// <summary>
		/// Attacks the target, sends the troops in, retreats and closes the result: a short battle,
		/// logged for both sides.
		/// </summary>
		static void FightAndRetreat(string alias)
		{
			Type("tap uiMain OnClickSearchPlunder", "wait 1");
			TapRow(alias, "OnClickAttack");
			PassTutorial();
			Type("tap uiBattle OnClickStartAttack", "tap _obj_units(Clone) OnPointerDown", "wait 1",
				"tap _obj_units(Clone) OnPointerUp", "wait 2", "tap uiBattle OnClickOption", "tap _pop_okcancel OnOK");
			WaitForEnd();
			Type("tap uiBattle OnClickResultClose", "wait 2");
		}

		static List<string> RowNames()
		{
			return Host.ActiveTexts().Where(t => Host.PathOf(t.gameObject).EndsWith("_obj_plunder(Clone)/_txt_name")).Select(t => t.text).ToList();
		}

		/// <summary>
		/// Taps the plunder row whose name starts with that alias (rows share one name: the n-th).
		/// </summary>
		static void TapRow(string alias, string method)
		{
			int n = RowNames().FindIndex(name => name.StartsWith(alias + " ") || name == alias) + 1;
			Assert.True(n > 0, alias + " is not listed");
			Type("tap _obj_plunder(Clone)#" + n + " " + method, "wait 1");
		}

		/// <summary>
		/// Waits, a second at a time, until the battle is over and its end shown.
		/// </summary>
		static void WaitForEnd()
		{
			for (int i = 0; i < 40 && ctrlWorld.instance.world_state != ctrlWorld.WorldState.EndBattle; i++)
				Type("wait 1");
			Assert.Equal(ctrlWorld.WorldState.EndBattle, ctrlWorld.instance.world_state);
		}

		static (float, int) Rate()
		{
			float rate = 0;
			int stars = 0;
			ctrlWorld.instance.getBattleRate(ref rate, ref stars);
			return ((float)Math.Round(rate, 4), stars);
		}

		static (int, int) WinLose(RankScoreModel row)
		{
			return (row.win, row.lose);
		}

		static ctrlEntityBase Entity(BattleType type, int team, string prefab = "")
		{
			var it = ctrlWorld.instance.it_whole_entities;
			while (it.MoveNext())
				if (it.Current.Value.battle_type == type && it.Current.Value.team == team && it.Current.Value.prefab_path.Contains(prefab))
					return it.Current.Value;
			return null;
		}

		static List<ctrlUnit> Units()
		{
			var list = new List<ctrlUnit>();
			var it = ctrlWorld.instance.it_whole_entities;
			while (it.MoveNext())
				if (it.Current.Value is ctrlUnit u)
					list.Add(u);
			return list;
		}

	}
}
