/*
 * Lists unlock condition kinds, with None as the zero default.
 */
namespace game
{
	public enum UnlockType
	{
		None,
		UserLevel,
		Building
	}
}
