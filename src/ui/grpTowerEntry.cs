/*
 * A building list entry for defence towers that also serves as a row in a tower-deployment list.
 * When _tower_bean is null, the entry describes _building_bean as a building. Once tower_bean is
 * set, the name, icon, slot markers and click actions follow that tower instead. AdjustStates
 * switches between the progress view and the slot view according to the building state, and
 * AdjustSlots marks the slot the relevant bean occupies. The deploy and pull-out clicks either
 * open the deploy popup or pass this entry up the hierarchy as DeployTower.
 */
using UnityEngine;
using UnityEngine.UI;
using game;
using misc;

namespace ui
{
	
	public class grpTowerEntry : grpBuildingEntry
	{

		[SerializeField] protected GameObject _grp_progress;
		[SerializeField] protected GameObject _grp_slot;
		[SerializeField] protected Image[] _img_slots;
		[SerializeField] protected Button _btn_deploy;
		[SerializeField] protected Button _btn_pullout;

		[SerializeField] protected Sprite _spr_deploy;
		[SerializeField] protected Sprite _spr_pullout;

		/// <summary>
		/// The icon path is the tower model's prefab name, taken from the tower bean when there is
		/// one and otherwise from the building bean.
		/// </summary>
		protected override string icon_name
		{
			get
			{
				BuildingModel build_model = DataHelper.instance.getBuildingModel(this._tower_bean == null ?
				                                                                 this._building_bean.btid : this._tower_bean.btid);
				TowerModel t_model = DataHelper.instance.getTowerModel(build_model.functiontid);
				return "/icon/build/" + t_model.prefab + ".png";
			}
		}

		protected BuildingBean _tower_bean;
		public BuildingBean tower_bean
		{
			get
			{
				return this._tower_bean;
			}
			set
			{
				this._tower_bean = value;
				this.AdjustTowerBean();
			}
		}

		public override void AdjustStates(BuildingModel model)
		{
			base.AdjustStates(model);
			
			this.AdjustTower(model);
		}

		protected void AdjustTower(BuildingModel model)
		{
			// While the tower is being built or upgraded, the progress bar replaces the slot row
			// and deploy is shown but disabled.
			if (this._building_bean.bstate != (int)BuildState.Normal)
			{
				this._grp_progress.SetActive(true);
				this._grp_slot.SetActive(false);
				this._btn_deploy.gameObject.SetActive(true);
				this._btn_deploy.interactable = false;
				this._btn_pullout.gameObject.SetActive(false);
				this._txt_name.alignment = TextAnchor.UpperLeft;
				return;
			}

			// DRAGON TOWER LV. X
			string tname = StringHelper.GetContentString(((BuildType)this._building_bean.btype).ToString());
			tname = tname + "\n" + "Lv." + model.level;
			this._txt_name.text = tname;
			this._txt_name.alignment = TextAnchor.MiddleLeft;

			this._grp_progress.SetActive(false);
			this._grp_slot.SetActive(true);
			// deploy
			if (this._building_bean.slot == -1)
			{
				this._btn_deploy.gameObject.SetActive(true);
				this._btn_deploy.interactable = true;

				this._btn_pullout.gameObject.SetActive(false);
			}
			else	// pullout
			{
				this._btn_deploy.gameObject.SetActive(false);
				this._btn_pullout.gameObject.SetActive(true);

				_btn_upgrade.interactable = false;
			}

			this.AdjustSlots();	// innerly check this._tower_bean
		}

		protected void AdjustSlots()
		{
			for (int i = 0; i < this._img_slots.Length; i++)
			{
				// Exactly the image whose index equals the bean's slot gets the deploy sprite in
				// white, and all others are gray; a slot of -1 highlights none. For example, slot
				// 2 with four images lights only index 2.
				if (i == (this._tower_bean == null ? this._building_bean.slot : this._tower_bean.slot))
				{
					this._img_slots[i].sprite = this._spr_deploy;
					this._img_slots[i].color = Color.white;
				}
				else
				{
					this._img_slots[i].sprite = this._spr_pullout;
					this._img_slots[i].color = Color.gray;
				}
			}
		}

		/// <summary>
		/// Needs _tower_bean to be set. It redraws the name, icon and buttons from the tower bean
		/// and leaves the progress and slot groups as they are.
		/// </summary>
		public void AdjustTowerBean()
		{
			BuildingModel model = DataHelper.instance.getBuildingModel(this._tower_bean.btid);
			// DRAGON TOWER LV. X
			string tname = StringHelper.GetContentString(((BuildType)this._tower_bean.btype).ToString());
			tname = tname + "\n" + "Lv." + model.level;
			this._txt_name.text = tname;
			this._txt_name.alignment = TextAnchor.MiddleLeft;
			
			this._img_icon.sprite = AssetManager.Load<Sprite>(this.icon_name);
			if (this._tower_bean.slot == -1)
			{
				this._btn_deploy.gameObject.SetActive(true);
				this._btn_pullout.gameObject.SetActive(false);
			}
			else	// pullout
			{
				this._btn_deploy.gameObject.SetActive(false);
				this._btn_pullout.gameObject.SetActive(true);
			}
			
			this.AdjustSlots();
		}

		public void OnClickInfo()
		{
			uiMain.instance.pop_tower_info.ShowTowerInfo(this._tower_bean == null ? this._building_bean.btid : this._tower_bean.btid);
		}

		public void OnClickDeploy()
		{
			// switched from build entry
			if (this._tower_bean == null)
			{
				uiMain.instance.pop_deploy_tower.MoveIn();
				return;
			}

			SendMessageUpwards("DeployTower", this, SendMessageOptions.DontRequireReceiver);
		}

		public void OnClickPullout()
		{
			// switched from build entry
			if (this._tower_bean == null)
			{
				// reset where this tower will move to
				uiMain.instance.pop_deploy_tower.selected_slot = this._building_bean.slot;
				uiMain.instance.pop_deploy_tower.MoveIn();
				return;
			}

			// Pull-out from a list row uses the same DeployTower message as deploy.
			SendMessageUpwards("DeployTower", this, SendMessageOptions.DontRequireReceiver);
		}
	
	}

}
