/*
 * Message event bits that combine; Delivered | Composing gives 0x0A.
 */
namespace Prirador.Sharepoint.Activities.Net.Xmpp.X
{
	[System.Flags]
	public enum MessageEventType
	{
		None = 0x00000000,
		Offline = 0x00000001,
		Delivered = 0x00000002,
		Displayed = 0x00000004,
		Composing = 0x00000008
	}
}
