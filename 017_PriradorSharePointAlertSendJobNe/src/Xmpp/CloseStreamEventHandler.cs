/*
 * Handler signature taking the sending XmppWorkerStream and its XmppWorkerStreamEventArgs.
 */
using System.Net.Sockets;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
{
    public delegate void CloseStreamEventHandler(XmppWorkerStream sender, XmppWorkerStreamEventArgs args);
}
