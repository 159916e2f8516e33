// Stand-in for the Unity engine (UnityEngine): the host's entry (what the phone's player would do:
// load scenes, run frames, deliver touches) and the wiring a scene or prefab file would hold.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.UI;

namespace UnityEngine
{
	public static class Host
	{
		public const float FrameTime = 1f / 30f;

		internal static readonly List<string> _openedUrls = new List<string>();
		static bool _initialized;

		/// URLs given to Application.OpenURL since the last Reset.
		public static IReadOnlyList<string> OpenedUrls { get { return _openedUrls; } }
		/// Application.Quit ran (OnApplicationQuit was sent); Frame does nothing after.
		public static bool HasQuit { get { return Engine.hasQuit; } }

		/// A fresh engine: every object destroyed (OnDestroy runs), no scene, time 0, Random seeded with 0,
		/// PlayerPrefs read from that folder, which becomes Application.persistentDataPath.
		public static void Reset(string persistentDataPath)
		{
			Engine.ResetAll();
			Resources.Clear();
			EventSystems.EventSystem.Clear();
			Input.Reset();
			Random.InitState(0);
			Time.away = 0;
			Social.Active = null;
			_openedUrls.Clear();
			Directory.CreateDirectory(persistentDataPath);
			Application.persistentDataPath = persistentDataPath;
			PlayerPrefs.Load(persistentDataPath);
			lock (Debug._lines) Debug._lines.Clear();
			if (!_initialized)
			{
				_initialized = true;
				RunInitializeOnLoad();
			}
		}

		/// `build` creates the scene's root objects; nothing wakes while it runs. Then the serialized
		/// fields are wired, and Awake/OnEnable run on every active object.
		public static void RegisterScene(string name, Action build) { Engine.scenes[name] = build; }

		/// Loads at once: the old scene's objects (but DontDestroyOnLoad ones) are destroyed, the new one built.
		public static void LoadScene(string name) { Engine.LoadSceneNow(name); }

		/// The wiring of a scene build, callable inside `build`.
		public static void Wire(GameObject go)
		{
			Engine.building++;
			try { Wiring.WireTree(go); }
			finally { Engine.building--; }
			if (Engine.building == 0 && !go._asset && go.activeInHierarchy) Engine.Wake(go);
		}

		public static void Frame() { Engine.Frame(); }

		/// Frames until that much game time has passed (at least one frame for seconds > 0).
		public static void Run(float seconds)
		{
			int frames = (int)Math.Ceiling(seconds / FrameTime - 1e-4);
			for (int i = 0; i < frames && !Engine.hasQuit; i++) Engine.Frame();
		}

		/// The app is away (in the background, the phone asleep) for that long: no frame runs, but
		/// Time.realtimeSinceStartup moves on, as the phone's clock does.
		public static void Away(float seconds) { Time.away += seconds; }

		public static void Touch() { Input.TouchNext(); }
		public static void PressKey(KeyCode k) { Input.KeyNext(k); }

		public static GameObject Find(string nameOrPath) { return Engine.Find(nameOrPath); }

		/// SendMessage to the first active object of that name or path (a string argument is converted
		/// to the method's parameter type), and the next frame counts as a touch. False if no such object.
		public static bool Tap(string nameOrPath, string method, object arg = null)
		{
			GameObject go = Engine.Find(nameOrPath);
			if (go == null) return false;
			Touch();
			EventSystems.EventSystem._tapped = go;
			if (!Engine.Deliver(go, method, arg, arg != null, true))
				Debug.LogError("SendMessage " + method + " has no receiver!");
			return true;
		}

		/// Every Text on an active object, in hierarchy order.
		public static IEnumerable<Text> ActiveTexts() { return ShownTexts().Select(s => s.component).OfType<Text>(); }

		/// What the screen shows as text: every Text, TextMesh and InputField on an active object (a
		/// Text or InputField while enabled) with its text, in hierarchy order.
		public static List<(Component component, string text)> ShownTexts()
		{
			var list = new List<(Component, string)>();
			foreach (GameObject root in Engine.Roots())
				foreach (GameObject go in Engine.Subtree(root))
					if (go.activeInHierarchy)
						foreach (Component c in go._components)
						{
							string text = c is Text t ? t.text : c is TextMesh m ? m.text : c is InputField f ? f.text : null;
							if (text != null && !c._destroyed && !(c is Behaviour b && !b._enabled)) list.Add((c, text));
						}
			return list;
		}

		public static string PathOf(GameObject go) { return Engine.PathOf(go); }

		/// Debug.Log/LogError/LogException lines since the last call.
		public static List<string> TakeLog()
		{
			lock (Debug._lines)
			{
				var l = new List<string>(Debug._lines);
				Debug._lines.Clear();
				return l;
			}
		}

		public static void Set(object target, string field, object value) { FieldOf(target, field).SetValue(target, value); }
		public static T Get<T>(object target, string field) { return (T)FieldOf(target, field).GetValue(target); }

