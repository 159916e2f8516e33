/*
 * Runs the client's request-at-a-time exchange with the game server and passes each reply on to
 * registered components. Each Request* method builds a form tagged with an ActionCode, appends it
 * to a first-in-first-out queue and calls ProcessQueue, which sends the head only when no request
 * is in flight. Replies arrive at ReceiveXml and failures at NetError. ProcessHeader checks each
 * reply, frees the in-flight slot when the reply has the expected type, and starts the next queued
 * request. ReceiveXml then copies the reply into DataHelper and TrainingQueue and broadcasts named
 * events through SendMessage. LateUpdate handles session timeouts, idle pings and the wait screen,
 * and Initialize must run first so the network prefix is set.
 */
using UnityEngine;
using misc;
using System.Collections.Generic;
using System;
using System.Globalization;

namespace game
{
	/// <summary>
	/// A singleton Unity component: being a MonoBehaviour lets LateUpdate run every frame, and all
	/// callers reach the same queue and listener list through
	/// MonoSingleton&lt;NetHelper&gt;.instance.
	/// </summary>
	public class NetHelper : MonoSingleton<NetHelper>, WWWReceiver
	{
		/// <summary>
		/// Initialize joins these pieces into the server base address (protocol, host, port, slash)
		/// and the CDN base address.
		/// </summary>
		public const string PROTOCOL = "https://";
		public const string SVR_IP = "server.example";
		public const string CDN_IP = "203.0.113.10:8080";
		public const int HTTP_PORT = 28080;
		
		/// <summary>
		/// Static, so other code can read the base addresses without the instance; these starting
		/// values hold only until Initialize overwrites both.
		/// </summary>
		public static string _svr_addr = "https://203.0.113.10:8080/";
		public static string _cdn_addr = "https://203.0.113.10:8080/";

		/// <summary>
		/// One queued call. url is relative to the XmlNetwork prefix, form carries the POST fields,
		/// and return_type is the reply class whose arrival frees the in-flight slot; ProcessHeader
		/// checks it by exact type.
		/// </summary>
		protected class RequestData
		{
			public string url = string.Empty;
			public WWWForm form;
			public Type return_type;
		}
		/// <summary>
		/// Seconds the in-flight request has been pending. LateUpdate raises the wait screen once
		/// it passes 5; it is reset whenever a request starts or ends.
		/// </summary>
		protected float _wait_time;
		/// <summary>
		/// Seconds with nothing in flight. LateUpdate queues a ping once it passes 60; every reply
		/// header and every request start reset it to 0.
		/// </summary>
		protected float _idle_time;
		/// <summary>
		/// The single request in flight, and null when the queue is free to send. Only ProcessQueue
		/// sets it; ProcessHeader, NextRequest, NetError and InitializeRequest clear it.
		/// </summary>
		protected RequestData _curr_request;

		/// <summary>
		/// realtimeSinceStartup of the last touch, or of an outside update through last_input_time;
		/// 300 seconds after it LateUpdate ends the session.
		/// </summary>
		protected float _last_input_time;
		/// <summary>
		/// realtimeSinceStartup of the last LateUpdate that ran while logged in and not stopped. A
		/// gap of 30 seconds or more means frames stopped running for that long, and the session
		/// ends.
		/// </summary>
		protected float _last_focus_time;
		/// <summary>
		/// While set, ProcessQueue sends nothing and LateUpdate does no timing. Requests queued in
		/// the meantime wait until InitializeRequest or Login clears the flag.
		/// </summary>
		protected bool _stopped;
		/// <summary>
		/// Components that receive every broadcast, in the order they registered.
		/// </summary>
		protected List<Component> _data_listeners = new List<Component>();
		/// <summary>
		/// Pending requests, sent oldest first, one at a time.
		/// </summary>
		protected LinkedList<RequestData> _req_queue = new LinkedList<RequestData>();
		

		/// <summary>
		/// Called with true to show a blocking wait screen and with false to hide it. It may be
		/// null, so every call site checks it, and it can receive true many times in a row.
		/// </summary>
		public Action<bool> WaitScreenHandlers { get; set; }

		/// <summary>
		/// Lets callers see that a timeout or a model-time mismatch has halted the session.
		/// </summary>
		public bool stopped { get { return _stopped; } }
		/// <summary>
		/// Write-only, so input sources other than touches can count as activity and push back the
		/// 300 second idle logout.
		/// </summary>
		public float last_input_time { set { _last_input_time = value; } }


		///////////////////////////////////////
		// 네트워크 통신 관련
		///////////////////////////////////////
		public void Initialize()
		{
			// When GAME_SERVER is set its value is used as-is, with no scheme or slash added,
			// because relative request URLs are placed after it. Otherwise the base is built from
			// the constants.
			_svr_addr = Environment.GetEnvironmentVariable("GAME_SERVER") ?? PROTOCOL + SVR_IP + ":" + HTTP_PORT + "/";
			_cdn_addr = PROTOCOL + CDN_IP + "/";

			// Clearing here means components must call AddDataListener after Initialize, or they
			// miss every event.
			_data_listeners.Clear();

			// Every RequestData url is relative, and XmlNetwork places this prefix in front of it.
			Singleton<XmlNetwork>.instance.prefix = _svr_addr;

			// This also drops queued and in-flight requests and clears _stopped, so the session
			// starts from an empty queue.
			InitializeRequest();
		}
		/// <summary>
		/// Resets the request machinery without touching listeners or addresses. Once _curr_request
		/// is null, a late reply to the forgotten request still updates state in ReceiveXml but no
		/// longer advances the queue.
		/// </summary>
		public void InitializeRequest()
		{
			_wait_time = 0;
			_curr_request = null;
			_req_queue.Clear();

			// Both stamps start at the current time, so LateUpdate's 30 and 300 second limits
			// count from this call.
			_last_input_time = _last_focus_time = Time.realtimeSinceStartup;
			_stopped = false;
		}
		/// <summary>
		/// Restarts the timeout clocks and clears _stopped but keeps the queue. It does not call
		/// ProcessQueue itself, so requests queued while stopped go out on the next enqueue or the
		/// next finished request.
		/// </summary>
		public void Login()
		{
			_last_input_time = _last_focus_time = Time.realtimeSinceStartup;
			_stopped = false;
		}
		public void SetCDNURL(string url)
		{
			_cdn_addr = PROTOCOL + CDN_IP + "/";
		}
		/// <summary>
		/// Per-frame watchdog that works only while DataHelper reports a login. The order matters:
		/// the two timeout checks run first, then the stopped guard, then the timestamp refresh,
		/// and last the idle or wait counter.
		/// </summary>
		protected void LateUpdate()
		{
			if (MonoSingleton<DataHelper>.instance.isLogin)
			{
				// Real time ignores Time.timeScale and keeps growing while no frames run, which is
				// what makes a suspended stretch show up as a gap.
				float time = Time.realtimeSinceStartup;
				// _last_focus_time is refreshed on every running frame below, so this check trips
				// only after a hole between frames. Example: last frame at 50.0 and next at 85.0
				// gives 35, which is at least 30. Clearing isLogin makes later frames skip the
				// whole body.
				if ((time - _last_focus_time) >= 30)
				{
					MonoSingleton<DataHelper>.instance.isLogin = false;
					_stopped = true;
					// Returning skips the timestamp refresh, and with isLogin now false no later
					// frame repeats this broadcast.
					BroadcastDataEvent("OnReloadGame", "timereload");
					return;
				}
				// Example: last touch at 100.0 and now 400.5 gives 300.5, which is at least 300,
				// so the session ends even though frames kept running.
				if ((time - _last_input_time) >= 300)
				{
					MonoSingleton<DataHelper>.instance.isLogin = false;
					_stopped = true;
					BroadcastDataEvent("OnReloadGame", "timereload");
					return;
				}
				// A stopped session keeps its stamps and counters frozen here.
				if (_stopped)
					return;

				// Refreshing on every running frame is what keeps the 30 second check from firing
				// during normal play.
				_last_focus_time = time;
				// Only touches count here; any other input has to come in through the
				// last_input_time setter.
				if (Input.touchCount > 0)
					_last_input_time = time;

				// deltaTime is scaled frame time, so the idle and wait counters stand still when
				// Time.timeScale is 0, unlike the real-time checks above.
				float delta_time = Time.deltaTime;
				if (_curr_request == null)
				{
					_idle_time += delta_time;
					// At 60 frames per second deltaTime is about 0.0167, so the ping is queued
					// about 3600 frames after the last request start or reply. With nothing in
					// flight, RequestPing sends it at once.
					if (_idle_time > 60)
					{
						_idle_time = 0;

						RequestPing();
					}
				}
				else
				{
					_wait_time += delta_time;
					// Once past 5 seconds the handler is called with true on every frame until the
					// request ends, not just once.
					if (_wait_time > 5)
					{
						if (WaitScreenHandlers != null)
							WaitScreenHandlers(true);
					}
				}
			}
		}
		/// <summary>
		/// Sends the next queued request if the in-flight slot is free. It runs after each enqueue
		/// and after each finished or failed request.
		/// </summary>
		protected void ProcessQueue()
		{
			if (_stopped)
				return;
			// With an empty queue nothing happens, and the wait screen is left as it is.
			if (_req_queue.Count <= 0)
				return;

			// Another request is still pending, so the new one stays queued and the wait screen is
			// shown. Requests that skip the wait screen when queued still raise it here if they
			// must wait behind another.
			if (_curr_request != null)
			{
				if (WaitScreenHandlers != null)
					WaitScreenHandlers(true);
				return;
			}
			
			// Both counters restart, so the 5 second wait-screen delay and the 60 second idle
			// period are measured for each request on its own.
			_wait_time = 0;
			_idle_time = 0;
			// Taking the head keeps first-in-first-out order. Example: with the queue [PingPlayer,
			// BuildingUpgrade], the ping goes first and BuildingUpgrade is sent only after a
			// PingPlayer reply or an error.
			_curr_request = _req_queue.First.Value;
			_req_queue.RemoveFirst();

			OpenURL(_curr_request.url, _curr_request.form, _curr_request.return_type);
		}
		/// <summary>
		/// Public, so it can also send a one-off request outside the queue. Such a call does not
		/// set _curr_request, so ReceiveXml still handles its reply, but the queue advances only if
		/// the reply type happens to match the in-flight request.
		/// </summary>
		public void OpenURL(string url, WWWForm form, Type type)
		{
			// A null form picks the overload without a form; every Request* method here supplies
			// one.
			if (form == null)
				Singleton<XmlNetwork>.instance.OpenASync(url, this, type, this);
			else
				Singleton<XmlNetwork>.instance.OpenASync(url, this, type, this, form);
		}

