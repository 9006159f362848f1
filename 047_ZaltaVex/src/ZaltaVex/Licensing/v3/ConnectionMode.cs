/*
 * Two connection modes, None at 0 and Enabled at 1, so the default value is None.
 */
namespace ZaltaVex.Licensing.v3

{
	internal enum ConnectionMode
	{
		None = 0,
		Enabled = 1
	}
}
