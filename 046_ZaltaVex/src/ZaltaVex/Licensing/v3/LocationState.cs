/*
 * Whether a location was altered; Unknown is zero and the default.
 */
namespace ZaltaVex.Licensing.v3
{
	internal enum LocationState
	{
		Unknown,
		Altered,
		Unaltered
	}
}