		///////////////////////////////////////
		// 리스너 관련 함수
		///////////////////////////////////////
		public void AddDataListener(Component comp)
		{
			// Null and duplicate components are ignored, so registering twice still delivers each
			// event once.
			if (comp == null || _data_listeners.Contains(comp))
				return;

			_data_listeners.Add(comp);
		}
		public void RemoveListener(Component comp)
		{
			// Removing a component that is not registered does nothing.
			_data_listeners.Remove(comp);
		}
		/// <summary>
		/// SendMessage reaches every script on the listener's GameObject. Scripts without the named
		/// method are skipped, and two registered components on one object get the event twice.
		/// </summary>
		public void BroadcastDataEvent(string method)
		{
			for (int i = 0; i < _data_listeners.Count; ++i)
			{
				// Each listener has its own try block, so an exception in one receiver is logged
				// and the remaining listeners still get the event.
				try
				{
					_data_listeners[i].SendMessage(method, SendMessageOptions.DontRequireReceiver);
				}
				catch (Exception e)
				{
					Debug.LogException(e);
				}
			}
		}
		public void BroadcastDataEvent(string method, object data)
		{
			// Null data falls back to the overload without a parameter, so receivers that take no
			// argument still run.
			if (data == null)
			{
				BroadcastDataEvent(method);
			}
			else
			{
				for (int i = 0; i < _data_listeners.Count; ++i)
				{
					_data_listeners[i].SendMessage(method, data, SendMessageOptions.DontRequireReceiver);
				}
			}
		}


		///////////////////////////////////////
		// 서버 액션 요청
		///////////////////////////////////////

