/*
 * Lists movement kinds, with None first and so equal to zero.
 */
namespace game
{
	public enum MoveType
	{
		None,
		Ground,
		Air,
		Under
	}
}
