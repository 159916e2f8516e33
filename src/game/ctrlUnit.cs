/*
 * A battlefield unit run by a deferred state machine. Callers request a state through unit_state,
 * which only records _next_state. UpdateEntity then applies the switch, runs OnEnterState, and
 * advances the current state. It returns Destroy once the death countdown ends. Unity's Update
 * runs alongside it for per-frame visuals and motion: turning toward _dest_look, walking to
 * target_pos in LineUp, and steering in Rush with neighbour repulsion and wall sliding. Attacks
 * cycle Attack → Attacking → Attack, and the animation events "hit" and "end" deliver damage and
 * re-arm the cycle. Initialize loads stats and an HP bar; Release undoes the tile and HP bar
 * registration.
 */
using UnityEngine;
using System.Collections.Generic;
using misc;

namespace game
{
    public class ctrlUnit : ctrlEntityBase
    {
        /// <summary>
        /// The declaration order matters. isAttackable treats Idle up to but not including Dead as
        /// targetable, and the unit_state setter treats Dead through Lose as terminal. Reordering
        /// members changes both ranges.
        /// </summary>
        public enum UnitState
        {
            None,
            LineUp,
            Ready,
            Idle,
            Rush,
            Attack,
            Attacking,
            Dead,
            Victory,
            Lose,
        }

        public int base_tid {get{return _base_tid;}}
#region PROTECTED
        protected const float HP_BAR_WIDTH = 50f;
        protected const float HP_BAR_HEIGHT = 4f;
        /// <summary>
        /// RotateTowards takes this as degrees per second, scaled by frame time in Update.
        /// </summary>
        protected const float LOOK_SPEED = 40.6f;
        protected Animator _animator;
        /// <summary>
        /// These are the previous, current and requested states. A request stays in _next_state
        /// until the next UpdateEntity applies it.
        /// </summary>
        [SerializeField] protected UnitState _last_state = UnitState.None;
        [SerializeField] protected UnitState _unit_state = UnitState.None;
        [SerializeField] protected UnitState _next_state = UnitState.None;
        /// <summary>
        /// This value is shared between states. In Dead it is the 2-second removal countdown; in
        /// Attack and Attacking it is the remaining attack cooldown.
        /// </summary>
        [SerializeField] protected float _state_time = 0f;

        [SerializeField] protected float _radius = 6.5f;
        [SerializeField] protected float _height = 13f;
        protected Tile _curr_tile = null;
        protected int _team = 0;

        /// <summary>
        /// This is written into the animator's MoveSpeed during LineUp, and Update reads that same
        /// animator value back as the walking speed.
        /// </summary>
        protected float _spawn_mvspeed = 30f;
        protected float _atk_range = 1f;
        protected float _atk_speed = 2f;
        protected int _atk_power = 10;
        protected ctrlEntityBase _atk_target = null;
        protected List<UnitAttackModel> _attack_model = null;
        protected UnitAttackModel _curr_attack_model = null;
        protected Transform _tr_fire = null;

        protected int _move_type = 0;
        protected float _move_speed = 0f;
        protected int _target_type = 0;
        /// <summary>
        /// This counts down in UpdateUnitState and is reset to _target_stay_time on each attack or
        /// arrival in range. When it reaches 0 during Rush, the target is chosen again.
        /// </summary>
        protected float _target_stay_remain = 0f;
        protected float _target_stay_time = 0f;

        [SerializeField] protected int _cur_hp = 0;
        protected int _max_hp = 100;
        protected HPBar _hp_bar = null;

        protected int _base_tid = 0;

        protected string _type_name = string.Empty;

        protected Quaternion _curr_look = Quaternion.identity;
        protected Quaternion _dest_look = Quaternion.identity;
        protected Vector3 _target_pos = Vector3.zero;
        /// <summary>
        /// This is a frame-style counter set to 15 when calcWalls pushes the unit along a wall and
        /// decremented on each calcWalls call. While it is positive, other units skip this one in
        /// calcRepulsion.
        /// </summary>
        protected int _in_edge = 0;
#endregion

