/*
 * Synchronization mode; NotSet is 0, then Manual and Automatic.
 */
namespace ZaltaVex.Licensing.v3
{
	internal enum SyncMode
	{
		NotSet,
		Manual,
		Automatic
	}
}