		public void NetError(SvrError err)
		{
			// A transport failure ends the in-flight request just as a reply would. Listeners get
			// the error object first, then the slot is freed and the next queued request starts.
			BroadcastDataEvent("OnNetError", err);
			_idle_time = 0;
			_wait_time = 0;
			_curr_request = null;

			ProcessQueue();

			// The wait screen is hidden only if ProcessQueue started nothing new; otherwise it
			// stays up for the next request.
			if (_curr_request == null && WaitScreenHandlers != null)
				WaitScreenHandlers(false);
		}
		/// <summary>
		/// Checks each reply before dispatch and returns whether ReceiveXml should go on. Any
		/// reply, failed or not, resets the idle counter.
		/// </summary>
		protected bool ProcessHeader(object recv)
		{
			_idle_time = 0;

			// Anything that is not a ProtocolHeader, null included, counts as a receive failure.
			ProtocolHeader header = recv as ProtocolHeader;
			if (header == null)
			{
				// Failure events carry no data, and returning false keeps ReceiveXml from copying
				// anything.
				BroadcastDataEvent("OnNetReceiveFail");
				NextRequest();
				return false;
			}
			// A success value of 0 is a refusal from the server; no state is copied, but the queue
			// still advances.
			if (header.success == 0)
			{
				BroadcastDataEvent("OnNetResultFail");
				NextRequest();
				return false;
			}
			// The model time must match DataHelper.ModelTime for every reply except Models and
			// CheckServer, which are exempt. On a mismatch the session stops with the current
			// request still set, so nothing more is sent until InitializeRequest resets it.
			if (recv.GetType() != typeof(Models)
				&& recv.GetType() != typeof(CheckServer)
				&& MonoSingleton<DataHelper>.instance.ModelTime.CompareTo(header.modeltime) != 0)
			{
				MonoSingleton<DataHelper>.instance.isLogin = false;
				_stopped = true;
				BroadcastDataEvent("OnNeedUpdate");
				return false;
			}

			// The slot is freed only when the reply's exact runtime type equals the expected one.
			// A reply of another type still returns true and is dispatched, but the in-flight
			// request stays pending.
			if (_curr_request != null && _curr_request.return_type == recv.GetType())
			{
				_wait_time = 0;
				_curr_request = null;

				ProcessQueue();

				// Hidden only when the queue had nothing left to start.
				if (_curr_request == null && WaitScreenHandlers != null)
					WaitScreenHandlers(false);
			}
			return true;
		}
		// A failed reply ends its request as a success does, so the queue moves on.
		protected void NextRequest()
		{
			// No type check here: whatever was in flight is treated as answered.
			_wait_time = 0;
			_curr_request = null;
			ProcessQueue();
			if (_curr_request == null && WaitScreenHandlers != null)
				WaitScreenHandlers(false);
		}
		/// <summary>
		/// Dispatch compares exact runtime types, so a subclass of a listed reply matches no
		/// branch. Each branch writes into shared state before it broadcasts, so handlers that read
		/// DataHelper or TrainingQueue see the new values. Types without a branch, such as
		/// LeaveDevice, get only the header handling.
		/// </summary>
		public void ReceiveXml(object recv)
		{
			if (!ProcessHeader(recv))
				return;

			if (recv.GetType() == typeof(CheckServer))
			{
				CheckServer req = recv as CheckServer;
				
				// The notice is stored in static DataHelper state before listeners run, and the
				// whole reply goes with the event.
				DataHelper.LoginNotice = req.notice;

				BroadcastDataEvent("OnCheckServer", req);
			}
			else if (recv.GetType() == typeof(Models))
			{
				// Models is passed on whole; nothing is stored here.
				BroadcastDataEvent("OnModels", recv as Models);
			}
			else if (recv.GetType() == typeof(InsertDevice))
			{
				InsertDevice req = recv as InsertDevice;
				// The device code stored here is what later requests send as deviceCode or dCode.
				DataHelper.deviceCode = req.dCode;

				BroadcastDataEvent("OnDeviceInserted");
			}
			else if (recv.GetType() == typeof(LoginDevice))
			{
				// Only the device record changes, and listeners get a bare OnDeviceBean and read
				// it from DataHelper.
				MonoSingleton<DataHelper>.instance.device_bean = (recv as LoginDevice).device;

				BroadcastDataEvent("OnDeviceBean");
			}
			else if (recv.GetType() == typeof(InsertGoogle))
			{
				// The device record and the stored device code come from the same reply, so the
				// two stay in step.
				MonoSingleton<DataHelper>.instance.device_bean = (recv as InsertGoogle).device;
				DataHelper.deviceCode = (recv as InsertGoogle).device.dCode;

				BroadcastDataEvent("OnGoogleInserted");
			}
			else if (recv.GetType() == typeof(InsertPlayer))
			{
				InsertPlayer req = recv as InsertPlayer;
				// This player code goes out with almost every later request.
				DataHelper.playerCode = req.pCode;

				BroadcastDataEvent("OnPlayerInserted");
			}
			else if (recv.GetType() == typeof(LoginPlayer))
			{
				LoginPlayer req = (recv as LoginPlayer);

				// A plundring value above 0 skips loading the player's data, while 0 or less loads
				// it all. OnLoginPlayer is broadcast in both cases, so handlers tell them apart by
				// reading plundring.
				MonoSingleton<DataHelper>.instance.plundring = req.plundring;

				if (MonoSingleton<DataHelper>.instance.plundring <= 0f)
				{
					MonoSingleton<DataHelper>.instance.player_bean = req.player;
					MonoSingleton<DataHelper>.instance.last_login = req.last_login;
					DataHelper.playerAlias = req.alias;
					DataHelper.facebookID = req.facebook;
					MonoSingleton<DataHelper>.instance.hello_msg = req.hello;
					DataHelper.CustomerNo = req.custom;

					// The castle position is built from the reply's separate x and y fields.
					MonoSingleton<DataHelper>.instance.castle_pos = new Vector2(req.x, req.y);
					MonoSingleton<DataHelper>.instance.friend_list = req.friends;

					// Login replaces buildings and units outright, while later replies pass them
					// through OnChangeBuildings and OnChangeUnit.
					MonoSingleton<DataHelper>.instance.buildings = req.buildings;
					MonoSingleton<TrainingQueue>.instance.units = req.units;
					MonoSingleton<DataHelper>.instance.OnBuildingAdded(req.unlocked);
					MonoSingleton<DataHelper>.instance.achieves = req.achieves;
				}

				BroadcastDataEvent("OnLoginPlayer");
			}
			else if (recv.GetType() == typeof(PingPlayer))
			{
				PingPlayer req = (recv as PingPlayer);
				// PingPlayer and every branch from MapCastles down share one shape: replace
				// player_bean, apply buildings, unlocked, units and achieves, then broadcast
				// OnBuildStates and OnPlayerBean, in some cases with an event of their own.
				MonoSingleton<DataHelper>.instance.player_bean = req.player;
				MonoSingleton<DataHelper>.instance.OnChangeBuildings(req.buildings);
				MonoSingleton<DataHelper>.instance.OnBuildingAdded(req.unlocked);
				MonoSingleton<TrainingQueue>.instance.OnChangeUnit(req.units);
				MonoSingleton<DataHelper>.instance.achieves = req.achieves;

				BroadcastDataEvent("OnBuildStates");
				BroadcastDataEvent("OnPlayerBean");
			}
			else if (recv.GetType() == typeof(SetCastlePos))
			{
				SetCastlePos req = (recv as SetCastlePos);
				// Castle moves touch only the player record and the position; buildings and units
				// stay as they were.
				MonoSingleton<DataHelper>.instance.player_bean = req.player;
				MonoSingleton<DataHelper>.instance.castle_pos = new Vector2(req.x, req.y);

				BroadcastDataEvent("OnPlayerBean");
				BroadcastDataEvent("OnSetCastlePos");
			}
			else if (recv.GetType() == typeof(MapCastles))
			{
				MapCastles req = (recv as MapCastles);
				MonoSingleton<DataHelper>.instance.player_bean = req.player;
				MonoSingleton<DataHelper>.instance.OnChangeBuildings(req.buildings);
				MonoSingleton<DataHelper>.instance.OnBuildingAdded(req.unlocked);
				MonoSingleton<TrainingQueue>.instance.OnChangeUnit(req.units);
				MonoSingleton<DataHelper>.instance.achieves = req.achieves;

				// The whole reply goes to OnMapCastles, which is sent before the shared events,
				// unlike most branches.
				BroadcastDataEvent("OnMapCastles", req);
				BroadcastDataEvent("OnBuildStates");
				BroadcastDataEvent("OnPlayerBean");
			}
			else if (recv.GetType() == typeof(BuyResources))
			{
				BuyResources req = (recv as BuyResources);
				MonoSingleton<DataHelper>.instance.player_bean = req.player;
				MonoSingleton<DataHelper>.instance.OnChangeBuildings(req.buildings);
				MonoSingleton<DataHelper>.instance.OnBuildingAdded(req.unlocked);
				MonoSingleton<TrainingQueue>.instance.OnChangeUnit(req.units);
				MonoSingleton<DataHelper>.instance.achieves = req.achieves;

				BroadcastDataEvent("OnBuildStates");
				BroadcastDataEvent("OnPlayerBean");
			}
			else if (recv.GetType() == typeof(BuyShopResources))
			{
				BuyShopResources req = (recv as BuyShopResources);
				MonoSingleton<DataHelper>.instance.player_bean = req.player;
				MonoSingleton<DataHelper>.instance.OnChangeBuildings(req.buildings);
				MonoSingleton<DataHelper>.instance.OnBuildingAdded(req.unlocked);
				MonoSingleton<TrainingQueue>.instance.OnChangeUnit(req.units);
				MonoSingleton<DataHelper>.instance.achieves = req.achieves;

				BroadcastDataEvent("OnBuildStates");
				BroadcastDataEvent("OnPlayerBean");
				// The purchase event comes last, after the shared state events have gone out.
				BroadcastDataEvent("OnBuyShopResources");
			}
			else if (recv.GetType() == typeof(BuildingUpgrade))
			{
				BuildingUpgrade req = (recv as BuildingUpgrade);
				MonoSingleton<DataHelper>.instance.player_bean = req.player;
				MonoSingleton<DataHelper>.instance.OnChangeBuildings(req.buildings);
				MonoSingleton<DataHelper>.instance.OnBuildingAdded(req.unlocked);
				MonoSingleton<TrainingQueue>.instance.OnChangeUnit(req.units);
				MonoSingleton<DataHelper>.instance.achieves = req.achieves;

				BroadcastDataEvent("OnBuildStates");
				BroadcastDataEvent("OnPlayerBean");
			}
			else if (recv.GetType() == typeof(BuildingBuild))
			{
				BuildingBuild req = (recv as BuildingBuild);
				MonoSingleton<DataHelper>.instance.player_bean = req.player;
				MonoSingleton<DataHelper>.instance.OnChangeBuildings(req.buildings);
				MonoSingleton<DataHelper>.instance.OnBuildingAdded(req.unlocked);
				MonoSingleton<TrainingQueue>.instance.OnChangeUnit(req.units);
				MonoSingleton<DataHelper>.instance.achieves = req.achieves;

				BroadcastDataEvent("OnBuildStates");
				BroadcastDataEvent("OnPlayerBean");
			}
			else if (recv.GetType() == typeof(BuildingCancel))
			{
				BuildingCancel req = (recv as BuildingCancel);
				MonoSingleton<DataHelper>.instance.player_bean = req.player;
				MonoSingleton<DataHelper>.instance.OnChangeBuildings(req.buildings);
				MonoSingleton<DataHelper>.instance.OnBuildingAdded(req.unlocked);
				MonoSingleton<TrainingQueue>.instance.OnChangeUnit(req.units);
				MonoSingleton<DataHelper>.instance.achieves = req.achieves;

				BroadcastDataEvent("OnBuildStates");
				BroadcastDataEvent("OnPlayerBean");
			}
			else if (recv.GetType() == typeof(BuildingEndNow))
			{
				BuildingEndNow req = (recv as BuildingEndNow);
				MonoSingleton<DataHelper>.instance.player_bean = req.player;
				MonoSingleton<DataHelper>.instance.OnChangeBuildings(req.buildings);
				MonoSingleton<DataHelper>.instance.OnBuildingAdded(req.unlocked);
				MonoSingleton<TrainingQueue>.instance.OnChangeUnit(req.units);
				MonoSingleton<DataHelper>.instance.achieves = req.achieves;

				BroadcastDataEvent("OnBuildStates");
				BroadcastDataEvent("OnPlayerBean");
				// The extra event follows the shared ones, so its handlers see the finished
				// buildings already applied.
				BroadcastDataEvent("OnBuildingEndNow");
			}
			else if (recv.GetType() == typeof(TroopsTrain))
			{
				TroopsTrain req = (recv as TroopsTrain);
				MonoSingleton<DataHelper>.instance.player_bean = req.player;
				MonoSingleton<DataHelper>.instance.OnChangeBuildings(req.buildings);
				MonoSingleton<DataHelper>.instance.OnBuildingAdded(req.unlocked);
				MonoSingleton<TrainingQueue>.instance.OnChangeUnit(req.units);
				MonoSingleton<DataHelper>.instance.achieves = req.achieves;

				BroadcastDataEvent("OnBuildStates");
				BroadcastDataEvent("OnPlayerBean");
			}
			else if (recv.GetType() == typeof(TroopsTrainCancel))
			{
				TroopsTrainCancel req = (recv as TroopsTrainCancel);
				MonoSingleton<DataHelper>.instance.player_bean = req.player;
				MonoSingleton<DataHelper>.instance.OnChangeBuildings(req.buildings);
				MonoSingleton<DataHelper>.instance.OnBuildingAdded(req.unlocked);
				MonoSingleton<TrainingQueue>.instance.OnChangeUnit(req.units);
				MonoSingleton<DataHelper>.instance.achieves = req.achieves;

				BroadcastDataEvent("OnBuildStates");
				BroadcastDataEvent("OnPlayerBean");
			}
			else if (recv.GetType() == typeof(TroopsTrainEndNow))
			{
				TroopsTrainEndNow req = (recv as TroopsTrainEndNow);
				MonoSingleton<DataHelper>.instance.player_bean = req.player;
				MonoSingleton<DataHelper>.instance.OnChangeBuildings(req.buildings);
				MonoSingleton<DataHelper>.instance.OnBuildingAdded(req.unlocked);
				MonoSingleton<TrainingQueue>.instance.OnChangeUnit(req.units);
				MonoSingleton<DataHelper>.instance.achieves = req.achieves;

				BroadcastDataEvent("OnBuildStates");
				BroadcastDataEvent("OnPlayerBean");
			}
			else if (recv.GetType() == typeof(AtkCastles))
			{
				AtkCastles req = (recv as AtkCastles);
				MonoSingleton<DataHelper>.instance.player_bean = req.player;
				MonoSingleton<DataHelper>.instance.OnChangeBuildings(req.buildings);
				MonoSingleton<DataHelper>.instance.OnBuildingAdded(req.unlocked);
				MonoSingleton<TrainingQueue>.instance.OnChangeUnit(req.units);
				MonoSingleton<DataHelper>.instance.achieves = req.achieves;

				BroadcastDataEvent("OnBuildStates");
				BroadcastDataEvent("OnPlayerBean");
				// The whole reply travels with OnAtkCastles, so handlers get the search results
				// directly.
				BroadcastDataEvent("OnAtkCastles", req);
			}
			else if (recv.GetType() == typeof(PlunderReady))
			{
				PlunderReady req = (recv as PlunderReady);
				MonoSingleton<DataHelper>.instance.player_bean = req.player;
				MonoSingleton<DataHelper>.instance.OnChangeBuildings(req.buildings);
				MonoSingleton<DataHelper>.instance.OnBuildingAdded(req.unlocked);
				MonoSingleton<TrainingQueue>.instance.OnChangeUnit(req.units);
				MonoSingleton<DataHelper>.instance.achieves = req.achieves;

				BroadcastDataEvent("OnBuildStates");
				BroadcastDataEvent("OnPlayerBean");
				// The whole reply travels with OnPlunderReady.
				BroadcastDataEvent("OnPlunderReady", req);
			}
			else if (recv.GetType() == typeof(PlunderCancel))
			{
				PlunderCancel req = (recv as PlunderCancel);
				MonoSingleton<DataHelper>.instance.player_bean = req.player;
				MonoSingleton<DataHelper>.instance.OnChangeBuildings(req.buildings);
				MonoSingleton<DataHelper>.instance.OnBuildingAdded(req.unlocked);
				MonoSingleton<TrainingQueue>.instance.OnChangeUnit(req.units);
				MonoSingleton<DataHelper>.instance.achieves = req.achieves;

				BroadcastDataEvent("OnBuildStates");
				BroadcastDataEvent("OnPlayerBean");
			}
			else if (recv.GetType() == typeof(PlunderEvent))
			{
				PlunderEvent req = (recv as PlunderEvent);
				MonoSingleton<DataHelper>.instance.player_bean = req.player;
				MonoSingleton<DataHelper>.instance.OnChangeBuildings(req.buildings);
				MonoSingleton<DataHelper>.instance.OnBuildingAdded(req.unlocked);
				MonoSingleton<TrainingQueue>.instance.OnChangeUnit(req.units);
				MonoSingleton<DataHelper>.instance.achieves = req.achieves;

				BroadcastDataEvent("OnBuildStates");
				BroadcastDataEvent("OnPlayerBean");
			}
			else if (recv.GetType() == typeof(BuyBuilders))
			{
				BuyBuilders req = (recv as BuyBuilders);
				MonoSingleton<DataHelper>.instance.player_bean = req.player;
				MonoSingleton<DataHelper>.instance.OnChangeBuildings(req.buildings);
				MonoSingleton<DataHelper>.instance.OnBuildingAdded(req.unlocked);
				MonoSingleton<TrainingQueue>.instance.OnChangeUnit(req.units);
				MonoSingleton<DataHelper>.instance.achieves = req.achieves;

				BroadcastDataEvent("OnBuildStates");
				BroadcastDataEvent("OnPlayerBean");
				BroadcastDataEvent("OnBuyBuilders");
			}
			else if (recv.GetType() == typeof(PlunderAtkLogs))
			{
				PlunderAtkLogs req = (recv as PlunderAtkLogs);
				MonoSingleton<DataHelper>.instance.player_bean = req.player;
				MonoSingleton<DataHelper>.instance.OnChangeBuildings(req.buildings);
				MonoSingleton<DataHelper>.instance.OnBuildingAdded(req.unlocked);
				MonoSingleton<TrainingQueue>.instance.OnChangeUnit(req.units);
				MonoSingleton<DataHelper>.instance.achieves = req.achieves;

				BroadcastDataEvent("OnBuildStates");
				BroadcastDataEvent("OnPlayerBean");
				// Only the log collection is passed, not the whole reply.
				BroadcastDataEvent("OnPlunderAtkLogs", req.logs);
			}
			else if (recv.GetType() == typeof(PlunderDefLogs))
			{
				PlunderDefLogs req = (recv as PlunderDefLogs);
				MonoSingleton<DataHelper>.instance.player_bean = req.player;
				MonoSingleton<DataHelper>.instance.OnChangeBuildings(req.buildings);
				MonoSingleton<DataHelper>.instance.OnBuildingAdded(req.unlocked);
				MonoSingleton<TrainingQueue>.instance.OnChangeUnit(req.units);
				MonoSingleton<DataHelper>.instance.achieves = req.achieves;
				// The defense time is also written to PlayerPrefs, so it survives an app restart.
				PlayerPrefs.SetString("pDefenseTime", req.player.pDefenseTime);

				BroadcastDataEvent("OnBuildStates");
				BroadcastDataEvent("OnPlayerBean");
				BroadcastDataEvent("OnPlunderDefLogs", req.logs);
			}
			else if (recv.GetType() == typeof(PlunderReplay))
			{
				PlunderReplay req = (recv as PlunderReplay);
				MonoSingleton<DataHelper>.instance.player_bean = req.player;
				MonoSingleton<DataHelper>.instance.OnChangeBuildings(req.buildings);
				MonoSingleton<DataHelper>.instance.OnBuildingAdded(req.unlocked);
				MonoSingleton<TrainingQueue>.instance.OnChangeUnit(req.units);
				MonoSingleton<DataHelper>.instance.achieves = req.achieves;

				BroadcastDataEvent("OnBuildStates");
				BroadcastDataEvent("OnPlayerBean");
				// Only the replay payload is passed to listeners.
				BroadcastDataEvent("OnPlunderReplay", req.replay);
			}
			else if (recv.GetType() == typeof(PlunderRevenge))
			{
				PlunderRevenge req = (recv as PlunderRevenge);
				MonoSingleton<DataHelper>.instance.player_bean = req.player;
				MonoSingleton<DataHelper>.instance.OnChangeBuildings(req.buildings);
				MonoSingleton<DataHelper>.instance.OnBuildingAdded(req.unlocked);
				MonoSingleton<TrainingQueue>.instance.OnChangeUnit(req.units);
				MonoSingleton<DataHelper>.instance.achieves = req.achieves;

				BroadcastDataEvent("OnBuildStates");
				BroadcastDataEvent("OnPlayerBean");
			}
			else if (recv.GetType() == typeof(CheckNews))
			{
				CheckNews req = (recv as CheckNews);
				MonoSingleton<DataHelper>.instance.player_bean = req.player;
				MonoSingleton<DataHelper>.instance.OnChangeBuildings(req.buildings);
				MonoSingleton<DataHelper>.instance.OnBuildingAdded(req.unlocked);
				MonoSingleton<TrainingQueue>.instance.OnChangeUnit(req.units);
				MonoSingleton<DataHelper>.instance.achieves = req.achieves;

				BroadcastDataEvent("OnBuildStates");
				BroadcastDataEvent("OnPlayerBean");
				// Only the news payload is passed to listeners.
				BroadcastDataEvent("OnNews", req.news);
			}
			else if (recv.GetType() == typeof(AchieveAcquire))
			{
				AchieveAcquire req = (recv as AchieveAcquire);
				MonoSingleton<DataHelper>.instance.player_bean = req.player;
				MonoSingleton<DataHelper>.instance.OnChangeBuildings(req.buildings);
				MonoSingleton<DataHelper>.instance.OnBuildingAdded(req.unlocked);
				MonoSingleton<TrainingQueue>.instance.OnChangeUnit(req.units);
				MonoSingleton<DataHelper>.instance.achieves = req.achieves;

				BroadcastDataEvent("OnBuildStates");
				BroadcastDataEvent("OnPlayerBean");
				BroadcastDataEvent("OnAchieveAcquire");
			}
			else if (recv.GetType() == typeof(PropClear))
			{
				PropClear req = (recv as PropClear);
				MonoSingleton<DataHelper>.instance.player_bean = req.player;
				MonoSingleton<DataHelper>.instance.OnChangeBuildings(req.buildings);
				MonoSingleton<DataHelper>.instance.OnBuildingAdded(req.unlocked);
				MonoSingleton<TrainingQueue>.instance.OnChangeUnit(req.units);
				MonoSingleton<DataHelper>.instance.achieves = req.achieves;

				BroadcastDataEvent("OnBuildStates");
				BroadcastDataEvent("OnPlayerBean");
			}
			else if (recv.GetType() == typeof(PlunderNPCReady))
			{
				PlunderNPCReady req = (recv as PlunderNPCReady);
				MonoSingleton<DataHelper>.instance.player_bean = req.player;
				MonoSingleton<DataHelper>.instance.OnChangeBuildings(req.buildings);
				MonoSingleton<DataHelper>.instance.OnBuildingAdded(req.unlocked);
				MonoSingleton<TrainingQueue>.instance.OnChangeUnit(req.units);
				MonoSingleton<DataHelper>.instance.achieves = req.achieves;

				BroadcastDataEvent("OnBuildStates");
				BroadcastDataEvent("OnPlayerBean");
				// Only the NPC payload is passed to listeners.
				BroadcastDataEvent("OnPlunderNPCReady", req.npc);
			}
			else if (recv.GetType() == typeof(BuyShopLogs))
			{
				BuyShopLogs req = (recv as BuyShopLogs);
				MonoSingleton<DataHelper>.instance.player_bean = req.player;
				MonoSingleton<DataHelper>.instance.OnChangeBuildings(req.buildings);
				MonoSingleton<DataHelper>.instance.OnBuildingAdded(req.unlocked);
				MonoSingleton<TrainingQueue>.instance.OnChangeUnit(req.units);
				MonoSingleton<DataHelper>.instance.achieves = req.achieves;
				// The shop list is replaced outright, and OnShopBeans carries no data, so
				// listeners read shop_beans.
				MonoSingleton<DataHelper>.instance.shop_beans = req.shops;

				BroadcastDataEvent("OnBuildStates");
				BroadcastDataEvent("OnPlayerBean");
				BroadcastDataEvent("OnShopBeans");
			}
			else if (recv.GetType() == typeof(BuyShopItem))
			{
				BuyShopItem req = (recv as BuyShopItem);
				MonoSingleton<DataHelper>.instance.player_bean = req.player;
				MonoSingleton<DataHelper>.instance.OnChangeBuildings(req.buildings);
				MonoSingleton<DataHelper>.instance.OnBuildingAdded(req.unlocked);
				MonoSingleton<TrainingQueue>.instance.OnChangeUnit(req.units);
				MonoSingleton<DataHelper>.instance.achieves = req.achieves;
				// A single purchase updates one shop entry through UpdateShopBean instead of
				// replacing the list.
				MonoSingleton<DataHelper>.instance.UpdateShopBean(req.reshop);

				BroadcastDataEvent("OnBuildStates");
				BroadcastDataEvent("OnPlayerBean");
				BroadcastDataEvent("OnBuyShopItem", req);
			}
			else if (recv.GetType() == typeof(BuyShopGoogleItem))
			{
				BuyShopGoogleItem req = (recv as BuyShopGoogleItem);
				MonoSingleton<DataHelper>.instance.player_bean = req.player;
				MonoSingleton<DataHelper>.instance.OnChangeBuildings(req.buildings);
				MonoSingleton<DataHelper>.instance.OnBuildingAdded(req.unlocked);
				MonoSingleton<TrainingQueue>.instance.OnChangeUnit(req.units);
				MonoSingleton<DataHelper>.instance.achieves = req.achieves;

				BroadcastDataEvent("OnBuildStates");
				BroadcastDataEvent("OnPlayerBean");
				// The whole reply is passed, so handlers can read the purchase result.
				BroadcastDataEvent("OnBuyShopGoogleItem", req);
			}
			else if (recv.GetType() == typeof(GetHello))
			{
				GetHello req = (recv as GetHello);
				MonoSingleton<DataHelper>.instance.player_bean = req.player;
				MonoSingleton<DataHelper>.instance.OnChangeBuildings(req.buildings);
				MonoSingleton<DataHelper>.instance.OnBuildingAdded(req.unlocked);
				MonoSingleton<TrainingQueue>.instance.OnChangeUnit(req.units);
				MonoSingleton<DataHelper>.instance.achieves = req.achieves;

				BroadcastDataEvent("OnBuildStates");
				BroadcastDataEvent("OnPlayerBean");
				// Only the greeting text is passed to listeners.
				BroadcastDataEvent("OnGetHello", req.hello);
			}
			else if (recv.GetType() == typeof(SetHello))
			{
				SetHello req = (recv as SetHello);
				MonoSingleton<DataHelper>.instance.player_bean = req.player;
				MonoSingleton<DataHelper>.instance.OnChangeBuildings(req.buildings);
				MonoSingleton<DataHelper>.instance.OnBuildingAdded(req.unlocked);
				MonoSingleton<TrainingQueue>.instance.OnChangeUnit(req.units);
				MonoSingleton<DataHelper>.instance.achieves = req.achieves;

				BroadcastDataEvent("OnBuildStates");
				BroadcastDataEvent("OnPlayerBean");
			}
			else if (recv.GetType() == typeof(FacebookUpdate))
			{
				FacebookUpdate req = (recv as FacebookUpdate);
				MonoSingleton<DataHelper>.instance.player_bean = req.player;
				MonoSingleton<DataHelper>.instance.OnChangeBuildings(req.buildings);
				MonoSingleton<DataHelper>.instance.OnBuildingAdded(req.unlocked);
				MonoSingleton<TrainingQueue>.instance.OnChangeUnit(req.units);
				MonoSingleton<DataHelper>.instance.achieves = req.achieves;

				BroadcastDataEvent("OnBuildStates");
				BroadcastDataEvent("OnPlayerBean");
			}
			else if (recv.GetType() == typeof(TowerDeploy))
			{
				TowerDeploy req = (recv as TowerDeploy);
				MonoSingleton<DataHelper>.instance.player_bean = req.player;
				MonoSingleton<DataHelper>.instance.OnChangeBuildings(req.buildings);
				MonoSingleton<DataHelper>.instance.OnBuildingAdded(req.unlocked);
				MonoSingleton<TrainingQueue>.instance.OnChangeUnit(req.units);
				MonoSingleton<DataHelper>.instance.achieves = req.achieves;

				BroadcastDataEvent("OnBuildStates");
				BroadcastDataEvent("OnPlayerBean");
			}
			else if (recv.GetType() == typeof(FriendUpdate))
			{
				FriendUpdate req = (recv as FriendUpdate);
				MonoSingleton<DataHelper>.instance.player_bean = req.player;
				// The friend list is replaced before the shared updates, and OnFriendList carries
				// no data, so listeners read friend_list.
				MonoSingleton<DataHelper>.instance.friend_list = req.friends;
				MonoSingleton<DataHelper>.instance.OnChangeBuildings(req.buildings);
				MonoSingleton<DataHelper>.instance.OnBuildingAdded(req.unlocked);
				MonoSingleton<TrainingQueue>.instance.OnChangeUnit(req.units);
				MonoSingleton<DataHelper>.instance.achieves = req.achieves;

				BroadcastDataEvent("OnBuildStates");
				BroadcastDataEvent("OnPlayerBean");
				BroadcastDataEvent("OnFriendList");
			}
			else if (recv.GetType() == typeof(SendTroops))
			{
				SendTroops req = (recv as SendTroops);
				MonoSingleton<DataHelper>.instance.player_bean = req.player;
				MonoSingleton<DataHelper>.instance.OnChangeBuildings(req.buildings);
				MonoSingleton<DataHelper>.instance.OnBuildingAdded(req.unlocked);
				MonoSingleton<TrainingQueue>.instance.OnChangeUnit(req.units);
				MonoSingleton<DataHelper>.instance.achieves = req.achieves;

				BroadcastDataEvent("OnBuildStates");
				BroadcastDataEvent("OnPlayerBean");
			}
			else if (recv.GetType() == typeof(AliasUpdate))
			{
				AliasUpdate req = (recv as AliasUpdate);
				MonoSingleton<DataHelper>.instance.player_bean = req.player;
				MonoSingleton<DataHelper>.instance.OnChangeBuildings(req.buildings);
				MonoSingleton<DataHelper>.instance.OnBuildingAdded(req.unlocked);
				MonoSingleton<TrainingQueue>.instance.OnChangeUnit(req.units);
				MonoSingleton<DataHelper>.instance.achieves = req.achieves;

				BroadcastDataEvent("OnBuildStates");
				BroadcastDataEvent("OnPlayerBean");
				// The alias event comes after the shared state events.
				BroadcastDataEvent("OnAliasChanged");
			}
		}


