// Stand-in for the Unity engine (UnityEngine, UnityEngine.SceneManagement, UnityEngine.SocialPlatforms):
// Application, Screen, SystemInfo, Input, PlayerPrefs (a file), JsonUtility, Social, SceneManager.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using UnityEngine.SocialPlatforms;

namespace UnityEngine
{
	public enum RuntimePlatform { Android = 11 }
	public enum NetworkReachability { NotReachable = 0, ReachableViaLocalAreaNetwork = 2 }
	public enum ThreadPriority { High = 4 }

	public static class Application
	{
		/// <summary>
		/// Data goes under the machine's temporary folder here, not under the app's own storage
		/// folder as on a device. The host can move it through the internal setter.
		/// </summary>
		static string _persistentDataPath = Path.Combine(Path.GetTempPath(), "engine-data");

		/// The platform the game is built for.
		public static RuntimePlatform platform { get { return RuntimePlatform.Android; } }
		/// <summary>
		/// The version is a fixed string. Unity returns the version set in the project's player
		/// settings.
		/// </summary>
		public static string version { get { return "1.0"; } }
		/// The game runs in the player, never in the editor's edit mode.
		public static bool isPlaying { get { return true; } }
		public static string identifier { get { return "com.example.game"; } }
		public static string persistentDataPath { get { return _persistentDataPath; } internal set { _persistentDataPath = value; } }
		/// <summary>
		/// This stub always reports a local-network connection. Unity reports the device's current
		/// state, including NotReachable.
		/// </summary>
		public static NetworkReachability internetReachability { get { return NetworkReachability.ReachableViaLocalAreaNetwork; } }
		/// <summary>
		/// Game code can set targetFrameRate, backgroundLoadingPriority and
		/// QualitySettings.vSyncCount but cannot read them back, because their getters are
		/// internal. Unity's getters are public.
		/// </summary>
		public static int targetFrameRate { internal get; set; }
		public static ThreadPriority backgroundLoadingPriority { internal get; set; }

		public static bool CanStreamedLevelBeLoaded(string levelName) { return Engine.scenes.ContainsKey(levelName); }
		public static float GetStreamProgressForLevel(string levelName) { return Engine.scenes.ContainsKey(levelName) ? 1f : 0f; }

		/// Nothing opens: recorded (Host.OpenedUrls) and logged, the link the phone would open.
		public static void OpenURL(string url) { Host._openedUrls.Add(url); Debug.Log("Application.OpenURL: " + url); }

		/// OnApplicationQuit at the end of the frame; then Host.HasQuit and no more frames run.
		public static void Quit()
		{
			if (Engine.inFrame) Engine.quitRequested = true;
			else Engine.Quit();
		}
	}

	public static class Screen
	{
		/// <summary>
		/// The screen is a fixed 1280 x 720. Unity reports the current resolution.
		/// </summary>
		public static int width { get { return 1280; } }
		public static int height { get { return 720; } }
	}

	public static class SystemInfo
	{
		public static string deviceModel { get { return "Stand-in device"; } }
		public static string operatingSystem { get { return "Android OS (stand-in)"; } }
	}

	public static class QualitySettings
	{
		public static int vSyncCount { internal get; set; }
	}

	public enum KeyCode { Escape = 27 }

	public struct Touch
	{
		Vector2 _position;
		internal Touch(Vector2 position) { _position = position; }
		public Vector2 position { get { return _position; } }
	}

	public enum LocationServiceStatus { Stopped = 0, Running = 2 }

	public struct LocationInfo
	{
		float _latitude, _longitude;
		public float latitude { get { return _latitude; } }
		public float longitude { get { return _longitude; } }
	}

	/// Location services are off.
	public class LocationService
	{
		internal LocationService() { }
		public bool isEnabledByUser { get { return false; } }
		public LocationServiceStatus status { get { return LocationServiceStatus.Stopped; } }
		public LocationInfo lastData { get { return new LocationInfo(); } }
	}

