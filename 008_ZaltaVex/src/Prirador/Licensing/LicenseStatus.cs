/*
 * Declares a five-member status enum implicitly numbered 0 to 4.
 */
namespace Prirador.Licensing
{
	internal enum LicenseStatus
	{
		None,
		Value1,
		Value2,
		Value3,
		Value4
	}
}
