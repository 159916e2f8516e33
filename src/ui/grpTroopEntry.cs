/*
 * Shows one unit type in the troop list with how many of it are held, and keeps that count current
 * by listening to TrainingQueue.OnUnitChanged from Start until OnDestroy. Setting base_unit takes
 * the icon and stars from the resolved level model, but looks the count up by the unresolved tid.
 * Each change event also rewrites the shared occupied / capacity label on uiMain, so every live
 * entry refreshes it.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using misc;
using game;

namespace ui
{
    public class grpTroopEntry : uiMultiImageButton
    {
        [SerializeField] protected Image _img_icon_back;
        [SerializeField] protected Image _img_icon;
        [SerializeField] protected Text _txt_count;
        [SerializeField] protected icnStars _icn_stars;
        protected UnitLevelModel _base_unit;

        public UnitLevelModel base_unit { 
            set {
                _base_unit = value; 

                // Only the icon and stars use the resolved model; both count lookups in this class
                // use _base_unit.tid as given.
                int real_tid = MonoSingleton<DataHelper>.instance.getRealUnitTID(_base_unit.tid);
                UnitLevelModel model = MonoSingleton<DataHelper>.instance.getUnitLevelModel(real_tid);
                _img_icon.sprite = AssetManager.Load<Sprite>(MonoSingleton<DataHelper>.instance.getUnitIconPath(model.tid));
                // A non-interactable entry shows no count at all, while an interactable one with
                // no matching unit shows "0".
                if (interactable)
                {
                    UnitBean unit_bean = MonoSingleton<TrainingQueue>.instance.findUnit(_base_unit.tid);
                    _txt_count.text = unit_bean == null ? "0" : StringHelper.MakeCommaNumber(unit_bean.ucount);
                }
                else
                {
                    _txt_count.text = string.Empty;
                }
                _icn_stars.count = model.level;
            }
        }

        /// <summary>
        /// 为了实时更新兵数
        /// </summary>
        protected override void Start()
        {
            base.Start();

            // This subscription is paired with the removal in OnDestroy; without that, the
            // singleton's event would keep calling into a destroyed entry.
            MonoSingleton<TrainingQueue>.instance.OnUnitChanged += OnUnitChanged;
        }

        protected override void OnDestroy()
        {
            MonoSingleton<TrainingQueue>.instance.OnUnitChanged -= OnUnitChanged;

            base.OnDestroy();
        }

        protected void OnUnitChanged()
        {
            // Change events can arrive before base_unit is assigned, and there is nothing to look
            // up until then.
            if (_base_unit == null)
                return;

            // A unit missing from the queue is shown as 0 through the same comma formatting as any
            // other count.
            UnitBean unit_bean = MonoSingleton<TrainingQueue>.instance.findUnit(_base_unit.tid);
            // As in the setter, only an interactable entry shows a count.
            _txt_count.text = interactable ? StringHelper.MakeCommaNumber(unit_bean == null ? 0 : unit_bean.ucount) : string.Empty;

            // 兵员
            uiMain.instance.troop_load_txt.text = StringHelper.MakeCommaNumber(MonoSingleton<TrainingQueue>.instance.unit_occupied) + " / " + StringHelper.MakeCommaNumber(MonoSingleton<TrainingQueue>.instance.unit_capacity);
        }

        /// <summary>
        /// 点击出现详细内容
        /// </summary>
        public void OnClickInfo()
        {
            // Needs base_unit to have been set, since it passes the base tid to the popup.
            uiMain.instance.pop_troops_info.ShowTroopsInfo(_base_unit.tid);
        }
    }
}
