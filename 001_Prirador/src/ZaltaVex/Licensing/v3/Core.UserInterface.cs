/*
 * Declares a license event delegate and a two-state ToggleState, in which Disabled is 0.
 */
namespace ZaltaVex.Licensing.v3
{
    internal delegate void LicenseEventHandler(object sender, LicenseEventArgs e);

    internal enum ToggleState : int
    {
        Disabled,
        Enabled
    }
}
