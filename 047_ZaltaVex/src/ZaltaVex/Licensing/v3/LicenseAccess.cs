/*
 * Access levels from None at 0 to ReadWrite at 5, with Locked set apart at 0x10.
 */
namespace ZaltaVex.Licensing.v3

{
	internal enum LicenseAccess
	{
		None = 0,
		Read = 1,
		Write = 2,
		Append = 4,
		ReadWrite = 5,
		Locked = 0x10
	}
}