		/// <summary>
		/// The wait screen goes up before queueing. Its reply skips the model-time check in
		/// ProcessHeader and also sets the login notice.
		/// </summary>
		public void RequestCheckServer(string locale)
		{
			if (WaitScreenHandlers != null)
				WaitScreenHandlers(true);
			
			RequestData data = new RequestData();
			data.url = "game/GameAction.do";
			data.return_type = typeof(CheckServer);
			data.form = new WWWForm();
			data.form.AddField("ActionCode", "CheckServer");
			data.form.AddField("locale", locale);
			
			_req_queue.AddLast(data);
			ProcessQueue();
		}
		/// <summary>
		/// idx is sent as an integer field, and the Models reply is exempt from the model-time
		/// check.
		/// </summary>
		public void RequestModels(int idx)
		{
			if (WaitScreenHandlers != null)
				WaitScreenHandlers(true);
			
			RequestData data = new RequestData();
			data.url = "game/GameAction.do";
			data.return_type = typeof(Models);
			data.form = new WWWForm();
			data.form.AddField("ActionCode", "Models");
			data.form.AddField("idx", idx);

			_req_queue.AddLast(data);
			ProcessQueue();
		}
		/// <summary>
		/// Sends the operating system and device model strings from SystemInfo; the reply stores
		/// the new device code.
		/// </summary>
		public void RequestInsertDevice()
		{
			if (WaitScreenHandlers != null)
				WaitScreenHandlers(true);
			
			RequestData data = new RequestData();
			data.url = "game/GameAction.do";
			data.return_type = typeof(InsertDevice);
			data.form = new WWWForm();
			data.form.AddField("ActionCode", "InsertDevice");
			data.form.AddField("os", SystemInfo.operatingSystem);
			data.form.AddField("device", SystemInfo.deviceModel);
			
			_req_queue.AddLast(data);
			ProcessQueue();
		}
		/// <summary>
		/// Sends whatever DataHelper.deviceCode holds at the moment of the call, so the code must
		/// already be known.
		/// </summary>
		public void RequestLoginDevice()
		{
			if (WaitScreenHandlers != null)
				WaitScreenHandlers(true);
			
			RequestData data = new RequestData();
			data.url = "game/GameAction.do";
			data.return_type = typeof(LoginDevice);
			data.form = new WWWForm();
			data.form.AddField("ActionCode", "LoginDevice");
			data.form.AddField("deviceCode", DataHelper.deviceCode);
			
			_req_queue.AddLast(data);
			ProcessQueue();
		}
		/// <summary>
		/// There is no LeaveDevice branch in ReceiveXml, so its reply only frees the in-flight
		/// slot.
		/// </summary>
		public void RequestLeaveDevice()
		{
			if (WaitScreenHandlers != null)
				WaitScreenHandlers(true);
			
			RequestData data = new RequestData();
			data.url = "game/GameAction.do";
			data.return_type = typeof(LeaveDevice);
			data.form = new WWWForm();
			data.form.AddField("ActionCode", "LeaveDevice");
			data.form.AddField("deviceCode", DataHelper.deviceCode);
			data.form.AddField("playerCode", DataHelper.playerCode);

			_req_queue.AddLast(data);
			ProcessQueue();
		}

