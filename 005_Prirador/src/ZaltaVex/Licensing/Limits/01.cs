/*
 * Declares a node-change callback signature and three steps valued zero to two.
 */
namespace ZaltaVex.Licensing.Limits
{
	internal delegate void NodeChangedHandler(object sender, NodeEventArgs e);
	
	internal enum LicenseStep
	{
		Initial = 0,
		Intermediate = 1,
		Final = 2
	}
}
