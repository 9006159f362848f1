/*
 * Combinable profile flags, one bit each: 1, 2 and 4.
 */
using System;

namespace ZaltaVex.Licensing.v3
{
	[Flags]
	internal enum ProfileFlags
	{
		None = 0,
		First = 1,
		Second = 2,
		Third = 4
	}
}
