namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.Sasl
{
    /// <summary>
    /// Send to cancel the authentication process.
    /// </summary>
    public class Abort : XmppElement
    {
        /// <summary>
        /// The 'abort' element tag name.
        /// </summary>
        public const string TagName = "abort";

        /// <summary>
        /// Initializes a new instance of the <see cref="Abort"/> class.
        /// </summary>
        /// <param name="ownerDocument">The ownerDocument.</param>
        public Abort(XmppDocument ownerDocument)
            : base("abort", "urn:ietf:params:xml:ns:xmpp-sasl", ownerDocument) { }
    }
}
