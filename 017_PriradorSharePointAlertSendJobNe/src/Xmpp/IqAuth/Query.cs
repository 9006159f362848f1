using System.Security.Cryptography;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.IqAuth
{
    /// <summary>
    /// The 'query' element.
    /// </summary>
    public class Query : XmppElement
    {
        /// <summary>
        /// The name of the tag is 'query'.
        /// </summary>
        public const string TagName = "query";

        /// <summary>
        /// Initializes a new instance of the <see cref="Query"/> class.
        /// </summary>
        /// <param name="ownerDocument">The ownerDocument containing the XML element.</param>
        public Query(XmppDocument ownerDocument)
            : base("query", "jabber:iq:auth", ownerDocument) { }

        /// <summary>
        /// Gets or sets the username.
        /// </summary>
        /// <value>The username.</value>
        public string Username
        {
            // Every child of this query lives in the jabber:iq:auth namespace; a child with the
            // same name in another namespace is not read.
            get { return this.GetChildNodeInnerText("username", "jabber:iq:auth"); }
            set { this.SetChildNodeInnerText("username", "jabber:iq:auth", value); }
        }

        /// <summary>
        /// Gets or sets the password.
        /// </summary>
        /// <value>The password.</value>
        public string Password
        {
            get { return this.GetChildNodeInnerText("password", "jabber:iq:auth"); }
            // The password is kept as plain element text; Digest is the alternative child for a
            // hashed credential.
            set { this.SetChildNodeInnerText("password", "jabber:iq:auth", value); }
        }

        /// <summary>
        /// Gets or sets the digest.
        /// </summary>
        /// <value>The digest.</value>
        public string Digest
        {
            // Digest and Password are independent children; setting one does not remove the other.
            get { return this.GetChildNodeInnerText("digest", "jabber:iq:auth"); }
            set { this.SetChildNodeInnerText("digest", "jabber:iq:auth", value); }
        }

        /// <summary>
        /// Gets or sets the resource.
        /// </summary>
        /// <value>The resource.</value>
        public string Resource
        {
            get { return this.GetChildNodeInnerText("resource", "jabber:iq:auth"); }
            set { this.SetChildNodeInnerText("resource", "jabber:iq:auth", value); }
        }
    }
}
