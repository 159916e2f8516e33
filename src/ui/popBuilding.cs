/*
 * Drives a popup for building, upgrading, or cancelling and finishing a building that is under
 * construction. Each Show method accepts the building only in the state its action needs, stores
 * the bean and the mode, slides the panel in, and calls AdjustMode. AdjustMode resolves the target
 * level through getNextModel and fills the title and buttons, the stat descriptions, the costs,
 * the time and the warning. While the popup is up, FixedUpdate refreshes the costs and time on
 * every physics step. The button handlers check unlocks, free builders, goods and cash, send
 * confirmations through the shared ok/cancel popup with callbacks, and then send network requests
 * and close.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;


using game;
using misc;


namespace ui
{
	public class popBuilding : uiTransContainer
	{
		/// <summary>
		/// None is the value before any Show method has run; every other mode is set only by its
		/// matching Show method.
		/// </summary>
		public enum Mode
		{
			None = 0,
			Upgrade,
			Build,
			Cancel,
		}

		/// <summary>
		/// One label/value row in the description section; towers fill two of these rows, and the
		/// other described types fill only the first.
		/// </summary>
		[System.Serializable]
		public class grpOneDesc
		{
			public GameObject	_group;
			public Text			_txt_name;
			public Text			_txt_value;
		}
		[System.Serializable]
		public class grpNeed
		{
			public GameObject	_group;
			public icnGoods		_icn_goods;
			public Text			_txt_value;
		}
		[System.Serializable]
		public class grpTime
		{
			public Slider		_sld_time;
			public Text			_txt_time;
		}
		[System.Serializable]
		public class grpWarning
		{
			public GameObject	_group;
			public Text			_txt_warning;
		}
		/// <summary>
		/// The unlock list shown for Castle and Academy; _obj_unlock is a hidden template that is
		/// cloned once for each entry.
		/// </summary>
		[System.Serializable]
		public class grpUnlock
		{
			public GameObject	_group;
			public ScrollRect	_scr_unlocks;
			public Transform	_tr_view;
			public GameObject	_obj_unlock;

			/// <summary>
			/// Holds the clones made from the template so the next refresh can destroy them before
			/// it builds the list again.
			/// </summary>
			[HideInInspector]
			public List<GameObject> _objects = new List<GameObject> ();
		}



		[SerializeField]
		protected Text				_txt_title;
		[SerializeField]
		protected Text				_txt_name;

		[SerializeField]
		protected GameObject		_grp_desc;
		[SerializeField]
		protected grpOneDesc[]		_grp_descs;

		[SerializeField]
		protected grpUnlock			_grp_unlock;

		[SerializeField]
		protected Text				_txt_subtitle;
		[SerializeField]
		protected grpNeed[]			_grp_needs;

		[SerializeField]
		protected grpTime			_grp_time;

		[SerializeField]
		protected grpWarning		_grp_warn;

		[SerializeField]
		protected Button			_btn_build;
		[SerializeField]
		protected Button			_btn_upgrade;
		[SerializeField]
		protected Button			_btn_now;
		[SerializeField]
		protected Text				_txt_now_price;
		[SerializeField]
		protected Button			_btn_cancel;


		/// <summary>
		/// _mode and _building_bean are set together by the Show methods, and every other method
		/// reads them, so a Show method must have run before FixedUpdate or any click handler uses
		/// them.
		/// </summary>
		protected Mode 				_mode;
		protected BuildingBean 		_building_bean;

		

		protected void Start ()
		{
			// Hides the template itself so that only the clones appear in the scroll view.
			_grp_unlock._obj_unlock.SetActive (false);
		}

		public void ShowUpgrade (BuildingBean building_bean)
		{
			// Upgrade is offered only for a finished building in the Normal state; for any other
			// state the call does nothing and the popup stays as it was.
			if (building_bean.bstate != (int)BuildState.Normal)
			{
				return;
			}

			_building_bean = building_bean;
			_mode = Mode.Upgrade;
			// MoveIn comes before AdjustMode so that AdjustMode's MoveOut can close the panel
			// again when no target level exists.
			MoveIn ();
			AdjustMode ();
		}

		public void ShowCancel (BuildingBean building_bean)
		{
			// Cancel applies only while a build or an upgrade is in progress; its refund and time
			// figures depend on which of the two it is.
			if (building_bean.bstate != (int)BuildState.Building && building_bean.bstate != (int)BuildState.Upgrading)
			{
				return;
			}

			_building_bean = building_bean;
			_mode = Mode.Cancel;
			MoveIn ();
			AdjustMode ();
		}

		public void ShowBuild (BuildingBean building_bean)
		{
			// Build is offered only for an Unlocked slot.
			if (building_bean.bstate != (int)BuildState.Unlocked)
			{
				return;
			}

			_building_bean = building_bean;
			_mode = Mode.Build;
			MoveIn ();
			AdjustMode ();
		}
		
		protected void AdjustMode ()
		{
			// curr_model is the level the bean holds now; in Build mode it is the same model as
			// next_model.
			BuildingModel curr_model = DataHelper.instance.getBuildingModel (_building_bean.btid);
			BuildingModel next_model = getNextModel ();
			if (next_model == null)
			{
				MoveOut ();
				return;
			}

			// Refresh each section for the level the action leads to. A null next model means the
			// action has no valid target level, so the popup closes again.
			AdjustTitle (next_model);
			AdjustDescriptions (curr_model, next_model);
			AdjustRequirements (next_model);
			AdjustNeedTime (next_model);
			AdjustWarning (next_model);
		}

		protected BuildingModel getNextModel ()
		{
			BuildingModel model = null;

			switch (_mode)
			{
			case Mode.Upgrade:
				model = DataHelper.instance.getBuildingModel (_building_bean.btid);
				// Steps one link along the level chain, so a level 3 model's nexttid yields the
				// level 4 model as the upgrade target.
				model = DataHelper.instance.getBuildingModel(model.nexttid);
				break;
			case Mode.Build:
				// For Build, the bean's own btid already names the level that will be built.
				model = DataHelper.instance.getBuildingModel (_building_bean.btid);
				break;
			case Mode.Cancel:
				model = DataHelper.instance.getBuildingModel (_building_bean.btid);
				// Cancelling an upgrade refers to the level being upgraded to, while cancelling a
				// build refers to the bean's own level, so the refund and time match the action in
				// progress.
				if (_building_bean.bstate == (int)BuildState.Upgrading)
				{
					model = DataHelper.instance.getBuildingModel(model.nexttid);
				}
				break;
			}

			// 에러 상황, 업그레이드 없는 건물을 업그레이드 모드로 하는 경우 등
			if (model == null || model.type != _building_bean.btype)
			{
				return null;
			}

			return model;
		}

		protected void AdjustTitle (BuildingModel next_model)
		{
			// The title shows the localized type name and the target level, for example the type
			// name followed by " Lv.4" when upgrading from level 3.
			_txt_name.text = StringHelper.GetContentString (((BuildType)_building_bean.btype).ToString ());
			_txt_name.text += " Lv." + next_model.level;

			switch (_mode)
			{
			case Mode.Upgrade:
				_txt_title.text = "Upgrade";
				_btn_build.gameObject.SetActive (false);
				_btn_upgrade.gameObject.SetActive (true);
				_btn_now.gameObject.SetActive (false);
				_btn_cancel.gameObject.SetActive (false);
				break;
			case Mode.Build:
				_txt_title.text = "Build it";
				_btn_build.gameObject.SetActive (true);
				_btn_upgrade.gameObject.SetActive (false);
				_btn_now.gameObject.SetActive (false);
				_btn_cancel.gameObject.SetActive (false);
				break;
			case Mode.Cancel:
				// In Cancel mode the title repeats the action in progress, and only the End Now
				// and Cancel buttons are shown.
				if (_building_bean.bstate == (int)BuildState.Building)
				{
					_txt_title.text = "Build it";
				}
				if (_building_bean.bstate == (int)BuildState.Upgrading)
				{
					_txt_title.text = "Upgrade";
				}
				_btn_build.gameObject.SetActive (false);
				_btn_upgrade.gameObject.SetActive (false);
				_btn_now.gameObject.SetActive (true);
				_btn_cancel.gameObject.SetActive (true);
				break;
			}
		}

		protected void AdjustDescriptions (BuildingModel curr_model, BuildingModel next_model)
		{
			switch ((BuildType)_building_bean.btype)
			{
			case BuildType.Castle:
				_grp_desc.SetActive (false);
				_grp_unlock._group.SetActive (true);
				// Destroys the clones from the previous refresh first, so repeated refreshes do
				// not stack duplicate entries.
				for (int i = 0; i < _grp_unlock._objects.Count; ++i)
				{
					GameObject.Destroy (_grp_unlock._objects[i]);
				}
				_grp_unlock._objects.Clear ();
				CastleModel curr_castle_model = DataHelper.instance.getCastleModel (curr_model.functiontid);
				CastleModel next_castle_model = DataHelper.instance.getCastleModel (next_model.functiontid);
				// currs, nexts and types are parallel by index, so an entry added to one array
				// must be added at the same position in the other two.
				int[] currs = {
					curr_castle_model.maxgoldmine, curr_castle_model.maxorchard, curr_castle_model.maxlab,
					curr_castle_model.maxgoldstorage, curr_castle_model.maxfoodstorage, curr_castle_model.maxtacticstorage,
					curr_castle_model.maxacademy, curr_castle_model.maxcamp,
					curr_castle_model.maxforge,
					curr_castle_model.maxbalista, curr_castle_model.maxcannon, curr_castle_model.maxairtower, curr_castle_model.maxdragon
				};
				int[] nexts = {
					next_castle_model.maxgoldmine, next_castle_model.maxorchard, next_castle_model.maxlab,
					next_castle_model.maxgoldstorage, next_castle_model.maxfoodstorage, next_castle_model.maxtacticstorage,
					next_castle_model.maxacademy, next_castle_model.maxcamp,
					next_castle_model.maxforge,
					next_castle_model.maxbalista, next_castle_model.maxcannon, next_castle_model.maxairtower, next_castle_model.maxdragon
				};
				BuildType[] types = {
					BuildType.GoldMine, BuildType.FoodOrchard, BuildType.TacticLab,
					BuildType.GoldStorage, BuildType.FoodStorage, BuildType.TacticStorage,
					BuildType.Academy, BuildType.Camp,
					BuildType.Forge,
					BuildType.BalistaTower, BuildType.CannonTower, BuildType.AirTower, BuildType.DragonTower
				};
				for (int i = 0; i < currs.Length; ++i)
				{
					// Only limits that rise are listed. For example, maxgoldmine going from 2 to 3
					// gives one gold mine entry labelled "1", and an unchanged limit adds nothing.
					int value = nexts [i] - currs [i];
					if (value <= 0)
					{
						continue;
					}

					GameObject obj = GameObject.Instantiate<GameObject> (_grp_unlock._obj_unlock);
					obj.transform.SetParent (_grp_unlock._tr_view);
					obj.transform.localScale = Vector3.one;
					obj.SetActive (true);

					Image[] imgIcons = obj.GetComponentsInChildren<Image> ();
					Image imgIcon = null;
					// Picks the first child Image whose object is named imgIcon, so the template
					// must contain a child with that exact name.
					for (int j = 0; j < imgIcons.Length; ++j)
					{
						if (imgIcons [j].gameObject.name.CompareTo ("imgIcon") == 0)
						{
							imgIcon = imgIcons [j];
							break;
						}
					}

					switch (types [i])
					{
					// Tower icons come from the prefab name of the level 1 tower model; every
					// other type uses its enum name as the icon file name.
					case BuildType.BalistaTower:
					case BuildType.CannonTower:
					case BuildType.AirTower:
					case BuildType.DragonTower:
						BuildingModel tower_building_model = DataHelper.instance.getBuildingModel (types [i], 1);
						TowerModel towermodel = DataHelper.instance.getTowerModel (tower_building_model.functiontid);
						imgIcon.sprite = AssetManager.Load<Sprite> ("/icon/build/" + towermodel.prefab + ".png");
						break;
					default:
						imgIcon.sprite = AssetManager.Load<Sprite> ("/icon/build/" + types [i].ToString () + ".png");
						break;
					}

					// + 값
					Text txtValue = obj.GetComponentInChildren<Text> ();
					txtValue.text = string.Empty + value;

					_grp_unlock._objects.Add (obj);
				}
				// The scroll reset is handed to uiMain to run on the next frame, after the new
				// entries have been added to the view.
				uiMain.instance.ScrollNextFrame (_grp_unlock._scr_unlocks, Vector2.zero);
				break;
			case BuildType.GoldMine:
			case BuildType.FoodOrchard:
			case BuildType.TacticLab:
				_grp_unlock._group.SetActive (false);
				ProduceModel curr_produce_model = DataHelper.instance.getProduceModel (curr_model.functiontid);
				ProduceModel next_produce_model = DataHelper.instance.getProduceModel (next_model.functiontid);
				_grp_desc.SetActive (true);
				_grp_descs [0]._group.SetActive (true);
				_grp_descs [0]._txt_name.text = StringHelper.GetContentString ("pph");
				// Build shows the absolute value alone because curr_model and next_model are the
				// same in that mode, so their difference would be zero. Otherwise the current
				// value is shown plus the gain, for example pph 100 to 150 shows "100 + 50".
				if (_mode == Mode.Build)
				{
					_grp_descs [0]._txt_value.text = "<color=#00FF00>" + StringHelper.MakeCommaNumber (curr_produce_model.pph) + "</color>";
				}
				else
				{
					_grp_descs [0]._txt_value.text = "<color=#FFFFFF>" + StringHelper.MakeCommaNumber (curr_produce_model.pph) + " + </color><color=#00FF00>" + StringHelper.MakeCommaNumber (next_produce_model.pph - curr_produce_model.pph) + "</color>";
				}
				_grp_descs[1]._group.SetActive (false);
				break;
			case BuildType.GoldStorage:
			case BuildType.FoodStorage:
			case BuildType.TacticStorage:
				_grp_unlock._group.SetActive (false);
				StorageModel curr_storage_model = DataHelper.instance.getStorageModel (curr_model.functiontid);
				StorageModel next_storage_model = DataHelper.instance.getStorageModel (next_model.functiontid);
				_grp_desc.SetActive (true);
				_grp_descs [0]._group.SetActive (true);
				_grp_descs [0]._txt_name.text = StringHelper.GetContentString ("maxcapacity");
				if (_mode == Mode.Build)
				{
					_grp_descs [0]._txt_value.text = "<color=#00FF00>" + StringHelper.MakeCommaNumber (curr_storage_model.maxvalue) + "</color>";
				}
				else
				{
					_grp_descs [0]._txt_value.text = "<color=#FFFFFF>" + StringHelper.MakeCommaNumber (curr_storage_model.maxvalue) + " + </color><color=#00FF00>" + StringHelper.MakeCommaNumber (next_storage_model.maxvalue - curr_storage_model.maxvalue) + "</color>";
				}
				_grp_descs[1]._group.SetActive (false);
				break;
			case BuildType.Camp:
				_grp_unlock._group.SetActive (false);
				CampModel curr_camp_model = DataHelper.instance.getCampModel (curr_model.functiontid);
				CampModel next_camp_model = DataHelper.instance.getCampModel (next_model.functiontid);
				_grp_desc.SetActive (true);
				_grp_descs [0]._group.SetActive (true);
				_grp_descs [0]._txt_name.text = StringHelper.GetContentString ("maxunitcamp");
				if (_mode == Mode.Build)
				{
					_grp_descs [0]._txt_value.text = "<color=#00FF00>" + StringHelper.MakeCommaNumber (curr_camp_model.capacity) + "</color>";
				}
				else
				{
					_grp_descs [0]._txt_value.text = "<color=#FFFFFF>" + StringHelper.MakeCommaNumber (curr_camp_model.capacity) + " + </color><color=#00FF00>" + StringHelper.MakeCommaNumber (next_camp_model.capacity - curr_camp_model.capacity) + "</color>";
				}
				_grp_descs[1]._group.SetActive (false);
				break;
			case BuildType.Academy:
				_grp_desc.SetActive (false);
				_grp_unlock._group.SetActive (true);
				for (int i = 0; i < _grp_unlock._objects.Count; ++i)
				{
					GameObject.Destroy (_grp_unlock._objects[i]);
				}
				_grp_unlock._objects.Clear ();
				// Academy lists a single entry, the unit that the next Academy level unlocks, with
				// its icon and localized troop type name.
				AcademyModel next_academy_model = DataHelper.instance.getAcademyModel (next_model.functiontid);

				{
					GameObject obj = GameObject.Instantiate<GameObject> (_grp_unlock._obj_unlock);
					obj.transform.SetParent (_grp_unlock._tr_view);
					obj.transform.localScale = Vector3.one;
					obj.SetActive (true);

					UnitLevelModel unitlevelModel = DataHelper.instance.getUnitLevelModel (next_academy_model.unlocktid);

					Image[] imgIcons = obj.GetComponentsInChildren<Image> ();
					Image imgIcon = null;
					for (int j = 0; j < imgIcons.Length; ++j)
					{
						if (imgIcons [j].gameObject.name.CompareTo ("imgIcon") == 0)
						{
							imgIcon = imgIcons [j];
							break;
						}
					}
					imgIcon.sprite = AssetManager.Load<Sprite> (DataHelper.instance.getUnitIconPath (unitlevelModel.tid));

					Text txtValue = obj.GetComponentInChildren<Text> ();
					txtValue.text = StringHelper.GetContentString (((TroopsType)unitlevelModel.type).ToString ());

					_grp_unlock._objects.Add (obj);
				}
				uiMain.instance.ScrollNextFrame (_grp_unlock._scr_unlocks, Vector2.zero);
				break;
			// Towers fill two rows, attack under the "dps" label and hp, each in the same
			// absolute-or-gain format as the other types.
			case BuildType.BalistaTower:
			case BuildType.CannonTower:
			case BuildType.AirTower:
			case BuildType.DragonTower:
				_grp_unlock._group.SetActive (false);
				TowerModel curr_tower_model = DataHelper.instance.getTowerModel (curr_model.functiontid);
				TowerModel next_tower_model = DataHelper.instance.getTowerModel (next_model.functiontid);
				_grp_desc.SetActive (true);
				_grp_descs [0]._group.SetActive (true);
				_grp_descs [0]._txt_name.text = StringHelper.GetContentString ("dps");
				if (_mode == Mode.Build)
				{
					_grp_descs [0]._txt_value.text = "<color=#00FF00>" + StringHelper.MakeCommaNumber (curr_tower_model.atk) + "</color>";
				}
				else
				{
					_grp_descs [0]._txt_value.text = "<color=#FFFFFF>" + StringHelper.MakeCommaNumber (curr_tower_model.atk) + " + </color><color=#00FF00>" + StringHelper.MakeCommaNumber (next_tower_model.atk - curr_tower_model.atk) + "</color>";
				}
				_grp_descs [1]._group.SetActive (true);
				_grp_descs [1]._txt_name.text = StringHelper.GetContentString ("hp");
				if (_mode == Mode.Build)
				{
					_grp_descs [1]._txt_value.text = "<color=#00FF00>" + StringHelper.MakeCommaNumber (curr_tower_model.hp) + "</color>";
				}
				else
				{
					_grp_descs [1]._txt_value.text = "<color=#FFFFFF>" + StringHelper.MakeCommaNumber (curr_tower_model.hp) + " + </color><color=#00FF00>" + StringHelper.MakeCommaNumber (next_tower_model.hp - curr_tower_model.hp) + "</color>";
				}
				break;
			default:
				// Types not listed here change neither the description section nor the unlock
				// section, so both keep whatever the previous display set.
				return;
			}
		}

		protected void AdjustRequirements (BuildingModel next_model)
		{
			if (next_model == null)
			{
				return;
			}

			// Cancel shows a restoration of 80 percent of each cost, truncated by the int cast;
			// for example a cost of 999 shows 799 (799.2 truncated).
			float ratio = 1f;
			if (_mode == Mode.Cancel)
			{
				ratio = 0.8f;
				_txt_subtitle.text = "Restoration";
			}
			else
			{
				_txt_subtitle.text = "Requirements";
			}

			_grp_needs[0]._group.SetActive (true);
			_grp_needs [0]._icn_goods.goods = (Goods)next_model.buy1type;
			_grp_needs [0]._txt_value.text = string.Empty + StringHelper.MakeCommaNumber ((int)(next_model.buy1value * ratio));
			// A refund needs no affordability check. Otherwise the full cost, not the scaled one,
			// is checked against holdings, and the value turns red when checkBuyType fails.
			if (_mode == Mode.Cancel)
			{
				_grp_needs [0]._txt_value.color = Color.white;
			}
			else
			{
				_grp_needs [0]._txt_value.color = DataHelper.instance.checkBuyType ((Goods)next_model.buy1type, next_model.buy1value) ? Color.white : Color.red;
			}

			// The first cost row is always shown; the second is shown only when buy2type is
			// non-zero.
			if (next_model.buy2type != 0)
			{
				_grp_needs[1]._group.SetActive (true);
				_grp_needs [1]._icn_goods.goods = (Goods)next_model.buy2type;
				_grp_needs [1]._txt_value.text = string.Empty + StringHelper.MakeCommaNumber ((int)(next_model.buy2value * ratio));
				if (_mode == Mode.Cancel)
				{
					_grp_needs [1]._txt_value.color = Color.white;
				}
				else
				{
					_grp_needs [1]._txt_value.color = DataHelper.instance.checkBuyType ((Goods)next_model.buy2type, next_model.buy2value) ? Color.white : Color.red;
				}
			}
			else
			{
				_grp_needs[1]._group.SetActive (false);
			}
		}

		protected void AdjustNeedTime (BuildingModel next_model)
		{
			switch (_mode)
			{
			case Mode.Build:
			case Mode.Upgrade:
				// Before the work starts, the slider is empty and the text shows the full duration
				// for the target level.
				_grp_time._sld_time.normalizedValue = 0f;
				_grp_time._txt_time.text = StringHelper.MakeRemainTimeString (next_model.needtime, false);
				break;
			case Mode.Cancel:
				// bstatetime is used as the remaining time here: it sets the slider ratio against
				// needtime, the remaining-time text, and the cash price for End Now.
				_grp_time._sld_time.normalizedValue = _building_bean.bstatetime / next_model.needtime;
				_grp_time._txt_time.text = StringHelper.MakeRemainTimeString ((int)_building_bean.bstatetime, false);
				_txt_now_price.text = StringHelper.MakeCommaNumber (DataHelper.instance.calcRemainTimeToCash ((int)_building_bean.bstatetime));
				break;
			}
		}

		protected void AdjustWarning (BuildingModel next_model)
		{
			// The warning is hidden first so an old message is cleared. After that, at most one
			// warning shows: the first failing check out of unlock1, unlock2 and free builders.
			_grp_warn._group.SetActive (false);

			// 취소 모드에서는 경고 사항이 없다.
			if (_mode == Mode.Cancel)
			{
				return;
			}

			// unlock
			if (!DataHelper.instance.checkUnlockType ((UnlockType)next_model.unlock1type, next_model.unlock1value))
			{
				_grp_warn._group.SetActive (true);
				_grp_warn._txt_warning.text = StringHelper.MakeNeedUnlockMessage ((UnlockType)next_model.unlock1type, next_model.unlock1value);
			}
			else if (!DataHelper.instance.checkUnlockType ((UnlockType)next_model.unlock2type, next_model.unlock2value))
			{
				_grp_warn._group.SetActive (true);
				_grp_warn._txt_warning.text = StringHelper.MakeNeedUnlockMessage ((UnlockType)next_model.unlock2type, next_model.unlock2value);
			}
			else if (DataHelper.instance.builder_count - DataHelper.instance.builder_busy_count <= 0)
			{
				_grp_warn._group.SetActive (true);
				_grp_warn._txt_warning.text = StringHelper.GetContentString ("needbuilder");
			}
		}




		protected void FixedUpdate ()
		{
			// A completed building closes the popup, but this step still goes on to the refresh
			// below.
			if (_building_bean.just_completed)
			{
				MoveOut ();
			}

			// Runs on every physics step so that the cost colors and the remaining time follow
			// changes in holdings and time while the popup is open.
			BuildingModel next_model = getNextModel ();
			if (next_model == null)
			{
				return;
			}

			AdjustRequirements (next_model);
			AdjustNeedTime (next_model);
		}




		/// <summary>
		/// Refreshes the cost colors after resources change; Cancel mode is skipped because its
		/// white refund values do not depend on holdings.
		/// </summary>
		public void OnBuyResources ()
		{
			switch (_mode)
			{
			case Mode.Upgrade:
			case Mode.Build:
				BuildingModel next_model = getNextModel ();
				AdjustRequirements (next_model);
				break;
			}
		}

		/// <summary>
		/// Serves both the build and the upgrade action; the bean's state decides which request is
		/// sent. Checks run in the same order as AdjustWarning, but here the first failure shows a
		/// message and stops.
		/// </summary>
		public void OnClickUpgrade ()
		{
			BuildingModel upgrade_building_model = getNextModel ();
			if (upgrade_building_model == null)
			{
				return;
			}

			// unlock
			if (!DataHelper.instance.checkUnlockType ((UnlockType)upgrade_building_model.unlock1type, upgrade_building_model.unlock1value))
			{
				uiMain.instance.ui_warning.AddMessage (StringHelper.MakeNeedUnlockMessage ((UnlockType)upgrade_building_model.unlock1type, upgrade_building_model.unlock1value));
				return;
			}
			if (!DataHelper.instance.checkUnlockType ((UnlockType)upgrade_building_model.unlock2type, upgrade_building_model.unlock2value))
			{
				uiMain.instance.ui_warning.AddMessage (StringHelper.MakeNeedUnlockMessage ((UnlockType)upgrade_building_model.unlock2type, upgrade_building_model.unlock2value));
				return;
			}

			// resource
			if (DataHelper.instance.builder_count - DataHelper.instance.builder_busy_count <= 0)
			{
				// With no free builder, the prompt's OK routes to the builder handler in uiMain
				// instead of going on.
				uiMain.instance.pop_okcancel.OnOKHandler = uiMain.instance.OnClickBuilders;
				uiMain.instance.pop_okcancel.Show (
					"Confirm", 
					StringHelper.GetContentString ("buildershopconfirm"),
					3,
					Goods.None, 0,
					Goods.None, 0,
					Goods.None, 0
				);
				return;
			}

			// buy1 and buy2 are cash amounts from calcNeedGoodsToCash; a positive sum leads to a
			// purchase prompt, and a zero sum sends the request straight away.
			int buy1 = DataHelper.instance.calcNeedGoodsToCash ((Goods)upgrade_building_model.buy1type, upgrade_building_model.buy1value);
			int buy2 = DataHelper.instance.calcNeedGoodsToCash ((Goods)upgrade_building_model.buy2type, upgrade_building_model.buy2value);
			if (buy1 + buy2 > 0)
			{
				uiMain.instance.pop_okcancel.OnOKHandler = OnBuyResourcesOK;
				string title = "Upgrade";
				// The prompt title follows the bean's state, because this path handles both build
				// and upgrade.
				if (_building_bean.bstate == (int)BuildState.Unlocked)
				{
					title = "Build it";
				}
				uiMain.instance.pop_okcancel.Show (
					title, 
					StringHelper.GetContentString ("buylackgoodsconfirm"),
					3,
					(Goods)upgrade_building_model.buy1type, DataHelper.instance.calcCashToGoods ((Goods)upgrade_building_model.buy1type, buy1),
					(Goods)upgrade_building_model.buy2type, DataHelper.instance.calcCashToGoods ((Goods)upgrade_building_model.buy2type, buy2),
					Goods.Cash, buy1 + buy2
				);
			}
			else
			{
				// 이 단계에서는 빌딩이 짓는 상태이거나, 업그레이드 상태일 것.
				if (_building_bean.bstate == (int)BuildState.Unlocked)
				{
					// Exactly one of these two requests matches the bean's state: Unlocked sends a
					// build request and Normal sends an upgrade request.
					NetHelper.instance.RequestBuildingBuild (_building_bean.bid);
				}
				if (_building_bean.bstate == (int)BuildState.Normal)
				{
					NetHelper.instance.RequestBuildingUpgrade (_building_bean.bid);
				}
				// The popup closes as soon as the request is sent.
				MoveOut ();
			}
		}

		/// <summary>
		/// Recomputes the target and amounts when OK is pressed instead of reusing the prompt's
		/// values, so they match the holdings at confirmation time.
		/// </summary>
		protected void OnBuyResourcesOK ()
		{
			BuildingModel upgrade_building_model = getNextModel ();
			if (upgrade_building_model == null)
			{
				return;
			}

			int buy1 = DataHelper.instance.calcNeedGoodsToCash ((Goods)upgrade_building_model.buy1type, upgrade_building_model.buy1value);
			int buy2 = DataHelper.instance.calcNeedGoodsToCash ((Goods)upgrade_building_model.buy2type, upgrade_building_model.buy2value);
			// When the player cannot pay the combined cash amount, the player is offered the cash
			// shop instead, and nothing is requested.
			if (buy1 + buy2 > DataHelper.instance.cash)
			{
				uiMain.instance.pop_okcancel.OnOKHandler = uiMain.instance.OnGoCashShop;
				uiMain.instance.pop_okcancel.Show (
					"Confirm", 
					StringHelper.GetContentString ("movecashshopconfirm"),
					3,
					Goods.None, 0,
					Goods.None, 0,
					Goods.None, 0
				);
				return;
			}

			// The resource purchase request is sent first, then the build or upgrade request, in
			// that order.
			NetHelper.instance.RequestBuyResources (upgrade_building_model.buy1type, buy1, upgrade_building_model.buy2type, buy2, 0, 0);
			// 이 단계에서는 빌딩이 짓는 상태이거나, 업그레이드 상태일 것.
			if (_building_bean.bstate == (int)BuildState.Unlocked)
			{
				NetHelper.instance.RequestBuildingBuild (_building_bean.bid);
			}
			if (_building_bean.bstate == (int)BuildState.Normal)
			{
				NetHelper.instance.RequestBuildingUpgrade (_building_bean.bid);
			}
			MoveOut ();
		}

		public void OnClickCancel ()
		{
			// Switches on the bean's state rather than on _mode; Normal and Unlocked simply close
			// the popup.
			switch ((BuildState)_building_bean.bstate)
			{
			case BuildState.Building:
			case BuildState.Upgrading:
				BuildingModel cancel_building_model = getNextModel ();
				if (cancel_building_model == null)
				{
					return;
				}
				uiMain.instance.pop_okcancel.OnOKHandler = OnCancelBuildingOK;
				// The refund amounts shown here use the same 0.8 ratio and truncation as the
				// Restoration figures in AdjustRequirements.
				uiMain.instance.pop_okcancel.Show (
					"Cancel", 
					StringHelper.GetContentString ("cancelbuildingconfirm"),
					3,
					(Goods)cancel_building_model.buy1type, (int)(cancel_building_model.buy1value * 0.8f),
					(Goods)cancel_building_model.buy2type, (int)(cancel_building_model.buy2value * 0.8f),
					Goods.None, 0
				);
				break;
			case BuildState.Normal:
			case BuildState.Unlocked:
				MoveOut ();
				break;
			}
		}

		protected void OnCancelBuildingOK ()
		{
			// The cancel request goes out only after the player confirms in the prompt, and the
			// popup closes right away.
			NetHelper.instance.RequestBuildingCancel (_building_bean.bid);
			MoveOut ();
		}

		public void OnClickEndNow ()
		{
			// The End Now price comes from the remaining time in bstatetime, the same figure shown
			// in _txt_now_price; a shortfall leads to the cash shop prompt.
			if (DataHelper.instance.cash < DataHelper.instance.calcRemainTimeToCash ((int)_building_bean.bstatetime))
			{
				uiMain.instance.pop_okcancel.OnOKHandler = uiMain.instance.OnGoCashShop;
				uiMain.instance.pop_okcancel.Show (
					"Confirm", 
					StringHelper.GetContentString ("movecashshopconfirm"),
					3,
					Goods.None, 0,
					Goods.None, 0,
					Goods.None, 0
				);
				return;
			}

			uiMain.instance.pop_okcancel.OnOKHandler = OnEndNowOK;
			// The price is computed again here, so the prompt shows the cost at the moment of the
			// click.
			uiMain.instance.pop_okcancel.Show (
				"End Now", 
				StringHelper.GetContentString ("endnowconfirm"),
				3,
				Goods.Cash, DataHelper.instance.calcRemainTimeToCash ((int)_building_bean.bstatetime),
				Goods.None, 0,
				Goods.None, 0
			);
		}

		protected void OnEndNowOK ()
		{
			// Sent only after the player confirms in the prompt.
			NetHelper.instance.RequestBuildingEndNow (_building_bean.bid);
			MoveOut ();
		}
	}
}
