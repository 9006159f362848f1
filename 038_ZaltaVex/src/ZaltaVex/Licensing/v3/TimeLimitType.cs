/*
 * Ways a time limit is counted, valued 0 to 3 in declared order.
 */
namespace ZaltaVex.Licensing.v3;

internal enum TimeLimitType
{
	AtATime,
	Cumulative,
	FromFirstUse,
	SpecificDate
}
