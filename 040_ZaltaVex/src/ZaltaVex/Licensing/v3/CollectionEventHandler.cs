/*
 * Event delegate that carries CollectionEventArgs for collection notifications.
 */
namespace ZaltaVex.Licensing.v3 {
  internal delegate void CollectionEventHandler(object sender, CollectionEventArgs e);
}
