/*
 * Thirteen single-bit flags from 0x01 to 0x1000 that combine freely. For example, Cell | Pref |
 * Voice gives 0x0C10, and None (0) means no bit is set.
 */
using System;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.VCardTemp
{
    // source: vCard XML Schema, http://www.ietf.org/internet-drafts/draft-dawson-vcard-xml-dtd-03.txt
    [Flags]
    public enum TelephoneType
    {
        None = 0x00,
        Home = 0x01,
        Work = 0x02,
        Pager = 0x04,
        Msg = 0x08,
        Cell = 0x10,
        Video = 0x20,
        Bbs = 0x40,
        Modem = 0x80,
        Isdn = 0x100,
        Pcs = 0x200,
        Pref = 0x400,
        Voice = 0x800,
        Fax = 0x1000,
    }
}
