/*
 * Runs a battle tower that finds targets in range, turns its head toward them and fires either
 * bullets or damage-over-time emitters from its fire points. Awake finds the head and fire points,
 * and Initialize must run after it to load stats, the HP bar and one loaded object per fire point.
 * The world then calls UpdateEntity each step, moving through Normal, Destroying and Destroyed
 * states. In Normal, the tower picks targets and alternates between attacking and reloading, while
 * Update separately turns the head toward the chosen direction. Hit applies damage and starts the
 * destroy animation; Release returns the cached objects.
 */
using UnityEngine;
using System.Collections.Generic;
using misc;

namespace game {
    public class ctrlTower : TiledObject {

        /// <summary>
        /// One slot per fire point, kept at the same index as _tr_fire. A bullet slot sets
        /// _bullet_model, a damage slot sets _damage_model, and _object becomes null after a bullet
        /// is fired and until the slot is reloaded.
        /// </summary>
        protected class LoadedBullet {
            public GameObject _object;
            public UnitBulletModel _bullet_model;
            public UnitDamageModel _damage_model;
        }

        public const int TOWER_SIZE = 2;
        public const float TOWER_HEIGHT = 30;
        public const float HP_BAR_WIDTH = 200;
        public const float HP_BAR_HEIGHT = 20;
        public const float DESTROY_TIME = 1;
        public const float LOOK_SPEED = 40;

        protected HPBar _hp_bar;

        protected int _max_hp;
        protected int _cur_hp;

        protected int _atk_power = 1;
        protected float _atk_speed = 1;
        protected float _atk_range = 1;
        protected ctrlEntityBase _atk_target;
        protected int _target_type;
        /// <summary>
        /// Seconds left before the current target is re-evaluated anyway. It is refilled only when
        /// a bullet is fired, so in damage-over-time mode it stays 0 and a target is picked on
        /// every update.
        /// </summary>
        protected float _target_stay_remain;
        protected float _target_stay_time;

        /// <summary>
        /// Update turns _curr_look toward _dest_look over time, while LookAt snaps both to the same
        /// value at once.
        /// </summary>
        protected Quaternion _curr_look = Quaternion.identity;
        protected Quaternion _dest_look = Quaternion.identity;
        protected Transform _tr_head;
        protected List<Transform> _tr_fire = new List<Transform>();

        protected List<UnitAttackModel> _attack_model;
        protected UnitAttackModel _curr_attack_model;
        protected List<LoadedBullet> _curr_bullets = new List<LoadedBullet>();
        /// <summary>
        /// Fire point whose bullet is fired next; it cycles through _curr_bullets as the slots are
        /// reloaded.
        /// </summary>
        protected int _bullet_idx;

        protected bool _on_battle;
        protected float _state_time;

        /// <summary>
        /// Set after a bullet is fired, so the next timer expiry reloads that slot instead of
        /// attacking.
        /// </summary>
        protected bool _need_reload;

        /// <summary>
        /// Name of the BuildType value, appended to "atk" to pick the attack sound.
        /// </summary>
        protected string _type_name = string.Empty; 

        public override BattleType battle_type {
            get {
                return BattleType.Tower;
            }
        }

        public override MoveType move_type {
            get {
                return MoveType.Ground;
            }
        }

        public override bool isAttackable() {
            return true;
        }

        public override int size {
            get {
                return TOWER_SIZE;
            }
        }

        /// <summary>
        /// Does a breadth-first search of the hierarchy for the first child named "objHead". It
        /// then does a second breadth-first pass under the head and collects every "objFire". The
        /// second pass does not look inside an objFire node. The collection order fixes each fire
        /// point's index, which Initialize and Reload use to match slots to fire points.
        /// </summary>
        protected virtual void Awake() {
            List<Transform> list = new List<Transform>();
            list.Add(transform);
            while(list.Count > 0 && _tr_head == null) {
                Transform curr = list[0];
                for(int i = 0; i < curr.childCount; i++) {
                    Transform child = curr.GetChild(i);
                    if(child.name.CompareTo("objHead") == 0) {
                        _tr_head = child;
                        break;
                    }
                    if(child.childCount > 0) {
                        list.Add(child);
                    }
                }
                list.RemoveAt(0);
            }

            if(_tr_head != null) {
                list.Clear();
                list.Add(_tr_head);

                while(list.Count > 0) {
                    Transform curr = list[0];
                    for(int i = 0; i < curr.childCount; i++) {
                    Transform child = curr.GetChild(i);
                        if(child.name.CompareTo("objFire") == 0) {
                            _tr_fire.Add(child);
                            continue;
                        }
                        if(child.childCount > 0) {
                            list.Add(child);
                        }
                    }
                    list.RemoveAt(0);
                }
            }
        }


