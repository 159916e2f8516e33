// Stand-in for the Unity engine (UnityEngine): the object model (Object, GameObject, Component,
// Transform, Behaviour, MonoBehaviour, ScriptableObject) with Unity's null semantics.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	public enum HideFlags { DontSave = 52 }
	public enum SendMessageOptions { RequireReceiver = 0, DontRequireReceiver = 1 }

	public class Object
	{
		[NonSerialized] internal bool _destroyed;
		[NonSerialized] internal bool _pendingDestroy;
		[NonSerialized] string _name = string.Empty;
		[NonSerialized] HideFlags _hideFlags;

		public string name
		{
			get
			{
				GameObject go = this as GameObject ?? (this as Component)?._gameObject;
				return !ReferenceEquals(go, null) ? go._name : _name;
			}
			set
			{
				GameObject go = this as GameObject ?? (this as Component)?._gameObject;
				if (!ReferenceEquals(go, null)) go._name = value ?? string.Empty; else _name = value ?? string.Empty;
			}
		}
		public HideFlags hideFlags { get { return _hideFlags; } set { _hideFlags = value; } }

		internal Object ShallowCopy() { return (Object)MemberwiseClone(); }
		internal static bool IsNull(Object o) { return ReferenceEquals(o, null) || o._destroyed; }
		public static bool operator ==(Object a, Object b)
		{
			bool an = IsNull(a), bn = IsNull(b);
			if (an || bn) return an && bn;
			return ReferenceEquals(a, b);
		}
		public static bool operator !=(Object a, Object b) { return !(a == b); }
		public static implicit operator bool(Object o) { return !IsNull(o); }
		public override bool Equals(object o) { return ReferenceEquals(this, o) || (o == null && IsNull(this)); }
		public override int GetHashCode() { return base.GetHashCode(); }
		public override string ToString() { return IsNull(this) ? "null" : name + " (" + GetType().FullName + ")"; }

		/// Destroyed at the end of the current frame.
		public static void Destroy(Object obj) { Engine.DestroyLater(obj); }
		public static void DestroyImmediate(Object obj) { Engine.DestroyNow(obj); }
		public static void DontDestroyOnLoad(Object target)
		{
			GameObject go = target as GameObject ?? (target as Component)?.gameObject;
			if (!IsNull(go)) go.transform.root.gameObject._dontDestroy = true;
		}
		public static Object FindObjectOfType(Type type) { return Engine.FindObjectOfType(type); }
		public static T Instantiate<T>(T original) where T : Object { return (T)Engine.Instantiate(original); }
		public static Object Instantiate(Object original) { return Engine.Instantiate(original); }
	}

	public sealed class GameObject : Object
	{
		[NonSerialized] internal string _name;
		[NonSerialized] internal Transform _transform;
		[NonSerialized] internal readonly List<Component> _components = new List<Component>();
		[NonSerialized] internal bool _activeSelf = true;
		[NonSerialized] internal bool _asset;
		[NonSerialized] internal bool _dontDestroy;

		public GameObject(string name)
		{
			_name = name ?? string.Empty;
			_transform = new Transform();
			_transform._gameObject = this;
			_components.Add(_transform);
			Engine.Register(this);
		}

		public Transform transform { get { return _transform; } }
		public GameObject gameObject { get { return this; } }
		public bool activeSelf { get { return _activeSelf; } }
		public bool activeInHierarchy
		{
			get
			{
				for (Transform t = _transform; t != null; t = t._parent)
					if (!t._gameObject._activeSelf) return false;
				return true;
			}
		}

		public void SetActive(bool value)
		{
			if (_activeSelf == value) return;
			bool was = activeInHierarchy;
			_activeSelf = value;
			Engine.ActiveChanged(this, was);
		}

		public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
		internal Component AddComponent(Type type)
		{
			if (type == typeof(Transform)) return _transform;
			if (type == typeof(RectTransform))
			{
				if (!(_transform is RectTransform)) _transform.ReplaceWith(new RectTransform());
				return _transform;
			}
			var c = (Component)Activator.CreateInstance(type, true);
			c._gameObject = this;
			if (c is IRequiresRect && !(_transform is RectTransform)) _transform.ReplaceWith(new RectTransform());
			_components.Add(c);
			Engine.ComponentAdded(c);
			return c;
		}

		public T GetComponent<T>()
		{
			foreach (Component c in _components) if (!c._destroyed && c is T t) return t;
			return default(T);
		}
		internal Component GetComponent(Type type)
		{
			foreach (Component c in _components) if (!c._destroyed && type.IsInstanceOfType(c)) return c;
			return null;
		}

		public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
		internal T GetComponentInChildren<T>(bool includeInactive)
		{
			foreach (GameObject go in Engine.Subtree(this))
				if (includeInactive || go.activeInHierarchy)
				{
					T t = go.GetComponent<T>();
					if (t != null) return t;
				}
			return default(T);
		}
		public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
		public T[] GetComponentsInChildren<T>(bool includeInactive)
		{
			var list = new List<T>();
			foreach (GameObject go in Engine.Subtree(this))
				if (includeInactive || go.activeInHierarchy)
					foreach (Component c in go._components) if (!c._destroyed && c is T t) list.Add(t);
			return list.ToArray();
		}

		/// An active object by name or hierarchy path ("a/b/c").
		public static GameObject Find(string name) { return Engine.Find(name); }
	}

	public class Component : Object
	{
		[NonSerialized] internal GameObject _gameObject;

		public GameObject gameObject { get { return _gameObject; } }
		public Transform transform { get { return _gameObject == null ? null : _gameObject._transform; } }

		public T GetComponent<T>() { return _gameObject.GetComponent<T>(); }
		public T[] GetComponentsInChildren<T>() { return _gameObject.GetComponentsInChildren<T>(false); }

		public void SendMessage(string methodName) { Engine.SendMessage(_gameObject, methodName, null, false, SendMessageOptions.RequireReceiver); }
		public void SendMessage(string methodName, SendMessageOptions options) { Engine.SendMessage(_gameObject, methodName, null, false, options); }
		public void SendMessage(string methodName, object value, SendMessageOptions options) { Engine.SendMessage(_gameObject, methodName, value, true, options); }
		public void SendMessageUpwards(string methodName, object value, SendMessageOptions options) { Engine.SendMessageUpwards(_gameObject, methodName, value, true, options); }
	}

	/// Marks components whose object carries a RectTransform (UI).
	internal interface IRequiresRect { }

	public class Transform : Component
	{
		[NonSerialized] internal Transform _parent;
		[NonSerialized] internal readonly List<Transform> _children = new List<Transform>();
		[NonSerialized] internal Vector3 _localPosition;
		[NonSerialized] internal Quaternion _localRotation = Quaternion.identity;
		[NonSerialized] internal Vector3 _localScale = Vector3.one;

		internal Transform() { }

		/// Moves this object's hierarchy and pose to a new transform (used when a RectTransform is required).
		internal void ReplaceWith(Transform t)
		{
			GameObject go = _gameObject;
			t._gameObject = go;
			t._parent = _parent;
			t._children.AddRange(_children);
			t._localPosition = _localPosition; t._localRotation = _localRotation; t._localScale = _localScale;
			foreach (Transform c in _children) c._parent = t;
			if (_parent != null) _parent._children[_parent._children.IndexOf(this)] = t;
			go._components[go._components.IndexOf(this)] = t;
			go._transform = t;
			_children.Clear();
			_parent = null;
			_destroyed = true;
		}

		public Transform parent
		{
			get { return _parent; }
			// The setter is internal in this stub. Unity lets any script assign Transform.parent,
			// but game code here has to call SetParent.
			internal set { SetParent(value, true); }
		}
		/// <summary>
		/// root is internal in this stub, while Unity exposes Transform.root publicly.
		/// </summary>
		internal Transform root { get { Transform t = this; while (t._parent != null) t = t._parent; return t; } }
		public int childCount { get { return _children.Count; } }
		/// <summary>
		/// An index out of range throws the list's ArgumentOutOfRangeException here, whereas Unity
		/// throws a UnityException saying the child is out of bounds.
		/// </summary>
		public Transform GetChild(int index) { return _children[index]; }

		public void SetParent(Transform p) { SetParent(p, true); }
		public void SetParent(Transform p, bool worldPositionStays)
		{
			if (ReferenceEquals(p, null) == false && p._destroyed) p = null;
			if (p == _parent) return;
			for (Transform a = p; a != null; a = a._parent) if (a == this) return;
			Vector3 wp = position; Quaternion wr = rotation; Vector3 ws = lossyScale;
			bool was = _gameObject.activeInHierarchy;
			if (_parent != null) _parent._children.Remove(this);
			_parent = p;
			if (p != null) p._children.Add(this);
			if (worldPositionStays)
			{
				position = wp;
				rotation = wr;
				Vector3 ps = p == null ? Vector3.one : p.lossyScale;
				_localScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
			}
			Engine.ParentChanged(_gameObject, was);
		}
		static float Div(float a, float b) { return b == 0 ? 0 : a / b; }

		public Vector3 localPosition { get { return _localPosition; } set { _localPosition = value; } }
		public Quaternion localRotation { get { return _localRotation; } set { _localRotation = value; } }
		public Vector3 localScale { get { return _localScale; } set { _localScale = value; } }

		/// <summary>
		/// lossyScale and TransformPoint are internal in this stub. In Unity both are public
		/// members of Transform.
		/// </summary>
		internal Vector3 lossyScale { get { return _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale); } }
		internal Vector3 TransformPoint(Vector3 p) { return position + rotation * Vector3.Scale(lossyScale, p); }

		public Vector3 position
		{
			get { return _parent == null ? _localPosition : _parent.TransformPoint(_localPosition); }
			set
			{
				if (_parent == null) { _localPosition = value; return; }
				Vector3 local = Quaternion.Inverse(_parent.rotation) * (value - _parent.position);
				Vector3 s = _parent.lossyScale;
				_localPosition = new Vector3(Div(local.x, s.x), Div(local.y, s.y), Div(local.z, s.z));
			}
		}
		public Quaternion rotation
		{
			get { return _parent == null ? _localRotation : _parent.rotation * _localRotation; }
			set { _localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value; }
		}

		/// Turns the forward axis to the world point, its up hint worldUp.
		public void LookAt(Vector3 worldPosition, Vector3 worldUp)
		{
			Vector3 dir = worldPosition - position;
			if (dir.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(dir, worldUp);
		}
	}

	public class RectTransform : Transform
	{
		[NonSerialized] internal Vector2 _sizeDelta = new Vector2(100, 100);
		public Vector2 sizeDelta { get { return _sizeDelta; } set { _sizeDelta = value; } }
	}

	public class Behaviour : Component
	{
		[NonSerialized] internal bool _enabled = true;
		public bool enabled
		{
			get { return _enabled; }
			set
			{
				if (_enabled == value) return;
				_enabled = value;
				Engine.EnabledChanged(this);
			}
		}
	}

	public class MonoBehaviour : Behaviour
	{
		[NonSerialized] internal bool _awoken, _live, _started;

		public MonoBehaviour() { }

		public Coroutine StartCoroutine(IEnumerator routine) { return Engine.StartCoroutine(this, routine); }
	}

	public class ScriptableObject : Object
	{
	}

	[AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
	[AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
	[AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteInEditMode : Attribute { }

	public enum RuntimeInitializeLoadType { BeforeSceneLoad = 1 }
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
	{
		/// <summary>
		/// The load type is thrown away in this stub. Unity's attribute keeps it in its loadType
		/// property, and the engine uses it to decide when the method runs.
		/// </summary>
		public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { }
	}
}
