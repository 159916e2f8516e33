/*
 * Lists goods kinds; None is zero, the default for unset values.
 */
namespace game
{
	public enum Goods
	{
		None,
		Gold,
		Food,
		Tactic,
		Cash,
		Money,
		Shield,
		UserExp,
		FreeCash,
		PaidCash,
		iCash
	}
}
