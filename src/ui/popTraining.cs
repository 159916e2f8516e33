/*
 * Drives a building's troop-training popup: a header with the building type and level, a capacity
 * line, one selectable entry per academy unit, one entry per queued training item, and an "end
 * now" button priced in cash. ShowTraining must run first, because it sets _building_bean, which
 * every other method reads. It rebuilds the header, units and queue, then calls MoveIn, which
 * subscribes to the TrainingQueue singleton's queue and unit events. Those events rebuild the
 * queue and capacity text until MoveOut or OnDestroy unsubscribes. FixedUpdate keeps the head
 * entry's timer and the end-now price current, and OnClickEndNow either points to the cash shop or
 * confirms and sends the request.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using game;
using misc;




namespace ui
{
    public class popTraining : uiTransContainer
    {
        [SerializeField]
        protected Text _txt_name;
        [SerializeField]
        protected Text _txt_capacity;
        [SerializeField]
        protected Transform _tr_train;
        /// <summary>
        /// _obj_train and _obj_unit are templates; clones are parented under _tr_train and
        /// _tr_unit, so the templates themselves stay hidden.
        /// </summary>
        [SerializeField]
        protected GameObject _obj_train;

        [SerializeField]
        protected Transform _tr_unit;
        [SerializeField]
        protected GameObject _obj_unit;

        [SerializeField]
        protected GameObject _btn_endnow;
        [SerializeField]
        protected Text _txt_endnow;

        /// <summary>
        /// Building whose queue is displayed; it is null until ShowTraining assigns it, and the
        /// Adjust methods, FixedUpdate and OnClickEndNow read it.
        /// </summary>
        protected BuildingBean _building_bean;
        /// <summary>
        /// Spawned entries; each rebuild destroys their game objects and clears these lists before
        /// creating new ones.
        /// </summary>
        protected List<grpUnitEntry> _units = new List<grpUnitEntry>();
        protected List<grpTrainingEntry> _trainings = new List<grpTrainingEntry>();

        /// <summary>
        /// Hides the templates so only the clones appear; each clone is switched on explicitly
        /// after Instantiate.
        /// </summary>
        protected void Start()
        {
            _obj_train.SetActive(false);
            _obj_unit.SetActive(false);
        }

        /// <summary>
        /// The singleton's events hold delegates to this popup, so removing them stops calls into a
        /// destroyed object.
        /// </summary>
        protected void OnDestroy()
        {
            MonoSingleton<game.TrainingQueue>.instance.OnQueueChanged -= OnQueueChanged;
            MonoSingleton<game.TrainingQueue>.instance.OnUnitChanged -= OnQueueChanged;
        }

        public override bool MoveIn()
        {
            MonoSingleton<game.TrainingQueue>.instance.OnQueueChanged += OnQueueChanged;
            MonoSingleton<game.TrainingQueue>.instance.OnUnitChanged += OnQueueChanged;

            return base.MoveIn();
        }

        public override bool MoveOut()
        {
            MonoSingleton<game.TrainingQueue>.instance.OnQueueChanged -= OnQueueChanged;
            MonoSingleton<game.TrainingQueue>.instance.OnUnitChanged -= OnQueueChanged;

            return base.MoveOut();
        }

        /// <summary>
        /// Rebuilds the queue entries and refreshes the capacity line; with occupied 12, whole
        /// count 15 and capacity 20 the text reads "12 ( +3 ) / 20".
        /// </summary>
        protected void OnQueueChanged()
        {
            AdjustQueue();

            int unit_occupied = MonoSingleton<game.TrainingQueue>.instance.unit_occupied;
            int whole_unit_count = MonoSingleton<game.TrainingQueue>.instance.whole_unit_count;

            string occupiedText = StringHelper.MakeCommaNumber(unit_occupied);
            // The bracketed extra appears only when the whole count exceeds the occupied count;
            // otherwise just occupied / capacity is shown.
            if (whole_unit_count > unit_occupied)
                occupiedText += " ( +" + (whole_unit_count - unit_occupied) + " )";

            occupiedText += " / " + StringHelper.MakeCommaNumber(MonoSingleton<game.TrainingQueue>.instance.unit_capacity);
            _txt_capacity.text = occupiedText;
        }

        /// <summary>
        /// The bean must be stored before the Adjust calls, since they all read it; MoveIn comes
        /// last so the event subscriptions start after the content is built.
        /// </summary>
        public void ShowTraining(BuildingBean building)
        {
            _building_bean = building;
            AdjustBuildingBean();
            AdjustUnits();
            AdjustQueue();
            MoveIn();
        }

        protected void AdjustBuildingBean()
        {
            // Header is the localized building type name followed by " Lv." and the level from the
            // building model, and the capacity line uses the same format as OnQueueChanged.
            BuildingModel building_model = MonoSingleton<DataHelper>.instance.getBuildingModel(_building_bean.btid);
            _txt_name.text = StringHelper.GetContentString(((BuildType)_building_bean.btype).ToString());
            _txt_name.text += " Lv." + building_model.level;

            int unit_occupied = MonoSingleton<game.TrainingQueue>.instance.unit_occupied;
            int whole_unit_count = MonoSingleton<game.TrainingQueue>.instance.whole_unit_count;

            string occupiedText = StringHelper.MakeCommaNumber(unit_occupied);
            if (whole_unit_count > unit_occupied)
                occupiedText += " ( +" + (whole_unit_count - unit_occupied) + " )";

            occupiedText += " / " + StringHelper.MakeCommaNumber(MonoSingleton<game.TrainingQueue>.instance.unit_capacity);
            _txt_capacity.text = occupiedText;
        }

        /// <summary>
        /// Rebuilds the queue view from scratch, creating one entry per item in the bean's queue,
        /// in order.
        /// </summary>
        protected void AdjustQueue()
        {
            for (int idx = 0; idx < _trainings.Count; idx++)
            {
                Destroy(_trainings[idx].gameObject);
            }

            _trainings.Clear();

            // Read once before the loop, so every entry built in this pass sees the same finished
            // state.
            bool is_over = MonoSingleton<game.TrainingQueue>.instance.isOver(_building_bean.bid);

            for (int idx = 0; idx < _building_bean.queue.Count; idx++)
            {
                game.TrainingEntry entry = _building_bean.queue[idx];
                GameObject trainObj = Instantiate(_obj_train);
                trainObj.transform.SetParent(_tr_train);
                trainObj.transform.localScale = Vector3.one;
                trainObj.SetActive(true);
                grpTrainingEntry temp_train = trainObj.GetComponent<grpTrainingEntry>();
                temp_train.bid = _building_bean.bid;
                temp_train.train_entry = entry;
                // Only the head of the queue gets the building's running state time, and only
                // while training isn't over; every other entry gets 0.
                temp_train.state_time = (idx == 0 && !is_over) ? _building_bean.bstatetime : 0f;
                _trainings.Add(temp_train);
            }

            if (_trainings.Count > 0)
            {
                // The price comes from the remaining time truncated to int, so 90.7 seconds is
                // priced as 90; the button shows only while time remains.
                float remain_time = MonoSingleton<game.TrainingQueue>.instance.CalculateMaxRemainTime(_building_bean.bid);
                if (remain_time > 0)
                {
                    _btn_endnow.SetActive(true);
                    _txt_endnow.text = StringHelper.MakeCommaNumber(MonoSingleton<DataHelper>.instance.calcRemainTimeToCash((int)remain_time));
                }
                else
                {
                    _btn_endnow.SetActive(false);
                }
            }
            else
            {
                // An empty queue hides the end-now button.
                _btn_endnow.SetActive(false);
            }
        }

        /// <summary>
        /// Builds one unit entry per academy model whose unlocktid resolves to a unit level model;
        /// entries whose lookup returns null are skipped.
        /// </summary>
        protected void AdjustUnits()
        {
            for (int idx = 0; idx < _units.Count; idx++)
            {
                Destroy(_units[idx].gameObject);
            }

            _units.Clear();

            Dictionary<int, AcademyModel>.Enumerator academy_enumerator = MonoSingleton<game.DataHelper>.instance.getAcademyModelEnumerator();
            while (academy_enumerator.MoveNext())
            {
                AcademyModel academy_model = academy_enumerator.Current.Value;
                UnitLevelModel unit_level_model = MonoSingleton<game.DataHelper>.instance.getUnitLevelModel(academy_model.unlocktid);
                if (unit_level_model == null)
                    continue;

                GameObject entryObj = Instantiate(_obj_unit);
                entryObj.transform.SetParent(_tr_unit);
                entryObj.transform.localScale = Vector3.one;
                entryObj.SetActive(true);
                grpUnitEntry temp = entryObj.GetComponent<grpUnitEntry>();
                temp.building_bean = _building_bean;
                temp.base_unit = unit_level_model;
                _units.Add(temp);
            }
        }

        public void OnClickEndNow()
        {
            // The remaining time is recomputed at click time instead of reusing the displayed
            // price, and the method returns silently when none is left.
            float remain_time = MonoSingleton<game.TrainingQueue>.instance.CalculateMaxRemainTime(_building_bean.bid);
            if (remain_time <= 0)
                return;

            int need_cash = MonoSingleton<DataHelper>.instance.calcRemainTimeToCash((int)remain_time);
            // When cash is short, the dialog's OK handler opens the cash shop and no cost is
            // shown; otherwise OK leads to OnEndNowOK with need_cash shown as a cash cost.
            if (MonoSingleton<DataHelper>.instance.cash < need_cash)
            {
                uiMain.instance.pop_okcancel.OnOKHandler = uiMain.instance.OnGoCashShop;
                uiMain.instance.pop_okcancel.Show("Confirm", StringHelper.GetContentString("movecashshopconfirm"), 3, Goods.None, 0, Goods.None, 0, Goods.None, 0);
                return;
            }

            uiMain.instance.pop_okcancel.OnOKHandler = OnEndNowOK;
            uiMain.instance.pop_okcancel.Show("End Now", StringHelper.GetContentString("endnowconfirm"), 3, Goods.Cash, need_cash, Goods.None, 0, Goods.None, 0);
        }

        /// <summary>
        /// SendNow on the local queue runs before the end-now request is sent for this building's
        /// id.
        /// </summary>
        protected void OnEndNowOK()
        {
            MonoSingleton<game.TrainingQueue>.instance.SendNow();
            MonoSingleton<NetHelper>.instance.RequestTroopsTrainEndNow(_building_bean.bid);
        }

        /// <summary>
        /// Runs every physics step but does not rebuild entries; it only refreshes the head entry's
        /// state time and repeats AdjustQueue's button logic.
        /// </summary>
        protected void FixedUpdate()
        {
            if (_trainings.Count > 0)
            {
                _trainings[0].state_time = MonoSingleton<game.TrainingQueue>.instance.isOver(_building_bean.bid) ? 0f : _building_bean.bstatetime;

                float remain_time = MonoSingleton<game.TrainingQueue>.instance.CalculateMaxRemainTime(_building_bean.bid);
                if (remain_time > 0)
                {
                    _btn_endnow.SetActive(true);
                    _txt_endnow.text = StringHelper.MakeCommaNumber(MonoSingleton<DataHelper>.instance.calcRemainTimeToCash((int)remain_time));
                }
                else
                {
                    _btn_endnow.SetActive(false);
                }
            }
            else
            {
                _btn_endnow.SetActive(false);
            }
        }
    }
}
