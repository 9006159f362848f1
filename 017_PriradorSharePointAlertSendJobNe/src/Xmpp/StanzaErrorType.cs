namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
{
    // source: XMPP Core, http://www.ietf.org/rfc/rfc3921.txt, section 9.3.2
    public enum StanzaErrorType
    {
        /// <summary>
        /// Members count from zero in this order.
        /// </summary>
        Cancel,
        Continue,
        Modify,
        Auth,
        Wait,
    }
}
