// Stand-in for the Unity engine (UnityEngine): the player loop, coroutines and yield instructions,
// Time, Debug, and the engine's bookkeeping (registry, waking, destroying, cloning, messages).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	public sealed class WaitForSeconds
	{
		internal readonly float _seconds;
		public WaitForSeconds(float seconds) { _seconds = seconds; }
	}

	/// Game time here too: the engine has no other clock.
	public class WaitForSecondsRealtime
	{
		internal readonly float _seconds;
		public WaitForSecondsRealtime(float time) { _seconds = time; }
	}

	public sealed class WaitForEndOfFrame
	{
		public WaitForEndOfFrame() { }
	}

	public sealed class Coroutine
	{
		internal MonoBehaviour _owner;
		internal readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
		internal bool _done;
		internal int _kind;          // 0 next frame, 1 until time, 2 end of frame, 3 until condition
		internal int _frame;         // earliest frame to resume in
		internal double _until;
		internal Func<bool> _cond;
		internal Coroutine() { }
	}

	public class AsyncOperation
	{
		internal bool _isDone;
		internal float _progress;
		internal string _scene;
		internal int _frame;
		bool _allow = true;

		public bool isDone { get { return _isDone; } }
		public float progress { get { return _progress; } }
		public bool allowSceneActivation { get { return _allow; } set { _allow = value; } }
	}

	public static class Time
	{
		public static float time { get { return (float)(Engine.inFixed ? Engine.fixedTime : Engine.time); } }
		/// The fixed step inside FixedUpdate, the frame time elsewhere.
		public static float deltaTime { get { return Engine.inFixed ? Engine.FixedStep : Host.FrameTime; } }
		/// Game time as well: it never follows the machine's clock; plus the time the app spent away (Host.Away).
		public static float realtimeSinceStartup { get { return (float)(Engine.time + away); } }
		internal static double away;
	}

	public static class Debug
	{
		internal static readonly List<string> _lines = new List<string>();
		static readonly bool _stderr = Environment.GetEnvironmentVariable("ENGINE_LOG_STDERR") == "1";

		public static void Log(object message) { Add(message == null ? "Null" : message.ToString()); }
		public static void LogError(object message) { Add("Error: " + (message == null ? "Null" : message.ToString())); }
		public static void LogException(Exception exception) { Add("Exception: " + exception); }

		/// <summary>
		/// Lines are kept in an in-memory list, and are also written to standard error only when
		/// ENGINE_LOG_STDERR is 1. Unity's Debug writes to its console and log file instead.
		/// </summary>
		static void Add(string line)
		{
			lock (_lines) _lines.Add(line);
			if (_stderr) Console.Error.WriteLine(line);
		}
	}

	internal static class Engine
	{
		/// <summary>
		/// The fixed step is a constant 0.02 s in this stub, while Unity takes it from
		/// Time.fixedDeltaTime, which defaults to 0.02 but can be changed at run time.
		/// </summary>
		internal const float FixedStep = 0.02f;

		internal static readonly List<GameObject> objects = new List<GameObject>();
		internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
		internal static readonly List<Animator> animators = new List<Animator>();
		static readonly List<Coroutine> coroutines = new List<Coroutine>();
		static readonly List<Object> destroyQueue = new List<Object>();
		internal static readonly List<AsyncOperation> sceneOps = new List<AsyncOperation>();
		internal static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
		internal static string activeScene;
		internal static string pendingScene;

		internal static int building;      // > 0: new objects and components do not wake
		internal static int assetBuild;    // > 0: new objects are assets (prefab placeholders), never in the scene

		internal static int frame;
		internal static double time, fixedTime;
		internal static bool inFixed, inFrame, atEndOfFrame;
		internal static bool quitRequested, hasQuit;

		// ------------------------------------------------------------------ registry
		internal static void Register(GameObject go)
		{
			if (assetBuild > 0) go._asset = true;
			else objects.Add(go);
		}

		internal static void ComponentAdded(Component c)
		{
			GameObject go = c._gameObject;
			if (go._asset) return;
			if (c is Animator a) animators.Add(a);
			if (c is MonoBehaviour mb)
			{
				behaviours.Add(mb);
				if (building == 0 && go.activeInHierarchy) WakeComponent(mb);
			}
		}

		internal static List<GameObject> Subtree(GameObject root)
		{
			var list = new List<GameObject>();
			var stack = new Stack<Transform>();
			stack.Push(root._transform);
			while (stack.Count > 0)
			{
				Transform t = stack.Pop();
				list.Add(t._gameObject);
				for (int i = t._children.Count - 1; i >= 0; i--) stack.Push(t._children[i]);
			}
			return list;
		}

		internal static IEnumerable<GameObject> Roots()
		{
			foreach (GameObject go in objects.ToArray())
				if (!go._destroyed && ReferenceEquals(go._transform._parent, null)) yield return go;
		}

		// ------------------------------------------------------------------ lifecycle
		static readonly Dictionary<(Type, string), MethodInfo> lifecycle = new Dictionary<(Type, string), MethodInfo>();

		static MethodInfo Lifecycle(Type type, string name)
		{
			if (lifecycle.TryGetValue((type, name), out MethodInfo m)) return m;
			for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
			{
				m = t.GetMethod(name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
				if (m != null) break;
			}
			lifecycle[(type, name)] = m;
			return m;
		}

		internal static void Call(MonoBehaviour mb, string name)
		{
			MethodInfo m = Lifecycle(mb.GetType(), name);
			if (m == null) return;
			try
			{
				object r = m.Invoke(mb, null);
				if (r is IEnumerator e) StartCoroutine(mb, e);
			}
			catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
		}

		/// A parameterless method of any object by name (ScriptableObject.OnEnable).
		internal static void CallMethod(object target, string name)
		{
			for (Type t = target.GetType(); t != null && t != typeof(object); t = t.BaseType)
			{
				MethodInfo m = t.GetMethod(name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
				if (m == null) continue;
				try { m.Invoke(target, null); }
				catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
				return;
			}
		}

		internal static void WakeComponent(MonoBehaviour mb)
		{
			if (!mb._awoken)
			{
				mb._awoken = true;
				Call(mb, "Awake");
			}
			if (mb._destroyed || !mb._gameObject.activeInHierarchy) return;
			if (mb._enabled && !mb._live)
			{
				mb._live = true;
				Call(mb, "OnEnable");
			}
		}

		static void SleepComponent(MonoBehaviour mb)
		{
			if (!mb._live) return;
			mb._live = false;
			StopCoroutines(mb);
			Call(mb, "OnDisable");
		}

		internal static void Wake(GameObject root)
		{
			foreach (GameObject go in Subtree(root))
			{
				if (go._destroyed || go._asset || !go.activeInHierarchy) continue;
				foreach (Component c in go._components.ToArray())
					if (c is MonoBehaviour mb && !mb._destroyed && ReferenceEquals(mb._gameObject, go)) WakeComponent(mb);
					else if (c is ParticleSystem ps) ps.Activate();
			}
		}

		static void Sleep(GameObject root)
		{
			foreach (GameObject go in Subtree(root))
				foreach (Component c in go._components.ToArray())
					if (c is MonoBehaviour mb) SleepComponent(mb);
		}

		internal static void ActiveChanged(GameObject go, bool was)
		{
			if (go._asset || go._destroyed) return;
			bool now = go.activeInHierarchy;
			if (was && !now) Sleep(go);
			else if (!was && now && building == 0) Wake(go);
		}
		internal static void ParentChanged(GameObject go, bool was) { ActiveChanged(go, was); }

		internal static void EnabledChanged(Behaviour b)
		{
			if (!(b is MonoBehaviour mb) || !mb._awoken || mb._destroyed || mb._gameObject._asset || !mb._gameObject.activeInHierarchy) return;
			if (mb._enabled && !mb._live)
			{
				mb._live = true;
				Call(mb, "OnEnable");
			}
			else if (!mb._enabled) SleepComponent(mb);
		}

		// ------------------------------------------------------------------ destroying
		internal static void DestroyLater(Object obj)
		{
			if (Object.IsNull(obj) || obj._pendingDestroy) return;
			obj._pendingDestroy = true;
			destroyQueue.Add(obj);
		}

		static void FlushDestroy()
		{
			while (destroyQueue.Count > 0)
			{
				Object[] batch = destroyQueue.ToArray();
				destroyQueue.Clear();
				foreach (Object o in batch) DestroyNow(o);
			}
		}

		internal static void DestroyNow(Object obj)
		{
			if (ReferenceEquals(obj, null) || obj._destroyed) return;
			if (obj is GameObject go) DestroyGameObject(go);
			else if (obj is Transform) Debug.LogError("Destroying the transform component is not allowed.");
			else if (obj is Component c)
			{
				if (c is MonoBehaviour mb)
				{
					SleepComponent(mb);
					if (mb._awoken) Call(mb, "OnDestroy");
					StopCoroutines(mb);
				}
				c._destroyed = true;
				c._gameObject._components.Remove(c);
			}
			else obj._destroyed = true;
		}

		static void DestroyGameObject(GameObject go)
		{
			List<GameObject> all = Subtree(go);
			if (!go._asset) Sleep(go);
			foreach (GameObject g in all)
				foreach (Component c in g._components.ToArray())
					if (c is MonoBehaviour mb && mb._awoken && !mb._destroyed) Call(mb, "OnDestroy");
			Transform p = go._transform._parent;
			if (!ReferenceEquals(p, null)) p._children.Remove(go._transform);
			go._transform._parent = null;
			foreach (GameObject g in all)
			{
				g._destroyed = true;
				foreach (Component c in g._components)
				{
					c._destroyed = true;
					if (c is MonoBehaviour mb) StopCoroutines(mb);
				}
			}
		}

		static void Compact()
		{
			objects.RemoveAll(o => o._destroyed);
			behaviours.RemoveAll(b => b._destroyed);
			animators.RemoveAll(a => a._destroyed);
			coroutines.RemoveAll(c => c._done);
		}

		// ------------------------------------------------------------------ finding
		internal static Object FindObjectOfType(Type type)
		{
			foreach (GameObject go in objects)
				if (!go._destroyed && go.activeInHierarchy)
				{
					Component c = go.GetComponent(type);
					if (c != null) return c;
				}
			return null;
		}

		internal static string PathOf(GameObject go)
		{
			string path = go._name;
			for (Transform t = go._transform._parent; !ReferenceEquals(t, null); t = t._parent) path = t._gameObject._name + "/" + path;
			return path;
		}

		/// First active object by name, or by the end of its hierarchy path ("a/b/c"; "/a/b" from a root);
		/// "name#3" is the third such object (rows cloned from one template share a name).
		internal static GameObject Find(string nameOrPath)
		{
			if (string.IsNullOrEmpty(nameOrPath)) return null;
			// A trailing "#" and number is read as an index here, so "Row#2" finds the second
			// object named Row. Unity's GameObject.Find takes the whole string as a name or path,
			// so it would look for an object literally called "Row#2".
			int nth, hash = nameOrPath.LastIndexOf('#');
			if (hash > 0 && int.TryParse(nameOrPath.Substring(hash + 1), out nth)) nameOrPath = nameOrPath.Substring(0, hash);
			else nth = 1;
			bool fromRoot = nameOrPath.StartsWith("/");
			string[] parts = nameOrPath.Trim('/').Split('/');
			foreach (GameObject go in objects)
			{
				if (go._destroyed || go._name != parts[parts.Length - 1] || !go.activeInHierarchy) continue;
				Transform t = go._transform;
				int i = parts.Length - 1;
				while (i > 0 && !ReferenceEquals(t._parent, null) && t._parent._gameObject._name == parts[i - 1]) { t = t._parent; i--; }
				if (i == 0 && (!fromRoot || ReferenceEquals(t._parent, null)) && --nth == 0) return go;
			}
			return null;
		}

		// ------------------------------------------------------------------ messages
		static readonly Dictionary<(Type, string), MethodInfo[]> messageMethods = new Dictionary<(Type, string), MethodInfo[]>();

		static MethodInfo[] MessageMethods(Type type, string name)
		{
			if (messageMethods.TryGetValue((type, name), out MethodInfo[] ms)) return ms;
			var list = new List<MethodInfo>();
			for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
				foreach (MethodInfo m in t.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
					if (m.Name == name && m.GetParameters().Length <= 1 && !m.IsGenericMethodDefinition) list.Add(m);
			ms = list.ToArray();
			messageMethods[(type, name)] = ms;
			return ms;
		}

		static bool TryArgument(Type p, object value, bool convert, out object arg)
		{
			arg = value;
			if (value == null) return !p.IsValueType;
			if (p.IsInstanceOfType(value)) return true;
			if (convert && value is string s)
			{
				try
				{
					if (p.IsEnum) { arg = Enum.Parse(p, s, true); return true; }
					if (p.IsPrimitive) { arg = Convert.ChangeType(s, p, System.Globalization.CultureInfo.InvariantCulture); return true; }
					// "x,y" is a Vector2 (a map position: `tap OnlineMaps set_position 127,37.5`).
					if (p == typeof(Vector2)) { string[] xy = s.Split(','); arg = new Vector2(float.Parse(xy[0], System.Globalization.CultureInfo.InvariantCulture), float.Parse(xy[1], System.Globalization.CultureInfo.InvariantCulture)); return true; }
				}
				catch (Exception) { }
			}
			return false;
		}

		/// Calls the method on every MonoBehaviour of the object; true if one had it.
		internal static bool Deliver(GameObject go, string name, object value, bool hasValue, bool convert = false)
		{
			bool found = false;
			foreach (Component c in go._components.ToArray())
			{
				if (!(c is MonoBehaviour mb) || mb._destroyed) continue;
				MethodInfo chosen = null;
				object[] args = null;
				MethodInfo[] ms = MessageMethods(mb.GetType(), name);
				if (hasValue)
					foreach (MethodInfo m in ms)
						if (m.GetParameters().Length == 1 && TryArgument(m.GetParameters()[0].ParameterType, value, convert, out object a)) { chosen = m; args = new[] { a }; break; }
				if (chosen == null)
					foreach (MethodInfo m in ms)
						if (m.GetParameters().Length == 0) { chosen = m; break; }
				if (chosen == null && !hasValue)
					foreach (MethodInfo m in ms)
					{
						Type p = m.GetParameters()[0].ParameterType;
						chosen = m; args = new[] { p.IsValueType ? Activator.CreateInstance(p) : null }; break;
					}
				if (chosen == null) continue;
				found = true;
				try
				{
					object r = chosen.Invoke(mb, args);
					if (r is IEnumerator e) StartCoroutine(mb, e);
				}
				catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
			}
			return found;
		}

		internal static void SendMessage(GameObject go, string name, object value, bool hasValue, SendMessageOptions options)
		{
			if (Object.IsNull(go)) return;
			if (!Deliver(go, name, value, hasValue) && options == SendMessageOptions.RequireReceiver)
				Debug.LogError("SendMessage " + name + " has no receiver!");
		}

		internal static void SendMessageUpwards(GameObject go, string name, object value, bool hasValue, SendMessageOptions options)
		{
			if (Object.IsNull(go)) return;
			bool found = false;
			for (Transform t = go._transform; !ReferenceEquals(t, null); t = t._parent)
				found |= Deliver(t._gameObject, name, value, hasValue);
			if (!found && options == SendMessageOptions.RequireReceiver)
				Debug.LogError("SendMessage " + name + " has no receiver!");
		}

		// ------------------------------------------------------------------ coroutines
		internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
		{
			if (routine == null) throw new NullReferenceException("routine is null");
			if (Object.IsNull(owner) || !owner._gameObject.activeInHierarchy)
			{
				Debug.LogError("Coroutine couldn't be started because the the game object '" + (Object.IsNull(owner) ? "null" : owner.name) + "' is inactive!");
				return null;
			}
			var c = new Coroutine { _owner = owner };
			c._stack.Push(routine);
			coroutines.Add(c);
			Step(c);
			return c;
		}

		static void StopCoroutines(MonoBehaviour mb)
		{
			foreach (Coroutine c in coroutines) if (ReferenceEquals(c._owner, mb)) c._done = true;
		}

		static void Step(Coroutine c)
		{
			while (!c._done)
			{
				IEnumerator top = c._stack.Peek();
				bool moved;
				try { moved = top.MoveNext(); }
				catch (Exception e) { Debug.LogException(e); c._done = true; return; }
				if (c._done) return;
				if (!moved)
				{
					c._stack.Pop();
					if (c._stack.Count == 0) { c._done = true; return; }
					continue;
				}
				object y = top.Current;
				if (y is IEnumerator inner) { c._stack.Push(inner); continue; }
				c._frame = frame + 1;
				c._cond = null;
				if (y is WaitForSeconds ws) { c._kind = 1; c._until = time + ws._seconds; }
				else if (y is WaitForSecondsRealtime wr) { c._kind = 1; c._until = time + wr._seconds; }
				else if (y is WaitForEndOfFrame) { c._kind = 2; c._frame = inFrame && !atEndOfFrame ? frame : frame + 1; }
				else if (y is AsyncOperation op) { c._kind = 3; c._cond = () => op.isDone; }
				else if (y is Coroutine other) { c._kind = 3; c._cond = () => other._done; }
				else c._kind = 0;
				return;
			}
		}

		static void RunCoroutines(bool endOfFrame)
		{
			foreach (Coroutine c in coroutines.ToArray())
			{
				if (c._done || frame < c._frame) continue;
				if (Object.IsNull(c._owner)) { c._done = true; continue; }
				bool go;
				if (endOfFrame) go = c._kind == 2;
				else if (c._kind == 0) go = true;
				else if (c._kind == 1) go = time >= c._until - 1e-6;
				else if (c._kind == 3) go = c._cond();
				else go = false;
				if (go) Step(c);
			}
		}

		// ------------------------------------------------------------------ the loop
		static void StartPass()
		{
			foreach (MonoBehaviour mb in behaviours.ToArray())
				if (!mb._destroyed && mb._live && !mb._started)
				{
					mb._started = true;
					Call(mb, "Start");
				}
		}

		static void UpdatePass(string name)
		{
			foreach (MonoBehaviour mb in behaviours.ToArray())
				if (!mb._destroyed && mb._live && mb._started) Call(mb, name);
		}

		internal static void Frame()
		{
			if (hasQuit) return;
			frame++;
			inFrame = true;
			atEndOfFrame = false;
			// Game time moves by exactly Host.FrameTime each frame (frame 3 at a 1/60 s step gives
			// 0.05 s). It never follows the measured length of a frame, as Unity's Time.time does.
			time = frame * (double)Host.FrameTime;
			Input.BeginFrame();

			SceneLoads();
			StartPass();
			while (fixedTime + FixedStep <= time + 1e-6)
			{
				fixedTime += FixedStep;
				inFixed = true;
				try { UpdatePass("FixedUpdate"); } finally { inFixed = false; }
			}
			StartPass();
			UpdatePass("Update");
			RunCoroutines(false);
			foreach (Animator a in animators.ToArray()) a.Advance(Host.FrameTime);
			UpdatePass("LateUpdate");
			atEndOfFrame = true;
			RunCoroutines(true);
			FlushDestroy();
			Compact();
			if (quitRequested) Quit();

			Input.EndFrame();
			inFrame = false;
			atEndOfFrame = false;
		}

		internal static void Quit()
		{
			quitRequested = false;
			foreach (MonoBehaviour mb in behaviours.ToArray())
				if (!mb._destroyed && mb._awoken) Call(mb, "OnApplicationQuit");
			hasQuit = true;
		}

		// ------------------------------------------------------------------ scenes
		static void SceneLoads()
		{
			if (pendingScene != null)
			{
				string s = pendingScene;
				pendingScene = null;
				LoadSceneNow(s);
			}
			foreach (AsyncOperation op in sceneOps.ToArray())
			{
				// Each pending load is settled in a single step once its _frame is behind the
				// current frame. Progress jumps straight to 0.9, and with activation allowed the
				// scene is built at once. Unity instead raises progress gradually over the frames
				// the load really takes.
				if (op._isDone || op._frame >= frame) continue;
				op._progress = 0.9f;
				if (op.allowSceneActivation)
				{
					sceneOps.Remove(op);
					LoadSceneNow(op._scene);
					op._progress = 1f;
					op._isDone = true;
				}
			}
		}

		internal static void LoadSceneNow(string name)
		{
			if (!scenes.TryGetValue(name, out Action build))
			{
				Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been registered.");
				return;
			}
			foreach (GameObject go in Roots())
				if (!go._dontDestroy) DestroyNow(go);
			activeScene = name;
			int first = objects.Count;
			building++;
			try { build(); }
			catch (Exception e) { Debug.LogException(e); }
			finally { building--; }
			var created = new List<GameObject>();
			for (int i = first; i < objects.Count; i++)
				if (!objects[i]._destroyed && ReferenceEquals(objects[i]._transform._parent, null)) created.Add(objects[i]);
			building++;
			try { foreach (GameObject root in created) Wiring.WireTree(root); }
			finally { building--; }
			if (building == 0)
				foreach (GameObject root in Roots()) if (root.activeInHierarchy) Wake(root);
		}

		// ------------------------------------------------------------------ cloning
		internal static Object Instantiate(Object original)
		{
			if (Object.IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
			if (original is GameObject g) return CloneGameObject(g, null);
			if (original is Component c)
			{
				var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
				CloneGameObject(c._gameObject, map);
				return map[c];
			}
			Object copy = original is Material m ? new Material(m) : original.ShallowCopy();
			copy._destroyed = false;
			copy._pendingDestroy = false;
			copy.name = original.name + "(Clone)";
			return copy;
		}

		static GameObject CloneGameObject(GameObject src, Dictionary<Object, Object> map)
		{
			map = map ?? new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
			GameObject root;
			building++;
			try
			{
				root = CloneTree(src, null, map);
				root._name = src._name + "(Clone)";
				root._transform._localPosition = src._transform.position;
				root._transform._localRotation = src._transform.rotation;
				foreach (KeyValuePair<Object, Object> kv in map)
					if (kv.Key is Component sc && !(sc is Transform)) CopyComponent(sc, (Component)kv.Value, map);
			}
			finally { building--; }
			if (building == 0 && root.activeInHierarchy) Wake(root);
			return root;
		}

		static GameObject CloneTree(GameObject src, Transform parent, Dictionary<Object, Object> map)
		{
			var dst = new GameObject(src._name);
			dst._activeSelf = src._activeSelf;
			if (src._transform is RectTransform srt)
			{
				dst.AddComponent(typeof(RectTransform));
				((RectTransform)dst._transform)._sizeDelta = srt._sizeDelta;
			}
			Transform t = dst._transform;
			t._localPosition = src._transform._localPosition;
			t._localRotation = src._transform._localRotation;
			t._localScale = src._transform._localScale;
			if (!ReferenceEquals(parent, null)) { t._parent = parent; parent._children.Add(t); }
			map[src] = dst;
			map[src._transform] = t;
			foreach (Component c in src._components)
			{
				if (c is Transform || c._destroyed) continue;
				var dc = (Component)Activator.CreateInstance(c.GetType(), true);
				dc._gameObject = dst;
				dst._components.Add(dc);
				ComponentAdded(dc);
				map[c] = dc;
			}
			foreach (Transform child in src._transform._children.ToArray()) CloneTree(child._gameObject, t, map);
			return dst;
		}

		static void CopyComponent(Component src, Component dst, Dictionary<Object, Object> map)
		{
			if (src is Behaviour sb) ((Behaviour)dst)._enabled = sb._enabled;
			for (Type t = src.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
				foreach (FieldInfo f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
				{
					if (Serialization.IsEngineType(t))
					{
						if (f.IsNotSerialized || typeof(IEngineEvent).IsAssignableFrom(f.FieldType)) continue;
						object v = f.GetValue(src);
						f.SetValue(dst, v is Object o && map.TryGetValue(o, out Object r) ? r : v);
					}
					else if (Serialization.IsSerializedField(f))
						f.SetValue(dst, CloneValue(f.GetValue(src), map, 0));
				}
		}

		/// A value as Unity's serializer would copy it: objects inside the cloned hierarchy are remapped.
		static object CloneValue(object v, Dictionary<Object, Object> map, int depth)
		{
			if (v == null) return null;
			if (v is Object o) return map.TryGetValue(o, out Object r) ? r : o;
			Type type = v.GetType();
			if (type.IsValueType || v is string) return v;
			if (depth > 10) return null;
			if (v is Array a)
			{
				Array copy = Array.CreateInstance(type.GetElementType(), a.Length);
				for (int i = 0; i < a.Length; i++) copy.SetValue(CloneValue(a.GetValue(i), map, depth + 1), i);
				return copy;
			}
			if (v is IList list && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
			{
				var copy = (IList)Activator.CreateInstance(type);
				foreach (object e in list) copy.Add(CloneValue(e, map, depth + 1));
				return copy;
			}
			if (Serialization.IsPlainSerializable(type))
			{
				object copy = Serialization.Create(type);
				foreach (FieldInfo f in Serialization.SerializedFields(type)) f.SetValue(copy, CloneValue(f.GetValue(v), map, depth + 1));
				return copy;
			}
			return v;
		}

		// ------------------------------------------------------------------ reset
		internal static void ResetAll()
		{
			// OnDestroy may make new objects (a singleton looked up again): destroy until none is left.
			for (int pass = 0; pass < 10 && objects.Exists(o => !o._destroyed); pass++)
				foreach (GameObject go in Roots()) DestroyNow(go);
			foreach (GameObject go in objects) go._destroyed = true;
			objects.Clear();
			behaviours.Clear();
			animators.Clear();
			coroutines.Clear();
			destroyQueue.Clear();
			sceneOps.Clear();
			activeScene = null;
			pendingScene = null;
			building = 0;
			assetBuild = 0;
			frame = 0;
			time = fixedTime = 0;
			inFixed = inFrame = atEndOfFrame = false;
			quitRequested = hasQuit = false;
		}
	}

	/// Unity's rule for what it serializes: public or [SerializeField] instance fields of serializable types.
	internal static class Serialization
	{
		internal static bool IsEngineType(Type t) { return t.Assembly == typeof(Object).Assembly; }

		internal static bool IsSerializedField(FieldInfo f)
		{
			if (f.IsStatic || f.IsInitOnly || f.IsLiteral || f.IsNotSerialized) return false;
			if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) return false;
			return IsSerializableType(f.FieldType);
		}

		internal static bool IsSerializableType(Type t)
		{
			if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
			if (t.IsArray) return t.GetArrayRank() == 1 && IsSerializableType(t.GetElementType());
			if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializableType(t.GetGenericArguments()[0]);
			if (t.IsValueType) return !t.IsGenericType;
			return IsPlainSerializable(t);
		}

		internal static bool IsPlainSerializable(Type t)
		{
			return t.IsClass && !t.IsAbstract && !t.IsGenericType && t.IsDefined(typeof(SerializableAttribute), false)
				&& !typeof(Object).IsAssignableFrom(t) && !(t.Namespace ?? "").StartsWith("System") && !typeof(Delegate).IsAssignableFrom(t);
		}

		internal static IEnumerable<FieldInfo> SerializedFields(Type type)
		{
			var chain = new List<Type>();
			for (Type t = type; t != null && t != typeof(object) && !IsEngineType(t); t = t.BaseType) chain.Insert(0, t);
			foreach (Type t in chain)
				foreach (FieldInfo f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
					if (IsSerializedField(f)) yield return f;
		}

		internal static object Create(Type t)
		{
			try { return Activator.CreateInstance(t, true); }
			catch (MissingMethodException) { return System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t); }
		}
	}

	/// Marks engine event fields (UnityEvent): a clone gets its own fresh one.
	internal interface IEngineEvent { }
}
