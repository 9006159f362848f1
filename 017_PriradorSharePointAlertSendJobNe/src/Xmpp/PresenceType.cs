/*
 * Presence types are numbered implicitly from 0, so Unavailable is zero and is the default value.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
{
    /// <summary>
    /// Defines presence types.
    /// </summary>
    public enum PresenceType
    {
        Unavailable,
        Subscribe,
        Subscribed,
        Unsubscribe,
        Unsubscribed,
        Probe,
        Error,
    }
}
