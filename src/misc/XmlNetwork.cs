/*
 * Sends form POST requests through Unity's WWW class and turns the XML reply into a typed object
 * for a WWWReceiver. OpenASync starts OpenSync as a coroutine on a MonoBehaviour the caller
 * supplies, so the request lives only as long as that component. OpenSync adds version fields and
 * a User-Agent header, waits for the response, then calls ReceiveXml with the deserialized object
 * or NetError with an SvrError. WWWParamList separately joins name/value pairs into a query
 * string.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

namespace misc
{
	public class WWWParam
	{
		public string _name;
		public string _value;
	}
		
	public class WWWParamList
	{
		private ArrayList _param_list = new ArrayList ();
		
		public void AddParam( string name, string value )
		{
			WWWParam param = new WWWParam ();
			param._name = name;
			param._value = value;
					
			_param_list.Add (param);
		}
		
		/// <summary>
		/// Values are URL-escaped but names are not; e.g. id=7 and q=a&amp;b give id=7&amp;q=a%26b,
		/// and an empty list gives an empty string.
		/// </summary>
		public string GetParams()
		{
			string param = string.Empty;
			for( int i = 0 ; i < _param_list.Count ; ++i )
			{
				if( i != 0 )
					param += "&";
				WWWParam p = _param_list[i] as WWWParam;
				param += p._name;
				param += "=";
				param += WWW.EscapeURL (p._value);
			}
			return param;
		}
	}
	
	public class XmlNetwork : Singleton<XmlNetwork>
	{
		private const float REQUEST_TIMEOUT = 10f;

		protected string _prefix = string.Empty;

		public string prefix {
			set {
				_prefix = value;
			}
			get {
				return _prefix;
			}
		}

		/// <summary>
		/// Static, so the setting applies to every request made after it is set.
		/// </summary>
		public static bool checkTimeout { set; get; }

		#region Helper functions

		
		protected void Receive(WWW www, WWWReceiver receiver, Type t)
		{
			if (receiver != null)
			{
				// Network Error happened.
				if (!string.IsNullOrEmpty (www.error))
				{
					SvrError error = new SvrError ();
					error.err_msg = www.error;
					receiver.NetError (error);
				} else
				{
					object ret = null;
					try
					{
						// The reply type is found by text search for an opening tag written
						// exactly as <TypeName>, so a tag with attributes does not match;
						// exceptions thrown from the receiver's callbacks are also caught here.
						if (www.text.Contains ("<" + t.Name + ">"))
						{
							ret = XmlHelper.Deserialize (www.text, t);
							receiver.ReceiveXml (ret);
						} else if (www.text.Contains ("<SvrError>"))
						{
							SvrError svrerror = XmlHelper.Deserialize (www.text, typeof(SvrError)) as SvrError;
							receiver.NetError (svrerror);
						} else if (Application.internetReachability == NetworkReachability.NotReachable)
						{
							SvrError error = new SvrError ();
							error.err_msg = "not-connected";
							receiver.NetError (error);
						} else
						{
							Debug.LogError ("WWW Parse fail : " + t.Name + ":" + www.text);
						}
					} catch (Exception e)
					{
						Debug.LogException (e);
					}
				}
			}
		}
		
		#endregion // Helper functions

		#region WWW controller
		public IEnumerator OpenSync( string url, WWWReceiver receiver, Type t, WWWForm form )
		{
			// url is appended to prefix unchanged.
			string real_url = _prefix + url;

			// Version.
			form.AddField ("Data-Version", game.GameData.instance == null ? "-1" : game.GameData.instance._version );
			form.AddField ("APP-Version", Application.version );
			form.AddField ("Last-Login", game.DataHelper.instance.last_login);

			Dictionary<string, string> headers = form.headers;
			headers ["User-Agent"] = "UDKMobile";
			float req_time = Time.realtimeSinceStartup;

			using( WWW www = new WWW( real_url, form.data, headers ) )
			{
			    yield return www;
				// && binds tighter than ||, so the elapsed-time test applies only when
				// checkTimeout is set, while empty text or no reachability always count as
				// failure. The timeout is measured after the download ends and does not cut it
				// short.
				if (!string.IsNullOrEmpty (www.error) ||
					(checkTimeout && Time.realtimeSinceStartup - req_time >= REQUEST_TIMEOUT || string.IsNullOrEmpty(www.text) || Application.internetReachability == NetworkReachability.NotReachable))
				{
					Debug.Log(www.url + " : " + form.data + " : " + www.error + " : " + www.text);
				    if( receiver != null )
				    {
						SvrError error = new SvrError( );
						error.err_msg = "not-connected";
						receiver.NetError( error );
				    }
				}
				else if( receiver != null )
				{
				    try
					{
						if( www.text.Contains( "<" + t.Name + ">" ) )
						{
							object deserialized = XmlHelper.Deserialize( www.text, t );

							receiver.ReceiveXml( deserialized );
						}
						else if( www.text.Contains( "<SvrError>" ) )
							{
							SvrError error = XmlHelper.Deserialize( www.text, typeof( SvrError ) ) as SvrError;
							receiver.NetError( error );
						}
				        else
				        {
				            Debug.LogError( "WWW Parse fail : " + t.Name + ":" + www.text );
				        }
				    }
				    catch( Exception e )
				    {                    
				        Debug.LogError( "WWW Parse fail : " + t.Name + ":" + www.text + ":" + e );
				    }
				}			
			}
		}
		
		public void OpenASync( string url, MonoBehaviour res, Type t, WWWReceiver receiver, WWWForm form )
		{
			res.StartCoroutine( OpenSync( url, receiver, t, form ) );
		}

		public void OpenASync( string url, MonoBehaviour res, Type t, WWWReceiver receiver )
		{
			res.StartCoroutine( OpenSync( url, receiver, t, new WWWForm() ) );
		}
		#endregion
	}
}
