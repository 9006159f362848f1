/*
 * Locate through ReleaseConfirm are valued below 0x40, and Welcome through NotManaged are valued
 * 0x40 to 0x44.
 */
namespace ZaltaVex.Licensing.v3;

internal enum NetworkMessageCommand
{
	NotSet = 0,
	Locate = 1,
	InUse = 3,
	RequestUse = 4,
	ReleaseUse = 7,
	ReleaseConfirm = 8,
	Welcome = 0x40,
	Denied = 0x41,
	Allowed = 0x42,
	Reconnect = 0x43,
	NotManaged = 0x44
}
