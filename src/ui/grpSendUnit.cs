/*
 * A troop button showing a unit's icon, star level and count for one UnitBean. Assigning unit_bean
 * redraws the whole button, while AdjustUnitCount updates only the number. A click passes the
 * button itself up the hierarchy as OnClickTroops, and the info button opens the troops popup for
 * that unit type.
 */
using UnityEngine;
using UnityEngine.UI;
using game;
using misc;

namespace ui
{
	
	public class grpSendUnit : uiMultiImageButton
	{

		[SerializeField] protected Image _img_icon;
		[SerializeField] protected Text _txt_count;
		[SerializeField] protected icnStars _icn_stars;

		protected UnitBean _unit_bean;
		public UnitBean unit_bean
		{
			get
			{
				return this._unit_bean;
			}
			set
			{
				this._unit_bean = value;
				this.AdjustUnit();
			}
		}

		public void AdjustUnit()
		{
			if (this._unit_bean == null)
				return;

			// The icon and level come from the unit's real type id, which DataHelper maps from
			// utid, and not from utid directly.
			int real_tid = DataHelper.instance.getRealUnitTID(this._unit_bean.utid);
			UnitLevelModel u_model = DataHelper.instance.getUnitLevelModel(real_tid);

			this._img_icon.sprite = AssetManager.Load<Sprite>(DataHelper.instance.getUnitIconPath(u_model.tid));
			// The star count shown is the unit level from the level model.
			this._icn_stars.count = u_model.level;
			this._txt_count.text = StringHelper.MakeCommaNumber(this._unit_bean.ucount);
		}

		public void AdjustUnitCount()
		{
			this._txt_count.text = StringHelper.MakeCommaNumber(this._unit_bean.ucount);
		}

		public void OnClickInfo()
		{
			uiMain.instance.pop_troops_info.ShowTroopsInfo(this._unit_bean.utid);
		}

		public void OnClickUnit()
		{
			if (this._unit_bean == null)
				return;

			// Parents get the click through Unity's SendMessageUpwards with this button as the
			// argument. DontRequireReceiver means nothing is reported when no parent has a
			// matching method.
			SendMessageUpwards("OnClickTroops", this, SendMessageOptions.DontRequireReceiver);
		}

	}

}
