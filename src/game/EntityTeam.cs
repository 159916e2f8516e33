namespace game
{
	/// <summary>
	/// Battle sides: 1 and 3 (attacker and its ally) oppose 2 and 4 (defending castle and its ally).
	/// </summary>
	public enum EntityTeam
	{
		ETV_ATK = 1,
		ETV_DEF_CASTLE = 2,
		ETV_ATK_ALLY = 3,
		ETV_DEF_ALLY = 4
	}
}
