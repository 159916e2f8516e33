/*
 * A button for one unit a building can train. building_bean has to be set before base_unit, whose
 * setter fills the icon, up to two cost rows, the stars and the held count, and enables the button
 * only when DataHelper says the building can train that unit. A press queues one unit at once, and
 * holding it keeps queueing from Update at shrinking intervals until release. The count label
 * follows TrainingQueue.OnUnitChanged from Start until OnDestroy.
 */
using UnityEngine;
using System;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using misc;
using game;

namespace ui
{
    public class grpUnitEntry : uiMultiImageButton
    {
        /// <summary>
        /// The first repeat comes 0.5 seconds after the press, and each later interval is 0.2
        /// shorter, down to a floor of 0.2.
        /// </summary>
        protected const float START_DELAY = 0.5f;
        protected const float MIN_DELAY = 0.2f;
        protected const float DELAY_ACCEL = 0.2f;

        /// <summary>
        /// One cost row: the object to show or hide, the goods icon and the amount.
        /// </summary>
        [Serializable]
        public class grpNeed
        {
            public GameObject _group;
            public icnGoods _icn_goods;
            public Text _txt_value;
        }

        [SerializeField] protected Image _img_icon_back;
        [SerializeField] protected Image _img_icon;
        [SerializeField] protected grpNeed _grp_need1;
        [SerializeField] protected grpNeed _grp_need2;
        [SerializeField] protected icnStars _icn_stars;
        [SerializeField] protected Text _txt_count;
        protected bool _is_down;
        protected int _count;
        /// <summary>
        /// Counts down to the next repeat while the button is held; _next_delay is the interval it
        /// is reset to.
        /// </summary>
        protected float _state_time;
        protected float _next_delay;
        protected BuildingBean _building_bean;
        protected UnitLevelModel _base_unit;

        /// <summary>
        /// Must be set before base_unit, because that setter reads _building_bean.btid.
        /// </summary>
        public BuildingBean building_bean { 
            set { _building_bean = value; }
        }

        public UnitLevelModel base_unit { 
            set {
                _base_unit = value;
                int real_tid = MonoSingleton<DataHelper>.instance.getRealUnitTID(_base_unit.tid);
                UnitLevelModel model = MonoSingleton<DataHelper>.instance.getUnitLevelModel(real_tid);
                _img_icon.sprite = AssetManager.Load<Sprite>(MonoSingleton<DataHelper>.instance.getUnitIconPath(model.tid));
                // A buy type of 0 means that cost slot is unused and its row is hidden; any other
                // value is cast to Goods for the icon.
                if (model.buy1type != 0)
                {
                    _grp_need1._group.SetActive(true);
                    _grp_need1._icn_goods.goods = (Goods)model.buy1type;
                    _grp_need1._txt_value.text = StringHelper.MakeCommaNumber(model.buy1value);
                }
                else
                {
                    _grp_need1._group.SetActive(false);
                }
                if (model.buy2type != 0)
                {
                    _grp_need2._group.SetActive(true);
                    _grp_need2._icn_goods.goods = (Goods)model.buy2type;
                    _grp_need2._txt_value.text = StringHelper.MakeCommaNumber(model.buy2value);
                }
                else
                {
                    _grp_need2._group.SetActive(false);
                }
                _icn_stars.count = model.level;
                // Availability is worked out again on every assignment, so the same entry can be
                // enabled for one unit and disabled for another.
                interactable = MonoSingleton<DataHelper>.instance.checkAvailableTroos(MonoSingleton<DataHelper>.instance.getBuildingModel(_building_bean.btid), _base_unit.tid);

                UnitBean unit_bean = MonoSingleton<TrainingQueue>.instance.findUnit(_base_unit.tid);
                // Unlike the troop list entry, a unit that is not found leaves the count blank
                // rather than showing 0.
                _txt_count.text = unit_bean == null ? string.Empty : StringHelper.MakeCommaNumber(unit_bean.ucount);
            }
        }

        /// <summary>
        /// 为了实时更新兵数
        /// </summary>
        protected override void Start()
        {
            base.Start();

            MonoSingleton<TrainingQueue>.instance.OnUnitChanged += OnUnitChanged;
        }

        protected override void OnDestroy()
        {
            MonoSingleton<TrainingQueue>.instance.OnUnitChanged -= OnUnitChanged;

            base.OnDestroy();
        }

        protected void OnUnitChanged()
        {
            if (_base_unit == null)
                return;

            UnitBean unit_bean = MonoSingleton<TrainingQueue>.instance.findUnit(_base_unit.tid);

            _txt_count.text = unit_bean == null ? string.Empty : StringHelper.MakeCommaNumber(unit_bean.ucount);
        }

        public override void OnPointerDown(PointerEventData eventData)
        {
            _is_down = true;
            // Both timers start at START_DELAY, so the first repeat comes 0.5 seconds after the
            // press.
            _state_time = _next_delay = START_DELAY;
            // The unit is queued on the press itself, so a short tap adds exactly one.
            MonoSingleton<TrainingQueue>.instance.AddQueue(_building_bean, _base_unit.tid, 1);

            base.OnPointerDown(eventData);
        }

        public override void OnPointerUp(PointerEventData eventData)
        {
            // Clearing _is_down stops the repeats in Update.
            _is_down = false;
            _count = 0;

            base.OnPointerUp(eventData);
        }

        /// <summary>
        /// 点击出现详细内容
        /// </summary>
        public void OnClickInfo()
        {
            uiMain.instance.pop_troops_info.ShowTroopsInfo(_base_unit.tid);
        }

        protected void Update()
        {
            if (_is_down == false)
                return;

            // Trace: the press at 0s queues one; at 0.5s one more and the interval drops to 0.3;
            // at 0.8s one more and 0.1 is clamped to 0.2; then one every 0.2s until release.
            _state_time -= Time.deltaTime;
            // _state_time is reset to the interval rather than added to, so a long frame queues
            // only one unit and drops the overshoot.
            if (_state_time <= 0f)
            {
                MonoSingleton<TrainingQueue>.instance.AddQueue(_building_bean, _base_unit.tid, 1);

                _next_delay -= DELAY_ACCEL;

                if (_next_delay < MIN_DELAY)
                    _next_delay = MIN_DELAY;

                _state_time = _next_delay;
            }
        }
    }
}
