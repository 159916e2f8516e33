/*
 * Runs both the world map and the plunder battle scene as a singleton MonoBehaviour. In Normal
 * state it follows OnlineMaps zoom, pan and redraw callbacks, keeps castle and prop markers in
 * step with server search answers, and tracks the player's location. In battle it builds castles,
 * towers, tents and units on the Field, spawns squads for four teams, resolves area damage and
 * decides the end and score. Player spawns come from OnSpawnForceSquad and OnSpawnAllySquad,
 * defender spawns from Update through UpdateWorldState, and each step is queued as a battle event
 * that SendNow batches to the server. A replay loads those events with OnReadyReplay and plays
 * them in ProcessEvents, whose evt* handlers here spawn units, open and close squads and kill
 * entities. The expected order is an OnReady* call, then ReadyBattle, then OnStartBattle, and
 * OnClearBattle tears the battle down and returns to the map.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using misc;
using ui;

namespace game
{
    public class ctrlWorld : MonoBehaviour
    {
        /// <summary>
        /// Local positions under _tr_battle_base, filled in by ReadyBattle: where each team's units
        /// appear and where their squads line up. The three-entry arrays are indexed by squad index
        /// modulo 3 in getLinePosition, so squads 0, 3, 6 use the same column; each ally side has a
        /// single line-up point.
        /// </summary>
        public class SpawnPos
        {
            public Vector3 _atk_spawns = Vector3.zero;
            public Vector3[] _atk_squads = new Vector3[] { Vector3.zero, Vector3.zero, Vector3.zero };
            public Vector3 _def_spawns = Vector3.zero;
            public Vector3[] _def_squads = new Vector3[] { Vector3.zero, Vector3.zero, Vector3.zero };
            public Vector3 _atk_ally_spawns = Vector3.zero;
            public Vector3 _atk_ally_squads = Vector3.zero;
            public Vector3 _def_ally_spawns = Vector3.zero;
            public Vector3 _def_ally_squads = Vector3.zero;
        }
        /// <summary>
        /// Totals and progress for the defending side of the current battle, filled by
        /// OnReadyPlunder, OnReadyPlunderNPC or OnReadyReplay. The whole_ and remain_ pairs feed
        /// getBattleRate; active turns on at the first attacker spawn and gates all defender
        /// spawning.
        /// </summary>
        public class EnemyInfo
        {
            public CastlerInfo castle_info = null;
            public NPCInfo npc_info = null;
            public bool active = false;
            /// <summary>
            /// Index into the defender's forces list of the entry ProcessEnemySpawn is spawning
            /// from; it only moves forward.
            /// </summary>
            public int unit_idx = 0;
            /// <summary>
            /// Countdown in seconds before the next defender ally spawn: a random 4.5 to 9 s when
            /// the defender wakes, then 0.1 s between units and 0.9 s after a squad closes.
            /// </summary>
            public float ally_time = 0.0f;

            public int whole_troops_hp = 0;
            public int remain_troops_hp = 0;

            public int whole_tower_cnt = 0;
            public int remain_tower_cnt = 0;

            public int whole_castle_hp = 0;
            public int remain_castle_hp = 0;
        }
        /// <summary>
        /// Orders ForceInfo entries ascending by ubase_tid, so entries that share a base type end
        /// up next to each other. The ally spawners depend on this when they look at the next entry
        /// to decide whether the open squad continues.
        /// </summary>
        public class UnitOrder : IComparer<ForceInfo>
        {
            public int Compare(ForceInfo x, ForceInfo y)
            {
                if (x.ubase_tid > y.ubase_tid)
                {
                    return 1;
                }
                else if (x.ubase_tid < y.ubase_tid)
                {
                    return -1;
                }
                return 0;
            }
        }

        /// <summary>
        /// Set in Awake and cleared in OnDestroy, so it is null before the scene object wakes and
        /// after it is destroyed.
        /// </summary>
        public static ctrlWorld instance
        {
            get { return _instance; }
        }

        // Properties
        public Dictionary<int, ctrlEntityBase>.Enumerator it_whole_entities
        {
            // A struct enumerator over battle entities keyed by entity_index; it becomes invalid
            // once the dictionary changes, for example after Update removes destroyed entities.
            get { return _update_entries.GetEnumerator(); }
        }

        public uiGameCamera cam_world
        {
            get { return _cam_world; }
        }

        public WorldState world_state
        {
            get { return _world_state; }
            // Plain setter: no camera, map or timer work runs here, unlike the transitions made by
            // ReadyBattle, OnStartBattle and OnClearBattle.
            set { _world_state = value; }
        }

        public EnemyInfo enemy_info
        {
            get { return _enemy_info; }
        }

        public List<ForceInfo> forces
        {
            get { return _forces; }
        }

        public List<ForceInfo> allies
        {
            get { return _allies; }
        }

        /// <summary>
        /// Remaining and starting length of the player's spawn cooldown; both are set together by
        /// the spawn methods and only cur is counted down by Update, so cur/max gives the progress
        /// of the wait.
        /// </summary>
        public float cur_spawn_delay
        {
            get { return _cur_spawn_delay; }
        }

        public float max_spawn_delay
        {
            get { return _max_spawn_delay; }
        }

        public float battle_time
        {
            get { return _battle_time; }
        }

        /// <summary>
        /// Rank points awarded by the last finished battle, set by CheckEndBattle or Retreat; 0 for
        /// NPC battles.
        /// </summary>
        public int acq_rank_point
        {
            get { return _acq_rank_point; }
        }

        public GameObject obj_castle_radius
        {
            get { return _obj_castle_radius; }
        }

        public bool is_replay
        {
            get { return _is_replay; }
        }

        /// <summary>
        /// Becomes true once the player spawns any unit in the battle, and decides whether Ending
        /// waits 3 s before the result UI opens.
        /// </summary>
        public bool result_required
        {
            get { return _result_required; }
        }

        public string str_revenge
        {
            // A non-empty value marks the next live battle as a revenge: OnStartBattle then sends
            // it with the defender's pcode and sets the start event's revenge flag to 1.
            set { _str_revenge = value; }
        }

        public List<evtBattleBase> battle_events
        {
            get { return _battle_events; }
        }

        public bool gps_on
        {
            get { return _obj_gps_pos.activeSelf; }
            // Showing the marker recenters the map on the player's location and forces a location
            // read right away: a tracking timer of -1 lets AdjustGPSPos(0) go past its wait.
            // Hiding it recenters on the player's castle. Both keep the current zoom.
            set
            {
                _obj_gps_pos.SetActive(value);
                _obj_gps_radius.SetActive(value);
                if (_obj_gps_pos.activeSelf)
                {
                    instance.ToMyPosition(OnlineMaps.instance.zoom);

                    _time_gps_tracking = -1.0f;
                    AdjustGPSRadius(_obj_gps_radius);
                    AdjustGPSPos(0);
                }
                else
                {
                    instance.ToCastlePosition(OnlineMaps.instance.zoom);
                }
            }
        }
        // !Properties

        [SerializeField] protected GameObject _obj_gps_pos;
        [SerializeField] protected GameObject _obj_gps_radius;
        /// <summary>
        /// Exposed through obj_castle_radius for other code to show; Start hides it.
        /// </summary>
        [SerializeField] protected GameObject _obj_castle_radius;
        [SerializeField] protected uiGameCamera _cam_world = null;
        [SerializeField] protected Transform _tr_cam_world_normal = null;
        [SerializeField] protected Transform _tr_castle_base = null;
        [SerializeField] protected Transform _tr_battle_base = null;

        protected WorldState _world_state = WorldState.Normal;
        /// <summary>
        /// Timer whose meaning depends on state: countdown to the next defender castle spawn during
        /// OnBattle, time spent in Ending afterwards.
        /// </summary>
        protected float _state_time = 0.0f;

        /// <summary>
        /// Last known player location, turned into a world position with GetWorldPosition whenever
        /// the map changes.
        /// </summary>
        protected Vector2 _gps_pos = Vector2.zero;
        /// <summary>
        /// Seconds until AdjustGPSPos next reads the location. Zero stops polling (set after
        /// falling back to the web lookup); a negative value forces a read on the next call.
        /// </summary>
        protected float _time_gps_tracking = 0.0f;

        /// <summary>
        /// Area covered by the last castle search answer; isInQuadInfo tests whether the map center
        /// is still inside it, so a pan inside it needs no new search.
        /// </summary>
        protected QuadInfo _quad_info = null;
        /// <summary>
        /// Map center and zoom saved by ReadyBattle and put back by OnClearBattle.
        /// </summary>
        protected Vector2 _last_map_cord = Vector2.zero;
        protected int _last_map_zoom = 0;

        /// <summary>
        /// Map castles keyed by pcode. A null value marks a castle whose prefab is still loading;
        /// OnMapCastleCreated fills the slot, or returns the object to the cache if the key has
        /// been removed meanwhile.
        /// </summary>
        protected Dictionary<string, ctrlMapCastle> _map_castles = new Dictionary<string, ctrlMapCastle>();
        /// <summary>
        /// Prop controllers matched to server props by list position; OnCleanProp sends a prop's
        /// list index in RequestPropClear and rewrites map_prop.idx to the current index.
        /// </summary>
        protected List<ctrlMapProp> _map_props = new List<ctrlMapProp>();

        /// <summary>
        /// The player's own castle marker, created by CreateMoveCastle and kept in place by the map
        /// callbacks until DestroyMoveCastle.
        /// </summary>
        protected ctrlMapCastle _move_castle = null;

        /// <summary>
        /// Last entity_index handed out. Every castle, tower, tent and live-spawned unit
        /// pre-increments it, so indices start at 1 after ReadyBattle resets it; evtSpawnTroops
        /// overwrites it with the recorded index.
        /// </summary>
        protected int _unit_idx_seed = 0;
        /// <summary>
        /// Every battle entity with an index, keyed by it; Update ticks them and AdjustDamage
        /// searches them for targets.
        /// </summary>
        protected Dictionary<int, ctrlEntityBase> _update_entries = new Dictionary<int, ctrlEntityBase>();

        protected float _cur_spawn_delay = 0.0f;
        protected float _max_spawn_delay = 0.0f;
        protected EnemyInfo _enemy_info = new EnemyInfo();

        /// <summary>
        /// The player's own troops by base type; remain counts down as units are spawned and
        /// reaching 0 on all entries is one condition for the battle to end.
        /// </summary>
        protected List<ForceInfo> _forces = new List<ForceInfo>();
        /// <summary>
        /// Attacker ally units still to spawn, one entry per real unit tid, sorted by base tid;
        /// entries are removed from the front as they run out.
        /// </summary>
        protected List<ForceInfo> _allies = new List<ForceInfo>();

        protected SpawnPos _troops_pos = new SpawnPos();

        /// <summary>
        /// Squads whose units are still lining up; Update sends all their Ready units to Rush once
        /// none of them is in LineUp or None, then drops the squad.
        /// </summary>
        protected List<Squad> _prepare_squads = new List<Squad>();

        /// <summary>
        /// For each side, a running squad index and the squad still being filled, null between
        /// squads; getLinePosition reads the open squad to place the next unit.
        /// </summary>
        protected int _force_squad_idx = 0;
        protected Squad _cur_force_squad = null;

        protected int _enemy_squad_idx = 0;
        protected Squad _cur_enemy_squad = null;

        protected int _atk_ally_squad_idx = 0;
        protected Squad _cur_atk_ally_squad = null;

        protected int _def_ally_squad_idx = 0;
        protected Squad _cur_def_ally_squad = null;

        /// <summary>
        /// The two castles of the battle; CheckEndBattle ends a live fight as soon as either is
        /// dead.
        /// </summary>
        protected ctrlCastle _atk_castle = null;
        protected ctrlCastle _def_castle = null;

        protected bool _is_replay = false;
        protected bool _result_required = false;
        protected string _str_revenge = string.Empty;

        /// <summary>
        /// Bullets and effects with entity_index -1; they are ticked after the indexed entities and
        /// never appear as damage targets, since AdjustDamage only searches _update_entries.
        /// </summary>
        protected List<ctrlEntityBase> _update_effects = new List<ctrlEntityBase>();

        /// <summary>
        /// First event of a loaded replay, holding the recorded battle time and both sides' castle
        /// data.
        /// </summary>
        protected evtBTStart _replay_start_info = null;
        /// <summary>
        /// During a live battle, events not yet sent; during a replay, events not yet played,
        /// oldest first.
        /// </summary>
        protected List<evtBattleBase> _battle_events = new List<evtBattleBase>();

        /// <summary>
        /// Remaining battle time in seconds, counted down by CheckEndBattle; events are stamped
        /// with it, so later events carry smaller times.
        /// </summary>
        protected float _battle_time = 0.0f;
        protected int _acq_rank_point = 0;

        /// <summary>
        /// Countdown to the next automatic SendNow; SendNow sets it back to 5 s after each live
        /// send.
        /// </summary>
        protected float _evt_send_time = 0.0f;
        /// <summary>
        /// Seconds between units of one squad, and the base pause after a squad closes: own and
        /// defender castle squads use it as is, ally squads of either side triple it to 0.9 s.
        /// </summary>
        protected const float SPAWN_UNIT_DELAY = 0.1f;
        protected const float SPAWN_SQUAD_DELAY = 0.3f;

        protected static ctrlWorld _instance = null;

        /// <summary>
        /// Registers the singleton before any Start runs, so other objects can reach instance from
        /// their own Start.
        /// </summary>
        protected void Awake()
        {
            _instance = this;
        }
        protected void OnDestroy()
        {
            _instance = null;
        }

        protected void Start()
        {
            // Limits zoom to levels 5 through 19, the ends at which OnChangeZoom shows its
            // warnings, then hooks the three map callbacks; the battle camera starts disabled and
            // out of battle mode.
            OnlineMaps.instance.zoomRange = new OnlineMapsRange(5, 19, 5, 19);

            OnlineMaps.instance.OnChangeZoom += OnChangeZoom;
            OnlineMaps.instance.OnChangePosition += OnChangePosition;
            OnlineMaps.instance.OnMapUpdated += OnMapUpdated;

            _cam_world.enabled = _cam_world.is_battle = false;
            _obj_castle_radius.SetActive(false);
        }

        /// <summary>
        /// Centers the map on the device location when the location service is enabled and running.
        /// Otherwise it starts a request to an IP-based location web service and
        /// OnFindLocationComplete moves the map when it answers; a failed answer parses to
        /// Vector2.zero and the map goes there.
        /// </summary>
        public void ToMyPosition(int zoom)
        {
            OnlineMaps.instance.zoom = zoom;

            if (Input.location.isEnabledByUser == true && Input.location.status == LocationServiceStatus.Running)
            {
                var loc = Input.location.lastData;
                OnlineMaps.instance.SetPosition(loc.longitude, loc.latitude);
            }
            else
            {
                var www = OnlineMapsUtils.GetWWW("https://ipinfo.io/json");
                www.OnComplete += OnFindLocationComplete;
            }
        }

        /// <summary>
        /// Centers on the player's castle; castle_pos is passed in the same x-then-y order the
        /// device location uses above (longitude, then latitude).
        /// </summary>
        public void ToCastlePosition(int zoom)
        {
            OnlineMaps.instance.zoom = zoom;

            OnlineMaps.instance.SetPosition(DataHelper.instance.castle_pos.x, DataHelper.instance.castle_pos.y);
        }

        /// <summary>
        /// Needs a loaded player bean; MoveNext is called once so Current is the first castle-type
        /// building, whose prefab becomes the marker. The marker is parented under the castle base
        /// and starts at geo_pos (256, 256).
        /// </summary>
        public void CreateMoveCastle()
        {
            var pb = DataHelper.instance.player_bean;
            if ( pb == null )
            {
                return;
            }

            var col_bean = DataHelper.instance.findBuildingType(BuildType.Castle);
            col_bean.MoveNext();
            var obj2 = PrefabCacher.instance.InstantiateNow(DataHelper.instance.getCastlePrefabPath(col_bean.Current.btid));
            obj2.SetActive(true);
            obj2.transform.SetParent(_tr_castle_base);
            _move_castle = obj2.AddComponent<ctrlMapCastle>();

            _move_castle.geo_pos = new Vector2(256, 256);
        }

        /// <summary>
        /// The object goes back to PrefabCacher under the same path it was taken from;
        /// GameObject.Destroy here receives the ctrlMapCastle component, so only that component is
        /// destroyed and the cached object survives without it.
        /// </summary>
        public void DestroyMoveCastle()
        {
            if ( _move_castle != null )
            {
                var col_bean = DataHelper.instance.findBuildingType(BuildType.Castle);
                col_bean.MoveNext();
                PrefabCacher.instance.ReleaseInstance(DataHelper.instance.getCastlePrefabPath(col_bean.Current.btid), _move_castle.gameObject);
                GameObject.Destroy(_move_castle);

                _move_castle = null;
            }
        }

        /// <summary>
        /// Scans the response text for the literal pattern "loc": " with exactly one space, then
        /// reads two numbers separated by a comma up to the next quote. The first number is stored
        /// in lng and the second in lat, and the result is (lat, lng): for "loc": "12.5,98.25" it
        /// returns (98.25, 12.5). A request error, empty text or no match gives Vector2.zero.
        /// </summary>
        public static Vector2 ParseLocation(OnlineMapsWWW www)
        {
            if (!string.IsNullOrEmpty(www.error))
            {
                return Vector2.zero;
            }
            
            var s = www.text;
            if (string.IsNullOrEmpty(s))
            {
                return Vector2.zero;
            }
            
            // k counts how many pattern characters have matched in a row; any mismatch sets it
            // back to 0.
            var k = 0;
            var f = "\"loc\": \"";
            
            var lat = 0f;
            var lng = 0f;
            var find = false;

            for (var i = 0; i < s.Length; i++)
            {
                if (s[i] == f[k])
                {
                    k++;
                    if (k >= f.Length)
                    {
                        // Steps past the pattern's final quote so start points at the first
                        // character of the first number.
                        i++;
                        int start = i;

                        while (true)
                        {
                            char c = s[i];
                            if (c == ',')
                            {
                                // The numbers are read with a dot as the decimal point, whatever the
                                // device's culture. A text that does not parse throws, and nothing
                                // here catches it.
                                lng = float.Parse(s.Substring(start, i - start), CultureInfo.InvariantCulture);
                                
                                // Moves past the comma so the second number starts right after it.
                                i++;
                                start = i;
                            }
                            else if (c == '"')
                            {
                                lat = float.Parse(s.Substring(start, i - start), CultureInfo.InvariantCulture);
                                find = true;
                                break;
                            }
                            
                            i++;
                        }
                        // Scanning stops after the first complete match of the pattern.
                        break;
                    }
                }
                else
                {
                    k = 0;
                }
            }

            return find ? new Vector2(lat, lng) : Vector2.zero;
        }

        protected void OnFindLocationComplete(OnlineMapsWWW www)
        {
            OnlineMaps.instance.position = ParseLocation(www);
        }

        /// <summary>
        /// Places the marker and its ring at the looked-up location, lifted 0.1 on y, and rescales
        /// the ring. The tracking timer was left at 0 by AdjustGPSPos, so no further reads happen
        /// until gps_on resets it.
        /// </summary>
        protected void OnFindGPSComplete(OnlineMapsWWW www)
        {
            _gps_pos = ParseLocation(www);

            var pos = OnlineMapsTileSetControl.instance.GetWorldPosition(_gps_pos);
            pos.y += 0.1f;
            _obj_gps_radius.transform.position = _obj_gps_pos.transform.position = pos;

            AdjustGPSRadius(_obj_gps_radius);
        }

        /// <summary>
        /// Called every frame in Normal state with the frame time. While the location service runs
        /// it reads the location every 0.2 s: after a read, frames of 0.016 s return early until
        /// the 13th, when the timer reaches -0.008. Without the service it starts one web lookup
        /// instead and sets the timer to 0, which stops polling.
        /// </summary>
        public void AdjustGPSPos(float elapsed)
        {
            if (_obj_gps_pos.activeInHierarchy == false || _time_gps_tracking == 0)
                return;
            
            _time_gps_tracking -= elapsed;
            if (_time_gps_tracking > 0)
                return;
            
            if (Input.location.isEnabledByUser == true && Input.location.status == LocationServiceStatus.Running)
            {
                var loc = Input.location.lastData;

                // Longitude first, the same order SetPosition takes in ToMyPosition.
                _gps_pos = new Vector2(loc.longitude, loc.latitude);

                _obj_gps_radius.transform.position = _obj_gps_pos.transform.position = OnlineMapsTileSetControl.instance.GetWorldPosition(_gps_pos);
                AdjustGPSRadius(_obj_gps_radius);

                _time_gps_tracking = 0.2f;
            }
            else
            {
                var www = OnlineMapsUtils.GetWWW("https://ipinfo.io/json");
                www.OnComplete += OnFindGPSComplete;

                _time_gps_tracking = 0;
            }
        }

        /// <summary>
        /// The request for castles at the new zoom goes out first; then every loaded castle is
        /// returned to the cache and the dictionary is emptied. Castles still loading have null
        /// entries that Clear drops, so OnMapCastleCreated later finds their key missing and
        /// releases the object.
        /// </summary>
        public void OnChangeZoom()
        {
            if ( _world_state == WorldState.Normal )
            {
                if (_move_castle != null)
                {
                    _move_castle.OnChangeMapPosition();
                }

                var mapPos = OnlineMaps.instance.position;
                MonoSingleton<NetHelper>.instance.RequestSearchMapCastles(mapPos.x, mapPos.y, OnlineMaps.instance.zoom);

                var it = _map_castles.GetEnumerator();
                while (it.MoveNext())
                {
                    if (it.Current.Value == null)
                        continue;
                    
                    ctrlMapCastle ctrl = it.Current.Value;
                    PrefabCacher.instance.ReleaseInstance(DataHelper.instance.getCastlePrefabPath(ctrl.map_castle.tid), ctrl.gameObject);
                    GameObject.Destroy(ctrl);
                }
                _map_castles.Clear();

                // The tests use >= and <=, so a warning also appears when the zoom just reaches 5
                // or 19, not only past it.
                if (OnlineMaps.instance.zoomRange.min >= OnlineMaps.instance.zoom)
                    ui.uiMain.instance.ui_warning.AddMessage(StringHelper.GetContentString("minzoom"));

                if (OnlineMaps.instance.zoomRange.max <= OnlineMaps.instance.zoom)
                    ui.uiMain.instance.ui_warning.AddMessage(StringHelper.GetContentString("maxzoom"));
            }

            // The GPS marker is re-placed in every state, because its world position depends on
            // the current zoom.
            if (_obj_gps_pos.activeSelf )
            {
                var pos = OnlineMapsTileSetControl.instance.GetWorldPosition(_gps_pos);
                _obj_gps_radius.transform.position = _obj_gps_pos.transform.position = pos;

                AdjustGPSRadius(_obj_gps_radius);
            }
        }

        /// <summary>
        /// Finds how many kilometres 5 world units span along x at the marker and sets the x and z
        /// scale to 1 divided by that distance, so the ring's ground size does not change with
        /// zoom. Example: if 5 units cover 0.5 km the scale becomes 2; at a zoom where they cover 1
        /// km it becomes 1.
        /// </summary>
        public static void AdjustGPSRadius(GameObject obj_radius)
        {
            var pos = obj_radius.transform.position;

            var map_pos = OnlineMapsTileSetControl.instance.GetCoordsByWorldPosition(pos);

            pos.x += 5.0f;
            var map_pos_offset = OnlineMapsTileSetControl.instance.GetCoordsByWorldPosition(pos);

            var dist = (float)getDistanceFromLatLonInKm(map_pos.y, map_pos.x, map_pos_offset.y, map_pos_offset.x);
            obj_radius.transform.localScale = new Vector3(1 / dist, 1, 1 / dist);
        }

        public static float deg2rad(float deg)
        {
            return deg * (Mathf.PI / 180.0f);
        }

        /// <summary>
        /// Haversine great-circle distance on a sphere of radius 6371 km, in single precision.
        /// Example: two points one degree of latitude apart on one meridian give about 111.2 km.
        /// </summary>
        public static double getDistanceFromLatLonInKm(float lat1, float lng1, float lat2, float lng2)
        {
            float R = 6371.0f; // Radius of the earth in km
            float dLat = deg2rad(lat2 - lat1);
            float dLon = deg2rad(lng2 - lng1);
            float a =
              Mathf.Sin(dLat / 2) * Mathf.Sin(dLat / 2) +
              Mathf.Cos(deg2rad(lat1)) * Mathf.Cos(deg2rad(lat2)) *
              Mathf.Sin(dLon / 2) * Mathf.Sin(dLon / 2)
              ;
            float c = 2 * Mathf.Atan2(Mathf.Sqrt(a), Mathf.Sqrt(1 - a));
            float d = R * c; // Distance in km
            return d;
        }

        /// <summary>
        /// True when a point lies within half the search radius of the area's center, measured in
        /// kilometres, and inside the box qx±qdx by qy±qdy. Example: with radius 10 a point 6 km
        /// away fails, since 6 × 2 &gt; 10. With no search answer yet it returns false, which makes
        /// OnChangePosition search.
        /// </summary>
        protected bool isInQuadInfo(Vector2 pos)
        {
            if (_quad_info == null)
            {
                return false;
            }

            var dist = getDistanceFromLatLonInKm(_quad_info.y, _quad_info.x, pos.y, pos.x);
            if (dist * 2 > _quad_info.radius )
            {
                return false;
            }

            if (_quad_info.qx - _quad_info.qdx > pos.x || pos.x > _quad_info.qx + _quad_info.qdx)
            {
                return false;
            }

            if (_quad_info.qy - _quad_info.qdy > pos.y || pos.y > _quad_info.qy + _quad_info.qdy )
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// After each map redraw every marker is re-placed; null castle entries are still loading
        /// and are skipped.
        /// </summary>
        protected void OnMapUpdated()
        {
            if (_world_state == WorldState.Normal)
            {
                if (_move_castle != null)
                {
                    _move_castle.OnChangeMapPosition();
                }

                var it = _map_castles.GetEnumerator();
                while (it.MoveNext())
                {
                    if (it.Current.Value == null)
                        continue;

                    it.Current.Value.OnChangeMapPosition();
                }

                for ( int i = 0; i < _map_props.Count; ++i )
                {
                    if (_map_props[i] == null)
                        continue;

                    _map_props[i].OnChangeMapPosition();
                }
            }

            if (_obj_gps_pos.activeSelf)
            {
                var pos = OnlineMapsTileSetControl.instance.GetWorldPosition(_gps_pos);
                _obj_gps_radius.transform.position = _obj_gps_pos.transform.position = pos;

                AdjustGPSRadius(_obj_gps_radius);
            }
        }

        /// <summary>
        /// While the new center stays inside the last search area, castles farther than the full
        /// radius from it are released and removed and the rest are moved. Once the center leaves
        /// the area a new search is sent, and existing castles are neither moved nor removed here.
        /// </summary>
        protected void OnChangePosition()
        {
            if ( _world_state == WorldState.Normal )
            {
                if (_move_castle != null)
                {
                    _move_castle.OnChangeMapPosition();
                }

                var mapPos = OnlineMaps.instance.position;
                if (isInQuadInfo(mapPos) == true)
                {
                    var it = _map_castles.GetEnumerator();
                    // Keys are gathered and removed after the loop, because changing a Dictionary
                    // while enumerating it invalidates the enumerator.
                    var removes = new List<string>();

                    while (it.MoveNext())
                    {
                        if (it.Current.Value == null)
                            continue;

                        ctrlMapCastle ctrl = it.Current.Value;
                        var dist = getDistanceFromLatLonInKm(mapPos.y, mapPos.x, ctrl.geo_pos.y, ctrl.geo_pos.x);
                        // Castles are kept out to the whole radius, while isInQuadInfo's test on
                        // the center uses half of it.
                        if (dist > _quad_info.radius)
                        {
                            PrefabCacher.instance.ReleaseInstance(DataHelper.instance.getCastlePrefabPath(ctrl.map_castle.tid), ctrl.gameObject);

                            removes.Add(ctrl.map_castle.pcode);
                            GameObject.Destroy(ctrl);
                        }
                        else
                            it.Current.Value.OnChangeMapPosition();
                    }

                    for (int i = 0; i < removes.Count; ++i)
                        _map_castles.Remove(removes[i]);
                }
                else
                    MonoSingleton<NetHelper>.instance.RequestSearchMapCastles(mapPos.x, mapPos.y, OnlineMaps.instance.zoom);


                for (int i = 0; i < _map_props.Count; ++i)
                {
                    if (_map_props[i] == null)
                        continue;

                    _map_props[i].OnChangeMapPosition();
                }
            }

            if (_obj_gps_pos.activeSelf)
            {
                var pos = OnlineMapsTileSetControl.instance.GetWorldPosition(_gps_pos);
                _obj_gps_radius.transform.position = _obj_gps_pos.transform.position = pos;

                AdjustGPSRadius(_obj_gps_radius);
            }
        }

        public void OnMapCastles(MapCastles castles)
        {
            // The area is stored even when the answer's zoom no longer matches the map, but then
            // nothing is added.
            _quad_info = castles.quad;
            if (_quad_info.zoom != OnlineMaps.instance.zoom)
                return;

            for (int i = 0; i < castles.castles.Count; ++i)
            {
                var castle = castles.castles[i];
                // A castle is reserved with a null value before its asynchronous load starts, so a
                // repeated answer does not load the same pcode twice; the castle carries the zoom
                // it was found at for OnMapCastleCreated to check.
                if (_map_castles.ContainsKey(castle.pcode) == true)
                    continue;
                
                castle.zoom = _quad_info.zoom;

                _map_castles.Add(castle.pcode, null);
                PrefabCacher.instance.InstantiateAsync(DataHelper.instance.getCastlePrefabPath(castle.tid), castle, OnMapCastleCreated);
            }

            // Existing prop controllers are reused in order and receive the new data; the list
            // never shrinks here, so controllers beyond the answer's prop count keep their old
            // prop.
            for (int i = 0; i < _map_props.Count && i < castles.props.Count; ++i )
            {
                if (_map_props[i] == null)
                {
                    continue;
                }

                _map_props[i].map_prop = castles.props[i];
            }

            // Only props past the current count get a new object, each turned to a random yaw.
            for (int i = _map_props.Count; i < castles.props.Count; ++i)
            {
                var pm = DataHelper.instance.getPropModel(castles.props[i].tid);

                var obj = PrefabCacher.instance.InstantiateNow("/prefabs/obstacle/" + pm.prefab + ".prefab");
                obj.SetActive(true);
                obj.transform.SetParent(_tr_castle_base);
                obj.transform.rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0);
                var ctrl = obj.AddComponent<ctrlMapProp>();
                ctrl.map_prop = castles.props[i];

                _map_props.Add(ctrl);
            }
        }

        /// <summary>
        /// Completion callback of the asynchronous castle load. The object goes straight back to
        /// the cache if the zoom has changed since the search, or if its key was removed meanwhile
        /// by OnChangeZoom or ReadyBattle; otherwise it is shown at scale 2 with a random yaw and
        /// replaces the null placeholder.
        /// </summary>
        protected void OnMapCastleCreated(string path, System.Object key, GameObject new_castle)
        {
            MapCastle castle_info = (MapCastle)key;
            if (castle_info.zoom != OnlineMaps.instance.zoom)
            {
                PrefabCacher.instance.ReleaseInstance(path, new_castle);
                return;
            }

            if ( _map_castles.ContainsKey(castle_info.pcode) == false )
            {
                PrefabCacher.instance.ReleaseInstance(path, new_castle);
                return;
            }

            new_castle.SetActive(true);
            new_castle.transform.localScale = new Vector3(2f, 2f, 2f);
            new_castle.transform.SetParent(_tr_castle_base);
            new_castle.transform.rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0);
            ctrlMapCastle ctrl = new_castle.AddComponent<ctrlMapCastle>();
            ctrl.map_castle = castle_info;

            _map_castles[castle_info.pcode] = ctrl;
        }

        /// <summary>
        /// Removes one tapped prop: returns its object to the cache, shows a reward effect and
        /// sound for gold, food or free cash, destroys the controller and sends its list index to
        /// the server. While walking the list it also rewrites map_prop.idx. Example: with props A,
        /// B, C and B cleaned, A gets idx 0, RequestPropClear(1) is sent, and C moves to index 1
        /// and gets idx 1. Null entries keep their slots.
        /// </summary>
        public void OnCleanProp(ctrlMapProp ctrl_prop)
        {
            var prop_cnt = _map_props.Count;
            var i = 0;
            while (i < prop_cnt)
            {
                if ( _map_props[i] == null )
                {
                    ++i;
                    continue;
                }

                if (_map_props[i] == ctrl_prop)
                {
                    var pm = DataHelper.instance.getPropModel(_map_props[i].map_prop.tid);
                    PrefabCacher.instance.ReleaseInstance("/prefabs/obstacle/" + pm.prefab + ".prefab", _map_props[i].gameObject);

                    GameObject obj_effect = null;
                    string str_bonus = string.Empty;
                    // Other reward types get no effect and no sound, but the prop is still removed
                    // and reported.
                    switch ((Goods)pm.rewardtype)
                    {
                        case Goods.Gold: obj_effect = AssetManager.Instantiate<GameObject>("/prefabs/obstacle/fxGold.prefab"); str_bonus = "Gold +"; SoundHelper.instance.PlayOneShot("getgold");  break;
                        case Goods.Food: obj_effect = AssetManager.Instantiate<GameObject>("/prefabs/obstacle/fxFood.prefab"); str_bonus = "Mana +"; SoundHelper.instance.PlayOneShot("getfood"); break;
                        case Goods.FreeCash: obj_effect = AssetManager.Instantiate<GameObject>("/prefabs/obstacle/fxCash.prefab"); str_bonus = "Gem +"; SoundHelper.instance.PlayOneShot("getcash"); break;
                    }
                    if (obj_effect != null)
                    {
                        obj_effect.SetActive(true);
                        obj_effect.transform.SetParent(_tr_castle_base);
                        obj_effect.transform.localScale = Vector3.one;
                        obj_effect.transform.position = _map_props[i].transform.position;

                        obj_effect.GetComponent<fxGoods>().text = str_bonus + pm.rewardvalue + "\nExp +" + pm.expvalue;
                    }

                    GameObject.Destroy(_map_props[i]);
                    _map_props.RemoveAt(i);

                    --prop_cnt;
                    MonoSingleton<NetHelper>.instance.RequestPropClear(i);
                }
                else
                {
                    _map_props[i].map_prop.idx = i;
                    ++i;
                }
                
            }
        }

        /// <summary>
        /// Prepares a fight against an NPC castle: clears any earlier battle, totals the defender's
        /// castle HP, troop HP and tower count, and fills the player's forces from the training
        /// queue and allies from the player's castle. Troop HP is unit HP times count for each
        /// entry: 3 units of 100 HP and 2 of 250 HP give 800.
        /// </summary>
        public void OnReadyPlunderNPC(NPCInfo npc_info)
        {
            _is_replay = false;

            OnClearBattle();

            _enemy_info.castle_info = null;
            _enemy_info.npc_info = npc_info;
            _enemy_info.active = false;

            var bm = DataHelper.instance.getBuildingModel(_enemy_info.npc_info.btid);
            var cm = DataHelper.instance.getCastleModel(bm.functiontid);

            _enemy_info.whole_castle_hp = _enemy_info.remain_castle_hp = cm.hp;

            _enemy_info.whole_troops_hp = 0;
            for (int i = 0; i < _enemy_info.npc_info.forces.Count; ++i)
            {
                // ui names the current ForceInfo entry here, not the ui namespace.
                var ui = _enemy_info.npc_info.forces[i];
                ui.remain = ui.ucount;
                ui.model = DataHelper.instance.getUnitLevelModel(ui.ureal_tid);

                var um = DataHelper.instance.getUnitStatusModel(ui.model.stattid);
                _enemy_info.whole_troops_hp += (um.hp * ui.ucount);
            }
            _enemy_info.remain_troops_hp = _enemy_info.whole_troops_hp;

            _enemy_info.whole_tower_cnt = _enemy_info.remain_tower_cnt = npc_info.towers.Count;

            _enemy_info.ally_time = 0;

           
            _forces.Clear();
            // Only training-queue slots with a positive count become forces; each gets its real
            // unit tid from its base tid and starts with remain equal to its count.
            var unit_tiles = MonoSingleton<TrainingQueue>.instance.it_unit;
            while (unit_tiles.MoveNext())
            {
                if (unit_tiles.Current.ucount <= 0)
                    continue;

                ForceInfo force = new ForceInfo();

                force.ubase_tid = unit_tiles.Current.utid;
                force.ureal_tid = DataHelper.instance.getRealUnitTID(force.ubase_tid);
                force.model = DataHelper.instance.getUnitLevelModel(force.ureal_tid);
                force.ucount = force.remain = unit_tiles.Current.ucount;

                _forces.Add(force);
            }

            _allies.Clear();
            var col_castle = DataHelper.instance.findBuildingType(BuildType.Castle);
            col_castle.MoveNext();
            BuildingBean castle = col_castle.Current;
            // allies is a ':'-separated list of real unit tids, one per unit; empty pieces are
            // skipped, repeats are counted, and a non-numeric piece makes int.Parse throw.
            // Example: "10203:10203:20101" gives two units of 10203 with base tid 10200 and one of
            // 20101 with base tid 20100, the base being the tid minus its value modulo 100.
            if (castle.allies.Length > 0)
            {
                var allyTiles = castle.allies.Split(':');

                Dictionary<int, int> ally_tiles = new Dictionary<int, int>();
                for (int i = 0; i < allyTiles.Length; ++i)
                {
                    if ( allyTiles[i].Length <= 0 )
                    {
                        continue;
                    }

                    var ally = int.Parse(allyTiles[i]);
                    if ( ally_tiles.ContainsKey(ally) )
                    {
                        ally_tiles[ally] += 1;
                    } else
                    {
                        ally_tiles[ally] = 1;
                    }
                }

                var it_ally = ally_tiles.GetEnumerator();
                while ( it_ally.MoveNext() )
                {
                    ForceInfo force = new ForceInfo();

                    force.ubase_tid = it_ally.Current.Key - (it_ally.Current.Key % 100);
                    force.ureal_tid = it_ally.Current.Key;
                    force.model = DataHelper.instance.getUnitLevelModel(it_ally.Current.Key);
                    force.ucount = force.remain = it_ally.Current.Value;

                    _allies.Add(force);
                }

                _allies.Sort(new UnitOrder());
            }
        }

        /// <summary>
        /// Same preparation as OnReadyPlunderNPC against a player's castle from the server's ready
        /// data. Here the defender's forces and allies are sorted by base tid first, and the
        /// defender allies get remain and model but add nothing to the troop HP total.
        /// </summary>
        public void OnReadyPlunder(PlunderReady ready)
        {
			_is_replay = false;

            OnClearBattle();

            _enemy_info.castle_info = ready.castler;
            _enemy_info.npc_info = null;
            _enemy_info.active = false;

            _enemy_info.castle_info.forces.Sort( new UnitOrder() );
            _enemy_info.castle_info.allies.Sort( new UnitOrder() );

            var bm = DataHelper.instance.getBuildingModel(_enemy_info.castle_info.btid);
            var cm = DataHelper.instance.getCastleModel(bm.functiontid);

            _enemy_info.whole_castle_hp = _enemy_info.remain_castle_hp = cm.hp;

            _enemy_info.whole_troops_hp = 0;

            for ( int i = 0; i < _enemy_info.castle_info.forces.Count; ++i)
            {
                var ui = _enemy_info.castle_info.forces[i];
                ui.remain = ui.ucount;
                ui.model = DataHelper.instance.getUnitLevelModel(ui.ureal_tid);

                var um = DataHelper.instance.getUnitStatusModel(ui.model.stattid);
                _enemy_info.whole_troops_hp += (um.hp * ui.ucount);
            }
            _enemy_info.remain_troops_hp = _enemy_info.whole_troops_hp;


            _enemy_info.whole_tower_cnt = _enemy_info.remain_tower_cnt = _enemy_info.castle_info.towers.Count;

            for ( int i = 0; i < _enemy_info.castle_info.allies.Count; ++i )
            {
                var ui = _enemy_info.castle_info.allies[i];
                ui.remain = ui.ucount;
                ui.model = DataHelper.instance.getUnitLevelModel(ui.ureal_tid);
            }

            _enemy_info.ally_time = 0;



            _forces.Clear();
            var unit_tiles = MonoSingleton<TrainingQueue>.instance.it_unit;
            while (unit_tiles.MoveNext())
            {
                if ( unit_tiles.Current.ucount <= 0 )
                    continue;

                var force = new ForceInfo();

                force.ubase_tid = unit_tiles.Current.utid;
                force.ureal_tid = DataHelper.instance.getRealUnitTID(force.ubase_tid);
                force.model = DataHelper.instance.getUnitLevelModel(force.ureal_tid);
                force.ucount = force.remain = unit_tiles.Current.ucount;

                _forces.Add(force);
            }

            _allies.Clear();
            var col_castle = DataHelper.instance.findBuildingType(BuildType.Castle);
            col_castle.MoveNext();
            BuildingBean castle = col_castle.Current;
            if (castle.allies.Length > 0)
            {
                var allyTiles = castle.allies.Split(':');

                Dictionary<int, int> ally_tiles = new Dictionary<int, int>();
                for (int i = 0; i < allyTiles.Length; ++i)
                {
                    if (allyTiles[i].Length <= 0)
                    {
                        continue;
                    }

                    var ally = int.Parse(allyTiles[i]);
                    if (ally_tiles.ContainsKey(ally))
                    {
                        ally_tiles[ally] += 1;
                    }
                    else
                    {
                        ally_tiles[ally] = 1;
                    }
                }

                var it_ally = ally_tiles.GetEnumerator();
                while (it_ally.MoveNext())
                {
                    var force = new ForceInfo();

                    force.ubase_tid = it_ally.Current.Key - (it_ally.Current.Key % 100);
                    force.ureal_tid = it_ally.Current.Key;
                    force.model = DataHelper.instance.getUnitLevelModel(it_ally.Current.Key);
                    force.ucount = force.remain = it_ally.Current.Value;

                    _allies.Add(force);
                }

                _allies.Sort(new UnitOrder());
            }
        }

        /// <summary>
        /// Loads a recorded battle. The text is wrapped in brackets and parsed as a JSON array;
        /// each element is a pair whose first item names a type in the game namespace and whose
        /// second is deserialized as that type. Fewer than two events, or any exception during
        /// parsing or setup, clears the battle, puts the state back to Normal and returns false.
        /// </summary>
        public bool OnReadyReplay(string replay)
        {
            _is_replay = true;
            OnClearBattle();
            
            try
            {
                var obj = OnlineMapsJSON.Parse("[" + replay + "]");
    
                var itEvt = obj.GetEnumerator();
                while (itEvt.MoveNext())
                {
                    var evt = itEvt.Current.GetEnumerator();
                    
                    evt.MoveNext();
                    // Type.GetType with a name that has no assembly part only searches the calling
                    // assembly and the core library.
                    var type = Type.GetType("game." + evt.Current.Deserialize<string>());
                    
                    evt.MoveNext();
                    evtBattleBase evt_ins = (evtBattleBase)evt.Current.Deserialize(type);
                    _battle_events.Add(evt_ins);
                }
    
                if (_battle_events.Count < 2)
                {
                    OnClearBattle();

                    _world_state = WorldState.Normal;
                    _state_time = 0;
                    _is_replay = false;

                    return false;
                }
    
                // A first event of any other type throws InvalidCastException, which the catch
                // turns into a false return.
                _replay_start_info = (evtBTStart)_battle_events[0];
    
                _enemy_info.castle_info = _replay_start_info.defenser;
                _enemy_info.active = false;
    
                if (_enemy_info.castle_info.forces == null)
                {
                    _enemy_info.castle_info.forces = new List<ForceInfo>();
                }
                _enemy_info.castle_info.forces.Sort(new UnitOrder());

                if (_enemy_info.castle_info.allies == null)
                {
                    _enemy_info.castle_info.allies = new List<ForceInfo>();
                }
                _enemy_info.castle_info.allies.Sort(new UnitOrder());

                var bm = DataHelper.instance.getBuildingModel(_enemy_info.castle_info.btid);
                var cm = DataHelper.instance.getCastleModel(bm.functiontid);

                _enemy_info.whole_castle_hp = _enemy_info.remain_castle_hp = cm.hp;

                _enemy_info.whole_troops_hp = 0;
                for (int i = 0; i < _enemy_info.castle_info.forces.Count; ++i)
                {
                    var ui = _enemy_info.castle_info.forces[i];
                    ui.remain = ui.ucount;
                    ui.model = DataHelper.instance.getUnitLevelModel(ui.ureal_tid);

                    var um = DataHelper.instance.getUnitStatusModel(ui.model.stattid);
                    _enemy_info.whole_troops_hp += (um.hp * ui.ucount);
                }
                _enemy_info.remain_troops_hp = _enemy_info.whole_troops_hp;

                _enemy_info.ally_time = 0;

                // Recorded data may lack a tower list; null counts as zero towers.
                if ( enemy_info.castle_info.towers == null )
                {
                    _enemy_info.whole_tower_cnt = _enemy_info.remain_tower_cnt = 0;
                } else
                {
                    _enemy_info.whole_tower_cnt = _enemy_info.remain_tower_cnt = enemy_info.castle_info.towers.Count;
                }

                // A replay takes no player input, since the spawn methods return early when
                // _is_replay is set, so the player's lists are emptied.
                _forces.Clear();
                _allies.Clear();
            }
            catch (Exception)
            {
                OnClearBattle();

                _world_state = WorldState.Normal;
                _state_time = 0;
                _is_replay = false;

                return false;
            }

            return true;
        }

        /// <summary>
        /// Switches from the map to the battle: removes map markers, saves the map view, zooms to
        /// 16 near the enemy, builds both castles, the defender's towers and two ally tents,
        /// derives every spawn and line-up point from them and resets the squad counters. One of
        /// the OnReady* calls must have run first, since enemy data is read throughout.
        /// </summary>
        public void ReadyBattle()
        {
            _world_state = WorldState.EnterBattle;
            _state_time = 0;
            _result_required = false;

            // Map markers are released before the map moves; null entries still loading are
            // dropped by Clear and their objects are sent back by OnMapCastleCreated when they
            // arrive.
            var it = _map_castles.GetEnumerator();
            while (it.MoveNext())
            {
                if (it.Current.Value == null)
                    continue;

                ctrlMapCastle ctrl = it.Current.Value;
                PrefabCacher.instance.ReleaseInstance(DataHelper.instance.getCastlePrefabPath(ctrl.map_castle.tid), ctrl.gameObject);
                GameObject.Destroy(ctrl);
            }
            _map_castles.Clear();

            for (int i = 0; i < _map_props.Count; ++i)
            {
                if (_map_props[i] == null)
                    continue;

                var pm = DataHelper.instance.getPropModel(_map_props[i].map_prop.tid);
                PrefabCacher.instance.ReleaseInstance("/prefabs/obstacle/" + pm.prefab + ".prefab", _map_props[i].gameObject);
                GameObject.Destroy(_map_props[i]);
            }
            _map_props.Clear();
			
			// Indices restart at 1 for each battle, and the creation order below (defender castle,
			// attacker castle, towers, then tents) fixes them; evtTowerDestroyed looks towers up
			// by these indices.
			_unit_idx_seed = 0;

            _state_time = 0.0f;
            _evt_send_time = 0.0f;

            // A replay uses the recorded battle length; a live battle uses the PLUNDER_BATTLE_TIME
            // game value.
            if ( _is_replay == true )
            {
                _battle_time = _replay_start_info.time;
            } else
            {
                _battle_time = DataHelper.instance.getGameValue("PLUNDER_BATTLE_TIME").num;
            }
            _last_map_zoom = OnlineMaps.instance.zoom;
            _last_map_cord = OnlineMaps.instance.position;

            OnlineMaps.instance.zoom = 16;

            var enemyPos = Vector3.zero;

            if (_enemy_info.castle_info != null)
            {
                enemyPos = OnlineMapsTileSetControl.instance.GetWorldPosition(_enemy_info.castle_info.x, _enemy_info.castle_info.y);
            } else if (_enemy_info.npc_info != null)
            {
                enemyPos = OnlineMapsTileSetControl.instance.GetWorldPosition(_enemy_info.npc_info.x, _enemy_info.npc_info.y);
            }
            // The new map center is the geo point under a spot 6.5 units along -x and 182 along +z
            // from the enemy's world position.
            var mc = OnlineMapsTileSetControl.instance.GetCoordsByWorldPosition(enemyPos + new Vector3(-6.5f, 0, 182));
            OnlineMaps.instance.position = mc;
            


            // enemyPos is computed again after the map has been moved and zoomed, and this second
            // value places the battle base.
            if (_enemy_info.castle_info != null)
            {
                enemyPos = OnlineMapsTileSetControl.instance.GetWorldPosition(_enemy_info.castle_info.x, _enemy_info.castle_info.y);
            }
            else if (_enemy_info.npc_info != null)
            {
                enemyPos = OnlineMapsTileSetControl.instance.GetWorldPosition(_enemy_info.npc_info.x, _enemy_info.npc_info.y);
            }
            // The battle base sits 6.5 along -x and 26 along -z from the enemy, and the camera
            // starts on the field center expressed relative to the base.
            _tr_battle_base.position = enemyPos - new Vector3(6.5f, 0, 26);
            
            _cam_world.enabled = _cam_world.is_battle = true;
            _cam_world.Init(Field.instance.field_center + _tr_battle_base.localPosition);


            var path = String.Empty;
			if (_enemy_info.castle_info != null)
			{
                path = DataHelper.instance.getCastlePrefabPath(_enemy_info.castle_info.btid);
            } else if ( _enemy_info.npc_info != null )
            {
                path = DataHelper.instance.getCastlePrefabPath(_enemy_info.npc_info.btid);
            }
            GameObject def_castle_obj = PrefabCacher.instance.InstantiateNow(path);
			def_castle_obj.name = "DefCastle";
			def_castle_obj.SetActive(true);
            def_castle_obj.transform.localScale = new Vector3(1.8f, 1.8f, 1.8f);
            def_castle_obj.transform.rotation = Quaternion.Euler(0f, 0, 0);
            def_castle_obj.transform.SetParent(_tr_battle_base);
            _def_castle = def_castle_obj.AddComponent<ctrlCastle>();
            _def_castle.entity_index = ++_unit_idx_seed;
            _def_castle.prefab_path = path;
			_def_castle.team = (int)EntityTeam.ETV_DEF_CASTLE;
			if (_enemy_info.castle_info != null)
			{
                _def_castle.Initialize(_enemy_info.castle_info.btid);
            } else if ( _enemy_info.npc_info != null )
            {
                _def_castle.Initialize(_enemy_info.npc_info.btid);
            }
            _def_castle.FitTile( Field.instance.GetTile(14, 0) );
            _def_castle.Occupy();

    		_update_entries.Add(_def_castle.entity_index, _def_castle);

    		var col_bean = DataHelper.instance.findBuildingType(BuildType.Castle);
            col_bean.MoveNext();
            path = DataHelper.instance.getCastlePrefabPath(col_bean.Current.btid);
            GameObject atk_castle_obj = PrefabCacher.instance.InstantiateNow(path);
			atk_castle_obj.name = "AtkCastle";
			atk_castle_obj.SetActive(true);
            atk_castle_obj.transform.localScale = new Vector3(1.8f, 1.8f, 1.8f);
            atk_castle_obj.transform.rotation = Quaternion.Euler(0f, 180, 0);
            atk_castle_obj.transform.SetParent(_tr_battle_base);
            _atk_castle = atk_castle_obj.AddComponent<ctrlCastle>();
            _atk_castle.entity_index = ++_unit_idx_seed;
            _atk_castle.prefab_path = path;
			_atk_castle.team = (int)EntityTeam.ETV_ATK;
			_atk_castle.Initialize(col_bean.Current.btid);
            _atk_castle.FitTile( Field.instance.GetTile(14, 28) );
            _atk_castle.Occupy();

    		_update_entries.Add(_atk_castle.entity_index, _atk_castle);

			// When castle_info is null this reads npc_info.
			List<TowerInfo> towers = (_enemy_info.castle_info != null) ? _enemy_info.castle_info.towers : _enemy_info.npc_info.towers;
            // A tower's slot indexes this array, so slots run from 0 to 5; any other value throws
            // IndexOutOfRangeException.
            Tile[] fit_tiles = new Tile[]
            {
                Field.instance.GetTile(20, 7),
                Field.instance.GetTile(15,  7),
                Field.instance.GetTile(10,  7),
                Field.instance.GetTile(20, 12),
                Field.instance.GetTile(15, 12),
                Field.instance.GetTile(10, 12)
            };
			if ( towers != null )
			{
                for (int i = 0; i < towers.Count; ++i)
                {
                    var building_model = DataHelper.instance.getBuildingModel(towers[i].btid);
                    var tower_model = DataHelper.instance.getTowerModel(building_model.functiontid);

                    CreateTower("/prefabs/towers/" + tower_model.prefab + ".prefab", fit_tiles[towers[i].slot], building_model, tower_model);
                }
            }

    		path = "/prefabs/TentGreen.prefab";
            GameObject atk_tent_obj = PrefabCacher.instance.InstantiateNow(path);
			atk_tent_obj.name = "AtkTent";
			atk_tent_obj.SetActive(true);
            atk_tent_obj.transform.localScale = new Vector3(6f, 6f, 6f);
            atk_tent_obj.transform.rotation = Quaternion.Euler(0f, -90, 0);
            atk_tent_obj.transform.SetParent(_tr_battle_base);
            var atk_tent = atk_tent_obj.AddComponent<ctrlTent>();
            atk_tent.entity_index = ++_unit_idx_seed;
            atk_tent.prefab_path = path;
			atk_tent.team = (int)EntityTeam.ETV_ATK_ALLY;
			atk_tent.FitTile(Field.instance.GetTile(29, 20));
            atk_tent.Occupy();

			_update_entries.Add(atk_tent.entity_index, atk_tent);

			path = "/prefabs/TentYellow.prefab";
            GameObject def_tent_obj = PrefabCacher.instance.InstantiateNow(path);
			def_tent_obj.name = "DefTent";
			def_tent_obj.SetActive(true);
            def_tent_obj.transform.localScale = new Vector3(6f, 6f, 6f);
            def_tent_obj.transform.rotation = Quaternion.Euler(0f, 90, 0);
            def_tent_obj.transform.SetParent(_tr_battle_base);
            var def_tent = def_tent_obj.AddComponent<ctrlTent>();
            def_tent.entity_index = ++_unit_idx_seed;
            def_tent.prefab_path = path;
			def_tent.team = (int)EntityTeam.ETV_DEF_ALLY;
			def_tent.FitTile(Field.instance.GetTile(0, 8));
            def_tent.Occupy();

			_update_entries.Add(def_tent.entity_index, def_tent);

			// Defender castle units appear 20 along +z from their castle and line up 30 further
			// on, in three columns at x, x+72 and x-72; attacker positions mirror this along -z
			// from the attacker castle.
			var spawn_pos = def_castle_obj.transform.localPosition;
            spawn_pos.z += 20;
            _troops_pos._def_spawns = spawn_pos;
            spawn_pos.z += 30;
            _troops_pos._def_squads[0] = new Vector3(spawn_pos.x, spawn_pos.y, spawn_pos.z);
            _troops_pos._def_squads[1] = new Vector3(spawn_pos.x + 72, spawn_pos.y, spawn_pos.z);
            _troops_pos._def_squads[2] = new Vector3(spawn_pos.x - 72, spawn_pos.y, spawn_pos.z);

            // The defender tent spawns 15 along +x and lines up 20 further; the attacker tent uses
            // the same distances along -x.
            spawn_pos = def_tent_obj.transform.localPosition;
            spawn_pos.x += 15;
            _troops_pos._def_ally_spawns = spawn_pos;
            spawn_pos.x += 20;
            _troops_pos._def_ally_squads = spawn_pos;



            spawn_pos = atk_castle_obj.transform.localPosition;
            spawn_pos.z -= 20;
            _troops_pos._atk_spawns = spawn_pos;
            spawn_pos.z -= 30;
            _troops_pos._atk_squads[0] = new Vector3(spawn_pos.x, spawn_pos.y, spawn_pos.z);
            _troops_pos._atk_squads[1] = new Vector3(spawn_pos.x + 72, spawn_pos.y, spawn_pos.z);
            _troops_pos._atk_squads[2] = new Vector3(spawn_pos.x - 72, spawn_pos.y, spawn_pos.z);

            spawn_pos = atk_tent_obj.transform.localPosition;
            spawn_pos.x -= 15;
            _troops_pos._atk_ally_spawns = spawn_pos;
            spawn_pos.x -= 20;
            _troops_pos._atk_ally_squads = spawn_pos;

            // No squad is open on any side when the battle starts, and squad indices restart at 0.
            _cur_force_squad = null;
            _force_squad_idx = 0;
            _cur_enemy_squad = null;
            _enemy_squad_idx = 0;
            _atk_ally_squad_idx = 0;
            _cur_atk_ally_squad = null;
            _def_ally_squad_idx = 0;
            _cur_def_ally_squad = null;
        }

		/// <summary>
		/// Towers belong to the defender castle team and take the next entity index in the order
		/// the tower list is read.
		/// </summary>
		protected void CreateTower(string prefab, Tile fit_tile, BuildingModel building_model, TowerModel tower_model)
		{
            GameObject tower_obj = PrefabCacher.instance.InstantiateNow(prefab);
			tower_obj.SetActive(true);
            tower_obj.transform.localScale = Vector3.one;
            tower_obj.transform.rotation = Quaternion.Euler(0f, 0, 0);
            tower_obj.transform.SetParent(_tr_battle_base);
            var tower = tower_obj.AddComponent<ctrlTower>();
            tower.entity_index = ++_unit_idx_seed;
            tower.prefab_path = prefab;
			tower.team = (int)EntityTeam.ETV_DEF_CASTLE;
			tower.Initialize(building_model, tower_model);
            tower.FitTile(fit_tile);
            tower.Occupy();

			_update_entries.Add(tower.entity_index, tower);
		}

        /// <summary>
        /// Joins the pending events' JSON with commas, the list form OnReadyReplay wraps in
        /// brackets, sends it against the defender's pcode or as an NPC event, and empties the
        /// queue; if neither enemy info is set, the events are dropped unsent. In a replay it
        /// returns at once; otherwise it always restarts the 5 s timer Update counts down to call
        /// it again.
        /// </summary>
        public void SendNow()
        {
            if (_is_replay == true)
            {
                return;
            }

            if (_battle_events.Count > 0)
            {
                var send_data = string.Empty;
                for (int i = 0; i < _battle_events.Count; ++i)
                {
                    if (send_data.Length > 0)
                        send_data += ",";

                    send_data += _battle_events[i].ToJSON();
                }

                if ( _enemy_info.castle_info != null )
                {
                    MonoSingleton<NetHelper>.instance.RequestPlunderEvent(_enemy_info.castle_info.pcode, send_data);
                } else if ( _enemy_info.npc_info != null )
                {
                    MonoSingleton<NetHelper>.instance.RequestPlunderNPCEvent(send_data);
                }

                _battle_events.Clear();
            }

            _evt_send_time = 5.0f;
        }

        /// <summary>
        /// In a replay it restores the recorded time and drops the start event, which OnReadyReplay
        /// has already applied. In a live battle it sends a revenge request when str_revenge is
        /// set, builds the attacker's data from the player and the battle UI's starting resources,
        /// queues an evtBTStart against a player castle or an evtBTNPCStart against an NPC, and
        /// sends it at once.
        /// </summary>
        public void OnStartBattle()
        {
            _world_state = WorldState.OnBattle;
            _state_time = 0.0f;
            _result_required = false;

            if ( _is_replay == true )
            {
                _battle_time = _replay_start_info.time;
                _battle_events.RemoveAt(0);
            } else {

                if (_str_revenge.Length > 0)
                {
                    MonoSingleton<NetHelper>.instance.RequestPlunderRevenge(_enemy_info.castle_info.pcode, _str_revenge);
                }

                _battle_time = DataHelper.instance.getGameValue("PLUNDER_BATTLE_TIME").num;

                CastlerInfo info = new CastlerInfo();
                info.pcode = DataHelper.playerCode;
                info.alias = DataHelper.playerAlias;
                info.level = DataHelper.instance.level;
                info.btid = _atk_castle.btid;
                info.x = DataHelper.instance.castle_pos.x;
                info.y = DataHelper.instance.castle_pos.y;
                info.gold = uiBattle.instance.ori_gold;
                info.food = uiBattle.instance.ori_food;
                info.tactic = uiBattle.instance.ori_tactic;
                info.rankpoint = DataHelper.instance.rankpoint;
                info.max_gold = uiBattle.instance.max_gold;
                info.max_food = uiBattle.instance.max_food;
                info.max_tactic = uiBattle.instance.max_tactic;
                info.forces = _forces;
                

                if (_enemy_info.castle_info != null)
                {
                    evtBTStart evt = new evtBTStart();
                    evt.time = _battle_time;
                    evt.revenge = (_str_revenge.Length > 0) ? 1 : 0;
                    evt.defenser = _enemy_info.castle_info;
                    evt.attacker = info;

                    AddEvent(evt);

                } else if ( _enemy_info.npc_info != null )
                {
                    evtBTNPCStart evt = new evtBTNPCStart();
                    evt.time = _battle_time;
                    evt.npc = _enemy_info.npc_info;
                    evt.attacker = info;

                    AddEvent(evt);
                }

                SendNow();
            }
        }

        /// <summary>
        /// Goes straight to EndBattle, skipping Ending and its result UI, stops automatic sending
        /// and reports the cancel for castle plunders only; NPC battles send nothing here.
        /// </summary>
        public void OnCancelBattle()
        {
            _world_state = WorldState.EndBattle;
            _state_time = 0.0f;

            _evt_send_time = 0.0f;
            if (_enemy_info.castle_info != null)
            {
                MonoSingleton<NetHelper>.instance.RequestPlunderCancel(_enemy_info.castle_info.pcode);
            }
        }

        /// <summary>
        /// Spawns one attacker ally unit per call from the front of _allies; it does nothing
        /// outside OnBattle, during the spawn cooldown, with no allies left, or in a replay. The
        /// first unit of a squad opens it with a start event, and the very first ally squad
        /// triggers the arrival UI. The spawn is logged with the real unit tid, which
        /// evtSpawnTroops expects for allies.
        /// </summary>
        public void OnSpawnAllySquad()
        {
            if ( _world_state != WorldState.OnBattle || _cur_spawn_delay > 0.0f || _allies.Count <= 0 || _is_replay == true )
            {
                return;
            }

            _result_required = true;
            SoundHelper.instance.PlayOneShot("enterunit");

            if ( _cur_atk_ally_squad == null )
            {
                if (_atk_ally_squad_idx == 0)
                {
                    uiBattle.instance.AtkAllyArrived();
                }

                _cur_atk_ally_squad = new Squad();
                _cur_atk_ally_squad.squad_idx = _atk_ally_squad_idx++;

                _prepare_squads.Add(_cur_atk_ally_squad);

                evtBTSquadStart evt = new evtBTSquadStart();
                evt.time = _battle_time;
                evt.sidx = _cur_atk_ally_squad.squad_idx;
				evt.team = (int)EntityTeam.ETV_ATK_ALLY;

				AddEvent(evt);
            }

            var fi = _allies[0];
            var path = DataHelper.instance.getUnitPrefabPath(fi.model, fi.ubase_tid, (int)EntityTeam.ETV_ATK_ALLY);
            GameObject unit_obj = PrefabCacher.instance.InstantiateNow(path);

			unit_obj.SetActive(true);
            unit_obj.transform.SetParent(_tr_battle_base);
            var attrib_model = DataHelper.instance.getUnitAttribModel(fi.ubase_tid);

            var unit = unit_obj.AddComponent<ctrlUnit>();
            unit.entity_index = ++_unit_idx_seed;
            unit.prefab_path = path;
			unit.team = (int)EntityTeam.ETV_ATK_ALLY;
			unit.Initialize(fi.ubase_tid, fi.model.tid);
            unit.local_position = _troops_pos._atk_ally_spawns;
            unit.target_pos = getLinePosition(attrib_model, (int)EntityTeam.ETV_ATK_ALLY);
			unit.unit_state = ctrlUnit.UnitState.LineUp;
            _cur_atk_ally_squad.entries.Add(unit.entity_index);
            _update_entries.Add(unit.entity_index, unit);


            evtBTSpawn spEvt = new evtBTSpawn();
            spEvt.time = _battle_time;
            spEvt.utid = fi.ureal_tid;
			spEvt.team = (int)EntityTeam.ETV_ATK_ALLY;
			spEvt.eidx = unit.entity_index;
            spEvt.sidx = _cur_atk_ally_squad.squad_idx;

            AddEvent(spEvt);

            // remain equals ucount only for the first unit taken from an entry, so the queue is
            // flushed once per entry, right after that unit's events are queued and before the
            // count drops.
            if (fi.remain == fi.ucount)
            {
                SendNow();
            }

            --fi.remain;

            bool bEndSquad = false;
            if (fi.remain <= 0)
            {
                // An emptied entry is removed; the squad stays open only if the next entry has the
                // same base tid, which sorting by base tid makes possible.
                _allies.RemoveAt(0);
                bEndSquad = true;
                if ( _allies.Count > 0 && _allies[0].ubase_tid == fi.ubase_tid )
                {
                    bEndSquad = false;
                }
            }
            
            // Example: with spwcapacity 2 the squad closes at its 5th unit (5 × 2 = 10); with
            // capacity 10 every unit forms its own squad.
            if ( bEndSquad == true || _cur_atk_ally_squad.entries.Count * attrib_model.spwcapacity >= 10 )
            {
                evtBTSquadEnd evtse = new evtBTSquadEnd();
                evtse.time = _battle_time;
                evtse.sidx = _cur_atk_ally_squad.squad_idx;
				evtse.team = (int)EntityTeam.ETV_ATK_ALLY;
				AddEvent(evtse);

                _cur_atk_ally_squad = null;
                // After an ally squad closes the player waits 0.9 s (3 × 0.3) before any next
                // spawn; between units it is 0.1 s.
                _cur_spawn_delay = _max_spawn_delay = SPAWN_SQUAD_DELAY * 3;
            } else
            {
                _cur_spawn_delay = _max_spawn_delay = SPAWN_UNIT_DELAY;
            }

            // The first attacker spawn of the battle wakes the defender: castle troops start on
            // the next frame because the state timer is 0, and defender allies follow after a
            // random 4.5 to 9 s.
            if ( _enemy_info.active == false )
            {
                _enemy_info.active = true;
                _enemy_info.unit_idx = 0;
                _state_time = 0;
                _enemy_info.ally_time = UnityEngine.Random.Range(4.5f, 9.0f);
            }

        }

        /// <summary>
        /// Closes the open ally squad before it is full; it needs at least one unit in it and then
        /// applies the 0.9 s squad cooldown.
        /// </summary>
        public void OnEndSpawnAllySquad()
        {
            if (_cur_atk_ally_squad == null || _cur_atk_ally_squad.entries.Count <= 0)
                return;

            evtBTSquadEnd evt = new evtBTSquadEnd();
            evt.time = _battle_time;
            evt.sidx = _cur_atk_ally_squad.squad_idx;
			evt.team = (int)EntityTeam.ETV_ATK_ALLY;
			AddEvent(evt);


            _cur_atk_ally_squad = null;
            _cur_spawn_delay = _max_spawn_delay = SPAWN_SQUAD_DELAY * 3;
        }

        /// <summary>
        /// Spawns one unit of the given force per call, under the same gates as the ally spawn
        /// except that it needs info.remain above 0. It logs the base tid, which evtSpawnTroops
        /// maps back to the real tid through the start event's forces; it closes a squad only at
        /// the size limit, not when a type runs out, and its squad cooldown is 0.3 s.
        /// </summary>
        public void OnSpawnForceSquad(ForceInfo info)
        {
            if (_world_state != WorldState.OnBattle || _cur_spawn_delay > 0.0f || info.remain <= 0 || _is_replay == true)
            {
                return;
            }

            _result_required = true;
            SoundHelper.instance.PlayOneShot("enterunit");

            if (_cur_force_squad == null)
            {
                _cur_force_squad = new Squad();
                _cur_force_squad.squad_idx = _force_squad_idx++;

                _prepare_squads.Add(_cur_force_squad);

                evtBTSquadStart evt = new evtBTSquadStart();
                evt.time = _battle_time;
                evt.sidx = _cur_force_squad.squad_idx;
				evt.team = (int)EntityTeam.ETV_ATK;
				AddEvent(evt);
            }

            var path = DataHelper.instance.getUnitPrefabPath(info.model, info.ubase_tid, (int)EntityTeam.ETV_ATK);
            GameObject unit_obj = PrefabCacher.instance.InstantiateNow(path);
			unit_obj.SetActive(true);
            unit_obj.transform.SetParent(_tr_battle_base);
            var attrib_model = DataHelper.instance.getUnitAttribModel(info.ubase_tid);

            var unit = unit_obj.AddComponent<ctrlUnit>();
            unit.entity_index = ++_unit_idx_seed;
            unit.prefab_path = path;
			unit.team = (int)EntityTeam.ETV_ATK;
			unit.Initialize(info.ubase_tid, info.model.tid);
            unit.local_position = _troops_pos._atk_spawns;
            unit.target_pos = getLinePosition(attrib_model, (int)EntityTeam.ETV_ATK);
			unit.unit_state = ctrlUnit.UnitState.LineUp;
            _cur_force_squad.entries.Add(unit.entity_index);
            _update_entries.Add(unit.entity_index, unit);

            evtBTSpawn evtsp = new evtBTSpawn();
            evtsp.time = _battle_time;
            evtsp.utid = info.ubase_tid;
			evtsp.team = (int)EntityTeam.ETV_ATK;
			evtsp.eidx = unit.entity_index;
            evtsp.sidx = _cur_force_squad.squad_idx;
			AddEvent(evtsp);

            if (info.remain == info.ucount)
            {
                SendNow();
            }

            --info.remain;

            // Switching to another force while a squad is open adds to the same squad, and the
            // size test multiplies the entry count by the capacity of the unit just spawned.
            if (_cur_force_squad.entries.Count * attrib_model.spwcapacity >= 10 )
            {
                evtBTSquadEnd evtse = new evtBTSquadEnd();
                evtse.time = _battle_time;
                evtse.sidx = _cur_force_squad.squad_idx;
				evtse.team = (int)EntityTeam.ETV_ATK;
				AddEvent(evtse);

                _cur_force_squad = null;
                _cur_spawn_delay = _max_spawn_delay = SPAWN_SQUAD_DELAY;
            }
            else
            {
                _cur_spawn_delay = _max_spawn_delay = SPAWN_UNIT_DELAY;
            }

            if ( _enemy_info.active == false )
            {
                _enemy_info.active = true;
                _enemy_info.unit_idx = 0;
                _state_time = 0;
                _enemy_info.ally_time = UnityEngine.Random.Range(4.5f, 9.0f);
            }
        }

        /// <summary>
        /// Closes the open force squad before it is full; it needs at least one unit in it and
        /// applies the 0.3 s squad cooldown.
        /// </summary>
        public void OnEndSpawnForceSquad()
        {
            if (_cur_force_squad == null || _cur_force_squad.entries.Count <= 0)
                return;

            evtBTSquadEnd evt = new evtBTSquadEnd();
            evt.time = _battle_time;
            evt.sidx = _cur_force_squad.squad_idx;
			evt.team = (int)EntityTeam.ETV_ATK;
			AddEvent(evt);

            _cur_force_squad = null;
            _cur_spawn_delay = _max_spawn_delay = SPAWN_SQUAD_DELAY;
        }

        /// <summary>
        /// Fires up to three bullets, one for each nonzero function tid of the attack model that
        /// resolves to a bullet model. Bullets take the attacker's team, have index -1 and live in
        /// _update_effects.
        /// </summary>
        public void CreateBullet(ctrlEntityBase attacker, UnitAttackModel attack_model, int attack_power, ctrlEntityBase target, int tgt_type)
        {
            if (attacker == null || attack_model == null || target == null)
                return;

            int[] bullet_ids = new int[] { attack_model.function1tid, attack_model.function2tid, attack_model.function3tid };
            for (int i = 0; i < bullet_ids.Length; ++i)
            {
                if (bullet_ids[i] == 0)
                    continue;

                var bm = DataHelper.instance.getBulletModel(bullet_ids[i]);
                if (bm == null)
                {
                    continue;
                }

                var path = "/prefabs/bullets/" + bm.prefab + ".prefab";
                GameObject bullet_obj = PrefabCacher.instance.InstantiateNow(path);
                bullet_obj.SetActive(true);
                bullet_obj.transform.SetParent(_tr_battle_base);
                var bullet = bullet_obj.AddComponent<ctrlBullet>();
                bullet.entity_index = -1;
                bullet.prefab_path = path;
                bullet.team = attacker.team;
                bullet.Initialize(attacker, bm, attack_power, target, tgt_type);

                _update_effects.Add(bullet);
            }
        }

        /// <summary>
        /// Adopts an entity created elsewhere into the battle base and the effect list, so Update
        /// ticks it and releases it when it reports Destroy.
        /// </summary>
        public void AddUpdateEffect(ctrlEntityBase entity)
        {
            entity.transform.SetParent(_tr_battle_base);

            _update_effects.Add(entity);
        }

        /// <summary>
        /// target_pos is a local position under the battle base, not a world position.
        /// </summary>
        public void CreateDamageEffect(string prefab, Vector3 target_pos, Quaternion rot)
        {
            var path = "/prefabs/damages/" + prefab + ".prefab";
            GameObject eff_obj = PrefabCacher.instance.InstantiateNow(path);
            eff_obj.SetActive(true);
            eff_obj.transform.SetParent(_tr_battle_base);
            eff_obj.transform.localPosition = target_pos;
            eff_obj.transform.rotation = rot;

            var ctrl_effect = eff_obj.AddComponent<ctrlEffect>();
            ctrl_effect.entity_index = -1;
            ctrl_effect.prefab_path = path;

            _update_effects.Add(ctrl_effect);
        }

        /// <summary>
        /// Takes rect.position as the rectangle's center, grows the rectangle by the radius on
        /// every side and tests whether the circle's center lies inside, so the grown box has
        /// square corners. Example: a 10×10 rect at (0, 0) with radius 2 accepts centers with x and
        /// y from -7 to 7, including (6.5, 6.5), which is 2.12 from the nearest corner.
        /// </summary>
        public static bool CircleVsRectCollision(Vector2 center1, float radius, Rect rect)
        {
            float test_x = rect.position.x - radius - rect.width * 0.5f;
            float test_y = rect.position.y - radius - rect.height * 0.5f;
            float right_y = rect.position.y + radius + rect.height * 0.5f;
            float right_x = rect.position.x + radius + rect.width * 0.5f;
            if (test_x <= center1.x && center1.x <= right_x && test_y <= center1.y && center1.y <= right_y)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Lists the entities a damage model hits and calls Hit on each with (int)(atk_power ×
        /// damagerate). includetype bits add the attacker and the hitter directly; with the Enemies
        /// bit it also searches live attackable entities, where the Allies bit lets in those that
        /// are not enemies of team and the Player bit those that are, then filters by target type
        /// and by the range shape. Example: power 35 at rate 1.5 deals 52.
        /// </summary>
        public void AdjustDamage(UnitDamageModel damage_model, int atk_power, ctrlEntityBase attacker, ctrlEntityBase hitter, int team, int tgt_type, Vector3 hit_pos, Vector3 hit_dir, bool create_eff = true)
        {
            var att_lst = new List<ctrlEntityBase>();

            // The attacker and the hitter are added without the duplicate check the search uses,
            // so one entity that is both is hit twice.
            if ( attacker != null && (damage_model.includetype & (int)IncludeType.Attacker) == (int)IncludeType.Attacker )
            {
                att_lst.Add(attacker);
            }

            if ( hitter != null && (damage_model.includetype & (int)IncludeType.Hitter) == (int)IncludeType.Hitter )
            {
                att_lst.Add(hitter);
            }

            if ((damage_model.includetype & (int)IncludeType.Enemies) == (int)IncludeType.Enemies)
            {
                bool includeAllies = (damage_model.includetype & (int)IncludeType.Allies) == (int)IncludeType.Allies;
                bool includePlayer = (damage_model.includetype & (int)IncludeType.Player) == (int)IncludeType.Player;

                bool target_isCaslte = (tgt_type & (int)TargetType.Castle) == (int)TargetType.Castle;
                bool target_isGround = (tgt_type & (int)TargetType.Ground) == (int)TargetType.Ground;
                bool target_isAir = (tgt_type & (int)TargetType.Air) == (int)TargetType.Air;
                bool target_isHigh = (tgt_type & (int)TargetType.High) == (int)TargetType.High;

                // Together with hit_rot this moves each candidate into a hit frame whose origin is
                // the hit point shifted offsetx along hit_dir and offsety sideways, with hit_dir
                // turned onto +z; the 2D tests then use that frame's x and z.
                var offset = -(hit_pos + hit_dir * damage_model.offsetx + Vector3.Cross(hit_dir, Vector3.up) * damage_model.offsety);
                var hit_rot = Quaternion.Inverse(Quaternion.LookRotation(hit_dir));
                // The box is built with width sizey and height sizex, and its origin is taken as
                // its centre by the tests below. Overlaps takes a Rect's position as its corner, so
                // hit_box is the same box placed by its corner.
                Rect hit_rt = new Rect(Vector2.zero, new Vector2(damage_model.sizey, damage_model.sizex));
                Rect hit_box = new Rect(-damage_model.sizey * 0.5f, -damage_model.sizex * 0.5f, damage_model.sizey, damage_model.sizex);

                var it = _update_entries.Values.GetEnumerator();
                while ( it.MoveNext() )
                {
                    ctrlEntityBase ctrl = it.Current;
                    if (ctrl.is_dead == true || ctrl.isAttackable() == false )
                        continue;

                    if (includeAllies == false && ctrl.isEnemy(team) == false )
                        continue;

                    if (includePlayer == false && ctrl.isEnemy(team) == true)
                        continue;

                    if (att_lst.Contains(ctrl))
                        continue;

                    // 해당 타겟 타입인지.
                    if (target_isCaslte == false
                        && (ctrl.battle_type == BattleType.Castle || ctrl.battle_type == BattleType.Tower))
                        continue;

                    // The High bit governs entities that move Under.
                    if (target_isGround == false
                        && ctrl.move_type == MoveType.Ground)
                        continue;

                    if (target_isAir == false
                        && ctrl.move_type == MoveType.Air)
                        continue;

                    if (target_isHigh == false
                        && ctrl.move_type == MoveType.Under)
                        continue;


                    var ctrl_pos = (hit_rot * (ctrl.local_position + offset));
                    switch ((RangeType)damage_model.rangetype)
                    {
                        case RangeType.Box:
                            switch ( ctrl.battle_type )
                            {
                                // Castles are treated as 52×52 squares and towers as 26×26 round
                                // their positions. Units are circles of their own radius.
                                case BattleType.Castle: if (new Rect(ctrl_pos.x - 26, ctrl_pos.z - 26, 52, 52).Overlaps(hit_box) == false) continue; break;
                                case BattleType.Tower: if (new Rect(ctrl_pos.x - 13, ctrl_pos.z - 13, 26, 26).Overlaps(hit_box) == false) continue; break;
                                case BattleType.Unit: if (CircleVsRectCollision(new Vector2(ctrl_pos.x, ctrl_pos.z), ctrl.radius, hit_rt) == false) continue; break;
                                default: continue;
                            }
                            break;
                        // sizex is the radius and sizey the full cone angle in radians, measured
                        // from the hit frame's +x axis: a target passes when the angle between +x
                        // and its direction is at most sizey/2. Example: sizey π accepts every
                        // direction with x ≥ 0. Castles and towers use their square grown by the
                        // radius for the distance part and their center for the angle part.
                        case RangeType.Circle:
                            switch (ctrl.battle_type)
                            {
                                case BattleType.Castle:
                                    if (CircleVsRectCollision(Vector2.zero, damage_model.sizex, new Rect(new Vector2(ctrl_pos.x, ctrl_pos.z), new Vector2(52, 52))) == false)
                                        continue;

                                    var castle_pos = new Vector2(ctrl_pos.x, ctrl_pos.z);
                                    castle_pos.Normalize();

                                    if ( Mathf.Acos(Vector2.Dot(new Vector2(1, 0), castle_pos)) > damage_model.sizey * 0.5f )
                                        continue;

                                    break;
                                case BattleType.Tower:
                                    if (CircleVsRectCollision(Vector2.zero, damage_model.sizex, new Rect(new Vector2(ctrl_pos.x, ctrl_pos.z), new Vector2(26, 26))) == false)
                                        continue;

                                    var tower_pos = new Vector2(ctrl_pos.x, ctrl_pos.z);
                                    tower_pos.Normalize();

                                    if (Mathf.Acos(Vector2.Dot(new Vector2(1, 0), tower_pos)) > damage_model.sizey * 0.5f)
                                        continue;

                                    break;
                                case BattleType.Unit:
                                    var pos = new Vector2(ctrl_pos.x, ctrl_pos.z);
                                    if ( damage_model.sizex < pos.magnitude )
                                    {
                                        continue;
                                    }

                                    pos.Normalize();
                                    if (Mathf.Acos(Vector2.Dot(new Vector2(1,0), pos)) > damage_model.sizey * 0.5f )
                                    {
                                        continue;
                                    }
                                    break;
                                default: continue;
                            }
                            break;

                    }

                    att_lst.Add(ctrl);
                }
            }

            // The damage effect is placed at hit_pos as a local position, with no rotation.
            if (create_eff && damage_model.prefab.Length > 0)
            {
                CreateDamageEffect(damage_model.prefab, hit_pos, Quaternion.identity);
            }

            int damage = (int)(atk_power * damage_model.damagerate);
            for (int i = 0; i < att_lst.Count; ++i)
            {
                att_lst[i].Hit( damage );
            }
        }

        /// <summary>
        /// Releases every battle entity and effect and empties the battle lists, including events
        /// not yet sent. If the world was not in Normal it also restores the map camera, the saved
        /// zoom and center, and reloads map castles; that part is skipped when OnReady* is called
        /// from the map.
        /// </summary>
        public void OnClearBattle()
        {
            var it = _update_entries.GetEnumerator();
            while ( it.MoveNext() )
            {
                it.Current.Value.Release();
            }
            _update_entries.Clear();

            for (int i = 0; i < _update_effects.Count; ++i)
            {
                _update_effects[i].Release();
            }
            _update_effects.Clear();

			_prepare_squads.Clear();

			_battle_events.Clear();

			if (_world_state != WorldState.Normal)
            {
                _world_state = WorldState.Normal;
                _cam_world.enabled = _cam_world.is_battle = false;

				_cam_world.transform.position = _tr_cam_world_normal.position;
				_cam_world.transform.rotation = _tr_cam_world_normal.rotation;

				// The state is already back to Normal here, which OnChangeZoom requires before it
				// requests castles.
				OnlineMaps.instance.zoom = _last_map_zoom;
                OnlineMaps.instance.position = _last_map_cord;

                OnChangeZoom();
            }
        }

        /// <summary>
        /// Every frame: in Normal it polls the location and routes touches to props and castles; in
        /// OnBattle or Ending it plays due replay events, counts down the spawn cooldown, releases
        /// ready squads, ticks entities and effects, checks the end and sends events every 5 s.
        /// UpdateWorldState then runs in every state.
        /// </summary>
        protected void Update()
        {
            float elapsed = Time.deltaTime;

            // Normal
            if (_world_state == WorldState.Normal)
            {
                AdjustGPSPos(elapsed);

                // Exactly one touch means pressed: a hit then gets Down, a hit with any other
                // touch count, zero included, gets Up(true), and a miss gets Up(false).
                bool down_one = uiGameCamera.GetTouchCount() == 1;

                for (int i = 0; i < _map_props.Count; ++i)
                {
                    if (_map_props[i] == null)
                        continue;

                    if (_map_props[i].HitTest() == true)
                    {
                        if (down_one == true)
                            _map_props[i].Down();
                        else
                            _map_props[i].Up(true);
                    }
                    else
                    {
                        _map_props[i].Up(false);
                    }
                }

                var it = _map_castles.GetEnumerator();
                while (it.MoveNext())
                {
                    if (it.Current.Value == null)
                        continue;

                    ctrlMapCastle ctrl = it.Current.Value;
                    if (ctrl.HitTest() == true)
                    {
                        if (down_one == true)
                            ctrl.Down();
                        else
                            ctrl.Up(true);
                    }
                    else
                        ctrl.Up(false);
                }
            }

            // Battle
            if ((_world_state == WorldState.OnBattle || _world_state == WorldState.Ending) )
            {
                // Replay events due at the current battle_time are played before anything is
                // ticked.
                if ( _is_replay == true )
                {
                    ProcessEvents();
                }

                // spawn delay
                if (_cur_spawn_delay > 0.0f)
                {
                    _cur_spawn_delay -= elapsed;
                    if (_cur_spawn_delay < 0.0f)
                    {
                        _cur_spawn_delay = 0.0f;
                    }
                }

                // check squad
                for ( var sqr_cnt = _prepare_squads.Count - 1; sqr_cnt >= 0; --sqr_cnt )
                {
                    bool cmpl = true;

                    var sqr = _prepare_squads[sqr_cnt];
                    for ( int i = 0; i < sqr.entries.Count; ++i )
                    {
                        var us = ((ctrlUnit)_update_entries[sqr.entries[i]]).unit_state;
                        if ( us == ctrlUnit.UnitState.LineUp || us == ctrlUnit.UnitState.None )
                        {
                            cmpl = false;
                            break;
                        }
                    }

                    if (cmpl == true)
                    {
                        for (int i = 0; i < sqr.entries.Count; ++i)
                        {
                            var unit = (ctrlUnit)_update_entries[sqr.entries[i]];
                            if (unit.unit_state == ctrlUnit.UnitState.Ready)
                            {
                                unit.unit_state = ctrlUnit.UnitState.Rush;
                            }
                        }
                        _prepare_squads.RemoveAt(sqr_cnt);
                        SoundHelper.instance.PlayOneShot("readysquad", true);
                    }
                }

                // Entities reporting Destroy are released at once but removed after the loop,
                // since the dictionary cannot change during enumeration. attacker_cnt counts
                // living units of the attacker and attacker-ally teams, including units still
                // lining up, for CheckEndBattle.
                int attacker_cnt = 0;
                List<int> remove_list = new List<int>();
                var it = _update_entries.GetEnumerator();
                while ( it.MoveNext() )
                {
                    ctrlEntityBase ctrl = it.Current.Value;
                    if ( ctrl.UpdateEntity(elapsed) == ctrlEntityBase.UpdateResult.Destroy )
                    {
                        ctrl.Release();
                        remove_list.Add(it.Current.Key);
                    } else if ( ctrl.is_dead == false && ctrl.battle_type == BattleType.Unit )
                    {
                        if ( ctrl.team == (int)EntityTeam.ETV_ATK || ctrl.team == (int)EntityTeam.ETV_ATK_ALLY )
                        {
                            ++attacker_cnt;
                        }
                    }
                }

                for ( int i = 0; i < remove_list.Count; ++i )
                {
                    _update_entries.Remove(remove_list[i]);
                }

                // Walks backward so RemoveAt keeps the indices still to visit valid.
                for (int i = _update_effects.Count - 1; i >= 0; --i)
                {
                    if (_update_effects[i].UpdateEntity(elapsed) == ctrlEntityBase.UpdateResult.Destroy)
                    {
                        _update_effects[i].Release();
                        _update_effects.RemoveAt(i);
                    }
                }

                CheckEndBattle(elapsed, attacker_cnt);

                if (_evt_send_time > 0.0f)
                {
                    _evt_send_time -= elapsed;
                    if ( _evt_send_time <= 0.0f )
                    {
                        SendNow();
                    }
                }
            }

            UpdateWorldState(elapsed);
        }

        /// <summary>
        /// In a replay nothing is queued, so calls such as OnTroopsDead during playback leave alone
        /// the same list ProcessEvents is consuming.
        /// </summary>
        public void AddEvent(evtBattleBase evt)
        {
            if ( _is_replay == true )
            {
                return;
            }

            _battle_events.Add(evt);
        }

        /// <summary>
        /// Only deaths on the defender castle team lower remaining troop HP, by the unit's full max
        /// HP and clamped at 0; deaths on every team are logged.
        /// </summary>
        public void OnTroopsDead(int entity_index, int team, int max_hp)
        {
			if ( team == (int)EntityTeam.ETV_DEF_CASTLE)
			{
                _enemy_info.remain_troops_hp -= max_hp;
                if ( _enemy_info.remain_troops_hp < 0 )
                {
                    _enemy_info.remain_troops_hp = 0;
                }
            }
            

            evtBTTroopsDead evt = new evtBTTroopsDead();
            evt.time = _battle_time;
            evt.eidx = entity_index;

            AddEvent(evt);
        }

        /// <summary>
        /// Lowers the defender castle's remaining HP, clamped at 0 so the castle rate never goes
        /// past 1.
        /// </summary>
        public void OnEnemyCastleHit(int entity_index, int damage)
        {
            _enemy_info.remain_castle_hp -= damage;
            if (_enemy_info.remain_castle_hp < 0)
                _enemy_info.remain_castle_hp = 0;
        }

        /// <summary>
        /// Clamped at 0 so extra destroy calls cannot push the tower rate above 1.
        /// </summary>
        public void OnEnemyTowerDestroy()
        {
            --_enemy_info.remain_tower_cnt;
            if (_enemy_info.remain_tower_cnt < 0)
                _enemy_info.remain_tower_cnt = 0;
        }


        /// <summary>
        /// The rate weights castle damage 30%, troop losses 40% and destroyed towers 30%; stars
        /// count how many of the three are complete. With no defender troops, troops count as done
        /// only once the castle is; with no towers, towers count as done once the castle or the
        /// troops are. Example: castle at 50%, all troops dead and 1 of 2 towers down give 0.15 +
        /// 0.4 + 0.15 = 0.7 and 1 star.
        /// </summary>
        public void getBattleRate( ref float rate, ref int star )
        {
            float castleRate = (float)(_enemy_info.whole_castle_hp - _enemy_info.remain_castle_hp) / _enemy_info.whole_castle_hp;
            float unitRate = 0.0f;
            if (_enemy_info.whole_troops_hp <= 0)
            {
                unitRate = castleRate >= 1.0f ? 1 : 0;
            }
            else
            {
                unitRate = (float)(_enemy_info.whole_troops_hp - _enemy_info.remain_troops_hp) / _enemy_info.whole_troops_hp;
            }
            float towerRate = 0.0f;
            if (_enemy_info.whole_tower_cnt <= 0)
            {
                towerRate = (castleRate >= 1.0f || unitRate >= 1.0f) ? 1 : 0;
            }
            else
            {
                towerRate = (float)(_enemy_info.whole_tower_cnt - _enemy_info.remain_tower_cnt) / _enemy_info.whole_tower_cnt;
            }
            rate = (castleRate) * 0.3f + (unitRate) * 0.4f + (towerRate) * 0.3f;
            star = (castleRate >= 1.0f ? 1 : 0) + (unitRate >= 1.0f ? 1 : 0) + (towerRate >= 1.0f ? 1 : 0);
        }

        /// <summary>
        /// Counts the timer down only in OnBattle, replays included, but a replay returns before
        /// the end checks and ends through evtEndReplay instead. A live battle ends at time 0, when
        /// either castle is dead, or when no attacker unit is alive and nothing is left to spawn.
        /// </summary>
        protected void CheckEndBattle(float elapsed, int attacker_cnt)
        {
            if (_world_state != WorldState.OnBattle)
            {
                return;
            }

            _battle_time -= elapsed;
            if (_battle_time < 0.0f)
            {
                _battle_time = 0.0f;
            }

            if (_is_replay == true )
            {
                return;
            }

            bool end_battle = (_battle_time <= 0.0f);

            // castle dead
            if (end_battle == false)
            {
                if ( _def_castle.is_dead || _atk_castle.is_dead )
                {
                    end_battle = true;
                }

                // Ends only if every own force has remain 0 and the ally list is empty; otherwise
                // the player can still spawn.
                if ( attacker_cnt <= 0 )
                {
                    bool cmpl = true;
                    for (int i = 0; i < _forces.Count; ++i)
                    {
                        if (_forces[i].remain > 0)
                        {
                            cmpl = false;
                            break;
                        }
                    }
                    if ( cmpl == true)
                    {
                        cmpl = _allies.Count <= 0;
                    }

                    if (cmpl == true)
                    {
                        end_battle = true;
                    }
                }
            }

            if (end_battle == false)
            {
                return;
            }

            // end battle

            // cal battle rate.
            float rate = 0f;
            int star = 0;

            getBattleRate(ref rate, ref star);

            // Castle plunders look up rank points by the rank gap and the player's own rank. A win
            // with positive points is scaled by stars/3, rounded down except that 2 stars round
            // any fraction up, and never drops below 1; a loss uses the lose value truncated.
            // Example: win value 20 gives 14 with 2 stars (13.33 rounded up) and 6 with 1 star.
            if ( _enemy_info.castle_info != null )
            {
                var battle_info = instance.enemy_info;

                int rankpoint = DataHelper.instance.rankpoint;
                RankScoreModel rank_info = DataHelper.instance.getRankScoreModel(rankpoint - battle_info.castle_info.rankpoint, rankpoint);
                float acq_rank = (star > 0) ? rank_info.win : rank_info.lose;
                _acq_rank_point = (int)acq_rank;
                if (star > 0 && acq_rank > 0)
                {
                    acq_rank = acq_rank * star / 3.0f;
                    _acq_rank_point = (int)acq_rank;
                    if (star == 2 && acq_rank - _acq_rank_point > 0)
                        ++_acq_rank_point;
                    if (_acq_rank_point <= 0)
                        _acq_rank_point = 1;
                }
            }
            else
            {
                _acq_rank_point = 0;
            }

            // set result
            var it = _update_entries.GetEnumerator();
            // Each entity is told the outcome: 1 when at least one star was earned, 2 otherwise.
            while ( it.MoveNext() )
            {
                it.Current.Value.OnEndBattle(star > 0 ? 1 : 2);
            }
            
            // UpdateWorldState takes over from Ending, and the end event is flushed to the server
            // at once.
            _world_state = WorldState.Ending;
            _state_time = 0;

            evtBTEnd evt = new evtBTEnd();
            evt.time = _battle_time;
            AddEvent(evt);

            SendNow();
        }

        /// <summary>
        /// Ends the battle at the player's request with the same scoring, outcome and end event as
        /// CheckEndBattle, but only while OnBattle; in any other state it shows a warning and
        /// changes nothing.
        /// </summary>
        public void Retreat()
        {
            if (_world_state != WorldState.OnBattle)
            {
                ui.uiMain.instance.ui_warning.AddMessage(StringHelper.GetContentString("notonbattle"));
                return;
            }

            // cal battle rate.
            float rate = 0f;
            int star = 0;
            
            getBattleRate(ref rate, ref star);

            if (_enemy_info.castle_info != null)
            {
                var battle_info = instance.enemy_info;

                int rankpoint = DataHelper.instance.rankpoint;
                RankScoreModel rank_info = DataHelper.instance.getRankScoreModel(rankpoint - battle_info.castle_info.rankpoint, rankpoint);
                float acq_rank = (star > 0) ? rank_info.win : rank_info.lose;
                _acq_rank_point = (int)acq_rank;
                if (star > 0 && acq_rank > 0)
                {
                    acq_rank = acq_rank * star / 3.0f;
                    _acq_rank_point = (int)acq_rank;
                    if (star == 2 && acq_rank - _acq_rank_point > 0)
                        ++_acq_rank_point;
                    if (_acq_rank_point <= 0)
                        _acq_rank_point = 1;
                }
            }
            else
            {
                _acq_rank_point = 0;
            }


            // set result
            var it = _update_entries.GetEnumerator();
            while (it.MoveNext())
            {
                it.Current.Value.OnEndBattle(star > 0 ? 1 : 2);
            }
            
            _world_state = WorldState.Ending;
            _state_time = 0;

            evtBTEnd evt = new evtBTEnd();
            evt.time = _battle_time;
            AddEvent(evt);

            SendNow();
        }

        /// <summary>
        /// Picks the line-up spot for the unit about to join the side's open squad, from the places
        /// already taken (entries times this unit's spwcapacity); callers ask before adding the
        /// unit, so cnt counts earlier units. Example for castle squads with capacity 1: units 0 to
        /// 4 stand at x offsets 0, -13, +13, -26, +26, and units 5 to 9 repeat them 13 further
        /// along -z; the halvings are integer divisions.
        /// </summary>
        protected Vector3 getLinePosition(UnitAttribModel attrib_model, int team)
        {
            Vector3 squad_pos = Vector3.zero;

            int cnt = 0;
            switch (team)
            {
                case (int)EntityTeam.ETV_ATK:
                    // Attacker and defender castle squads rotate over three columns by squad index
                    // modulo 3 and spread along x.
                    squad_pos = _troops_pos._atk_squads[_cur_force_squad.squad_idx % 3];
                    cnt = _cur_force_squad.entries.Count * attrib_model.spwcapacity;
                    if (cnt >= 5)
                    {
                        squad_pos.z -= 13f;

                        if ((cnt % 2) == 0)
                        {
                            squad_pos.x -= (13f * ((cnt - 4) / 2));
                        }
                        else
                        {
                            squad_pos.x += (13f * ((cnt - 4) / 2));
                        }
                    } else {
                        if ((cnt % 2) == 0)
                        {
                            squad_pos.x += (13f * ((cnt + 1) / 2));
                        }
                        else
                        {
                            squad_pos.x -= (13f * ((cnt + 1) / 2));
                        }
                    }
                    break;
                case (int)EntityTeam.ETV_DEF_CASTLE:
                    squad_pos = _troops_pos._def_squads[_cur_enemy_squad.squad_idx % 3];
                    cnt = _cur_enemy_squad.entries.Count * attrib_model.spwcapacity;

                    if (cnt >= 5)
                    {
                        squad_pos.z -= 13f;

                        if ((cnt % 2) == 0)
                        {
                            squad_pos.x -= (13f * ((cnt - 4) / 2));
                        }
                        else
                        {
                            squad_pos.x += (13f * ((cnt - 4) / 2));
                        }
                    }
                    else
                    {
                        if ((cnt % 2) == 0)
                        {
                            squad_pos.x += (13f * ((cnt + 1) / 2));
                        }
                        else
                        {
                            squad_pos.x -= (13f * ((cnt + 1) / 2));
                        }
                    }
                    break;
                case (int)EntityTeam.ETV_ATK_ALLY:
                    // Ally squads share one point and spread along z, with the second row 13 along
                    // -x.
                    squad_pos = _troops_pos._atk_ally_squads;
                    cnt = _cur_atk_ally_squad.entries.Count * attrib_model.spwcapacity;

                    if (cnt >= 5)
                    {
                        squad_pos.x -= 13f;

                        if ((cnt % 2) == 0)
                        {
                            squad_pos.z -= (13f * ((cnt - 4) / 2));
                        }
                        else
                        {
                            squad_pos.z += (13f * ((cnt - 4) / 2));
                        }
                    }
                    else
                    {
                        if ((cnt % 2) == 0)
                        {
                            squad_pos.z += (13f * ((cnt + 1) / 2));
                        }
                        else
                        {
                            squad_pos.z -= (13f * ((cnt + 1) / 2));
                        }
                    }
                    break;
                case (int)EntityTeam.ETV_DEF_ALLY:
                    squad_pos = _troops_pos._def_ally_squads;
                    cnt = _cur_def_ally_squad.entries.Count * attrib_model.spwcapacity;

                    if (cnt >= 5)
                    {
                        squad_pos.x -= 13f;

                        if ((cnt % 2) == 0)
                        {
                            squad_pos.z -= (13f * ((cnt - 4) / 2));
                        }
                        else
                        {
                            squad_pos.z += (13f * ((cnt - 4) / 2));
                        }
                    }
                    else
                    {
                        if ((cnt % 2) == 0)
                        {
                            squad_pos.z += (13f * ((cnt + 1) / 2));
                        }
                        else
                        {
                            squad_pos.z -= (13f * ((cnt + 1) / 2));
                        }
                    }
                    break;
            }

            return squad_pos;
        }

        /// <summary>
        /// Plays every queued event stamped at or after the current battle_time; since that time
        /// counts down, these are the events due by now. It stops at the first event still ahead,
        /// so the queue must stay in recorded order.
        /// </summary>
        protected void ProcessEvents()
        {
            while ( _battle_events.Count > 0 )
            {
                var evt = _battle_events[0];
                if ( evt.time < _battle_time )
                {
                    break;
                }

                evt.Process();
                _battle_events.RemoveAt(0);
            }
        }

        /// <summary>
        /// Replay counterpart of opening a squad: registers it for line-up release and makes it the
        /// team's open squad; squad 0 of either ally team shows the arrival UI, as in live play.
        /// </summary>
        public void evtStartSquad(int team, int sidx)
        {
            var new_squad = new Squad();
            new_squad.squad_idx = sidx;
            _prepare_squads.Add(new_squad);

			switch (team)
			{
				case (int)EntityTeam.ETV_ATK: _cur_force_squad = new_squad; break;
				case (int)EntityTeam.ETV_DEF_CASTLE: _cur_enemy_squad = new_squad; break;
				case (int)EntityTeam.ETV_ATK_ALLY: _cur_atk_ally_squad = new_squad; if (sidx == 0) { uiBattle.instance.AtkAllyArrived(); } break;
				case (int)EntityTeam.ETV_DEF_ALLY: _cur_def_ally_squad = new_squad; if (sidx == 0) { uiBattle.instance.DefAllyArrived(); } break;
			}
        }

        /// <summary>
        /// Closes the team's open squad; the squad itself stays in _prepare_squads until its units
        /// are ready.
        /// </summary>
        public void evtEndSquad(int team, int sidx)
        {
			switch (team)
			{
				case (int)EntityTeam.ETV_ATK: _cur_force_squad = null; break;
				case (int)EntityTeam.ETV_DEF_CASTLE: _cur_enemy_squad = null; break;
				case (int)EntityTeam.ETV_ATK_ALLY: _cur_atk_ally_squad = null; break;
				case (int)EntityTeam.ETV_DEF_ALLY:_cur_def_ally_squad = null; break;
			}
        }

        /// <summary>
        /// Recreates a recorded spawn under the recorded entity index; the team's squad must
        /// already be open through evtStartSquad. For own and defender troops the event carries a
        /// base tid and the real tid is looked up in the start event's forces, staying 0 if none
        /// matches; for allies it carries the real tid and the base is that tid minus its value
        /// modulo 100, so 30412 gives 30400.
        /// </summary>
        public void evtSpawnTroops(int utid, int team, int eidx, int sidx)
        {
            int real_tid = 0;
			switch (team)
			{
				case (int)EntityTeam.ETV_ATK:
				case (int)EntityTeam.ETV_DEF_CASTLE:
					var castler_info = (team == (int)EntityTeam.ETV_ATK) ? _replay_start_info.attacker : _replay_start_info.defenser;
					for (int i = 0; i < castler_info.forces.Count; ++i)
					{
						if (castler_info.forces[i].ubase_tid == utid)
						{
							real_tid = castler_info.forces[i].ureal_tid;
							break;
						}
					}
					break;
				case (int)EntityTeam.ETV_ATK_ALLY:
				case (int)EntityTeam.ETV_DEF_ALLY:
					real_tid = utid;
					utid = (real_tid - (real_tid % 100));
					break;
			}

            var model = DataHelper.instance.getUnitLevelModel(real_tid);
            var path = DataHelper.instance.getUnitPrefabPath(model, utid, team);
            GameObject unit_obj = PrefabCacher.instance.InstantiateNow(path);
			unit_obj.SetActive(true);
            unit_obj.transform.SetParent(_tr_battle_base);
            var attrib_model = DataHelper.instance.getUnitAttribModel(utid);

            var unit = unit_obj.AddComponent<ctrlUnit>();
            unit.entity_index = eidx;
            unit.prefab_path = path;
            unit.team = team;
            unit.Initialize(utid, real_tid);
            unit.target_pos = getLinePosition(attrib_model, team);
			unit.unit_state = ctrlUnit.UnitState.LineUp;

			switch (team)
			{
				case (int)EntityTeam.ETV_ATK:
                    unit.local_position = _troops_pos._atk_spawns;
                    _cur_force_squad.entries.Add(unit.entity_index);
                    break;
				case (int)EntityTeam.ETV_DEF_CASTLE:
                    unit.local_position = _troops_pos._def_spawns;
                    _cur_enemy_squad.entries.Add(unit.entity_index);
                    break;
				case (int)EntityTeam.ETV_ATK_ALLY:
                    unit.local_position = _troops_pos._atk_ally_spawns;
                    _cur_atk_ally_squad.entries.Add(unit.entity_index);
                    break;
				case (int)EntityTeam.ETV_DEF_ALLY:
                    unit.local_position = _troops_pos._def_ally_spawns;
                    _cur_def_ally_squad.entries.Add(unit.entity_index);
                    break;
			}
            _update_entries.Add(unit.entity_index, unit);

            // The seed follows the recorded indices so that any index generated afterwards
            // continues after them.
            _unit_idx_seed = eidx;
        }

        public void evtTroopsDead(int eidx)
        {
            if (_update_entries.ContainsKey(eidx) == true)
            {
                _update_entries[eidx].evtDie();
            }
        }

		/// <summary>
		/// Any team other than the attacker's is taken to mean the defender castle.
		/// </summary>
		public void evtCastleDestroyed(int team)
		{
			if (team == (int)EntityTeam.ETV_ATK)
			{
                _atk_castle.evtDie();
            } else
            {
                _def_castle.evtDie();
            }
        }

        public void evtTowerDestroyed(int eidx)
        {
            if (_update_entries.ContainsKey(eidx))
            {
                _update_entries[eidx].evtDie();
            }
        }

        /// <summary>
        /// Ends a replay with the outcome from the current totals, but computes no rank points and
        /// queues no end event; effect receives the star count.
        /// </summary>
        public void evtEndReplay()
        {

            float rate = 0f;
            int effect = 0;

            this.getBattleRate(ref rate, ref effect);

            var it = _update_entries.GetEnumerator();
            while (it.MoveNext())
            {
                it.Current.Value.OnEndBattle(effect > 0 ? 1 : 2);
            }

            _world_state = WorldState.Ending;
            _state_time = 0;
        }

        /// <summary>
        /// Spawns the defender castle's troops one at a time in list order, skipping entries whose
        /// ucount is 0, with _state_time as countdown: 0.1 s between units and 0.3 s after a squad
        /// closes. A squad closes at 10 places or when the current entry runs out, so each squad
        /// holds one type. It spends ucount on the defender data itself rather than a separate
        /// remain counter.
        /// </summary>
        protected void ProcessEnemySpawn(float elapsed)
        {
            // When castle_info is null this reads npc_info.
            var ucast = _enemy_info.castle_info != null ? _enemy_info.castle_info.forces : _enemy_info.npc_info.forces;
            if ( _enemy_info.unit_idx >= ucast.Count )
            {
                return;
            }

            _state_time -= elapsed;
            if ( _state_time > 0 )
            {
                return;
            }

            ForceInfo fi = null;
            while ( _enemy_info.unit_idx < ucast.Count )
            {
                fi = ucast[_enemy_info.unit_idx];
                if ( fi.ucount > 0 )
                {
                    break;
                }

                fi = null;
                ++_enemy_info.unit_idx;
            }

            if ( fi == null )
            {
                return;
            }

            if (_cur_enemy_squad == null)
            {
                _cur_enemy_squad = new Squad();
                _cur_enemy_squad.squad_idx = _enemy_squad_idx++;

                _prepare_squads.Add(_cur_enemy_squad);

                evtBTSquadStart evtss = new evtBTSquadStart();
                evtss.time = _battle_time;
                evtss.sidx = _cur_enemy_squad.squad_idx;
				evtss.team = (int)EntityTeam.ETV_DEF_CASTLE;
				AddEvent(evtss);
            }

            --fi.ucount;

            var attrib_model = DataHelper.instance.getUnitAttribModel(fi.ubase_tid);

            var path = DataHelper.instance.getUnitPrefabPath(fi.model, fi.ubase_tid, (int)EntityTeam.ETV_DEF_CASTLE);
			GameObject unit_obj = PrefabCacher.instance.InstantiateNow(path);
			unit_obj.SetActive(true);
            unit_obj.transform.SetParent(_tr_battle_base);

            var unit = unit_obj.AddComponent<ctrlUnit>();
            unit.entity_index = ++_unit_idx_seed;
            unit.prefab_path = path;
			unit.team = (int)EntityTeam.ETV_DEF_CASTLE;
			unit.Initialize(fi.ubase_tid, fi.ureal_tid);
            unit.local_position = _troops_pos._def_spawns;
            unit.target_pos = getLinePosition(attrib_model, (int)EntityTeam.ETV_DEF_CASTLE);
			unit.unit_state = ctrlUnit.UnitState.LineUp;
            _cur_enemy_squad.entries.Add(unit.entity_index);
            _update_entries.Add(unit.entity_index, unit);

            evtBTSpawn evt = new evtBTSpawn();
            evt.time = _battle_time;
            evt.utid = fi.ubase_tid;
			evt.team = (int)EntityTeam.ETV_DEF_CASTLE;
			evt.eidx = unit.entity_index;
            evt.sidx = _cur_enemy_squad.squad_idx;

            AddEvent(evt);

            if ( _cur_enemy_squad.entries.Count * attrib_model.spwcapacity >= 10 || fi.ucount <= 0 )
            {
                evtBTSquadEnd evtse = new evtBTSquadEnd();
                evtse.time = _battle_time;
                evtse.sidx = _cur_enemy_squad.squad_idx;
				evtse.team = (int)EntityTeam.ETV_DEF_CASTLE;
				AddEvent(evtse);

                _cur_enemy_squad = null;
                _state_time = SPAWN_SQUAD_DELAY;

                if ( fi.ucount <= 0 )
                {
                    ++_enemy_info.unit_idx;
                }
            } else
            {
                _state_time = SPAWN_UNIT_DELAY;
            }
        }

        /// <summary>
        /// Spawns a player castle's defender allies, one unit per call from the front of the list
        /// once ally_time has run out; NPC battles skip this since castle_info is null. Entries are
        /// removed as they empty, and a squad closes when the base type changes or at 10 places,
        /// followed by a 0.9 s pause.
        /// </summary>
        protected void ProcessEnemyAllySpawn(float elapsed)
        {
            if (_enemy_info.castle_info == null || _enemy_info.active == false)
                return;

            var allies = _enemy_info.castle_info.allies;
            if (allies == null || allies.Count <= 0)
                return;

            _enemy_info.ally_time -= elapsed;
            if (_enemy_info.ally_time > 0)
            {
                return;
            }

            var fi = allies[0];

            if (_cur_def_ally_squad == null)
            {
                if (_def_ally_squad_idx == 0)
                {
                    uiBattle.instance.DefAllyArrived();
                }

                _cur_def_ally_squad = new Squad();
                _cur_def_ally_squad.squad_idx = _def_ally_squad_idx++;

                _prepare_squads.Add(_cur_def_ally_squad);

                evtBTSquadStart evtss = new evtBTSquadStart();
                evtss.time = _battle_time;
                evtss.sidx = _cur_def_ally_squad.squad_idx;
				evtss.team = (int)EntityTeam.ETV_DEF_ALLY;
				AddEvent(evtss);
            }

            --fi.ucount;
            bool bEndSquad = false;

            if (fi.ucount <= 0)
            {
                allies.RemoveAt(0);
                bEndSquad = true;
                if (allies.Count > 0 && allies[0].ubase_tid == fi.ubase_tid)
                {
                    bEndSquad = false;
                }
            }

            var attrib_model = DataHelper.instance.getUnitAttribModel(fi.ubase_tid);

            var path = DataHelper.instance.getUnitPrefabPath(fi.model, fi.ubase_tid, (int)EntityTeam.ETV_DEF_ALLY);
			GameObject unit_obj = PrefabCacher.instance.InstantiateNow(path);
			unit_obj.SetActive(true);
            unit_obj.transform.SetParent(_tr_battle_base);

            var unit = unit_obj.AddComponent<ctrlUnit>();
            unit.entity_index = ++_unit_idx_seed;
            unit.prefab_path = path;
			unit.team = (int)EntityTeam.ETV_DEF_ALLY;
			unit.Initialize(fi.ubase_tid, fi.ureal_tid);
            unit.local_position = _troops_pos._def_ally_spawns;
            unit.target_pos = getLinePosition(attrib_model, (int)EntityTeam.ETV_DEF_ALLY);
			unit.unit_state = ctrlUnit.UnitState.LineUp;
            _cur_def_ally_squad.entries.Add(unit.entity_index);
            _update_entries.Add(unit.entity_index, unit);

            evtBTSpawn evt = new evtBTSpawn();
            evt.time = _battle_time;
            evt.utid = fi.ureal_tid;
			evt.team = (int)EntityTeam.ETV_DEF_ALLY;
			evt.eidx = unit.entity_index;
            evt.sidx = _cur_def_ally_squad.squad_idx;

            AddEvent(evt);

            if (bEndSquad == true || _cur_def_ally_squad.entries.Count * attrib_model.spwcapacity >= 10)
            {
                evtBTSquadEnd evtse = new evtBTSquadEnd();
                evtse.time = _battle_time;
                evtse.sidx = _cur_def_ally_squad.squad_idx;
				evtse.team = (int)EntityTeam.ETV_DEF_ALLY;
				AddEvent(evtse);

                _cur_def_ally_squad = null;
                _enemy_info.ally_time = SPAWN_SQUAD_DELAY * 3;

            }
            else
            {
                _enemy_info.ally_time = SPAWN_UNIT_DELAY;
            }
        }

        /// <summary>
        /// In OnBattle the defender spawns only in live battles and only after the attacker's first
        /// spawn. In Ending the result UI opens after 3 s if the player spawned anything, else at
        /// once; either way the state then moves to EndBattle, so the UI is opened once.
        /// </summary>
        protected void UpdateWorldState(float elapsed)
        {
            switch ( _world_state )
            {
                case WorldState.OnBattle:
                    if (_is_replay == true || _enemy_info.active == false )
                    {
                        break;
                    }

                    ProcessEnemySpawn(elapsed);
                    ProcessEnemyAllySpawn(elapsed);
                    break;
                case WorldState.Ending:
                    if ( _result_required == true )
                    {
                        _state_time += elapsed;
                        if (_state_time >= 3.0f)
                        {
                            uiBattle.instance.OnEndBattle();

                            _world_state = WorldState.EndBattle;
                            _state_time = 0.0f;
                        }
                    } else
                    {
                        uiBattle.instance.OnEndBattle();

                        _world_state = WorldState.EndBattle;
                        _state_time = 0.0f;
                    }
                    break;
            }
        }

        /// <summary>
        /// Normal is the map view; ReadyBattle sets EnterBattle, OnStartBattle sets OnBattle, a
        /// decided fight sets Ending, and EndBattle follows once the result UI has opened or the
        /// battle was cancelled.
        /// </summary>
        public enum WorldState
        {
            None,
            Normal,
            EnterBattle,
            OnBattle,
            Ending,
            EndBattle
        }
    }
}
