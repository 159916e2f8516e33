/*
 * Shows one building row from a BuildingBean: icon, localized name with level, state-dependent
 * buttons, progress bar and highlight effects. Assigning building_bean runs AdjustBuildingBean,
 * which loads the icon and then calls AdjustStates. AdjustStates writes the name, picks buttons
 * through AdjustUpgrade, and plays the new and complete effects once. FixedUpdate keeps the
 * progress bar and time text moving while the state is Building or Upgrading. Each click handler
 * first clears the one-shot effect flags and then opens the matching building popup from uiMain.
 */
using UnityEngine;
using UnityEngine.UI;
using misc;
using game;


namespace ui
{
    public class grpBuildingEntry : MonoBehaviour
    {

        [SerializeField]
        protected Image _img_icon_back;

        [SerializeField]
        protected Image _img_icon;

        [SerializeField]
        protected Text _txt_name;

        [SerializeField]
        protected Slider _sld_progress;

        [SerializeField]
        protected Text _txt_progress;

        [SerializeField]
        protected Button _btn_build;

        [SerializeField]
        protected Button _btn_upgrade;

        [SerializeField]
        protected Text _txt_upgrade;

        [SerializeField]
        protected Button _btn_cancel;

        [SerializeField]
        protected GameObject _eff_frame;

        [SerializeField]
        protected GameObject _eff_new;

        [SerializeField]
        protected GameObject _eff_complete;


        /// <summary>
        /// Shared with the building popups. The click handlers pass this same bean to them and
        /// clear its flags directly.
        /// </summary>
        protected BuildingBean _building_bean;

        public BuildingBean building_bean
        {
            get { return _building_bean; }
            set
            {
                _building_bean = value;
                AdjustBuildingBean();
            }
        }

        /// <summary>
        /// Icon path built from the BuildType name. It is virtual so derived rows can point
        /// somewhere else.
        /// </summary>
        protected virtual string icon_name
        {
            get { return "/icon/build/" + ((BuildType)_building_bean.btype).ToString() + ".png"; }
        }


        /// <summary>
        /// The GameObject's name is set here and later overwritten by AdjustStates, so it ends up
        /// as the localized name with level.
        /// </summary>
        protected void AdjustBuildingBean()
        {
            name = ((BuildType)_building_bean.btype).ToString();

            _img_icon.sprite = misc.AssetManager.Load<Sprite>(icon_name);

            name = StringHelper.GetContentString(name);

            // The row's model comes from the bean's btid. The same model is passed down to
            // AdjustUpgrade for state and time data.
            BuildingModel model = MonoSingleton<DataHelper>.instance.getBuildingModel(_building_bean.btid);
            AdjustStates(model);
        }

        /// <summary>
        /// Name text is the localized type plus the level. At level 3 it reads as the localized
        /// name followed by " Lv.3".
        /// </summary>
        public virtual void AdjustStates(BuildingModel model)
        {
            name = StringHelper.GetContentString(((BuildType)_building_bean.btype).ToString());
            name = name + " Lv." + model.level;
            _txt_name.text = name;

            AdjustUpgrade(model);

            // The new and complete effects show once. Their flags are cleared on the bean right
            // after, so a later refresh hides the effects.
            _eff_new.SetActive(_building_bean.just_added);
            _eff_complete.SetActive(_building_bean.just_completed);
            _building_bean.just_added = false;
            _building_bean.just_completed = false;
        }

