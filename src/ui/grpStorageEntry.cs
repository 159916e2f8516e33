/*
 * Extends the building list entry for storage buildings, showing the stored amount against
 * capacity as a bar and as text. AdjustStates draws it once and FixedUpdate redraws it each
 * physics step, both only while the building is in its Normal state.
 */
using UnityEngine;
using UnityEngine.UI;
using game;
using misc;

namespace ui
{
	public class grpStorageEntry : grpBuildingEntry
	{

		public override void AdjustStates(BuildingModel model)
		{
			base.AdjustStates(model);

			this.AdjustStorage(model);
		}

		protected void AdjustStorage(BuildingModel model)
		{
			if (this._building_bean.bstate != (int)BuildState.Normal)
				return;

			// Both values are cast to float so the ratio is not cut off by integer division: load
			// 2500 and capacity 10000 give 0.25 and the text "2,500 / 10,000".
			_sld_progress.normalizedValue = (float)this._building_bean.load / (float)this._building_bean.capacity;
			_txt_progress.text = StringHelper.MakeCommaNumber(this._building_bean.load) + " / " + StringHelper.MakeCommaNumber(this._building_bean.capacity);
		}

		protected override void FixedUpdate()
		{
			base.FixedUpdate();

			if (this._building_bean.bstate != (int)BuildState.Normal)
				return;

			_sld_progress.normalizedValue = (float)this._building_bean.load / (float)this._building_bean.capacity;
			_txt_progress.text = StringHelper.MakeCommaNumber(this._building_bean.load) + " / " + StringHelper.MakeCommaNumber(this._building_bean.capacity);
		}

	}

}
