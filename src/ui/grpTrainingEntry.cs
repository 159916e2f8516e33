/*
 * Shows one batch waiting in a building's training queue. The train_entry setter looks up the
 * entry's unit level model to set the icon, count, stars and training duration, and state_time
 * then uses that duration to fill the progress bar. Clicking the entry plays a sound and takes one
 * unit of it back out of the queue for the building id in _bid.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using misc;
using game;

namespace ui
{
    public class grpTrainingEntry : MonoBehaviour, IPointerClickHandler
    {
        [SerializeField] protected Image _img_icon_back;
        [SerializeField] protected Image _img_icon;
        [SerializeField] protected Image _img_bar;
        [SerializeField] protected Text _txt_count;
        [SerializeField] protected icnStars _icn_stars;
        protected int _bid;
        protected TrainingEntry _train_entry;
        protected float _need_time;

        public int bid { 
            set { _bid = value; }
        }

        /// <summary>
        /// 处在第一个，正在训练的时候的状态
        /// </summary>
        public float state_time {
            // The fill is the value divided by the training time, so 15 against a need time of 60
            // fills 0.25. train_entry must be set first, because that is where _need_time comes
            // from.
            set { _img_bar.fillAmount = value / _need_time; }
        }

        public TrainingEntry train_entry {
            get { return _train_entry; }
            set {
                _train_entry = value;
                // The tid is resolved through getRealUnitTID before the model lookup, so the icon,
                // stars and time come from the resolved model while the entry keeps its own tid.
                int real_tid = MonoSingleton<DataHelper>.instance.getRealUnitTID(_train_entry.tid);
                UnitLevelModel model = MonoSingleton<DataHelper>.instance.getUnitLevelModel(real_tid);
                _img_icon.sprite = AssetManager.Load<Sprite>(MonoSingleton<DataHelper>.instance.getUnitIconPath(model.tid));
                _txt_count.text = "" + _train_entry.count;
                _icn_stars.count = model.level;
                _need_time = model.needtime;
            }
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            uiMain.instance.PlayUXSound("touch");
            // bid must be set before a click, since the removal of one unit is made against _bid.
            MonoSingleton<TrainingQueue>.instance.DelQueue(_bid, _train_entry, 1);
        }
    }
}
