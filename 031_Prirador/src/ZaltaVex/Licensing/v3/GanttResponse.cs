/*
 * Defines the callback signature for license events: a sender object plus LicenseEventArgs.
 */
namespace ZaltaVex.Licensing.v3
{
    internal delegate void LicenseEventHandler(object sender, LicenseEventArgs e);
}
