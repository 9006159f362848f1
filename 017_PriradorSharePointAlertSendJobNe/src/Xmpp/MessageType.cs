namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
{
    // source: XMPP Core, http://www.ietf.org/rfc/rfc3921.txt, section 2.1.3.1
    public enum MessageType
    {
        /// <summary>
        /// Members count from zero in this order, so any numeric mapping depends on it.
        /// </summary>
        Chat,
        Error,
        GroupChat,
        Headline,
        Normal
    }
}