		/// <summary>
		/// The expected reply type is LoginDevice, so this reply goes through the LoginDevice
		/// branch and sets device_bean.
		/// </summary>
		public void RequestLoginGoogle()
		{
			if (WaitScreenHandlers != null)
				WaitScreenHandlers(true);
			
			RequestData data = new RequestData();
			data.url = "game/GameAction.do";
			data.return_type = typeof(LoginDevice);
			data.form = new WWWForm();
			data.form.AddField("ActionCode", "LoginGoogle");
			data.form.AddField("googleCode", DataHelper.googleCode);
			
			_req_queue.AddLast(data);
			ProcessQueue();
		}
		/// <summary>
		/// Sends both the current device code and googleCode; the reply replaces the device record
		/// and the stored code together.
		/// </summary>
		public void RequestInsertGoogle()
		{
			if (WaitScreenHandlers != null)
				WaitScreenHandlers(true);
			
			RequestData data = new RequestData();
			data.url = "game/GameAction.do";
			data.return_type = typeof(InsertGoogle);
			data.form = new WWWForm();
			data.form.AddField("ActionCode", "InsertGoogle");
			data.form.AddField("deviceCode", DataHelper.deviceCode);
			data.form.AddField("googleCode", DataHelper.googleCode);
			data.form.AddField("os", SystemInfo.operatingSystem);
			data.form.AddField("device", SystemInfo.deviceModel);
			
			_req_queue.AddLast(data);
			ProcessQueue();
		}

