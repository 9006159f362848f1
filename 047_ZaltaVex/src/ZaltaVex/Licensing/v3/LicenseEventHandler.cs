/*
 * Event delegate in the usual sender-plus-arguments shape, carrying LicenseEventArgs.
 */
namespace ZaltaVex.Licensing.v3

{
	internal delegate void LicenseEventHandler(object sender, LicenseEventArgs e);
}
