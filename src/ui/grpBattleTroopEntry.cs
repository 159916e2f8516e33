/*
 * Drives one hold-to-spawn troop button in battle, in one of two modes chosen by is_ally. In ally
 * mode it shows the first entry of ctrlWorld.instance.allies and the sum of all allies' remaining
 * troops. Otherwise it shows the ForceInfo given through info. Every frame it mirrors the world's
 * shared spawn cooldown. While the pointer is held and the cooldown is at or below zero, it asks
 * ctrlWorld to spawn a squad. Releasing the pointer sends the matching end-spawn call. The button
 * holds no timer of its own, so the pacing of spawns comes from the world's cooldown.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Collections.Generic;
using misc;
using game;


namespace ui
{
    public class grpBattleTroopEntry : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
    {

        [SerializeField]
        protected Image _img_back;

        [SerializeField]
        protected Image _img_icon;

        [SerializeField]
        protected icnStars _icn_stars;

        [SerializeField]
        protected Text _txt_count;

        [SerializeField]
        protected Image _img_cooltime;

        [SerializeField]
        protected Image _img_friends;

        [SerializeField]
        protected GameObject _obj_hold_tooptip;


        /// <summary>
        /// Set on pointer down and cleared on pointer up; Update spawns only while this is true.
        /// </summary>
        protected bool _is_down = false;

        protected ForceInfo _info;

        protected Graphic[] _graphics;

        /// <summary>
        /// Tid of the ally whose icon is shown now. A change in the first ally's tid triggers a
        /// reload, so the sprite is not loaded every frame.
        /// </summary>
        protected int _cur_ally_tid = 0;


        /// <summary>
        /// The mode flag is held in the active state of the friends badge, so showing the badge and
        /// switching to ally mode are one step.
        /// </summary>
        public bool is_ally
        {
            get { return _img_friends.gameObject.activeSelf; }
            set { _img_friends.gameObject.SetActive(value); }
        }

        public ForceInfo info
        {
            set
            {
                _info = value;

                _img_icon.sprite = AssetManager.Load<Sprite>(MonoSingleton<DataHelper>.instance.getUnitIconPath(_info.model.tid));

                _icn_stars.count = _info.model.level;

                _txt_count.text = StringHelper.MakeCommaNumber(_info.remain);

                // Cooldown fill is current over max, for example 1.5 / 3 = 0.5. A max of zero or
                // less gives 0, which avoids a division by zero.
                _img_cooltime.fillAmount = ctrlWorld.instance.max_spawn_delay > 0 ? ctrlWorld.instance.cur_spawn_delay / ctrlWorld.instance.max_spawn_delay : 0;
            }
        }

        /// <summary>
        /// The child Graphic components are looked up once, on first use, and then cached. Graphics
        /// added later are not picked up.
        /// </summary>
        protected Graphic[] graphics
        {
            get
            {
                if (null == _graphics)
                {
                    _graphics = transform.GetComponentsInChildren<Graphic>();
                }
                return _graphics;
            }
        }


        /// <summary>
        /// Fades every cached graphic toward the color over 0.2 seconds, ignoring time scale and
        /// including alpha.
        /// </summary>
        protected void ColorTween(Color targetColor)
        {
            if (graphics == null)
            {
                return;
            }
            for (int i = 0; i < _graphics.Length; ++i)
            {
                _graphics[i].CrossFadeColor(targetColor, 0.2f, true, true);
            }
        }

        protected void Update()
        {
            float cd = ctrlWorld.instance.cur_spawn_delay;

            _img_cooltime.fillAmount = ctrlWorld.instance.max_spawn_delay > 0 ? cd / ctrlWorld.instance.max_spawn_delay : 0;

            // In ally mode the count is the sum of remain over all allies, for example 3 + 5 = 8.
            // With no allies it shows 0 and keeps the last icon.
            if (is_ally)
            {
                int count = 0;
                List<ForceInfo> allies = ctrlWorld.instance.allies;
                if (allies.Count > 0)
                {
                    ForceInfo info = allies[0];
                    if (info.ureal_tid != _cur_ally_tid)
                    {
                        _cur_ally_tid = info.ureal_tid;

                        _img_icon.sprite = AssetManager.Load<Sprite>(MonoSingleton<DataHelper>.instance.getUnitIconPath(info.ureal_tid));
                        _icn_stars.count = info.model.level;
                    }
                    for (int i = 0; i < allies.Count; ++i)
                    {
                        count += allies[i].remain;
                    }
                }
                _txt_count.text = StringHelper.MakeCommaNumber(count);

                // While the button is held, a new spawn request goes out on each frame in which
                // the shared cooldown has run out, not only once per press.
                if (_is_down && cd <= 0)
                {
                    ctrlWorld.instance.OnSpawnAllySquad();
                }
            }
            else
            {
                _txt_count.text = StringHelper.MakeCommaNumber(_info.remain);

                if (_is_down && cd <= 0)
                {
                    ctrlWorld.instance.OnSpawnForceSquad(_info);
                }
            }
        }

        /// <summary>
        /// Pressing grays the button and shows the hold tooltip. The spawning itself happens in
        /// Update.
        /// </summary>
        public void OnPointerDown(PointerEventData eventData)
        {
            _is_down = true;

            _obj_hold_tooptip.SetActive(true);

            ColorTween(Color.gray);
        }

        /// <summary>
        /// Releasing always sends the end-spawn call for the current mode, whether or not a spawn
        /// happened.
        /// </summary>
        public void OnPointerUp(PointerEventData eventData)
        {
            _is_down = false;

            _obj_hold_tooptip.SetActive(false);
            if (is_ally)
            {
                ctrlWorld.instance.OnEndSpawnAllySquad();
            }
            else
            {
                ctrlWorld.instance.OnEndSpawnForceSquad();
            }

            ColorTween(Color.white);
        }

    } // class grpBattleTroopEntry

} // namespace ui