		/// <summary>
		/// The device code goes out under the field name dCode here, not deviceCode.
		/// </summary>
		public void RequestInsertPlayer(string alias)
		{
			if (WaitScreenHandlers != null)
				WaitScreenHandlers(true);
			
			RequestData data = new RequestData();
			data.url = "game/GameAction.do";
			data.return_type = typeof(InsertPlayer);
			data.form = new WWWForm();
			data.form.AddField("ActionCode", "InsertPlayer");
			data.form.AddField("os", SystemInfo.operatingSystem);
			data.form.AddField("device", SystemInfo.deviceModel);
			data.form.AddField("dCode", DataHelper.deviceCode);
			data.form.AddField("alias", alias);
			
			_req_queue.AddLast(data);
			ProcessQueue();
		}
		/// <summary>
		/// Both codes must already be set; the reply is handled by the plundring-dependent
		/// LoginPlayer branch.
		/// </summary>
		public void RequestLoginPlayer()
		{
			if (WaitScreenHandlers != null)
				WaitScreenHandlers(true);
			
			RequestData data = new RequestData();
			data.url = "game/GameAction.do";
			data.return_type = typeof(LoginPlayer);
			data.form = new WWWForm();
			data.form.AddField("ActionCode", "LoginPlayer");
			data.form.AddField("deviceCode", DataHelper.deviceCode);
			data.form.AddField("playerCode", DataHelper.playerCode);
			
			_req_queue.AddLast(data);
			ProcessQueue();
		}
		/// <summary>
		/// Raises no wait screen when queued, like the other methods marked the same way.
		/// ProcessQueue still shows it if another request is in flight, and so does LateUpdate
		/// after 5 seconds. LateUpdate calls this after 60 idle seconds.
		/// </summary>
		public void RequestPing()
		{
			// 지연 처리 방식으로 진행
			
			RequestData data = new RequestData();
			data.url = "game/GameAction.do";
			data.return_type = typeof(PingPlayer);
			data.form = new WWWForm();
			data.form.AddField("ActionCode", "PingPlayer");
			data.form.AddField("playerCode", DataHelper.playerCode);
			
			_req_queue.AddLast(data);
			ProcessQueue();
		}
		/// <summary>
		/// The ActionCode is CastleSetPosition, while the expected reply is SetCastlePos.
		/// Coordinates use the invariant culture, so 12.5 is sent as "12.5" even on a device whose
		/// locale writes "12,5".
		/// </summary>
		public void RequestMoveCastle(float x, float y)
		{
			if (WaitScreenHandlers != null)
				WaitScreenHandlers(true);
			
			RequestData data = new RequestData();
			data.url = "game/GameAction.do";
			data.return_type = typeof(SetCastlePos);
			data.form = new WWWForm();
			data.form.AddField("ActionCode", "CastleSetPosition");
			data.form.AddField("playerCode", DataHelper.playerCode);
			data.form.AddField("x", x.ToString(CultureInfo.InvariantCulture));
			data.form.AddField("y", y.ToString(CultureInfo.InvariantCulture));
			
			_req_queue.AddLast(data);
			ProcessQueue();
		}
		/// <summary>
		/// Sent without a wait screen; coordinates use the invariant culture and zoom is an integer
		/// field.
		/// </summary>
		public void RequestSearchMapCastles(float x, float y, int zoom)
		{
			// 지연 처리 방식으로 진행
			
			RequestData data = new RequestData();
			data.url = "game/GameAction.do";
			data.return_type = typeof(MapCastles);
			data.form = new WWWForm();
			data.form.AddField("ActionCode", "SearchMapCastles");
			data.form.AddField("playerCode", DataHelper.playerCode);
			data.form.AddField("x", x.ToString(CultureInfo.InvariantCulture));
			data.form.AddField("y", y.ToString(CultureInfo.InvariantCulture));
			data.form.AddField("zoom", zoom);
			
			_req_queue.AddLast(data);
			ProcessQueue();
		}
		/// <summary>
		/// Three numbered type and value pairs go out in fixed field names, and all six are always
		/// sent.
		/// </summary>
		public void RequestBuyResources(int type1, int value1, int type2, int value2, int type3, int value3)
		{
			if (WaitScreenHandlers != null)
				WaitScreenHandlers(true);
			
			RequestData data = new RequestData();
			data.url = "game/GameAction.do";
			data.return_type = typeof(BuyResources);
			data.form = new WWWForm();
			data.form.AddField("ActionCode", "BuyResources");
			data.form.AddField("playerCode", DataHelper.playerCode);
			data.form.AddField("type1", type1);
			data.form.AddField("value1", value1);
			data.form.AddField("type2", type2);
			data.form.AddField("value2", value2);
			data.form.AddField("type3", type3);
			data.form.AddField("value3", value3);

			_req_queue.AddLast(data);
			ProcessQueue();
		}
		/// <summary>
		/// One type and value pair; the reply also triggers OnBuyShopResources.
		/// </summary>
		public void RequestBuyShopResources(int type, int value)
		{
			if (WaitScreenHandlers != null)
				WaitScreenHandlers(true);
			
			RequestData data = new RequestData();
			data.url = "game/GameAction.do";
			data.return_type = typeof(BuyShopResources);
			data.form = new WWWForm();
			data.form.AddField("ActionCode", "BuyShopResources");
			data.form.AddField("playerCode", DataHelper.playerCode);
			data.form.AddField("type", type);
			data.form.AddField("value", value);

			_req_queue.AddLast(data);
			ProcessQueue();
		}
		/// <summary>
		/// The building is named by bid, and the reply refreshes player, buildings, units and
		/// achievements.
		/// </summary>
		public void RequestBuildingUpgrade(int bid)
		{
			if (WaitScreenHandlers != null)
				WaitScreenHandlers(true);
			
			RequestData data = new RequestData();
			data.url = "game/GameAction.do";
			data.return_type = typeof(BuildingUpgrade);
			data.form = new WWWForm();
			data.form.AddField("ActionCode", "BuildingUpgrade");
			data.form.AddField("playerCode", DataHelper.playerCode);
			data.form.AddField("bid", bid);
			
			_req_queue.AddLast(data);
			ProcessQueue();
		}
		/// <summary>
		/// Same fields as the upgrade request; only the ActionCode and reply type differ.
		/// </summary>
		public void RequestBuildingCancel(int bid)
		{
			if (WaitScreenHandlers != null)
				WaitScreenHandlers(true);
			
			RequestData data = new RequestData();
			data.url = "game/GameAction.do";
			data.return_type = typeof(BuildingCancel);
			data.form = new WWWForm();
			data.form.AddField("ActionCode", "BuildingCancel");
			data.form.AddField("playerCode", DataHelper.playerCode);
			data.form.AddField("bid", bid);
			
			_req_queue.AddLast(data);
			ProcessQueue();
		}
		/// <summary>
		/// The reply also triggers OnBuildingEndNow after the shared events.
		/// </summary>
		public void RequestBuildingEndNow(int bid)
		{
			if (WaitScreenHandlers != null)
				WaitScreenHandlers(true);
			
			RequestData data = new RequestData();
			data.url = "game/GameAction.do";
			data.return_type = typeof(BuildingEndNow);
			data.form = new WWWForm();
			data.form.AddField("ActionCode", "BuildingEndNow");
			data.form.AddField("playerCode", DataHelper.playerCode);
			data.form.AddField("bid", bid);
			
			_req_queue.AddLast(data);
			ProcessQueue();
		}
		/// <summary>
		/// Same bid-only form as the other building actions.
		/// </summary>
		public void RequestBuildingBuild(int bid)
		{
			if (WaitScreenHandlers != null)
				WaitScreenHandlers(true);
			
			RequestData data = new RequestData();
			data.url = "game/GameAction.do";
			data.return_type = typeof(BuildingBuild);
			data.form = new WWWForm();
			data.form.AddField("ActionCode", "BuildingBuild");
			data.form.AddField("playerCode", DataHelper.playerCode);
			data.form.AddField("bid", bid);
			
			_req_queue.AddLast(data);
			ProcessQueue();
		}
		/// <summary>
		/// Sent without a wait screen; the training queue string is passed on exactly as the caller
		/// built it.
		/// </summary>
		public void RequestTroopsTrain(string queue)
		{
			// 지연 처리 방식으로 진행
			
			RequestData data = new RequestData();
			data.url = "game/GameAction.do";
			data.return_type = typeof(TroopsTrain);
			data.form = new WWWForm();
			data.form.AddField("ActionCode", "TroopsTrain");
			data.form.AddField("playerCode", DataHelper.playerCode);
			data.form.AddField("queue", queue);

			_req_queue.AddLast(data);
			ProcessQueue();
		}
		/// <summary>
		/// Four integer fields pick what to cancel: building, index, type and count.
		/// </summary>
		public void RequestTroopsTrainCancel(int bid, int idx, int tid, int cnt)
		{
			if (WaitScreenHandlers != null)
				WaitScreenHandlers(true);
			
			RequestData data = new RequestData();
			data.url = "game/GameAction.do";
			data.return_type = typeof(TroopsTrainCancel);
			data.form = new WWWForm();
			data.form.AddField("ActionCode", "TroopsTrainCancel");
			data.form.AddField("playerCode", DataHelper.playerCode);
			data.form.AddField("bid", bid);
			data.form.AddField("idx", idx);
			data.form.AddField("tid", tid);
			data.form.AddField("cnt", cnt);
			
			_req_queue.AddLast(data);
			ProcessQueue();
		}
		/// <summary>
		/// Only the building id is sent.
		/// </summary>
		public void RequestTroopsTrainEndNow(int bid)
		{
			if (WaitScreenHandlers != null)
				WaitScreenHandlers(true);
			
			RequestData data = new RequestData();
			data.url = "game/GameAction.do";
			data.return_type = typeof(TroopsTrainEndNow);
			data.form = new WWWForm();
			data.form.AddField("ActionCode", "TroopsTrainEndNow");
			data.form.AddField("playerCode", DataHelper.playerCode);
			data.form.AddField("bid", bid);
			
			_req_queue.AddLast(data);
			ProcessQueue();
		}
		/// <summary>
		/// ActionCode SearchMapAttackable expects an AtkCastles reply; coordinates use the
		/// invariant culture.
		/// </summary>
		public void RequestSearchMapAttackable(Vector2 pos)
		{
			if (WaitScreenHandlers != null)
				WaitScreenHandlers(true);
			
			RequestData data = new RequestData();
			data.url = "game/GameAction.do";
			data.return_type = typeof(AtkCastles);
			data.form = new WWWForm();
			data.form.AddField("ActionCode", "SearchMapAttackable");
			data.form.AddField("playerCode", DataHelper.playerCode);
			data.form.AddField("x", pos.x.ToString(CultureInfo.InvariantCulture));
			data.form.AddField("y", pos.y.ToString(CultureInfo.InvariantCulture));
			
			_req_queue.AddLast(data);
			ProcessQueue();
		}
		/// <summary>
		/// Sends the target player code and an invariant-culture position.
		/// </summary>
		public void RequestPlunderReady(string targetpcode, Vector2 pos)
		{
			if (WaitScreenHandlers != null)
				WaitScreenHandlers(true);
			
			RequestData data = new RequestData();
			data.url = "game/GameAction.do";
			data.return_type = typeof(PlunderReady);
			data.form = new WWWForm();
			data.form.AddField("ActionCode", "PlunderReady");
			data.form.AddField("playerCode", DataHelper.playerCode);
			data.form.AddField("targetpcode", targetpcode);
			data.form.AddField("x", pos.x.ToString(CultureInfo.InvariantCulture));
			data.form.AddField("y", pos.y.ToString(CultureInfo.InvariantCulture));
			
			_req_queue.AddLast(data);
			ProcessQueue();
		}
		/// <summary>
		/// Only the target player code is sent.
		/// </summary>
		public void RequestPlunderCancel(string targetpcode)
		{
			if (WaitScreenHandlers != null)
				WaitScreenHandlers(true);
			
			RequestData data = new RequestData();
			data.url = "game/GameAction.do";
			data.return_type = typeof(PlunderCancel);
			data.form = new WWWForm();
			data.form.AddField("ActionCode", "PlunderCancel");
			data.form.AddField("playerCode", DataHelper.playerCode);
			data.form.AddField("targetpcode", targetpcode);
			
			_req_queue.AddLast(data);
			ProcessQueue();
		}
		/// <summary>
		/// Sent without a wait screen; the contents string is passed on as given.
		/// </summary>
		public void RequestPlunderEvent(string targetpcode, string contents)
		{
			// 지연 처리 방식으로 진행
			
			RequestData data = new RequestData();
			data.url = "game/GameAction.do";
			data.return_type = typeof(PlunderEvent);
			data.form = new WWWForm();
			data.form.AddField("ActionCode", "PlunderEvent");
			data.form.AddField("playerCode", DataHelper.playerCode);
			data.form.AddField("targetpcode", targetpcode);
			data.form.AddField("contents", contents);
			
			_req_queue.AddLast(data);
			ProcessQueue();
		}
		/// <summary>
		/// Only the player code is sent.
		/// </summary>
		public void RequestBuyBuilders()
		{
			if (WaitScreenHandlers != null)
				WaitScreenHandlers(true);
			
			RequestData data = new RequestData();
			data.url = "game/GameAction.do";
			data.return_type = typeof(BuyBuilders);
			data.form = new WWWForm();
			data.form.AddField("ActionCode", "BuyBuilders");
			data.form.AddField("playerCode", DataHelper.playerCode);
			
			_req_queue.AddLast(data);
			ProcessQueue();
		}
		/// <summary>
		/// The reply passes its log collection to OnPlunderAtkLogs.
		/// </summary>
		public void RequestPlunderAtkLogs()
		{
			if (WaitScreenHandlers != null)
				WaitScreenHandlers(true);
			
			RequestData data = new RequestData();
			data.url = "game/GameAction.do";
			data.return_type = typeof(PlunderAtkLogs);
			data.form = new WWWForm();
			data.form.AddField("ActionCode", "PlunderAtkLogs");
			data.form.AddField("playerCode", DataHelper.playerCode);
			
			_req_queue.AddLast(data);
			ProcessQueue();
		}
		/// <summary>
		/// The reply also writes pDefenseTime to PlayerPrefs.
		/// </summary>
		public void RequestPlunderDefLogs()
		{
			if (WaitScreenHandlers != null)
				WaitScreenHandlers(true);
			
			RequestData data = new RequestData();
			data.url = "game/GameAction.do";
			data.return_type = typeof(PlunderDefLogs);
			data.form = new WWWForm();
			data.form.AddField("ActionCode", "PlunderDefLogs");
			data.form.AddField("playerCode", DataHelper.playerCode);
			
			_req_queue.AddLast(data);
			ProcessQueue();
		}
		/// <summary>
		/// attacker and start are strings sent as given.
		/// </summary>
		public void RequestPlunderReplay(string attacker, string start)
		{
			if (WaitScreenHandlers != null)
				WaitScreenHandlers(true);
			
			RequestData data = new RequestData();
			data.url = "game/GameAction.do";
			data.return_type = typeof(PlunderReplay);
			data.form = new WWWForm();
			data.form.AddField("ActionCode", "PlunderReplay");
			data.form.AddField("playerCode", DataHelper.playerCode);
			data.form.AddField("attacker", attacker);
			data.form.AddField("start", start);
			
			_req_queue.AddLast(data);
			ProcessQueue();
		}
		/// <summary>
		/// Uses the same two fields as the replay request but raises no wait screen.
		/// </summary>
		public void RequestPlunderRevenge(string attacker, string start)
		{
			// 지연 처리 방식으로 진행
			
			RequestData data = new RequestData();
			data.url = "game/GameAction.do";
			data.return_type = typeof(PlunderRevenge);
			data.form = new WWWForm();
			data.form.AddField("ActionCode", "PlunderRevenge");
			data.form.AddField("playerCode", DataHelper.playerCode);
			data.form.AddField("attacker", attacker);
			data.form.AddField("start", start);
			
			_req_queue.AddLast(data);
			ProcessQueue();
		}
		/// <summary>
		/// The locale is sent along with the player code; the reply passes its news to OnNews.
		/// </summary>
		public void RequestCheckNews(string locale)
		{
			if (WaitScreenHandlers != null)
				WaitScreenHandlers(true);
			
			RequestData data = new RequestData();
			data.url = "game/GameAction.do";
			data.return_type = typeof(CheckNews);
			data.form = new WWWForm();
			data.form.AddField("ActionCode", "CheckNews");
			data.form.AddField("playerCode", DataHelper.playerCode);
			data.form.AddField("locale", locale);
			
			_req_queue.AddLast(data);
			ProcessQueue();
		}
		/// <summary>
		/// tid is sent as an integer; the reply triggers OnAchieveAcquire.
		/// </summary>
		public void RequestAchieveAcquire(int tid)
		{
			if (WaitScreenHandlers != null)
				WaitScreenHandlers(true);
			
			RequestData data = new RequestData();
			data.url = "game/GameAction.do";
			data.return_type = typeof(AchieveAcquire);
			data.form = new WWWForm();
			data.form.AddField("ActionCode", "AchieveAcquire");
			data.form.AddField("playerCode", DataHelper.playerCode);
			data.form.AddField("tid", tid);
			
			_req_queue.AddLast(data);
			ProcessQueue();
		}
		/// <summary>
		/// Sent without a wait screen; idx is an integer field.
		/// </summary>
		public void RequestPropClear(int idx)
		{
			// 지연 처리 방식으로 진행
			
			RequestData data = new RequestData();
			data.url = "game/GameAction.do";
			data.return_type = typeof(PropClear);
			data.form = new WWWForm();
			data.form.AddField("ActionCode", "PropClear");
			data.form.AddField("playerCode", DataHelper.playerCode);
			data.form.AddField("idx", idx);
			
			_req_queue.AddLast(data);
			ProcessQueue();
		}
		/// <summary>
		/// gid and an invariant-culture position are sent; the reply passes its NPC data to
		/// OnPlunderNPCReady.
		/// </summary>
		public void RequestPlunderNPCReady(int gid, Vector2 pos)
		{
			if (WaitScreenHandlers != null)
				WaitScreenHandlers(true);
			
			RequestData data = new RequestData();
			data.url = "game/GameAction.do";
			data.return_type = typeof(PlunderNPCReady);
			data.form = new WWWForm();
			data.form.AddField("ActionCode", "PlunderNPCReady");
			data.form.AddField("playerCode", DataHelper.playerCode);
			data.form.AddField("gid", gid);
			data.form.AddField("x", pos.x.ToString(CultureInfo.InvariantCulture));
			data.form.AddField("y", pos.y.ToString(CultureInfo.InvariantCulture));
			
			_req_queue.AddLast(data);
			ProcessQueue();
		}
		/// <summary>
		/// The expected reply is PlunderEvent, so this reply goes through the same branch as
		/// RequestPlunderEvent. No wait screen is raised.
		/// </summary>
		public void RequestPlunderNPCEvent(string contents)
		{
			// 지연 처리 방식으로 진행
			
			RequestData data = new RequestData();
			data.url = "game/GameAction.do";
			data.return_type = typeof(PlunderEvent);
			data.form = new WWWForm();
			data.form.AddField("ActionCode", "PlunderNPCEvent");
			data.form.AddField("playerCode", DataHelper.playerCode);
			data.form.AddField("contents", contents);
			
			_req_queue.AddLast(data);
			ProcessQueue();
		}
		/// <summary>
		/// The reply replaces the whole shop list.
		/// </summary>
		public void RequestBuyShopLogs()
		{
			if (WaitScreenHandlers != null)
				WaitScreenHandlers(true);
			
			RequestData data = new RequestData();
			data.url = "game/GameAction.do";
			data.return_type = typeof(BuyShopLogs);
			data.form = new WWWForm();
			data.form.AddField("ActionCode", "BuyShopLogs");
			data.form.AddField("playerCode", DataHelper.playerCode);
			
			_req_queue.AddLast(data);
			ProcessQueue();
		}
		/// <summary>
		/// The reply updates only one shop entry through UpdateShopBean.
		/// </summary>
		public void RequestBuyShopItem(int tid)
		{
			if (WaitScreenHandlers != null)
				WaitScreenHandlers(true);
			
			RequestData data = new RequestData();
			data.url = "game/GameAction.do";
			data.return_type = typeof(BuyShopItem);
			data.form = new WWWForm();
			data.form.AddField("ActionCode", "BuyShopItem");
			data.form.AddField("playerCode", DataHelper.playerCode);
			data.form.AddField("tid", tid);
			
			_req_queue.AddLast(data);
			ProcessQueue();
		}
		/// <summary>
		/// Sent without a wait screen; ActionCode SearchMapGetHello expects a GetHello reply.
		/// </summary>
		public void RequestSearchMapGetHello(string tpcode)
		{
			// 지연 처리 방식으로 진행
			
			RequestData data = new RequestData();
			data.url = "game/GameAction.do";
			data.return_type = typeof(GetHello);
			data.form = new WWWForm();
			data.form.AddField("ActionCode", "SearchMapGetHello");
			data.form.AddField("playerCode", DataHelper.playerCode);
			data.form.AddField("tpcode", tpcode);
			
			_req_queue.AddLast(data);
			ProcessQueue();
		}
		/// <summary>
		/// Sent without a wait screen; the message string is passed on as given.
		/// </summary>
		public void RequestSearchMapSetHello(string message)
		{
			// 지연 처리 방식으로 진행
            
			RequestData data = new RequestData();
			data.url = "game/GameAction.do";
			data.return_type = typeof(SetHello);
			data.form = new WWWForm();
			data.form.AddField("ActionCode", "SearchMapSetHello");
			data.form.AddField("playerCode", DataHelper.playerCode);
			data.form.AddField("message", message);
			
			_req_queue.AddLast(data);
			ProcessQueue();
		}
		
