/*
 * Lists range shapes, with None first and so equal to zero.
 */
namespace game
{
	public enum RangeType
	{
		None,
		Box,
		Circle
	}
}
