/*
 * Runs the login scene: it resets shared singletons, checks the server, collects terms and privacy
 * consent, loads 22 model tables, logs in with Google, a saved device code or as a guest, and then
 * creates or logs in the player. Most steps send a NetHelper request and stop; the next step
 * starts in a handler such as OnCheckServer, OnModels, OnNetError or OnLoginPlayer, which this
 * class never calls itself. OnStart registers the listener before any request goes out. The
 * waiting screen also acts as a gate: moving it out starts the server check, and moving it in
 * loads the Main scene.
 */
using misc;
using game;
using System;
using System.Collections;
using System.Collections.Generic;
using GooglePlayGames;
using Facebook.Unity;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SocialPlatforms;

namespace ui
{
	public class uiLogin : MonoBehaviour
	{
		/// <summary>
		/// Set only when the server reports "low_app_version", from err.google; OnClickMoveToMarket
		/// opens it.
		/// </summary>
		protected string	_market_url = string.Empty;
		/// <summary>
		/// Server model timestamp from OnCheckServer; CheckModels compares the cached
		/// Models.modeltime against it to decide whether the cache can be reused.
		/// </summary>
		protected string	_model_date = string.Empty;
		[SerializeField]
		protected uiTransBase	_scr_waiting = null;

		[SerializeField]
		protected uiTransBase	_btn_facebook = null;
		[SerializeField]
		protected uiTransBase	_btn_google = null;
		[SerializeField]
		protected uiTransBase	_btn_guest = null;
		[SerializeField]
		protected Text 		_txt_message = null;
		[SerializeField]
		protected Button 	_btn_tab_start = null;

		[SerializeField]
		protected uiTransBase	_pop_notice = null;
		[SerializeField]
		protected ScrollRect _sc_notice = null;
		[SerializeField]
		protected Text 		_txt_notice = null;

		[SerializeField]
		protected uiTransBase	_pop_under_attack = null;
		[SerializeField]
		protected Text 		_txt_under_attack = null;
		[SerializeField]
		protected Text		_txt_under_attack_time = null;

		[SerializeField]
		protected uiTransBase	_pop_reload = null;
		[SerializeField]
		protected Text 		_txt_reload = null;

		[SerializeField]
		protected uiTransBase	_pop_lowversion = null;
		[SerializeField]
		protected Text 		_txt_lowversion = null;

		[SerializeField]
		protected popOKCancel	_pop_okcancel = null;

		[SerializeField]
		protected popAgreements	_pop_agreements = null;

		static InitDelegate ug;
		/// <summary>
		/// Set at the end of Start so that the first FixedUpdate runs OnStart exactly once and then
		/// clears it.
		/// </summary>
		protected bool	_started = false;

		/// <summary>
		/// Index of the next model table to request, 0 to 21; when it reaches 22 the download is
		/// finished.
		/// </summary>
		protected int		_model_idx = 0;
		/// <summary>
		/// Seconds since the last login retry while under attack; FixedUpdate retries once this
		/// passes 10.
		/// </summary>
		protected float		_plunder_wait = 0.0f;
		/// <summary>
		/// Either the cached Models or the one being built from downloaded tables; OnEndLoadModels
		/// sets it back to null.
		/// </summary>
		protected Models 	_model_data;

		// Use this for initialization
		protected void Start ()
		{
			QualitySettings.vSyncCount = 0; // VSync must be disabled
			Application.targetFrameRate = 30;

			_txt_message.text = string.Empty;

			// Stays hidden until OnLoginPlayer finishes a login that is not under attack.
			_btn_tab_start.gameObject.SetActive(false);

			_btn_facebook.MoveOut();
			_btn_google.MoveOut();
			_btn_guest.MoveOut();

			_pop_notice.MoveOut();
			// The waiting screen must be in now because OnStart moves it out, and that move-out
			// triggers OnStarted.
			_scr_waiting.MoveIn();

			_pop_reload.MoveOut();
			_pop_lowversion.MoveOut();

			_pop_okcancel.MoveOut();
			_pop_agreements.MoveOut();

			_started = true;
		}

		protected void OnDestroy()
		{
			// Undoes the AddDataListener call made in OnStart.
			MonoSingleton<NetHelper>.instance.RemoveListener(this);
		}

		protected void OnReloadGame(string msg)
		{
			_txt_reload.text = StringHelper.GetSystemString(msg);
			_pop_reload.MoveIn();
		}