        /// <summary>
        /// Reads stats from the tower model and attaches a hidden HP bar 30 units up, scaled to 200
        /// x 20. It then picks one attack model at random from the attack group, which must not be
        /// empty. Bullet attacks get a visible bullet on each fire point. Damage-over-time attacks
        /// get an inactive emitter on each fire point, which Attack turns on.
        /// </summary>
        public void Initialize(BuildingModel building_model, TowerModel tower_model) {
            _atk_power = tower_model.atk;
            _atk_speed = tower_model.atkspeed;
            _atk_range = tower_model.attackrange;
            _target_type = tower_model.targettype;
            _target_stay_remain = 0;
            _target_stay_time = tower_model.tgtstaytime;
            _curr_attack_model = null;

            _curr_look = Quaternion.identity;
            _dest_look = Quaternion.identity;

            _type_name = ((BuildType)building_model.type).ToString();

            GameObject obj = PrefabCacher.instance.InstantiateNow("/prefabs/HPBar.prefab");
            obj.transform.SetParent(transform);
            obj.transform.localPosition = new Vector3(0, TOWER_HEIGHT, 0);
            obj.transform.localScale = new Vector3(HP_BAR_WIDTH, HP_BAR_HEIGHT, 1);
            _hp_bar = obj.GetComponent<HPBar>();
            // Current and maximum HP on both the tower and the bar all start at the model's hp.
            _hp_bar.cur_hp = _cur_hp = _max_hp = _hp_bar.max_hp = tower_model.hp;
            _hp_bar.team = team;
            _hp_bar.Show(false);

            _state = State.Normal;
            _on_battle = true;

            _attack_model = DataHelper.instance.getUnitAttackModel(tower_model.attackgid);
            _curr_attack_model = _attack_model[Random.Range(0, _attack_model.Count)];
            switch((AttackType)_curr_attack_model.functiontype) {
                case AttackType.Bullet:
                    for(int i = 0; i < _tr_fire.Count; i++) {
                        LoadedBullet bullet = new LoadedBullet();

                        bullet._bullet_model = DataHelper.instance.getBulletModel(_curr_attack_model.function1tid);
                        bullet._object = PrefabCacher.instance.InstantiateNow("/prefabs/bullets/"+bullet._bullet_model.prefab+".prefab");
                        bullet._object.SetActive(true);
                        bullet._object.transform.localScale = Vector3.one;
                        bullet._object.transform.SetParent(_tr_fire[i]);
                        bullet._object.transform.position = _tr_fire[i].position;
                        bullet._object.transform.rotation = _tr_fire[i].rotation;
                        _curr_bullets.Add(bullet);
                    }
                    break;
                case AttackType.DOT:
                    for(int i = 0; i < _tr_fire.Count; i++) {
                        LoadedBullet bullet = new LoadedBullet();
                        bullet._damage_model = DataHelper.instance.getDamageModel(_curr_attack_model.function1tid);
                        bullet._object = PrefabCacher.instance.InstantiateNow("/prefabs/damages/"+bullet._damage_model.prefab+".prefab");
                        bullet._object.SetActive(false);
                        bullet._object.transform.localScale = Vector3.one;
                        bullet._object.transform.SetParent(_tr_fire[i]);
                        bullet._object.transform.position = _tr_fire[i].position;
                        bullet._object.transform.rotation = _tr_fire[i].rotation;
                        _curr_bullets.Add(bullet);
                    }
                    break;
            }
            _bullet_idx = 0;

            _state_time = 0;
            _need_reload = false;
        }

