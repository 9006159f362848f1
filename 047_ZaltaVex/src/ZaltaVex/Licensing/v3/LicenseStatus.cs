/*
 * Codes fall into ranges: Valid 0x40 and ValidWithWarning 0x41, then Invalid 0x50, InvalidKey 0x51
 * and InvalidDomain 0x52.
 */
namespace ZaltaVex.Licensing.v3
{
	internal enum LicenseStatus
	{
		None = 0,
		Incomplete = 0x30,
		Valid = 0x40,
		ValidWithWarning = 65,
		Invalid = 0x50,
		InvalidKey = 81,
		InvalidDomain = 82,
		Blocked = 0x60,
		Missing = 0x10,
		ServerError = 0x1000
	}
}
