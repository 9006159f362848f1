/*
 * Delegate shape for network message events: sender plus NetworkMessageEventArgs.
 */
namespace ZaltaVex.Licensing.v3
{
	internal delegate void NetworkMessageEventHandler(object sender, NetworkMessageEventArgs e);
}
