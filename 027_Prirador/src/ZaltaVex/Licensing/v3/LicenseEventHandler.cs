/*
 * Delegate type for license events, taking the sender and a LicenseEventArgs.
 */
namespace ZaltaVex.Licensing.v3 {
    internal delegate void LicenseEventHandler(object sender, LicenseEventArgs e);
}