		/// <summary>
		/// Sends the purchase details plus the device code; price is turned into text with
		/// decimal.ToString().
		/// </summary>
		public void RequestBuyShopGoogleItem(string shop_id, string product_id, string purchase_token, string key, decimal price, string currency)
		{
			if (WaitScreenHandlers != null)
				WaitScreenHandlers(true);
			
			RequestData data = new RequestData();
			data.url = "game/GameAction.do";
			data.return_type = typeof(BuyShopGoogleItem);
			data.form = new WWWForm();
			data.form.AddField("ActionCode", "BuyShopGoogleItem");
			data.form.AddField("playerCode", DataHelper.playerCode);
			data.form.AddField("shop_id", shop_id);
			data.form.AddField("product_id", product_id);
			data.form.AddField("purchase_token", purchase_token);
			data.form.AddField("key", key);
			data.form.AddField("price", price.ToString());
			data.form.AddField("currency", currency);
			data.form.AddField("deviceCode", DataHelper.deviceCode);
			
			_req_queue.AddLast(data);
			ProcessQueue();
		}
		/// <summary>
		/// Only the player code and the given id are sent.
		/// </summary>
		public void RequestFacebookUpdate(string facebookid)
		{
			if (WaitScreenHandlers != null)
				WaitScreenHandlers(true);
			
			RequestData data = new RequestData();
			data.url = "game/GameAction.do";
			data.return_type = typeof(FacebookUpdate);
			data.form = new WWWForm();
			data.form.AddField("ActionCode", "FacebookUpdate");
			data.form.AddField("playerCode", DataHelper.playerCode);
			data.form.AddField("facebookid", facebookid);
			
			_req_queue.AddLast(data);
			ProcessQueue();
		}
		/// <summary>
		/// bid and slot are integer fields; the reply type is TowerDeploy.
		/// </summary>
		public void RequestBuildingTowerDeploy(int bid, int slot)
		{
			if (WaitScreenHandlers != null)
				WaitScreenHandlers(true);
			
			RequestData data = new RequestData();
			data.url = "game/GameAction.do";
			data.return_type = typeof(TowerDeploy);
			data.form = new WWWForm();
			data.form.AddField("ActionCode", "BuildingTowerDeploy");
			data.form.AddField("playerCode", DataHelper.playerCode);
			data.form.AddField("bid", bid);
			data.form.AddField("slot", slot);
			
			_req_queue.AddLast(data);
			ProcessQueue();
		}
		/// <summary>
		/// The add and del strings go out exactly as the caller built them.
		/// </summary>
		public void RequestFriendUpdate(string str_add, string str_del)
		{
			if (WaitScreenHandlers != null)
				WaitScreenHandlers(true);
			
			RequestData data = new RequestData();
			data.url = "game/GameAction.do";
			data.return_type = typeof(FriendUpdate);
			data.form = new WWWForm();
			data.form.AddField("ActionCode", "FriendUpdate");
			data.form.AddField("playerCode", DataHelper.playerCode);
			data.form.AddField("add", str_add);
			data.form.AddField("del", str_del);
			
			_req_queue.AddLast(data);
			ProcessQueue();
		}
		/// <summary>
		/// The ActionCode is FriendSendTroops, while the expected reply is SendTroops.
		/// </summary>
		public void RequestSendTroops(string fpcode, int utid)
		{
			if (WaitScreenHandlers != null)
				WaitScreenHandlers(true);
			
			RequestData data = new RequestData();
			data.url = "game/GameAction.do";
			data.return_type = typeof(SendTroops);
			data.form = new WWWForm();
			data.form.AddField("ActionCode", "FriendSendTroops");
			data.form.AddField("playerCode", DataHelper.playerCode);
			data.form.AddField("fpcode", fpcode);
			data.form.AddField("utid", utid);
			
			_req_queue.AddLast(data);
			ProcessQueue();
		}
		/// <summary>
		/// The reply triggers OnAliasChanged after the shared events.
		/// </summary>
		public void RequestAliasUpdate(string alias)
		{
			if (WaitScreenHandlers != null)
				WaitScreenHandlers(true);
			
			RequestData data = new RequestData();
			data.url = "game/GameAction.do";
			data.return_type = typeof(AliasUpdate);
			data.form = new WWWForm();
			data.form.AddField("ActionCode", "AliasUpdate");
			data.form.AddField("playerCode", DataHelper.playerCode);
			data.form.AddField("alias", alias);
			
			_req_queue.AddLast(data);
			ProcessQueue();
		}
	}
}
