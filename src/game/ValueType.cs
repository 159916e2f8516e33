/*
 * Two value kinds: Absolute is zero and the default, Rate is one.
 */
using System;

namespace game
{
	public enum ValueType
	{
		Absolute,
		Rate
	}
}
