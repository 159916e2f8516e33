/*
 * Lists troop kinds; None is zero, the default for unset values.
 */
namespace game
{
	public enum TroopsType
	{
		None,
		Warrior,
		Archer,
		Footman,
		Cavalry,
		Mage,
		Griffin,
		SiegeEngine
	}
}
