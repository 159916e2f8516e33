/*
 * Holds the game's static rule tables and the signed-in player's live state in one singleton, and
 * advances that state over time. Rule tables arrive one kind at a time through OnModels, which
 * picks a table by index and replaces its whole contents. The lookup, path and cost helpers below
 * read those tables. Player data comes in through property setters and the
 * OnChange/OnBuildingAdded callbacks. FixedUpdate then counts down shield, shop, friend and
 * building timers by real elapsed seconds, and turns finished production cycles into resources,
 * storage loads, UI refreshes and achievement progress. Initialize must run first. Ticking stays
 * off until castle_pos is moved away from its default of 256,256.
 */
using misc;
using UnityEngine;
using System;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using ui;

namespace game
{

	//
	// 游戏数据类
	//
	public class DataHelper : MonoSingleton<DataHelper> 
	{
		/// <summary>
		/// Keyed by the row's name and filled by OnModels case 0. The cash conversion helpers read
		/// .num straight from getGameValue, so the rows they name must be loaded before those
		/// helpers are called.
		/// </summary>
		protected Dictionary<string, GameValue> _game_values = new Dictionary<string, GameValue>();
		/// <summary>
		/// Keyed by player level. OnModels case 1 also sets _max_player_level from the row whose
		/// maxlevel flag is 1.
		/// </summary>
		protected Dictionary<int, ExpModel> _exp_model = new Dictionary<int, ExpModel>();
		protected Dictionary<int, BuildingModel> _building_model = new Dictionary<int, BuildingModel>();
		protected Dictionary<int, BuilderModel> _builder_model = new Dictionary<int, BuilderModel>();
		protected Dictionary<int, CastleModel> _castle_model = new Dictionary<int, CastleModel>();
		protected Dictionary<int, ProduceModel> _produce_model = new Dictionary<int, ProduceModel>();
		protected Dictionary<int, StorageModel> _storage_model = new Dictionary<int, StorageModel>();
		protected Dictionary<int, AcademyModel> _academy_model = new Dictionary<int, AcademyModel>();
		protected Dictionary<int, UnitLevelModel> _unitlevel_model = new Dictionary<int, UnitLevelModel>();
		protected Dictionary<int, CampModel> _camp_model = new Dictionary<int, CampModel>();
		protected Dictionary<int, ForgeModel> _forge_model = new Dictionary<int, ForgeModel>();
		protected Dictionary<int, UnitStatusModel> _stat_model = new Dictionary<int, UnitStatusModel>();
		protected Dictionary<int, UnitAttribModel> _attrib_model = new Dictionary<int, UnitAttribModel>();
		/// <summary>
		/// One entry per attack group id (gid). Each list keeps its rows in the order they arrived,
		/// since several attack rows can share a group.
		/// </summary>
		protected Dictionary<int, List<UnitAttackModel> > _attack_model = new Dictionary<int, List<UnitAttackModel> >();
		protected Dictionary<int, UnitBulletModel> _bullet_model = new Dictionary<int, UnitBulletModel>();
		protected Dictionary<int, UnitDamageModel> _damage_model = new Dictionary<int, UnitDamageModel>();
		protected Dictionary<int, UnitEnchantModel> _enchant_model = new Dictionary<int, UnitEnchantModel>();
		/// <summary>
		/// Keyed by achievement type. Each value is the first row of its type, and that row's
		/// groups list holds every tier of the type, including itself.
		/// </summary>
		protected Dictionary<string, AchieveModel> _achieve_model = new Dictionary<string, AchieveModel>();
		protected Dictionary<int, TowerModel> _tower_model = new Dictionary<int, TowerModel>();
		/// <summary>
		/// One head row per run of equal diff values, in arrival order. Each head's models list
		/// holds the score bands for that diff. getRankScoreModel walks this list in two stages.
		/// </summary>
		protected List<RankScoreModel> _rank_score_model = new List<RankScoreModel>();
		protected Dictionary<int, PropModel> _prop_model = new Dictionary<int, PropModel>();
		/// <summary>
		/// Stays null until OnModels case 20 runs. The list is then stored by reference.
		/// </summary>
		protected List<ShopModel> _shop_model;
		/// <summary>
		/// PlayerPrefs key under which the device code persists between sessions.
		/// </summary>
		private const string DEVICE_CODE_KEY = "deviceCode_Dev";

		protected Dictionary<string, FriendBean> _friends = new Dictionary<string, FriendBean>();
		protected Dictionary<int, BuildingBean> _buildings = new Dictionary<int, BuildingBean>();
		/// <summary>
		/// getRealUnitTID treats null as having no research and returns the base unit id unchanged.
		/// </summary>
		protected List<ResearchBean> _researchs;
		protected List<ShopBean> _shop_beans;

		protected DeviceBean _device_bean;
		protected PlayerBean _player_bean;
		protected Dictionary<string, Achieve> _achieves = new Dictionary<string, Achieve>();
		/// <summary>
		/// 256,256 marks the castle position as unset. FixedUpdate skips all timers while either
		/// coordinate equals 256.
		/// </summary>
		protected Vector2 _castle_pos = new Vector2(256f,256f);
		protected string _player_alias = "ttt";
		protected string _facebook_id = string.Empty;
		protected string _customer_no = string.Empty;
		protected string _hello_msg = string.Empty;
		protected string _last_login = string.Empty;
		protected bool _has_new_building = false;
		protected bool _has_level_up = false;		
		protected bool _has_day_update = false;		
		protected int _max_player_level = 0;
		protected float _plundring = 0;
		protected bool _is_login = false;
		/// <summary>
		/// realtimeSinceStartup as read by the previous FixedUpdate. It is refreshed even on ticks
		/// that return early, so time spent skipped is dropped rather than replayed later.
		/// </summary>
		protected float _last_real_time = 0;
		/// <summary>
		/// Countdown in seconds. FixedUpdate lowers it by elapsed real time and stops it at 0.
		/// </summary>
		protected float _plunder_research_time;

		/// <summary>
		/// Reports logged in only while both the flag is set and a player bean exists.
		/// </summary>
		public bool isLogin {
			set{ _is_login = value;}
			get{
				return _is_login && _player_bean != null;
			}
		}

		public float plundring{
			set{ _plundring = value;}
			get{ return _plundring;}
		}

		public int level{ 
			get{ 
				return _player_bean == null ? 0 : _player_bean.pLevel;
			}
		}

		public int curr_exp{
			get{
				return 0;
			}
		}

		public int next_exp{
			get{
				return 0;
			}
		}

		public float exp_rate{
			get{
				return 0;
			}
		}

		/// <summary>
		/// Like the other resource properties below, writes are ignored and reads return 0 while no
		/// player bean is set. The setter does not clamp, so cap checks against max_gold happen in
		/// callers such as OnCompleteBuildingNormal.
		/// </summary>
		public int gold{
			set{ 
				if(this._player_bean != null){
					this._player_bean.pGold = value;
				}
			}
			get{ 
				return _player_bean == null ? 0 : _player_bean.pGold;
			}
		}
		
