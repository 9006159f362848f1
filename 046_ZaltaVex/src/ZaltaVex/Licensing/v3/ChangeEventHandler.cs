/*
 * Event handler delegate that takes a sender and ChangeEventArgs.
 */
namespace ZaltaVex.Licensing.v3
{
	internal delegate void ChangeEventHandler(object sender, ChangeEventArgs e);
}
