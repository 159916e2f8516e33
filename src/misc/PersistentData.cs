/*
 * Keeps int, float and string settings in three in-memory tables keyed by string, reached through
 * static methods on the singleton. Nothing is written until Save, which flattens each table into
 * parallel key and value lists and writes them through AssetManager. Init runs when the singleton
 * is first created and loads those lists back. If none are found, it falls back to an older file
 * that holds the dictionaries directly. The same key may live in more than one table at once.
 */
using System;
using System.Collections.Generic;

namespace misc
{
	public class PersistentData : MonoSingleton<PersistentData>
	{
		//////////////////////////////////////////////////////////////////////////
		[Serializable]
		class Data
		{
			/// <summary>
			/// Fields of the older save format, read only as the fallback in Init.
			/// </summary>
			public Dictionary<string, int> _intTable = new Dictionary<string, int>();
			public Dictionary<string, float> _floatTable = new Dictionary<string, float>();
			public Dictionary<string, string> _strTable = new Dictionary<string, string>();
		}

		/// <summary>
		/// Current save format: entry i of each key list pairs with entry i of the matching value
		/// list.
		/// </summary>
		[Serializable]
		class KeyValues
		{
			public List<string> _intKeys = new List<string>();
			public List<int> _intValues = new List<int>();

			public List<string> _floatKeys = new List<string>();
			public List<float> _floatValues = new List<float>();

			public List<string> _strKeys = new List<string>();
			public List<string> _strValues = new List<string>();
		}

		//////////////////////////////////////////////////////////////////////////
		private Dictionary<string, int> _intTable = new Dictionary<string, int>();
		private Dictionary<string, float> _floatTable = new Dictionary<string, float>();
		private Dictionary<string, string> _strTable = new Dictionary<string, string>();

		//////////////////////////////////////////////////////////////////////////
		public static int GetInt(string key, int defaultValue = 0)
		{
			// A missing key is inserted with the default, so it gets saved later and a different
			// default on a later call is ignored. For example, GetInt("k", 5) on an empty table
			// returns 5, and a later GetInt("k", 7) also returns 5.
			int value = 0;
			if( true == MonoSingleton<PersistentData>.instance._intTable.TryGetValue(key, out value) )
				return value;

			MonoSingleton<PersistentData>.instance._intTable.Add(key, defaultValue);
			return defaultValue;
		}

		public static float GetFloat(string key, float defaultValue = 0.0f)
		{
			float value = 0.0f;
			if( true == MonoSingleton<PersistentData>.instance._floatTable.TryGetValue(key, out value) )
				return value;

			MonoSingleton<PersistentData>.instance._floatTable.Add(key, defaultValue);
			return defaultValue;
		}

		public static string GetString(string key, string defaultValue = "")
		{
			string value = string.Empty;
			if( true == MonoSingleton<PersistentData>.instance._strTable.TryGetValue(key, out value) )
				return value;

			MonoSingleton<PersistentData>.instance._strTable.Add(key, defaultValue);
			return defaultValue;
		}

		/// <summary>
		/// Adds the key if it is absent, otherwise overwrites it; the other two tables are
		/// untouched.
		/// </summary>
		public static void SetInt(string key, int value)
		{
			if( true == MonoSingleton<PersistentData>.instance._intTable.ContainsKey(key) )
				MonoSingleton<PersistentData>.instance._intTable[key] = value;
			else
				MonoSingleton<PersistentData>.instance._intTable.Add(key, value);
		}

		public static void SetFloat(string key, float value)
		{
			if( true == MonoSingleton<PersistentData>.instance._floatTable.ContainsKey(key) )
				MonoSingleton<PersistentData>.instance._floatTable[key] = value;
			else
				MonoSingleton<PersistentData>.instance._floatTable.Add(key, value);
		}

		public static void SetString(string key, string value)
		{
			if( true == MonoSingleton<PersistentData>.instance._strTable.ContainsKey(key) )
				MonoSingleton<PersistentData>.instance._strTable[key] = value;
			else
				MonoSingleton<PersistentData>.instance._strTable.Add(key, value);
		}

		public static bool HasKey(string key)
		{
			// True if the key is in any of the three tables, whatever its type.
			if( true == MonoSingleton<PersistentData>.instance._intTable.ContainsKey(key) )
				return true;
			if( true == MonoSingleton<PersistentData>.instance._floatTable.ContainsKey(key) )
				return true;
			if( true == MonoSingleton<PersistentData>.instance._strTable.ContainsKey(key) )
				return true;

			return false;
		}