		static FieldInfo FieldOf(object target, string field)
		{
			for (Type t = target.GetType(); t != null; t = t.BaseType)
			{
				FieldInfo f = t.GetField(field, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
				if (f != null) return f;
			}
			throw new MissingFieldException(target.GetType().FullName, field);
		}

		static void RunInitializeOnLoad()
		{
			var seen = new HashSet<string>();
			var queue = new Queue<Assembly>(AppDomain.CurrentDomain.GetAssemblies());
			var all = new List<Assembly>();
			while (queue.Count > 0)
			{
				Assembly a = queue.Dequeue();
				if (!seen.Add(a.FullName)) continue;
				string n = a.GetName().Name;
				if (n.StartsWith("System") || n.StartsWith("Microsoft") || n == "mscorlib" || n == "netstandard" || n.StartsWith("xunit")) continue;
				all.Add(a);
				foreach (AssemblyName r in a.GetReferencedAssemblies())
				{
					if (seen.Contains(r.FullName)) continue;
					try { queue.Enqueue(Assembly.Load(r)); } catch (Exception) { }
				}
			}
			foreach (Assembly a in all)
			{
				Type[] types;
				try { types = a.GetTypes(); } catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null); }
				foreach (Type t in types)
					foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
						if (m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute), false) && m.GetParameters().Length == 0 && !t.ContainsGenericParameters)
						{
							try { m.Invoke(null, null); }
							catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
						}
			}
		}
	}

	/// What a scene or prefab file would hold: every serialized field still empty gets a new instance
	/// ([Serializable] plain class), a child named after the field (GameObject), a child carrying that
	/// component (wired the same way; no type twice on one path), an empty array or list, "" for a string.
	/// An array the host sized with null entries gets each entry filled, from a child named field+index.
	/// The fields of a plain class are filled under a child named after that class's field.
	/// Children made here carry a RectTransform (a Transform too), as UI objects in a scene file do.
	internal static class Wiring
	{
		internal static void WireTree(GameObject root)
		{
			foreach (GameObject go in Engine.Subtree(root))
				foreach (Component c in go._components.ToArray())
					if (!Serialization.IsEngineType(c.GetType())) WireFields(c, go);
		}

		/// owner null: no objects are made (ScriptableObject).
		internal static void WireFields(object target, GameObject owner)
		{
			Func<GameObject> own = owner == null ? (Func<GameObject>)null : () => owner;
			WireFields(target, own, 0);
		}

		static void WireFields(object target, Func<GameObject> owner, int depth)
		{
			foreach (FieldInfo f in Serialization.SerializedFields(target.GetType()))
			{
				object v = f.GetValue(target);
				Type ft = f.FieldType;
				if (ft == typeof(string)) { if (v == null) f.SetValue(target, ""); }
				else if (typeof(Object).IsAssignableFrom(ft)) { if (Object.IsNull((Object)v) && owner != null) f.SetValue(target, Make(ft, owner(), f.Name, depth)); }
				else if (ft.IsArray)
				{
					Type et = ft.GetElementType();
					if (v == null) f.SetValue(target, Array.CreateInstance(et, 0));
					else FillList((Array)v, et, f.Name, owner, depth);
				}
				else if (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>))
				{
					if (v == null) f.SetValue(target, Activator.CreateInstance(ft));
					else FillList((System.Collections.IList)v, ft.GetGenericArguments()[0], f.Name, owner, depth);
				}
				else if (Serialization.IsPlainSerializable(ft) && depth < 10)
				{
					if (v == null) { v = Serialization.Create(ft); f.SetValue(target, v); }
					GameObject group = null;
					string name = f.Name;
					Func<GameObject> groupOwner = owner == null ? (Func<GameObject>)null : () => group ?? (group = Child(owner(), name));
					WireFields(v, groupOwner, depth + 1);
				}
			}
		}

		static void FillList(System.Collections.IList list, Type et, string name, Func<GameObject> owner, int depth)
		{
			for (int i = 0; i < list.Count; i++)
			{
				object e = list[i];
				if (typeof(Object).IsAssignableFrom(et))
				{
					if (Object.IsNull((Object)e) && owner != null) list[i] = Make(et, owner(), name + i, depth);
				}
				else if (Serialization.IsPlainSerializable(et) && depth < 10)
				{
					if (e == null) { e = Serialization.Create(et); list[i] = e; }
					GameObject group = null;
					string gname = name + i;
					Func<GameObject> groupOwner = owner == null ? (Func<GameObject>)null : () => group ?? (group = Child(owner(), gname));
					WireFields(e, groupOwner, depth + 1);
				}
			}
		}

		/// A child GameObject, or a child carrying a component of that type; null for other assets or
		/// for a component type already on the path from the root.
		static Object Make(Type t, GameObject owner, string name, int depth)
		{
			if (t == typeof(GameObject)) return Child(owner, name);
			if (!typeof(Component).IsAssignableFrom(t)) return null;
			if (t.IsAbstract || t.IsInterface || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour))
			{
				GameObject existing = Existing(owner, name);
				return existing == null ? null : existing.GetComponent(t);
			}
			bool game = !Serialization.IsEngineType(t);
			if (game)
				for (Transform p = owner._transform; !ReferenceEquals(p, null); p = p._parent)
					if (p._gameObject._components.Exists(c => c.GetType() == t)) return null;
			GameObject child = Child(owner, name);
			Component c = child.GetComponent(t);
			if (c == null)
			{
				c = child.AddComponent(t);
				if (game) WireFields(c, child);
			}
			return c;
		}

		static GameObject Existing(GameObject owner, string name)
		{
			foreach (Transform c in owner._transform._children)
				if (c._gameObject._name == name && !c._gameObject._destroyed) return c._gameObject;
			return null;
		}

		static GameObject Child(GameObject owner, string name)
		{
			GameObject go = Existing(owner, name);
			if (go != null) return go;
			go = new GameObject(name);
			if (owner._asset && !go._asset) { Engine.objects.Remove(go); go._asset = true; }
			if (!owner._asset && go._asset) { go._asset = false; Engine.objects.Add(go); }
			go._transform._parent = owner._transform;
			owner._transform._children.Add(go._transform);
			go.AddComponent(typeof(RectTransform));
			return go;
		}
	}
}
