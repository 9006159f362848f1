namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.Sasl
{
    /// <summary>
    /// Sent to initiate authentication
    /// </summary>
    public class Auth : BaseSaslElement
    {
        /// <summary>
        /// Tag name of this element.
        /// </summary>
        public const string TagName = "auth";

        /// <summary>
        /// Initializes a new instance of the <see cref="Auth"/> class.
        /// </summary>
        /// <param name="ownerDocument">The ownerDocument.</param>
        public Auth(XmppDocument ownerDocument)
            : base("auth", "urn:ietf:params:xml:ns:xmpp-sasl", ownerDocument) { }

        /// <summary>
        /// Gets or sets the SASL mechanism.
        /// </summary>
        /// <value>The mechanism.</value>
        public string Mechanism
        {
            // Mechanism name as an attribute; the payload travels as base64 inner text.
            get { return this.GetAttribute("mechanism"); }
            set { this.SetAttribute("mechanism", value); }
        }
    }
}
