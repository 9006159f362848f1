/*
 * Kinds of time limit; AtATime is zero and the default.
 */
namespace ZaltaVex.Licensing.v3
{
	internal enum TimeLimitType
	{
		AtATime,
		Cumulative,
		FromFirstUse,
		SpecificDate,
	}
}
