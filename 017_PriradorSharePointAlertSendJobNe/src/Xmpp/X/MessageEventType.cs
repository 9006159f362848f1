/*
 * Combinable event flags: a request for both delivery and display events is Delivered | Displayed,
 * which is 0x06.
 */
using System;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.X
{
    // source: Message Events, http://www.jabber.org/jeps/jep-0022.html
    [Flags]
    public enum MessageEventType
    {
        None = 0x00,
        Offline = 0x01,
        Delivered = 0x02,
        Displayed = 0x04,
        Composing = 0x08,
    }
}