        public override int team {
            get {return _team;}
            set {_team = value;}
        }
        public override float atk_range { get {return _atk_range;} }
        public override float radius { get {return _radius;} }
        public override float height { get {return _height;} }
        public override bool is_dead { get {return _cur_hp <= 0;} }
        public override BattleType battle_type { get {return BattleType.Unit;} }
        public override MoveType move_type { get {return (MoveType)_move_type;} }
        /// <summary>
        /// This is true only in Idle, Rush, Attack and Attacking. Units lining up, ready, dead or
        /// in an end-of-battle state cannot be chosen as targets.
        /// </summary>
        public override bool isAttackable() {return (UnitState.Idle <= unit_state && unit_state < UnitState.Dead );}
        /// <summary>
        /// Returns the point on this unit's circle that faces the attacker. For example, with this
        /// unit at (0,0,0), the attacker at (10,0,0) and a radius of 6.5, the result is (6.5,0,0).
        /// If the positions coincide, the normalized direction is zero and local_position is
        /// returned.
        /// </summary>
        public override Vector3 getBattlePosition(Vector3 atker_pos)
        {
            Vector3 dir =  atker_pos - local_position;
            dir.Normalize();
            return local_position + dir * radius;
        }

        public Vector3 target_pos {
            get {return _target_pos;}
            set {_target_pos = value;}
        }
        public UnitState unit_state {
            get {return _unit_state;}
            set {
                // Once Dead, Victory or Lose is pending, every later request is ignored, including
                // a switch between those three. The check reads _next_state, so it also applies
                // before the pending state has been entered.
                if ((UnitState.Dead <= _next_state && _next_state <= UnitState.Lose)) return;
                _next_state = value;
            }
        }

        public Quaternion dest_look {
            get {return _dest_look;}
            set {_dest_look = value;}
        }


        /// <summary>
        /// Aims along the found objFire child when there is one; otherwise it uses the base
        /// behaviour.
        /// </summary>
        public override Quaternion getFireDirection(Vector3 start, Vector3 end)
        {
            if (_tr_fire == null) {
                return base.getFireDirection(start, end);
            }
            
            return _tr_fire.rotation;
        }
        public override Vector3 getFirePosition(Vector3 atk_dir)
        {
            if (_tr_fire == null) {
                return base.getFirePosition(atk_dir);
            }

            // The offset is taken relative to the parent so that it is in the same space as
            // local_position.
            return _tr_fire.position - transform.parent.position;
        }

        /// <summary>
        /// The setter keeps tile membership in step with position. When the Field tile under the
        /// new position changes, the unit leaves the old tile and joins the new one, and a null
        /// tile means it belongs to none. calcRepulsion finds neighbours through this membership.
        /// </summary>
        public override Vector3 local_position {
            get {return transform.localPosition;}
            set {
                transform.localPosition = value;
                Tile tile = Field.instance.GetTile(local_position);
                if (_curr_tile != tile) {
                    if (_curr_tile != null) _curr_tile.DelUnit(this);
                    _curr_tile = tile;
                    if (_curr_tile != null) _curr_tile.AddUnit(this);
                }
            }
        }

        /// <summary>
        /// Caches the animator and does a breadth-first search of the hierarchy for the first
        /// descendant named objFire. Each queued transform's children are compared, and children
        /// that have children of their own are queued. The loop stops as soon as one is found or
        /// the queue empties.
        /// </summary>
        protected virtual void Awake()
        {
            _animator = gameObject.GetComponent<Animator>();

            List<Transform> tr_list = new List<Transform>();
            tr_list.Add(transform);

            while (tr_list.Count > 0 && _tr_fire==null) {
                Transform tr = tr_list[0];
                for (int i=0; i<tr.childCount; ++i) {
                    Transform tr_child = tr.GetChild(i);
                    if (tr_child.name.CompareTo("objFire") == 0) {
                        _tr_fire = tr_child;
                        break;
                    }

                    if (tr_child.childCount > 0) {
                        tr_list.Add(tr_child);
                    }
                }

                tr_list.RemoveAt(0);
            }
        }

        /// <summary>
        /// Teams 1 and 3 are opposed to teams 2 and 4. Any other team value, including 0, is the
        /// enemy of nobody.
        /// </summary>
        public override bool isEnemy(int team)
        {
            switch (_team) {
                case 1:
                case 3: {
                    if (team == 2 ||
                        team == 4) return true;
                } break;
                case 2:
                case 4: {
                    if (team == 1 ||
                        team == 3) return true;
                } break;
            }
            return false;
        }

