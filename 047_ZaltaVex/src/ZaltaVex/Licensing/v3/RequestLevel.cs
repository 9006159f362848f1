/*
 * Request levels; Unknown is 0, followed by First and Second.
 */
namespace ZaltaVex.Licensing.v3
{
	internal enum RequestLevel
	{
		Unknown,
		First,
		Second
	}
}
