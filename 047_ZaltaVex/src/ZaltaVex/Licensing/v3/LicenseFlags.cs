/*
 * Bit flags where Modify (0xE) and Change both equal Write, Execute and Delete combined: 2+4+8.
 */
using System;
namespace ZaltaVex.Licensing.v3

{
	[Flags]
	internal enum LicenseFlags
	{
		None = 0,
		Read = 1,
		Write = 2,
		Execute = 4,
		Delete = 8,
		Admin = 0x20,
		Modify = 0xE,
		Archived = 0x100,
		Change = Write | Delete | Execute
	}

}
