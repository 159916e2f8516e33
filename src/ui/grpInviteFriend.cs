/*
 * Holds one row in the invite list: a checkmark, a portrait and a name. The caller fills the
 * portrait and name through the exposed components. The checked state is the active state of the
 * checkmark object, and clicking toggles it.
 */
using UnityEngine;
using UnityEngine.UI;
using misc;


namespace ui
{
    public class grpInviteFriend : MonoBehaviour
    {

        [SerializeField]
        protected GameObject _obj_checked;

        [SerializeField]
        protected Image _img_portrait;

        [SerializeField]
        protected Text _txt_name;


        public bool is_check
        {
            get { return _obj_checked.activeSelf; }
            set { _obj_checked.SetActive(value); }
        }

        public Image img_portrait
        {
            get { return _img_portrait; }
        }

        public Text txt_name
        {
            get { return _txt_name; }
        }


        public void OnClickCheck()
        {
            // Flips the same object that is_check reads, so the property and the click always
            // agree.
            _obj_checked.SetActive(!_obj_checked.activeSelf);
        }

    } // class grpInviteFriend

} // namespace ui
