/*
 * Callback taking a sender and a ಙ argument, used for progress.
 */
namespace ZaltaVex.Licensing.v3
{
	internal delegate void ProgressHandler(object sender, ಙ e);
}