		public int max_gold{
			set{ 
				if(this._player_bean != null){
					this._player_bean.pMaxGold = value;
				}
			}
			get{ 
				return _player_bean == null ? 0 : _player_bean.pMaxGold;
			}
		}
	
		public int cash{
			set{ 
				if(this._player_bean != null){
					this._player_bean.pCash = value;
				}
			}
			get{ 
				return _player_bean == null ? 0 : _player_bean.pCash;
			}
		}
		
		public int food{
			set{ 
				if(this._player_bean != null){
					this._player_bean.pFood = value;
				}
			}
			get{ 
				return _player_bean == null ? 0 : _player_bean.pFood;
			}
		}
		
		public int max_food{
			set{ 
				if(this._player_bean != null){
					this._player_bean.pMaxFood = value;
				}
			}
			get{ 
				return _player_bean == null ? 0 : _player_bean.pMaxFood;
			}
		}
		
		public int tactic{
			set{ 
				if(this._player_bean != null){
					this._player_bean.pTactic = value;
				}
			}
			get{ 
				return _player_bean == null ? 0 : _player_bean.pTactic;
			}
		}
		
		public int max_tactic{
			set{ 
				if(this._player_bean != null){
					this._player_bean.pMaxTactic = value;
				}
			}
			get{ 
				return _player_bean == null ? 0 : _player_bean.pMaxTactic;
			}
		}
	
		public int rankpoint{
			set{ 
				if(this._player_bean != null){
					this._player_bean.pRankPoint = value;
				}
			}
			get{ 
				return _player_bean == null ? 0 : _player_bean.pRankPoint;
			}
		}

		/// <summary>
		/// Remaining shield time in seconds. FixedUpdate counts it down by real elapsed time and
		/// stops it at 0.
		/// </summary>
		public float shield{
			set{ 
				if(this._player_bean != null){
					this._player_bean.pShield = value;
				}
			}
			get{ 
				return _player_bean == null ? 0 : _player_bean.pShield;
			}
		}

		public string last_login{
			set{ this._last_login = value;}
			get{ return this._last_login;}
		}


		public bool has_new_building{
			set{ this._has_new_building = value; }
			get{ return this._has_new_building; }
		}

		public string hello_msg{
			set{
				this._hello_msg = value;
			}
			get{ 
				return this._hello_msg;
			}
		}
		
		public float plunder_research_time{ 
			set{ this._plunder_research_time = value; } 
			get{ return this._plunder_research_time; }
		}

		public DeviceBean device_bean{
			set{
				this._device_bean = value;
			}
			get{
				return this._device_bean;
			}
		}

		/// <summary>
		/// The setter reads fields of the new bean, so value must not be null. The level-up and
		/// day-update flags only ever get set to true here; a later bean with 0 leaves them set,
		/// and only Initialize clears them.
		/// </summary>
		public PlayerBean player_bean{
			set{
				this._player_bean = value;
				if(this._player_bean.pLevelUp == 1){
					this._has_level_up = true;
				}
				if(this._player_bean.pDayUpdate == 1){
					this._has_day_update = true;
				}
			}
			get{
				return this._player_bean;
			}
		}

		public Vector2 castle_pos{
			set{
				this._castle_pos = value;
			}
			get{
				return this._castle_pos;
			}
		}

		/// <summary>
		/// Static access that goes through the singleton instance. Setting writes both the bean and
		/// PlayerPrefs; nothing is stored while no device bean exists.
		/// </summary>
		public static string deviceCode {
			set{
				if(instance._device_bean == null){
					return;
				}

				instance._device_bean.dCode = value;
				PlayerPrefs.SetString(DEVICE_CODE_KEY, value);
			}
			get{
				if(instance._device_bean == null){
					return string.Empty;
				}

				// Lazily refills an empty in-memory code from PlayerPrefs. This relies on dCode
				// being non-null, which Initialize ensures by setting it to string.Empty.
				if(instance._device_bean.dCode.CompareTo(string.Empty) == 0){
					instance._device_bean.dCode = PlayerPrefs.GetString(DEVICE_CODE_KEY, string.Empty);
				}

				return instance._device_bean.dCode;
			}
		}

		/// <summary>
		/// Unlike deviceCode, the player code lives only on the device bean and is not written to
		/// PlayerPrefs.
		/// </summary>
		public static string playerCode {
			set{
				if(instance._device_bean == null){
					return;
				}

				instance._device_bean.dPCode = value;
			}
			get{
				if(instance._device_bean == null){
					return string.Empty;
				}

				return instance._device_bean.dPCode;
			}
		}

		/// <summary>
		/// These setters trim the value, so a null value throws instead of being stored.
		/// </summary>
		public static string playerAlias{
			set{ instance._player_alias = value.Trim(); }
			get{ return instance._player_alias; }
		}

		public static string facebookID{
			set{ instance._facebook_id = value.Trim(); }
			get{ return instance._facebook_id; }
		}

		public static string CustomerNo{
			set{ instance._customer_no = value.Trim(); }
			get{ return instance._customer_no; }
		}

		/// <summary>
		/// Persisted in PlayerPrefs. Reads return an empty string when nothing has been saved.
		/// </summary>
		public static string LoginNotice{
			set{ PlayerPrefs.SetString("login_notice", value); }
			get{ return PlayerPrefs.GetString("login_notice"); }
		}

		/// <summary>
		/// Stored as the int 1 or 0. Any other stored number reads back as false.
		/// </summary>
		public static bool googleAuthed {
			set{ PlayerPrefs.SetInt("googleAuthed", (value == true) ? 1 : 0); }
			get{ return PlayerPrefs.GetInt("googleAuthed", 0) == 1; }
		}

		public static string googleCode {
			set{ PlayerPrefs.SetString("googleCode", value); }
			get{ return PlayerPrefs.GetString("googleCode"); }
		}

		public string ModelTime
		{
			set		{ PlayerPrefs.SetString("modeltime", value); }
			get		{ return PlayerPrefs.GetString("modeltime", string.Empty); }
		}

		public int AgreeTerms
		{
			set		{ PlayerPrefs.SetInt("AgreeTerms", value); }
			get		{ return PlayerPrefs.GetInt("AgreeTerms", 0); }
		}

		public int AgreePrivacy
		{
			set		{ PlayerPrefs.SetInt("AgreePrivacy", value); }
			get		{ return PlayerPrefs.GetInt("AgreePrivacy", 0); }
		}

		/// <summary>
		/// Thin PlayerPrefs wrappers. The caller supplies the key, so each scroll view needs its
		/// own distinct key.
		/// </summary>
		public static float getScrollPosition(string key, float def)
		{
			return UnityEngine.PlayerPrefs.GetFloat(key, def);
		}

		public static void setScrollPosition(string key, float val)
		{
			UnityEngine.PlayerPrefs.SetFloat(key, val);
		}

		/// <summary>
		/// A tutorial counts as done only when its caller-chosen PlayerPrefs key holds 1.
		/// TutorComplete writes that 1.
		/// </summary>
		public static bool isTutorCompleted(string key)
		{
			return PlayerPrefs.GetInt(key, 0) == 1;
		}

