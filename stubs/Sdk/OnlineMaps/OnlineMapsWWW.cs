// Stand-in for the Online Maps web request helpers (OnlineMapsUtils.GetWWW, OnlineMapsWWW): the
// request is the engine's WWW; OnComplete is raised on a later frame, once the request is done.
using System;
using System.Collections;
using UnityEngine;

public class OnlineMapsWWW
{
	public Action<OnlineMapsWWW> OnComplete;

	readonly WWW _www;

	internal OnlineMapsWWW(string url)
	{
		_www = new WWW(url);
	}

	public string text { get { return _www.text; } }
	public string error { get { return _www.error; } }

	internal IEnumerator Run()
	{
		yield return _www;
		if (OnComplete != null)
			OnComplete(this);
	}
}

public static class OnlineMapsUtils
{
	// Runs the requests' coroutines; kept across scene loads.
	class Runner : MonoBehaviour
	{
	}

	static Runner _runner;

	public static OnlineMapsWWW GetWWW(string url)
	{
		var www = new OnlineMapsWWW(url);
		if (_runner == null)
		{
			var go = new GameObject("OnlineMapsUtils");
			UnityEngine.Object.DontDestroyOnLoad(go);
			_runner = go.AddComponent<Runner>();
		}
		_runner.StartCoroutine(www.Run());
		return www;
	}
}
