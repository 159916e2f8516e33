/*
 * Shows one achievement row: the tier the player is working toward, its rewards, and either a
 * progress bar, a claim button or a completed mark. Setting achieve_model does all of this at once
 * and uses the player's stored record for that achievement type to pick the tier. OnClickAcquire
 * then claims the chosen tier by its tid.
 */
using UnityEngine;
using UnityEngine.UI;
using misc;
using game;

namespace ui
{
    public class grpAchievement : MonoBehaviour
    {
        [SerializeField]
        protected Text _txt_title = null;
        [SerializeField]
        protected Text _txt_desc = null;

        [SerializeField]
        protected GameObject _obj_reward1 = null;
        [SerializeField]
        protected icnGoods _icn_reward1 = null;
        [SerializeField]
        protected Text _txt_reward1 = null;
        [SerializeField]
        protected GameObject _obj_reward2 = null;
        [SerializeField]
        protected icnGoods _icn_reward2 = null;
        [SerializeField]
        protected Text _txt_reward2 = null;

        [SerializeField]
        protected GameObject _obj_progress = null;
        [SerializeField]
        protected Slider _sld_progress = null;
        [SerializeField]
        protected Text _txt_progress = null;
        [SerializeField]
        protected Button _btn_acquire = null;
        [SerializeField]
        protected GameObject _obj_complete = null;

        /// <summary>
        /// The tier actually shown, which may differ from the model passed to achieve_model.
        /// </summary>
        protected AchieveModel _target_model;

        public AchieveModel achieve_model
        {
            set
            {
                var achieve = DataHelper.instance.getAchieve(value.type);

                _target_model = value;
                bool complete = false;
                // With no record, or a clear value of 0, the passed model stays the target.
                // Otherwise the tier whose tid equals clear is the last one claimed: if its
                // nexttid is 0 it is final and shown as complete, else the next list entry becomes
                // the target. E.g. groups 101, 102, 103 with clear 102 target 103; with clear 103
                // and nexttid 0, 103 is shown complete.
                if (achieve != null && achieve.clear != 0)
                {
                    for (int i = 0; i < _target_model.groups.Count; ++i)
                    {
                        if (_target_model.groups[i].tid == achieve.clear)
                        {
                            if (_target_model.groups[i].nexttid == 0)
                            {
                                _target_model = _target_model.groups[i];
                                complete = true;
                            }
                            else
                                _target_model = _target_model.groups[i + 1];
                            break;
                        }
                    }
                }
                // Text keys are built from the type plus Title or Desc, and the formatted amount
                // fills their first placeholder.
                _txt_title.text = string.Format(StringHelper.GetContentString(_target_model.type + "Title"), StringHelper.MakeCommaNumber(_target_model.amount));
                _txt_desc.text = string.Format(StringHelper.GetContentString(_target_model.type + "Desc"), StringHelper.MakeCommaNumber(_target_model.amount));

                // A reward is hidden for a final tier and for a reward type of None.
                if (_target_model.reward1type != (int)Goods.None && !complete)
                {
                    _obj_reward1.SetActive(true);
                    _icn_reward1.goods = (Goods)_target_model.reward1type;
                    _txt_reward1.text = StringHelper.MakeCommaNumber(_target_model.reward1value);
                }
                else
                    _obj_reward1.SetActive(false);

                if (_target_model.reward2type != (int)Goods.None && !complete)
                {
                    _obj_reward2.SetActive(true);
                    _icn_reward2.goods = (Goods)_target_model.reward2type;
                    _txt_reward2.text = StringHelper.MakeCommaNumber(_target_model.reward2value);
                }
                else
                    _obj_reward2.SetActive(false);

                if (complete)
                {
                    // Final achivement.
                    _obj_progress.SetActive(false);
                    _btn_acquire.gameObject.SetActive(false);
                    _obj_complete.SetActive(true);
                }
                else
                {
                    _obj_complete.SetActive(false);

                    int acc = achieve == null ? 0 : achieve.acc;
                    // Reaching the amount shows the claim button instead of the bar. The division
                    // runs only when amount is above acc, so an amount of 0 never divides. E.g.
                    // acc 250 and amount 1000 give 0.25 and the text 250 / 1000 through
                    // MakeCommaNumber.
                    if (_target_model.amount <= acc)
                    {
                        _obj_progress.SetActive(false);
                        _btn_acquire.gameObject.SetActive(true);
                    }
                    else
                    {
                        _obj_progress.SetActive(true);
                        _btn_acquire.gameObject.SetActive(false);

                        _sld_progress.normalizedValue = (float)acc / (float)_target_model.amount;
                        _txt_progress.text = StringHelper.MakeCommaNumber(acc) + " / " + StringHelper.MakeCommaNumber(_target_model.amount);
                    }
                }
            }
        }

        public void OnClickAcquire()
        {
            // The request goes out and the reward popup opens at once, without waiting for a
            // server reply.
            MonoSingleton<NetHelper>.instance.RequestAchieveAcquire(_target_model.tid);
            uiMain.instance.pop_okcancel.Show("Get!", StringHelper.GetContentString("acquired"),
                1,
                (Goods)_target_model.reward1type, _target_model.reward1value,
                (Goods)_target_model.reward2type, _target_model.reward2value,
                Goods.None, 0);
        }
    }
}
