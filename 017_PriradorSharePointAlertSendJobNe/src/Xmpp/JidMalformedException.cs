namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
{
    /// <summary>
    /// Thrown when a JID is malformed.
    /// </summary>
    public class JidMalformedException : StanzaErrorException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="JidMalformedException"/> class.
        /// </summary>
        /// <param name="jid">The malformed JID.</param>
        public JidMalformedException(string jid)
            : this("Invalid Jid: {0}.", jid) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="JidMalformedException"/> class.
        /// </summary>
        /// <param name="format">The message format.</param>
        /// <param name="value">The malformed value.</param>
        public JidMalformedException(string format, string value)
            : base(StanzaErrorCondition.JidMalformed, string.Format(format, value)) { }
    }
}