        /// <summary>
        /// Releases each cached object under the bullets or damages path that matches the slot's
        /// model. Slots already emptied by firing are skipped, because those bullets belong to the
        /// world's effect updates.
        /// </summary>
        public override void Release() {
            if(_hp_bar != null) {
                PrefabCacher.instance.ReleaseInstance("/prefabs/HPBar.prefab", _hp_bar.gameObject);
            }
            for(int i = 0; i < _curr_bullets.Count; i++) {
                if(_curr_bullets[i]._object == null)
                    continue;

                if(_curr_bullets[i]._damage_model != null) {
                    PrefabCacher.instance.ReleaseInstance("/prefabs/damages/"+_curr_bullets[i]._damage_model.prefab+".prefab", _curr_bullets[i]._object);
                } else {
                    PrefabCacher.instance.ReleaseInstance("/prefabs/bullets/"+_curr_bullets[i]._bullet_model.prefab+".prefab", _curr_bullets[i]._object);
                }
            }
            _curr_bullets.Clear();

            base.Release();

            Destroy(this);
        }

        /// <summary>
        /// Turns the head straight to a direction. Because current and destination match afterward,
        /// Update does not rotate further until SelectTarget sets a new destination.
        /// </summary>
        public void LookAt(Vector3 look_at) {
            _tr_head.localRotation = _curr_look = _dest_look = Quaternion.LookRotation(look_at);
        }

        public override void OnEndBattle(int win_team) {
            _on_battle = false;
        }

        /// <summary>
        /// Sets HP to 0 and starts the DESTROY_TIME shrink, and stops battle activity.
        /// </summary>
        public override void evtDie() {
            _state = State.Destroying;
            _state_time = DESTROY_TIME;
            _on_battle = false;
            _cur_hp = 0;
            ctrlWorld.instance.OnEnemyTowerDestroy();
        }

        /// <summary>
        /// Only negative values change HP, and only while the tower is in Normal state. For
        /// example, 100 HP after Hit(-30) is 70. HP is clamped at 0, and reaching 0 starts the
        /// destroy animation.
        /// </summary>
        public override void Hit(int atk_power) {
            if(_state != State.Normal)
                return;

            if(atk_power < 0) {
                if(atk_power < 0) {
                    MonoSingleton<SoundHelper>.instance.PlayOneShot("hittedbuilding");
                }
                _cur_hp += atk_power;
                if(_cur_hp < 0) {
                    _cur_hp = 0;
                }
                _hp_bar.cur_hp = _cur_hp;
                if(_cur_hp <= 0) {
                    _state = State.Destroying;
                    _state_time = DESTROY_TIME;
                    {
                    ctrlWorld.instance.OnEnemyTowerDestroy();
                        Vector3 pos = local_position;
                        // The effect height is TOWER_SIZE * 13 * 0.5 = 13 units.
                        pos.y = TOWER_SIZE * 13 * 0.5f;
                        ctrlWorld.instance.CreateDamageEffect("TowerDestroy01", pos, Quaternion.identity);
                    }

                    // Records the destruction with the battle time and entity index.
                    evtTowerDestroyed evt = new evtTowerDestroyed();
                    evt.time = ctrlWorld.instance.battle_time;
                    evt.eidx = _entity_index;
                    ctrlWorld.instance.AddEvent(evt);
                }
            }
        }