		public static void TutorComplete(string key)
		{
			PlayerPrefs.SetInt(key, 1);
		}

		/// <summary>
		/// Rebuilds the building map from the list. When two beans share a bid, the later one wins.
		/// Academy buildings are also handed to TrainingQueue as they are stored.
		/// </summary>
		public List< BuildingBean > buildings {
			set{
				this._buildings.Clear();

				for(int i = 0; i < value.Count; i++){
					this._buildings[value[i].bid] = value[i];

					if(value[i].btype == (int) BuildType.Academy){
						TrainingQueue.instance.AddBuilding(value[i]);
					}
				}
			}
		}

		/// <summary>
		/// A live view of the map, not a copy. It reflects later adds and changes, and it becomes
		/// invalid if the map is modified while a caller is enumerating it.
		/// </summary>
		public Dictionary< int, BuildingBean >.ValueCollection it_buildings {
			get{ return this._buildings.Values; }
		}

		/// <summary>
		/// Counts buildings in the Building or Upgrading state. Sham entries are skipped, so the
		/// builders themselves are never counted as busy.
		/// </summary>
		public int builder_busy_count{
			get{
				int count = 0;
				Dictionary< int, BuildingBean >.Enumerator enumer = this._buildings.GetEnumerator();

				while(enumer.MoveNext()){
					BuildingBean bean = enumer.Current.Value;
					
					if(bean.btype == (int) BuildType.Sham){ continue; }
					
					if(bean.bstate == (int) BuildState.Building ||
					   bean.bstate == (int) BuildState.Upgrading){
						count ++;
					}
				}

				return count;
			}
		}

		/// <summary>
		/// Adds up the btid of every Sham building, so btid here acts as a builder count. Example:
		/// two Sham entries with btid 1 and 2 give 3.
		/// </summary>
		public int builder_count{
			get{
				int count = 0;
				Dictionary< int, BuildingBean >.Enumerator enumer = this._buildings.GetEnumerator();
				
				while(enumer.MoveNext()){
					BuildingBean bean = enumer.Current.Value;
					
					if(bean.btype == (int) BuildType.Sham){ 
						count += bean.btid;
					}
				}
				
				return count;
			}
		}

        /// <summary>
        /// The filter is lazy and reads the live dictionary. Adding or removing buildings while a
        /// caller is still iterating throws InvalidOperationException.
        /// </summary>
        public IEnumerator<BuildingBean> findBuildingType(BuildType type)
        {
			return this._buildings.Values.Where(
							delegate(BuildingBean bean){
								return bean.btype == (int) type;
							}
							).GetEnumerator();
		}

		public BuildingBean findBuilding(int bid)
		{
			if(this._buildings.ContainsKey(bid)){
				return this._buildings[bid];
			}

			return null;
		}

		/// <summary>
		/// Picks the academy with the largest btid that is Normal or Upgrading, so one being built
		/// or still locked is never chosen. Returns null when none qualifies.
		/// </summary>
		public BuildingBean getHithestAcademy()
		{
			IEnumerator<BuildingBean> enumer = this._buildings.Values.Where(
															delegate(BuildingBean bean){
																return bean.btype == (int) BuildType.Academy && 
																	   (bean.bstate == (int) BuildState.Normal ||
																	    bean.bstate == (int) BuildState.Upgrading);
															}).OrderByDescending(
															delegate(BuildingBean bean){
																return bean.btid;
															}).GetEnumerator();
           
			if (enumer.MoveNext()){
				return enumer.Current;
			}
			
			return null;
		}

		/// <summary>
		/// A null or empty list is ignored and the previous achievements stay. Otherwise the map is
		/// replaced, and if Google sign-in was recorded and the social user is authenticated, one
		/// score is reported for each leaderboard.
		/// </summary>
		public List<Achieve> achieves{
			set{
				if(value == null || value.Count <= 0){ return; }

				this._achieves.Clear();

				for(int i = 0; i < value.Count; i++){
					this._achieves[value[i].name] = value[i];
				}

				if(googleAuthed && UnityEngine.Social.localUser.authenticated){
					// leaderBoards and achieveKeys are parallel arrays: entry i of one pairs with
					// entry i of the other, so both must keep the same length and order.
					string[] leaderBoards = {
						"LEADERBOARD_ID_HIGHEST_RANK",
						"LEADERBOARD_ID_TRIALS",
						"LEADERBOARD_ID_CAPTURE_PROPERTY",
						"LEADERBOARD_ID_VICTORY",
						"LEADERBOARD_ID_DEFEAT"
					};

					string[] achieveKeys = {
						"bestrank",
						"ut",
						"cprop",
						"plwin",
						"pldwin"
					};
					
					for(int i = 0; i < leaderBoards.Length; i++){
						Achieve achieve = this.getAchieve(achieveKeys[i]);
						// A missing achievement counts as 0. Scores of 0 or less are not reported,
						// and the report callback ignores its result.
						long score = achieve == null ? 0 : (long) achieve.acc;

						if(score > 0){
							Social.ReportScore(score, leaderBoards[i], (bool sendState) => {});
						}
					}//for
				}//googleAuthed
			}//set
		}//achieves

		public Achieve getAchieve(string type)
		{
			if(this._achieves.ContainsKey(type)){
				return this._achieves[type];
			}

			return null;
		}

		/// <summary>
		/// Returns true as soon as any achievement type has enough progress to claim its next tier.
		/// The tier to test is the first tier when nothing has been cleared; otherwise it is the
		/// tier after the one matching clear. A type whose cleared tier is the last one is skipped.
		/// </summary>
		public bool hasClearAchieve()
		{
			IEnumerator<AchieveModel> enumer = DataHelper.instance.it_achieve_model;
			while(enumer.MoveNext()){
				bool isCancreate = false;

				AchieveModel model_group = enumer.Current;
				Achieve achieve = DataHelper.instance.getAchieve(model_group.type);

				//
				// find proper model
				//
				if(achieve != null && achieve.clear != 0){
					for(int i = 0; i < model_group.groups.Count; i++){
						// Example: tiers tid 1 (amount 10) and tid 2 (amount 50), clear = 1, acc =
						// 60. Tier 1's nexttid is not 0, so tier 2 is tested; 50 <= 60 gives true.
						// If clear matches no tier, the first tier stays selected.
						if(model_group.groups[i].tid == achieve.clear){
							if(model_group.groups[i].nexttid == 0){
								model_group = model_group.groups[i];
								isCancreate = true; //max level
							}else{
								model_group = model_group.groups[i+1];
							}
							break;
						}
					}
				}

				//
				// check progress
				//
				if(!isCancreate){
					int acc = (achieve == null) ? 0 : achieve.acc;
					if(model_group.amount <= acc){
						return true;
					}
				}
			}//foreach

			return false;
		}

