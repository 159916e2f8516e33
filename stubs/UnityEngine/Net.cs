// Stand-in for the Unity engine (UnityEngine): WWW and WWWForm over real HTTP, loopback hosts only.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;

namespace UnityEngine
{
	/// Fields sent as application/x-www-form-urlencoded.
	public class WWWForm
	{
		readonly List<KeyValuePair<string, string>> _fields = new List<KeyValuePair<string, string>>();

		public WWWForm() { }
		public void AddField(string fieldName, string value) { _fields.Add(new KeyValuePair<string, string>(fieldName, value ?? "")); }
		public void AddField(string fieldName, int i) { AddField(fieldName, i.ToString(System.Globalization.CultureInfo.InvariantCulture)); }

		public Dictionary<string, string> headers
		{
			get { return new Dictionary<string, string> { { "Content-Type", "application/x-www-form-urlencoded" } }; }
		}

		public byte[] data
		{
			get
			{
				var sb = new StringBuilder();
				foreach (KeyValuePair<string, string> f in _fields)
				{
					if (sb.Length > 0) sb.Append('&');
					sb.Append(WWW.EscapeURL(f.Key)).Append('=').Append(WWW.EscapeURL(f.Value));
				}
				return Encoding.UTF8.GetBytes(sb.ToString());
			}
		}
	}

	/// The request runs to its end inside the constructor, so it is done before the next frame.
	/// Only loopback hosts (127.0.0.0/8, localhost, [::1]) are reached: any other gets an error at once.
	public class WWW : IDisposable
	{
		/// <summary>
		/// This stub applies a fixed 30-second timeout, which Unity's WWW does not have. A request
		/// that runs longer fails inside the constructor and ends in the catch block as an error.
		/// </summary>
		static readonly HttpClient _client = new HttpClient(new HttpClientHandler { UseProxy = false, AllowAutoRedirect = true }) { Timeout = TimeSpan.FromSeconds(30) };

		readonly string _url;
		byte[] _bytes = new byte[0];
		string _error;
		Texture2D _texture;

		public WWW(string url) : this(url, null, null) { }

		public WWW(string url, byte[] postData, Dictionary<string, string> headers)
		{
			_url = url;
			Uri uri;
			if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || (uri.Scheme != "http" && uri.Scheme != "https"))
			{
				_error = "Malformed URL: " + url;
				return;
			}
			if (!IsLoopback(uri))
			{
				_error = "Cannot resolve destination host: " + uri.Host;
				return;
			}
			try
			{
				var req = new HttpRequestMessage(postData == null ? HttpMethod.Get : HttpMethod.Post, uri);
				if (postData != null) req.Content = new ByteArrayContent(postData);
				// The game's time goes with each request, so the server stand-in keeps time with the game.
				req.Headers.TryAddWithoutValidation("X-Game-Clock", Environment.ProcessId + " " + Time.realtimeSinceStartup.ToString(System.Globalization.CultureInfo.InvariantCulture));
				if (headers != null)
					foreach (KeyValuePair<string, string> h in headers)
					{
						if (string.Equals(h.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
						{
							if (req.Content != null) req.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
						}
						else req.Headers.TryAddWithoutValidation(h.Key, h.Value);
					}
				using (HttpResponseMessage res = _client.Send(req))
				{
					_bytes = res.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
					if (!res.IsSuccessStatusCode) _error = (int)res.StatusCode + " " + res.ReasonPhrase;
				}
			}
			catch (Exception e)
			{
				_error = e.InnerException != null ? e.InnerException.Message : e.Message;
			}
		}

		static bool IsLoopback(Uri uri)
		{
			string host = uri.Host.Trim('[', ']');
			if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)) return true;
			IPAddress ip;
			return IPAddress.TryParse(host, out ip) && IPAddress.IsLoopback(ip);
		}

		public string url { get { return _url; } }
		public string error { get { return _error; } }
		internal bool isDone { get { return true; } }
		internal byte[] bytes { get { return _bytes; } }
		public string text { get { return Encoding.UTF8.GetString(_bytes); } }

		/// A texture sized from a PNG header (8 x 8 for other data), none on error.
		public Texture2D texture
		{
			get
			{
				if (_error != null) return null;
				if (_texture == null)
				{
					byte[] b = _bytes;
					bool png = b.Length >= 24 && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G';
					_texture = png
						? new Texture2D((b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19], (b[20] << 24) | (b[21] << 16) | (b[22] << 8) | b[23])
						: new Texture2D(8, 8);
				}
				return _texture;
			}
		}

		public static string EscapeURL(string s) { return WebUtility.UrlEncode(s ?? ""); }

		public void Dispose() { }
	}
}
