/*
 * Bit flags: for example, Internet | Work gives 0x06, and None (0) means no flag is set.
 */
using System;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.VCardTemp
{
    // source: vCard XML Schema, http://www.ietf.org/internet-drafts/draft-dawson-vcard-xml-dtd-03.txt
    [Flags]
    public enum EmailType
    {
        None = 0x00,
        Home = 0x01,
        Work = 0x02,
        Internet = 0x04,
        X400 = 0x08,
    }
}
