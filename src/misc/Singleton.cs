/*
 * Lazily creates one instance per subclass with its parameterless constructor and runs Init on it.
 * Destroy clears the reference, so the next access builds a fresh instance.
 */
using System;

namespace misc
{
	public abstract class Singleton<T> where T : Singleton<T>, new()
	{
		//////////////////////////////////////////////////////////////////////////
		private static T _instance;

		public static T instance
		{
			get
			{
				if( null == _instance )
				{
					_instance = Activator.CreateInstance<T>();
					_instance.Init();
				}

				return _instance;
			}
		}

		//////////////////////////////////////////////////////////////////////////
		protected virtual void Init()
		{
		}

		public virtual void Destroy()
		{
			_instance = null;
		}
	}
}
