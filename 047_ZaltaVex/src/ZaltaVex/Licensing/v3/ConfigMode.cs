/*
 * Three-way setting whose zero value, NotSet, is neither enabled nor disabled.
 */
namespace ZaltaVex.Licensing.v3
{
	internal enum ConfigMode
	{
		NotSet,
		Enabled,
		Disabled
	}
}
