/*
 * Fills one ally summary row. Setting real_utid loads that unit's icon and sets the stars from its
 * level model. Setting count writes the number to the label through StringHelper.MakeCommaNumber.
 * Both properties are write-only, so the row keeps no unit data of its own.
 */
using UnityEngine;
using UnityEngine.UI;
using misc;
using game;


namespace ui
{
    public class grpAllyEntry : MonoBehaviour
    {

        [SerializeField]
        protected Image _img_icon;

        [SerializeField]
        protected Text _txt_count;

        [SerializeField]
        protected icnStars _icn_stars;


        public grpAllyEntry()
        {
        }

        public int real_utid
        {
            set
            {
                _img_icon.sprite = AssetManager.Load<Sprite>(MonoSingleton<DataHelper>.instance.getUnitIconPath(value));
                UnitLevelModel ulm = MonoSingleton<DataHelper>.instance.getUnitLevelModel(value);
                _icn_stars.count = ulm.level;
            }
        }

        public int count
        {
            set
            {
                _txt_count.text = StringHelper.MakeCommaNumber(value);
            }
        }

    } // class grpAllyEntry

} // namespace ui
