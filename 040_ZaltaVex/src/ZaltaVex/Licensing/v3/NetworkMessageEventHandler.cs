/*
 * Event delegate that carries NetworkMessageEventArgs for network message notifications.
 */
namespace ZaltaVex.Licensing.v3 {
  internal delegate void NetworkMessageEventHandler(object sender, NetworkMessageEventArgs e);
}