		protected void OnNeedUpdate()
		{
			_txt_reload.text = StringHelper.GetSystemString("needupdate");
			_pop_reload.MoveIn();
		}

		public void OnClickReload()
		{
			// Reloading the Login scene restarts the whole flow from Start.
			SceneLoader.LoadScene("Login");
		}

		public void OnClickMoveToMarket()
		{
			Application.OpenURL(_market_url);
		}

		/// <summary>
		/// Moving the waiting screen in (OnClickTabToStart) enters the game; moving it out
		/// (OnStart) begins the server check.
		/// </summary>
		protected void OnTransIn(uiTransBase ui_in)
		{
			if (_scr_waiting == ui_in)	OnTabToStart();
		}

		protected void OnTransOut(uiTransBase ui_out)
		{
			if (_scr_waiting == ui_out)	OnStarted();
		}

		protected void OnStart()
		{
			_scr_waiting.MoveOut();
			_pop_under_attack.MoveOut();

			// reset singleton data
			MonoSingleton<DataHelper>.instance.Initialize();
			MonoSingleton<TrainingQueue>.instance.Initialize();
			Singleton<StringHelper>.instance.Initialize();

			MonoSingleton<NetHelper>.instance.Initialize();
			MonoSingleton<NetHelper>.instance.AddDataListener(this);

			MonoSingleton<SoundHelper>.instance.Reset();
		}

		protected void OnStarted()
		{
			// Activating Play Games makes Social.localUser the Google Play Games user that later
			// authentication and player naming rely on.
			PlayGamesPlatform.Activate();

			MonoSingleton<SoundHelper>.instance.PlayMusic("townBGM", 2.0f);
			MonoSingleton<NetHelper>.instance.RequestCheckServer(Singleton<StringHelper>.instance.suffix);
			_txt_message.text = StringHelper.GetSystemString("checksvr");
		}

		protected void OnCheckServer(CheckServer check)
		{
			_model_date = check.modeltime;

			_pop_notice.MoveIn();
			_txt_notice.text = game.DataHelper.LoginNotice;
			_sc_notice.verticalNormalizedPosition = 1.0f;

			// Any value other than 1 means the server is closed and the maintenance notice is
			// shown. Below 3 a consent counts as not yet given. Terms come before privacy. For
			// example, AgreeTerms 3 with AgreePrivacy 0 shows only the privacy popup, whose OK
			// then leads to CheckModels.
			if (check.open == 1)
			{
				if (MonoSingleton<DataHelper>.instance.AgreeTerms < 3){
					_pop_agreements.target_url = popOption.terms_url;
					_pop_agreements.OnOKHandler = OnAgreeTerms;
					_pop_agreements.MoveIn();
				}else if (MonoSingleton<DataHelper>.instance.AgreePrivacy < 3){
					_pop_agreements.target_url = popOption.privacy_url;
					_pop_agreements.OnOKHandler = OnAgreePrivacy;
					_pop_agreements.MoveIn();
				}else{
					CheckModels();
				}
				// Plays in every open case, whether or not a consent popup appears.
				MonoSingleton<SoundHelper>.instance.PlayOneShot("notice", true);
			}else{
				OnMaintenance();
			}
		}

		protected void OnAgreeTerms()
		{
			// Storing 3 means the terms popup is skipped on later runs.
			MonoSingleton<DataHelper>.instance.AgreeTerms = 3;

			if (MonoSingleton<DataHelper>.instance.AgreePrivacy < 3){
				_pop_agreements.target_url = popOption.privacy_url;
				_pop_agreements.OnOKHandler = OnAgreePrivacy;
				_pop_agreements.MoveIn();
			}else{
				CheckModels();
			}
		}

		protected void OnAgreePrivacy()
		{
			MonoSingleton<DataHelper>.instance.AgreePrivacy = 3;

			CheckModels();
		}

		/// <summary>
		/// The cache is keyed by this class's full type name. It is reused only when its modeltime
		/// matches the server's exactly; any difference, older or newer, starts a fresh download at
		/// table 0 and shows progress 1/22.
		/// </summary>
		protected void CheckModels()
		{
			AssetManager.ClearDownLoadProgress();

			_model_data = AssetManager.ReadFile<Models>(GetType().FullName);
			if ((_model_data == null)||(_model_data.modeltime.CompareTo(_model_date) != 0))
			{
				_txt_message.text = string.Format(StringHelper.GetSystemString("modeling"), 1, 22);
				_model_idx = 0;
				MonoSingleton<NetHelper>.instance.RequestModels(_model_idx);
			}else{
				StartCoroutine(LoadModels());
			}
		}

