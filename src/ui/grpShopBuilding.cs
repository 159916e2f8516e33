/*
 * A list entry for a building under construction or upgrade. It shows the building icon, the
 * localized name with level, a progress bar, the remaining time, and the cash price to finish
 * right away. The building_bean setter draws everything once, FixedUpdate keeps the bar and timer
 * current, and OnClickEndNow either sends the player to the cash shop or confirms and requests an
 * instant finish.
 */
using UnityEngine;
using UnityEngine.UI;
using game;
using misc;

namespace ui
{
	public class grpShopBuilding : MonoBehaviour
	{

		[SerializeField] protected Image _img_icon_back;
		[SerializeField] protected Image _img_icon;
		[SerializeField] protected Text _txt_name;
		[SerializeField] protected Slider _sld_progress;
		[SerializeField] protected Text _txt_progress;
		[SerializeField] protected Text _txt_end_price;

		protected BuildingBean _building_bean;
		public BuildingBean building_bean
		{
			set
			{
				_building_bean = value;
				// The object name is first the building type name, because the default icon path
				// below is built from it. Only after that is it replaced with the localized name
				// and level.
				this.name = ((BuildType)value.btype).ToString();
				switch ((BuildType)_building_bean.btype)
				{
					case BuildType.Castle:
						BuildingModel castle_model = DataHelper.instance.getBuildingModel(_building_bean.btid);
						this._img_icon.sprite = AssetManager.Load<Sprite>(DataHelper.instance.getCastleIconPath(castle_model.level));
						break;
					// All four tower types take their icon from the tower model's prefab name
					// rather than from the type name.
					case BuildType.BalistaTower:
					case BuildType.CannonTower:
					case BuildType.AirTower:
					case BuildType.DragonTower:
						BuildingModel build_model = DataHelper.instance.getBuildingModel(_building_bean.btid);
						TowerModel t_model = DataHelper.instance.getTowerModel(build_model.functiontid);
						this._img_icon.sprite = AssetManager.Load<Sprite>("/icon/build/" + t_model.prefab + ".png");
						break;
					default:
						this._img_icon.sprite = AssetManager.Load<Sprite>("/icon/build/" + this.name + ".png");
						break;
				}

				BuildingModel model = DataHelper.instance.getBuildingModel(value.btid);
				this.name = StringHelper.GetContentString(this.name);
				this.name = this.name + " Lv." + model.level;
				this._txt_name.text = this.name;
				switch ((BuildState)value.bstate)
				{
					case BuildState.Building:
						// A new building is measured against its own needtime, while an upgrade is
						// measured against the next level's needtime: 30 s left of 120 s gives
						// 0.25.
						_sld_progress.normalizedValue = value.bstatetime / model.needtime;
						break;
					case BuildState.Upgrading:
						BuildingModel next_model = DataHelper.instance.getBuildingModel(model.nexttid);
						_sld_progress.normalizedValue = value.bstatetime / next_model.needtime;
						break;
				}
				_txt_progress.text = StringHelper.MakeRemainTimeString((int)value.bstatetime);
				// The end-now price comes from calcRemainTimeToCash with the remaining time
				// truncated to whole seconds; OnClickEndNow repeats this calculation at click
				// time.
				_txt_end_price.text = StringHelper.MakeCommaNumber(DataHelper.instance.calcRemainTimeToCash((int)_building_bean.bstatetime));
			}
		}

		public void OnClickEndNow()
		{
			int end_price = DataHelper.instance.calcRemainTimeToCash((int)_building_bean.bstatetime);
			// A price of zero or less means there is nothing to pay for, so no popup opens.
			if (end_price <= 0)
				return;

			// When cash is short, the OK handler opens the cash shop instead of finishing the
			// building.
			if (DataHelper.instance.cash < end_price)
			{
				uiMain.instance.pop_okcancel.OnOKHandler = uiMain.instance.OnGoCashShop;
				uiMain.instance.pop_okcancel.Show("Confirm", StringHelper.GetContentString("movecashshopconfirm"),
				                                  3, Goods.None, 0,
				                                  Goods.None, 0,
				                                  Goods.None, 0);
			}
			else
			{
				uiMain.instance.pop_okcancel.OnOKHandler = OnEndNowOK;
				uiMain.instance.pop_okcancel.Show("End Now", StringHelper.GetContentString("endnowconfirm"),
				                                  3, Goods.Cash, DataHelper.instance.calcRemainTimeToCash((int)_building_bean.bstatetime),
				                                  Goods.None, 0,
				                                  Goods.None, 0);
			}
		}

		protected void OnEndNowOK()
		{
			NetHelper.instance.RequestBuildingEndNow(_building_bean.bid);
		}
		
		/// <summary>
		/// Runs every physics step and reads the building model again each time, so the bar follows
		/// bstatetime as it changes. Any state other than building or upgrading clears the timer
		/// text.
		/// </summary>
		protected void FixedUpdate()
		{
			if (_building_bean == null)
				return;

			BuildingModel model = DataHelper.instance.getBuildingModel(_building_bean.btid);
			switch ((BuildState)_building_bean.bstate)
			{
				case BuildState.Building:
					_sld_progress.normalizedValue = _building_bean.bstatetime / model.needtime;
					_txt_progress.text = StringHelper.MakeRemainTimeString((int)_building_bean.bstatetime);
					break;
				case BuildState.Upgrading:
					BuildingModel next_model = DataHelper.instance.getBuildingModel(model.nexttid);
					_sld_progress.normalizedValue = _building_bean.bstatetime / next_model.needtime;
					_txt_progress.text = StringHelper.MakeRemainTimeString((int)_building_bean.bstatetime);
					break;
				default:
					_txt_progress.text = string.Empty;
					break;
			}
		}
	
	}

}