        protected virtual void SelectTarget() {
            float dist = -1;
            ctrlEntityBase atk_target = null;

            // The bits of _target_type act as filters. A candidate passes if bit 0x01 is set or it
            // is an enemy of this team, and if bit 0x02 is set or it is not an enemy. Bit 0x04
            // must be set to allow castles and towers, and bits 0x08, 0x10 and 0x20 allow ground,
            // air and underground movers. Entities with any other move type are always skipped.
            bool targetTypeEnemy = (_target_type & 0x01) == 0x01;
            bool targetTypeAlly = (_target_type & 0x02) == 0x02;
            bool targetSubtypeBuilding = (_target_type & 0x04) == 0x04;
            bool targetMoveGround= (_target_type & 0x08) == 0x08;
            bool targetMoveAir = (_target_type & 0x10) == 0x10;
            bool targetMoveUnder = (_target_type & 0x20) == 0x20;

            Dictionary<int, ctrlEntityBase>.Enumerator it = ctrlWorld.instance.it_whole_entities;

            while(it.MoveNext()) {
                ctrlEntityBase entity = it.Current.Value;
                if(entity.is_dead || !entity.isAttackable()) {
                    continue;
                }

                if(!targetTypeEnemy && !entity.isEnemy(_team)) {
                    continue;
                }

                if(!targetTypeAlly && entity.isEnemy(_team)) {
                    continue;
                }

                if(!targetSubtypeBuilding && (entity.battle_type == BattleType.Castle || entity.battle_type == BattleType.Tower)) {
                    continue;
                }

                switch(entity.move_type) {
                    case MoveType.Ground:
                        if(!targetMoveGround)
                            continue;
                        break;
                    case MoveType.Air:
                        if(!targetMoveAir)
                            continue;
                        break;
                    case MoveType.Under:
                        if(!targetMoveUnder)
                            continue;
                        break;
                    default:
                        continue;
                }

                float dist2 = (local_position - entity.local_position).magnitude;
                // The reach is half the tower's footprint, plus the attack range, plus the
                // target's radius. With size 2, a range of 50 and a radius of 5, that is 13 + 50 +
                // 5 = 68.
                if(dist2 > size * 13 * 0.5f + _atk_range + entity.radius) {
                    continue;
                }

                // Keeps the nearest candidate; on equal distance, the one met first stays.
                if(atk_target == null || dist2 < dist) {
                    dist = dist2;
                    atk_target = entity;
                }
            }

            _atk_target = atk_target;
            // With no target, damage-over-time emitters are switched off, and the head keeps its
            // last destination.
            if(_atk_target == null) {
                if(_curr_attack_model.functiontype == (int)AttackType.DOT) {
                    for(int i = 0; i < _curr_bullets.Count; i++) {
                        _curr_bullets[i]._object.SetActive(false);
                    }
                }
                return;
            }

            // The aim is flattened to the horizontal plane so that the head only turns around the
            // vertical axis.
            Vector3 look_at = _atk_target.local_position - local_position;
            look_at.y = 0;
            look_at.Normalize();
            _dest_look = Quaternion.LookRotation(look_at);
        }

        public override Vector3 getFirePosition(Vector3 atk_dir) {
            if(_tr_fire.Count <= 0) {
                return base.getFirePosition(atk_dir);
            }

            // Returns the current fire point's position relative to the parent transform. The base
            // implementation is used when the tower has no fire points.
            return _tr_fire[_bullet_idx].position - transform.parent.position;
        }

        public override Quaternion getFireDirection(Vector3 start, Vector3 end) {
            if(_tr_fire.Count <= 0) {
                return base.getFireDirection(start, end);
            }

            return _tr_fire[_bullet_idx].rotation;
        }

        /// <summary>
        /// Snaps the head toward the target using the unflattened direction, then fires according
        /// to the attack type. Does nothing without a target.
        /// </summary>
        protected void Attack() {
            if(_atk_target == null)
                return;

            Vector3 atk_dir = _atk_target.local_position - local_position;
            atk_dir.Normalize();

            LookAt(atk_dir);

            switch((AttackType)_curr_attack_model.functiontype) {
                case AttackType.Bullet:
                    if(_curr_bullets.Count <= 0)
                        break;
                    // The loaded bullet object itself becomes the projectile, so its slot is
                    // cleared below and must be refilled by Reload before the next shot.
                    ctrlBullet bullet = _curr_bullets[_bullet_idx]._object.AddComponent<ctrlBullet>();
                    bullet.entity_index = -1;
                    bullet.prefab_path = "/prefabs/bullets/"+_curr_bullets[_bullet_idx]._bullet_model.prefab + ".prefab";
                    bullet.team = _team;
                    bullet.Initialize(this, _curr_bullets[_bullet_idx]._bullet_model, _atk_power, _atk_target, _target_type);
                    ctrlWorld.instance.AddUpdateEffect(bullet);

                    _curr_bullets[_bullet_idx]._object = null;

                    _need_reload = true;

                    // Half the attack interval goes to waiting before reload, and the other half
                    // comes from UpdateEntity after reload. At attack speed 2, that is 0.25 s +
                    // 0.25 s, or 0.5 s per shot.
                    _state_time = 1.0f / _atk_speed * 0.5f;

                    _target_stay_remain = _target_stay_time;

                    MonoSingleton<SoundHelper>.instance.PlayOneShot("atk"+_type_name);

                    break;
                case AttackType.DOT:
                    for(int i = 0; i < _curr_bullets.Count; i++) {
                        _curr_bullets[i]._object.SetActive(true);
                        // Turns the fire point's world offset from the tower into battle-local
                        // coordinates on the ground plane, so that damage is applied from each
                        // emitter's own position.
                        Vector3 pos = _tr_fire[i].position - transform.position + local_position;
                        pos.y = 0;
                        Vector3 dir = _atk_target.local_position - local_position;
                        dir.y = 0;
                        dir.Normalize();
                        ctrlWorld.instance.AdjustDamage(_curr_bullets[i]._damage_model, _atk_power, this, null, _team, _target_type, pos, dir);
                    }
                    // Burns again after one attack interval; at atk speed 0.5, every 2 s.
                    _state_time = 1.0f / _atk_speed;
                    break;
            }
        }

