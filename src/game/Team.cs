namespace game
{
	/// <summary>
	/// Colour of a side, numbered as EntityTeam: the unit prefab name ends with it.
	/// </summary>
	public enum Team
	{
		Blue = 1,
		Red,
		Green,
		Yellow
	}
}
