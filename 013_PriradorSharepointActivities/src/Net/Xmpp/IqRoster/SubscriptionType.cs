/*
 * Flag values for a roster subscription; Both (0x03) equals To | From, and Remove sits on its own
 * higher bit.
 */
namespace Prirador.Sharepoint.Activities.Net.Xmpp.IqRoster
{
	[System.Flags]
	public enum SubscriptionType
	{
		None = 0x00,
		To = 0x01,
		From = 0x02,
		Both = 0x03,
		Remove = 0x0100
	}
}
