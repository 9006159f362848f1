/*
 * Operating system product codes; Windows2000 is 80, the same as 0x50, which falls between NT and
 * XP.
 */
namespace ZaltaVex.Licensing.v3 {
	internal enum OSProduct{ 
    NotSet = 0, 
    Windows32s = 0x30, 
    Windows9x = 0x40, 
    WindowsNT = 0x41, 
    Windows2000 = 80, 
    WindowsXP = 0x51, 
    Windows2003 = 0x52, 
    WindowsVista = 0x60, 
    WindowsCE = 0x10, 
		Unknown = 0x1000,
	}
}
