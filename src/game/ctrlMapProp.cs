/*
 * Shows a collectable map prop as a marker with a tag and a box collider, and lets a tap start a
 * three-second clean countdown. The countdown drives the tag's rate from 1 down to 0. When it
 * ends, the component disables itself and reports the prop to ctrlWorld. The owner repositions the
 * marker with OnChangeMapPosition, which also hides it at low map zoom. Input follows the same
 * HitTest, then Down, then Up(hit) order as the castle marker.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using System.Collections.Generic;
using game;
using ui;

namespace game {
    public class ctrlMapProp : MonoBehaviour {
        /// <summary>
        /// Clean duration in seconds, and the divisor that turns the remaining time into the tag's
        /// 0 to 1 rate.
        /// </summary>
        protected const float CLEAN_TIME = 3;

        protected MapProp _map_prop;
        protected PropTag _prop_tag;
        protected BoxCollider _collider;
        protected bool _down;

        /// <summary>
        /// Seconds left in the clean countdown; 0 means idle.
        /// </summary>
        protected float _state_time;

        protected Vector2 _geo_pos = Vector2.zero;
        protected Vector2 _down_pos = Vector2.zero;

        /// <summary>
        /// Positions the marker on the ground plane, then creates or updates the tag. The 50 x 10 x
        /// 50 collider is added only on the first assignment. OnClick needs the tag, so this must
        /// be set before any tap.
        /// </summary>
        public MapProp map_prop {
            get {
                return _map_prop;
            }
            set {
                _map_prop = value;
                _geo_pos.x = _map_prop.x;
                _geo_pos.y = _map_prop.y;
                Vector3 pos = OnlineMapsTileSetControl.instance.GetWorldPosition(_geo_pos);
                pos.y = 0;
                transform.position = pos;

                MakePropTag(_map_prop);

                if (_collider == null) {
                    _collider = gameObject.AddComponent<BoxCollider>();
                    _collider.size = new Vector3(50, 10, 50);
                }
            }
        }

        protected void OnDestroy() {
            if (_prop_tag != null && PrefabCacher.instance != null) {
                PrefabCacher.instance.ReleaseInstance("/prefabs/PropTag.prefab", _prop_tag.gameObject);
                _prop_tag = null;
            }
            if (_collider != null) {
                Destroy(_collider);
                _collider = null;
            }
        }

        public void OnChangeMapPosition() {
            Vector3 pos = OnlineMapsTileSetControl.instance.GetWorldPosition(_geo_pos);
            pos.y = 0;
            transform.position = pos;

            // The marker stays visible only above zoom 13. Since HitTest rejects inactive objects,
            // a hidden prop cannot be tapped either.
            gameObject.SetActive(OnlineMaps.instance.zoom > 13);
        }

        /// <summary>
        /// Unlike the castle tag, an existing tag is rebound to the new prop rather than ignored. A
        /// new tag is laid flat and raised 25 units above the marker.
        /// </summary>
        protected void MakePropTag(MapProp map_prop) {
            if (_prop_tag != null) {
                _prop_tag.map_prop = map_prop;
                return;
            }

            GameObject tag = PrefabCacher.instance.InstantiateNow("/prefabs/PropTag.prefab");
            tag.SetActive(true);
            tag.transform.SetParent(transform);
            tag.transform.localRotation = Quaternion.Euler(90, 0, 0);
            tag.transform.localScale = Vector3.one;
            tag.transform.localPosition = new Vector3(0, 25, 0);

            _prop_tag = tag.GetComponent<PropTag>();
            _prop_tag.map_prop = map_prop;
        }

        /// <summary>
        /// Rejects the tap when the marker is inactive or has no collider, when the pointer is off
        /// screen, or when another object is first in the event-system raycast. It then tests the
        /// world-camera ray against this collider only.
        /// </summary>
        public bool HitTest() {
            if (_collider == null || !gameObject.activeSelf)
                return false;

            Vector2 pos = Input.mousePosition;
            if (pos.x < 0 || pos.y < 0)
                return false;

            if (pos.x > Screen.width || pos.y > Screen.height)
                return false;

            PointerEventData returnPointerEventData = new PointerEventData(EventSystem.current);
            returnPointerEventData.position = pos;

            List<RaycastResult> buttonResultList = new List<RaycastResult>();
            EventSystem.current.RaycastAll(returnPointerEventData, buttonResultList);

            if(buttonResultList.Count > 0) {
                if (buttonResultList[0].gameObject != gameObject)
                    return false;
            }

            Ray ray = ctrlWorld.instance.cam_world.cam.ScreenPointToRay(pos);
            RaycastHit hit = new RaycastHit();
            if (_collider.Raycast(ray, out hit, ctrlWorld.instance.cam_world.cam.farClipPlane)) {
                return true;
            }

            return false;
        }

        public void Down() {
            if (_down == false) {
                _down = true;
                _down_pos = Input.mousePosition;
            }
        }

        public void Up(bool hitted) {
            if (_down && hitted) {
                Vector2 pos = Input.mousePosition;
                // Tap threshold: the pointer must move less than 1% of the screen width between
                // press and release.
                if ((_down_pos - pos).magnitude / Screen.width < 0.01f) {
                    OnClick();
                }
            }
            _down = false;
        }

        /// <summary>
        /// Taps during a running countdown are ignored, so a prop can only be cleaned once at a
        /// time.
        /// </summary>
        protected void OnClick() {
            if (_state_time > 0)
                return;

            uiMain.instance.PlayUXSound("touchprop");

            _state_time = CLEAN_TIME;

            _prop_tag.rate = 1.0f;
        }

        /// <summary>
        /// Time.deltaTime inside FixedUpdate gives the fixed step, so the countdown runs on physics
        /// time.
        /// </summary>
        protected void FixedUpdate() {
            if (_state_time > 0) {
                _state_time -= Time.deltaTime;
                if (_state_time < 0) {
                    _state_time = 0;
                }

                // Rate falls linearly: 1.5 s into the 3 s countdown, 1.5 / 3 gives 0.5.
                _prop_tag.rate = _state_time / CLEAN_TIME;

                // Disabling the component stops further FixedUpdate calls before the world is told
                // the prop is cleaned, so OnCleanProp is called only once.
                if (_state_time <= 0) {
                    enabled = false;
                    ctrlWorld.instance.OnCleanProp(this);
                }
            }
        }
    }
}
