/*
 * Event delegate that carries LicenseEventArgs for license notifications.
 */
namespace ZaltaVex.Licensing.v3 {
  internal delegate void LicenseEventHandler(object sender, LicenseEventArgs e);
}