	/// Driven by the host: Host.Touch() makes the next frame a touch (one finger, mouse button 0
	/// held) at the pointer position; Host.PressKey(k) makes GetKeyDown/GetKeyUp(k) true for the next frame.
	public static class Input
	{
		static bool _touchNext, _touch;
		static readonly HashSet<KeyCode> _keysNext = new HashSet<KeyCode>(), _keys = new HashSet<KeyCode>();
		static readonly LocationService _location = new LocationService();
		internal static Vector3 _pointer = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);

		internal static void TouchNext() { _touchNext = true; }
		internal static void KeyNext(KeyCode k) { _keysNext.Add(k); }
		internal static void BeginFrame()
		{
			_touch = _touchNext;
			_touchNext = false;
			_keys.Clear();
			_keys.UnionWith(_keysNext);
			_keysNext.Clear();
		}
		internal static void EndFrame() { _touch = false; _keys.Clear(); }
		internal static void Reset() { _touch = _touchNext = false; _keys.Clear(); _keysNext.Clear(); _pointer = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f); }

		public static bool touchSupported { get { return true; } }
		public static int touchCount { get { return _touch ? 1 : 0; } }
		public static Touch GetTouch(int index)
		{
			if (index < 0 || index >= touchCount) throw new ArgumentException("Index out of bounds.");
			return new Touch(_pointer);
		}
		public static Vector3 mousePosition { get { return _pointer; } }
		/// <summary>
		/// Only button 0 can ever be held here, and only on a frame the host has made a touch.
		/// </summary>
		public static bool GetMouseButton(int button) { return button == 0 && _touch; }
		public static bool GetKeyUp(KeyCode key) { return _keys.Contains(key); }
		public static LocationService location { get { return _location; } }
	}

	/// Kept in <persistentDataPath>/playerprefs.json, written on every set.
	public static class PlayerPrefs
	{
		static Dictionary<string, string[]> _data = new Dictionary<string, string[]>();
		static string _file;

		internal static void Load(string folder)
		{
			_file = Path.Combine(folder, "playerprefs.json");
			_data = File.Exists(_file)
				? JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(_file)) ?? new Dictionary<string, string[]>()
				: new Dictionary<string, string[]>();
		}

		internal static void Save()
		{
			if (_file == null) return;
			Directory.CreateDirectory(Path.GetDirectoryName(_file));
			File.WriteAllText(_file, JsonSerializer.Serialize(_data));
		}

		static void Set(string key, string type, string value) { _data[key] = new[] { type, value }; Save(); }
		static string Get(string key, string type) { return _data.TryGetValue(key, out string[] v) && v[0] == type ? v[1] : null; }

		public static void SetInt(string key, int value) { Set(key, "int", value.ToString(CultureInfo.InvariantCulture)); }
		public static void SetFloat(string key, float value) { Set(key, "float", value.ToString("R", CultureInfo.InvariantCulture)); }
		public static void SetString(string key, string value) { Set(key, "string", value ?? ""); }

		public static int GetInt(string key, int defaultValue) { string v = Get(key, "int"); return v == null ? defaultValue : int.Parse(v, CultureInfo.InvariantCulture); }
		public static float GetFloat(string key, float defaultValue) { string v = Get(key, "float"); return v == null ? defaultValue : float.Parse(v, CultureInfo.InvariantCulture); }
		public static string GetString(string key) { return GetString(key, ""); }
		public static string GetString(string key, string defaultValue) { return Get(key, "string") ?? defaultValue; }
	}

	/// Public and [SerializeField] fields, as Unity's serializer sees them.
	public static class JsonUtility
	{
		public static string ToJson(object obj)
		{
			if (obj == null) return "";
			var sb = new StringBuilder();
			WriteObject(sb, obj, 0);
			return sb.ToString();
		}

		public static T FromJson<T>(string json)
		{
			if (string.IsNullOrEmpty(json)) return default(T);
			using (JsonDocument doc = JsonDocument.Parse(json))
				return (T)ReadValue(doc.RootElement, typeof(T), 0);
		}

		static IEnumerable<FieldInfo> Fields(Type t)
		{
			if (Serialization.IsEngineType(t) && t.IsValueType)
				return t.GetFields(BindingFlags.Instance | BindingFlags.Public);
			return Serialization.SerializedFields(t);
		}

		static void WriteObject(StringBuilder sb, object obj, int depth)
		{
			sb.Append('{');
			bool first = true;
			foreach (FieldInfo f in Fields(obj.GetType()))
			{
				if (!first) sb.Append(',');
				first = false;
				WriteString(sb, f.Name);
				sb.Append(':');
				WriteValue(sb, f.GetValue(obj), f.FieldType, depth + 1);
			}
			sb.Append('}');
		}

		static void WriteValue(StringBuilder sb, object v, Type t, int depth)
		{
			if (t == typeof(string)) { WriteString(sb, (string)v ?? ""); return; }
			// For an Object field Unity writes the object's instance ID. This stub writes the
			// object's hash code instead, and 0 for null.
			if (typeof(Object).IsAssignableFrom(t)) { sb.Append("{\"instanceID\":").Append(v == null ? 0 : v.GetHashCode()).Append('}'); return; }
			if (t.IsEnum) { sb.Append(Convert.ToInt64(v, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)); return; }
			if (t == typeof(bool)) { sb.Append((bool)v ? "true" : "false"); return; }
			if (t == typeof(float) || t == typeof(double))
			{
				string s = t == typeof(float) ? ((float)v).ToString("R", CultureInfo.InvariantCulture) : ((double)v).ToString("R", CultureInfo.InvariantCulture);
				if (s.IndexOfAny(new[] { '.', 'E', 'N', 'I' }) < 0) s += ".0";
				sb.Append(s);
				return;
			}
			if (t.IsPrimitive) { sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture)); return; }
			if (t.IsArray || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)))
			{
				Type et = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
				sb.Append('[');
				bool first = true;
				if (v != null)
					foreach (object e in (IEnumerable)v)
					{
						if (!first) sb.Append(',');
						first = false;
						WriteValue(sb, e, et, depth + 1);
					}
				sb.Append(']');
				return;
			}
			if (depth > 10) { sb.Append("{}"); return; }
			WriteObject(sb, v ?? Serialization.Create(t), depth);
		}

		static void WriteString(StringBuilder sb, string s)
		{
			sb.Append('"');
			foreach (char c in s)
			{
				switch (c)
				{
					case '"': sb.Append("\\\""); break;
					case '\\': sb.Append("\\\\"); break;
					case '\n': sb.Append("\\n"); break;
					case '\r': sb.Append("\\r"); break;
					case '\t': sb.Append("\\t"); break;
					default:
						if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4")); else sb.Append(c);
						break;
				}
			}
			sb.Append('"');
		}

		static object ReadValue(JsonElement e, Type t, int depth)
		{
			if (e.ValueKind == JsonValueKind.Null) return t.IsValueType ? Activator.CreateInstance(t) : null;
			if (t == typeof(string)) return e.ValueKind == JsonValueKind.String ? e.GetString() : e.GetRawText();
			if (t == typeof(bool)) return e.ValueKind == JsonValueKind.True;
			if (t.IsEnum) return Enum.ToObject(t, e.ValueKind == JsonValueKind.Number ? e.GetInt64() : 0);
			if (t.IsPrimitive)
				return e.ValueKind == JsonValueKind.Number ? Convert.ChangeType(e.GetDouble(), t, CultureInfo.InvariantCulture) : Activator.CreateInstance(t);
			if (typeof(Object).IsAssignableFrom(t)) return null;
			if (t.IsArray || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)))
			{
				Type et = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
				var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(et));
				if (e.ValueKind == JsonValueKind.Array)
					foreach (JsonElement item in e.EnumerateArray()) list.Add(ReadValue(item, et, depth + 1));
				if (!t.IsArray) return list;
				Array a = Array.CreateInstance(et, list.Count);
				list.CopyTo(a, 0);
				return a;
			}
			object obj = Serialization.Create(t);
			if (e.ValueKind != JsonValueKind.Object || depth > 10) return obj;
			foreach (FieldInfo f in Fields(t))
				if (e.TryGetProperty(f.Name, out JsonElement fe)) f.SetValue(obj, ReadValue(fe, f.FieldType, depth + 1));
			return obj;
		}
	}

	public static class Social
	{
		static ISocialPlatform _active = new LocalPlatform();

		/// The default platform has no signed-in user; a sign-in stand-in replaces it.
		public static ISocialPlatform Active { get { return _active; } set { _active = value ?? new LocalPlatform(); } }
		public static ILocalUser localUser { get { return _active.localUser; } }
		public static void ReportProgress(string achievementID, double progress, Action<bool> callback) { _active.ReportProgress(achievementID, progress, callback); }
		public static void ReportScore(long score, string board, Action<bool> callback) { _active.ReportScore(score, board, callback); }
		public static void ShowAchievementsUI() { _active.ShowAchievementsUI(); }
		public static void ShowLeaderboardUI() { _active.ShowLeaderboardUI(); }

		sealed class LocalUser : ILocalUser
		{
			public string id { get { return ""; } }
			public string userName { get { return ""; } }
			public bool authenticated { get { return false; } }
			public void Authenticate(Action<bool> callback) { if (callback != null) callback(false); }
		}

		sealed class LocalPlatform : ISocialPlatform
		{
			readonly LocalUser _user = new LocalUser();
			public ILocalUser localUser { get { return _user; } }
			public void LoadAchievements(Action<IAchievement[]> callback) { if (callback != null) callback(new IAchievement[0]); }
			public void ReportProgress(string achievementID, double progress, Action<bool> callback) { if (callback != null) callback(false); }
			public void ReportScore(long score, string board, Action<bool> callback) { if (callback != null) callback(false); }
			public void ShowAchievementsUI() { }
			public void ShowLeaderboardUI() { }
		}
	}
}