        /// <summary>
        /// Picks which of the build, upgrade and cancel buttons are visible from the bean state,
        /// and sets the progress text and frame highlight. Unknown states change nothing.
        /// </summary>
        protected void AdjustUpgrade(BuildingModel model)
        {
            switch ((BuildState)_building_bean.bstate)
            {
                case BuildState.Normal:
                    {
                        _btn_build.gameObject.SetActive(false);
                        _btn_cancel.gameObject.SetActive(false);
                        _btn_upgrade.gameObject.SetActive(true);
                        // A maxlevel of 1 is treated as already maxed. The upgrade button is
                        // disabled and no highlight is shown.
                        if (model.maxlevel == 1)
                        {
                            _btn_upgrade.interactable = false;
                            _txt_upgrade.text = "MaxLv";
                            _txt_upgrade.color = Color.green;
                            _eff_frame.SetActive(false);
                        }
                        else
                        {
                            _btn_upgrade.interactable = true;
                            _txt_upgrade.text = "Upgrade";
                            _txt_upgrade.color = Color.white;
                            // The upgrade requirements are read from the next level's model, not
                            // the current one.
                            BuildingModel nmodel = MonoSingleton<DataHelper>.instance.getBuildingModel(model.nexttid);
                            bool effOn = true;
                            effOn &= MonoSingleton<DataHelper>.instance.checkUnlockType((UnlockType)nmodel.unlock1type, nmodel.unlock1value);
                            effOn &= MonoSingleton<DataHelper>.instance.checkUnlockType((UnlockType)nmodel.unlock2type, nmodel.unlock2value);
                            // The highlight needs both unlock conditions to pass and at least one
                            // free builder. For example, 2 builders with 2 busy gives 0, so no
                            // highlight.
                            effOn &= MonoSingleton<DataHelper>.instance.builder_count - MonoSingleton<DataHelper>.instance.builder_busy_count > 0;
                            _eff_frame.SetActive(effOn);
                        }
                    }
                    break;
                // An unlocked but unbuilt building shows a full bar and a build prompt. It is
                // highlighted only when a builder is free.
                case BuildState.Unlocked:
                    {
                        _btn_build.gameObject.SetActive(true);
                        _btn_upgrade.gameObject.SetActive(false);
                        _btn_cancel.gameObject.SetActive(false);
                        _sld_progress.normalizedValue = 1;
                        _txt_progress.text = "Build it!";
                        _txt_progress.color = Color.white;
                        _eff_frame.SetActive(MonoSingleton<DataHelper>.instance.builder_count - MonoSingleton<DataHelper>.instance.builder_busy_count > 0);
                    }
                    break;
                case BuildState.Building:
                    {
                        _btn_build.gameObject.SetActive(false);
                        _btn_upgrade.gameObject.SetActive(false);
                        _btn_cancel.gameObject.SetActive(true);
                        // Bar fill is bstatetime over the model's needtime, for example 30 / 120 =
                        // 0.25. The same bstatetime also feeds the remaining-time text.
                        _sld_progress.normalizedValue = (float)_building_bean.bstatetime / (float)model.needtime;
                        _txt_progress.text = StringHelper.MakeRemainTimeString((int)_building_bean.bstatetime, false);
                        _txt_progress.color = Color.white;
                        _eff_frame.SetActive(false);
                    }
                    break;
                case BuildState.Upgrading:
                    {
                        _btn_build.gameObject.SetActive(false);
                        _btn_upgrade.gameObject.SetActive(false);
                        _btn_cancel.gameObject.SetActive(true);
                        // Upgrade progress is measured against the next level's needtime, because
                        // the upgrade produces that level.
                        BuildingModel nmodel = MonoSingleton<DataHelper>.instance.getBuildingModel(model.nexttid);
                        _sld_progress.normalizedValue = (float)_building_bean.bstatetime / (float)nmodel.needtime;
                        _txt_progress.text = StringHelper.MakeRemainTimeString((int)_building_bean.bstatetime, false);
                        _txt_progress.color = Color.white;
                        _eff_frame.SetActive(false);
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Refreshes only the bar and time text every physics step. Buttons and effects change only
        /// when AdjustStates runs again.
        /// </summary>
        protected virtual void FixedUpdate()
        {
            if (_building_bean == null)
            {
                return;
            }

            switch ((BuildState)_building_bean.bstate)
            {
                case BuildState.Building:
                    {
                        BuildingModel model = MonoSingleton<DataHelper>.instance.getBuildingModel(_building_bean.btid);
                        _sld_progress.normalizedValue = (float)_building_bean.bstatetime / (float)model.needtime;
                        _txt_progress.text = StringHelper.MakeRemainTimeString((int)_building_bean.bstatetime, false);
                        _txt_progress.color = Color.white;
                    }
                    break;
                case BuildState.Upgrading:
                    {
                        // The current model is looked up only to reach nexttid. The divisor is the
                        // next level's needtime, matching AdjustUpgrade.
                        BuildingModel omodel = MonoSingleton<DataHelper>.instance.getBuildingModel(_building_bean.btid);
                        BuildingModel nmodel = MonoSingleton<DataHelper>.instance.getBuildingModel(omodel.nexttid);
                        _sld_progress.normalizedValue = (float)_building_bean.bstatetime / (float)nmodel.needtime;
                        _txt_progress.text = StringHelper.MakeRemainTimeString((int)_building_bean.bstatetime, false);
                        _txt_progress.color = Color.white;
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Each click handler clears the new and complete flags and effects first, so touching a
        /// row dismisses its highlight.
        /// </summary>
        public void OnClickBuild()
        {
            _building_bean.just_completed = false;
            _building_bean.just_added = false;
            _eff_new.SetActive(false);
            _eff_complete.SetActive(false);

            // The build popup opens only when the bean is still Unlocked. Clicks in any other
            // state do nothing more.
            if (_building_bean.bstate == (int)BuildState.Unlocked)
            {
                uiMain.instance.pop_building.ShowBuild(_building_bean);
            }
        }

        public void OnClickUpgrade()
        {
            _building_bean.just_completed = false;
            _building_bean.just_added = false;
            _eff_new.SetActive(false);
            _eff_complete.SetActive(false);

            // The upgrade popup opens only from the Normal state.
            if (_building_bean.bstate == (int)BuildState.Normal)
            {
                uiMain.instance.pop_building.ShowUpgrade(_building_bean);
            }
        }

        /// <summary>
        /// Unlike build and upgrade, cancel opens its popup without checking the state.
        /// </summary>
        public void OnClickCancel()
        {
            _building_bean.just_completed = false;
            _building_bean.just_added = false;
            _eff_new.SetActive(false);
            _eff_complete.SetActive(false);

            uiMain.instance.pop_building.ShowCancel(_building_bean);
        }

    } // class grpBuildingEntry

} // namespace ui
