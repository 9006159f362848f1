/*
 * Callback taking a sender and a bz argument, used for change events.
 */
namespace ZaltaVex.Licensing.v3
{
	internal delegate void ChangeNotifier(object sender, bz e);
}
