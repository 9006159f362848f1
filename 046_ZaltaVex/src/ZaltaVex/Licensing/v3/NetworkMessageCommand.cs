/*
 * Explicit command codes in two groups: 0x1 to 0x08 and 0x40 to 0x44.
 */
namespace ZaltaVex.Licensing.v3
{
	internal enum NetworkMessageCommand
	{
		NotSet =		0,
		Locate =		0x1,
		InUse =			0x3,
		RequestUse =	0x4,
		ReleaseUse =	0x07,
		ReleaseConfirm = 0x08,
		Welcome =		0x40,
		Denied =		0x41,
		Allowed =		0x42,
		Reconnect =		0x43,
		NotManaged =	0x44,
	}
}
