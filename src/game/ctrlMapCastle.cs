/*
 * Places a map marker for a castle at its geographic coordinates and turns a short tap on it into
 * a greeting. Assigning map_castle sets the marker's position through geo_pos, creates the
 * floating tag once and adds a box collider. If the castle belongs to the local player, it also
 * borrows the world's shared radius object. The owner reprojects the marker by calling
 * OnChangeMapPosition. For input, the owner calls HitTest, then Down on press and Up with that
 * test's result on release, and Up decides whether the gesture was a tap.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using System.Collections.Generic;
using game;
using ui;

namespace game {
    public class ctrlMapCastle : MonoBehaviour {

        protected MapCastle _map_castle;
        protected CastleTag _castle_tag;
        protected BoxCollider _collider;
        /// <summary>
        /// Shared object owned by ctrlWorld, held only for the local player's own castle. It is
        /// deactivated on destroy, not destroyed.
        /// </summary>
        protected GameObject _castle_radius;
        protected bool _down;

        /// <summary>
        /// The starting value (256,256) is checked for: while geo_pos still equals it, the marker
        /// follows the map's current centre instead of a fixed coordinate.
        /// </summary>
        protected Vector2 _geo_pos = new Vector2(256, 256);
        protected Vector2 _down_pos = Vector2.zero;


        /// <summary>
        /// Setting a castle claims the radius first, then sets geo_pos, so the geo_pos setter can
        /// move the radius along with the marker. Setting it again keeps the existing tag and
        /// collider.
        /// </summary>
        public MapCastle map_castle {
            get {
                return _map_castle;
            }
            set {
                _map_castle = value;
                // Only the local player's own castle shows the GPS radius; other players' castles
                // leave _castle_radius null.
                if (_map_castle.pcode.CompareTo(DataHelper.playerCode) == 0) {
                    _castle_radius = ctrlWorld.instance.obj_castle_radius;
                    _castle_radius.SetActive(true);
                    ctrlWorld.AdjustGPSRadius(_castle_radius);
                }
                geo_pos = new Vector2(_map_castle.x, _map_castle.y);
                MakeCastleTag(_map_castle);
                // The 30 x 5 x 30 collider is added once and used only by HitTest's ray check.
                if (_collider == null) {
                    _collider = gameObject.AddComponent<BoxCollider>();
                    _collider.size = new Vector3(30, 5, 30);
                }
            }
        }

        /// <summary>
        /// Projects the map coordinate to world space and puts the marker on the ground plane (y =
        /// 0). The radius sits at y = 0.1 so that it draws just above the ground.
        /// </summary>
        public Vector2 geo_pos {
            get {
                return _geo_pos;
            }
            set {
                _geo_pos = value;
                Vector3 pos = Vector2.zero;
                if(_geo_pos.x == 256 && _geo_pos.y == 256) {
                    pos = OnlineMapsTileSetControl.instance.GetWorldPosition(OnlineMaps.instance.position);
                } else {
                pos = OnlineMapsTileSetControl.instance.GetWorldPosition(geo_pos);
                }
                pos.y = 0;
                transform.position = pos;

                if (_castle_radius != null) {
                    pos.y = 0.1f;
                    _castle_radius.transform.position = pos;
                }
            }
        }

        /// <summary>
        /// Returns the tag to the prefab cache under the same path that MakeCastleTag used. The tag
        /// is skipped if the cache is already gone, which can happen during shutdown.
        /// </summary>
        protected void OnDestroy() {
            if (_castle_tag != null && PrefabCacher.instance != null) {
                PrefabCacher.instance.ReleaseInstance("/prefabs/CastleTag.prefab", _castle_tag.gameObject);
                _castle_tag = null;
            }
            if (_castle_radius != null) {
                _castle_radius.SetActive(false);
                _castle_radius = null;
            }
            if (_collider != null) {
                Destroy(_collider);
                _collider = null;
            }
        }

        /// <summary>
        /// Repeats the geo_pos projection after the map pans or zooms, and also rescales the radius
        /// for the new zoom.
        /// </summary>
        public void OnChangeMapPosition() {
            Vector3 pos = Vector2.zero;
            if (_geo_pos.x == 256 && _geo_pos.y == 256) {
                pos = OnlineMapsTileSetControl.instance.GetWorldPosition(OnlineMaps.instance.position);
            } else {
            pos = OnlineMapsTileSetControl.instance.GetWorldPosition(geo_pos);
            }
            pos.y = 0;
            transform.position = pos;

            if (_castle_radius != null) {
                pos.y = 0.1f;
                _castle_radius.transform.position = pos;
                ctrlWorld.AdjustGPSRadius(_castle_radius);
            }
        }

        /// <summary>
        /// Builds the tag only once: a later call with another castle returns early, and the
        /// existing tag keeps its first castle. The tag is turned flat (90 degrees on X) and raised
        /// 35 units above the marker.
        /// </summary>
        protected void MakeCastleTag(MapCastle map_castle) {
            if (_castle_tag != null)
                return;

            GameObject tag = PrefabCacher.instance.InstantiateNow("/prefabs/CastleTag.prefab");
            tag.SetActive(true);
            tag.transform.SetParent(transform);
            tag.transform.localRotation = Quaternion.Euler(90, 0, 0);
            tag.transform.localScale = Vector3.one;
            tag.transform.localPosition = new Vector3(0, 35, 0);

            _castle_tag = tag.GetComponent<CastleTag>();
            _castle_tag.map_castle = map_castle;
        }

        /// <summary>
        /// Returns false when the marker has no collider or is inactive, or when the pointer is off
        /// screen. It also returns false when the topmost event-system raycast result is some other
        /// object, so UI in front of the marker blocks the tap. Otherwise it casts a world-camera
        /// ray against this collider only, out to the camera's far clip plane.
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

        /// <summary>
        /// Counts as a tap only if Down was seen and the release also hit the marker. The pointer
        /// must also have moved less than 1% of the screen width: on a 1080-pixel-wide screen, that
        /// is under 10.8 pixels. The pressed state is cleared in every case.
        /// </summary>
        public void Up(bool hitted) {
            if (_down && hitted) {
                Vector2 pos = Input.mousePosition;
                if ((_down_pos - pos).magnitude / Screen.width < 0.01f) {
                    OnClick();
                }
            }
            _down = false;
        }

        protected void OnClick() {
            if (_map_castle == null)
                return;

            // Tapping your own castle does nothing; only other players' castles get a greeting.
            if (_map_castle.pcode.CompareTo(DataHelper.playerCode) == 0)
                return;

            uiMain.instance.SayHello(_map_castle);
        }
    }
}
