using System;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;
using UnityEngine;

namespace misc
{
	/// <summary>
	/// Game paths such as "/prefabs/CastleTag.prefab" name assets under Resources without the
	/// leading slash and the extension. Saved files (model cache, persistent data) are XML files
	/// under Application.persistentDataPath, named by the caller, written with the data contract
	/// serializer, which also takes the non-public [Serializable] classes PersistentData saves.
	/// </summary>
	public static class AssetManager
	{
		public static T Load<T>(string path) where T : UnityEngine.Object
		{
			return Resources.Load<T>(ResourcePath(path));
		}

		/// <summary>
		/// Returns null when the asset cannot be loaded.
		/// </summary>
		public static T Instantiate<T>(string path) where T : UnityEngine.Object
		{
			T original = Load<T>(path);
			if (original == null)
				return null;

			return UnityEngine.Object.Instantiate<T>(original);
		}

		/// <summary>
		/// Returns null when the file is missing or cannot be read, so callers fall back as if
		/// nothing was saved.
		/// </summary>
		public static T ReadFile<T>(string name) where T : class
		{
			string path = FilePath(name);
			if (!File.Exists(path))
				return null;

			try
			{
				using (XmlReader reader = XmlReader.Create(path))
				{
					return new DataContractSerializer(typeof(T)).ReadObject(reader) as T;
				}
			}
			catch (Exception e)
			{
				Debug.LogException(e);
				return null;
			}
		}

		public static void WriteFile<T>(string name, T obj) where T : class
		{
			using (XmlWriter writer = XmlWriter.Create(FilePath(name)))
			{
				new DataContractSerializer(typeof(T)).WriteObject(writer, obj);
			}
		}

		/// <summary>
		/// Assets ship with the game under Resources and nothing is downloaded, so there is no
		/// progress to clear.
		/// </summary>
		public static void ClearDownLoadProgress()
		{
		}

		static string ResourcePath(string path)
		{
			string res_path = path.TrimStart('/');
			int dot = res_path.LastIndexOf('.');
			if (dot > res_path.LastIndexOf('/'))
				res_path = res_path.Substring(0, dot);
			return res_path;
		}

		static string FilePath(string name)
		{
			return Path.Combine(Application.persistentDataPath, name);
		}
	}
}
