namespace game
{
	/// <summary>
	/// Version of the game data bundled with the client, sent with every request as Data-Version.
	/// Nothing bundles such data here, so instance stays null and requests send "-1".
	/// </summary>
	public class GameData
	{
		public static GameData instance = null;

		public string _version = string.Empty;
	}
}
