namespace game
{
	/// <summary>
	/// What a battle entity is; the damage area tests shape castles, towers and units differently.
	/// </summary>
	public enum BattleType
	{
		Obstacle,
		Castle,
		Tower,
		Unit
	}
}
