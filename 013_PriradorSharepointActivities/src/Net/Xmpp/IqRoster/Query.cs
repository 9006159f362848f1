/*
 * Wraps a jabber:iq:roster query, listing its item children and appending new ones. Each
 * AddRosterItem overload creates an item child through AddElement, casts it to RosterItem, and
 * sets jid, name, subscription, ask and group children on it.
 */
using System.Collections.Generic;
using System.Xml;

namespace Prirador.Sharepoint.Activities.Net.Xmpp.IqRoster
{
	public class Query : XmppElement
	{
		#region Constants
		/// <summary>
		/// The new modifier hides an inherited TagName member.
		/// </summary>
		public new const string TagName = "query";
		#endregion

		#region Constructors
		public Query(XmppDocument doc)
			: base("query", "jabber:iq:roster", doc)
		{
		}
		#endregion

		/// <summary>
		/// Gets the contained roster items.
		/// </summary>
		public XmlNodeList RosterItems
		{
			get 
			{
				XmlNamespaceManager nsmgr = new XmlNamespaceManager(this.OwnerDocument.NameTable);
				nsmgr.AddNamespace("r", "jabber:iq:roster");
				return this.SelectNodes("r:item", nsmgr);
			}
		}

		public RosterItem AddRosterItem(string jid, string nickname)
		{
			return AddRosterItem(jid, nickname, null);
		}

		public RosterItem AddRosterItem(string jid, string nickname, string[] groups)
		{
			// The cast assumes AddElement yields a RosterItem for this name and namespace; any
			// other type throws InvalidCastException.
			RosterItem item = (RosterItem)AddElement("item", "jabber:iq:roster");
			item.Jid = jid;
			// Unlike the subscription overloads, this one writes the name attribute even when
			// nickname is empty.
			item.Nickname = nickname;

			// handle adding the groups
			if (groups != null)
			{
				// One group child is appended per entry, in array order, and duplicates are added
				// again.
				foreach (string group in groups)
				{
					item.AddGroup(group);
				}
			}
			return item;
		}

		public RosterItem AddRosterItem(string jid, string nickname, SubscriptionType subscription)
		{
			return AddRosterItem(jid, nickname, subscription, false, null);
		}

		public RosterItem AddRosterItem(string jid, string nickname,
			SubscriptionType subscription, string[] groups)
		{
			return AddRosterItem(jid, nickname, subscription, false, groups);
		}

		public RosterItem AddRosterItem(string jid, string nickname,
			SubscriptionType subscription, bool askSubscribe)
		{
			return AddRosterItem(jid, nickname, subscription, askSubscribe, null);
		}

		public RosterItem AddRosterItem(string jid, string nickname,
			SubscriptionType subscription, bool askSubscribe,
			System.Collections.IEnumerable groups)
		{
			RosterItem item = (RosterItem)AddElement("item", "jabber:iq:roster");
			item.Jid = jid;
			// An empty nickname leaves name unset, but null is not equal to empty and still
			// reaches the setter.
			if (nickname != string.Empty)
				item.Nickname = nickname;

			item.Subscription = subscription;

			// A false argument leaves the new item with no ask attribute at all.
			if (askSubscribe)
				item.AskSubscribe = askSubscribe;

			// handle adding the groups
			if (groups != null)
			{
				// foreach casts each element to string, so a non-string entry throws
				// InvalidCastException.
				foreach (string group in groups)
				{
					item.AddGroup(group);
				}
			}
			return item;
		}

		/// <summary>
		/// Calls passing a string array or a literal null, including the forwarding overloads
		/// above, bind here because string[] is more specific than IEnumerable.
		/// </summary>
		public RosterItem AddRosterItem(string jid, string nickname,
			SubscriptionType subscription, bool askSubscribe, string[] groups)
		{
			RosterItem item = (RosterItem)AddElement("item", "jabber:iq:roster");
			item.Jid = jid;
			if (nickname != string.Empty)
				item.Nickname = nickname;

			item.Subscription = subscription;

			if (askSubscribe)
				item.AskSubscribe = askSubscribe;

			// handle adding the groups
			if (groups != null)
			{
				foreach (string group in groups)
				{
					item.AddGroup(group);
				}
			}
			return item;
		}
	}
}
