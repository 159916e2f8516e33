using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using game;

namespace misc
{
	/// <summary>
	/// Localized texts. System strings (login, network and platform messages) and content strings
	/// (game texts) are two tables, /strings/system.csv and /strings/content.csv under Resources:
	/// a header "key,en,ko" and one row per key with one column per language. Texts are used with
	/// string.Format where callers pass values ({0}, {1}), and may hold no commas. A key with no
	/// row returns the key itself. The chosen language is kept in PlayerPrefs.
	/// </summary>
	public class StringHelper : Singleton<StringHelper>
	{
		public class Row
		{
			public string key;
			public string en;
			public string ko;
		}

		protected const string LANGUAGE_KEY = "language";
		protected const string SYSTEM_PATH = "/strings/system.csv";
		protected const string CONTENT_PATH = "/strings/content.csv";

		protected Language _language = Language.DEFAULT;
		protected Dictionary<string, string> _system = new Dictionary<string, string>();
		protected Dictionary<string, string> _content = new Dictionary<string, string>();

		/// <summary>
		/// Setting it stores the choice and reloads the tables. DEFAULT reads as ENGLISH.
		/// </summary>
		public Language language
		{
			get { return _language; }
			set
			{
				PlayerPrefs.SetInt(LANGUAGE_KEY, (int)value);
				Initialize();
			}
		}

		/// <summary>
		/// Locale code of the language ("en", "ko"), also the column name in the tables.
		/// </summary>
		public string suffix
		{
			get { return _language == Language.KOREAN ? "ko" : "en"; }
		}

		protected override void Init()
		{
			base.Init();
			Initialize();
		}

		public void Initialize()
		{
			_language = (Language)PlayerPrefs.GetInt(LANGUAGE_KEY, (int)Language.DEFAULT);
			if (_language == Language.DEFAULT)
				_language = Language.ENGLISH;

			Load(SYSTEM_PATH, _system);
			Load(CONTENT_PATH, _content);
		}

		protected void Load(string path, Dictionary<string, string> table)
		{
			table.Clear();
			List<Row> rows = CSVHelper.DeserializeFile<Row>(path);
			if (rows == null)
				return;

			for (int i = 0; i < rows.Count; i++)
			{
				string text = (_language == Language.KOREAN) ? rows[i].ko : rows[i].en;
				table[rows[i].key] = text ?? string.Empty;
			}
		}

		public static string GetSystemString(string key)
		{
			string text;
			if (instance._system.TryGetValue(key, out text))
				return text;
			return key;
		}

		public static string GetContentString(string key)
		{
			string text;
			if (instance._content.TryGetValue(key, out text))
				return text;
			return key;
		}

		/// <summary>
		/// 1234567 gives "1,234,567".
		/// </summary>
		public static string MakeCommaNumber(int value)
		{
			return value.ToString("#,0", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Counts down from the largest non-zero unit: "1d 2h 3m 4s", "5m 0s", "7s". With all false
		/// only the two largest units are shown ("1d 2h", "2h 0m", "5m 10s").
		/// </summary>
		public static string MakeRemainTimeString(int sec, bool all = true)
		{
			if (sec < 0) sec = 0;

			int[] values = new int[] { sec / 86400, (sec % 86400) / 3600, (sec % 3600) / 60, sec % 60 };
			string[] units = new string[] { "d", "h", "m", "s" };

			int first = 0;
			while (first < 3 && values[first] == 0) first++;
			int last = all ? 3 : Math.Min(first + 1, 3);

			string res = string.Empty;
			for (int i = first; i <= last; i++)
			{
				if (res.Length > 0) res += " ";
				res += values[i] + units[i];
			}
			return res;
		}

		/// <summary>
		/// Elapsed time in its largest unit, as in "3d", "5h", "12m", "30s".
		/// </summary>
		public static string MakeTimeString(int sec)
		{
			if (sec < 0) sec = 0;

			if (sec >= 86400) return (sec / 86400) + "d";
			if (sec >= 3600) return (sec / 3600) + "h";
			if (sec >= 60) return (sec / 60) + "m";
			return sec + "s";
		}

		/// <summary>
		/// Distance in km: below 1 km in whole metres ("350m"), else one decimal ("12.3km").
		/// </summary>
		public static string MakeDistance(double km)
		{
			if (km < 1.0)
				return ((int)(km * 1000.0)).ToString(CultureInfo.InvariantCulture) + "m";
			return km.ToString("0.0", CultureInfo.InvariantCulture) + "km";
		}

		public static string MakeNeedResourceMessage(Goods goods)
		{
			return string.Format(GetContentString("needresource"), GetContentString(goods.ToString()));
		}

		/// <summary>
		/// For a Building unlock the value is the building tid needed (its type and level).
		/// </summary>
		public static string MakeNeedUnlockMessage(UnlockType type, int value)
		{
			switch (type)
			{
			case UnlockType.UserLevel:
				return string.Format(GetContentString("needuserlevel"), value);
			case UnlockType.Building:
				BuildingModel model = MonoSingleton<DataHelper>.instance.getBuildingModel(value);
				if (model == null)
					break;
				return string.Format(GetContentString("needbuildinglevel"), GetContentString(((BuildType)model.type).ToString()), model.level);
			}
			return string.Empty;
		}
	}
}
