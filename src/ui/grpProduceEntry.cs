/*
 * Extends the building list entry for producing buildings by showing the production rate and a
 * per-batch progress bar. The bar switches to a red "Full" state when the matching resource is at
 * its cap. AdjustStates sets the batch duration once, and FixedUpdate then refreshes the bar every
 * physics step while the building is in its Normal state.
 */
using UnityEngine;
using UnityEngine.UI;
using game;
using misc;

namespace ui
{
	public class grpProduceEntry : grpBuildingEntry
	{

		/// <summary>
		/// Seconds per batch, set in AdjustProduce and read by procSlider.
		/// </summary>
		protected float _prod_time;

		public override void AdjustStates(BuildingModel model)
		{
			base.AdjustStates(model);
			this.AdjustProduce(model);
		}

		protected void AdjustProduce(BuildingModel model)
		{
			ProduceModel p_model = DataHelper.instance.getProduceModel(model.functiontid);
			_txt_name.text += "     " + p_model.pph + "/h (" + p_model.getonce + "/once)";
			// Batch amount over hourly rate, in seconds: getonce 50 and pph 600 give 50 * 3600 /
			// 600 = 300 s.
			this._prod_time = p_model.getonce * 3600f / p_model.pph;

			if (this._building_bean.bstate != (int)BuildState.Normal)
				return;

			this.procSlider();
		}

		/// <summary>
		/// True when the resource this building type produces has reached its maximum; any other
		/// building type counts as never full.
		/// </summary>
		protected bool checkOver()
		{
			switch ((BuildType)this._building_bean.btype)
			{
				case BuildType.GoldMine:
					if (DataHelper.instance.gold >= DataHelper.instance.max_gold)
						return true;
					break;
				case BuildType.FoodOrchard:
					if (DataHelper.instance.food >= DataHelper.instance.max_food)
						return true;
					break;
				case BuildType.TacticLab:
					if (DataHelper.instance.tactic >= DataHelper.instance.max_tactic)
						return true;
					break;
			}
			return false;
		}

		protected void procSlider()
		{
			if (this.checkOver())
			{
				_sld_progress.normalizedValue = 1;
				_txt_progress.text = "Full";
				this._txt_progress.color = Color.red;
			}
			else if (this._prod_time > 0)
			{
				// bstatetime is compared with the batch duration: 150 of a 300 s batch gives 0.5.
				// When _prod_time is 0 the bar is left as it was, which avoids dividing by zero.
				_sld_progress.normalizedValue = this._building_bean.bstatetime / this._prod_time;
				// One second is added before truncating, so the timer reads 1 instead of 0 during
				// the last fractional second.
				_txt_progress.text = StringHelper.MakeRemainTimeString((int)(this._building_bean.bstatetime + 1));
				this._txt_progress.color = Color.white;
			}
		}

		protected override void FixedUpdate()
		{
			base.FixedUpdate();

			if (this._building_bean.bstate != (int)BuildState.Normal)
				return;

			this.procSlider();
		}

	}

}
