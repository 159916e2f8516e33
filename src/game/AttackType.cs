namespace game
{
	/// <summary>
	/// UnitAttackModel.functiontype: Melee hits through damage models, Bullet fires bullet models,
	/// DOT shows a damage model at the fire point.
	/// </summary>
	public enum AttackType
	{
		Melee,
		Bullet,
		DOT
	}
}