        /// <summary>
        /// Resets all state and loads data in a chain. Attributes come from basetid, the level from
        /// realtid, and the status from the level's stattid.
        /// </summary>
        public void Initialize(int basetid, int realtid)
        {
            _base_tid = basetid;

            _last_state = UnitState.None;
            _unit_state = UnitState.None;
            _next_state = UnitState.None;
            _state_time = 0f;
            _curr_look = Quaternion.identity;
            _dest_look = Quaternion.identity;
            _curr_tile = null;
            _target_pos = Vector3.zero;
            _atk_target = null;
            
            UnitAttribModel tn_attrib = MonoSingleton<DataHelper>.instance.getUnitAttribModel(_base_tid);
            UnitLevelModel tn_level = MonoSingleton<DataHelper>.instance.getUnitLevelModel(realtid);
            UnitStatusModel tn_status = MonoSingleton<DataHelper>.instance.getUnitStatusModel(tn_level.stattid);

            _type_name = ((TroopsType)tn_attrib.type).ToString();
            _radius = tn_attrib.radius;
            _height = tn_attrib.height;
            _attack_model = MonoSingleton<DataHelper>.instance.getUnitAttackModel( tn_attrib.attackgid );
            _atk_range = tn_attrib.attackrange;
            _atk_speed = tn_status.atkspeed;
            _atk_power = tn_status.atk;
            // Team 1 gets the enemy castle's attack buff added. For example, atk 10 with atkbuff
            // 0.2 gives 10 + RoundToInt(2) = 12. team therefore needs to be set before this call,
            // as it also does for the HP bar.
            if (team == 1) {    // left_hand & atk_team
                if (ctrlWorld.instance.enemy_info.castle_info != null) {
                    _atk_power += Mathf.RoundToInt(_atk_power * ctrlWorld.instance.enemy_info.castle_info.atkbuff);
                }
            }

            _move_speed = tn_status.mvspeed;
            _move_type = tn_attrib.movetype;
            _target_type = tn_attrib.targettype;
            _target_stay_time = tn_attrib.tgtstaytime;
            _target_stay_remain = 0f;

            GameObject obj = PrefabCacher.instance.InstantiateNow("/prefabs/HPBar.prefab");
            obj.transform.SetParent(transform);
            // Dividing by the unit's own y scale offsets the child's local position so the bar
            // ends up _height above the unit in parent space. For example, a height of 13 with
            // scale 2 gives 6.5 locally.
            obj.transform.localPosition = new Vector3(0f, _height/transform.localScale.y, 0f);
            obj.transform.localScale = new Vector3(HP_BAR_WIDTH, HP_BAR_HEIGHT, 1f);
            _hp_bar = obj.GetComponent<HPBar>();
            // The unit starts at full health, and the bar starts hidden.
            _hp_bar.cur_hp = _cur_hp = _max_hp = tn_status.hp;
            _hp_bar.max_hp = _cur_hp;
            _hp_bar.team = team;
            _hp_bar.Show(false);
        }
        /// <summary>
        /// Returns the HP bar to the prefab cache and leaves the current tile before the base
        /// release. It then destroys this component only, not the GameObject.
        /// </summary>
        public override void Release()
        {
            if (_hp_bar != null) PrefabCacher.instance.ReleaseInstance("/prefabs/HPBar.prefab", _hp_bar.gameObject);

            if (_curr_tile != null) {
                _curr_tile.DelUnit(this);
                _curr_tile = null;
            }
            
            base.Release();
            
            Destroy(this);
        }

        /// <summary>
        /// Takes a direction, not a point. It snaps the transform and both stored looks, so Update
        /// performs no gradual turn afterwards.
        /// </summary>
        public void LookAt(Vector3 look_at)
        {
            transform.rotation = _curr_look = _dest_look = Quaternion.LookRotation(look_at);
        }

        /// <summary>
        /// At most one pending transition is applied per call. A state requested inside
        /// UpdateUnitState takes effect on the following call.
        /// </summary>
        public override UpdateResult UpdateEntity(float elapsed)
        {
            if (_unit_state != _next_state) {
                OnExitState(_unit_state, _next_state);
                _last_state = _unit_state;
                _unit_state = _next_state;
                OnEnterState(_unit_state, _last_state);
            }

            return UpdateUnitState(elapsed);
        }

