/*
 * Adds a camp's unit load to the building row. While the camp is in the Normal state, the progress
 * bar shows load over capacity instead of being empty. The row listens to the TrainingQueue
 * unit-changed event from Start until OnDestroy, so the load follows training changes without a
 * full state refresh.
 */
using UnityEngine;
using UnityEngine.UI;
using misc;
using game;


namespace ui
{
    public class grpCampEntry : grpBuildingEntry
    {


        //--------------------------------
        // Unity
        //--------------------------------

        protected void Start()
        {
            MonoSingleton<TrainingQueue>.instance.OnUnitChanged += OnUnitChanged;
        }

        protected void OnDestroy()
        {
            MonoSingleton<TrainingQueue>.instance.OnUnitChanged -= OnUnitChanged;
        }

        //--------------------------------
        // grpCampEntry
        //--------------------------------

        protected void OnUnitChanged()
        {
            // The event can arrive before a bean is assigned, so a row without a bean ignores it.
            if (_building_bean == null)
            {
                return;
            }

            BuildingModel model = MonoSingleton<DataHelper>.instance.getBuildingModel(_building_bean.btid);
            AdjustCamp(model);
        }


        /// <summary>
        /// The base refresh runs first, and the camp load is then written over the progress bar it
        /// left alone in the Normal state.
        /// </summary>
        public override void AdjustStates(BuildingModel model)
        {
            base.AdjustStates(model);

            AdjustCamp(model);
        }


        /// <summary>
        /// Only Normal camps show load, so build and upgrade progress are not overwritten. For
        /// example, load 15 with capacity 20 gives a fill of 0.75 and the text "15 / 20".
        /// </summary>
        protected void AdjustCamp(BuildingModel model)
        {
            if (_building_bean.bstate != (int)BuildState.Normal)
            {
                return;
            }
            _sld_progress.normalizedValue = (float)_building_bean.load / (float)_building_bean.capacity;
            _txt_progress.text = _building_bean.load + " / " + _building_bean.capacity;
        }

    } // class grpCampEntry

} // namespace ui