		protected IEnumerator LoadModels()
		{
			// Waits for the end of the frame before applying the tables, and waits again
			// afterwards before going on to login.
			yield return new WaitForEndOfFrame();

			for (int i = 0; i < 22; i++)
			{
				// The same Models object is passed 22 times, with only idx changing between calls.
				_model_data.idx = i;
				_txt_message.text = string.Format(StringHelper.GetSystemString("loaddata"), i+1, 22);
				MonoSingleton<DataHelper>.instance.OnModels(_model_data);
			}
			// Recorded only after all 22 tables have been handed to DataHelper.
			MonoSingleton<DataHelper>.instance.ModelTime = _model_data.modeltime;

			yield return new WaitForEndOfFrame();

			OnEndLoadModels();
		}

		protected void OnEndLoadModels()
		{
			_model_data = null;

			// There are three routes: a silent Google re-login if Google succeeded before, a
			// device login if a device code is saved, or else the Google and guest buttons. The
			// Facebook button stays hidden in every case.
			if (DataHelper.googleAuthed){
				_btn_facebook.MoveOut();
				_btn_google.MoveOut();
				_btn_guest.MoveOut();

				_txt_message.text = StringHelper.GetSystemString("logingoogle");
				Social.localUser.Authenticate(OnAuthenticateGoogle);
			}else if (DataHelper.deviceCode.Length > 0){
				MonoSingleton<NetHelper>.instance.RequestLoginDevice();
				_txt_message.text = StringHelper.GetSystemString("guesting");
			}else{
				_btn_facebook.MoveOut();
				_btn_google.MoveIn();
				_btn_guest.MoveIn();

				_txt_message.text = string.Empty;
			}
		}

		protected void OnModels(Models models)
		{
			// Each reply carries one table selected by idx. The reply for idx 0 becomes the base
			// object, and each later reply copies its one field into it. Replies must therefore
			// start at 0, or _model_data is still null here.
			switch (models.idx)
			{
			case 0:
				_model_data = models;
				break;
			case 1:
				_model_data.exps = models.exps;
				break;
			case 2:
				_model_data.buildings = models.buildings;
				break;
			case 3:
				_model_data.builders = models.builders;
				break;
			case 4:
				_model_data.castles = models.castles;
				break;
			case 5:
				_model_data.produces = models.produces;
				break;
			case 6:
				_model_data.storages = models.storages;
				break;
			case 7:
				_model_data.academies = models.academies;
				break;
			case 8:
				_model_data.unitlevels = models.unitlevels;
				break;
			case 9:
				_model_data.camps = models.camps;
				break;
			case 10:
				_model_data.forges = models.forges;
				break;
			case 11:
				_model_data.stats = models.stats;
				break;
			case 12:
				_model_data.attribs = models.attribs;
				break;
			case 13:
				_model_data.attacks = models.attacks;
				break;
			case 14:
				_model_data.bullets = models.bullets;
				break;
			case 15:
				_model_data.damages = models.damages;
				break;
			case 16:
				_model_data.enchants = models.enchants;
				break;
			case 17:
				_model_data.rankscores = models.rankscores;
				break;
			case 18:
				_model_data.achieves = models.achieves;
				break;
			case 19:
				_model_data.props = models.props;
				break;
			case 20:
				_model_data.shops = models.shops;
				break;
			case 21:
				_model_data.towers = models.towers;
				break;
			}

			// The counter advances on every reply, whatever its idx. For example, after the reply
			// for table 4 it becomes 5, table 5 is requested, and the message shows 6/22.
			_model_idx++;
			if (_model_idx < 22){
				MonoSingleton<NetHelper>.instance.RequestModels(_model_idx);
				_txt_message.text = string.Format(StringHelper.GetSystemString("modeling"), _model_idx + 1, 22);
			}else{
				// The cache is written before loading, so the next launch with the same model time
				// skips the download.
				AssetManager.WriteFile<Models>(GetType().FullName, _model_data);

				StartCoroutine(LoadModels());
			}
		}

