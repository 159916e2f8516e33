// Stand-in for the Unity engine (UnityEngine): Resources (files under src/Resources, blank
// placeholders for missing art), assets, renderers, audio, particles, lights, camera, colliders, Animator.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace UnityEngine
{
	public static class Resources
	{
		static readonly Dictionary<string, Object> _cache = new Dictionary<string, Object>();
		static readonly Dictionary<string, Type> _types = new Dictionary<string, Type>();

		internal static string Root { get { return Path.Combine(AppContext.BaseDirectory, "Resources"); } }
		internal static void Clear() { _cache.Clear(); }

		public static T Load<T>(string path) where T : Object { return Load(path, typeof(T)) as T; }

		public static Object Load(string path, Type systemTypeInstance)
		{
			path = (path ?? "").Replace('\\', '/').Trim('/');
			string key = systemTypeInstance.FullName + ":" + path.ToLowerInvariant();
			if (_cache.TryGetValue(key, out Object cached) && !Object.IsNull(cached)) return cached;
			string file = FindFile(path);
			string name = path.Substring(path.LastIndexOf('/') + 1);
			Object result;
			Type type = systemTypeInstance;
			// Unlike Unity, whose Load returns null when nothing exists at the path, this stub
			// returns null only for a missing TextAsset or a type it cannot make. A missing prefab
			// yields an empty GameObject. ScriptableObjects, textures, sprites, materials and
			// other Object types are always made fresh and never read from the file.
			if (type == typeof(TextAsset))
				result = file == null ? null : new TextAsset(File.ReadAllText(file));
			else if (type == typeof(GameObject))
				result = Prefab(name, file);
			else if (typeof(Component).IsAssignableFrom(type))
				result = ((GameObject)Load(path, typeof(GameObject))).GetComponent(type);
			else if (typeof(ScriptableObject).IsAssignableFrom(type) && !type.IsAbstract)
			{
				var so = (ScriptableObject)Activator.CreateInstance(type, true);
				Wiring.WireFields(so, null);
				result = so;
			}
			else if (type == typeof(Texture) || type == typeof(Texture2D)) result = new Texture2D(1, 1);
			else if (type == typeof(Sprite)) result = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f));
			else if (type == typeof(Material)) result = new Material((Shader)null);
			else if (typeof(Object).IsAssignableFrom(type) && !type.IsAbstract) result = (Object)Activator.CreateInstance(type, true);
			else result = null;
			if (result is Object o)
			{
				if (!(o is Component)) o.name = name;
				if (o is ScriptableObject so2) Engine.CallMethod(so2, "OnEnable");
				_cache[key] = o;
			}
			return result;
		}

		/// <summary>
		/// Unloads nothing and hands back an operation that is already done, whereas Unity frees
		/// unreferenced assets over later frames.
		/// </summary>
		public static AsyncOperation UnloadUnusedAssets() { return new AsyncOperation { _isDone = true, _progress = 1f }; }

		/// src/Resources/<path>.* (any extension, case ignored).
		static string FindFile(string path)
		{
			string dir = Path.Combine(Root, Path.GetDirectoryName(path) ?? "");
			string stem = Path.GetFileName(path);
			if (stem.Length == 0 || !Directory.Exists(dir)) return null;
			string best = null;
			foreach (string f in Directory.GetFiles(dir))
			{
				string fn = Path.GetFileName(f);
				if (fn.EndsWith(".meta", StringComparison.OrdinalIgnoreCase)) continue;
				if (string.Equals(Path.GetFileNameWithoutExtension(fn), stem, StringComparison.OrdinalIgnoreCase)) return f;
				if (best == null && fn.StartsWith(stem + ".", StringComparison.OrdinalIgnoreCase)) best = f;
			}
			return best;
		}

		internal static Type FindType(string fullName)
		{
			if (_types.TryGetValue(fullName, out Type t)) return t;
			foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
			{
				t = asm.GetType(fullName, false);
				if (t != null) break;
			}
			if (t != null) _types[fullName] = t;
			return t;
		}

		/// A prefab placeholder: lines "component <type>", "array <field> <length>", "child <path> [inactive]" and "clip <name> <length> <function[:param]@time>...".
		static GameObject Prefab(string name, string file)
		{
			Engine.assetBuild++;
			Engine.building++;
			try
			{
				var go = new GameObject(name);
				if (file == null) return go;
				int n = 0;
				foreach (string raw in File.ReadAllLines(file))
				{
					n++;
					string line = raw.Trim();
					if (line.Length == 0 || line.StartsWith("#")) continue;
					string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
					if (w[0] == "component" && w.Length >= 2)
					{
						Type t = FindType(w[1]);
						if (t == null || !typeof(Component).IsAssignableFrom(t)) Debug.LogError(file + ":" + n + ": no component type " + w[1]);
						else go.AddComponent(t);
					}
					else if (w[0] == "clip" && w.Length >= 3)
					{
						Animator a = go.GetComponent<Animator>() ?? go.AddComponent<Animator>();
						var clip = new Animator.Clip { name = w[1], length = float.Parse(w[2], CultureInfo.InvariantCulture) };
						for (int i = 3; i < w.Length; i++)
						{
							int at = w[i].LastIndexOf('@');
							string fn = at < 0 ? w[i] : w[i].Substring(0, at);
							float time = at < 0 ? 0f : float.Parse(w[i].Substring(at + 1), CultureInfo.InvariantCulture);
							int colon = fn.IndexOf(':');
							clip.events.Add(new Animator.ClipEvent { time = time, function = colon < 0 ? fn : fn.Substring(0, colon), stringParameter = colon < 0 ? "" : fn.Substring(colon + 1) });
						}
						clip.events.Sort((x, y) => x.time.CompareTo(y.time));
						a._clips[clip.name] = clip;
					}
					else if (w[0] == "array" && w.Length >= 3)
					{
						// "array <field> <length>": sizes a root component's array field; wiring fills its entries.
						foreach (Component c in go._components)
						{
							var f = c.GetType().GetField(w[1], System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
							if (f != null && f.FieldType.IsArray) { f.SetValue(c, Array.CreateInstance(f.FieldType.GetElementType(), int.Parse(w[2], CultureInfo.InvariantCulture))); break; }
						}
					}
					else if (w[0] == "child" && w.Length >= 2)
					{
						// "child <a/b/c> [inactive]": child objects along that path (e.g. a tower's objHead/objFire),
						// the last one starting inactive if so marked (e.g. a tutorial's later pages).
						Transform parent = go.transform;
						foreach (string part in w[1].Split('/'))
						{
							Transform next = null;
							for (int i = 0; i < parent.childCount; i++) if (parent.GetChild(i).name == part) next = parent.GetChild(i);
							if (next == null) { next = new GameObject(part).transform; next.SetParent(parent, false); }
							parent = next;
						}
						if (w.Length >= 3 && w[2] == "inactive") parent.gameObject.SetActive(false);
					}
					else Debug.LogError(file + ":" + n + ": unknown line " + line);
				}
				Wiring.WireTree(go);
				return go;
			}
			finally
			{
				Engine.building--;
				Engine.assetBuild--;
			}
		}
	}

	public class TextAsset : Object
	{
		readonly string _text;
		internal TextAsset(string text) { _text = text; }
		public string text { get { return _text; } }
	}

	public class Texture : Object
	{
		internal int _width, _height;
		public int width { get { return _width; } }
		public int height { get { return _height; } }
	}

	public class Texture2D : Texture
	{
		internal Texture2D(int width, int height) { _width = width; _height = height; }
	}

	public class Sprite : Object
	{
		internal Texture2D _texture;
		public Texture2D texture { get { return _texture; } }
		/// <summary>
		/// The rect and pivot are ignored here; Unity builds the sprite from that part of the
		/// texture around that pivot.
		/// </summary>
		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) { return new Sprite { _texture = texture, name = texture == null ? "" : texture.name }; }
	}

	public class AudioClip : Object
	{
	}

	public class AudioSource : Behaviour
	{
		internal AudioClip _clip;
		internal float _volume = 1f;
		internal bool _loop;

		public AudioClip clip { get { return _clip; } set { _clip = value; } }
		public float volume { get { return _volume; } set { _volume = Mathf.Clamp01(value); } }
		public bool loop { get { return _loop; } set { _loop = value; } }
		/// <summary>
		/// Play, Stop and PlayOneShot do nothing in this stub, unlike Unity, which starts or stops
		/// the sound.
		/// </summary>
		public void Play() { }
		public void Stop() { }
		public void PlayOneShot(AudioClip clip, float volumeScale) { }
	}

	public class Shader : Object
	{
		/// <summary>
		/// Any name yields a new Shader here, while Unity returns null for a shader it cannot find.
		/// </summary>
		public static Shader Find(string name) { return new Shader { name = name }; }
	}

	public class Material : Object
	{
		internal Shader _shader;
		internal Dictionary<string, Color> _colors = new Dictionary<string, Color>();
		internal Dictionary<string, float> _floats = new Dictionary<string, float>();
		internal Texture _mainTexture;
		internal int _renderQueue = 2000;

		public Material(Shader shader) { _shader = shader; name = shader == null ? "" : shader.name; }
		internal Material(Material source)
		{
			_shader = source._shader;
			_colors = new Dictionary<string, Color>(source._colors);
			_floats = new Dictionary<string, float>(source._floats);
			_mainTexture = source._mainTexture;
			_renderQueue = source._renderQueue;
			name = source.name;
		}

		public Texture mainTexture { get { return _mainTexture; } set { _mainTexture = value; } }
		public int renderQueue { get { return _renderQueue; } set { _renderQueue = value; } }
		/// <summary>
		/// True only for _Color, _MainTex or names already set on this material, whereas Unity
		/// answers from the shader's declared properties.
		/// </summary>
		public bool HasProperty(string name) { return name == "_Color" || name == "_MainTex" || _colors.ContainsKey(name) || _floats.ContainsKey(name); }
		public Color GetColor(string name) { return _colors.TryGetValue(name, out Color c) ? c : Color.white; }
		public void SetColor(string name, Color value) { _colors[name] = value; }
		public void SetFloat(string name, float value) { _floats[name] = value; }
	}

	public abstract class Renderer : Component
	{
		internal Material _shared;
		[NonSerialized] Material _instance;

		/// The renderer's own copy of its material, made on first use.
		public Material material
		{
			get
			{
				if (_instance == null) { _instance = _shared == null ? new Material((Shader)null) : new Material(_shared); _shared = _instance; }
				return _instance;
			}
			set { _instance = value; _shared = value; }
		}
		public Material sharedMaterial { get { return _shared; } set { _shared = value; _instance = null; } }
	}

	public class MeshRenderer : Renderer { }

	public class SpriteRenderer : Renderer
	{
		internal Color _color = Color.white;
		public Color color { get { return _color; } set { _color = value; } }
	}

	/// Nothing is simulated: a system plays from its activation (its object woken or activated)
	/// for Unity's default duration, 5 s of game time, and is alive while it plays.
	public class ParticleSystem : Component
	{
		[NonSerialized] internal float _end;
		internal void Activate() { _end = Time.time + 5f; }
		public bool IsAlive() { return Time.time < _end; }
		public bool IsAlive(bool withChildren) { return Time.time < _end; }
	}

	public class Light : Behaviour
	{
		internal Color _color = Color.white;
		public Color color { get { return _color; } set { _color = value; } }
	}

	public class TextMesh : Component
	{
		internal string _text = "";
		internal Color _color = Color.white;
		public string text { get { return _text; } set { _text = value; } }
		public Color color { get { return _color; } set { _color = value; } }
	}

	/// A plain perspective camera (60 degrees vertical field of view) over Screen.width x Screen.height.
	public class Camera : Behaviour
	{
		internal float _fieldOfView = 60f, _nearClipPlane = 0.3f, _farClipPlane = 1000f;

		public float farClipPlane { get { return _farClipPlane; } set { _farClipPlane = value; } }

		public Ray ScreenPointToRay(Vector3 position)
		{
			float tan = (float)Math.Tan(_fieldOfView * 0.5f * Mathf.Deg2Rad);
			float aspect = Screen.width / (float)Screen.height;
			float nx = position.x / Screen.width * 2f - 1f, ny = position.y / Screen.height * 2f - 1f;
			Vector3 dir = transform.rotation * new Vector3(nx * tan * aspect, ny * tan, 1f);
			return new Ray(transform.position + dir * _nearClipPlane, dir);
		}
	}

	public abstract class Collider : Component
	{
		public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
		{
			hitInfo = new RaycastHit();
			float d;
			if (!RaycastLocal(ray, maxDistance, out d)) return false;
			hitInfo._distance = d;
			hitInfo._point = ray.GetPoint(d);
			hitInfo._collider = this;
			return true;
		}
		internal abstract bool RaycastLocal(Ray ray, float maxDistance, out float distance);
	}

	public class BoxCollider : Collider
	{
		internal Vector3 _size = Vector3.one;
		internal Vector3 _center;
		public Vector3 size { get { return _size; } set { _size = value; } }

		internal override bool RaycastLocal(Ray ray, float maxDistance, out float distance)
		{
			distance = 0;
			Transform t = transform;
			Quaternion inv = Quaternion.Inverse(t.rotation);
			Vector3 s = t.lossyScale;
			Vector3 o = inv * (ray.origin - t.position), d = inv * ray.direction;
			float[] oo = { o.x, o.y, o.z }, dd = { d.x, d.y, d.z }, ss = { s.x, s.y, s.z };
			float[] c = { _center.x, _center.y, _center.z }, h = { _size.x * 0.5f, _size.y * 0.5f, _size.z * 0.5f };
			float tmin = 0f, tmax = maxDistance;
			for (int i = 0; i < 3; i++)
			{
				if (ss[i] == 0f) return false;
				float oi = oo[i] / ss[i], di = dd[i] / ss[i];
				float lo = c[i] - h[i], hi = c[i] + h[i];
				if (Math.Abs(di) < 1e-9f)
				{
					if (oi < lo || oi > hi) return false;
					continue;
				}
				float t1 = (lo - oi) / di, t2 = (hi - oi) / di;
				if (t1 > t2) { float x = t1; t1 = t2; t2 = x; }
				tmin = Math.Max(tmin, t1);
				tmax = Math.Min(tmax, t2);
				if (tmin > tmax) return false;
			}
			distance = tmin;
			return true;
		}
	}

	public sealed class AnimationEvent
	{
		public string stringParameter { get; set; }
		public AnimationEvent() { stringParameter = ""; }
	}

	/// Parameters, and clips from the prefab placeholder: SetTrigger(name) plays the clip of that
	/// name once, raising its events (SendMessage with an AnimationEvent) as game time passes.
	public class Animator : Behaviour
	{
		internal sealed class ClipEvent { internal float time; internal string function, stringParameter; }
		internal sealed class Clip { internal string name; internal float length; internal readonly List<ClipEvent> events = new List<ClipEvent>(); }

		internal Dictionary<string, Clip> _clips = new Dictionary<string, Clip>();
		[NonSerialized] readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
		[NonSerialized] Clip _playing;
		[NonSerialized] float _t;
		[NonSerialized] bool _fresh;

		public float GetFloat(string name) { return _floats.TryGetValue(name, out float v) ? v : 0f; }
		public void SetFloat(string name, float value) { _floats[name] = value; }
		public void SetTrigger(string name)
		{
			if (_clips.TryGetValue(name, out Clip clip)) { _playing = clip; _t = 0f; _fresh = true; }
		}

		internal void Advance(float dt)
		{
			if (_playing == null || _destroyed || !_enabled || !gameObject.activeInHierarchy) return;
			Clip clip = _playing;
			float prev = _t;
			_t += dt;
			foreach (ClipEvent e in clip.events)
			{
				if (!(e.time > prev || (_fresh && e.time >= prev)) || e.time > _t) continue;
				if (_playing != clip || _destroyed) return;
				Raise(e);
			}
			_fresh = false;
			if (_playing == clip && _t >= clip.length) _playing = null;
		}

		void Raise(ClipEvent e)
		{
			var evt = new AnimationEvent { stringParameter = e.stringParameter };
			if (!Engine.Deliver(gameObject, e.function, evt, true) && !Engine.Deliver(gameObject, e.function, e.stringParameter, true))
				Debug.LogError("'" + name + "' AnimationEvent '" + e.function + "' has no receiver!");
		}
	}
}
