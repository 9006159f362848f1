/*
 * Stream kinds are numbered from 0, so Unknown is the default value.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
{
    public enum XmppStreamType
    {
        Unknown,
        JabberClient,
        JabberServer,
    }
}
