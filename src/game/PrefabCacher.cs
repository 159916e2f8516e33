using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using misc;

namespace game
{
	/// <summary>
	/// Scene object that pools instances by prefab path. A released instance is hidden and kept
	/// under the cacher until the same path is asked for again; the pool goes with the scene, so
	/// instance is null once the scene is unloaded.
	/// </summary>
	public class PrefabCacher : MonoBehaviour
	{
		protected static PrefabCacher _instance = null;
		public static PrefabCacher instance
		{
			get { return _instance; }
		}

		protected Dictionary<string, List<GameObject>> _pools = new Dictionary<string, List<GameObject>>();

		protected void Awake()
		{
			_instance = this;
		}

		protected void OnDestroy()
		{
			if (_instance == this)
				_instance = null;
		}

		/// <summary>
		/// A pooled instance comes back as it was released (inactive); a new one is as loaded.
		/// </summary>
		public GameObject InstantiateNow(string path)
		{
			List<GameObject> pool;
			if (_pools.TryGetValue(path, out pool))
			{
				while (pool.Count > 0)
				{
					GameObject obj = pool[pool.Count - 1];
					pool.RemoveAt(pool.Count - 1);
					// Instances destroyed while pooled are dropped.
					if (obj != null)
						return obj;
				}
			}

			return AssetManager.Instantiate<GameObject>(path);
		}

		/// <summary>
		/// The instance is handed to callback on the next frame, with the key the caller passed.
		/// </summary>
		public void InstantiateAsync(string path, object key, Action<string, object, GameObject> callback)
		{
			StartCoroutine(InstantiateNextFrame(path, key, callback));
		}

		protected IEnumerator InstantiateNextFrame(string path, object key, Action<string, object, GameObject> callback)
		{
			yield return null;

			GameObject obj = InstantiateNow(path);
			if (callback != null)
				callback(path, key, obj);
		}

		public void ReleaseInstance(string path, GameObject obj)
		{
			if (obj == null)
				return;

			List<GameObject> pool;
			if (!_pools.TryGetValue(path, out pool))
			{
				pool = new List<GameObject>();
				_pools.Add(path, pool);
			}
			if (pool.Contains(obj))
				return;

			obj.SetActive(false);
			obj.transform.SetParent(transform);
			pool.Add(obj);
		}
	}
}
