/*
 * Handler signature taking the sending XmppWorkerStream and an XmppWorkerStreamEventArgs instance.
 */
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
{
    public delegate void NewElementEventHandler(XmppWorkerStream sender, XmppWorkerStreamEventArgs args);
}
