namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.Sasl
{
    /// <summary>
    /// A single SASL mechanism.
    /// </summary>
    public class Mechanism : XmppElement
    {
        /// <summary>
        /// The element tag name.
        /// </summary>
        public const string TagName = "mechanism";

        /// <summary>
        /// Initializes a new instance of the <see cref="Mechanism"/> class.
        /// </summary>
        /// <param name="ownerDocument">The ownerDocument.</param>
        public Mechanism(XmppDocument ownerDocument)
            : base("mechanism", "urn:ietf:params:xml:ns:xmpp-sasl", ownerDocument) { }
    }
}