        /// <summary>
        /// Runs every frame independently of UpdateEntity. Movement speed comes from the animator's
        /// MoveSpeed value, which the state logic sets.
        /// </summary>
        protected void Update()
        {
            float elapsed = Time.deltaTime;
            float movespped = _animator.GetFloat("MoveSpeed");

            if (_dest_look != _curr_look) {
                // Turns by at most LOOK_SPEED × elapsed degrees per frame toward _dest_look.
                transform.rotation = _curr_look = Quaternion.RotateTowards(_curr_look, _dest_look, elapsed*LOOK_SPEED);
            }

            switch (unit_state) {
                case UnitState.LineUp: {
                    Vector3 dir = target_pos - local_position;
                    float dist = dir.magnitude;
                    if (dist > 0f) {
                        dir.Normalize();
                        LookAt(dir);

                        float move = movespped * elapsed;
                        // Snaps onto the target instead of overshooting. For example, a speed of
                        // 30 over 0.05 s moves 1.5, so a remaining distance of 1 snaps. This exact
                        // placement is what lets UpdateUnitState see a distance of 0.
                        if (move >= dist) {
                            local_position = target_pos;
                        } else {
                            Vector3 temp = local_position;
                            temp += dir * move;
                            local_position = temp;
                        }
                    }
                } break;
                case UnitState.Rush: {
                    UpdateRushMove(elapsed);
                } break;
            }
        }

        /// <summary>
        /// Runs once right after a transition. Entering Attack fires the first attack immediately.
        /// </summary>
        protected void OnEnterState(UnitState curr_state, UnitState last_state)
        {
            switch (curr_state) {
                case UnitState.LineUp: {
                SoundHelper.instance.PlayOneShot("spawn"+_type_name);
                } break;
                case UnitState.Attack: {
                    Attack();
                } break;
                case UnitState.Dead: {
                    SoundHelper.instance.PlayOneShot("die"+_type_name);
                    _animator.SetTrigger("Die");
                    // The unit leaves its tile at death so that repulsion and tile queries stop
                    // seeing it. The world is told of the loss with the unit's max HP.
                    _state_time = 2f;
                    if (_curr_tile != null) {
                        _curr_tile.DelUnit(this);
                        _curr_tile = null;
                    }

                    ctrlWorld.instance.OnTroopsDead(_entity_index, _team, _max_hp);
                } break;
                case UnitState.Idle: {
                    _animator.SetFloat("MoveSpeed", 0f);
                } break;
                case UnitState.Victory: {
                    SoundHelper.instance.PlayOneShot("win"+_type_name);
                    _animator.SetFloat("MoveSpeed", 0f);
                    _animator.SetTrigger("Victory");
                } break;
                case UnitState.Lose: {
                    SoundHelper.instance.PlayOneShot("lose"+_type_name);
                    _animator.SetFloat("MoveSpeed", 0f);
                } break;
            }
        }
        protected void OnExitState(UnitState curr_state, UnitState next_state)
        {
        }

        /// <summary>
        /// The stay timer is clamped at 0 here before the per-state logic runs.
        /// </summary>
        protected UpdateResult UpdateUnitState(float elapsed)
        {
            _target_stay_remain -= elapsed;
            if (_target_stay_remain < 0f) _target_stay_remain = 0f;

            switch (unit_state) {
                case UnitState.LineUp: {
                    float dist = (target_pos - local_position).magnitude;
                    // Arrival relies on Update having snapped exactly onto target_pos. The unit
                    // then stops animating, requests Ready, and pre-turns toward the nearest
                    // target if one exists.
                    if (dist <= 0f) {
                        _animator.SetFloat("MoveSpeed", 0f);
                        // Ready has no case in this method, so the unit waits in it until some
                        // other state is requested.
                        unit_state = UnitState.Ready;

                        SelectTarget();
                        if (_atk_target != null) {
                            Vector3 dir = _atk_target.local_position - local_position;
                            dir.Normalize();
                            _dest_look = Quaternion.LookRotation(dir);
                        }
                    } else {
                        _animator.SetFloat("MoveSpeed", _spawn_mvspeed);
                    }
                } break;
                // An idle unit searches on each update and starts rushing as soon as any valid
                // target exists.
                case UnitState.Idle: {
                    SelectTarget();
                    if (_atk_target != null) {
                        unit_state = UnitState.Rush;
                    }
                } break;

                case UnitState.Rush: {
                    UpdateRush(elapsed);
                } break;
                case UnitState.Attack: {
                    UpdateAttack(elapsed);
                } break;
                case UnitState.Attacking: {
                    UpdateAttacking(elapsed);
                } break;
                // The 2-second countdown set on entering Dead. When it expires, the world is told
                // to remove the unit.
                case UnitState.Dead: {
                    _state_time -= elapsed;
                    if (_state_time <= 0f) {
                        return UpdateResult.Destroy;
                    }
                } break;
            }
            
            return UpdateResult.Continue;
        }


