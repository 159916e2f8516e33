/*
 * Fills a troop information popup for one unit type and then shows it. ShowTroopsInfo turns a base
 * id into a real unit id, loads that unit's level model and its status model, and writes localized
 * titles and formatted values into the text fields. The name, attack type and description all use
 * keys built from the TroopsType enum name, with the suffixes "AtkType" and "Desc". MoveIn is
 * called only after every field is set.
 */
using UnityEngine;
using UnityEngine.UI;
using game;
using misc;

namespace ui
{
    public class popTroopsInfo : uiTransContainer
    {
        [SerializeField]
        protected Text _txt_name;
        [SerializeField]
        protected Image _img_icon_back;
        [SerializeField]
        protected Image _img_icon;

        [SerializeField]
        protected Text _txt_dps_title;
        [SerializeField]
        protected Text _txt_dps_value;

        [SerializeField]
        protected Text _txt_hp_title;
        [SerializeField]
        protected Text _txt_hp_value;

        [SerializeField]
        protected Text _txt_atktype_title;
        [SerializeField]
        protected Text _txt_atktype_value;

        [SerializeField]
        protected Text _txt_capacity_title;
        [SerializeField]
        protected Text _txt_capacity_value;

        [SerializeField]
        protected Text _txt_needtime_title;
        [SerializeField]
        protected Text _txt_needtime_value;

        [SerializeField]
        protected Text _txt_buy_title;

        [SerializeField]
        protected GameObject _grp_buy1;
        [SerializeField]
        protected icnGoods _icn_buy1_type;
        [SerializeField]
        protected Text _icn_buy1_value;

        [SerializeField]
        protected GameObject _grp_buy2;
        [SerializeField]
        protected icnGoods _icn_buy2_type;
        [SerializeField]
        protected Text _icn_buy2_value;

        [SerializeField]
        protected Text _txt_movespeed_title;
        [SerializeField]
        protected Text _txt_movespeed_value;

        [SerializeField]
        protected Text _txt_desc;

        public void ShowTroopsInfo(int base_tid)
        {
            // The base id is converted first; every later lookup uses the model for the real id.
            int real_tid = MonoSingleton<game.DataHelper>.instance.getRealUnitTID(base_tid);
            UnitLevelModel model = MonoSingleton<game.DataHelper>.instance.getUnitLevelModel(real_tid);
            
            _txt_name.text = StringHelper.GetContentString(((TroopsType)model.type).ToString());
            // A level of 0 omits the " Lv." suffix.
            if (model.level != 0)
                _txt_name.text += " Lv." + model.level;
            // The icon is looked up by the model's own tid, not by base_tid.
            _img_icon.sprite = AssetManager.Load<Sprite>(MonoSingleton<game.DataHelper>.instance.getUnitIconPath(model.tid));

            UnitStatusModel status_model = MonoSingleton<game.DataHelper>.instance.getUnitStatusModel(model.stattid);

            _txt_dps_title.text = StringHelper.GetContentString("dps");
            // DPS is attack times attack speed, and the int cast truncates, so atk 10 with
            // atkspeed 1.25 gives 12.5 and shows 12.
            _txt_dps_value.text = StringHelper.MakeCommaNumber((int)(status_model.atk * status_model.atkspeed));

            _txt_hp_title.text = StringHelper.GetContentString("hp");
            _txt_hp_value.text = StringHelper.MakeCommaNumber(status_model.hp);

            _txt_atktype_title.text = StringHelper.GetContentString("atktype");
            _txt_atktype_value.text = StringHelper.GetContentString(((TroopsType)model.type).ToString() + "AtkType");

            _txt_capacity_title.text = StringHelper.GetContentString("unitload");
            _txt_capacity_value.text = StringHelper.MakeCommaNumber(model.capacity);

            _txt_needtime_title.text = StringHelper.GetContentString("traintime");
            _txt_needtime_value.text = StringHelper.MakeRemainTimeString(model.needtime, false);

            _txt_buy_title.text = StringHelper.GetContentString("needgoods");
            
            // A buy type of 0 means that cost slot is unused and its group is hidden; the two
            // slots are checked independently, so either, both or neither may show.
            if (model.buy1type != 0)
            {
                _grp_buy1.SetActive(true);
                // The nonzero type is cast straight to the Goods enum for the icon.
                _icn_buy1_type.goods = (Goods)model.buy1type;
                _icn_buy1_value.text = StringHelper.MakeCommaNumber(model.buy1value);
            }
            else
            {
                _grp_buy1.SetActive(false);
            }

            if (model.buy2type != 0)
            {
                _grp_buy2.SetActive(true);
                _icn_buy2_type.goods = (Goods)model.buy2type;
                _icn_buy2_value.text = StringHelper.MakeCommaNumber(model.buy2value);
            }
            else
            {
                _grp_buy2.SetActive(false);
            }

            _txt_movespeed_title.text = StringHelper.GetContentString("movespeed");
            // Move speed is shown with one decimal, so 3 shows as "3.0" and 2.5 as "2.5".
            _txt_movespeed_value.text = string.Format("{0:F1}", status_model.mvspeed);

            _txt_desc.text = StringHelper.GetContentString(((TroopsType)model.type).ToString() + "Desc");

            MoveIn();
        }

    }
}
