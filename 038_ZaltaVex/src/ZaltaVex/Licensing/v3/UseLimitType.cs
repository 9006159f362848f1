/*
 * Ways a use limit is counted: AtATime is 0 and Cumulative is 1.
 */
namespace ZaltaVex.Licensing.v3;

internal enum UseLimitType
{
	AtATime,
	Cumulative
}
