/*
 * Product codes with explicit values; the declared order is not numeric order.
 */
namespace ZaltaVex.Licensing.v3;

internal enum OSProduct
{
	NotSet = 0,
	Windows32s = 0x30,
	Windows9x = 0x40,
	WindowsNT = 65,
	Windows2000 = 80,
	WindowsXP = 81,
	Windows2003 = 82,
	WindowsVista = 96,
	WindowsCE = 16,
	Unknown = 0x1000
}
