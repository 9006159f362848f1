/*
 * Each nonzero value is its own bit, from 1 up to 0x100. Without [Flags], combined values are
 * formatted as plain numbers.
 */
namespace ZaltaVex.Licensing.v3

{
	internal enum ProductFlags
	{
		None = 0,
		Basic = 1,
		Standard = 2,
		Advanced = 4,
		Premium = 8,
		Trial = 0x10,
		Expired = 0x20,
		Suspended = 0x40,
		Revoked = 0x80,
		Offline = 0x100
	}

}
