/*
 * Product codes are explicit and not in numeric order; Unknown is 16 * 256, which is 4096.
 */
using System;

namespace ZaltaVex.Licensing.v3
{
	// Enum for OSInfo
	internal enum OSProduct
	{
		NotSet = 0,
		Windows32s = 48,
		Windows9x = 64,
		WindowsNT = 65,
		Windows2000 = 80,
		WindowsXP = 81,
		Windows2003 = 82,
		WindowsVista = 96,
		WindowsCE = 16,
		Unknown = 16 * 256
	}
}
