/*
 * Delegate shape for license events: sender plus LicenseEventArgs.
 */
namespace ZaltaVex.Licensing.v3
{
	internal delegate void LicenseEventHandler(object sender, LicenseEventArgs e);
}