		protected void OnAuthenticateGoogle(bool auth)
		{
			// Stored so that OnEndLoadModels tries Google again silently on later launches.
			DataHelper.googleAuthed = auth;
			if (auth){
				_btn_facebook.MoveOut();
				_btn_google.MoveOut();
				_btn_guest.MoveOut();

				DataHelper.googleCode = Social.localUser.id;
				MonoSingleton<NetHelper>.instance.RequestLoginGoogle();
			}else{
				if (DataHelper.deviceCode.Length > 0){
					MonoSingleton<NetHelper>.instance.RequestLoginDevice();
					_txt_message.text = StringHelper.GetSystemString("guesting");
				}else{
					_btn_facebook.MoveOut();
					_btn_google.MoveIn();
					_btn_guest.MoveIn();
				}

				// Runs after either fallback branch, so this message replaces the "guesting" text.
				_txt_message.text = StringHelper.GetSystemString("googleauthfail");
			}
		}

		protected void OnNetError(SvrError err)
		{
			switch (err.err_msg)
			{
			case "not-connected":
				OnMaintenance();
				break;
			case "nogoogle":
				// The server does not know this Google account yet; it gets registered, and
				// OnGoogleInserted then retries the Google login.
				MonoSingleton<NetHelper>.instance.RequestInsertGoogle();
				break;
			case "low_app_version":
				_pop_notice.MoveIn();
				_sc_notice.verticalNormalizedPosition = 1.0f;
				_txt_lowversion.text = StringHelper.GetSystemString("lowversion");
				_pop_lowversion.MoveIn();
				// Stores the store link that the low-version popup's button opens.
				_market_url = err.google;
				break;
			default:
				OnLoginFail();
				break;
			}
		}

		protected void OnMaintenance()
		{
			_pop_notice.MoveIn();
			_txt_notice.text = game.DataHelper.LoginNotice;
			_sc_notice.verticalNormalizedPosition = 1.0f;

			_btn_facebook.MoveOut();
			_btn_google.MoveOut();
			_btn_guest.MoveOut();

			_txt_message.text = StringHelper.GetSystemString("svrinprogress");
			MonoSingleton<SoundHelper>.instance.PlayOneShot("error", true);
		}

		protected void OnLoginFail()
		{
			_pop_notice.MoveIn();
			_txt_notice.text = game.DataHelper.LoginNotice;
			_sc_notice.verticalNormalizedPosition = 1.0f;

			_btn_facebook.MoveOut();
			_btn_google.MoveOut();
			_btn_guest.MoveOut();

			_txt_message.text = StringHelper.GetSystemString("loginfail");
			MonoSingleton<SoundHelper>.instance.PlayOneShot("error", true);
		}

		protected void OnDeviceInserted()
		{
			MonoSingleton<NetHelper>.instance.RequestLoginDevice();
		}

		protected void OnGoogleInserted()
		{
			MonoSingleton<NetHelper>.instance.RequestLoginGoogle();
		}

		/// <summary>
		/// Creates the player when no player code is saved, named after the Google user when
		/// authenticated and with an empty name otherwise; OnPlayerInserted then logs in.
		/// </summary>
		protected void OnDeviceBean()
		{
			if (DataHelper.playerCode.Length > 0){
				MonoSingleton<NetHelper>.instance.RequestLoginPlayer();
			}else{
				var name = string.Empty;
				if (DataHelper.googleAuthed){
					name = Social.localUser.userName;
				}
				MonoSingleton<NetHelper>.instance.RequestInsertPlayer(name);
				_txt_message.text = StringHelper.GetSystemString("createplayer");
			}
		}

		protected void OnPlayerInserted()
		{
			MonoSingleton<NetHelper>.instance.RequestLoginPlayer();
		}

