/*
 * Shows a loading screen while swapping scenes. A static LoadScene call instantiates the loader
 * prefab, kept across scene loads. Update then walks a phase machine: fade to black, fade the
 * black away over the loading UI, load the scene asynchronously, then fade to black and out again
 * before the loader destroys itself. The static handler delegates let other code run work just
 * before the new scene activates and after it has loaded. The optional listener receives
 * OnSceneLoadComplete.
 */
using System;
using System.Collections;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

using ui;

namespace misc
{
	public class SceneLoader : MonoBehaviour
	{
		protected const float FADE_TIME = 0.5f;

		//////////////////////////////////////////////////////////////////////////
		protected static SceneLoader _instance = null;
		public static SceneLoader instance
		{
			get { return _instance; }
		}

		/// <summary>
		/// True from StartSceneLoad until ProcessOnLevelLoad, so it is already false during the
		/// closing fades.
		/// </summary>
		public static bool isSceneLoading { private set; get; }
		public static System.Action cleanUpHandlers { get; set; }
		public static System.Action preLoadEndHandlers { get; set; }
		public static System.Action postLoadEndHandlers { get; set; }

		public float progress
		{
			set { _progressBar.value = value; }
		}

		//////////////////////////////////////////////////////////////////////////
		[SerializeField]
		protected Slider _progressBar;
		[SerializeField]
		protected Text _message;
		[SerializeField]
		protected Image _black_screen;
		[SerializeField]
		protected uiTransBase _ui_loading;

		//////////////////////////////////////////////////////////////////////////
		protected string _level_name = string.Empty;
		protected Phase _phase;
		protected AsyncOperation _async;
		protected Component _listener;
		protected float _state_time;

		/// <summary>
		/// Each fading phase lasts 0.5 seconds of scaled time, so every load adds 2 seconds of
		/// fades to the load itself.
		/// </summary>
		protected enum Phase
		{
			None = 0,

			BlackOut1,
			FadeIn,
			Loading,
			BlackOut2,
			FadeOut,
		}

		//////////////////////////////////////////////////////////////////////////
		protected void StartSceneLoad(Component listener, string target_scene)
		{
			isSceneLoading = true;
			_listener = listener;
			_level_name = target_scene;

			progress = 0.0f;

			_state_time = 0.0f;
			_phase = Phase.BlackOut1;
			_black_screen.gameObject.SetActive(true);

			var color = Color.black;
			color.a = 0.0f;
			_black_screen.color = color;

			_ui_loading.MoveOut();
		}

		//////////////////////////////////////////////////////////////////////////
		protected void Update()
		{
			switch( _phase )
			{
				case Phase.BlackOut1:
					_state_time += Time.deltaTime;
					// Alpha rises linearly with time; at 0.25 seconds it is 0.25 / 0.5 = 0.5.
					if( 0.5f > _state_time )
					{
						Color c = Color.black;
						c.a = _state_time / 0.5f;
						_black_screen.color = c;
					}
					else
					{
						_state_time = 0.0f;
						_phase = Phase.FadeIn;

						_ui_loading.MoveIn();
						_black_screen.color = Color.black;
					}
					break;
				case Phase.FadeIn:
					_state_time += Time.deltaTime;
					if( 0.5f > _state_time )
					{
						Color c = Color.black;
						c.a = 1.0f - (_state_time / 0.5f);
						_black_screen.color = c;
					}
					else
					{
						_state_time = 0.0f;
						_phase = Phase.Loading;

						_black_screen.gameObject.SetActive(false);
						// The loading coroutine starts once the screen is clear. Update stays in
						// Loading until ProcessOnLevelLoad moves it on.
						StartCoroutine(LoadLevel(_level_name));
					}
					break;
				case Phase.Loading:
					if( null == _async )
					{
						// Until the async load exists, the message pulses in width between 0.95
						// and 1.05, one cycle about every 1.26 seconds (2π / 5).
						var scale = 1.0f + 0.05f * Mathf.Sin(Time.time * 5.0f);
						_message.rectTransform.localScale = new Vector3(scale, 1.0f, 1.0f);
					}
					else
					{
						// While scene activation is held back, Unity reports progress only up to
						// 0.9, so the bar stops there until ProcessOnLevelLoad sets 1.
						this.progress = Mathf.Clamp(_async.progress, 0.0f, 0.9f);
					}
					break;
				case Phase.BlackOut2:
					_state_time += Time.deltaTime;
					if( 0.5f > _state_time )
					{
						Color c = Color.black;
						c.a = _state_time / 0.5f;
						_black_screen.color = c;
					}
					else
					{
						_state_time = 0.0f;
						_phase = Phase.FadeOut;

						_ui_loading.MoveOut();
						_black_screen.color = Color.black;
					}
					break;
				case Phase.FadeOut:
					_state_time += Time.deltaTime;
					if( 0.5f > _state_time )
					{
						Color c = Color.black;
						c.a = 1.0f - (_state_time / 0.5f);
						_black_screen.color = c;
					}
					else
					{
						_state_time = 0.0f;
						_phase = Phase.None;

						StartCoroutine(HideSceneLoader());
					}
					break;
			}
		}

