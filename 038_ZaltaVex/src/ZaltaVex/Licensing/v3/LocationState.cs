/*
 * Whether a location was altered; Unknown is 0, the default.
 */
namespace ZaltaVex.Licensing.v3;

internal enum LocationState
{
	Unknown,
	Altered,
	Unaltered
}
