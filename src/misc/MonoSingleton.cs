/*
 * Gives each MonoBehaviour subclass one lazily found or created instance. The getter first
 * searches the scene, then looks for a GameObject named after the type, and otherwise creates that
 * object, unsaved and kept across scene loads. OnDestroy clears the static reference before
 * calling the Destroy hook.
 */
using UnityEngine;

namespace misc
{
	[ExecuteInEditMode]
	public abstract class MonoSingleton<T> : MonoBehaviour where T : MonoSingleton<T>
	{
		//////////////////////////////////////////////////////////////////////////
		private static T _instance;

		protected MonoSingleton()
		{
		}

		protected static bool hasInstance
		{
			get { return null != _instance; }
		}

		public static T instance
		{
			get
			{
				// MonoSingleton 인스턴스를 찾습니다.
				if( null == _instance )
				{
					_instance = FindObjectOfType(typeof(T)) as T;

					bool is_init = null != _instance;

					// MonoSingleton 인스턴스가 만들어지지 않았다면 만들어줍니다.
					if( null == _instance )
					{
						GameObject new_manager = GameObject.Find(typeof(T).ToString());
						if( null == new_manager )
						{
							new_manager = new GameObject(typeof(T).ToString());
							new_manager.hideFlags = HideFlags.DontSave;

							DontDestroyOnLoad(new_manager);
						}

						_instance = new_manager.GetComponent<T>();
						if( null == _instance )
						{
							_instance = new_manager.AddComponent<T>();
							_instance.hideFlags = HideFlags.DontSave;
							is_init = false;
						}
					}

					// Init runs only for an instance that FindObjectOfType did not find. _instance
					// is already set at this point, so Init may read instance without recursing.
					if( false == is_init )
						_instance.Init();
				}

				return _instance;
			}
		}

		//////////////////////////////////////////////////////////////////////////
		protected virtual void Init()
		{
		}

		protected virtual void Destroy()
		{
		}

		protected virtual void OnDestroy()
		{
			_instance = null;
			Destroy();
		}

		protected virtual void OnApplicationQuit()
		{
			// Destroying the object at quit triggers OnDestroy, and through it the Destroy hook.
			Destroy(gameObject);
		}
	}
}
