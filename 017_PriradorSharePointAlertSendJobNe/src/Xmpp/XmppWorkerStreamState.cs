/*
 * Worker stream states are numbered from 0, so Init is the default.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
{
    public enum XmppWorkerStreamState
    {
        Init,
        Bind,
        Open,
        Closed,
    }
}
