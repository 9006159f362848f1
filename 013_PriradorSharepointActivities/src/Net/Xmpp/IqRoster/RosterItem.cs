using System.Text;
using System.Xml;

namespace Prirador.Sharepoint.Activities.Net.Xmpp.IqRoster
{
	/// <summary>
	/// Roster item. jid, name, subscription and ask are attributes, and each group is a child
	/// element.
	/// </summary>
	public class RosterItem : XmppElement
	{
		#region Constants
		public new const string TagName ="item";
		#endregion

		#region Constructors

		public RosterItem(XmppDocument doc)
			: base("item", "jabber:iq:roster", doc)
		{
		}

		#endregion

		#region Properties
		/// <summary>
		/// Gets or sets the JID associated with this contact.
		/// </summary>
		public string Jid
		{
			get { return this.GetAttribute("jid"); }
			set { this.SetAttribute("jid", value); }
		}

		/// <summary>
		/// Gets if this contact has a subscription
		/// </summary>
		public bool HasSubscription
		{
			// True whenever the subscription attribute exists, whatever its value.
			get { return !(Attributes["subscription"] == null); }
		}

		/// <summary>
		/// Gets or sets the type of subscription this contact has.
		/// </summary>
		public SubscriptionType Subscription
		{
			// Conversion between subscription strings and SubscriptionType is left to
			// XmppElementUtil.
			get { return XmppElementUtil.GetRosterSubscriptionType(this.GetAttribute("subscription")); }
			set { this.SetAttribute("subscription", XmppElementUtil.GetString(value)); }
		}

		/// <summary>
		/// Gets or sets the nickname of this contact.
		/// </summary>
		public string Nickname
		{
			get { return this.GetAttribute("name"); }
			set { this.SetAttribute("name", value); }
		}

		/// <summary>
		/// Gets the group names that this contact belongs to.
		/// </summary>
		public string[] Groups
		{
			get
			{
				System.Collections.ArrayList list = new System.Collections.ArrayList();
				XmlNamespaceManager nsmgr = new XmlNamespaceManager(this.OwnerDocument.NameTable);
				nsmgr.AddNamespace("r", "jabber:iq:roster");

				foreach (XmlNode node in this.SelectNodes("r:group", nsmgr))
				{
					list.Add(node.InnerText);
				}

				// Returns an empty array, never null, when there are no group children.
				return (string[])list.ToArray(typeof(string));
			}
		}

		public bool AskSubscribe
		{
			get
			{
				// Any ask value other than subscribe reads as false.
				return HasAttribute("ask") && Attributes["ask"].Value == "subscribe";
			}
			set
			{
				// Setting false removes the attribute instead of writing a value.
				if (value)
					AddAttribute("ask", "subscribe");
				else if (HasAttribute("ask"))
					RemoveAttribute("ask");
			}
		}
		#endregion

		/// <summary>
		/// Appends a new group child. No check is made here for an existing group with the same
		/// name.
		/// </summary>
		public Group AddGroup(string groupName)
		{
			Group group = (Group)AddElement("group", "jabber:iq:roster");
			group.InnerText = groupName;
			return group;
		}
	}
}
