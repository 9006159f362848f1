namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.IqOob
{
    /// <summary>
    /// The 'query' element.
    /// </summary>
    public class Query : XmppElement
    {
        /// <summary>
        /// The 'query' element name.
        /// </summary>
        public const string TagName = "query";

        /// <summary>
        /// Initializes a new instance of the <see cref="Query"/> class.
        /// </summary>
        /// <param name="ownerDocument">The ownerDocument contianing the element.</param>
        public Query(XmppDocument ownerDocument) : base("query", "jabber:iq:oob", ownerDocument) { }

        /// <summary>
        /// Gets or sets the file url.
        /// </summary>
        /// <value>The file url.</value>
        public string Url
        {
            // Url and desc are read from jabber:iq:oob children of this query element.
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