        /// <summary>
        /// Picks the nearest entity that is alive and attackable and that passes the _target_type
        /// bit flags. The bits are 1 friend, 2 enemy, 4 castle or tower, 8 ground, 16 air and 32
        /// under. For example, 2|8 = 10 gives enemy ground units only, with castles and towers
        /// excluded. On equal distances the first one found is kept.
        /// </summary>
        protected virtual void SelectTarget()
        {
            float near_dist = -1f;
            ctrlEntityBase near_entity = null;

            bool atk_castle = ((_target_type & 4)==4);
            bool atk_enemy = ((_target_type & 2)==2);
            bool atk_friend = ((_target_type & 1)==1);
            bool atk_ground = ((_target_type & 8)==8);
            bool atk_air = ((_target_type & 16)==16);
            bool atk_under = ((_target_type & 32)==32);

            Dictionary<int, ctrlEntityBase>.Enumerator iter = ctrlWorld.instance.it_whole_entities;
            while (iter.MoveNext()) {
                    ctrlEntityBase entity = iter.Current.Value;

                    if (entity.is_dead) continue;
                    if (!entity.isAttackable()) continue;

                    if (!atk_enemy && entity.isEnemy(_team)) continue;
                    if (!atk_friend && !entity.isEnemy(_team)) continue;

                    if (!atk_castle && (entity.battle_type == BattleType.Castle || entity.battle_type == BattleType.Tower)) continue;

                    // An entity whose move type is not Ground, Air or Under is never chosen.
                    switch (entity.move_type) {
                        case MoveType.Ground: {
                            if (!atk_ground) continue;
                        } break;
                        case MoveType.Air: {
                            if (!atk_air) continue;
                        } break;
                        case MoveType.Under: {
                            if (!atk_under) continue;
                        } break;
                        default: {
                            continue;
                        }
                    }

                    float dist = (local_position - entity.local_position).magnitude;
                    if (near_entity == null || dist < near_dist) {
                        near_dist = dist;
                        near_entity = entity;
                    }
            }

            // On success, the approach point moves to the edge of the target facing this unit.
            // With no target, _target_pos keeps its old value.
            _atk_target = near_entity;
            if (_atk_target == null) return;
            _target_pos = _atk_target.getBattlePosition(local_position);
        }

