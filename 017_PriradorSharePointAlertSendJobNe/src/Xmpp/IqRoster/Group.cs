namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.IqRoster
{
    /// <summary>
    /// The tag name is 'group'.
    /// </summary>
    public class Group : XmppElement
    {
        /// <summary>
        /// The element name.
        /// </summary>
        public const string TagName = "group";

        /// <summary>
        /// Initializes a new instance of the <see cref="Group"/> class.
        /// </summary>
        /// <param name="ownerDocument">The ownerDocument.</param>
        public Group(XmppDocument ownerDocument) : base("group", "jabber:iq:roster", ownerDocument) { }
    }
}
