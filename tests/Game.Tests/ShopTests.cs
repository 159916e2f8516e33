/*
 * Plays the shop, the options and the first battle tutorial through typed commands (taps on a
 * named object's method, waits, drags), then checks what the screens show and what the player
 * record `Me` holds. `Row`, `RowText` and `IsOpen` find objects by path, with cloned shop rows
 * told apart by a "#n" suffix, so a test can also prove that a row or pop-up is absent.
 * `PlaceCastle` comes before the cooldown test, since timers only run once the castle is placed.
 * The tutorial test calls `AttackNpc(true)` first to place the castle and train units, and later
 * calls `AttackNpc(false)` for a second battle that only searches and attacks.
 */
using System.Linq;
using game;
using misc;
using ui;
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
	/// <summary>
	/// Issue 12: the shop, the options and the battle tutorial, played through the start.
	/// </summary>
	public class ShopTests : GameTest
	{
		// Shop rows are clones of one template: row n of the open tab (1 first).
		static grpShopItem Row(int n)
		{
			// The path carries the 1-based clone index, so asking past the last row finds nothing
			// and `Row` returns null; the tests use this to pin the exact row count, for example
			// `Row(5)` being null on the four-row gems tab.
			var go = Host.Find("_grp_shop/_obj_shop_item(Clone)#" + n);
			return go == null ? null : go.GetComponent<grpShopItem>();
		}

		static string RowText(int n, string field)
		{
			// A hidden text gives null rather than its stale string, so a test can tell a field
			// that is not shown from one that is shown but empty.
			var text = Host.Get<Text>(Row(n), field);
			return text.gameObject.activeInHierarchy ? text.text : null;
		}

		static bool IsOpen(string path)
		{
			return Host.Find(path) != null;
		}

		//===================================================
		// shop
		//===================================================
		[Fact]
		public void ShopOpensOnGemsOrResources()
		{
			EnterMain();

			// The gems tab lists exactly four rows: two gem packs, the Shield item and a gold
			// item.
			Type("tap uiMain OnGoCashShop", "wait 1");
			Assert.Equal(new[] { "100 Gems", "550 Gems", "Shield", "1,000 Gold" }, Enumerable.Range(1, 4).Select(i => RowText(i, "_txt_title")));
			Assert.Null(Row(5));
			// Row 3 (Shield) shows its one-hour reuse time while unbought, and costs 10 gems.
			Assert.Equal("Can be bought once every 1h 0m 0s.", RowText(3, "_txt_desc"));
			Assert.Equal("10", RowText(3, "_txt_buy_amount"));

			Type("tap uiMain OnGoResourceShop", "wait 1");
			Assert.Equal(new[] { "Gold", "Mana", "Tactic" }, Enumerable.Range(1, 3).Select(i => RowText(i, "_txt_title")));
			Assert.Null(Row(4));
			// Each row fills its storage: 1,000 of 5,000 gold lacks 4,000, at 100 gold a gem.
			Assert.Equal("4,000", RowText(1, "_txt_amount"));
			Assert.Equal("40", RowText(1, "_txt_buy_amount"));
			// The gold row can be bought, but the Tactic row (row 3) has its buy button disabled.
			Assert.True(Host.Get<Button>(Row(1), "_btn_buy").interactable);
			Assert.False(Host.Get<Button>(Row(3), "_btn_buy").interactable);
		}

		[Fact]
		public void BuyResourcesWithGems()
		{
			EnterMain();
			// Without a "#n" suffix the tap lands on the gold row, as the 4,000 / 40 values in the
			// confirmation show.
			Type("tap uiMain OnGoResourceShop", "wait 1", "tap _obj_shop_item(Clone) OnClickBuy", "wait 1");
			Assert.Equal("Buy these resources?", TextOf("_pop_okcancel/_txt_message"));
			// goods0 shows the resource amount to be added and goods2 the gem price.
			Assert.Equal("4,000", TextOf("_pop_okcancel/_grp_goods0/_group/_txt_value"));
			Assert.Equal("40", TextOf("_pop_okcancel/_grp_goods2/_group/_txt_value"));

			Type("tap _pop_okcancel OnOK", "wait 1");
			Assert.False(IsOpen("uiMain/_pop_okcancel"));
			// Trace: 1,000 + 4,000 fills the 5,000 storage, and 100 − 40 leaves 60 gems, so row 1
			// now lacks 0.
			Assert.Equal("5,000 / 5,000", TextOf("uiMain/_txt_gold"));
			Assert.Equal("60", TextOf("uiMain/_txt_cash"));
			Assert.Equal("0", RowText(1, "_txt_amount"));
			Assert.Equal(60, Me.cash);
			Assert.Equal(5000, Me.gold);
		}

		[Fact]
		public void BuyItemWithGameCurrencyShowsItsCooldown()
		{
			EnterMain();
			// Timers run once the castle stands on the map.
			PlaceCastle();
			Type("tap uiMain OnGoCashShop", "wait 1", "tap _obj_shop_item(Clone)#3 OnClickBuy", "wait 1");
			Assert.Equal("Buy Shield?", TextOf("_pop_okcancel/_txt_message"));
			// An item purchase has no resource line, only the gem price.
			Assert.Null(Host.Find("_pop_okcancel/_grp_goods0/_group"));
			Assert.Equal("10", TextOf("_pop_okcancel/_grp_goods2/_group/_txt_value"));

			Type("tap _pop_okcancel OnOK", "wait 1");
			// 100 − 10 = 90 gems.
			Assert.Equal("90", TextOf("uiMain/_txt_cash"));
			Assert.Equal(90, Me.cash);
			// After the purchase the description turns into a countdown from one hour, and the
			// button stays disabled until it ends.
			Assert.Equal("Available again in 59m 58s.", RowText(3, "_txt_desc"));
			Assert.False(Host.Get<Button>(Row(3), "_btn_buy").interactable);
			// The other item keeps its own reuse time.
			Assert.Equal("Can be bought once every 1h 0m 0s.", RowText(4, "_txt_desc"));

			Type("wait 5");
			// Five seconds later the countdown reads 59m 58s − 5s = 59m 53s.
			Assert.Equal("Available again in 59m 53s.", RowText(3, "_txt_desc"));
			// Opened again, the shop logs bring the cooldown back from the server.
			Type("tap uiMain OnGoResourceShop", "wait 1", "tap uiMain OnGoCashShop", "wait 1");
			// Switching tabs adds a few more seconds, so only the prefix is checked.
			Assert.StartsWith("Available again in 59m 5", RowText(3, "_txt_desc"));
			Assert.False(Host.Get<Button>(Row(3), "_btn_buy").interactable);
		}

		[Fact]
		public void BuyGemsWithMoneyIsUnpaidAndShowsTheFailure()
		{
			EnterMain();
			// Row 1 is paid for with real money; here the payment is declined.
			Type("tap uiMain OnGoCashShop", "wait 1", "tap _obj_shop_item(Clone)#1 OnClickBuy", "wait 1");

			Assert.Equal("Canceled", TextOf("_pop_okcancel/_txt_title"));
			Assert.Equal("The purchase failed.\nPaymentDeclined", TextOf("_pop_okcancel/_txt_message"));
			// The waiting indicator must be gone after the failure, and the gem count is
			// unchanged.
			Assert.Null(Host.Find("uiMain/_pop_net_waiting"));
			Assert.Equal("100", TextOf("uiMain/_txt_cash"));
			Assert.Equal(100, Me.cash);
		}

		[Fact]
		public void PaidPurchaseIsRefusedByTheReceiptCheckAndNeverReachesTheServer()
		{
			EnterMain();
			Type("tap uiMain OnGoCashShop", "wait 1");
			// Draining the log first means the later check sees only lines from this purchase.
			Host.TakeLog();

			// Marks the "cash100" product as paid, so the purchase gets past payment and is
			// stopped by receipt validation instead.
			StandardPurchasingModule.SetPaidForTest("cash100");
			Type("tap _obj_shop_item(Clone)#1 OnClickBuy", "wait 1");

			Assert.Contains(Host.TakeLog(), line => line.StartsWith("IAPSecurityException"));
			// Had BuyShopGoogleItem gone out, the server's refusal would show as an error pop-up.
			Assert.False(IsOpen("uiMain/_pop_okcancel"));
			Assert.Null(Host.Find("uiMain/_pop_net_waiting"));
			Assert.Equal("100", TextOf("uiMain/_txt_cash"));
			Assert.Equal(100, Me.cash);
		}

		[Fact]
		public void TooFewGemsWarnsAndBuysNothing()
		{
			EnterMain();
			// Five gems is below both prices checked here: 40 for the gold fill and 10 for Shield.
			Me.cash = 5;

			// The shop logs reply brings the new gem count.
			Type("tap uiMain OnGoResourceShop", "wait 1", "tap _obj_shop_item(Clone) OnClickBuy", "wait 0.1");
			Assert.Equal("5", TextOf("uiMain/_txt_cash"));
			Assert.Equal(StringHelper.MakeNeedResourceMessage(Goods.Cash), TextOf("uiMain/_ui_warning/_txt_message"));
			Assert.False(IsOpen("uiMain/_pop_okcancel"));

			// Shield's 10-gem price is also above 5, so it gets the same warning and no
			// confirmation pop-up.
			Type("wait 5", "tap uiMain OnGoCashShop", "wait 1", "tap _obj_shop_item(Clone)#3 OnClickBuy", "wait 0.1");
			Assert.Equal(StringHelper.MakeNeedResourceMessage(Goods.Cash), TextOf("uiMain/_ui_warning/_txt_message"));
			Assert.False(IsOpen("uiMain/_pop_okcancel"));
			Assert.Equal(5, Me.cash);
		}

		//===================================================
		// options
		//===================================================
		[Fact]
		public void OptionVolumesAreKept()
		{
			EnterMain();
			Type("tap btn_option OnPointerClick", "wait 1", "tap _sld_bgm OnDrag 0.3", "tap _sld_fx OnDrag 0.6");
			// The third argument compares to 3 decimal places, which allows for float rounding
			// after the drag.
			Assert.Equal(0.3f, SoundHelper.instance.musicVolume, 3);
			Assert.Equal(0.6f, SoundHelper.instance.fxVolume, 3);

			// The next start of the game reads them back, and the options show them.
			Host.Reset(Application.persistentDataPath);
			// The volumes are checked right after scenes are registered, before Main is entered,
			// so they are read back when the game starts.
			example.Scenes.Register();
			Assert.Equal(0.3f, SoundHelper.instance.musicVolume, 3);
			Assert.Equal(0.6f, SoundHelper.instance.fxVolume, 3);
			EnterMain();
			Type("tap btn_option OnPointerClick", "wait 1");
			// The option sliders open at the saved values.
			Assert.Equal(0.3f, Host.Find("_sld_bgm").GetComponent<Slider>().normalizedValue, 3);
			Assert.Equal(0.6f, Host.Find("_sld_fx").GetComponent<Slider>().normalizedValue, 3);
		}

		[Fact]
		public void ChangingTheLanguageReloadsLoginInIt()
		{
			EnterMain();
			Type("tap btn_option OnPointerClick", "wait 1");
			Assert.Equal("English", TextOf("popOption/_txt_language"));

			// Choosing the language already in use changes nothing.
			Type("tap popOption OnClickLanguage", "wait 1", "tap popOption OnChangeLanguage", "wait 1");
			// Main is still loaded, so no reload happened.
			Assert.NotNull(Host.Find("uiMain"));

			// Picking Korean and confirming unloads Main and returns to Login in the new language.
			Type("tap lang_ko OnPointerClick", "tap popOption OnChangeLanguage", "wait 3");
			Assert.Null(Host.Find("uiMain"));
			Assert.NotNull(Host.Find("uiLogin"));
			Assert.Equal(Language.KOREAN, StringHelper.instance.language);

			// After logging in again, the option labels come back in Korean.
			Type("wait 3", "tap uiLogin OnClickTabToStart", "wait 5", "tap btn_option OnPointerClick", "wait 1");
			Assert.Equal("한국어", TextOf("popOption/_txt_language"));
			Assert.Equal("도움말", TextOf("popOption/_txt_help"));
		}

		[Fact]
		public void OptionPagesOpenInTheWebView()
		{
			EnterMain();
			Type("tap btn_option OnPointerClick", "wait 1");
			// A page of the game's documents in the language in use, and the community's page from the game values.
			var pages = new[] {
				("OnClickHelp", "http://docs.game.example:28080/doc/support/en/m.support_main.htm"),
				("OnClickForum", "https://community.example/"),
			};
			// Declared outside the loop so the back/forward checks below reuse the view object
			// from the last page opened.
			WebViewObject view = null;
			foreach (var (method, url) in pages)
			{
				Type("tap popOption " + method, "wait 1");
				view = Host.Find("_pop_web_view/_obj_view").GetComponent<WebViewObject>();
				Assert.Equal(url, view.url);
				Assert.True(view.visible);
				// No loading overlay is left once the page has opened.
				Assert.Null(Host.Find("_pop_web_view/_ui_loading"));
				Type("tap _pop_web_view MoveOut", "wait 1");
				Assert.False(view.visible);
			}

			// Back and forward walk the pages seen; home reloads the page the pop-up opened on.
			Type("tap popOption OnClickHelp", "wait 1");
			// These are read from the pop-up's own fields, since its buttons are checked across
			// several taps.
			var back = Host.Get<Button>(uiMain.instance.pop_web_view, "_btn_back");
			var forward = Host.Get<Button>(uiMain.instance.pop_web_view, "_btn_forward");
			// History persists across openings: Back is enabled right away and leads to the
			// community page seen earlier, while Forward is off at the newest entry.
			Assert.True(back.interactable);
			Assert.False(forward.interactable);
			Type("tap _pop_web_view OnClickBack");
			Assert.Equal(pages[1].Item2, view.url);
			Assert.True(forward.interactable);
			Type("tap _pop_web_view OnClickForward");
			Assert.Equal(pages[0].Item2, view.url);
			// Home returns to the Help page the pop-up opened on and leaves nothing to go forward
			// to.
			Type("tap _pop_web_view OnClickBack", "tap _pop_web_view OnClickHome");
			Assert.Equal(pages[0].Item2, view.url);
			Assert.False(forward.interactable);
		}

		[Fact]
		public void ContactSupportWritesAMail()
		{
			EnterMain();
			Type("tap btn_option OnPointerClick", "wait 1", "tap popOption OnClickQnA");
			// `OpenedUrls` records each URL the game asked to open; only the mail prefix with the
			// encoded subject is checked.
			Assert.StartsWith("mailto:support@example.com?subject=%5BSupport%5D%20", Host.OpenedUrls.Last());
		}

		//===================================================
		// tutorial
		//===================================================
		static void PlaceCastle()
		{
			// Confirms the castle spot, then accepts the confirmation pop-up.
			Type("tap _grp_set_castle OnClickCheck", "tap _pop_okcancel OnOK", "wait 2");
		}

		/// <summary>
		/// Places the castle, trains two warriors and attacks the NPC (the last target) from a
		/// fresh search.
		/// </summary>
		static void AttackNpc(bool first)
		{
			// Only the first battle needs the castle and troops; later calls go straight to the
			// search.
			if (first)
			{
				PlaceCastle();
				// Two down/up pairs queue two units, and the 30-second wait lets their training
				// finish before the pop-up closes.
				Type("tap btn_buildings OnPointerClick", "wait 1", "tap \"Academy Lv.1\" OnClickTrain", "wait 1",
					"tap _obj_unit(Clone) OnPointerDown", "tap _obj_unit(Clone) OnPointerUp",
					"tap _obj_unit(Clone) OnPointerDown", "tap _obj_unit(Clone) OnPointerUp",
					"wait 30", "tap _pop_training MoveOut", "wait 1");
			}
			Type("tap uiMain OnClickSearchPlunder", "wait 1");
			// Counts the search results by probing #1, #2, … until a row is missing, leaving
			// `rows` as the last index.
			int rows = 0;
			while (Host.Find("_obj_plunder(Clone)#" + (rows + 1)) != null)
				rows++;
			// The last row must carry an NPC attack target, so the battle is always against the
			// NPC.
			Assert.NotNull(Host.Get<AtkNPC>(Host.Find("_obj_plunder(Clone)#" + rows).GetComponent<grpPlunderEntry>(), "_atk_npc"));
			Type("tap _obj_plunder(Clone)#" + rows + " OnClickAttack", "wait 2");
		}

		static bool PageShown(int n)
		{
			// A page counts as shown only while its object exists under the tutorial's page base.
			return Host.Find("_ui_tutor/_rt_page_base/grpTutor003(Clone)/_pages" + n) != null;
		}

		[Fact]
		public void FirstBattleShowsTheTutorialOnce()
		{
			EnterMain();
			AttackNpc(true);
			Assert.NotNull(Host.Find("uiBattle"));
			Assert.NotNull(Host.Find("uiMain/_ui_tutor"));
			// The tutorial opens on page 0, and the battle countdown is held back until it ends.
			Assert.True(PageShown(0));
			Assert.False(PageShown(1));
			Assert.Null(Host.Find("uiBattle/_grp_start/_pop"));

			// Prev on the first page stays on page 0.
			Type("tap _ui_tutor OnClickPrev", "wait 1");
			Assert.True(PageShown(0));
			Type("tap _ui_tutor OnClickNext", "wait 1");
			Assert.False(PageShown(0));
			Assert.True(PageShown(1));
			Type("tap _ui_tutor OnClickPrev", "wait 1");
			Assert.True(PageShown(0));
			Assert.False(PageShown(1));
			Type("tap _ui_tutor OnClickNext", "wait 1", "tap _ui_tutor OnClickNext", "wait 1");
			Assert.True(PageShown(2));
			// Reaching the last page does not yet complete the tutorial.
			Assert.False(DataHelper.isTutorCompleted(TUTOR));

			// Next on the last page ends it: the countdown starts and the tutorial is done.
			Type("tap _ui_tutor OnClickNext", "wait 1");
			Assert.Null(Host.Find("uiMain/_ui_tutor"));
			Assert.NotNull(Host.Find("uiBattle/_grp_start/_pop"));
			// After the one-second wait the countdown reads 9.
			Assert.Equal("9", TextOf("uiBattle/_grp_start/_pop/_txt_count"));
			Assert.True(DataHelper.isTutorCompleted(TUTOR));
			// Ending the tutorial clears its end handlers.
			Assert.Null(uiMain.instance.ui_tutor.OnTutorEndHandlers);

			// The next battle goes straight to the countdown.
			Type("tap uiBattle OnClickStartCancel", "wait 3");
			// Cancelling the start leaves the battle.
			Assert.Null(Host.Find("uiBattle"));
			AttackNpc(false);
			Assert.NotNull(Host.Find("uiBattle"));
			// With the tutorial completed, the second battle shows no tutorial and opens the
			// countdown at once.
			Assert.Null(Host.Find("uiMain/_ui_tutor"));
			Assert.NotNull(Host.Find("uiBattle/_grp_start/_pop"));
		}
	}
}
