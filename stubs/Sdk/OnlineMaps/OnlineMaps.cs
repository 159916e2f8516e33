// Stand-in for the Online Maps map control (OnlineMaps): a small working replacement holding the
// map's centre (position: x = longitude, y = latitude), its zoom and zoom range, and raising
// OnChangePosition / OnChangeZoom / OnMapUpdated when they change. No tiles are loaded or drawn.
using System;
using UnityEngine;

public class OnlineMapsRange
{
	public int min;
	public int max;

	// The last two are the bounds min and max may be moved within; the stand-in never moves them.
	public OnlineMapsRange(int min, int max, int minLimit, int maxLimit)
	{
		this.min = min;
		this.max = max;
	}
}

public class OnlineMaps : MonoBehaviour
{
	static OnlineMaps _instance;
	public static OnlineMaps instance { get { return _instance; } }

	public Action OnChangePosition;
	public Action OnChangeZoom;
	public Action OnMapUpdated;

	public OnlineMapsRange zoomRange = new OnlineMapsRange(1, 20, 1, 20);

	Vector2 _position = Vector2.zero;
	int _zoom = 16;

	public Vector2 position
	{
		get { return _position; }
		set
		{
			if (_position.x == value.x && _position.y == value.y)
				return;
			_position = value;
			if (OnChangePosition != null)
				OnChangePosition();
			if (OnMapUpdated != null)
				OnMapUpdated();
		}
	}

	// Kept within zoomRange.
	public int zoom
	{
		get { return _zoom; }
		set
		{
			if (value < zoomRange.min)
				value = zoomRange.min;
			if (value > zoomRange.max)
				value = zoomRange.max;
			if (_zoom == value)
				return;
			_zoom = value;
			if (OnChangeZoom != null)
				OnChangeZoom();
			if (OnMapUpdated != null)
				OnMapUpdated();
		}
	}

	public void SetPosition(double lng, double lat)
	{
		position = new Vector2((float)lng, (float)lat);
	}

	protected void Awake()
	{
		_instance = this;
	}

	protected void OnDestroy()
	{
		if (_instance == this)
			_instance = null;
	}
}
