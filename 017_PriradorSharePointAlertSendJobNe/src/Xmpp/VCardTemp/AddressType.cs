/*
 * Flags that can combine, so Home | Work (0x03) marks an address as both.
 */
using System;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.VCardTemp
{
    // source: vCard XML Schema, http://www.ietf.org/internet-drafts/draft-dawson-vcard-xml-dtd-03.txt
    [Flags]
    public enum AddressType
    {
        None = 0x00,
        Home = 0x01,
        Work = 0x02,
    }
}
