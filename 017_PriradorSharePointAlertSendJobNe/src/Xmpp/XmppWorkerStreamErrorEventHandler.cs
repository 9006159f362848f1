/*
 * Error handler whose sender is typed as object, unlike the stream event handlers.
 */
using System.Net.Sockets;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
{
    public delegate void XmppWorkerStreamErrorEventHandler(object sender, XmppWorkerStreamErrorEventArgs args);
}
