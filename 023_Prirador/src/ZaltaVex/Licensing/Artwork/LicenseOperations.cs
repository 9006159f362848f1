/*
 * License operations: None is 0 and the rest are the single bits 2, 4 and 8.
 */
namespace ZaltaVex.Licensing.Artwork
{
	internal enum LicenseOperations
	{
		None,
		Validate = 2,
		Update = 4,
		Refresh = 8
	}
}
