/*
 * Address kinds as combinable bits; None (0) means no bit set.
 */
namespace Prirador.Sharepoint.Activities.Net.Xmpp.VCardTemp
{
	[System.Flags]
	public enum AddressType
	{
		None = 0x00000000,
		Home = 0x00000001,
		Work = 0x00000002
	}
}
