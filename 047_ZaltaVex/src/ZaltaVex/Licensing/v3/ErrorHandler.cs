/*
 * Callback taking a sender and a ಛ argument, used for errors.
 */
namespace ZaltaVex.Licensing.v3
{
	internal delegate void ErrorHandler(object sender, ಛ e);
}
