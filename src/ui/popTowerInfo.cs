/*
 * Looks up the tower's building model and, through its functiontid, the tower model, then fills
 * the name, icon, damage, hit point, range and description texts and moves the popup in.
 */
using UnityEngine;
using UnityEngine.UI;
using game;
using misc;

namespace ui
{
	/// <summary>
	/// Read-only popup showing one defence tower's stats, as popTroopsInfo shows a troop's.
	/// </summary>
	public class popTowerInfo : uiTransContainer
	{
		[SerializeField] protected Text _txt_name;
		[SerializeField] protected Image _img_icon;

		[SerializeField] protected Text _txt_dps_title;
		[SerializeField] protected Text _txt_dps_value;

		[SerializeField] protected Text _txt_hp_title;
		[SerializeField] protected Text _txt_hp_value;

		[SerializeField] protected Text _txt_range_title;
		[SerializeField] protected Text _txt_range_value;

		[SerializeField] protected Text _txt_desc;

		/// <summary>
		/// btid is the tower building's model id; its functiontid names the tower model.
		/// </summary>
		public void ShowTowerInfo(int btid)
		{
			BuildingModel b_model = DataHelper.instance.getBuildingModel(btid);
			TowerModel t_model = DataHelper.instance.getTowerModel(b_model.functiontid);
			// The building type's enum name is the string key for both the name and, with "Desc"
			// appended, the description.
			string type_name = ((BuildType)b_model.type).ToString();

			_txt_name.text = StringHelper.GetContentString(type_name) + " Lv." + b_model.level;
			// The icon file is named after the tower model's prefab.
			_img_icon.sprite = AssetManager.Load<Sprite>("/icon/build/" + t_model.prefab + ".png");

			_txt_dps_title.text = StringHelper.GetContentString("dps");
			// DPS is attack times attack speed, cut to a whole number: atk 40 at atkspeed 1.5
			// shows 60.
			_txt_dps_value.text = StringHelper.MakeCommaNumber((int)(t_model.atk * t_model.atkspeed));

			_txt_hp_title.text = StringHelper.GetContentString("hp");
			_txt_hp_value.text = StringHelper.MakeCommaNumber(t_model.hp);

			_txt_range_title.text = StringHelper.GetContentString("atkrange");
			// The range always shows one decimal, so 4 shows as "4.0".
			_txt_range_value.text = string.Format("{0:F1}", t_model.attackrange);

			_txt_desc.text = StringHelper.GetContentString(type_name + "Desc");

			MoveIn();
		}
	}
}
