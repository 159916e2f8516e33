// Stand-in for the Online Maps tile-set control (OnlineMapsTileSetControl): converts between map
// coordinates (x = longitude, y = latitude) and world positions with a Web-Mercator projection
// around the map's centre at its zoom. The map's centre lies at this control's world position on
// its y plane, x runs east and z north, one world unit is one map pixel (256-pixel tiles) at the
// current zoom. No tiles are drawn.
using System;
using UnityEngine;

public class OnlineMapsTileSetControl : MonoBehaviour
{
	const int TileSize = 256;
	const double MaxLatitude = 85.05112878;

	static OnlineMapsTileSetControl _instance;
	public static OnlineMapsTileSetControl instance { get { return _instance; } }

	protected void Awake()
	{
		_instance = this;
	}

	protected void OnDestroy()
	{
		if (_instance == this)
			_instance = null;
	}

	public Vector3 GetWorldPosition(Vector2 coords)
	{
		return GetWorldPosition(coords.x, coords.y);
	}

	public Vector3 GetWorldPosition(double lng, double lat)
	{
		var map = OnlineMaps.instance;
		double size = WorldSize(map.zoom);
		double cx, cy, px, py;
		ToPixels(map.position.x, map.position.y, size, out cx, out cy);
		ToPixels(lng, lat, size, out px, out py);
		var origin = transform.position;
		return new Vector3((float)(origin.x + (px - cx)), origin.y, (float)(origin.z - (py - cy)));
	}

	public Vector2 GetCoordsByWorldPosition(Vector3 position)
	{
		var map = OnlineMaps.instance;
		double size = WorldSize(map.zoom);
		double cx, cy;
		ToPixels(map.position.x, map.position.y, size, out cx, out cy);
		var origin = transform.position;
		double px = cx + ((double)position.x - origin.x);
		double py = cy - ((double)position.z - origin.z);
		double lng = px / size * 360.0 - 180.0;
		double lat = 90.0 - 360.0 * Math.Atan(Math.Exp((py / size - 0.5) * 2.0 * Math.PI)) / Math.PI;
		return new Vector2((float)lng, (float)lat);
	}

	// Size of the whole world in pixels at a zoom.
	static double WorldSize(int zoom)
	{
		return TileSize * Math.Pow(2.0, zoom);
	}

	// Pixel position (y grows southwards) of a coordinate in a world of that size.
	static void ToPixels(double lng, double lat, double size, out double px, out double py)
	{
		lat = Math.Max(-MaxLatitude, Math.Min(MaxLatitude, lat));
		double sin = Math.Sin(lat * Math.PI / 180.0);
		px = (lng + 180.0) / 360.0 * size;
		py = (0.5 - Math.Log((1.0 + sin) / (1.0 - sin)) / (4.0 * Math.PI)) * size;
	}
}
