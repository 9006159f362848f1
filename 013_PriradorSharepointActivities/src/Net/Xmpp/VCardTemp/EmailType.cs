/*
 * Email kinds, each a distinct power of two so they combine freely.
 */
namespace Prirador.Sharepoint.Activities.Net.Xmpp.VCardTemp
{
	[System.Flags]
	public enum EmailType
	{
		None = 0x00000000,
		Home = 0x00000001,
		Work = 0x00000002,
		Internet = 0x00000004,
		X400 = 0x00000008
	}
}
