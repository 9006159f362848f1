/*
 * Delegate shape for validation help events: sender plus ValidationHelpEventArgs.
 */
namespace ZaltaVex.Licensing.v3
{
	internal delegate void ValidationHelpEventHandler(object sender, ValidationHelpEventArgs e);
}
