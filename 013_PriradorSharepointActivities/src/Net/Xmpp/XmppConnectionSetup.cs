using System.Net.Sockets;

namespace Prirador.Sharepoint.Activities.Net.Xmpp
{
    /// <summary>
    /// Contains settings which are used to establish connection to XMPP server.
    /// </summary>
    public class XmppConnectionSetup
    {
        public XmppConnectionSetup()
        {
        }

        /// <summary>
        /// Host name of XMPP server that should be used for connection.
        /// Could be null or Empty value if JID Domain should be used
        /// </summary>
        public string Host { get; set; }

        /// <summary>
        /// Port number of XMPP serve that should be used for connection.
        /// </summary>
        public int Port { get; set; } = 5222;
    }
}
