/*
 * Shows one news item. Assigning news_model sets the row's height from the model and fills the
 * title and message. The width is left as it is.
 */
using UnityEngine;
using UnityEngine.UI;
using misc;
using game;


namespace ui
{
    public class grpNewsEntry : MonoBehaviour
    {

        [SerializeField]
        protected Image _img_back;

        [SerializeField]
        protected Image _img_icon;

        [SerializeField]
        protected Text _txt_title;

        [SerializeField]
        protected Text _txt_message;


        protected NewsModel _news_model;

        public NewsModel news_model
        {
            set
            {
                // The size delta is copied, changed and written back, since only y is replaced by
                // nheight.
                RectTransform rt = gameObject.GetComponent<RectTransform>();
                Vector2 size = rt.sizeDelta;
                size.y = value.nheight;
                rt.sizeDelta = size;

                _txt_title.text = value.ntitle;
                _txt_message.text = value.ntext;
            }
        }

    } // class grpNewsEntry

} // namespace ui
