using UnityEngine;

namespace game
{
	/// <summary>
	/// Battle grid of TILE_COUNT x TILE_COUNT tiles, TILE_SIZE units wide, laid on the x/z plane of
	/// the battle base from this object's local position. Tile (x, y) spans x*13..x*13+13 along x
	/// and y*13..y*13+13 along z; gx, gy hold its centre relative to the field.
	/// </summary>
	public class Field : MonoBehaviour
	{
		protected const int TILE_COUNT = 32;
		protected const float TILE_SIZE = 13f;

		protected static Field _instance = null;
		public static Field instance
		{
			get { return _instance; }
		}

		protected Tile[,] _tiles;

		/// <summary>
		/// Centre of the grid in the battle base's space.
		/// </summary>
		public Vector3 field_center
		{
			get
			{
				Vector3 center = transform.localPosition;
				center.x += TILE_COUNT * TILE_SIZE * 0.5f;
				center.z += TILE_COUNT * TILE_SIZE * 0.5f;
				return center;
			}
		}

		protected void Awake()
		{
			_instance = this;

			_tiles = new Tile[TILE_COUNT, TILE_COUNT];
			for (int y = 0; y < TILE_COUNT; ++y)
			{
				for (int x = 0; x < TILE_COUNT; ++x)
				{
					Tile tile = new Tile();
					tile.x = x;
					tile.y = y;
					tile.gx = (x + 0.5f) * TILE_SIZE;
					tile.gy = (y + 0.5f) * TILE_SIZE;
					_tiles[x, y] = tile;
				}
			}
		}

		protected void OnDestroy()
		{
			if (_instance == this)
				_instance = null;
		}

		/// <summary>
		/// Null outside the grid.
		/// </summary>
		public Tile GetTile(int x, int y)
		{
			if (x < 0 || y < 0 || x >= TILE_COUNT || y >= TILE_COUNT)
				return null;

			return _tiles[x, y];
		}

		/// <summary>
		/// The tile under a position in the battle base's space, or null outside the grid.
		/// </summary>
		public Tile GetTile(Vector3 pos)
		{
			Vector3 origin = transform.localPosition;
			return GetTile(Mathf.FloorToInt((pos.x - origin.x) / TILE_SIZE), Mathf.FloorToInt((pos.z - origin.z) / TILE_SIZE));
		}

		/// <summary>
		/// The base tile nearest to pos for an object of size x size tiles whose footprint lies
		/// inside the grid on unoccupied tiles; null when there is none.
		/// </summary>
		public Tile FindNearObjectTile(Vector3 pos, int size)
		{
			Vector3 origin = transform.localPosition;
			Tile near_tile = null;
			float near_dist = 0f;

			for (int y = 0; y + size <= TILE_COUNT; ++y)
			{
				for (int x = 0; x + size <= TILE_COUNT; ++x)
				{
					if (!IsFree(x, y, size))
						continue;

					// Distance from pos to the centre of the footprint.
					float cx = origin.x + (x + size * 0.5f) * TILE_SIZE - pos.x;
					float cz = origin.z + (y + size * 0.5f) * TILE_SIZE - pos.z;
					float dist = cx * cx + cz * cz;
					if (near_tile == null || dist < near_dist)
					{
						near_dist = dist;
						near_tile = _tiles[x, y];
					}
				}
			}

			return near_tile;
		}

		protected bool IsFree(int x, int y, int size)
		{
			for (int j = 0; j < size; ++j)
			{
				for (int i = 0; i < size; ++i)
				{
					if (_tiles[x + i, y + j].occupied != null)
						return false;
				}
			}
			return true;
		}
	}
}
