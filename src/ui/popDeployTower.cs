/*
 * Lets the player place constructed towers into a fixed row of slots. MoveIn highlights the
 * selected slot and rebuilds the tower list. Each constructed tower of the four tower types gets
 * an entry, sorted by type and then bid, and each tower whose slot is not -1 paints that slot with
 * its icon and the deployed colour. DeployTower moves one tower into or out of a slot, updating
 * its bean, its entry, the slot graphic and the server in one step. A slot value of -1 means
 * undeployed throughout.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;
using UnityEngine.UI;


using game;
using misc;

namespace ui
{
	public class popDeployTower : uiTransContainer
	{
		[Serializable]
		protected class grpSlot
		{
			public Image _img_icon_back;
			public Image _img_icon;
			public GameObject _obj_empty;
			public GameObject _obj_selected;
		}

		//===================================================
		[SerializeField] protected grpSlot[] _slots;
		/// <summary>
		/// Background colours for a slot that holds a tower and for an empty slot.
		/// </summary>
		[SerializeField] protected Color _col_deployed;
		[SerializeField] protected Color _col_empty;

		[SerializeField] protected ScrollRect _sc_towers;
		[SerializeField] protected Transform _grp_towers;

		[SerializeField] protected GameObject _obj_towers;

		/// <summary>
		/// Index into _slots of the slot DeployTower fills. It starts at 1 and is not
		/// range-checked. Setting it through selected_slot does not refresh the highlights; only
		/// MoveIn and OnClickSlot do.
		/// </summary>
		protected int _selected_slot = 1;
		protected List<grpTowerEntry> _towers = new List<grpTowerEntry>();
		//===================================================
		public int selected_slot { get { return _selected_slot; } set { _selected_slot = value; } }
		//===================================================
		public popDeployTower() {}
		
		protected void Start()
		{
			_obj_towers.SetActive(false);
		}

		public override bool MoveIn()
		{
			base.MoveIn();
			for (int i = 0; i < _slots.Length; ++i)
			{
				_slots[i]._obj_selected.SetActive(i == _selected_slot);
			}
			CreateTowers();
			return true;
		}

		public override void OnMoveIn()
		{
			base.OnMoveIn();
		}
		
		//===================================================
		protected void ClearTowers()
		{
			for (int n = 0; n < _towers.Count; ++n)
			{
				GameObject.Destroy(_towers[n].gameObject);
			}
			_towers.Clear();
		}

		protected void CreateTowers()
		{
			ClearTowers();

			Dictionary<int, BuildingBean>.ValueCollection buildings = DataHelper.instance.it_buildings;

			// This query does not filter on construction state; towers not yet Constructed are
			// skipped in the loop below.
			IEnumerator<BuildingBean> it_building = (from building in buildings
													where building.btype == (int)BuildType.BalistaTower ||
														building.btype == (int)BuildType.CannonTower ||
														building.btype == (int)BuildType.AirTower ||
														building.btype == (int)BuildType.DragonTower
													orderby building.btype ascending, building.bid ascending
													select building).GetEnumerator();

			// Every slot is reset to empty first, so a slot whose tower is gone or undeployed ends
			// up empty.
			for (int i = 0; i < _slots.Length; ++i)
			{
				_slots[i]._obj_empty.SetActive(true);
				_slots[i]._img_icon.gameObject.SetActive(false);
				_slots[i]._img_icon_back.color = _col_empty;
			}

			while (it_building.MoveNext())
			{
				BuildingBean building = it_building.Current;
				if (building.bstate != (int)BuildState.Constructed) continue;

				GameObject obj = GameObject.Instantiate<GameObject>(_obj_towers);

				obj.transform.SetParent(_grp_towers);
				obj.transform.localScale = Vector3.one;
				obj.SetActive(true);

				grpTowerEntry grp_tower = obj.GetComponent<grpTowerEntry>();
				grp_tower.tower_bean = building;
				// building.slot indexes _slots directly, so any stored slot number must lie within
				// the array.
				if (building.slot != -1)
				{
					BuildingModel b_model = DataHelper.instance.getBuildingModel(building.btid);
					TowerModel t_model = DataHelper.instance.getTowerModel(b_model.functiontid);
					_slots[building.slot]._obj_empty.SetActive(false);
					_slots[building.slot]._img_icon.gameObject.SetActive(true);
					_slots[building.slot]._img_icon.sprite = AssetManager.Load<Sprite>("/icon/build/" + t_model.prefab + ".png");
					_slots[building.slot]._img_icon_back.color = _col_deployed;
				}
				_towers.Add(grp_tower);
			}
		}

		// 슬롯 선택
		public void OnClickSlot(int slot)
		{
			// Moves the highlight only. Nothing is deployed until DeployTower runs.
			_selected_slot = slot;
			for (int i = 0; i < _slots.Length; ++i)
			{
				_slots[i]._obj_selected.SetActive(i == _selected_slot);
			}
		}

		protected void DeployTower(grpTowerEntry grp_tower)
		{
			if (grp_tower == null || grp_tower.tower_bean == null) return;

			// For an undeployed tower, any tower already in the selected slot is set back to -1
			// first, so a slot holds at most one tower. That slot's graphic needs no reset because
			// it is repainted with the new tower below.
			if (grp_tower.tower_bean.slot == -1)
			{
				for (int i = 0; i < _towers.Count; ++i)
				{
					if (_towers[i].tower_bean.slot == _selected_slot)
					{
						_towers[i].tower_bean.slot = -1;
						_towers[i].AdjustTowerBean();
					}
				}

				grp_tower.tower_bean.slot = _selected_slot;
				grp_tower.AdjustTowerBean();

				// The bean and the entry are changed locally before the request is sent. Nothing
				// here waits for a reply.
				NetHelper.instance.RequestBuildingTowerDeploy(grp_tower.tower_bean.bid, _selected_slot);

				BuildingModel b_model = DataHelper.instance.getBuildingModel(grp_tower.tower_bean.btid);
				TowerModel t_model = DataHelper.instance.getTowerModel(b_model.functiontid);
				
				_slots[_selected_slot]._obj_empty.SetActive(false);
				_slots[_selected_slot]._img_icon.gameObject.SetActive(true);
				_slots[_selected_slot]._img_icon.sprite = AssetManager.Load<Sprite>("/icon/build/" + t_model.prefab + ".png");
				_slots[_selected_slot]._img_icon_back.color = _col_deployed;
			} 
			else
			{
				// For a deployed tower, clicking it again empties its own slot whatever slot is
				// selected, and sends -1 as the new slot.
				int i_slot = grp_tower.tower_bean.slot;
				
				_slots[i_slot]._obj_empty.SetActive(true);
				_slots[i_slot]._img_icon.gameObject.SetActive(false);
				_slots[i_slot]._img_icon_back.color = _col_empty;

				grp_tower.tower_bean.slot = -1;
				grp_tower.AdjustTowerBean();

				NetHelper.instance.RequestBuildingTowerDeploy(grp_tower.tower_bean.bid, -1);
			}
		}
	}
}
