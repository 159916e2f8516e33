// Stand-in for the native web view plugin (WebViewObject): a browser plain stand-in. Init keeps the
// loaded callback, LoadURL records the URL in its history and calls it back; back and forward walk
// that history; visibility is kept, margins are ignored. No page is fetched; the page it would show
// is logged.
using System;
using System.Collections.Generic;
using UnityEngine;

public class WebViewObject : MonoBehaviour
{
	Action<string> _on_loaded;

	readonly List<string> _history = new List<string>();
	int _history_index = -1;

	public string url { get { return _history_index < 0 ? null : _history[_history_index]; } }
	public bool visible { get; private set; }

	public void Init(Action<string> onMessage, bool transparent, string userAgent, Action<string> onError, Action<string> onLoaded, bool option)
	{
		_on_loaded = onLoaded;
	}

	public void LoadURL(string url)
	{
		// A new page drops the forward history, as a browser does.
		_history.RemoveRange(_history_index + 1, _history.Count - _history_index - 1);
		_history.Add(url);
		_history_index = _history.Count - 1;
		Loaded();
	}

	public void SetMargins(int left, int top, int right, int bottom)
	{
	}

	public void SetVisibility(bool v)
	{
		visible = v;
	}

	public bool CanGoBack()
	{
		return _history_index > 0;
	}

	public bool CanGoForward()
	{
		return _history_index < _history.Count - 1;
	}

	public void GoBack()
	{
		if (false == CanGoBack())
			return;
		--_history_index;
		Loaded();
	}

	public void GoForward()
	{
		if (false == CanGoForward())
			return;
		++_history_index;
		Loaded();
	}

	void Loaded()
	{
		// The page the native view would show, for the start's screen.
		Debug.Log("WebViewObject: " + url);
		if (_on_loaded != null)
			_on_loaded(url);
	}
}
