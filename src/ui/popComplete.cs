/*
 * Shows the popup for a finished building. ShowComplete stores the building, moves the popup in
 * and fills it. The title is built from the building type and the level of its current model. The
 * unlock list compares the castle limits of this level with the level before it, and adds a copy
 * of the hidden template row for each building type whose allowed count rose.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

using game;
using misc;

namespace ui
{
	public class popComplete : uiTransContainer
	{
		//===================================================
		[SerializeField] protected Text _txt_name;

		[SerializeField] protected ScrollRect _scr_unlocks;
		[SerializeField] protected Transform _tr_view;

		/// <summary>
		/// Row template. It stays inactive and is only ever cloned.
		/// </summary>
		[SerializeField] protected GameObject _obj_unlock;

		protected BuildingBean _building_bean;
		//===================================================
		protected List<GameObject> _objects = new List<GameObject>();
		//===================================================
		public popComplete() {}
		
		protected void Start()
		{
			// Hide the template so that only its active clones appear in the list.
			_obj_unlock.SetActive(false);
		}
		
		//===================================================
		public void ShowComplete(BuildingBean building_bean)
		{
			_building_bean = building_bean;

			MoveIn();

			Adjust();
		}

		protected void Adjust()
		{
			// Looks up the model for the building's btid. Its level feeds the title and its
			// functiontid feeds the unlock comparison.
			BuildingModel next_model = DataHelper.instance.getBuildingModel(_building_bean.btid);

			AdjustTitle(next_model);
			AdjustDescriptions(next_model);
		}

		protected void AdjustTitle(BuildingModel next_model)
		{
			_txt_name.text = StringHelper.GetContentString(((BuildType)_building_bean.btype).ToString());
			// Example: a model with level 3 appends " Lv.3" to the type name.
			_txt_name.text += " Lv." + next_model.level;
		}

		protected void AdjustDescriptions(BuildingModel curr_model)
		{
			// Rows left from an earlier call are destroyed first, so repeated calls never stack
			// rows.
			for (int n = 0; n < _objects.Count; ++n)
			{
				GameObject.Destroy(_objects[n]);
			}
			_objects.Clear();

			// Relies on the previous level's model having a tid exactly one lower than the current
			// one.
			BuildingModel prev_model = DataHelper.instance.getBuildingModel(curr_model.tid - 1);

			CastleModel prev_castle = DataHelper.instance.getCastleModel(prev_model.functiontid);
			CastleModel curr_castle = DataHelper.instance.getCastleModel(curr_model.functiontid);

			// prev_withs, curr_withs and btypes are parallel arrays. Index i must mean the same
			// building type in all three, so a new type must be added at the same position in
			// each.
			int[] prev_withs = { prev_castle.maxgoldmine, prev_castle.maxorchard, prev_castle.maxlab,
								prev_castle.maxgoldstorage, prev_castle.maxfoodstorage, prev_castle.maxtacticstorage,
								prev_castle.maxacademy, prev_castle.maxcamp, prev_castle.maxforge,
								prev_castle.maxbalista, prev_castle.maxcannon, prev_castle.maxairtower, prev_castle.maxdragon};

			int[] curr_withs = { curr_castle.maxgoldmine, curr_castle.maxorchard, curr_castle.maxlab, 
								curr_castle.maxgoldstorage, curr_castle.maxfoodstorage, curr_castle.maxtacticstorage,
								curr_castle.maxacademy, curr_castle.maxcamp, curr_castle.maxforge,
								curr_castle.maxbalista, curr_castle.maxcannon, curr_castle.maxairtower, curr_castle.maxdragon };

			BuildType[] btypes = { BuildType.GoldMine, BuildType.FoodOrchard, BuildType.TacticLab,
									BuildType.GoldStorage, BuildType.FoodStorage, BuildType.TacticStorage,
									BuildType.Academy, BuildType.Camp, BuildType.Forge,
									BuildType.BalistaTower, BuildType.CannonTower, BuildType.AirTower, BuildType.DragonTower };

			for (int i = 0; i < prev_withs.Length; ++i)
			{
				// Example: a previous maxgoldmine of 2 and a current one of 3 gives 1, so a gold
				// mine row reading "1" is added. Unchanged or lower limits add no row.
				int rest_count = curr_withs[i] - prev_withs[i];
				if (rest_count <= 0) continue;

				GameObject obj = GameObject.Instantiate<GameObject>(_obj_unlock);

				obj.transform.SetParent(_tr_view);
				obj.transform.localScale = Vector3.one;
				obj.SetActive(true);

				Image img = obj.GetComponentInChildren<Image>();
				// Tower types take their icon from the prefab of the tower model behind their
				// level-1 building model. Every other type uses its enum name as the icon file
				// name.
				switch (btypes[i])
				{
					case BuildType.BalistaTower:
					case BuildType.CannonTower:
					case BuildType.AirTower:
					case BuildType.DragonTower:
						BuildingModel b_model = DataHelper.instance.getBuildingModel(btypes[i], 1);
						TowerModel t_model = DataHelper.instance.getTowerModel(b_model.functiontid);
						img.sprite = AssetManager.Load<Sprite>("/icon/build/" + t_model.prefab + ".png");
						break;
					default:
						img.sprite = AssetManager.Load<Sprite>("/icon/build/" + btypes[i].ToString() + ".png");
						break;
				}
				Text txt = obj.GetComponentInChildren<Text>();
				txt.text = "" + rest_count;

				_objects.Add(obj);
			}

			uiMain.instance.ScrollNextFrame(_scr_unlocks, Vector2.zero);
		}
	}
}
