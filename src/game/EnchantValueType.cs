/*
 * Lists enchant value kinds, with None as the zero default.
 */
namespace game
{
	public enum EnchantValueType
	{
		None,
		Damage,
		HP,
		MoveSpeed,
		AttackSpeed
	}
}
