/*
 * Declares five internal license edition levels with explicit values 0 to 4.
 */
namespace Prirador.Licensing
{
	internal enum LicenseEdition
	{
		Basic = 0,
		Plus = 1,
		Pro = 2,
		Business = 3,
		Unlimited = 4,
	}
}
