/*
 * Holds where to connect: an optional host and a port defaulting to 5222, the standard XMPP client
 * port. SRV lookup results are written here.
 */
using System.DirectoryServices;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
{
    public class XmppConnectionSetup
    {
        public string Host { get; set; }
        public int Port { get { return _port; } set { _port = value; } }

        private int _port = 5222;

        public XmppConnectionSetup()
        {
        }
    }
}
