/*
 * Error levels numbered 0 to 3, from None up to Critical.
 */
namespace ZaltaVex.Licensing.v3
{
	internal enum ErrorLevel
	{
		None,
		Minor,
		Major,
		Critical
	}
}