        /// <summary>
        /// Creates a new bullet object for the slot and parents it to the matching fire point, the
        /// same way Initialize does.
        /// </summary>
        protected void Reload(int idx) {
            _curr_bullets[idx]._object = PrefabCacher.instance.InstantiateNow("/prefabs/bullets/"+_curr_bullets[idx]._bullet_model.prefab+".prefab");
            _curr_bullets[idx]._object.SetActive(true);
            _curr_bullets[idx]._object.transform.localScale = Vector3.one;
            _curr_bullets[idx]._object.transform.SetParent(_tr_fire[idx]);
            _curr_bullets[idx]._object.transform.position = _tr_fire[idx].position;
            _curr_bullets[idx]._object.transform.rotation = _tr_fire[idx].rotation;
        }

        /// <summary>
        /// In Normal state, the stay and attack timers count down and are clamped at 0. The target
        /// is picked again when the current one is missing, dead, not attackable, out of reach, or
        /// its stay time has run out. When the attack timer reaches 0, the tower reloads if needed
        /// and attacks otherwise. Destroying shrinks the tower, and Destroyed asks the caller to
        /// remove it.
        /// </summary>
        public override UpdateResult UpdateEntity(float elapsed) {
            switch(_state) {
                case State.Normal:
                    _target_stay_remain -= elapsed;
                    if(_target_stay_remain < 0) {
                        _target_stay_remain = 0;
                    }

                    _state_time -= elapsed;
                    if(_state_time < 0)
                        _state_time = 0;

                    if(_atk_target == null || _atk_target.is_dead || !_atk_target.isAttackable() || _target_stay_remain <= 0) {
                        SelectTarget();
                    }else {
                        float dist = (local_position - _atk_target.local_position).magnitude;
                        if(dist > size * 13 * 0.5f + _atk_range + _atk_target.radius) {
                            SelectTarget();
                        }
                    }

                    if(_state_time <= 0) {
                        if(_need_reload && _curr_attack_model.functiontype == (int)AttackType.Bullet) {
                            Reload(_bullet_idx);
                            // Moves to the next fire point in turn: with three points the order is
                            // 0, 1, 2, 0.
                            _bullet_idx = (_bullet_idx+1)%_curr_bullets.Count;
                            _state_time = 1.0f/_atk_speed * 0.5f;
                            _need_reload = false;
                        }else {
                            Attack();
                        }
                    }

                    break;
                case State.Destroying:
                    _state_time -= elapsed;
                    if(_state_time < 0) {
                        _state_time = 0;
                        _state = State.Destroyed;
                    }

                    // With DESTROY_TIME 1 the scale goes from 1 at the start, through 0.5 + 0.5 =
                    // 1.0 at half time and about 0.60 at t = 0.25, down to 0. After that the next
                    // update returns Destroy.
                    transform.localScale = Vector3.one * (_state_time + Mathf.Sin(Mathf.PI * (1 - _state_time)) * 0.5f);

                    break;
                case State.Destroyed:
                    return UpdateResult.Destroy;
            }

            return UpdateResult.Continue;
        }

        /// <summary>
        /// Turns the head toward the destination at LOOK_SPEED, 40 degrees per second, only while
        /// the two rotations differ.
        /// </summary>
        protected void Update() {
            float fElapsed = Time.deltaTime;

            if(_dest_look != _curr_look) {
                _tr_head.localRotation = _curr_look = Quaternion.RotateTowards(_curr_look, _dest_look, fElapsed * LOOK_SPEED);
            }
        }
    }
}
