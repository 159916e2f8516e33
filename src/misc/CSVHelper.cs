/*
 * Reads a comma-separated text asset into a list of new T objects, matching values to public
 * fields by the header's column names. Both methods parse the same way. The first line gives the
 * column names. Each later row is trimmed and split, and its n-th value goes to the field named by
 * the n-th column. Int fields are parsed, and every other field gets the raw string. The
 * synchronous version returns the list, while the coroutine passes it to a callback and yields
 * after each row.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace misc
{
	public class CSVHelper
	{
		/// <summary>
		/// Returns null if the asset doesn't load; any parse exception is logged and rethrown.
		/// </summary>
		public static List<T> DeserializeFile<T> (string path) where T : class, new()
		{
			TextAsset text = AssetManager.Load<TextAsset> (path);
			if (text == null) {
				return null;
			}

			List<T> res_set = new List<T> ();

			try {
				var reader = new StringReader(text.text);
				if (reader != null) {
						//１行目のヘッダーを読み込む
						var header = reader.ReadLine ();
						string[] columns = header.Split(',');
						for(int i=0;i<columns.Length;i++)
						{
							columns[i] = columns[i].Trim(new char[]{' '});
						}
						while (true)
						{
							int idx = 0;
							string row = reader.ReadLine ();

							//ファイルの終端まで行ったら抜ける
							if(row == null)
							{
								break;
							}

							row = row.Trim();
							// A blank or whitespace-only row stops reading, so rows after it are
							// ignored.
							row = row.Trim(new char[]{'\r','\n',' '});
							
							//行が取り出せなかったらファイルの終端なのでそこで処理を終える
							if (row.Length <= 0)
								break;

							//行が取り出せた時は、一行をdeserializeして、Tオブジェクトにします
							string[] properties = row.Split(',');
							T new_elem = new T ();
						for(int i=0;i<properties.Length;i++)
					{
								// Values beyond the header's column count are dropped; fields with
								// no value keep their defaults.
								if(idx >= columns.Length)
								{
									break;
								}
								// A column naming no public field still consumes its value,
								// keeping i and idx aligned: header "id,memo,name" with no memo
								// field sends value 0 to id and value 2 to name.
								FieldInfo field = new_elem.GetType().GetField(columns[idx]);
								if(field == null){
										idx ++;
										continue;
								}
						Type fieldType = field.FieldType;
							// Only int is converted; other field types receive the string as-is.
							if (fieldType == typeof(int)) {
								field.SetValue (new_elem, int.Parse (properties[i]));
							} else {
								field.SetValue (new_elem, properties[i]);
							}
							idx ++;
							}

						res_set.Add (new_elem);
						}


					//終わったら処理を終って、オブジェクトを返す
						reader.Close ();
				}

			} catch (System.Exception e) {
				Debug.LogException(e);
				throw e;
		}

			return res_set;
	}

		/// <summary>
		/// The caller must run this as a coroutine. The callback gets (null, false) if the asset is
		/// missing, or (list, true) after the last row.
		/// </summary>
		public static IEnumerator DeserializeFileAsync<T> (string path, Action<List<T>, bool> callback) where T : class, new()
		{
			TextAsset text = AssetManager.Load<TextAsset> (path);
			if (text == null) {
                callback(null, false);
                yield break;
            }

			var reader = new StringReader(text.text);
			if (reader == null) {
                callback(null, false);
                yield break;
            }
			//１行目のヘッダーを読み込む
			var header = reader.ReadLine ();
			string[] columns = header.Split(',');
			for(int i=0;i<columns.Length;i++)
			{
				columns[i] = columns[i].Trim(new char[]{' '});
			}
			
            var res_set = new List<T>();
			while (true)
			{
				int idx = 0;
				string row = reader.ReadLine ();

				//ファイルの終端まで行ったら抜ける
				if(row == null)
				{
					break;
				}

				row = row.Trim();
				row = row.Trim(new char[]{'\r','\n',' '});


				//行が取り出せなかったらファイルの終端なのでそこで処理を終える
				if (row.Length <= 0)
					break;

				//行が取り出せた時は、一行をdeserializeして、Tオブジェクトにします
				string[] properties = row.Split(',');
				T new_elem = new T ();
				for(int i=0;i<properties.Length;i++)
				{
					if(idx >= columns.Length)
					{
						break;
					}
					FieldInfo field = new_elem.GetType().GetField(columns[idx]);
					if(field == null){
						idx ++;
						continue;
					}
					Type fieldType = field.FieldType;
					if (fieldType == typeof(int)) {
						field.SetValue (new_elem, int.Parse (properties[i]));
					} else {
						field.SetValue (new_elem, properties[i]);
					}
					idx ++;
				}
				
				// Yields once per parsed row, so N rows take at least N yields.
				res_set.Add (new_elem);

                // 1行 先送り
                yield return Yield.waitFrameEnd;
            }

            //終わったら処理を終って、オブジェクトを返す
                reader.Close ();

            callback(res_set, true);
        }
	}
}