		protected void OnLoginPlayer()
		{
			// A positive plundring is the number of seconds the base stays under attack. Adding 1
			// before truncating rounds up, so 0.4 s shows as 1 and 5.7 s as 6. FixedUpdate keeps
			// retrying until this branch is no longer taken.
			if (MonoSingleton<DataHelper>.instance.plundring > 0.0f){
				_plunder_wait = 0.0f;
				_txt_under_attack.text = StringHelper.GetSystemString("underattack");
				_txt_under_attack_time.text = StringHelper.MakeRemainTimeString((int)(MonoSingleton<DataHelper>.instance.plundring + 1));
				_pop_under_attack.MoveIn();
				MonoSingleton<SoundHelper>.instance.PlayOneShot("inbattle", true);
			}else{
				_pop_under_attack.MoveOut();

				_txt_message.text = string.Empty;
				_btn_facebook.MoveOut();
				// The Google button stays available only to users who did not sign in with Google.
				if (!DataHelper.googleAuthed){
					_btn_google.MoveIn();
				}
				_btn_guest.MoveOut();

				_btn_tab_start.gameObject.SetActive(true);

				MonoSingleton<DataHelper>.instance.isLogin = true;
				MonoSingleton<NetHelper>.instance.Login();

				// FB.Init completes asynchronously, so ActivateApp runs in its callback when the
				// SDK is not yet initialized.
				if (!FB.IsInitialized){
					FB.Init(delegate () {
						FB.ActivateApp();
					});
				}else{
					FB.ActivateApp();
				}
				if (FB.IsLoggedIn){
					FB.Mobile.RefreshCurrentAccessToken (null);
				}
			}
		}

		public void PlayUXSound(string key)
		{
			MonoSingleton<SoundHelper>.instance.PlayOneShot(key, true);
		}

		public void OnClickFaceBook()
		{
		}

		public void OnClickGoogle()
		{
			_btn_facebook.MoveOut();
			_btn_google.MoveOut();
			_btn_guest.MoveOut();

			Social.localUser.Authenticate(OnAuthenticateGoogle);
		}

		public void OnClickGuest()
		{
			// The button is disabled as well as hidden, so a second tap cannot send another device
			// insert.
			_btn_guest.gameObject.GetComponent<Button>().enabled = false;
			_btn_guest.MoveOut();

			MonoSingleton<NetHelper>.instance.RequestInsertDevice();
			_txt_message.text = StringHelper.GetSystemString("guesting");
		}

		public void OnClickTabToStart()
		{
			_scr_waiting.MoveIn();
		}

		protected void OnPermissionResult(IResult result) {
			if (result == null){
				return;
			}

			_txt_notice.text = result.RawResult;
		}

		protected void OnFacebookGameFriends(IGraphResult result)
		{
			if ((result == null)||string.IsNullOrEmpty(result.RawResult)){
				return;
			}

			_txt_notice.text = result.RawResult;
			if (result.ResultList == null){
				return;
			}
			// Each entry replaces the notice text, so only the last entry is left on screen.
			for (var i = 0; i < result.ResultList.Count; i++){
				_txt_notice.text = result.ResultList[i].ToString();
			}
		}

		protected void OnTabToStart()
		{
			SceneLoader.LoadScene("Main");
		}

		protected void FixedUpdate()
		{
			// The first fixed step only runs OnStart; the countdown and the quit check begin on
			// the next one.
			if (_started){
				_started = false;
				OnStart();
				return;
			}
			if (MonoSingleton<DataHelper>.instance.plundring > 0.0f){
				// Inside FixedUpdate, Unity returns the fixed timestep here, so the countdown
				// advances by that amount each step.
				var delta = Time.deltaTime;
				MonoSingleton<DataHelper>.instance.plundring -= delta;
				if (MonoSingleton<DataHelper>.instance.plundring < 0.0f){
					MonoSingleton<DataHelper>.instance.plundring = 0.0f;
				}
				_txt_under_attack_time.text = StringHelper.MakeRemainTimeString((int)(MonoSingleton<DataHelper>.instance.plundring + 1));

				_plunder_wait += delta;
				// Login is retried when the attack timer runs out or every 10 seconds, and the
				// answer goes back to OnLoginPlayer.
				if ((MonoSingleton<DataHelper>.instance.plundring <= 0.0f)||(_plunder_wait > 10.0f)){
					_plunder_wait = 0.0f;
					MonoSingleton<NetHelper>.instance.RequestLoginPlayer();
				}
			}
			// On Android, the Escape key (the back button) opens a quit confirmation that closes
			// the application on OK.
			if ((Application.platform == RuntimePlatform.Android)&&Input.GetKeyUp(KeyCode.Escape)){
				_pop_okcancel.OnOKHandler = OnConfirmQuit;
				_pop_okcancel.Show("Confirm", StringHelper.GetSystemString("askquit"), 
					3, Goods.None, 0, Goods.None, 0, Goods.None, 0); 
			}
		}

		protected void OnConfirmQuit()
		{
			Application.Quit();
		}
	}
}
