using System.Collections;
using System.Xml;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.IqRoster
{
    /// <summary>
    /// The 'item' element in the roster query.
    /// </summary>
    public class RosterItem : XmppElement
    {
        /// <summary>
        /// The element tag name.
        /// </summary>
        public const string TagName = "item";

        /// <summary>
        /// Initializes a new instance of the <see cref="RosterItem"/> class.
        /// </summary>
        /// <param name="ownerDocument">The ownerDocument.</param>
        public RosterItem(XmppDocument ownerDocument)
            : base("item", "jabber:iq:roster", ownerDocument)
        {
        }

        /// <summary>
        /// Gets or sets the Jid.
        /// </summary>
        /// <value>The Jid.</value>
        public string Jid
        {
            get { return this.GetAttribute("jid"); }
            set { this.SetAttribute("jid", value); }
        }

        /// <summary>
        /// Gets a value indicating whether this <see cref="RosterItem"/> has subscription.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if has subscription; otherwise, <c>false</c>.
        /// </value>
        public bool HasSubscription
        {
            // True when the attribute exists at all, even if its value is not a known subscription
            // type.
            get { return this.Attributes["subscription"] != null; }
        }

        /// <summary>
        /// Gets or sets the subscription.
        /// </summary>
        /// <value>The subscription.</value>
        public SubscriptionType Subscription
        {
            // The conversion of unknown strings is left to XmppElementUtil.
            get { return XmppElementUtil.GetRosterSubscriptionType(this.GetAttribute("subscription")); }
            set { this.SetAttribute("subscription", XmppElementUtil.GetString(value)); }
        }

        /// <summary>
        /// Gets or sets the nickname.
        /// </summary>
        /// <value>The nickname.</value>
        public string Nickname
        {
            get { return this.GetAttribute("name"); }
            set { this.SetAttribute("name", value); }
        }

        /// <summary>
        /// Gets the groups.
        /// </summary>
        /// <value>The groups.</value>
        public string[] Groups
        {
            get
            {
                ArrayList groups = new ArrayList();
                // Group children are matched only in the jabber:iq:roster namespace.
                XmlNamespaceManager namespaceManager = new XmlNamespaceManager(this.OwnerDocument.NameTable);
                namespaceManager.AddNamespace("r", "jabber:iq:roster");

                foreach (XmlNode node in this.SelectNodes("r:group", namespaceManager))
                    groups.Add(node.InnerText);

                // Returns an empty array, never null, when the item has no groups.
                return (string[])groups.ToArray(typeof(string));
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [ask subscribe].
        /// </summary>
        /// <value><c>true</c> if [ask subscribe]; otherwise, <c>false</c>.</value>
        public bool AskSubscribe
        {
            // Only the exact value subscribe counts; any other ask value reads as false.
            get { return this.HasAttribute("ask") && this.Attributes["ask"].Value == "subscribe"; }
            set
            {
                // AddAttribute is used here instead of SetAttribute.
                if (value)
                    this.AddAttribute("ask", "subscribe");
                else
                {
                    // Clearing is a no-op when the attribute is absent.
                    if (this.HasAttribute("ask"))
                        this.RemoveAttribute("ask");
                }
            }
        }

        /// <summary>
        /// Adds the group to this roster item.
        /// </summary>
        /// <param name="groupName">Name of the group.</param>
        /// <returns></returns>
        public Group AddGroup(string groupName)
        {
            // The cast assumes the owner document creates a Group for group in the roster
            // namespace.
            Group group = (Group)this.AddElement("group", "jabber:iq:roster");
            group.InnerText = groupName;

            return group;
        }
    }
}
