/*
 * Holds a castle's hit points, shown on an HP bar, and reports damage to the world. Initialize
 * looks up the building model, then the castle model through its functiontid, to set both the
 * current and maximum hp and to attach the bar. It must run before Hit, which uses the bar. Hit
 * takes only negative power as damage and sums it for team 2, sending it as evtCastleHitted and
 * telling ctrlWorld of each hit. An evtCastleDestroyed follows at zero hp, and OnEndBattle sends
 * any damage that has not yet been reported.
 */
using UnityEngine;

namespace game
{
    public class ctrlCastle : TiledObject
	{
        public const int CASTLE_SIZE = 4;
        public const float CASTLE_HEIGHT = 30.0f;
        public const float HP_BAR_WIDTH = 400.0f;
        public const float HP_BAR_HEIGHT = 20.0f;
        protected int _btid;
        public int btid { get { return _btid; } }
        protected HPBar _hp_bar;
        protected int _max_hp;
        protected int _cur_hp;
        /// <summary>
        /// Sum of negative hit powers not yet sent, so it is zero or below.
        /// </summary>
        protected int _damaged;
        /// <summary>
        /// Battle time of the last evtCastleHitted, starting at Initialize.
        /// </summary>
        protected float _last_send;

        public override BattleType battle_type
        {
            get { return BattleType.Castle; }
        }

        public override MoveType move_type
        {
            get { return MoveType.Ground; }
        }

        public override bool isAttackable()
        {
            return true;
        }

        public override int size { get { return CASTLE_SIZE; } }

        public void Initialize(int btid)
        {
            _btid = btid;
            BuildingModel model = misc.MonoSingleton<DataHelper>.instance.getBuildingModel(btid);
            CastleModel cmodel = misc.MonoSingleton<DataHelper>.instance.getCastleModel(model.functiontid);
            GameObject go = PrefabCacher.instance.InstantiateNow("/prefabs/HPBar.prefab");
            go.transform.SetParent(transform);
            go.transform.localPosition = new Vector3(0, CASTLE_HEIGHT, 0);
            go.transform.localScale = new Vector3(HP_BAR_WIDTH, HP_BAR_HEIGHT, 1.0f);
            _hp_bar = go.GetComponent<HPBar>();
            // The bar and both counters all start from the castle model's hp, truncated to int.
            _hp_bar.cur_hp = _cur_hp = _max_hp = _hp_bar.max_hp = (int)cmodel.hp;

            _hp_bar.team = team;
            // The bar starts hidden.
            _hp_bar.Show(false);
            _state = State.Normal;
            _damaged = 0;
            _last_send = ctrlWorld.instance.battle_time;
        }

        public override void Release()
        {
            if (_hp_bar != null)
            {
                // Returned under the same path it was instantiated from in Initialize.
                PrefabCacher.instance.ReleaseInstance("/prefabs/HPBar.prefab", _hp_bar.gameObject);
            }
            base.Release();
            Destroy(this);
        }

        public override void OnEndBattle(int win_team)
        {
            // Sends the leftover damage so nothing summed since the last event is lost.
            if (_damaged != 0)
            {
                evtCastleHitted aevt = new evtCastleHitted();
                aevt.time = _last_send = ctrlWorld.instance.battle_time;
                aevt.team = _team;
                // Negated to a positive amount, for example hits of -30 and -20 leave -50 and send
                // 50.
                aevt.damaged = -_damaged;
                ctrlWorld.instance.AddEvent(aevt);
                _damaged = 0;
            }
        }

        public override void evtDie()
        {
            _state = State.Destroyed;
            // Only team 2 reports the hp it still had, after which it is set to 0.
            if(team == 2)
            {
                ctrlWorld.instance.OnEnemyCastleHit(_entity_index, _cur_hp);
            }
            _cur_hp = 0;
        }

        public override void Hit(int atk_power)
        {
            // Hits are ignored once the castle is destroyed.
            if (_state != State.Normal) return;
            if (atk_power < 0)
            {
                if (atk_power < 0)
                {
                    misc.MonoSingleton<misc.SoundHelper>.instance.PlayOneShot("hittedbuilding", false);
                }
                _cur_hp += atk_power;
                // Clamped so the bar never shows negative hp.
                if (_cur_hp < 0) _cur_hp = 0;
                _hp_bar.cur_hp = _cur_hp;

                if (team == 2)
                {
                    _damaged += atk_power;
                    // The world receives the damage as a positive number.
                    ctrlWorld.instance.OnEnemyCastleHit(_entity_index, -atk_power);
                    if (_damaged != 0)
                    {
                        // Reaching zero hp always sends the summed damage, so it is reported
                        // before the destroyed event.
                        if (_last_send - ctrlWorld.instance.battle_time >= 5.0f || _cur_hp <= 0)
                        {
                            evtCastleHitted aevt = new evtCastleHitted();
                            aevt.time = _last_send = ctrlWorld.instance.battle_time;
                            aevt.team = _team;
                            aevt.damaged = -_damaged;
                            ctrlWorld.instance.AddEvent(aevt);
                            _damaged = 0;
                        }
                    }
                }

                // Runs for every team, not only team 2.
                if (_cur_hp <= 0)
                {
                    _state = State.Destroyed;
                    evtCastleDestroyed aevt = new evtCastleDestroyed();
                    aevt.time = ctrlWorld.instance.battle_time;
                    aevt.team = _team;
                    ctrlWorld.instance.AddEvent(aevt);
                }
            }
        }
    }
}
