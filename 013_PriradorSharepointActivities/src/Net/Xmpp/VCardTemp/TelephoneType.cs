/*
 * Telephone kinds as combinable bits, for example Home | Voice gives 0x801.
 */
namespace Prirador.Sharepoint.Activities.Net.Xmpp.VCardTemp
{
	[System.Flags]
	public enum TelephoneType
	{
		None = 0x00000000,
		Home = 0x00000001,
		Work = 0x00000002,
		Pager = 0x00000004,
		Msg = 0x00000008,
		Cell = 0x00000010,
		Video = 0x00000020,
		Bbs = 0x00000040,
		Modem = 0x00000080,
		Isdn = 0x00000100,
		Pcs = 0x00000200,
		Pref = 0x00000400,
		Voice = 0x00000800,
		/// <summary>
		/// Fax (0x1000) is the highest bit, so every flag fits within 13 bits.
		/// </summary>
		Fax = 0x00001000
	}
}
