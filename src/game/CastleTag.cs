using UnityEngine;

namespace game
{
	/// <summary>
	/// Name tag above a castle on the map, from /prefabs/CastleTag.prefab.
	/// </summary>
	public class CastleTag : MonoBehaviour
	{
		[SerializeField]
		protected TextMesh _txt_name;

		protected MapCastle _map_castle = null;

		public MapCastle map_castle
		{
			set
			{
				_map_castle = value;
				_txt_name.text = _map_castle.alias + " Lv." + _map_castle.level;
			}
		}
	}
}
