using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using UnityEngine;

namespace misc
{
	/// <summary>
	/// Static helpers for XmlSerializer file and string round-trips, plus suffix extraction by
	/// delimiter.
	/// </summary>
	public class XmlHelper
	{
		/// <summary>
		/// reader settings that never resolve external resources
		/// </summary>
		private static XmlReaderSettings CreateReaderSettings ()
		{
			XmlReaderSettings settings = new XmlReaderSettings();
			// A null resolver stops external DTDs and entities from being fetched while parsing.
			settings.XmlResolver = null;
			return settings;
		}

		/// <summary>
		/// static method. nonspecific xml object from xml file
		/// </summary>
		public static object DeserializeFile (string path, Type type)
		{
			// Read errors are logged and rethrown, so callers still receive the exception.
			try
			{
				using (StreamReader streamReader = new StreamReader(path))
				using (XmlReader xmlReader = XmlReader.Create(streamReader, CreateReaderSettings()))
				{
					var serial = new XmlSerializer(type);
					return serial != null?serial.Deserialize(xmlReader):null;
				}
			}
			catch (Exception e)
			{
				UnityEngine.Debug.LogException(e);
				throw e;
			}
		}

		/// <summary>
		/// static method. typed model object from xml file
		/// </summary>
		public static T DeserializeFile<T> (string path) where T : class
		{
			try
			{
				using (StreamReader streamReader = new StreamReader(path))
				using (XmlReader xmlReader = XmlReader.Create(streamReader, CreateReaderSettings()))
				{
					var serial = new XmlSerializer(typeof(T));
					return serial != null?serial.Deserialize(xmlReader) as T:null;
				}
			}
			catch (Exception e)
			{
				UnityEngine.Debug.LogException(e);
				throw e;
			}
		}

		/// <summary>
		/// static method. nonspecific xml object from xml contents
		/// </summary>
		public static object Deserialize (string contents, Type type)
		{
			// Null or empty input returns null without logging, rather than throwing.
			if (string.IsNullOrEmpty(contents))
			{
				return null;
			}

			try
			{
				using (StringReader streamReader = new StringReader (contents))
				using (XmlReader xmlReader = XmlReader.Create(streamReader, CreateReaderSettings()))
				{
					var serial = new XmlSerializer (type);
					return serial != null?serial.Deserialize(xmlReader):null;
				}
			}
			catch (Exception e)
			{
				UnityEngine.Debug.LogException(e);
				throw e;
			}
		}

		/// <summary>
		/// static method. typed model object from xml contents
		/// </summary>
		public static T Deserialize<T> (string contents) where T : class
		{
			if (string.IsNullOrEmpty(contents))
			{
				return null;
			}

			try
			{
				using (StringReader streamReader = new StringReader (contents))
				using (XmlReader xmlReader = XmlReader.Create(streamReader, CreateReaderSettings()))
				{
					var serial = new XmlSerializer (typeof(T));
					return (serial != null?serial.Deserialize (xmlReader) as T:null);
				}
			}
			catch (Exception e)
			{
				UnityEngine.Debug.LogException(e);
				throw e;
			}
		}

		/// <summary>
		/// save xmlfile of nonspecific object.
		/// </summary>
		public static bool Serialize (string path, object contents, Type type)
		{
			if (string.IsNullOrEmpty(path))
			{
				return false;
			}

			// Unlike the readers, write failures are logged and reported as false instead of being
			// thrown.
			try
			{
				using (StreamWriter streamWriter = new StreamWriter (path))
				{
					var serial = new XmlSerializer (type);
					if (serial != null)
					{
						serial.Serialize (streamWriter, contents);
					}
				}
			}
			catch (Exception e)
			{
				UnityEngine.Debug.LogException(e);
				return false;
			}
			return true;
		}

		/// <summary>
		/// save xmlfile of typedobject.
		/// </summary>
		public static bool Serialize<T>(string path, T contents) where T : class
		{
			if (string.IsNullOrEmpty(path))
			{
				return false;
			}
			try
			{
				using (StreamWriter streamWriter = new StreamWriter (path))
				{
					var serial = new XmlSerializer (typeof(T));
					if (serial != null)
					{
						serial.Serialize (streamWriter, contents);
					}
				}
			}
			catch (Exception e)
			{
				UnityEngine.Debug.LogError(e);
				return false;
			}
			return true;
		}

		/// <summary>
		/// returning all charactors after specified charactor starting from the end of the charactor column
		/// </summary>
		public static string SubString (string source, string dest)
		{
			// Returns the text after the last occurrence of dest, or the whole source when dest is
			// absent. Example: ("a/b/c", "/") gives "c".
			var	index = source.LastIndexOf (dest);
			if (0 > index)
			{
				return source;
			}

			return source.Substring (index + dest.Length);
		}
		
		/// <summary>
		/// returning all charactors after specified charactor starting from the beginning of the charactor column
		/// </summary>
		public static string SubStringFirst (string source, string dest)
		{
			// Splits at the first occurrence instead. Example: ("a/b/c", "/") gives "b/c".
			var	index = source.IndexOf (dest);
			if (0 > index)
			{
				return source;
			}
			
			return source.Substring (index + dest.Length);
		}
	}
}
