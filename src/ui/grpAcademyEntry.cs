/*
 * Academy building entry that shows its training queue as rows, the queue's remaining time and a
 * pay-to-finish button. Rows are rebuilt on TrainingQueue events and on AdjustStates. FixedUpdate
 * then refreshes the progress, the first row's timer and the finish price on every fixed step.
 * Finishing early goes through a confirm popup, then a local queue call and a server request.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using game;
using misc;

namespace ui
{
    public class grpAcademyEntry : grpBuildingEntry
    {
        [SerializeField]
        protected Button _btn_train = null;
        [SerializeField]
        protected GameObject _eff_train = null;

        [SerializeField]
        protected Transform _tr_train = null;
        [SerializeField]
        protected GameObject _obj_train = null;

        [SerializeField]
        protected GameObject _btn_endnow = null;
        [SerializeField]
        protected Text _txt_endnow = null;

        /// <summary>
        /// Rows cloned from _obj_train, one per queue entry; they are destroyed and rebuilt
        /// together, never updated in place.
        /// </summary>
        protected List<grpTrainingEntry> _trainings = new List<grpTrainingEntry>();

        protected void Start()
        {
            // The row template stays hidden, so only its clones under _tr_train appear.
            _obj_train.SetActive(false);

            // Both queue and unit changes trigger the same full rebuild; OnDestroy removes these
            // handlers so the singleton's events stop calling a destroyed entry.
            TrainingQueue.instance.OnQueueChanged += OnQueueChanged;
            TrainingQueue.instance.OnUnitChanged += OnQueueChanged;
        }

        protected void OnDestroy()
        {
            TrainingQueue.instance.OnQueueChanged -= OnQueueChanged;
            TrainingQueue.instance.OnUnitChanged -= OnQueueChanged;
        }

        protected void OnQueueChanged()
        {
            if (_building_bean == null)
                return;
         
            var model = DataHelper.instance.getBuildingModel(_building_bean.btid);
            
             AdjustQueue();
             AdjustAcademy(model);
        }

        protected void AdjustQueue()
        {
            // Destroy acts at the end of the frame, so the list is cleared now to keep old rows
            // out of later loops.
            for (int i = 0; i < _trainings.Count; ++i)
                GameObject.Destroy(_trainings[i].gameObject);
            _trainings.Clear();
            
            var isover = TrainingQueue.instance.isOver(_building_bean.bid);
            for (int i = 0; i < _building_bean.queue.Count; ++i)
            {
                var entry = _building_bean.queue[i];
                var go = GameObject.Instantiate(_obj_train) as GameObject;
                // SetParent keeps the world transform by default, so the scale is reset to one.
                go.transform.SetParent(_tr_train);
                go.transform.localScale = Vector3.one;
                go.SetActive(true);

                var train = go.GetComponent<grpTrainingEntry>();
                train.bid = _building_bean.bid;
                train.train_entry = entry;
                // Only the first row gets bstatetime, and not when isOver reports true for this
                // building; every other row starts from 0.
                train.state_time = (i == 0 && !isover) ? _building_bean.bstatetime : 0;
                _trainings.Add(train);
            }

            if (_trainings.Count > 0)
            {
                // The finish price is the cash for the longest remaining time, cast to whole
                // seconds (95.7 s becomes 95) before conversion; with no rows or no time left the
                // button is hidden.
                var max_time = misc.MonoSingleton<game.TrainingQueue>.instance.CalculateMaxRemainTime(_building_bean.bid);
                if (max_time > 0.0f)
                {
                    _btn_endnow.SetActive(true);
                    _txt_endnow.text = StringHelper.MakeCommaNumber(DataHelper.instance.calcRemainTimeToCash((int)max_time));
                }
                else
                    _btn_endnow.SetActive(false);
            }
            else
            {
                _btn_endnow.SetActive(false);
            }
        }

        /// <summary>
        /// AdjustAcademy runs after the rows are rebuilt, so a building that is not Normal ends
        /// with no rows.
        /// </summary>
        public override void AdjustStates( BuildingModel model )
        {
            base.AdjustStates(model);

            AdjustQueue();
            AdjustAcademy(model);
        }

        protected void AdjustAcademy(BuildingModel model)
        {
            if (_building_bean.bstate != (int)BuildState.Normal)
            {
                _btn_train.interactable = false;
                _eff_train.SetActive(false);

                for (int i = 0; i < _trainings.Count; ++i)
                    GameObject.Destroy(_trainings[i].gameObject);
                _trainings.Clear();
            }
            else
            {
                _btn_train.interactable = true;
                // The effect uses the parameterless isOver, not the per-building form used
                // elsewhere in this class.
                _eff_train.SetActive(!TrainingQueue.instance.isOver());
                AdjustTotalQueueTime();
            }
        }

        protected void AdjustTotalQueueTime()
        {
            float total_time = 0;
            float remain_time = 0;
            // total_time sums needtime × count over every entry; remain_time uses bstatetime for
            // the first entry's current unit plus its other units. With entries {30 s × 3, 20 s ×
            // 2} and bstatetime 12: total = 90 + 40 = 130, remain = 12 + 60 + 40 = 112, so the
            // slider shows 112 / 130 ≈ 0.86.
            for (int i = 0; i < _building_bean.queue.Count; ++i)
            {
                var entry = _building_bean.queue[i];
                var realtid = DataHelper.instance.getRealUnitTID(entry.tid);
                UnitLevelModel ulm = DataHelper.instance.getUnitLevelModel(realtid);
                total_time += ulm.needtime * entry.count;
                remain_time += (i == 0) ?
                    _building_bean.bstatetime + (ulm.needtime * (entry.count - 1)) :
                    ulm.needtime * entry.count;
            }

            // The Full case is checked first and leaves the text color as it was.
            if (TrainingQueue.instance.isOver(_building_bean.bid))
            {
                _sld_progress.normalizedValue = 0;
                _txt_progress.text = "Full";
            }
            else if (total_time <= 0)
            {
                // An empty queue sums to 0 and lands here, which keeps the division below from
                // dividing by zero.
                _sld_progress.normalizedValue = 0;
                _txt_progress.text = "Empty";
                _txt_progress.color = Color.white;
            }
            else
            {
                _sld_progress.normalizedValue = (float)remain_time / (float)total_time;
                _txt_progress.text = StringHelper.MakeRemainTimeString((int)remain_time, false);
                _txt_progress.color = Color.white;
            }
        }

        protected override void FixedUpdate()
        {
            base.FixedUpdate();

            if( _building_bean.bstate != (int)game.BuildState.Normal )
                return;
            AdjustTotalQueueTime();

            if (_trainings.Count > 0)
            {
                // Keeps the first row's timer in step with bstatetime, using the same isOver rule
                // as AdjustQueue.
                _trainings[0].state_time = misc.MonoSingleton<game.TrainingQueue>.instance.isOver(_building_bean.bid) ?
                    0 : _building_bean.bstatetime;

                var max_time = misc.MonoSingleton<game.TrainingQueue>.instance.CalculateMaxRemainTime(_building_bean.bid);
                if (max_time > 0.0f)
                {
                    _btn_endnow.SetActive(true);
                    _txt_endnow.text = StringHelper.MakeCommaNumber(DataHelper.instance.calcRemainTimeToCash((int)max_time));
                }
                else
                    _btn_endnow.SetActive(false);
            }
            else
            {
                _btn_endnow.SetActive(false);
            }
        }

        public void OnClickTrain()
        {
            uiMain.instance.pop_training.ShowTraining( _building_bean );
        }

        public void OnClickEndNow()
        {
            var max_time = TrainingQueue.instance.CalculateMaxRemainTime(_building_bean.bid);
            if (max_time <= 0.0f)
                return;
            
            var cash = DataHelper.instance.calcRemainTimeToCash( (int)max_time );
            // With too little cash, the popup's OK leads to the cash shop instead; each handler is
            // set before Show so the matching action is bound.
            if( DataHelper.instance.cash < cash )
            {
                uiMain.instance.pop_okcancel.OnOKHandler = uiMain.instance.OnGoCashShop;
                uiMain.instance.pop_okcancel.Show("Confirm", StringHelper.GetContentString("movecashshopconfirm"),
                            3, Goods.None, 0, Goods.None, 0, Goods.None, 0 );
                return;
            }

            uiMain.instance.pop_okcancel.OnOKHandler = OnEndNowOK;
            uiMain.instance.pop_okcancel.Show("End Now", StringHelper.GetContentString("endnowconfirm"),
                3, Goods.Cash, cash, Goods.None, 0, Goods.None, 0 );
        }

        protected void OnEndNowOK( )
        {
            // The local queue call runs before the server request for this building's bid.
            misc.MonoSingleton<game.TrainingQueue>.instance.SendNow( );
            misc.MonoSingleton<game.NetHelper>.instance.RequestTroopsTrainEndNow( _building_bean.bid );
        }
    }
}
