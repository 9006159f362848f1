/*
 * Four license editions, valued 0 to 3 in declared order.
 */
namespace ZaltaVex.Licensing.Artwork
{
	internal enum LicenseEdition
	{
		Standard,
		Professional,
		Enterprise,
		Developer
	}
}
