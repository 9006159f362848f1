/*
 * Server mode; NotSet is 0, Online 1, Offline 2.
 */
namespace ZaltaVex.Licensing.v3
{
	internal enum ServerMode
	{
		NotSet,
		Online = 1,
		Offline
	}
}
