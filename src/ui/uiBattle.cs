/*
 * Drives the battle screen. Before a live battle it shows a panel with the player's troops, the
 * enemy's name and portrait, the plunder and rank at stake, and a start countdown. During the
 * battle it shows time, success rate, stars, and resources moving from the enemy's plunder pool
 * into the player's. At the end it shows a result popup or a replay-end popup. MoveIn reads
 * ctrlWorld's forces, enemy info and replay flag to fill the panel, OnMoveIn starts the countdown,
 * a tutorial or the replay, and Update then polls ctrlWorld every frame for time and rate.
 * Coroutines space out the star and ally-arrival effects, and one static instance lets other code
 * reach the screen while it exists.
 */
using game;
using misc;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ui
{
    public class uiBattle : uiTransContainer
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy, so it is null before this screen wakes and after
        /// it is destroyed.
        /// </summary>
        protected static uiBattle _instance = null;
        public static uiBattle instance { get { return _instance; } }

        /// <summary>
        /// Seconds the start countdown runs before the battle starts on its own.
        /// </summary>
        protected const int COUNT_DOWN = 10;
        /// <summary>
        /// Seconds each troop-list scroll step takes to slide.
        /// </summary>
        protected const float TROOPS_SCROLL_TIME    = 0.1f;
        /// <summary>
        /// Seconds a resource readout takes to ease to a new acquired value, which is also the
        /// length of its icon pulse.
        /// </summary>
        protected const float GOODS_EFF_TIME        = 0.2f;

        /// <summary>
        /// Popup shown before a live battle with the countdown number and a description; the
        /// countdown ending or either start button sends it out.
        /// </summary>
        [System.Serializable]
        public class grpStart
        {
            public uiTransBase _pop;
            public Text _txt_count;
            public Text _txt_desc;
        }

        [SerializeField] protected Image    _img_potrait;
        [SerializeField] protected Text     _txt_alias;
        [SerializeField] protected Text     _txt_battle_time;
        [SerializeField] protected grpRate  _grp_rate;
        [SerializeField] protected Text     _txt_atk_buff;
        [SerializeField] protected grpPlunder _grp_plunder;
        [SerializeField] protected grpMyGoods _grp_my_goods;
        [SerializeField] protected RectTransform _tr_units;
        [SerializeField] protected GameObject    _obj_units;
        /// <summary>
        /// Local x of the troop list at index 0, captured in Start; scroll targets are offsets from
        /// it.
        /// </summary>
        protected float _tr_units_orgin_x;
        /// <summary>
        /// Width of one troop entry, which is the distance moved per scroll step; if the template's
        /// width reads zero or less, Update takes it from the first built entry.
        /// </summary>
        protected float _tr_units_mv_unit;
        /// <summary>
        /// Scroll position counted in entries: 0 at the start, going negative as the list moves
        /// left.
        /// </summary>
        protected int   _tr_units_idx;
        /// <summary>
        /// Seconds left in the current scroll slide; while it is above zero, Update animates the
        /// list.
        /// </summary>
        protected float _tr_units_time;
        /// <summary>
        /// The x the list was at when the current slide began; the slide lerps from here.
        /// </summary>
        protected float _tr_units_last;

        [SerializeField] protected uiTransBase _grp_bottom;

        /// <summary>
        /// Delay added up for queued star effects, so stars won in the same frame play half a
        /// second apart; Update drains it by frame time.
        /// </summary>
        protected float _star_time;
        /// <summary>
        /// Seconds left on the start countdown; zero means no countdown is running.
        /// </summary>
        protected float _count_down;
        [SerializeField] protected grpStart  _grp_start;
        /// <summary>
        /// Success-rate readout: star images with their background slots, the percent text and a
        /// message; _star_count is how many star effects have been started.
        /// </summary>
        [System.Serializable] public class grpRate
        {
            public Image[] _img_backs;
            public Image[] _img_stars;
            public Text   _txt_rate;
            public Text   _txt_rate_message;
            public int    _star_count;
        }

        /// <summary>
        /// Result popup: stars, rate, plunder gained, rank change, and a scroll list of the troops
        /// that were used.
        /// </summary>
        [System.Serializable] public class grpResult
        {
            public uiTransBase _pop;
            public icnStars _icn_stars;
            public Text     _txt_rate;
            public Text     _gold_value;
            public Text     _food_value;
            public Text     _tactic_value;
            public Text     _rank_value;
        
            public ScrollRect   _sc_unit;
            public Transform    _tr_unit;
            public GameObject   _obj_unit;

            /// <summary>
            /// Entries built for the used-troop list; they are destroyed and cleared before each
            /// rebuild and in OnMoveOut.
            /// </summary>
            [HideInInspector] public List<grpUsedTroopEntry> _used = new List<grpUsedTroopEntry>();
        }
        [SerializeField] protected grpResult _grp_result;

        [SerializeField] protected uiTransBase _pop_replay_end;

        /// <summary>
        /// Readouts for the enemy's plunder pool; the _ori values are the capped pool totals set in
        /// MoveIn, and both the result amounts and the remaining-pool readouts are derived from
        /// them.
        /// </summary>
        [System.Serializable] public class grpPlunder
        {
            public Text _txt_gold;
            public Text _txt_food;
            public Text _txt_tactic;
            public Text _txt_rank;
            public GameObject _grp_rank;

            [HideInInspector] public int _ori_gold;
            [HideInInspector] public int _ori_food;
            [HideInInspector] public int _ori_tactic;
        }

        /// <summary>
        /// One of the player's resource bars; whenever the amount acquired in battle changes, it
        /// eases from the amount now on screen to the new one and pulses its icon meanwhile.
        /// </summary>
        [System.Serializable] public class grpGoods
        {
            public Goods _type;
            public Slider _sld;
            public Image  _img;
            public Text  _txt_value;
            public Text  _txt_max;

            /// <summary>
            /// Cap for the bar and text; the shown value is clamped to it.
            /// </summary>
            [HideInInspector] public int    _max_value;
            /// <summary>
            /// Amount held when the battle began.
            /// </summary>
            [HideInInspector] public int    _ori_value;
            /// <summary>
            /// Amount acquired so far, which is the target of the easing.
            /// </summary>
            [HideInInspector] public int    _acq_value;
            /// <summary>
            /// Part of the acquired amount that was already on screen when the current easing
            /// began; the easing runs from it to _acq_value.
            /// </summary>
            [HideInInspector] public int    _adj_value;
            /// <summary>
            /// Seconds left in the current easing, counting down from GOODS_EFF_TIME to zero.
            /// </summary>
            [HideInInspector] public float  _state_time;

            /// <summary>
            /// Sets the cap and the starting amount, clears any acquired amount and easing, and
            /// calls Adjust so the bar, text and icon show the starting amount at once.
            /// </summary>
            public void Init(int value, int max)
            {
                _max_value = max;
                _txt_max.text = StringHelper.MakeCommaNumber(_max_value);

                _ori_value = value;
                _acq_value = 0;
                _adj_value = 0;
                _state_time = 0;

                Adjust();
            }

            /// <summary>
            /// Acquired amount; setting the same value returns early, so Update can assign it every
            /// frame and the sound plays only on a change.
            /// </summary>
            public int acq_value
            {
                get { return _acq_value; }
                set
                {
                    if (_acq_value == value)
                        return;

                    // e is the share of the current easing already played, folded into _adj_value
                    // so the new easing starts from what is on screen. Example: with _ori 1000,
                    // _adj 0, target 100 and 0.1 s left, e is 0.5 and the bar reads 1050; setting
                    // 200 then gives _adj 50, and the easing runs from 1050 to 1200.
                    float e = (GOODS_EFF_TIME - _state_time) / GOODS_EFF_TIME;
                    _adj_value += (int)((_acq_value - _adj_value) * e);

                    _acq_value = value;
                    _state_time = GOODS_EFF_TIME;

                    // Each change plays the sound for this resource type; other types play none.
                    switch (_type)
                    {
                        case Goods.Gold:      MonoSingleton<SoundHelper>.instance.PlayOneShot("getgold", false); break;
                        case Goods.Food:      MonoSingleton<SoundHelper>.instance.PlayOneShot("getfood", false); break;
                        case Goods.Tactic:    MonoSingleton<SoundHelper>.instance.PlayOneShot("gettactic", false); break;
                    }
                }
            }

            /// <summary>
            /// seek goes from 0 to 1 as _state_time falls from GOODS_EFF_TIME to zero. The shown
            /// amount is ori + adj plus that share of the rest, clamped to the cap, and the icon
            /// scales by 1 + sin(pi*seek)*0.3, peaking at 1.3 halfway and returning to 1 at the
            /// end.
            /// </summary>
            public void Adjust()
            {
                float seek = (GOODS_EFF_TIME - _state_time) / GOODS_EFF_TIME;

                int v = _ori_value + _adj_value + (int)((_acq_value - _adj_value) * seek);
                if (v > _max_value)
                    v = _max_value;

                _txt_value.text = StringHelper.MakeCommaNumber(v);

                // Bar fill is the shown amount over the cap, so the bar is full once the clamp
                // applies.
                _sld.normalizedValue = (float)v / (float)_max_value;

                float sc = 1 + Mathf.Sin(Mathf.PI * seek) * 0.3f;
                _img.transform.localScale = new Vector3(sc, sc, 1);
            }

            /// <summary>
            /// Calls Adjust only while easing; clamping at zero makes the last call land exactly on
            /// seek 1, and the bar then stays put until acq_value changes.
            /// </summary>
            public void Update(float elapsed)
            {
                if (_state_time > 0)
                {
                    _state_time -= elapsed;
                    if (_state_time < 0)
                        _state_time = 0;

                    Adjust();
                }
            }
        }

        /// <summary>
        /// The player's three resource bars, filled in MoveIn and driven by Update.
        /// </summary>
        [System.Serializable] public class grpMyGoods
        {
            public grpGoods _gold;
            public grpGoods _food;
            public grpGoods _tactic;
        }

        /// <summary>
        /// Popup and camera shown when an ally arrives on one side.
        /// </summary>
        [System.Serializable] public class grpAllyAppear
        {
            public uiTransBase _pop;
            public Camera _camera;
        }
        [SerializeField] protected grpAllyAppear _ally_left;
        [SerializeField] protected grpAllyAppear _ally_right;

        /// <summary>
        /// Starting amounts and caps of the player's resources, as set by the last MoveIn.
        /// </summary>
        public int ori_gold { get { return _grp_my_goods._gold._ori_value; } }
        public int ori_food { get { return _grp_my_goods._food._ori_value; } }
        public int ori_tactic { get { return _grp_my_goods._tactic._ori_value; } }

        public int max_gold { get { return _grp_my_goods._gold._max_value; } }
        public int max_food { get { return _grp_my_goods._food._max_value; } }
        public int max_tactic { get { return _grp_my_goods._tactic._max_value; } }

        /// <summary>
        /// Troop entries built in MoveIn for the pre-battle list; when there are allies, the last
        /// one is the ally entry.
        /// </summary>
        protected List<grpBattleTroopEntry> _forces = new List<grpBattleTroopEntry>();

        protected void Awake()
        {
            _instance = this;
        }

        protected void OnDestroy()
        {
            _instance = null;
        }

        /// <summary>
        /// Hides the templates and every popup, then records the troop list's rest position and the
        /// template's width, which serves as the scroll step.
        /// </summary>
        protected void Start()
        {
            _obj_units.SetActive(false);

            _grp_start._pop.MoveOut();

            _grp_result._pop.MoveOut();
            _grp_result._obj_unit.SetActive(false);

            _pop_replay_end.MoveOut();

            _ally_left._pop.MoveOut();
            _ally_left._camera.gameObject.SetActive(false);

            _ally_right._pop.MoveOut();
            _ally_right._camera.gameObject.SetActive(false);

            _tr_units_idx = 0;
            _tr_units_orgin_x = _tr_units.localPosition.x;
            _tr_units_mv_unit = _obj_units.GetComponent<RectTransform>().sizeDelta.x;
        }

        /// <summary>
        /// Callback for the portrait download started in MoveIn; puts the fetched sprite on the
        /// portrait.
        /// </summary>
        protected void OnDownloadSprite(ImageCacher.Param param)
        {
            _img_potrait.sprite = param._data._sprite;
        }

        /// <summary>
        /// Rebuilds the pre-battle panel from ctrlWorld's current battle each time the screen
        /// enters, destroying the entries left from the previous one first.
        /// </summary>
        public override bool MoveIn()
        {
            base.MoveIn();

            //---- 전투전 화면 부대 표시

            for (int i = 0; i < _forces.Count; i++)
                Destroy(_forces[i].gameObject);

            _forces.Clear();

            // The scroll is reset only once the step width is known; OnMoveIn resets it again
            // either way.
            if (_tr_units_mv_unit > 0)
            {
                _tr_units_idx = 0;

                var pos = _tr_units.localPosition;
                pos.x = _tr_units_orgin_x;
                _tr_units.localPosition = pos;
            }

            // One entry per force, marked as not an ally, with its force as info.
            var src_forces = ctrlWorld.instance.forces;
            for (int i = 0; i < src_forces.Count; i++)
            {
                var go = GameObject.Instantiate<GameObject>(_obj_units);
                go.SetActive(true);
                go.transform.SetParent(_tr_units);
                go.transform.localScale = Vector3.one;

                var uw = go.GetComponent<grpBattleTroopEntry>();
                uw.is_ally = false;
                uw.info = src_forces[i];

                _forces.Add(uw);
            }

            // One extra entry stands for all allies and gets no info.
            if (ctrlWorld.instance.allies.Count > 0)
            {
                var go = GameObject.Instantiate<GameObject>(_obj_units);
                go.SetActive(true);
                go.transform.SetParent(_tr_units);
                go.transform.localScale = Vector3.one;

                var uw = go.GetComponent<grpBattleTroopEntry>();
                uw.is_ally = true;

                _forces.Add(uw);
            }

            //---- 상대 정보
            var enemy_info = ctrlWorld.instance.enemy_info;
            // A player castle gives the alias from its info, plus a portrait when it has a
            // facebook id; an NPC gives an alias from the content strings by its gid. Both give
            // the building model, whose castle model holds the plunder rules.
            BuildingModel model = null;
            if (enemy_info.castle_info != null)
            {
                _txt_alias.text = enemy_info.castle_info.@alias;

                model = MonoSingleton<DataHelper>.instance.getBuildingModel(enemy_info.castle_info.btid);
                if ((enemy_info.castle_info.facebook != null) && (enemy_info.castle_info.facebook.Length > 0))
                    ImageCacher.DownloadSprite("https://graph.facebook.com/" + enemy_info.castle_info.facebook + "/picture", this, "OnDownloadSprite", this);
            }
            else if (enemy_info.npc_info != null)
            {
                _txt_alias.text = StringHelper.GetContentString("npcalias" + enemy_info.npc_info.gid);
                model = MonoSingleton<DataHelper>.instance.getBuildingModel(enemy_info.npc_info.btid);
            }

            CastleModel castle_model = MonoSingleton<DataHelper>.instance.getCastleModel(model.functiontid);
            int max_plunder = 0;

            //---- 골드
            int gold = enemy_info.castle_info != null ? (int)(enemy_info.castle_info.gold * castle_model.plunderrate) : enemy_info.npc_info.gold;
            // A castle yields its gold times plunderrate, an NPC its fixed gold, and either is
            // capped by maxplunder. Example: 50,000 gold at a rate of 0.2 is 10,000, which drops
            // to 8,000 if maxplunder is 8,000.
            max_plunder = castle_model.maxplunder;

            if (gold > max_plunder)
                gold = max_plunder;

            _grp_plunder._txt_gold.text = StringHelper.MakeCommaNumber(gold);
            _grp_plunder._ori_gold = gold;

            //---- 식량
            int food = enemy_info.castle_info != null ? (int)(enemy_info.castle_info.food * castle_model.plunderrate) : enemy_info.npc_info.food;
            // Food uses the same rate and cap as gold.
            max_plunder = castle_model.maxplunder;

            if (food > max_plunder)
                food = max_plunder;

            _grp_plunder._txt_food.text = StringHelper.MakeCommaNumber(food);
            _grp_plunder._ori_food = food;

            //---- 전술포인트
            int tac = enemy_info.castle_info != null ? (int)(enemy_info.castle_info.tactic * castle_model.plundertacticrate) : 0;
            // Tactic points come only from player castles, using their own rate and cap; an NPC
            // gives zero.
            max_plunder = castle_model.maxplundertactic;

            if (tac > max_plunder)
                tac = max_plunder;

            _grp_plunder._txt_tactic.text = StringHelper.MakeCommaNumber(tac);
            _grp_plunder._ori_tactic = tac;

            //----- 공격승점
            if (enemy_info.castle_info != null)
            {
                // Rank stakes show only against player castles. In a replay the player's points
                // come from the recorded start event, so the stakes match that battle; otherwise
                // they come from the current data. The lookup takes the point difference and the
                // player's points.
                _grp_plunder._grp_rank.SetActive(true);
                int mypoint = 0;
                if (ctrlWorld.instance.is_replay)
                {
                    var evt = (evtBTStart)ctrlWorld.instance.battle_events[0];
                    mypoint = evt.attacker.rankpoint;
                } else
                {
                    mypoint = MonoSingleton<DataHelper>.instance.rankpoint;
                }
                var resModel = MonoSingleton<DataHelper>.instance.getRankScoreModel(mypoint -  enemy_info.castle_info.rankpoint, mypoint);
                _grp_plunder._txt_rank.text = "Win : +" + resModel.win + "\n" +
                                              "Lose : -" + resModel.lose;
            } else
            {
                _grp_plunder._grp_rank.SetActive(false);
            }

            //---- 전투 시간
            float t = ctrlWorld.instance.battle_time;
            // Example: 125.7 seconds gives 2 and 5, shown as 02:05.
            int min = (int)(t / 60);
            int sec = (int)(t - min * 60);
            _txt_battle_time.text = string.Format("{0:00}:{1:00}", min, sec);

            //---- 전투 성공률
            for (int i = 0; i < _grp_rate._img_stars.Length; i++)
                _grp_rate._img_stars[i].gameObject.SetActive(false);

            // Stars and rate start from nothing; Update raises _star_count as ctrlWorld reports
            // stars, and each rise plays an effect.
            _grp_rate._star_count = 0;
            _grp_rate._txt_rate_message.gameObject.SetActive(false);
            _grp_rate._txt_rate.text = "(0%)";

            //---- 전투중 획득
            if (ctrlWorld.instance.is_replay)
            {
                var evt = (evtBTStart)ctrlWorld.instance.battle_events[0];
                _grp_my_goods._gold.Init(evt.attacker.gold, evt.attacker.max_gold);
                _grp_my_goods._food.Init(evt.attacker.food, evt.attacker.max_food);
                // In a replay, the caps are the attacker's own, as recorded at the battle's start.
                _grp_my_goods._tactic.Init(evt.attacker.tactic, evt.attacker.max_tactic);
            }
            else
            {
                // In a live battle the bars start from the player's current holdings and caps.
                _grp_my_goods._gold.Init(MonoSingleton<DataHelper>.instance.gold, MonoSingleton<DataHelper>.instance.max_gold);
                _grp_my_goods._food.Init(MonoSingleton<DataHelper>.instance.food, MonoSingleton<DataHelper>.instance.max_food);
                _grp_my_goods._tactic.Init(MonoSingleton<DataHelper>.instance.tactic, MonoSingleton<DataHelper>.instance.max_tactic);
            }

            // The attack bonus shows only for a player castle with a positive atkbuff; 0.15 is
            // shown as Attack +15%.
            if ((enemy_info.castle_info != null) && (enemy_info.castle_info.atkbuff > 0))
            {
                _txt_atk_buff.gameObject.SetActive(true);
                _txt_atk_buff.text = "Attack +" + (int)(enemy_info.castle_info.atkbuff * 100) + "%";
            }
            else
            {
                _txt_atk_buff.gameObject.SetActive(false);
            }

            // Replays hide the bottom group.
            if (ctrlWorld.instance.is_replay)
                _grp_bottom.MoveOut();
            else
                _grp_bottom.MoveIn();

            return true;
        }

        /// <summary>
        /// Runs once the screen has moved in and resets the troop scroll. A live battle then starts
        /// the countdown, or first runs the tutorial if it is not done, with OnTutorEnd starting
        /// the countdown afterward. A replay starts at once with no countdown.
        /// </summary>
        public override void OnMoveIn()
        {
            base.OnMoveIn();

            _tr_units_idx = 0;

            var pos = _tr_units.localPosition;
            pos.x = _tr_units_orgin_x;
            _tr_units.localPosition = pos;

            if (!ctrlWorld.instance.is_replay)
            {
                if (!DataHelper.isTutorCompleted("/prefabs/tutor/grpTutor003.prefab"))
                {
                    uiMain.instance.OnEnterNormalTutor("/prefabs/tutor/grpTutor003.prefab", OnTutorEnd);
                }
                else
                {
                    //---- 전투 시작 카운트 다운
                    _count_down = COUNT_DOWN;

                    _grp_start._txt_count.text = COUNT_DOWN.ToString();
                    _grp_start._txt_desc.text = StringHelper.GetContentString("battlestartdesc");
                    _grp_start._pop.MoveIn();
                }
            }
            else
            {
                ctrlWorld.instance.OnStartBattle();
            }
        }

        /// <summary>
        /// Marks the tutorial done and starts the same countdown OnMoveIn would.
        /// </summary>
        protected void OnTutorEnd(string tutor_path)
        {
            DataHelper.TutorComplete(tutor_path);
            //---- 전투 시작 카운트 다운
            _count_down = COUNT_DOWN;

            _grp_start._txt_count.text = COUNT_DOWN.ToString();
            _grp_start._txt_desc.text = StringHelper.GetContentString("battlestartdesc");
            _grp_start._pop.MoveIn();
        }

        /// <summary>
        /// Sends the child popups out along with the screen.
        /// </summary>
        public override bool MoveOut()
        {
            _grp_result._pop.MoveOut();
            _grp_start._pop.MoveOut();
            _pop_replay_end.MoveOut();

            return base.MoveOut();
        }

        /// <summary>
        /// Destroys the built troop and used-troop entries once the screen is out, so none carry
        /// into the next battle.
        /// </summary>
        public override void OnMoveOut()
        {
            for (int i = 0; i < _forces.Count; i++)
                Destroy(_forces[i].gameObject);

            _forces.Clear();

            for (int i = 0; i < _grp_result._used.Count; i++)
                Destroy(_grp_result._used[i].gameObject);

            _grp_result._used.Clear();

            base.OnMoveOut();
        }

        /// <summary>
        /// Steps the list one entry right, toward index 0; at 0 it is already at the start. Taking
        /// the current x as the slide's start keeps the motion smooth if a slide is still running.
        /// </summary>
        public void OnClickTroopsLeft()
        {
            if (_tr_units_idx >= 0)
                return;

            _tr_units_idx++;
            _tr_units_time = TROOPS_SCROLL_TIME;
            _tr_units_last = _tr_units.localPosition.x;
        }

        /// <summary>
        /// Steps one entry further left while more than four entries lie from the scroll point on.
        /// Example: with 6 entries the index can reach -2, where 6 + -2 = 4 stops it.
        /// </summary>
        public void OnClickTroopsRight()
        {
            if (_forces.Count + _tr_units_idx <= 4)
                return;

            _tr_units_idx--;
            _tr_units_time = TROOPS_SCROLL_TIME;
            _tr_units_last = _tr_units.localPosition.x;
        }

        /// <summary>
        /// Zeroing the countdown keeps Update from starting the battle a second time when the timer
        /// would run out.
        /// </summary>
        public void OnClickStartAttack()
        {
            ctrlWorld.instance.OnStartBattle();
            _count_down = 0;

            _grp_start._pop.MoveOut();
        }

        /// <summary>
        /// Cancels the battle and shows the loading popup; zeroing the countdown stops Update from
        /// starting the battle afterward.
        /// </summary>
        public void OnClickStartCancel()
        {
            ctrlWorld.instance.OnCancelBattle();
            uiMain.instance.pop_loading.MoveIn();
            _count_down = 0;

            _grp_start._pop.MoveOut();
        }

        /// <summary>
        /// Closes the result popups and shows the loading popup.
        /// </summary>
        public void OnClickResultClose()
        {
            _grp_result._pop.MoveOut();
            _pop_replay_end.MoveOut();

            uiMain.instance.pop_loading.MoveIn();
        }

        /// <summary>
        /// On a back press, closes the ok/cancel popup if it is in or moving in. Otherwise, during
        /// a battle it opens the same confirmation as the option button, and in other world states
        /// it does nothing.
        /// </summary>
        public void OnPushBack()
        {
            if ((uiMain.instance.pop_okcancel.state == MoveState.In) || (uiMain.instance.pop_okcancel.state == MoveState.MoveIn))
            {
                uiMain.instance.pop_okcancel.MoveOut();
            }
            else
            {
                switch (ctrlWorld.instance.world_state)
                {
                    case ctrlWorld.WorldState.OnBattle:
                        OnClickOption();
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Asks whether to end the replay or to retreat, setting the OK handler before showing the
        /// popup.
        /// </summary>
        public void OnClickOption()
        {
            if (ctrlWorld.instance.world_state != ctrlWorld.WorldState.OnBattle) return;

            if (ctrlWorld.instance.is_replay)
            {
                uiMain.instance.pop_okcancel.OnOKHandler = OnConfirmEndReplay;
                uiMain.instance.pop_okcancel.Show("Confirm", StringHelper.GetContentString("confirmendreplay"), 3, game.Goods.None, 0, game.Goods.None, 0, game.Goods.None, 0);
            }
            else
            {
                uiMain.instance.pop_okcancel.OnOKHandler = OnConfirmRetreat;
                uiMain.instance.pop_okcancel.Show("Retreat", StringHelper.GetContentString("confirmretreat"), 3, game.Goods.None, 0, game.Goods.None, 0, game.Goods.None, 0);
            }
        }

        protected void OnConfirmRetreat()
        {
            ctrlWorld.instance.Retreat();
        }

        /// <summary>
        /// Ends a replay by setting the world state directly, then leaves the screen the same way
        /// closing the result does.
        /// </summary>
        protected void OnConfirmEndReplay()
        {
            ctrlWorld.instance.world_state = ctrlWorld.WorldState.EndBattle;
            _grp_result._pop.MoveOut();
            _pop_replay_end.MoveOut();
            uiMain.instance.pop_loading.MoveIn();
        }

        /// <summary>
        /// Replays show the replay-end popup, and live battles that need no result go straight to
        /// loading. Otherwise the result popup is filled from ctrlWorld's final rate and stars.
        /// </summary>
        public void OnEndBattle()
        {
            if (ctrlWorld.instance.is_replay)
            {
                _pop_replay_end.MoveIn();
            }
            else
            if (!ctrlWorld.instance.result_required)
            {
                _grp_result._pop.MoveOut();
                _pop_replay_end.MoveOut();
                uiMain.instance.pop_loading.MoveIn();
            }
            else
            {
                //---- 결과 팝업
                float rate = 0;
                int stars = 0;

                ctrlWorld.instance.getBattleRate(ref rate, ref stars);

                _grp_result._icn_stars.count = stars;
                _grp_result._txt_rate.text = string.Format("({0}%)", (int)(rate * 100));
                // Each gain is the capped plunder pool times the final rate, as in Update's live
                // readout; the rank sign is + with any star and - with none.
                _grp_result._gold_value.text = "+ " + StringHelper.MakeCommaNumber((int)(_grp_plunder._ori_gold * rate));
                _grp_result._food_value.text = "+ " + StringHelper.MakeCommaNumber((int)(_grp_plunder._ori_food * rate));
                _grp_result._tactic_value.text = "+ " + StringHelper.MakeCommaNumber((int)(_grp_plunder._ori_tactic * rate));
                _grp_result._rank_value.text = (stars > 0 ? "+ " : "- ") + ctrlWorld.instance.acq_rank_point;

                //---- 사용부대 인원수
                for (int i = 0; i < _grp_result._used.Count; i++)
                    Destroy(_grp_result._used[i].gameObject);

                _grp_result._used.Clear();

                var forces = ctrlWorld.instance.forces;
                for (int i = 0; i <  forces.Count; i++)
                {
                    // Lists only forces whose remaining count differs from their unit count.
                    if (forces[i].ucount == forces[i].remain)
                        continue;

                    var go = GameObject.Instantiate<GameObject>(_grp_result._obj_unit);
                    go.SetActive(true);
                    go.transform.SetParent(_grp_result._tr_unit);
                    go.transform.localScale = Vector3.one;

                    var uw = go.GetComponent<grpUsedTroopEntry>();
                    uw.info = forces[i];

                    _grp_result._used.Add(uw);
                }

                // Passes (0, 1), the top-left normalized scroll position, for the used-troop list.
                uiMain.instance.ScrollNextFrame(_grp_result._sc_unit, new Vector2(0, 1));

                //---- open
                _grp_result._pop.MoveIn();

                //---- sound
                MonoSingleton<SoundHelper>.instance.StopMusic();
                // The music stops, and a win sound plays if any star was won, a lose sound
                // otherwise.
                MonoSingleton<SoundHelper>.instance.PlayOneShot(stars > 0 ? "win" : "lose", true);
            }
        }

        /// <summary>
        /// Shows the ally popup on the left side.
        /// </summary>
        public void AtkAllyArrived()
        {
            StartCoroutine(ShowAllyPop(_ally_left));
        }

        /// <summary>
        /// Shows the ally popup on the right side.
        /// </summary>
        public void DefAllyArrived()
        {
            StartCoroutine(ShowAllyPop(_ally_right));
        }

        /// <summary>
        /// Shows the popup, turns its camera on and plays a sound. After 3 seconds it sends the
        /// popup out, and after one more second it turns the camera off, so the camera stays on
        /// while the popup leaves.
        /// </summary>
        protected IEnumerator ShowAllyPop(grpAllyAppear grp)
        {
            grp._pop.MoveIn();
            grp._camera.gameObject.SetActive(true);
            MonoSingleton<SoundHelper>.instance.PlayOneShot("allyappear", false);
            yield return new WaitForSeconds(3);
            grp._pop.MoveOut();
            grp._camera.gameObject.SetActive(true);

            yield return new WaitForSeconds(1);
            grp._camera.gameObject.SetActive(false);
        }

        /// <summary>
        /// Each frame advances the troop slide and the countdown, then reads ctrlWorld's time and
        /// rate, feeds the acquired amounts to the resource bars, and starts star effects for newly
        /// won stars.
        /// </summary>
        protected override void Update()
        {
            base.Update();

            float dt = Time.deltaTime;

            //---- troops
            if (_tr_units_time > 0)
            {
                _tr_units_time -= dt;
                if (_tr_units_time < 0)
                    _tr_units_time = 0;

                // Fallback for when Start read no usable template width.
                if ((_tr_units_mv_unit <= 0) && (_forces.Count > 0))
                    _tr_units_mv_unit = _forces[0].gameObject.GetComponent<RectTransform>().sizeDelta.x;

                Vector3 x, y;
                x = y = _tr_units.localPosition;
                x.x = _tr_units_last;
                // The target x is the rest position shifted by idx entries, and the lerp weight
                // runs from 0 to 1 over TROOPS_SCROLL_TIME.
                y.x = _tr_units_orgin_x + _tr_units_idx * _tr_units_mv_unit;
                _tr_units.localPosition = Vector3.Lerp(x, y, (TROOPS_SCROLL_TIME - _tr_units_time) / TROOPS_SCROLL_TIME);
            }

            //---- count down
            if (_count_down > 0)
            {
                _count_down -= dt;
                if (_count_down < 0)
                    _count_down = 0;

                // Example: 9.4 seconds left gives count 9, shown as 10, and seek 0.4; within each
                // second the number shrinks from about 1.5x toward 1x.
                int count = (int)_count_down;
                float seek = _count_down - count;

                _grp_start._txt_count.transform.localScale = Vector3.one * (1 + Mathf.Sin(seek * Mathf.PI * 0.5f) * 0.5f);

                _grp_start._txt_count.text = "" + (count + 1);

                // At zero the battle starts and the popup leaves; _count_down stays 0, so this
                // runs once.
                if (_count_down <= 0)
                {
                    ctrlWorld.instance.OnStartBattle();
                    _grp_start._pop.MoveOut();
                }
            }

            //---- 전투중 시간
            float t = ctrlWorld.instance.battle_time;
            int min = (int)(t / 60);
            int sec = (int)(t - min * 60);
            _txt_battle_time.text = string.Format("{0:00}:{1:00}", min, sec);

            //---- 전투중 획득율 갱신
            float rate = 0;
            int stars = 0;
            ctrlWorld.instance.getBattleRate(ref rate, ref stars);

            _grp_rate._txt_rate.text = string.Format("({0}%)", (int)(rate * 100));

            // The acquired amount is the plunder pool times the rate, and the plunder readout
            // shows what remains. Example: a pool of 8,000 at rate 0.35 gives 2,800 acquired and
            // 5,200 left.
            _grp_my_goods._gold.acq_value = (int)(_grp_plunder._ori_gold * rate);
            _grp_plunder._txt_gold.text = StringHelper.MakeCommaNumber(_grp_plunder._ori_gold - _grp_my_goods._gold.acq_value);
            _grp_my_goods._gold.Update(dt);

            _grp_my_goods._food.acq_value = (int)(_grp_plunder._ori_food * rate);
            _grp_plunder._txt_food.text = StringHelper.MakeCommaNumber(_grp_plunder._ori_food - _grp_my_goods._food.acq_value);
            _grp_my_goods._food.Update(dt);

            _grp_my_goods._tactic.acq_value = (int)(_grp_plunder._ori_tactic * rate);
            _grp_plunder._txt_tactic.text = StringHelper.MakeCommaNumber(_grp_plunder._ori_tactic - _grp_my_goods._tactic.acq_value);
            _grp_my_goods._tactic.Update(dt);

            //---- 전투중 별 획득 이펙트
            if (_star_time > 0)
            {
                _star_time -= dt;
                if (_star_time < 0)
                    _star_time = 0;
            }

            // When the star count changes, ctrlWorld is asked to send at once. On a rise, each new
            // star gets an effect delayed by the current _star_time, which grows by 0.5 per star.
            // Example: going from 0 to 2 stars with no pending delay starts star 0 now and star 1
            // after 0.5 s.
            if (_grp_rate._star_count != stars)
            {
                ctrlWorld.instance.SendNow();

                int need_star = stars - _grp_rate._star_count;

                for (int i = 0; i < need_star; i++)
                {
                    int at = _grp_rate._star_count++;
                    StartCoroutine(ProcessStarEffect(at, _star_time));

                    _star_time += 0.5f;
                }
            }
        }

        /// <summary>
        /// Animates star idx from the origin into its background slot and pops the rating message;
        /// the waits use real time, while the steps advance by Time.deltaTime each frame.
        /// </summary>
        protected IEnumerator ProcessStarEffect(int idx, float delay)
        {
            yield return new WaitForSecondsRealtime(delay);
            
            //---- sound
            MonoSingleton<SoundHelper>.instance.PlayOneShot("acqstar", true);

            //---- shwo star
            _grp_rate._img_stars[idx].gameObject.SetActive(true);
            var rt_star = _grp_rate._img_stars[idx].gameObject.GetComponent<RectTransform>();
            var rt_back = _grp_rate._img_backs[idx].gameObject.GetComponent<RectTransform>();
            var ori_size = rt_star.sizeDelta;

            // The star starts at zero size at world position (0, 0).
            rt_star.sizeDelta = new Vector2(0,0);
            rt_star.position = new Vector2(0, 0);

            //---- good or ex
            _grp_rate._txt_rate_message.gameObject.SetActive(true);
            var rt_msg = _grp_rate._txt_rate_message.gameObject.GetComponent<RectTransform>();
            rt_msg.localScale = Vector3.zero;

            // The message matches the star's index, and the new color has full alpha, which undoes
            // an earlier fade; other indices keep the previous text.
            switch (idx)
            {
                case 0:
                    _grp_rate._txt_rate_message.text = "Good!!";
                    _grp_rate._txt_rate_message.color = new Color(1, 200 / 255.0f, 70 / 255.0f);
                    break;
                case 1:
                    _grp_rate._txt_rate_message.text = "Greate!!";
                    _grp_rate._txt_rate_message.color = new Color(120 / 255.0f, 1, 250 / 255.0f);
                    break;
                case 2:
                    _grp_rate._txt_rate_message.text = "Perfect!!";
                    _grp_rate._txt_rate_message.color = new Color(120 / 255.0f, 1, 130 / 255.0f);
                    break;
            }

            //---- step 1
            float state_time = 0;
            // Step 1, 0.3 s: the size grows to 5x plus a sine bump, reaching about 5.5x halfway.
            float STATE_TIME = 0.3f;

            while (state_time <= STATE_TIME)
            {
                if (state_time > STATE_TIME)
                    state_time = STATE_TIME;

                rt_star.sizeDelta = ori_size * (state_time / STATE_TIME * 5 + Mathf.Sin(Mathf.PI * state_time / STATE_TIME) * 3);

                // Only the latest star drives the shared message, so overlapping effects do not
                // fight over it.
                if (idx + 1 == _grp_rate._star_count)
                {
                    rt_msg.localScale = Vector3.one * (state_time / STATE_TIME + Mathf.Sin(Mathf.PI * state_time / STATE_TIME) * 0.3f);
                }

                state_time += Time.deltaTime;
                yield return new WaitForEndOfFrame();
            }

            // Snaps to the end state of step 1, since the loop can stop just past it.
            rt_star.sizeDelta = ori_size * 5;
            if (idx + 1 == _grp_rate._star_count)
            {
                rt_msg.localScale = Vector3.one;
            }

            yield return new WaitForSecondsRealtime(0.3f);
            //----- step 2
            state_time = 0;
            // Step 2, 0.5 s: the size eases from 5x back to 1x, the position moves from the origin
            // toward the slot's position, scaled by the same sine, and the message fades out.
            STATE_TIME = 0.5f;

            while (state_time < STATE_TIME)
            {
                if (state_time > STATE_TIME)
                    state_time = STATE_TIME;
                
                rt_star.sizeDelta = ori_size + ori_size * (1 - Mathf.Sin(Mathf.PI * 0.5f * state_time / STATE_TIME)) * 4;
                rt_star.position = rt_back.position * Mathf.Sin(Mathf.PI * 0.5f * state_time / STATE_TIME);

                if (idx + 1 == _grp_rate._star_count)
                {
                    var col = _grp_rate._txt_rate_message.color;
                    col.a = Mathf.Cos(Mathf.PI * 0.5f * state_time / STATE_TIME);
                    _grp_rate._txt_rate_message.color = col;
                }

                state_time += Time.deltaTime;
                yield return new WaitForEndOfFrame();
            }

            // Final snap to the original size and the slot's position; the message is hidden only
            // if no later star has taken it.
            rt_star.sizeDelta = ori_size;
            rt_star.position = rt_back.position;
            if (idx + 1 == _grp_rate._star_count)
            {
                _grp_rate._txt_rate_message.gameObject.SetActive(false);
            }
        }
    }
}
