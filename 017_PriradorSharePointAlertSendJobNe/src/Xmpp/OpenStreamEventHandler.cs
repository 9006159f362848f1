using System.Net.Sockets;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
{
    /// <summary>
    /// Handler signature receiving the raising XmppWorkerStream together with its event arguments.
    /// </summary>
    public delegate void OpenStreamEventHandler(XmppWorkerStream sender, XmppWorkerStreamEventArgs args);
}
