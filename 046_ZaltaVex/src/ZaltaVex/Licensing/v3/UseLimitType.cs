/*
 * Kinds of use limit; AtATime is zero and the default.
 */
namespace ZaltaVex.Licensing.v3
{
	internal enum UseLimitType
	{
		AtATime,
		Cumulative,
	}
}
