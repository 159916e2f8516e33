/*
 * Start hides every row template and screen part and sets a flag, and the first Update turns that
 * flag into a single OnStart call. OnStart registers with NetHelper, sets up cash purchases and
 * places the map. Each list panel is rebuilt from DataHelper state, either when its move-in ends
 * (OnTransIn) or when a reply arrives. The plunder-ready and replay replies run StartBattle. The
 * battle ends when pop_loading finishes moving in. The singleton _instance lives from Awake to
 * OnDestroy, and other parts such as popSendTroops reach ui_warning through it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Facebook.Unity;
using UnityEngine;
using UnityEngine.UI;
using game;
using misc;

namespace ui
{
	/// <summary>
	/// Hub of the Main scene. It receives the server replies of the scene (NetHelper data
	/// listener), keeps the player's goods shown, fills the building, troop, plunder and shop
	/// lists, and starts and ends battles between ctrlWorld and uiBattle.
	/// </summary>
	public class uiMain : MonoBehaviour
	{
		/// <summary>
		/// Stored in _shop_tab by OpenShop, so that later replies rebuild the tab the player chose.
		/// </summary>
		protected enum ShopTab
		{
			Cash,
			Resource
		}

		//===================================================
		[SerializeField] protected popOKCancel _pop_okcancel;
		[SerializeField] protected uiWarning _ui_warning;
		[SerializeField] protected popBuilding _pop_building;
		[SerializeField] protected popTraining _pop_training;
		[SerializeField] protected popTroopsInfo _pop_troops_info;
		[SerializeField] protected popDeployTower _pop_deploy_tower;
		[SerializeField] protected popTowerInfo _pop_tower_info;
		[SerializeField] protected popSendTroops _pop_send_troops;
		[SerializeField] protected popWebView _pop_web_view;
		[SerializeField] protected popComplete _pop_complete;
		[SerializeField] protected popMail _pop_mail;
		[SerializeField] protected popNetWaiting _pop_net_waiting;
		[SerializeField] protected grpSetCastle _grp_set_castle;
		[SerializeField] protected uiTutor _ui_tutor;
		[SerializeField] protected uiTransBase _pop_loading;

		[SerializeField] protected Text _txt_alias;
		[SerializeField] protected Text _txt_level;
		[SerializeField] protected Text _txt_gold;
		[SerializeField] protected Text _txt_food;
		[SerializeField] protected Text _txt_tactic;
		[SerializeField] protected Text _txt_cash;
		[SerializeField] protected Text _txt_builders;
		[SerializeField] protected Text _txt_troop_load;

		// Rows are cloned from the templates and placed under their panel.
		[SerializeField] protected uiTransBase _grp_buildings;
		[SerializeField] protected GameObject _obj_building;
		[SerializeField] protected GameObject _obj_academy;
		[SerializeField] protected GameObject _obj_camp;
		[SerializeField] protected GameObject _obj_produce;
		[SerializeField] protected GameObject _obj_storage;
		[SerializeField] protected GameObject _obj_tower;

		[SerializeField] protected uiTransBase _grp_troops;
		[SerializeField] protected GameObject _obj_troop;
		[SerializeField] protected GameObject _obj_ally;

		[SerializeField] protected uiTransBase _grp_plunder;
		[SerializeField] protected GameObject _obj_plunder;

		[SerializeField] protected uiTransBase _grp_shop;
		[SerializeField] protected GameObject _obj_shop_item;
		[SerializeField] protected GameObject _obj_shop_building;

		/// <summary>
		/// Passed to ctrlWorld each time the map is positioned, both at start and after the castle
		/// is set.
		/// </summary>
		protected const int MAP_ZOOM = 16;

		protected Sprite _spr_player_avatar;
		/// <summary>
		/// Set at the end of Start and cleared by the first Update, so OnStart runs exactly once.
		/// </summary>
		protected bool _started = false;
		/// <summary>
		/// The castle whose greeting was requested. OnGetHello uses it for the title and default
		/// text and then clears it, so a greeting with no pending request is ignored.
		/// </summary>
		protected MapCastle _hello_castle;
		/// <summary>
		/// The castle model id last shown in popComplete. A castle that stays just_completed over
		/// several OnBuildStates replies is not shown again.
		/// </summary>
		protected int _completed_castle_btid;
		protected ShopTab _shop_tab = ShopTab.Cash;

		/// <summary>
		/// Keyed by building id (bid), so AdjustBuildings can update existing rows in place.
		/// </summary>
		protected Dictionary<int, grpBuildingEntry> _buildings = new Dictionary<int, grpBuildingEntry>();
		/// <summary>
		/// These three lists are rebuilt as a whole through DestroyRows.
		/// </summary>
		protected List<GameObject> _troops = new List<GameObject>();
		protected List<GameObject> _plunders = new List<GameObject>();
		protected List<GameObject> _shops = new List<GameObject>();

		protected static uiMain _instance = null;
		//===================================================
		public static uiMain instance { get { return _instance; } }

		public popOKCancel pop_okcancel { get { return _pop_okcancel; } }
		public uiWarning ui_warning { get { return _ui_warning; } }
		public popBuilding pop_building { get { return _pop_building; } }
		public popTraining pop_training { get { return _pop_training; } }
		public popTroopsInfo pop_troops_info { get { return _pop_troops_info; } }
		public popDeployTower pop_deploy_tower { get { return _pop_deploy_tower; } }
		public popTowerInfo pop_tower_info { get { return _pop_tower_info; } }
		public popSendTroops pop_send_troops { get { return _pop_send_troops; } }
		public popWebView pop_web_view { get { return _pop_web_view; } }
		public uiTransBase pop_loading { get { return _pop_loading; } }
		public uiTutor ui_tutor { get { return _ui_tutor; } }
		public Sprite spr_player_avatar { get { return _spr_player_avatar; } }
		public Text troop_load_txt { get { return _txt_troop_load; } }
		//===================================================
		protected void Awake()
		{
			// Unity runs all Awake calls of a scene before any Start, so other objects' Start can
			// already reach instance.
			_instance = this;
		}

		protected void OnDestroy()
		{
			_instance = null;
			// Drops the references to this object that OnStart gave NetHelper: the listener and
			// the PopupNetWait handler.
			NetHelper.instance.RemoveListener(this);
			NetHelper.instance.WaitScreenHandlers = null;
		}

		/// <summary>
		/// Hides every pop-up and panel; the rest waits for the first Update, after every Start of
		/// the scene.
		/// </summary>
		protected void Start()
		{
			// The templates stay hidden so that only their clones show; CreateRow activates each
			// clone.
			_obj_building.SetActive(false);
			_obj_academy.SetActive(false);
			_obj_camp.SetActive(false);
			_obj_produce.SetActive(false);
			_obj_storage.SetActive(false);
			_obj_tower.SetActive(false);
			_obj_troop.SetActive(false);
			_obj_ally.SetActive(false);
			_obj_plunder.SetActive(false);
			_obj_shop_item.SetActive(false);
			_obj_shop_building.SetActive(false);

			// Parts still in state None are only marked Out and hidden, so these calls send no
			// OnTransOut.
			ClosePopups();
			_pop_okcancel.MoveOut();
			_pop_net_waiting.MoveOut();
			_grp_set_castle.MoveOut();
			_ui_tutor.MoveOut();
			_pop_loading.MoveOut();
			uiBattle.instance.MoveOut();

			_started = true;
		}

		/// <summary>
		/// Registers for the replies, places the map on the castle, or lets the player place it
		/// while it has none ((256, 256)).
		/// </summary>
		protected void OnStart()
		{
			// PopupNetWait is handed over as the wait-screen handler. An argument of true moves
			// _pop_net_waiting in, and false moves it out.
			NetHelper.instance.AddDataListener(this);
			NetHelper.instance.WaitScreenHandlers = PopupNetWait;

			List<ShopModel> shops = DataHelper.instance.shop_list;
			if (shops != null)
			{
				// Product ids are "cash" plus the pack's buyvalue, so buyvalue 500 gives
				// "cash500". Only entries whose buytype is iCash take part.
				InAppPurchasing.Init((from shop in shops
									  where shop.buytype == (int)Goods.iCash
									  select "cash" + shop.buyvalue).ToArray());
			}

			AdjustPlayerAvatar();
			// Returns early while player_bean is still null, leaving the header texts unfilled.
			OnPlayerBean();

			Vector2 castle_pos = DataHelper.instance.castle_pos;
			if (castle_pos.x == 256 && castle_pos.y == 256)
			{
				// The map goes to ToMyPosition, and a movable castle is created for
				// _grp_set_castle to place. OnSetCastlePos removes it once the position is set.
				ctrlWorld.instance.ToMyPosition(MAP_ZOOM);
				ctrlWorld.instance.CreateMoveCastle();
				_grp_set_castle.MoveIn();
			}
			else
			{
				ctrlWorld.instance.ToCastlePosition(MAP_ZOOM);
			}
		}

		protected void Update()
		{
			// OnStart is deferred to here so that it runs after every Start of the scene.
			if (_started)
			{
				_started = false;
				OnStart();
			}

			// On Android the back key goes to the battle screen during a battle, else asks before
			// quitting.
			if ((Application.platform == RuntimePlatform.Android) && Input.GetKeyUp(KeyCode.Escape))
			{
				// Any world state other than Normal counts as a battle.
				if (ctrlWorld.instance.world_state != ctrlWorld.WorldState.Normal)
				{
					uiBattle.instance.OnPushBack();
				}
				else
				{
					// The handler is set before Show, so OK quits the application.
					_pop_okcancel.OnOKHandler = OnConfirmQuit;
					_pop_okcancel.Show("Confirm", StringHelper.GetSystemString("askquit"),
									   3, Goods.None, 0, Goods.None, 0, Goods.None, 0);
				}
			}
		}

		protected void OnConfirmQuit()
		{
			Application.Quit();
		}

		protected void ClosePopups()
		{
			_grp_buildings.MoveOut();
			_grp_troops.MoveOut();
			_grp_plunder.MoveOut();
			_grp_shop.MoveOut();

			_pop_building.MoveOut();
			_pop_training.MoveOut();
			_pop_troops_info.MoveOut();
			_pop_deploy_tower.MoveOut();
			_pop_tower_info.MoveOut();
			_pop_send_troops.MoveOut();
			_pop_web_view.MoveOut();
			_pop_complete.MoveOut();
			_pop_mail.MoveOut();
		}

		/// <summary>
		/// Only one list panel is open at a time.
		/// </summary>
		protected void OpenPanel(uiTransBase panel)
		{
			// Only these four list panels take part; popups are not touched.
			uiTransBase[] panels = { _grp_buildings, _grp_troops, _grp_plunder, _grp_shop };
			for (int i = 0; i < panels.Length; ++i)
			{
				if (panels[i] != panel)
					panels[i].MoveOut();
			}
			panel.MoveIn();
		}

		protected static bool isOpen(uiTransBase ui)
		{
			// A panel that is still moving in counts as open, so replies also refresh it during
			// the move.
			return (ui.state == uiTransBase.MoveState.In) || (ui.state == uiTransBase.MoveState.MoveIn);
		}

		protected GameObject CreateRow(GameObject template, uiTransBase panel)
		{
			GameObject obj = Instantiate(template);
			// SetParent keeps the world transform, so the local scale is reset afterwards to undo
			// any scaling picked up from the parent.
			obj.transform.SetParent(panel.transform);
			obj.transform.localScale = Vector3.one;
			obj.SetActive(true);
			return obj;
		}

		protected static void DestroyRows(List<GameObject> rows)
		{
			// Destroy takes effect at the end of the frame. The list is cleared at once, so new
			// rows are tracked on their own.
			for (int i = 0; i < rows.Count; ++i)
				Destroy(rows[i]);
			rows.Clear();
		}

		/// <summary>
		/// A list panel moved in by its button is filled when the move ends; pop_loading moved in
		/// ends the battle.
		/// </summary>
		protected void OnTransIn(uiTransBase ui_in)
		{
			// Any child uiTransBase sends OnTransIn upwards when its move-in ends. The panel is
			// already In here, so OpenPanel's MoveIn on it returns false and only closes the other
			// lists.
			if (ui_in == _grp_buildings)
			{
				OpenPanel(_grp_buildings);
				AdjustBuildings();
			}
			else if (ui_in == _grp_troops)
			{
				OpenPanel(_grp_troops);
				AdjustTroops();
			}
			else if (ui_in == _pop_loading)
			{
				// This runs behind the finished loading screen: the world is cleared and the
				// battle UI hidden, then the loading screen moves out again.
				ctrlWorld.instance.OnClearBattle();
				uiBattle.instance.MoveOut();
				_pop_loading.MoveOut();
			}
		}

		//===================================================
		// player
		//===================================================
		public void AdjustPlayerAvatar()
		{
			// Uses the logged-in Facebook token's user id, or else the stored
			// DataHelper.facebookID. An empty id means no download.
			string facebook_id = (FB.IsLoggedIn && AccessToken.CurrentAccessToken != null) ? AccessToken.CurrentAccessToken.UserId : DataHelper.facebookID;
			if (string.IsNullOrEmpty(facebook_id)) return;

			// The picture is fetched from the Facebook Graph picture URL, and the result comes
			// back to OnDownloadAvatar by name.
			ImageCacher.DownloadSprite("https://graph.facebook.com/" + facebook_id + "/picture", this, "OnDownloadAvatar", this);
		}

		protected void OnDownloadAvatar(ImageCacher.Param param)
		{
			// A failed download keeps the earlier avatar.
			if (param._data._sprite != null)
				_spr_player_avatar = param._data._sprite;
		}

		public void OnGoodsChanged()
		{
			DataHelper data = DataHelper.instance;
			// Each goods shows its current amount over its maximum, joined by " / ".
			_txt_gold.text = StringHelper.MakeCommaNumber(data.gold) + " / " + StringHelper.MakeCommaNumber(data.max_gold);
			_txt_food.text = StringHelper.MakeCommaNumber(data.food) + " / " + StringHelper.MakeCommaNumber(data.max_food);
			_txt_tactic.text = StringHelper.MakeCommaNumber(data.tactic) + " / " + StringHelper.MakeCommaNumber(data.max_tactic);
			_txt_cash.text = StringHelper.MakeCommaNumber(data.cash);
		}

		public void OnPlayerBean()
		{
			if (DataHelper.instance.player_bean == null) return;

			_txt_alias.text = DataHelper.playerAlias;
			_txt_level.text = "Lv." + DataHelper.instance.level;
			// Free builders over all builders: 3 builders with 1 busy shows "2 / 3".
			_txt_builders.text = (DataHelper.instance.builder_count - DataHelper.instance.builder_busy_count) + " / " + DataHelper.instance.builder_count;
			AdjustTroopLoad();
			OnGoodsChanged();
		}

		protected void AdjustTroopLoad()
		{
			// Troop space taken by units over the total space.
			_txt_troop_load.text = StringHelper.MakeCommaNumber(TrainingQueue.instance.unit_occupied) + " / " + StringHelper.MakeCommaNumber(TrainingQueue.instance.unit_capacity);
		}

		public void PlayUXSound(string key)
		{
			SoundHelper.instance.PlayOneShot(key, true);
		}

		public void PopupNetWait(bool show)
		{
			if (show)
				_pop_net_waiting.MoveIn();
			else
				_pop_net_waiting.MoveOut();
		}

		public void ScrollNextFrame(ScrollRect scroll)
		{
			// A normalized position of (0, 1) is the top-left, so the list scrolls to its top.
			ScrollNextFrame(scroll, new Vector2(0f, 1f));
		}

		/// <summary>
		/// Waits a frame so the layout takes the new rows before the scroll moves.
		/// </summary>
		public void ScrollNextFrame(ScrollRect scroll, Vector2 position)
		{
			StartCoroutine(WaitAndScroll(scroll, position));
		}

		protected IEnumerator WaitAndScroll(ScrollRect scroll, Vector2 position)
		{
			// Waits one frame. The ScrollRect may be destroyed by then, so the Unity null check
			// comes after the wait.
			yield return null;
			if (scroll != null)
				scroll.normalizedPosition = position;
		}

		public void OnEnterNormalTutor(string tutor_path, Action<string> end_handler)
		{
			// The end handler is set before Show, so it is in place when the tutorial ends.
			_ui_tutor.OnTutorEndHandlers = end_handler;
			_ui_tutor.Show(tutor_path);
		}

		//===================================================
		// map
		//===================================================
		protected void OnMapCastles(MapCastles castles)
		{
			ctrlWorld.instance.OnMapCastles(castles);
		}

		protected void OnSetCastlePos()
		{
			// The castle has been placed: the movable castle is removed and the map moves to the
			// new castle position.
			ctrlWorld.instance.DestroyMoveCastle();
			ctrlWorld.instance.ToCastlePosition(MAP_ZOOM);
		}

		/// <summary>
		/// The greeting comes back in OnGetHello.
		/// </summary>
		public void SayHello(MapCastle map_castle)
		{
			// Only one greeting request is tracked; a new call replaces the pending castle.
			_hello_castle = map_castle;
			NetHelper.instance.RequestSearchMapGetHello(map_castle.pcode);
		}

		protected void OnGetHello(string hello)
		{
			if (_hello_castle == null) return;

			// An empty greeting falls back to the default text, with the castle's alias formatted
			// in.
			if (string.IsNullOrEmpty(hello))
				hello = string.Format(StringHelper.GetContentString("defaulthello"), _hello_castle.alias);

			_pop_okcancel.Show(_hello_castle.alias, hello, popOKCancel.OK);
			_hello_castle = null;
		}

		//===================================================
		// buildings
		//===================================================
		/// <summary>
		/// Opens popComplete once for each castle level that completes, then refreshes the lists
		/// that are open.
		/// </summary>
		protected void OnBuildStates()
		{
			IEnumerator<BuildingBean> it_castle = DataHelper.instance.findBuildingType(BuildType.Castle);
			// Only the first castle found is checked.
			if (it_castle.MoveNext() && it_castle.Current.just_completed && it_castle.Current.btid != _completed_castle_btid)
			{
				_completed_castle_btid = it_castle.Current.btid;
				_pop_complete.ShowComplete(it_castle.Current);
			}

			// Only open lists are refreshed. The troop and shop rows depend on the academies and
			// on the building states.
			if (isOpen(_grp_buildings)) AdjustBuildings();
			if (isOpen(_grp_troops)) AdjustTroops();
			if (isOpen(_grp_shop)) AdjustShop();
		}

		/// <summary>
		/// Types not listed here, such as Castle, use the plain _obj_building row.
		/// </summary>
		protected GameObject getBuildingTemplate(BuildType type)
		{
			switch (type)
			{
				case BuildType.Academy:
					return _obj_academy;
				case BuildType.Camp:
					return _obj_camp;
				case BuildType.GoldMine:
				case BuildType.FoodOrchard:
				case BuildType.TacticLab:
					return _obj_produce;
				case BuildType.GoldStorage:
				case BuildType.FoodStorage:
				case BuildType.TacticStorage:
					return _obj_storage;
				case BuildType.BalistaTower:
				case BuildType.CannonTower:
				case BuildType.AirTower:
				case BuildType.DragonTower:
					return _obj_tower;
				default:
					return _obj_building;
			}
		}

		/// <summary>
		/// Rows stay as long as their building, and are refreshed in place, ordered by type.
		/// </summary>
		protected void AdjustBuildings()
		{
			// The storage rows show the goods spread over the storages.
			DataHelper.instance.CalculateStorageLoads();
			// Sham buildings never get a row.
			IEnumerable<BuildingBean> beans = from bean in DataHelper.instance.it_buildings
											  where bean.btype != (int)BuildType.Sham
											  orderby bean.btype ascending, bean.bid ascending
											  select bean;

			// Collects the ids seen in this pass; rows for any other id are destroyed afterwards.
			HashSet<int> alive = new HashSet<int>();
			foreach (BuildingBean bean in beans)
			{
				alive.Add(bean.bid);

				grpBuildingEntry entry;
				// The null check catches a row whose object was already destroyed, which Unity
				// reports as null.
				if (!_buildings.TryGetValue(bean.bid, out entry) || entry == null)
				{
					entry = CreateRow(getBuildingTemplate((BuildType)bean.btype), _grp_buildings).GetComponent<grpBuildingEntry>();
					_buildings[bean.bid] = entry;
				}
				entry.building_bean = bean;
			}

			// ToList copies the keys, so the dictionary can be changed while the loop runs.
			foreach (int bid in _buildings.Keys.Where(bid => !alive.Contains(bid)).ToList())
			{
				if (_buildings[bid] != null)
					Destroy(_buildings[bid].gameObject);
				_buildings.Remove(bid);
			}
		}

		/// <summary>
		/// Buys the next builder for cash after a confirm.
		/// </summary>
		public void OnClickBuilders()
		{
			// The next builder's model is looked up by count plus one, so with 3 builders model 4
			// is fetched. Null means no more builders can be bought.
			BuilderModel model = DataHelper.instance.getBuilderModel(DataHelper.instance.builder_count + 1);
			if (model == null)
			{
				_ui_warning.AddMessage(StringHelper.GetContentString("maxbuilder"));
				return;
			}

			// Without enough cash, confirming opens the cash shop instead.
			if (DataHelper.instance.cash < model.buyvalue)
			{
				_pop_okcancel.OnOKHandler = OnGoCashShop;
				_pop_okcancel.Show("Confirm", StringHelper.GetContentString("movecashshopconfirm"),
								   3, Goods.None, 0, Goods.None, 0, Goods.None, 0);
				return;
			}

			_pop_okcancel.OnOKHandler = OnBuyBuildersOK;
			// The confirm shows the cash price; the purchase request is sent only from
			// OnBuyBuildersOK.
			_pop_okcancel.Show("Confirm", string.Format(StringHelper.GetContentString("buyshopitemconfirm"), StringHelper.GetContentString(BuildType.Builder.ToString())),
							   3, Goods.None, 0, Goods.None, 0, Goods.Cash, model.buyvalue);
		}

		protected void OnBuyBuildersOK()
		{
			NetHelper.instance.RequestBuyBuilders();
		}

		//===================================================
		// troops
		//===================================================
		/// <summary>
		/// One row per troop the academies teach, counted only when the highest academy teaches it,
		/// then one row per ally unit type sent to the castle.
		/// </summary>
		protected void AdjustTroops()
		{
			DestroyRows(_troops);

			BuildingBean academy = DataHelper.instance.getHithestAcademy();
			// With no academy the model is null, and null is what gets passed to
			// checkAvailableTroos.
			BuildingModel academy_model = (academy == null) ? null : DataHelper.instance.getBuildingModel(academy.btid);

			Dictionary<int, AcademyModel>.Enumerator it_academy = DataHelper.instance.getAcademyModelEnumerator();
			while (it_academy.MoveNext())
			{
				// Academies with no matching unit level model get no row.
				UnitLevelModel model = DataHelper.instance.getUnitLevelModel(it_academy.Current.Value.unlocktid);
				if (model == null) continue;

				GameObject obj = CreateRow(_obj_troop, _grp_troops);
				grpTroopEntry entry = obj.GetComponent<grpTroopEntry>();
				entry.interactable = DataHelper.instance.checkAvailableTroos(academy_model, model.tid);
				entry.base_unit = model;
				_troops.Add(obj);
			}

			// The castle's allies string lists one real unit id per ally unit, e.g. "101:101:205".
			IEnumerator<BuildingBean> it_castle = DataHelper.instance.findBuildingType(BuildType.Castle);
			if (it_castle.MoveNext())
			{
				// Empty entries are dropped, so an empty string gives no rows. "101:101:205"
				// groups into unit 101 with count 2 and unit 205 with count 1.
				var allies = it_castle.Current.allies.Split(':').Where(ally => ally.Length > 0).GroupBy(ally => int.Parse(ally));
				foreach (var ally in allies)
				{
					GameObject obj = CreateRow(_obj_ally, _grp_troops);
					grpAllyEntry entry = obj.GetComponent<grpAllyEntry>();
					entry.real_utid = ally.Key;
					entry.count = ally.Count();
					_troops.Add(obj);
				}
			}

			// Refreshes the troop load text along with the rows.
			AdjustTroopLoad();
		}

		//===================================================
		// plunder
		//===================================================
		/// <summary>
		/// A search needs the castle's minimum gold (searchgold, in thousands); the targets come
		/// back in OnAtkCastles.
		/// </summary>
		public void OnClickSearchPlunder()
		{
			// With no castle the gold check is skipped, and the search is still sent.
			IEnumerator<BuildingBean> it_castle = DataHelper.instance.findBuildingType(BuildType.Castle);
			if (it_castle.MoveNext())
			{
				BuildingModel b_model = DataHelper.instance.getBuildingModel(it_castle.Current.btid);
				// searchgold is in thousands: a searchgold of 5 requires 5000 gold.
				if (DataHelper.instance.gold < DataHelper.instance.getCastleModel(b_model.functiontid).searchgold * 1000)
				{
					_ui_warning.AddMessage(StringHelper.MakeNeedResourceMessage(Goods.Gold));
					return;
				}
			}

			// The search is centred on the player's castle position.
			NetHelper.instance.RequestSearchMapAttackable(DataHelper.instance.castle_pos);
		}

		/// <summary>
		/// A search result starts the research time during which its targets may be attacked.
		/// </summary>
		protected void OnAtkCastles(AtkCastles atk_castles)
		{
			// The research time restarts from the PLUNDER_RESEARCH_TIME game value on every
			// result.
			DataHelper.instance.plunder_research_time = DataHelper.instance.getGameValue("PLUNDER_RESEARCH_TIME").num;

			// The plunder panel is not filled in OnTransIn, so its rows are built here right away.
			OpenPanel(_grp_plunder);
			DestroyRows(_plunders);

			// Castle rows come first, then NPC rows. Both use the same template, with either
			// atk_castle or atk_npc set.
			for (int i = 0; i < atk_castles.castles.Count; ++i)
			{
				GameObject obj = CreateRow(_obj_plunder, _grp_plunder);
				obj.GetComponent<grpPlunderEntry>().atk_castle = atk_castles.castles[i];
				_plunders.Add(obj);
			}
			for (int i = 0; i < atk_castles.npcs.Count; ++i)
			{
				GameObject obj = CreateRow(_obj_plunder, _grp_plunder);
				obj.GetComponent<grpPlunderEntry>().atk_npc = atk_castles.npcs[i];
				_plunders.Add(obj);
			}
		}

		protected void OnPlunderReady(PlunderReady ready)
		{
			// A ready value of 0 starts no battle.
			if (ready.ready == 0) return;

			ctrlWorld.instance.OnReadyPlunder(ready);
			StartBattle();
		}

		protected void OnPlunderNPCReady(NPCInfo npc_info)
		{
			if (npc_info == null) return;

			ctrlWorld.instance.OnReadyPlunderNPC(npc_info);
			StartBattle();
		}

		protected void OnPlunderReplay(string replay)
		{
			// The replay must be non-empty and accepted by OnReadyReplay before a battle starts.
			if (string.IsNullOrEmpty(replay) || !ctrlWorld.instance.OnReadyReplay(replay)) return;

			StartBattle();
		}

		protected void StartBattle()
		{
			// All lists and popups close before the battle view moves in.
			ClosePopups();

			ctrlWorld.instance.ReadyBattle();
			uiBattle.instance.MoveIn();
		}

		//===================================================
		// shop
		//===================================================
		public void OnGoCashShop()
		{
			OpenShop(ShopTab.Cash);
		}

		public void OnGoResourceShop()
		{
			OpenShop(ShopTab.Resource);
		}

		/// <summary>
		/// The rows wait for the shop logs (OnShopBeans), which hold the items' cool-downs.
		/// </summary>
		protected void OpenShop(ShopTab tab)
		{
			// The tab is stored before the request, so that OnShopBeans builds the chosen tab.
			_shop_tab = tab;
			DestroyRows(_shops);
			OpenPanel(_grp_shop);

			// The rows are built when the shop logs reply reaches OnShopBeans.
			NetHelper.instance.RequestBuyShopLogs();
		}

		protected void OnShopBeans()
		{
			AdjustShop();
		}

		protected void OnBuyShopItem(BuyShopItem item)
		{
			AdjustShop();
		}

		protected void OnBuyShopResources()
		{
			// An open building popup is told about the purchase before the shop rows are rebuilt.
			if (isOpen(_pop_building)) _pop_building.OnBuyResources();
			AdjustShop();
		}

		/// <summary>
		/// Gems: every shop item, then a finish-now row per building at work. Resources: one row
		/// per goods that fills its storage for cash.
		/// </summary>
		protected void AdjustShop()
		{
			// Returns while the shop is closed or the shop logs have not arrived yet; this applies
			// to the Resource tab too.
			if (!isOpen(_grp_shop) || DataHelper.instance.shop_beans == null) return;

			DestroyRows(_shops);

			if (_shop_tab == ShopTab.Cash)
			{
				List<ShopModel> shops = DataHelper.instance.shop_list;
				// A null shop list gives no item rows.
				for (int i = 0; shops != null && i < shops.Count; ++i)
				{
					GameObject obj = CreateRow(_obj_shop_item, _grp_shop);
					obj.GetComponent<grpShopItem>().shop_model = shops[i];
					_shops.Add(obj);
				}

				foreach (BuildingBean bean in DataHelper.instance.it_buildings)
				{
					// Only buildings that are being built or upgraded get a finish-now row.
					if (bean.bstate != (int)BuildState.Building && bean.bstate != (int)BuildState.Upgrading) continue;

					GameObject obj = CreateRow(_obj_shop_building, _grp_shop);
					obj.GetComponent<grpShopBuilding>().building_bean = bean;
					_shops.Add(obj);
				}
			}
			else
			{
				DataHelper data = DataHelper.instance;
				Goods[] goods = { Goods.Gold, Goods.Food, Goods.Tactic };
				// Each lack is maximum minus current: max_food 10000 with food 7500 lacks 2500.
				int[] lacks = { data.max_gold - data.gold, data.max_food - data.food, data.max_tactic - data.tactic };
				for (int i = 0; i < goods.Length; ++i)
				{
					// An amount over the maximum gives a negative lack, which becomes 0 and
					// disables the row.
					int amount = (lacks[i] > 0) ? lacks[i] : 0;

					GameObject obj = CreateRow(_obj_shop_item, _grp_shop);
					grpShopItem item = obj.GetComponent<grpShopItem>();
					item.title = StringHelper.GetContentString(goods[i].ToString());
					item.desc = string.Empty;
					item.goods_type = goods[i];
					item.amount = amount;
					item.buy_type = Goods.Cash;
					// The cash price is worked out from the goods type and the missing amount.
					item.buy_value = data.calcGoodsToCash(goods[i], amount);
					item.interactable = amount > 0;
					_shops.Add(obj);
				}
			}
		}

		//===================================================
		// back to Login
		//===================================================
		protected void OnNetError(SvrError err)
		{
			// Errors, reload requests and needed updates all end in the same OK popup, which
			// returns to the Login scene.
			ShowReload("Error", StringHelper.GetSystemString(err.err_msg));
		}

		protected void OnReloadGame(string msg)
		{
			ShowReload("Reload", StringHelper.GetSystemString(msg));
		}

		protected void OnNeedUpdate()
		{
			ShowReload("Reload", StringHelper.GetSystemString("needupdate"));
		}

		protected void ShowReload(string title, string message)
		{
			_pop_okcancel.OnOKHandler = OnClickReload;
			_pop_okcancel.Show(title, message, popOKCancel.OK);
		}

		protected void OnClickReload()
		{
			// Loading Login leaves this scene, and OnDestroy then unregisters from NetHelper.
			SceneLoader.LoadScene("Login");
		}
	}
}
