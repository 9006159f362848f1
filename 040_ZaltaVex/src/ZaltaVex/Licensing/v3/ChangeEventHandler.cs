/*
 * Event delegate for change notifications, used by IChange.Changed.
 */
namespace ZaltaVex.Licensing.v3 {
  internal delegate void ChangeEventHandler(object sender, ChangeEventArgs e);
}