		/// <summary>
		/// Any difference between the bean's pDefenseTime and the string saved under the
		/// PlayerPrefs key pDefenseTime counts as a new defense log, including when nothing has
		/// been saved yet.
		/// </summary>
		public bool hasNewDefenseLog()
		{
			if(this._player_bean == null){ return false; }

			return (this._player_bean.pDefenseTime.CompareTo(PlayerPrefs.GetString("pDefenseTime", string.Empty)) != 0);
		}

		/// <summary>
		/// Rebuilds the friend map keyed by facebook id. Unlike the buildings setter, the first
		/// bean for an id is kept and later duplicates are dropped.
		/// </summary>
		public List<FriendBean> friend_list{
			set{
				this._friends.Clear();

				for(int i = 0; i < value.Count; i++){
					if(this._friends.ContainsKey(value[i].facebook)){ continue; }

					this._friends.Add(value[i].facebook, value[i]);
				}
			}
		}

		public FriendBean findFriend(string facebookid)
		{
			if(this._friends.ContainsKey(facebookid)){
				return this._friends[facebookid];
			}
			
			return null;
		}

		/// <summary>
		/// The beans are reached through this enumerator and changed in place by FixedUpdate, so
		/// the friend map must not be modified while it is being walked.
		/// </summary>
		public Dictionary<string, FriendBean>.ValueCollection.Enumerator getFriends()
		{
			return this._friends.Values.GetEnumerator();
		}

		/// <summary>
		/// Resets the player-side state to empty defaults. It does not touch rule tables,
		/// achievements, friends or shop beans. Putting castle_pos back to 256,256 stops
		/// FixedUpdate ticking until a real position is set. _last_real_time is reset so the first
		/// tick's delta starts from now.
		/// </summary>
		public void Initialize()
		{
			this._device_bean = new DeviceBean();
			this._device_bean.dCode = string.Empty;
			this._device_bean.dPCode = string.Empty;

			this._player_bean = new PlayerBean();
			this._player_bean.pLevel = 0;
			this._player_bean.pExp = 0;

			this._buildings = new Dictionary<int, BuildingBean>();
			this._researchs = null;
			this._castle_pos = new Vector2(256F, 256F);

			this._player_alias = string.Empty;
			this._customer_no = string.Empty;
			this._last_login  = string.Empty;
			this._has_new_building = false;
			this._has_level_up = false;
			this._has_day_update = false;
			this._max_player_level = 0;
			this._is_login = false;
			this._last_real_time = Time.realtimeSinceStartup;
		}

		/// <summary>
		/// idx picks which single table the message carries. Each case clears that table and
		/// refills it, so a message replaces the table rather than merging into it. For the maps
		/// keyed by tid, the last row with a given key wins. An unknown idx does nothing.
		/// </summary>
		public void OnModels(Models models)
		{
			switch(models.idx){
			case 0:
				this._game_values.Clear();
				for(int i = 0; i < models.values.Count; i++){
					this._game_values[models.values[i].name] = models.values[i];
				}				
				break;

			case 1:
				this._exp_model.Clear();
				for(int i = 0; i < models.exps.Count; i++){
					this._exp_model[models.exps[i].level] = models.exps[i];
					if(models.exps[i].maxlevel == 1){
						this._max_player_level = models.exps[i].level;
					}
				}
				break;

			case 2:
				this._building_model.Clear();
				for(int i = 0; i < models.buildings.Count; i++){
					this._building_model[models.buildings[i].tid] = models.buildings[i];
				}				
				break;

			case 3:
				this._builder_model.Clear();
				for(int i = 0; i < models.builders.Count; i++){
					this._builder_model[models.builders[i].tid] = models.builders[i];
				}				
				break;

			case 4:
				this._castle_model.Clear();
				for(int i = 0; i < models.castles.Count; i++){
					this._castle_model[models.castles[i].tid] = models.castles[i];
				}				
				break;

			case 5:
				this._produce_model.Clear();
				for(int i = 0; i < models.produces.Count; i++){
					this._produce_model[models.produces[i].tid] = models.produces[i];
				}				
				break;

			case 6:
				this._storage_model.Clear();
				for(int i = 0; i < models.storages.Count; i++){
					this._storage_model[models.storages[i].tid] = models.storages[i];
				}				
				break;

			case 7:
				this._academy_model.Clear();
				for(int i = 0; i < models.academies.Count; i++){
					this._academy_model[models.academies[i].tid] = models.academies[i];
				}
				break;

			case 8:
				this._unitlevel_model.Clear();
				for(int i = 0; i < models.unitlevels.Count; i++){
					this._unitlevel_model[models.unitlevels[i].tid] = models.unitlevels[i];
				}
				break;

			case 9:
				this._camp_model.Clear();
				for(int i = 0; i < models.camps.Count; i++){
					this._camp_model[models.camps[i].tid] = models.camps[i];
				}
				break;

			case 10:
				this._forge_model.Clear();
				for(int i = 0; i < models.forges.Count; i++){
					this._forge_model[models.forges[i].tid] = models.forges[i];
				}
				break;

			case 11:
				this._stat_model.Clear();
				for(int i = 0; i < models.stats.Count; i++){
					this._stat_model[models.stats[i].tid] = models.stats[i];
				}
				break;

			case 12:
				this._attrib_model.Clear();
				for(int i = 0; i < models.attribs.Count; i++){
					this._attrib_model[models.attribs[i].tid] = models.attribs[i];
				}
				break;

			case 13:
				this._attack_model.Clear();
				for(int i = 0; i < models.attacks.Count; i++){
					// Rows sharing a gid collect into one list in arrival order. A new list is
					// created the first time a gid appears.
					if(!this._attack_model.ContainsKey(models.attacks[i].gid)){
						this._attack_model[models.attacks[i].gid] = new List<UnitAttackModel>();
					}
					this._attack_model[models.attacks[i].gid].Add(models.attacks[i]);
				}
				break;

			case 14:
				this._bullet_model.Clear();
				for(int i = 0; i < models.bullets.Count; i++){
					this._bullet_model[models.bullets[i].tid] = models.bullets[i];
				}
				break;
			case 15:
				this._damage_model.Clear();
				for(int i = 0; i < models.damages.Count; i++){
					this._damage_model[models.damages[i].tid] = models.damages[i];
				}
				break;
				
			case 16:
				this._enchant_model.Clear();
				for(int i = 0; i < models.enchants.Count; i++){
					this._enchant_model[models.enchants[i].tid] = models.enchants[i];
				}
				break;

			case 17:
				this._rank_score_model.Clear();
				RankScoreModel percent_model = null;
				// Rows are grouped by runs of equal diff, so they must arrive sorted by diff.
				// Example: diffs 0, 0, 100 make two heads, the first holding two bands and the
				// second one band. The same diff appearing again later, not next to its run,
				// starts a separate head.
				for(int i = 0; i < models.rankscores.Count; i++){
					RankScoreModel model = models.rankscores[i];
					if(percent_model == null || percent_model.diff != model.diff){
						percent_model = model;
						// The head row gets a fresh models list and is then added to it as its own
						// first band.
						percent_model.models = new List<RankScoreModel>();
						this._rank_score_model.Add(percent_model);
					}

					percent_model.models.Add(model);
				}
				break;

			case 18:
				this._achieve_model.Clear();
				AchieveModel achieve_model = null;
				for(int i = 0; i < models.achieves.Count; i++){
					AchieveModel model = models.achieves[i];
					// Consecutive rows with the same type form one group, as with rank scores.
					// Dictionary.Add throws ArgumentException if a type appears again after a
					// different type has come between.
					if(achieve_model == null || achieve_model.type.CompareTo(model.type) != 0){
						achieve_model = model;
						achieve_model.groups = new List<AchieveModel>();
						this._achieve_model.Add(achieve_model.type, achieve_model);
					}
					
					achieve_model.groups.Add(model);
				}
				break;

			case 19:
				this._prop_model.Clear();
				for(int i = 0; i < models.props.Count; i++){
					this._prop_model[models.props[i].tid] = models.props[i];
				}
				break;

			case 20:
				this._shop_model = models.shops;
				break;

			case 21:
				this._tower_model.Clear();
				for(int i = 0; i < models.towers.Count; i++){
					this._tower_model[models.towers[i].tid] = models.towers[i];
				}
				break;

			default:
				break;
			}
		}

