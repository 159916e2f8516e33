/*
 * Shows one friend row: portrait, alias, level, castle level, distance, troop-send status and last
 * login. Assigning friend_bean fills the static text and starts a distance calculation. That
 * calculation uses the device location when it is running, or otherwise an IP-based location
 * lookup whose callback finishes the job in AdjustDistance. AdjustDistance resets a 5-second
 * countdown. FixedUpdate counts it down and recalculates, so distance and status text refresh
 * periodically while the row is active. The send button hands this row to the send-troops popup,
 * which can call AdjustTroopsCount to update the count label.
 */
using UnityEngine;
using UnityEngine.UI;
using misc;
using game;


namespace ui
{
    public class grpGameFriend : MonoBehaviour
    {
        /// <summary>
        /// Seconds between distance refreshes.
        /// </summary>
        protected const float LOCATION_QUERY_TIME = 5.0f;

        [SerializeField]
        protected Image _img_portrait;

        [SerializeField]
        protected Text _txt_desc1;

        [SerializeField]
        protected Text _txt_desc2;

        [SerializeField]
        protected Button _btn_request;

        [SerializeField]
        protected Button _btn_send;

        [SerializeField]
        protected Text _txt_send;


        /// <summary>
        /// Countdown to the next refresh. It starts at 0, so periodic refresh begins only after the
        /// first AdjustDistance completes.
        /// </summary>
        protected float _state_time = 0;

        protected OnlineMapsWWW _findByIPRequest;


        protected FriendBean _friend_bean;

        public FriendBean friend_bean
        {
            get { return _friend_bean; }
            set
            {
                _friend_bean = value;
                AdjustFriendBean();
            }
        }

        public void AdjustFriendBean()
        {
            if (_friend_bean == null)
            {
                return;
            }

            // A portrait is requested only when the friend has a non-empty external profile id.
            // OnDownloadSprite applies it when it arrives.
            if (_friend_bean.facebook.Length > 0)
            {
                ImageCacher.DownloadSprite("https://graph.facebook.com/" + _friend_bean.facebook + "/picture", this, "OnDownloadSprite", this);
            }
            _txt_desc1.text = _friend_bean.alias + "\nLv." + _friend_bean.level;
            BuildingModel model = MonoSingleton<DataHelper>.instance.getBuildingModel(_friend_bean.castle);
            _txt_desc1.text += "\n" + StringHelper.GetContentString(BuildType.Castle.ToString()) + " Lv. " + model.level;
            // The distance text is cleared first, because the IP lookup path fills it only later,
            // when its callback runs.
            _txt_desc2.text = string.Empty;
            CalcDistance();
            CastleModel cmodel = MonoSingleton<DataHelper>.instance.getCastleModel(model.functiontid);
            // The send label shows troops already sent against the castle's limit, for example
            // "(3/10)" above "Send Troops".
            _txt_send.text = "(" + _friend_bean.troops + "/" + cmodel.maxfriendtroops + ")\nSend Troops";
        }

        /// <summary>
        /// Rebuilds only the send label, from the same castle model chain as AdjustFriendBean, so
        /// the troop count can change without redoing the rest.
        /// </summary>
        public void AdjustTroopsCount()
        {
            BuildingModel model = MonoSingleton<DataHelper>.instance.getBuildingModel(_friend_bean.castle);
            CastleModel cmodel = MonoSingleton<DataHelper>.instance.getCastleModel(model.functiontid);
            _txt_send.text = "(" + _friend_bean.troops + "/" + cmodel.maxfriendtroops + ")\nSend Troops";
        }

        protected void CalcDistance()
        {
            // Device location is used only when the user enabled it and the service is running.
            // The location vector is packed as x = longitude, y = latitude.
            if (Input.location.isEnabledByUser && Input.location.status == LocationServiceStatus.Running)
            {
                LocationInfo li = Input.location.lastData;
                AdjustDistance(new Vector2(li.longitude, li.latitude));
            }
            else
            {
                // Any earlier lookup's handler is detached before a new one is issued, so only the
                // latest response updates this row.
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
        /// A result that arrives while the row is hidden is dropped, and the countdown is not
        /// reset.
        /// </summary>
        protected void AdjustDistance(Vector2 loc)
        {
            if (!gameObject.activeInHierarchy)
            {
                return;
            }

            // The shown distance is the smaller of current location to friend and own castle to
            // friend. The y components are passed as latitudes.
            double dist_ip = ctrlWorld.getDistanceFromLatLonInKm(loc.y, loc.x, _friend_bean.y, _friend_bean.x);
            Vector2 castle_pos = MonoSingleton<DataHelper>.instance.castle_pos;
            double dist_castle = ctrlWorld.getDistanceFromLatLonInKm(castle_pos.y, castle_pos.x, _friend_bean.y, _friend_bean.x);
            double dist = dist_ip < dist_castle ? dist_ip : dist_castle;
            _txt_desc2.text = StringHelper.MakeDistance(dist);
            // Once sends reach FRIEND_SEND_MAX, the row shows the reset countdown in place of the
            // sent / max count.
            if (_friend_bean.send >= MonoSingleton<DataHelper>.instance.getGameValue("FRIEND_SEND_MAX").num)
            {
                _txt_desc2.text += "\nSend Reset : " + StringHelper.MakeRemainTimeString((int)_friend_bean.reset, false);
            }
            else
            {
                _txt_desc2.text += "\nTroops Send : " + _friend_bean.send + " / " + MonoSingleton<DataHelper>.instance.getGameValue("FRIEND_SEND_MAX").num;
            }
            _txt_desc2.text += "\n" + StringHelper.MakeTimeString((int)_friend_bean.lastlogin) + " " + StringHelper.GetContentString("ago");

            // Restarting the countdown here keeps refreshes about 5 seconds apart, after each
            // completed calculation.
            _state_time = LOCATION_QUERY_TIME;
        }

        protected void OnDownloadSprite(ImageCacher.Param param)
        {
            _img_portrait.sprite = param._data._sprite;
        }

        /// <summary>
        /// Detaches the pending lookup so its callback does not reach a destroyed row.
        /// </summary>
        protected void OnDestroy()
        {
            if (_findByIPRequest != null)
            {
                _findByIPRequest.OnComplete -= OnFindLocationComplete;
            }
        }

        /// <summary>
        /// Ticks only for active rows with a bean. When the countdown crosses zero it recalculates
        /// and restarts at 5 seconds.
        /// </summary>
        protected void FixedUpdate()
        {
            if (_friend_bean == null || !gameObject.activeInHierarchy)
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
        }

        public void OnClickRequest()
        {

        }

        public void OnClickSend()
        {
            uiMain.instance.pop_send_troops.Show(this);
        }

    } // class grpGameFriend

} // namespace ui
