using System.Collections;
using System.Xml;


namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.IqRoster
{
    /// <summary>
    /// The 'query' element in Roster namespace.
    /// </summary>
    public class Query : XmppElement
    {
        /// <summary>
        /// The tag name.
        /// </summary>
        public const string TagName = "query";

        /// <summary>
        /// Initializes a new instance of the <see cref="Query"/> class.
        /// </summary>
        /// <param name="ownerDocument">The ownerDocument.</param>
        public Query(XmppDocument ownerDocument) : base("query", "jabber:iq:roster", ownerDocument) { }

        /// <summary>
        /// Gets the roster item list of this query.
        /// </summary>
        /// <value>The roster items.</value>
        public XmlNodeList RosterItems
        {
            get
            {
                // The prefix r exists only for this XPath; items must be in jabber:iq:roster to be
                // found, whatever prefix the document uses.
                XmlNamespaceManager namespaceManager = new XmlNamespaceManager(this.OwnerDocument.NameTable);
                namespaceManager.AddNamespace("r", "jabber:iq:roster");

                return this.SelectNodes("r:item", namespaceManager);
            }
        }

        /// <summary>
        /// Adds a new roster item.
        /// </summary>
        /// <param name="jid">The JID of the roster item.</param>
        /// <param name="nickname">The nickname.</param>
        /// <returns></returns>
        public RosterItem AddRosterItem(string jid, string nickname)
        {
            // Passes null groups, so the item is created with jid and nickname only and no
            // subscription attribute.
            return this.AddRosterItem(jid, nickname, null);
        }

        /// <summary>
        /// Adds a new roster item.
        /// </summary>
        /// <param name="jid">The JID.</param>
        /// <param name="nickname">The nickname.</param>
        /// <param name="groups">The groups.</param>
        /// <returns></returns>
        public RosterItem AddRosterItem(string jid, string nickname, string[] groups)
        {
            // The cast assumes the owner document creates a RosterItem for item in the roster
            // namespace.
            RosterItem rosterItem = (RosterItem)this.AddElement("item", "jabber:iq:roster");
            rosterItem.Jid = jid;
            // Unlike the subscription overloads, an empty nickname is still written here as an
            // empty name attribute.
            rosterItem.Nickname = nickname;

            if (groups != null)
            {   // Add groups
                // Each entry becomes its own group child, in array order; duplicates are added
                // twice.
                foreach (string groupName in groups)
                    rosterItem.AddGroup(groupName);
            }

            return rosterItem;
        }

        /// <summary>
        /// Adds a new roster item.
        /// </summary>
        /// <param name="jid">The JID.</param>
        /// <param name="nickname">The nickname.</param>
        /// <param name="subscription">The subscription.</param>
        /// <returns></returns>
        public RosterItem AddRosterItem(string jid, string nickname, SubscriptionType subscription)
        {
            // askSubscribe false means no ask attribute is written.
            return this.AddRosterItem(jid, nickname, subscription, false);
        }

        /// <summary>
        /// Adds a new roster item.
        /// </summary>
        /// <param name="jid">The JID.</param>
        /// <param name="nickname">The nickname.</param>
        /// <param name="subscription">The subscription.</param>
        /// <param name="groups">The groups.</param>
        /// <returns></returns>
        public RosterItem AddRosterItem(string jid, string nickname, SubscriptionType subscription, string[] groups)
        {
            // Delegates with askSubscribe false; the groups are still added.
            return this.AddRosterItem(jid, nickname, subscription, false, groups);
        }

        /// <summary>
        /// Adds a new roster item.
        /// </summary>
        /// <param name="jid">The JID.</param>
        /// <param name="nickname">The nickname.</param>
        /// <param name="subscription">The subscription.</param>
        /// <param name="askSubscribe">if set to <c>true</c> [ask subscribe].</param>
        /// <returns></returns>
        public RosterItem AddRosterItem(string jid, string nickname, SubscriptionType subscription, bool askSubscribe)
        {
            // The null groups argument is passed as a literal, so this call binds to the string[]
            // overload.
            return AddRosterItem(jid, nickname, subscription, askSubscribe, null);
        }

        /// <summary>
        /// Adds a new roster item.
        /// </summary>
        /// <param name="jid">The JID.</param>
        /// <param name="nickname">The nickname.</param>
        /// <param name="subscription">The subscription.</param>
        /// <param name="askSubscribe">if set to <c>true</c> [ask subscribe].</param>
        /// <param name="groups">The groups.</param>
        /// <returns></returns>
        public RosterItem AddRosterItem(string jid, string nickname, SubscriptionType subscription,
            bool askSubscribe, IEnumerable groups)
        {
            // The IEnumerable overload; every element must be a string or the foreach cast throws
            // InvalidCastException.
            RosterItem rosterItem = (RosterItem)this.AddElement("item", "jabber:iq:roster");
            rosterItem.Jid = jid;
            // An empty nickname leaves the name attribute off; null is not empty, so null is still
            // passed to the setter.
            if (nickname != string.Empty)
                rosterItem.Nickname = nickname;
            rosterItem.Subscription = subscription;
            // Only true is written; false leaves any existing ask attribute untouched.
            if (askSubscribe)
                rosterItem.AskSubscribe = askSubscribe;

            if (groups != null)
            {   // Add groups
                foreach (string groupName in groups)
                    rosterItem.AddGroup(groupName);
            }

            return rosterItem;
        }

        /// <summary>
        /// Adds a new roster item.
        /// </summary>
        /// <param name="jid">The JID.</param>
        /// <param name="nickname">The nickname.</param>
        /// <param name="subscription">The subscription.</param>
        /// <param name="askSubscribe">if set to <c>true</c> [ask subscribe].</param>
        /// <param name="groups">The groups.</param>
        /// <returns></returns>
        public RosterItem AddRosterItem(string jid, string nickname, SubscriptionType subscription,
            bool askSubscribe, string[] groups)
        {
            // Same body as the IEnumerable overload, kept for string arrays so the overload choice
            // stays clear.
            RosterItem rosterItem = (RosterItem)this.AddElement("item", "jabber:iq:roster");
            rosterItem.Jid = jid;
            if (nickname != string.Empty)
                rosterItem.Nickname = nickname;
            rosterItem.Subscription = subscription;
            if (askSubscribe)
                rosterItem.AskSubscribe = askSubscribe;

            if (groups != null)
            {   // Add groups
                foreach (string groupName in groups)
                    rosterItem.AddGroup(groupName);
            }

            return rosterItem;
        }
    }
}