		/// <summary>
		/// Copies the server's fields onto the existing bean with the same bid, so every changed
		/// bid must already be in the map. just_completed is ORed, so a completion flag already set
		/// is kept. TrainingQueue is told about each updated bean.
		/// </summary>
		public void OnChangeBuildings(List<BuildingBean> changed)
		{
			for(int i = 0; i < changed.Count; i++){
				BuildingBean bean = findBuilding(changed[i].bid);
				bean.btid = changed[i].btid;
				bean.bstate = changed[i].bstate;
				bean.bstatetime = changed[i].bstatetime;
				bean.just_completed |= (changed[i].bcompleted == 1);
				bean.queue = changed[i].queue;
				bean.allies = changed[i].allies;
				bean.forgetid = changed[i].forgetid;
				bean.slot = changed[i].slot;
				TrainingQueue.instance.OnChangeBuilding(bean);
			}
		}

		/// <summary>
		/// Marks each bean as just added and stores it by bid, replacing any bean with that bid.
		/// _has_new_building becomes true for any non-empty list and is never cleared here.
		/// </summary>
		public void OnBuildingAdded(List<BuildingBean> added)
		{
			this._has_new_building |= (added.Count > 0);
			for(int i = 0; i < added.Count; i++){
				added[i].just_added = true;
				this._buildings[added[i].bid] = added[i];
			}
		}

		/// <summary>
		/// Returns the upgraded unit id from the first research whose forge row has prevutid equal
		/// to the base id. Only one step is taken. Example: a research whose forge row maps 100 to
		/// 101 makes getRealUnitTID(100) return 101. Ids with no matching research come back
		/// unchanged.
		/// </summary>
		public int getRealUnitTID(int base_unit_tid)
		{
			if(this._researchs == null){ return base_unit_tid; }

			for(int i = 0; i < this._researchs.Count; i++){
				ResearchBean rbean = this._researchs[i];
				ForgeModel model = this.getForgeModel(rbean.rtid);
				if(model == null){ continue; }
				if(model.prevutid != base_unit_tid){ continue; }
				return model.nextutid;
			}

			return base_unit_tid;
		}

		public GameValue getGameValue(string name)
		{
			if(this._game_values.ContainsKey(name)){
				return this._game_values[name];
			}
			return null;
		}

		public ExpModel getExpModel(int level)
		{
			if(this._exp_model.ContainsKey(level)){
				return this._exp_model[level];
			}
			return null;
		}

		/// <summary>
		/// accexp is the total experience needed up to the end of this level, and needexp is this
		/// level's share of it. Example: accexp 300, needexp 100, pExp 250 gives (250 - 200) / 100
		/// = 0.5. Max level returns 1, and a level with no row returns 0. Requires a player bean.
		/// </summary>
		public float calcExpRate()
		{
			ExpModel model = this.getExpModel(this._player_bean.pLevel);
			if(model == null){ return 0F; }

			if(model.maxlevel == 1){
				return 1F;
			}

			float user_exp = this._player_bean.pExp - (model.accexp - model.needexp);
			float need_exp = model.needexp;

			return user_exp / need_exp;
		}

		public Dictionary<int, BuildingModel>.Enumerator getBuildingModelEnumerator()
		{
			return this._building_model.GetEnumerator();
		}

		public BuildingModel getBuildingModel(int tid)
		{
			if(this._building_model.ContainsKey(tid)){
				return this._building_model[tid];
			}
			return null;
		}

		/// <summary>
		/// Linear scan over all building rows. Returns the first row matching both type and level
		/// in dictionary order, or null when none match.
		/// </summary>
		public BuildingModel getBuildingModel(BuildType type, int level)
		{
			Dictionary<int, BuildingModel>.Enumerator enumer = this.getBuildingModelEnumerator();
			while(enumer.MoveNext()){
				if(enumer.Current.Value.type == (int) type){
					if(enumer.Current.Value.level == level){
						return enumer.Current.Value;
					}
				}
			}
			return null;
		}

		public BuilderModel getBuilderModel(int tid)
		{
			if(this._builder_model.ContainsKey(tid)){
				return this._builder_model[tid];
			}
			return null;
		}

		public CastleModel getCastleModel(int tid)
		{
			if(this._castle_model.ContainsKey(tid)){
				return this._castle_model[tid];
			}
			return null;
		}

		public ProduceModel getProduceModel(int tid)
		{
			if(this._produce_model.ContainsKey(tid)){
				return this._produce_model[tid];
			}
			return null;
		}

		public StorageModel getStorageModel(int tid)
		{
			if(this._storage_model.ContainsKey(tid)){
				return this._storage_model[tid];
			}
			return null;
		}

		public Dictionary<int, AcademyModel>.Enumerator getAcademyModelEnumerator()
		{
			return this._academy_model.GetEnumerator();
		}

		public AcademyModel getAcademyModel(int tid)
		{
			if(this._academy_model.ContainsKey(tid)){
				return this._academy_model[tid];
			}
			return null;
		}

		public UnitLevelModel getUnitLevelModel(int tid)
		{
			if(this._unitlevel_model.ContainsKey(tid)){
				return this._unitlevel_model[tid];
			}
			return null;
		}

		public CampModel getCampModel(int tid)
		{
			if(this._camp_model.ContainsKey(tid)){
				return this._camp_model[tid];
			}
			return null;
		}

		public ForgeModel getForgeModel(int tid)
		{
			if(this._forge_model.ContainsKey(tid)){
				return this._forge_model[tid];
			}
			return null;
		}

		public UnitStatusModel getUnitStatusModel(int tid)
		{
			if(this._stat_model.ContainsKey(tid)){
				return this._stat_model[tid];
			}
			return null;
		}

		public UnitAttribModel getUnitAttribModel(int tid)
		{
			if(this._attrib_model.ContainsKey(tid)){
				return this._attrib_model[tid];
			}
			return null;
		}