		public static void DeleteKey(string key)
		{
			// Removal stops at the first table that held the key, checking int, then float, then
			// string. For example, a key in both the int and string tables keeps its string entry.
			if( false == MonoSingleton<PersistentData>.instance._intTable.Remove(key) &&
				false == MonoSingleton<PersistentData>.instance._floatTable.Remove(key) )
				MonoSingleton<PersistentData>.instance._strTable.Remove(key);
		}

		public static void DeleteAll()
		{
			MonoSingleton<PersistentData>.instance._intTable.Clear();
			MonoSingleton<PersistentData>.instance._floatTable.Clear();
			MonoSingleton<PersistentData>.instance._strTable.Clear();
		}

		public static void Save()
		{
			var saveData = new KeyValues();

			// Each step adds a key and its value together, so key i and value i stay paired.
			var enumerator = MonoSingleton<PersistentData>.instance._intTable.GetEnumerator();
			while( enumerator.MoveNext() )
			{
				saveData._intKeys.Add(enumerator.Current.Key);
				saveData._intValues.Add(enumerator.Current.Value);
			}
			saveData._intKeys.TrimExcess();
			saveData._intValues.TrimExcess();

			var enumerator2 = MonoSingleton<PersistentData>.instance._floatTable.GetEnumerator();
			while( enumerator2.MoveNext() )
			{
				saveData._floatKeys.Add(enumerator2.Current.Key);
				saveData._floatValues.Add(enumerator2.Current.Value);
			}
			saveData._floatKeys.TrimExcess();
			saveData._floatValues.TrimExcess();

			var enumerator3 = MonoSingleton<PersistentData>.instance._strTable.GetEnumerator();
			while( enumerator3.MoveNext() )
			{
				saveData._strKeys.Add(enumerator3.Current.Key);
				saveData._strValues.Add(enumerator3.Current.Value);
			}
			saveData._strKeys.TrimExcess();
			saveData._strValues.TrimExcess();

			// Init reads with the same name expression, so the two must change together.
			AssetManager.WriteFile(typeof(KeyValues).GetType().FullName, saveData);
		}

		protected override void Init()
		{
			base.Init();

			// Called from the instance getter after _instance is assigned, so the instance
			// references below resolve to this object.
			KeyValues saveData = AssetManager.ReadFile<KeyValues>(typeof(KeyValues).GetType().FullName);
			if( null != saveData )
			{
				// Tables are cleared before loading, so only saved entries remain, and keys that
				// are null or empty are skipped. Each value list must be at least as long as its
				// key list.
				MonoSingleton<PersistentData>.instance._intTable.Clear();
				int size = saveData._intKeys.Count;
				for( int i = 0; i < size; ++i )
				{
					if( true == string.IsNullOrEmpty(saveData._intKeys[i]) )
						continue;

					if( true == MonoSingleton<PersistentData>.instance._intTable.ContainsKey(saveData._intKeys[i]) )
						MonoSingleton<PersistentData>.instance._intTable[saveData._intKeys[i]] = saveData._intValues[i];
					else
						MonoSingleton<PersistentData>.instance._intTable.Add(saveData._intKeys[i], saveData._intValues[i]);
				}

				MonoSingleton<PersistentData>.instance._floatTable.Clear();
				size = saveData._floatKeys.Count;
				for( int i = 0; i < size; ++i )
				{
					if( true == string.IsNullOrEmpty(saveData._floatKeys[i]) )
						continue;

					if( true == MonoSingleton<PersistentData>.instance._floatTable.ContainsKey(saveData._floatKeys[i]) )
						MonoSingleton<PersistentData>.instance._floatTable[saveData._floatKeys[i]] = saveData._floatValues[i];
					else
						MonoSingleton<PersistentData>.instance._floatTable.Add(saveData._floatKeys[i], saveData._floatValues[i]);
				}

				MonoSingleton<PersistentData>.instance._strTable.Clear();
				size = saveData._strKeys.Count;
				for( int i = 0; i < size; ++i )
				{
					if( true == string.IsNullOrEmpty(saveData._strKeys[i]) )
						continue;

					if( true == MonoSingleton<PersistentData>.instance._floatTable.ContainsKey(saveData._strKeys[i]) )
						MonoSingleton<PersistentData>.instance._strTable[saveData._strKeys[i]] = saveData._strValues[i];
					else
						MonoSingleton<PersistentData>.instance._strTable.Add(saveData._strKeys[i], saveData._strValues[i]);
				}

				// A successful read of the current format skips the older one.
				return;
			}

			Data old_saveData = AssetManager.ReadFile<Data>(GetType().FullName);
			if( null != old_saveData )
			{
				// The older format replaces the tables wholesale, keeping whatever keys the file
				// held.
				_intTable = old_saveData._intTable;
				_floatTable = old_saveData._floatTable;
				_strTable = old_saveData._strTable;
			}
		}
	}
}
