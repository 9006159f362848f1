namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.IqOob
{
    /// <summary>
    /// The 'X' element.
    /// </summary>
    public class XOob : XmppElement
    {
        /// <summary>
        /// The element tag name.
        /// </summary>
        public const string TagName = "x";

        /// <summary>
        /// Initializes a new instance of the <see cref="XOob"/> class.
        /// </summary>
        /// <param name="ownerDocument">The ownerDocument.</param>
        public XOob(XmppDocument ownerDocument) : base("x", "jabber:iq:oob", ownerDocument) { }

        /// <summary>
        /// Gets or sets the file url.
        /// </summary>
        /// <value>The file url.</value>
        public string Url
        {
            // Same child layout as the oob query, but carried in an x element so it can ride
            // inside a message.
            get { return this.GetChildNodeInnerText("url", "jabber:iq:oob"); }
            set { this.SetChildNodeInnerText("url", "jabber:iq:oob", value); }
        }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        /// <value>The description.</value>
        public string Description
        {
            // The child element is named desc, not description.
            get { return this.GetChildNodeInnerText("desc", "jabber:iq:oob"); }
            set { this.SetChildNodeInnerText("desc", "jabber:iq:oob", value); }
        }
    }
}