		public List<UnitAttackModel> getUnitAttackModel(int tid)
		{
			if(this._attack_model.ContainsKey(tid)){
				return this._attack_model[tid];
			}
			return null;
		}

		public UnitBulletModel getBulletModel(int tid)
		{
			if(this._bullet_model.ContainsKey(tid)){
				return this._bullet_model[tid];
			}
			return null;
		}

		public UnitDamageModel getDamageModel(int tid)
		{
			if(this._damage_model.ContainsKey(tid)){
				return this._damage_model[tid];
			}
			return null;
		}
		
		/// <summary>
		/// Stage one picks the diff bucket: diff below the first head gives the first bucket, a
		/// diff between two heads gives the lower one, and a diff at or above the last head gives
		/// the last. Example: heads 0, 100, 200 and diff 150 give bucket 100. Stage two returns the
		/// band with start &lt;= attacker_score &lt;= end, where end -1 means no upper limit.
		/// </summary>
		public RankScoreModel getRankScoreModel(int diff, int attacker_score)
		{
			RankScoreModel percent_model = null;
			for(int i = 1; i < this._rank_score_model.Count; i++){
				RankScoreModel model1 = this._rank_score_model[i-1];
				RankScoreModel model2 = this._rank_score_model[i];

				if(i == 1 && diff < model1.diff){
					percent_model = model1;
					break;
				}else if(model1.diff <= diff && diff < model2.diff){
					percent_model = model1;
					break;
				}else if(i == this._rank_score_model.Count - 1 && model2.diff <= diff){
					percent_model = model2;
					break;
				}
			}

			// This assumes stage one found a bucket, which needs at least two heads. With fewer
			// heads percent_model stays null here and reading models throws. A score outside every
			// band returns null.
			for(int j = 0; j < percent_model.models.Count; j++){
				RankScoreModel score_model = percent_model.models[j];
				if(score_model.start <= attacker_score){
					if(attacker_score <= score_model.end || score_model.end == -1){
						return score_model;
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Each read returns a new enumerator, so callers must keep one in a variable, as
		/// hasClearAchieve does, rather than reading the property again in a loop.
		/// </summary>
		public Dictionary<string, AchieveModel>.ValueCollection.Enumerator it_achieve_model{
			get{ return this._achieve_model.Values.GetEnumerator(); }
		}

		public PropModel getPropModel(int tid)
		{
			if(this._prop_model.ContainsKey(tid)){
				return this._prop_model[tid];
			}
			return null;
		}

		public List<ShopModel> shop_list {
			get{ return this._shop_model; }
		}
		
		public List<ShopBean> shop_beans {
			set{ this._shop_beans = value; }
			get{ return this._shop_beans; }
		}

		public TowerModel getTowerModel(int tid)
		{
			if(this._tower_model.ContainsKey(tid)){
				return this._tower_model[tid];
			}
			return null;
		}

		/// <summary>
		/// Updates only stime on the bean with the same stid, or appends the bean if no match is
		/// found. Does nothing while the list is unset or bean is null.
		/// </summary>
		public void UpdateShopBean(ShopBean bean)
		{
			if(this._shop_beans == null || bean == null){ return ; }

			bool isFound = false;
			for(int i = 0; i < this._shop_beans.Count; i++){
				if(this._shop_beans[i].stid == bean.stid){
					isFound = true;
					this._shop_beans[i].stime = bean.stime;
					break;
				}
			}

			if(!isFound){
				this._shop_beans.Add(bean);
			}
		}

		/// <summary>
		/// The id is rounded down to its hundred. Example: tid 1203 gives the prefix 1200, followed
		/// by the TroopsType name and .png. The unit level row must exist, since its type is read
		/// without a null check.
		/// </summary>
		public string getUnitIconPath(int tid)
		{
			UnitLevelModel model = this.getUnitLevelModel(tid);
			return "/icon/unit/" + (tid - (tid % 100)) + ((TroopsType) model.type).ToString() + ".png";
		}

		/// <summary>
		/// Team values other than the four listed get no color suffix.
		/// </summary>
		public string getUnitPrefabPath(UnitLevelModel model, int base_tid, int team)
		{
			string extend = string.Empty;
			switch(team){
			case (int) Team.Blue:   extend = "Blue"; break;
			case (int) Team.Red:    extend = "Red"; break;
			case (int) Team.Green:  extend = "Green"; break;
			case (int) Team.Yellow: extend = "Yellow"; break;
			default: break;
			}
			return "/prefabs/units/" + base_tid + ((TroopsType) model.type).ToString() + extend + ".prefab";
		}

		/// <summary>
		/// Levels above 3 share the level 3 icon, padded to three digits. Example: level 5 gives
		/// Castle003. This path has no file extension, unlike the prefab paths.
		/// </summary>
		public string getCastleIconPath(int level)
		{
			if(level > 3){ level = 3; }
			return "/icon/build/Castle" + string.Format("{0:000}", level);
		}

		/// <summary>
		/// Takes the level from the building row for tid, capped at 3 like the icon. The row must
		/// exist.
		/// </summary>
		public string getCastlePrefabPath(int tid)
		{
			BuildingModel model = this.getBuildingModel(tid);
			int level = model.level;
			if(level > 3){ level = 3;}
			return "/prefabs/castles/" + (BuildType.Castle.ToString()) + string.Format("{0:000}", level) + ".prefab";
		}

		//
		// 현재 소지금이 충분한지 체크
		//
		public bool checkBuyType(Goods buy_type, int value)
		{
			switch(buy_type){
			case Goods.Gold: return (this.gold >= value);
			case Goods.Food: return (this.food >= value);
			case Goods.Tactic: return (this.tactic >= value);
			case Goods.Cash: 
			case Goods.FreeCash:
			case Goods.PaidCash: return (this.cash >= value);
			default: break;
			}

			return true;
		}

		/// <summary>
		/// Subtracts without checking the balance, so callers should test with checkBuyType first.
		/// Without a player bean the setters ignore the change.
		/// </summary>
		public void AdjustBuyType(Goods buy_type, int value)
		{
			switch(buy_type){
			case Goods.Gold: this.gold -= value; break;
			case Goods.Food: this.food -= value; break;
			case Goods.Tactic: this.tactic -= value; break;
			case Goods.Cash: 
			case Goods.FreeCash:
			case Goods.PaidCash: this.cash -= value; break;
			default: break;
			}
		}

		/// <summary>
		/// Assumes academy rows have tids numbered from 1 up to the building's functiontid.
		/// Example: functiontid 3 checks the unlocktid of academy rows 1, 2 and 3; missing rows are
		/// skipped.
		/// </summary>
		public bool checkAvailableTroos(BuildingModel academy_model, int tid)
		{
			if(academy_model == null || academy_model.type != (int) BuildType.Academy){
				return false;
			}

			for(int i = 1; i <= academy_model.functiontid; i++){
				AcademyModel build_model = DataHelper.instance.getAcademyModel(i);
				if(build_model == null){ continue; }
				if(build_model.unlocktid == tid){
					return true;
				}
			}

			return false;
		}

		//
		// 캐시로 계산했을 때 구입할 수 있는 아이템의 수 
		//
		public int calcCashToGoods(Goods buy_type, int value)
		{
			switch(buy_type){
			case Goods.Gold: return (value * 
			                         this.getGameValue("GOODS_GOLD_TO_CASH").num);
			
			case Goods.Food: return (value * 
			                         this.getGameValue("GOODS_FOOD_TO_CASH").num);
			
			case Goods.Tactic: return (value * 
			                           this.getGameValue("GOODS_TACTIC_TO_CASH").num);

			case Goods.Cash:
			case Goods.FreeCash:
			case Goods.PaidCash: return value;
			default: break;
			}

			return 0;
		}

		/// <summary>
		/// Ceiling division, so any part of a cash unit costs a whole one. Example: 250 gold at
		/// rate 100 is 2 remainder 50, which gives 3. A rate of 0 throws DivideByZeroException.
		/// </summary>
		public int calcGoodsToCash(Goods goods_type, int value)
		{
			int sum = 0;

			switch(goods_type){
			case Goods.Gold: {
				int num = this.getGameValue("GOODS_GOLD_TO_CASH").num;
				sum = value / num;
				if(value % num != 0){ sum ++; } 
				break;
			}
			case Goods.Food: {
				int num = this.getGameValue("GOODS_FOOD_TO_CASH").num;
				sum = value / num;
				if(value % num != 0){ sum ++; } 
				break;
			}
			case Goods.Tactic: {
				int num = this.getGameValue("GOODS_TACTIC_TO_CASH").num;
				sum = value / num;
				if(value % num != 0){ sum ++; } 
				break;
			}
			case Goods.Cash: 
			case Goods.FreeCash:
			case Goods.PaidCash: return value;
			default: break;
			}

			return sum;
		}

		//
		// 캐릭터로 구입할 수 있는 금액 계산
		//
		public int calcNeedGoodsToCash(Goods buy_type, int value)
		{
			int sum = 0;

			switch(buy_type){
			case Goods.Gold: 
				if(this.gold >= value){ return 0; }
				int num = this.getGameValue("GOODS_GOLD_TO_CASH").num;
				sum = (value - this.gold) / num;
				if((value - this.gold) % num != 0){ sum ++; } 
				break;
				
			case Goods.Food: 
				if(this.food >= value){ return 0; }
				int num_f = this.getGameValue("GOODS_FOOD_TO_CASH").num;
				sum = (value - this.food) / num_f;
				if((value - this.food) % num_f != 0){ sum ++; } 
				break;
				
			case Goods.Tactic: 
				if(this.tactic >= value){ return 0; }
				int num_t = this.getGameValue("GOODS_TACTIC_TO_CASH").num;
				sum = (value - this.tactic) / num_t;
				if((value - this.tactic) % num_t != 0){ sum ++; } 
				break;
				
			case Goods.Cash: 
			case Goods.FreeCash:
			case Goods.PaidCash: return value;
			default: break;
			}
			
			return sum;
		}

		//
		// 남은 시간으로 캐시계산
		//
		public int calcRemainTimeToCash(int sec)
		{
			int min = sec / 60;
			int cash = min / this.getGameValue("TIME_TO_CASH").num;
			// The leftover seconds after whole minutes, the same as sec % 60.
			int rem  = (sec - (sec / 60 * 60));

			if(min == 0 || rem > 0 || min % this.getGameValue("TIME_TO_CASH").num > 0){
				cash ++;
			}

			return cash;
		}

		//
		// 건물 code 체크
		//
		public bool checkUnlockType(UnlockType type, int value)
		{
			switch(type){
			case UnlockType.None: return true;
			case UnlockType.UserLevel: return (this.level >= value);
			case UnlockType.Building: {
				BuildingModel bmodel = this.getBuildingModel(value);
				if(bmodel == null){ return false; }

				Dictionary<int, BuildingBean>.Enumerator enumer = this._buildings.GetEnumerator();
				while(enumer.MoveNext()){
					BuildingBean bean = enumer.Current.Value;
					if(bmodel.type != bean.btype){ continue; }
					if(bean.btid < value){ continue; }
					return true;
				}//while
				break;
			}
			default: break;
			}

			return false;
		}

		//
		// 현재 보관중인 골드, 식량, 전술력 재계산
		//
		public void CalculateStorageLoads()
		{
			List<BuildingBean>[] storages = new List<BuildingBean>[3]{
				new List<BuildingBean>(),
				new List<BuildingBean>(),
				new List<BuildingBean>()
			};

			Dictionary< int, BuildingBean >.Enumerator enumer = 
				this._buildings.GetEnumerator();

			while(enumer.MoveNext()){
				BuildingBean bean = enumer.Current.Value;
				// Locked storages are left out of the spread, and their load is not reset.
				if(bean.bstate == (int) BuildState.Locked){ continue; }
				switch((BuildType) bean.btype){
				case BuildType.GoldStorage:
					bean.load = 0;
					bean.capacity = 
						this.getStorageModel(this.getBuildingModel(bean.btid).functiontid).maxvalue;
					storages[0].Add(bean);
					break;

				case BuildType.FoodStorage:
					bean.load = 0;
					bean.capacity = 
						this.getStorageModel(this.getBuildingModel(bean.btid).functiontid).maxvalue;
					
					storages[1].Add(bean);
					break;

				case BuildType.TacticStorage:
					bean.load = 0;
					bean.capacity = 
						this.getStorageModel(this.getBuildingModel(bean.btid).functiontid).maxvalue;

					storages[2].Add(bean);
					break;
				}//case
			}//while

			int[] total_goods = new int[]{
				this.gold, this.food, this.tactic
			};

			// Each round gives every open storage an equal share. A storage that reaches capacity
			// puts its excess back into the pool and drops out. Example: 250 gold with capacities
			// 100 and 500 gives 125 each, then 25 back from the first, giving final loads of 100
			// and 150. When the share rounds to 0, the last storage drops out, so 5 over three
			// storages ends as 2, 2 and 1.
			for(int i = 0; i < 3; i++){
				while(storages[i].Count > 0 && total_goods[i] > 0){
					int value = total_goods[i] / storages[i].Count;
					if(value <= 0){
						storages[i].RemoveAt(storages[i].Count - 1);
					}else{
						total_goods[i] -= (value * storages[i].Count);
						for(int j = 0; j < storages[i].Count; j++){
							storages[i][j].load += value;
							if(storages[i][j].capacity <= storages[i][j].load){
								total_goods[i] += (storages[i][j].load - storages[i][j].capacity);
								storages[i][j].load = storages[i][j].capacity;
								storages[i].RemoveAt(j);
								j--;
							}//if
						}//for
					}//if
				}//while
			}//for
		}

		/// <summary>
		/// Runs one finished production cycle for a mine, orchard or lab. Other building types do
		/// nothing. The resource rises by getonce, capped at its max. Only the amount actually
		/// added is counted in the achievement; when it is positive, storages are recomputed and
		/// the UI is refreshed.
		/// </summary>
		protected void OnCompleteBuildingNormal(BuildingBean bean)
		{
			switch((BuildType) bean.btype){
			case BuildType.GoldMine: {
				BuildingModel bmodel = this.getBuildingModel(bean.btid);
				ProduceModel pmodel = this.getProduceModel(bmodel.functiontid);

				int remain_gold = pmodel.getonce;

				// The timer is pushed forward instead of being reset, so any overshoot carries
				// into the next cycle. pph is output per hour. Example: getonce 50 and pph 600
				// give a 300-second cycle.
				bean.bstatetime += ((float) pmodel.getonce * 3600F) / (float) pmodel.pph;
				this.gold += pmodel.getonce;
				if(this.gold > this.max_gold){
					remain_gold -= (this.gold - this.max_gold);
					this.gold = this.max_gold;
				}
				
				if(remain_gold > 0){
					this.CalculateStorageLoads();
					if(uiMain.instance != null){
						uiMain.instance.OnGoodsChanged();
					}

					Achieve ac = DataHelper.instance.getAchieve("gldpd");
					if(ac != null){ ac.acc += remain_gold; }
				}
				break;
			}
			case BuildType.FoodOrchard: {
				BuildingModel bmodel = this.getBuildingModel(bean.btid);
				ProduceModel pmodel = this.getProduceModel(bmodel.functiontid);

				int remain_food = pmodel.getonce;

				bean.bstatetime += ((float) pmodel.getonce * 3600F) / (float) pmodel.pph;
				this.food += pmodel.getonce;
				if(this.food > this.max_food){
					remain_food -= (this.food - this.max_food);
					this.food = this.max_food;
				}

				if(remain_food > 0){
					this.CalculateStorageLoads();
					if(uiMain.instance != null){
						uiMain.instance.OnGoodsChanged();
					}
					
					Achieve ac = DataHelper.instance.getAchieve("fdpd");
					if(ac != null){ ac.acc += remain_food; }
				}
				break;
			}
			case BuildType.TacticLab: {
				BuildingModel bmodel = this.getBuildingModel(bean.btid);
				ProduceModel pmodel = this.getProduceModel(bmodel.functiontid);

				int remain_tactic = pmodel.getonce;

				bean.bstatetime += ((float) pmodel.getonce * 3600F) / (float) pmodel.pph;
				this.tactic += pmodel.getonce;
				if(this.tactic > this.max_tactic){
					remain_tactic -= (this.tactic - this.max_tactic);
					this.tactic = this.max_tactic;
				}
				if(remain_tactic > 0){
					this.CalculateStorageLoads();
					if(uiMain.instance != null){
						uiMain.instance.OnGoodsChanged();
					}
					
					Achieve ac = DataHelper.instance.getAchieve("ttpd");
					if(ac != null){ ac.acc += remain_tactic;	}
				}
				break;
			}
			default: break;
			}
		}

		/// <summary>
		/// Ticks by realtimeSinceStartup, so timers follow wall-clock time, not Time.timeScale.
		/// </summary>
		protected void FixedUpdate()
		{
			float cur_real_time = Time.realtimeSinceStartup;
			float diff = cur_real_time - this._last_real_time;
			this._last_real_time = cur_real_time;

			// Nothing advances without a player, while the castle position is still the 256
			// default, or while NetHelper reports it has stopped.
			if(this._player_bean == null ||
			   this._castle_pos.x == 256F || this._castle_pos.y == 256F ||
			   NetHelper.instance.stopped){ 
				return ;
			}

			//
			// 보호막 갱신
			//
			if(this._player_bean.pShield > 0 ){
				this._player_bean.pShield -= diff;
				if(this._player_bean.pShield < 0){
					this._player_bean.pShield = 0;
				}
			}

			//
			// 약탈자 연구 글자 지우기
			//
			if(this.plunder_research_time > 0 ){
				this.plunder_research_time -= diff;
				if(this.plunder_research_time < 0){
					this.plunder_research_time = 0;
				}
			}

			//
			// 팔로잉 리셋 갱신
			//
			Dictionary< string, FriendBean >.ValueCollection.Enumerator enumer2 =
				this.getFriends(); 
			
			// Each friend's reset counts down. At 0 or below, the gift state becomes Success and
			// the timer stays at 0. lastlogin grows by the elapsed seconds.
			while(enumer2.MoveNext()){
				enumer2.Current.reset -= diff;
				if(enumer2.Current.reset <= 0){
					enumer2.Current.send = (int) GiftType.Success;
					enumer2.Current.reset = 0F;
				}
				enumer2.Current.lastlogin += diff;
			}

			//
			// 상점 시간 갱신
			//
			if(this._shop_beans != null){
				for(int i = 0; i < this._shop_beans.Count; i++){
					if(this._shop_beans[i].stime > 0){
						this._shop_beans[i].stime -= diff;
						if(this._shop_beans[i].stime < 0){
							this._shop_beans[i].stime = 0F;
						}
					}
				}
			}

			//
			// process timer 
			//
			Dictionary< int, BuildingBean >.Enumerator enumer = this._buildings.GetEnumerator();
			// Producers count down only while their resource is below its max, so a full stock
			// pauses production. At most one cycle completes per tick, even when the delta spans
			// several cycles.
			while(enumer.MoveNext()){
				BuildingBean bean = enumer.Current.Value;
				switch((BuildState) bean.bstate){
				case BuildState.Normal:
					switch((BuildType) bean.btype){
					case BuildType.GoldMine: {
						//
						// once processing
						//
						if(this.gold < this.max_gold){
							bean.bstatetime -= diff;
							if(bean.bstatetime < 0){
								this.OnCompleteBuildingNormal(bean);
							}
						}
						break;
					}
					case BuildType.FoodOrchard: {
						if(this.food < this.max_food){
							bean.bstatetime -= diff;
							if(bean.bstatetime < 0){
								this.OnCompleteBuildingNormal(bean);
							}
						}
						break;
					}
					case BuildType.TacticLab: {
						if(this.tactic < this.max_tactic){
							bean.bstatetime -= diff;
							if(bean.bstatetime < 0){
								this.OnCompleteBuildingNormal(bean);
							}
						}
						break;
					}
					default: break;
					}
					break;

				// On finishing, the building becomes Normal and is marked just completed, and
				// OnCompleteBuildingNormal runs, which also gives a producer its first batch at
				// once. The server is then pinged.
				case BuildState.Building:
				case BuildState.Upgrading:
					bean.bstatetime -= diff;
					if(bean.bstatetime < 0){
						bean.bstate = (int) BuildState.Normal;
						bean.just_completed = true;
						this.OnCompleteBuildingNormal(bean);
						NetHelper.instance.RequestPing();
					}
					break;

				// Unlocked buildings do not run a timer, so it stays pinned at 0.
				case BuildState.Unlocked:
					bean.bstatetime = 0;
					break;
				}//switch
			}//while
		}
	}//class DataHelper
}//namespace game
