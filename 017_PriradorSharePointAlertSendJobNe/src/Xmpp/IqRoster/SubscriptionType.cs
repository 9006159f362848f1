/*
 * Flags in which Both (0x03) equals To | From, while Remove (0x100) sits apart from those bits.
 */
using System;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.IqRoster
{
    // source: XMPP-IM, http://www.ietf.org/rfc/rfc3921
    [Flags]
    public enum SubscriptionType
    {
        None = 0x00,
        To = 0x01,
        From = 0x02,
        Both = 0x03,
        Remove= 0x100,
    }
}