        /// <summary>
        /// Checks occupied tiles in a 5×5 block around the unit for a wall that the next step would
        /// hit. The wall is taken as a rect at the occupant's position with side size×13. Returns
        /// true only when this method has already moved the unit along the wall, so the caller must
        /// skip its own move. Only the first blocking wall found is handled.
        /// </summary>
        protected bool calcWalls(Vector3 dest_dir, float move_speed, float elapsed)
        {
            if (_in_edge > 0) _in_edge--;

            // A unit with no tile cannot be blocked.
            if (_curr_tile == null) return false;

            Vector3 pos = local_position;
            Vector3 delta = pos + dest_dir * move_speed * elapsed;

            for (int i=_curr_tile.x-2; i<=_curr_tile.x+2; ++i)
            for (int j=_curr_tile.y-2; j<=_curr_tile.y+2; ++j) {
                Tile tile = Field.instance.GetTile(i, j);
                if (tile == null) continue;

                if (tile.occupied == null) continue;
                if (tile.occupied.is_dead) continue;
                int size = tile.occupied.size;
                Vector3 wall_pos = tile.occupied.local_position;
                Rect wall_rect = new Rect(new Vector2(wall_pos.x, wall_pos.z), new Vector2(size*13, size*13));

                if (!ctrlWorld.CircleVsRectCollision(new Vector2(delta.x, delta.z), _radius, wall_rect))
                    continue;

                {
                    Vector3 wall_dir = tile.occupied.local_position - delta;
                    wall_dir.y = 0f;
                    wall_dir.Normalize();
                    // Walls that lie behind the direction of travel are ignored, so a unit
                    // touching a wall can still move away from it.
                    if (Vector3.Dot(wall_dir, dest_dir) <= 0f) continue;
                }

                _in_edge = 15;
                // The step is replaced with the nearest point on the wall's edge.
                delta = tile.occupied.calcNearEdgePoint(delta, _radius);

                Vector3 delta_dir = delta - pos;
                float delta_dist = delta_dir.magnitude;
                delta_dir.Normalize();
                // Time not spent reaching the edge is used to head toward the wall corner nearest
                // the path to _target_pos. For example, a speed of 30 over 0.1 s is a step of 3.
                // If the edge point is 1 away, the remaining time is 0.1 − 1/30 ≈ 0.067 s, which
                // gives 2 units toward the corner.
                if (delta_dist < move_speed*elapsed) {
                    float remain_time = elapsed - delta_dist/move_speed;
                    if (remain_time > 0) {
                        Vector3 apex_point = tile.occupied.calcNearApexPoint(delta, _target_pos, _radius);
                        dest_dir = apex_point - delta;
                        if (dest_dir != Vector3.zero) {
                            dest_dir.Normalize();
                            Vector3 new_pos = delta + dest_dir*remain_time*move_speed;
                            dest_dir = new_pos - delta;
                            if (dest_dir != Vector3.zero) {
                                dest_dir.Normalize();
                                this.dest_look = Quaternion.LookRotation(dest_dir);
                            }
                            delta = new_pos;
                        }
                    }
                } else {
                    // The edge point is farther than one step, so the move is capped at one step
                    // in its direction.
                    delta = pos + delta_dir*move_speed*elapsed;
                }

                local_position = delta;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Bends the move direction away from overlapping same-layer neighbours that are also
        /// rushing. Each overlap pushes by its depth. For example, two radii of 6.5 at a distance
        /// of 10 overlap by 3 and add −dir×3. The desired direction is then added and the sum
        /// normalized.
        /// </summary>
        protected Vector3 calcRepulsion(Vector3 dest_dir)
        {
            if (_curr_tile == null) return dest_dir;

            Vector3 ret = Vector3.zero;
            Vector3 pos = local_position;
            
            for (int i=_curr_tile.x-2; i<=_curr_tile.x+2; ++i)
            for (int j=_curr_tile.y-2; j<=_curr_tile.y+2; ++j) {
                Tile tile = Field.instance.GetTile(i, j);
                if (tile == null) continue;

                List<ctrlUnit> units = tile.units;
                for (int u=0; u<units.Count; ++u) {
                    ctrlUnit unit = units[u];
                    if (unit == this) continue;
                    // Units currently sliding on a wall exert no push.
                    if (unit._in_edge > 0) continue;
                    if (unit.unit_state != UnitState.Rush || unit.is_dead) continue;
                    // Air units neither push nor are pushed.
                    if (move_type == MoveType.Air || unit.move_type == MoveType.Air) continue;
                    if (move_type != unit.move_type) continue;   // Only same move type (ground/under) can repulise each other.
                    
                    // Only different team or same tid can repulse.
                    if (team == unit.team && this._base_tid != unit._base_tid) continue;

                    Vector3 dir = unit.local_position - pos;
                    dir.y = 0f;

                    float dist = dir.magnitude;
                    dir.Normalize();

                    if (dist < (this._radius + unit._radius)) {
                        // Only neighbours ahead of the desired direction push; those behind are
                        // ignored.
                        if (Vector3.Dot(dir, dest_dir) <= 0f) continue;

                        ret += -dir * (this._radius + unit._radius - dist);
                    }
                }
            }

            ret += dest_dir;
            // If the push exactly cancels the desired direction, the unpushed direction is used.
            if (ret == Vector3.zero) ret = dest_dir;

            ret.Normalize();

            return ret;
        }

        /// <summary>
        /// This is the decision half of Rush; the movement half is UpdateRushMove, called from
        /// Update. It picks a target again when the current one is gone, dead or unattackable, or
        /// when the stay timer has run out. Because the timer is 0 on first entering Rush, the
        /// first call always selects. It drops to Idle if nothing is found.
        /// </summary>
        protected void UpdateRush(float elapsed)
        {
            if (_atk_target == null || _atk_target.is_dead || !_atk_target.isAttackable() || _target_stay_remain <= 0f) {
                SelectTarget();
                if (_atk_target == null) {
                    unit_state = UnitState.Idle;
                    return;
                }
            }

            Vector3 dist_vec = _target_pos - local_position;
            float dist = dist_vec.magnitude;

            // The unit is in reach once the approach point is within its own radius plus its
            // attack range.
            if (dist <= (radius + atk_range)) {
                unit_state = UnitState.Attack;
                _target_stay_remain = _target_stay_time;
            }
        }

        /// <summary>
        /// Steps toward _target_pos each frame at _move_speed. It stops the run animation when in
        /// reach. Repulsion is applied before the wall check, and a handled wall collision replaces
        /// the normal step and the look update.
        /// </summary>
        protected void UpdateRushMove(float elapsed)
        {
            if (_atk_target == null) return;

            Vector3 origin_pos = local_position;
            Vector3 target_pos = _target_pos;
            Vector3 move_dir = Vector3.zero;

            move_dir = target_pos - origin_pos;
            float dist = move_dir.magnitude;
            if (dist <= (radius + atk_range)) {
                _animator.SetFloat("MoveSpeed", 0f);
                return;
            } else {
                _animator.SetFloat("MoveSpeed", _move_speed);
            }
            
            move_dir.Normalize();
            move_dir = calcRepulsion(move_dir);

            if (calcWalls(move_dir, _move_speed, elapsed)) return;

            // Snaps onto the approach point rather than overshooting it.
            if (dist < elapsed * _move_speed) {
                local_position = target_pos;
            } else {
                local_position = local_position + move_dir * elapsed * _move_speed;
            }

            dest_look = Quaternion.LookRotation(move_dir);
        }

        /// <summary>
        /// Only runs the cooldown down while the attack animation plays. The "end" frame event
        /// moves the unit back to Attack.
        /// </summary>
        protected void UpdateAttacking(float elapsed)
        {
            _state_time -= elapsed;
            if (_state_time < 0f) _state_time = 0f;
        }

        /// <summary>
        /// Retries Attack on each update once the cooldown has elapsed.
        /// </summary>
        protected void UpdateAttack(float elapsed)
        {
            _state_time -= elapsed;
            if (_state_time <= 0f) {
                Attack();
            }
        }

        /// <summary>
        /// Called both on entering Attack and from UpdateAttack. A dead or missing target sends the
        /// unit back to Rush. A remaining cooldown makes this a no-op until it expires.
        /// </summary>
        protected void Attack()
        {
            if (_atk_target == null || _atk_target.is_dead) {
                unit_state = UnitState.Rush;
                return;
            }

            if (_state_time > 0) return;

            _target_pos = _atk_target.getBattlePosition(local_position);
            Vector3 dist_vec = _target_pos - local_position;
            float dist = dist_vec.magnitude;
            dist_vec.Normalize();
            _dest_look = Quaternion.LookRotation(dist_vec);

            // Coming straight from Rush, the unit attacks even if the target has since moved out
            // of reach. From any other state, being out of reach sends it back to Rush.
            if (_last_state != UnitState.Rush &&  dist > (radius + atk_range)) {
                unit_state = UnitState.Rush;
                return;
            }

            transform.rotation = _curr_look = _dest_look;
            // The cooldown is the inverse of attack speed. For example, an atk_speed of 2 gives
            // 0.5 s between swings, and the animation is sped up by the same factor.
            _state_time = 1f/_atk_speed;
            _animator.SetFloat("AttackSpeed", _atk_speed);
            _target_stay_remain = _target_stay_time;

            // Chooses one attack model at random, since Random.Range with integers excludes the
            // upper bound. This expects at least one model to have been loaded by Initialize.
            _curr_attack_model = _attack_model[ Random.Range(0, _attack_model.Count) ];
            _animator.SetTrigger(_curr_attack_model.trigger);
            unit_state = UnitState.Attacking;
        }

        /// <summary>
        /// Receives animation events from the attack clips. "hit" delivers the attack and "end"
        /// returns the unit to Attack for the next swing.
        /// </summary>
        protected void OnFrameEvent(AnimationEvent e)
        {
            switch (e.stringParameter) {
                case "hit": {
                    if (is_dead) break;
                    if (_atk_target == null) break;
                    if (_curr_attack_model == null) break;
                    
                    Vector3 atk_direction = (_atk_target.local_position - local_position).normalized;

                    if (_curr_attack_model.effect.Length > 0) {
                        Vector3 emit_pos = getFirePosition(atk_direction);
                        // The effect is spawned at ground height at the fire position.
                        emit_pos.y = 0f;
                        ctrlWorld.instance.CreateDamageEffect(_curr_attack_model.effect, emit_pos, Quaternion.identity);
                    }

                    SoundHelper.instance.PlayOneShot("atk"+_type_name);

                    switch ((AttackType)_curr_attack_model.functiontype) {
                        case AttackType.Melee: {
                            // Melee
                            int[] func_tids = new int[] {_curr_attack_model.function1tid, _curr_attack_model.function2tid, _curr_attack_model.function3tid};
                            for (int i=0; i<func_tids.Length; ++i) {
                                if (func_tids[i] == 0) continue;
                                UnitDamageModel tn_damage = MonoSingleton<DataHelper>.instance.getDamageModel(func_tids[i]);
                                if (tn_damage == null) continue;

                                ctrlWorld.instance.AdjustDamage(tn_damage, _atk_power, this, _atk_target, _team,
                                                                _target_type, _atk_target.getBattlePosition(local_position), atk_direction,
                                                                true);
                            }
                            SoundHelper.instance.PlayOneShot("hit"+_type_name);
                        } break;
                        case AttackType.Bullet: {
                            // For bullets, no damage is applied here; the created bullet carries
                            // the attack power and target.
                            ctrlWorld.instance.CreateBullet(this, _curr_attack_model, _atk_power, _atk_target, _target_type);
                        } break;
                    }
                } break;
                case "end": {
                    // The wait trigger is set even for a dead unit, before the death check.
                    _animator.SetTrigger("WaitEnd");
                    if (is_dead) break;

                    if (unit_state == UnitState.Attacking) {
                        unit_state = UnitState.Attack;
                    }
                } break;
            }
        }

        /// <summary>
        /// atk_power is a signed HP change: negative damages and positive heals, clamped to the
        /// range 0 to max HP. For example, 100 HP with Hit(-30) gives 70, and then Hit(50) gives
        /// 100. In replay mode only the sound plays and HP is left unchanged.
        /// </summary>
        public override void Hit(int atk_power)
        {
            if (is_dead) return;

            if (atk_power < 0) SoundHelper.instance.PlayOneShot("hitted"+_type_name);

            if (ctrlWorld.instance.is_replay) return;

            _cur_hp += atk_power;
            if (_cur_hp < 0) _cur_hp = 0;
            if (_cur_hp > _max_hp) _cur_hp = _max_hp;

            _hp_bar.cur_hp = _cur_hp;

            if (_cur_hp <= 0) {
                unit_state = UnitState.Dead;
            }
        }

        /// <summary>
        /// Forces death regardless of current HP, subject to the terminal-state rule in the
        /// unit_state setter.
        /// </summary>
        public override void evtDie()
        {
            _cur_hp = 0;
            unit_state = UnitState.Dead;
        }

        /// <summary>
        /// Teams 1 and 3 win only when win_team is 1. Any other win_team value puts every unit into
        /// Lose. Units already heading to Dead keep that state.
        /// </summary>
        public override void OnEndBattle(int win_team)
        {
            bool is_win = false;

            if (win_team == 1) {
                if (_team == 1 || _team == 3) is_win = true;
            }

            if (is_win) {
                unit_state = UnitState.Victory;
            } else {
                unit_state = UnitState.Lose;
            }
        }
    }
}
