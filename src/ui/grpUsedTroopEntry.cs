/*
 * Shows how much of one troop type a force has used. The icon and stars come from the ForceInfo
 * model, and the count is ucount minus remain. The getters hand the child widgets to callers that
 * restyle them.
 */
using UnityEngine;
using misc;
using game;
using UnityEngine.UI;

namespace ui
{
    public class grpUsedTroopEntry : MonoBehaviour
    {
        [SerializeField] protected Image _img_icon_back;
        [SerializeField] protected Image _img_icon;
        [SerializeField] protected Text _txt_count;
        [SerializeField] protected icnStars _icn_stars;
        public Image img_icon_back { get { return _img_icon_back; } }
        public Image img_icon { get { return _img_icon; } }
        public Text txt_count { get { return _txt_count; } }
        public icnStars icn_stars { get { return _icn_stars; } }
    
        public ForceInfo info { 
            set {
                // Unlike the other entries, the model tid goes straight to the icon path without
                // getRealUnitTID.
                _img_icon.sprite = AssetManager.Load<Sprite>(MonoSingleton<DataHelper>.instance.getUnitIconPath(value.model.tid));
                // For example, ucount 20 with remain 5 shows "15".
                _txt_count.text = StringHelper.MakeCommaNumber(value.ucount - value.remain);
                _icn_stars.count = value.model.level;
            }
        }
    }
}