namespace UnityEngine.SocialPlatforms
{
	public interface IUserProfile
	{
		string id { get; }
		string userName { get; }
	}

	public interface ILocalUser : IUserProfile
	{
		void Authenticate(Action<bool> callback);
		bool authenticated { get; }
	}

	public interface IAchievement
	{
		string id { get; set; }
		double percentCompleted { get; set; }
		bool completed { get; }
		bool hidden { get; }
	}

	public interface ISocialPlatform
	{
		ILocalUser localUser { get; }
		void LoadAchievements(Action<IAchievement[]> callback);
		void ReportProgress(string achievementID, double progress, Action<bool> callback);
		void ReportScore(long score, string board, Action<bool> callback);
		void ShowAchievementsUI();
		void ShowLeaderboardUI();
	}
}

namespace UnityEngine.SceneManagement
{
	/// <summary>
	/// The enum has no members in this stub, whereas Unity's LoadSceneMode has Single and Additive.
	/// </summary>
	public enum LoadSceneMode { }

	public struct Scene
	{
		internal string _name;
		/// <summary>
		/// This is true only for the one active scene. In Unity, isLoaded is true for every loaded
		/// scene, including scenes loaded additively.
		/// </summary>
		public bool isLoaded { get { return _name != null && _name == Engine.activeScene; } }
	}

	/// Scenes are registered by the host (Host.RegisterScene).
	public static class SceneManager
	{
		/// Loads on a following frame; with allowSceneActivation false it waits at progress 0.9.
		public static AsyncOperation LoadSceneAsync(string sceneName)
		{
			if (!Engine.scenes.ContainsKey(sceneName))
			{
				Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been registered.");
				return null;
			}
			var op = new AsyncOperation { _scene = sceneName, _frame = Engine.frame };
			Engine.sceneOps.Add(op);
			return op;
		}
	}
}
