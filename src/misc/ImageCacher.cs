/*
 * Downloads images by URL, turns each into a texture plus a full-size sprite centred on its pivot,
 * and keeps the result per URL on the singleton so repeat requests skip the network. Results reach
 * the caller by SendMessage, in a Param that pairs the caller's own object with the Data.
 */
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

namespace misc
{
	public class ImageCacher : MonoSingleton<ImageCacher>
	{
		public class Data
		{
			public Texture _texture;
			public Sprite _sprite;
		}
		public class Param
		{
			public object _param;
			public Data _data;
		}

		protected Dictionary<string, Data> _map = new Dictionary<string, Data>();

		public static void DownloadSprite(string url, MonoBehaviour receiver, string method, object param)
		{
			// A cache hit answers at once, inside this call, with the shared Data object for that
			// URL.
			if( true == MonoSingleton<ImageCacher>.instance._map.ContainsKey(url) )
			{
				var p = new Param();
				p._param = param;
				p._data = MonoSingleton<ImageCacher>.instance._map[url] as Data;
				receiver.SendMessage(method, p, SendMessageOptions.DontRequireReceiver);
				return;
			}

			MonoSingleton<ImageCacher>.instance.StartCoroutine(MonoSingleton<ImageCacher>.instance.WaitAndDownloadSprite(url, receiver, method, param));
		}

		protected IEnumerator WaitAndDownloadSprite(string url, MonoBehaviour receiver, string method, object param)
		{
			var data = new WWW(url);
			yield return data;

			var result = new Param();
			result._param = param;

			result._data = new Data();
			// When no texture comes back, both Data fields stay null. The reply is still sent, but
			// nothing is cached, so a later call downloads again.
			if( null != data && null != data.texture )
			{
				result._data._texture = data.texture;
				result._data._sprite = Sprite.Create(data.texture, new Rect(0.0f, 0.0f, data.texture.width, data.texture.height), new Vector2(0.5f, 0.5f));

				// If two requests for one URL overlap, both download and the first to finish is
				// kept.
				if( false == _map.ContainsKey(url) )
					_map[url] = result._data;
			}
			data.Dispose();
			// A receiver destroyed during the download compares equal to null in Unity and is
			// skipped.
			if( null != receiver )
				receiver.SendMessage(method, result, SendMessageOptions.DontRequireReceiver);
		}
	}
}
