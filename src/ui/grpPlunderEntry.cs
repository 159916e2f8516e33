/*
 * Shows one plunder target, either another player's castle set through atk_castle or an NPC set
 * through atk_npc. Both setters fill the name, castle level and a search-time gauge. Only castle
 * targets compute distance and a distance buff, using device or IP location the same way as the
 * friend rows. For castle targets, FixedUpdate refreshes that every 5 seconds and keeps the gauge
 * current. The attack button runs a chain of checks: troops, then search time, then shield. It
 * then resolves the attacker's position and sends the castle or NPC plunder-ready request through
 * NetHelper.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using misc;
using game;


namespace ui
{
    public class grpPlunderEntry : MonoBehaviour
    {
        /// <summary>
        /// Seconds between distance and buff refreshes for castle targets.
        /// </summary>
        protected const float LOCATION_QUERY_TIME = 5.0f;

        [SerializeField]
        protected Image _img_icon;

        [SerializeField]
        protected Image _img_time;

        [SerializeField]
        protected GameObject _grp_buff;

        [SerializeField]
        protected Text _txt_buff;

        [SerializeField]
        protected Text _txt_name;

        [SerializeField]
        protected Text _txt_castle;

        [SerializeField]
        protected Text _txt_distance;


        protected float _state_time = 0;

        protected bool _attacked;


        /// <summary>
        /// Set for player-castle targets. It is null for NPC rows, and distance logic, FixedUpdate
        /// and OnAttackConfirm branch on this.
        /// </summary>
        protected AtkCastle _atk_castle;

        public AtkCastle atk_castle
        {
            set
            {
                _atk_castle = value;
                _txt_name.text = _atk_castle.alias + " Lv." + _atk_castle.level;
                BuildingModel bmodel = MonoSingleton<DataHelper>.instance.getBuildingModel(_atk_castle.btid);
                _txt_castle.text = StringHelper.GetContentString(BuildType.Castle.ToString()) + " Lv. " + bmodel.level;
                _txt_distance.text = string.Empty;
                _grp_buff.SetActive(false);
                CalcDistance();

                // The gauge is 1 minus remaining search time over the configured total, for
                // example 60 of 300 gives 0.8.
                _img_time.fillAmount = 1 - (float)MonoSingleton<DataHelper>.instance.plunder_research_time / MonoSingleton<DataHelper>.instance.getGameValue("PLUNDER_RESEARCH_TIME").num;


                if (_atk_castle.facebook.Length > 0)
                {
                    ImageCacher.DownloadSprite("https://graph.facebook.com/" + _atk_castle.facebook + "/picture", this, "OnDownloadSprite", this);
                }
            }
        }

        protected void OnDownloadSprite(ImageCacher.Param param)
        {
            _img_icon.sprite = param._data._sprite;
        }


        /// <summary>
        /// Set for NPC targets. Its name comes from a content string keyed by the NPC gid.
        /// </summary>
        protected AtkNPC _atk_npc;

        public AtkNPC atk_npc
        {
            set
            {
                _atk_npc = value;
                _txt_name.text = StringHelper.GetContentString("npcalias" + _atk_npc.gid);
                BuildingModel bmodel = MonoSingleton<DataHelper>.instance.getBuildingModel(_atk_npc.btid);
                _txt_castle.text = StringHelper.GetContentString(BuildType.Castle.ToString()) + " Lv. " + bmodel.level;
                _txt_distance.text = string.Empty;
                // NPC rows start no distance calculation, so they show no distance or buff.
                _grp_buff.SetActive(false);

                _img_time.fillAmount = 1 - (float)MonoSingleton<DataHelper>.instance.plunder_research_time / MonoSingleton<DataHelper>.instance.getGameValue("PLUNDER_RESEARCH_TIME").num;
            }
        }


        protected void OnDestroy()
        {
            if (_findByIPRequest != null)
            {
                _findByIPRequest.OnComplete -= OnFindLocationComplete;
            }
        }


        /// <summary>
        /// Pending IP lookup. It is kept so its handler can be detached on a new lookup or on
        /// destroy.
        /// </summary>
        protected OnlineMapsWWW _findByIPRequest;

        /// <summary>
        /// Device location if running, otherwise an IP lookup, with the previous lookup's handler
        /// detached first. The vector is x = longitude, y = latitude.
        /// </summary>
        protected void CalcDistance()
        {
            if (Input.location.isEnabledByUser && Input.location.status == LocationServiceStatus.Running)
            {
                LocationInfo li = Input.location.lastData;
                AdjustDistance(new Vector2(li.longitude, li.latitude));
            }
            else
            {
                if (_findByIPRequest != null)
                {
                    _findByIPRequest.OnComplete -= OnFindLocationComplete;
                }
                _findByIPRequest = OnlineMapsUtils.GetWWW("https://ipinfo.io/json");
                _findByIPRequest.OnComplete += OnFindLocationComplete;
            }
        }

        protected void OnFindLocationComplete(OnlineMapsWWW www)
        {
            _findByIPRequest = null;

            Vector2 loc = ctrlWorld.ParseLocation(www);
            AdjustDistance(loc);
        }

        /// <summary>
        /// Computes the attack buff and the distance text for a castle target.
        /// </summary>
        protected void AdjustDistance(Vector2 loc)
        {
            if (!gameObject.activeInHierarchy)
            {
                return;
            }

            Vector2 castle_pos = MonoSingleton<DataHelper>.instance.castle_pos;

            double dist_ip = 0;
            double dist_castle = 0;
            double dist = 0;

            GameValue gv_dist = MonoSingleton<DataHelper>.instance.getGameValue("PLUNDER_BUFF_DISTANCE");
            int gv_buff = MonoSingleton<DataHelper>.instance.getGameValue("PLUNDER_BUFF_VALUE").num;
            int gv_buff_max = MonoSingleton<DataHelper>.instance.getGameValue("PLUNDER_BUFF_VALUE_MAX").num;
            int cur_buff = 0;
            // Each friend near any of three points adds PLUNDER_BUFF_VALUE. The points are your
            // current location, your castle and the target castle. The sum is capped at
            // PLUNDER_BUFF_VALUE_MAX, and the loop stops once the cap is reached.
            Dictionary<string, FriendBean>.ValueCollection.Enumerator friends = MonoSingleton<DataHelper>.instance.getFriends();
            while (friends.MoveNext())
            {
                FriendBean fb = friends.Current;
                dist_ip = ctrlWorld.getDistanceFromLatLonInKm(loc.y, loc.x, fb.y, fb.x);
                dist_castle = ctrlWorld.getDistanceFromLatLonInKm(castle_pos.y, castle_pos.x, fb.y, fb.x);
                double castle_dist = ctrlWorld.getDistanceFromLatLonInKm(_atk_castle.y, _atk_castle.x, fb.y, fb.x);
                dist = dist_ip < dist_castle ? dist_ip : dist_castle;
                // A friend's distance is the smallest of the three, so being near the target alone
                // is enough.
                dist = dist < castle_dist ? dist : castle_dist;
                if (gv_dist.num >= dist)
                {
                    cur_buff += gv_buff;
                    if (cur_buff >= gv_buff_max)
                    {
                        cur_buff = gv_buff_max;
                        break;
                    }
                }
            }

            // The target's distance is the smaller of current location and own castle to target.
            // This value also feeds the text below.
            dist_ip = ctrlWorld.getDistanceFromLatLonInKm(loc.y, loc.x, _atk_castle.y, _atk_castle.x);
            dist_castle = ctrlWorld.getDistanceFromLatLonInKm(castle_pos.y, castle_pos.x, _atk_castle.y, _atk_castle.x);
            dist = dist_ip < dist_castle ? dist_ip : dist_castle;
            if (gv_dist.num >= dist)
            {
                // The distance-only bonus is added after the friend cap. For example, with value 5
                // and max 15, four nearby friends give 15, and a nearby target then raises it past
                // 15.
                cur_buff += MonoSingleton<DataHelper>.instance.getGameValue("PLUNDER_BUFF_DIST_ONLY").num;
            }

            if (cur_buff > 0)
            {
                _txt_buff.text = cur_buff + "% up";
                _grp_buff.SetActive(true);
            }
            else
            {
                _grp_buff.SetActive(false);
            }

            // Formats the target distance and the buff percent into the localized description.
            _txt_distance.text = string.Format(StringHelper.GetContentString("plunderdistdesc"), StringHelper.MakeDistance(dist), cur_buff);

            _state_time = LOCATION_QUERY_TIME;
        }


        /// <summary>
        /// Only castle rows tick, so an NPC row's gauge keeps the value set in its setter.
        /// </summary>
        protected void FixedUpdate()
        {
            if (_atk_castle == null || !gameObject.activeInHierarchy)
            {
                return;
            }
            if (_state_time > 0)
            {
                _state_time -= Time.deltaTime;
                if (_state_time <= 0)
                {
                    CalcDistance();
                    _state_time = LOCATION_QUERY_TIME;
                }
            }

            _img_time.fillAmount = 1 - (float)MonoSingleton<DataHelper>.instance.plunder_research_time / MonoSingleton<DataHelper>.instance.getGameValue("PLUNDER_RESEARCH_TIME").num;
        }

        /// <summary>
        /// The checks run in a fixed order. With no trained units it warns and stops. With search
        /// time used up it offers a new search instead of attacking. With an active shield it asks
        /// for confirmation first. Otherwise it attacks at once.
        /// </summary>
        public void OnClickAttack()
        {
            if (MonoSingleton<TrainingQueue>.instance.unit_occupied <= 0)
            {
                uiMain.instance.ui_warning.AddMessage(StringHelper.GetContentString("needtroops"));
                return;
            }

            if (MonoSingleton<DataHelper>.instance.plunder_research_time <= 0)
            {
                uiMain.instance.pop_okcancel.OnOKHandler = OnResearchConfirm;
                uiMain.instance.pop_okcancel.Show("Confirm", StringHelper.GetContentString("askatkresearch"), 3,
                    Goods.None, 0, Goods.None, 0, Goods.None, 0);
                return;
            }

            if (MonoSingleton<DataHelper>.instance.shield > 0)
            {
                uiMain.instance.pop_okcancel.OnOKHandler = OnAttackConfirm;
                // The warning text includes the configured shield loss value.
                uiMain.instance.pop_okcancel.Show("Confirm", String.Format(StringHelper.GetContentString("confirmatkshield"), MonoSingleton<DataHelper>.instance.getGameValue("PLUNDER_LOST_SHIELD").num), 3,
                    Goods.None, 0, Goods.None, 0, Goods.None, 0);
                return;
            }

            OnAttackConfirm();
        }

        /// <summary>
        /// Shows the network wait before the position is known, so the IP lookup path also keeps
        /// the wait visible.
        /// </summary>
        protected void OnAttackConfirm()
        {
            uiMain.instance.PopupNetWait(true);

            // NPC targets skip location lookup and use the map's current position.
            if (_atk_castle == null)
            {
                RequestPlunderReady(OnlineMaps.instance.position);
                return;
            }

            if (Input.location.isEnabledByUser && Input.location.status == LocationServiceStatus.Running)
            {
                LocationInfo li = Input.location.lastData;
                RequestPlunderReady(new Vector2(li.longitude, li.latitude));
            }
            else
            {
                // This lookup is not stored, so OnDestroy does not detach it.
                OnlineMapsWWW www = OnlineMapsUtils.GetWWW("https://ipinfo.io/json");
                www.OnComplete += OnRequestAttackPosition;
            }
        }

        protected void OnResearchConfirm()
        {
            uiMain.instance.OnClickSearchPlunder();
        }

        protected void OnRequestAttackPosition(OnlineMapsWWW www)
        {
            Vector2 loc = ctrlWorld.ParseLocation(www);
            RequestPlunderReady(loc);
        }

        /// <summary>
        /// Clears the stored revenge string, then sends the castle's pcode or the NPC's gid
        /// together with the attacker's position.
        /// </summary>
        protected void RequestPlunderReady(Vector2 cur_pos)
        {
            ctrlWorld.instance.str_revenge = string.Empty;
            if (_atk_castle != null)
            {
                MonoSingleton<NetHelper>.instance.RequestPlunderReady(_atk_castle.pcode, cur_pos);
            }
            else if (_atk_npc != null)
            {
                MonoSingleton<NetHelper>.instance.RequestPlunderNPCReady(_atk_npc.gid, cur_pos);
            }
        }


    } // class grpPlunderEntry

} // namespace ui