		//////////////////////////////////////////////////////////////////////////
		protected IEnumerator LoadLevel(string levelName)
		{
			Application.backgroundLoadingPriority = ThreadPriority.High;
			yield return Yield.waitFrameEnd;

			if( false == Application.CanStreamedLevelBeLoaded(levelName) && 1.0f > Application.GetStreamProgressForLevel(levelName) )
				yield return Yield.waitFrameEnd;

			_async = SceneManager.LoadSceneAsync(levelName);
			// Holding activation lets cleanUpHandlers run while the old scene is still loaded,
			// before the new one replaces it.
			_async.allowSceneActivation = false;
			if( 0.9f > _async.progress )
			{
				this.progress = Mathf.Clamp(_async.progress, 0.0f, 0.9f);
				yield return Yield.waitFrameEnd;
			}

			if( null != cleanUpHandlers )
				cleanUpHandlers();

			yield return Yield.waitFrameEnd;

			_async.allowSceneActivation = true;
			while( false == _async.isDone )
				yield return Yield.waitFrameEnd;

			// Runs after the new scene is active, so assets used only by the old scene can be
			// released.
			yield return Resources.UnloadUnusedAssets();

			if( null != preLoadEndHandlers )
				preLoadEndHandlers();

			if( null != postLoadEndHandlers )
				postLoadEndHandlers();

			yield return Yield.waitFrameEnd;
			ProcessOnLevelLoad();
		}

		protected void LevelWasLoaded(Scene scene, LoadSceneMode mode)
		{
			if( true == scene.isLoaded )
				ProcessOnLevelLoad();
		}

		protected void ProcessOnLevelLoad()
		{
			if( null != _listener )
			{
				// SendMessage here uses the default options, so a listener without
				// OnSceneLoadComplete causes a Unity error. The listener is cleared so it is told
				// only once.
				_listener.SendMessage("OnSceneLoadComplete");
				_listener = null;
			}

			_async = null;
			this.progress = 1.0f;

			isSceneLoading = false;
			_state_time = 0.0f;
			_phase = Phase.BlackOut2;
			_black_screen.gameObject.SetActive(true);

			var color = Color.black;
			color.a = 0.0f;
			_black_screen.color = color;
		}

		protected IEnumerator HideSceneLoader()
		{
			yield return Yield.waitFrameEnd;

			Destroy(gameObject);
		}

		private void OnDestroy()
		{
			// LoadScene destroys an old loader at frame end, after _instance already points at the
			// new one, so this check keeps the new reference.
			if( this == _instance )
				_instance = null;
		}

		//////////////////////////////////////////////////////////////////////////
		private const string PREFAB_PATH = "/prefabs/UISceneLoader.prefab";

		public static void LoadScene(string sceneName)
		{
			if( null != _instance )
			{
				// A request for the scene already loading is ignored; any other request replaces
				// the running loader and starts over.
				if( 0 == string.Compare(_instance._level_name, sceneName) )
					return;

				Destroy(_instance.gameObject);
			}

			var obj = AssetManager.Instantiate<GameObject>(PREFAB_PATH);
			if( null != obj )
			{
				_instance = obj.GetComponent<SceneLoader>();
				DontDestroyOnLoad(obj);
			}

			if( null != _instance )
				_instance.StartSceneLoad(null, sceneName);
		}

		public static void LoadScene(Component listener, string sceneName)
		{
			if( null != _instance )
			{
				if( 0 == string.Compare(_instance._level_name, sceneName) )
					return;

				Destroy(_instance.gameObject);
			}

			var obj = AssetManager.Instantiate<GameObject>(PREFAB_PATH);
			if( null != obj )
			{
				_instance = obj.GetComponent<SceneLoader>();
				DontDestroyOnLoad(obj);
			}

			if( null != _instance )
				_instance.StartSceneLoad(listener, sceneName);
		}
	}
}
