/*
 * Roster group element; AddGroup stores the group name as its inner text.
 */
namespace Prirador.Sharepoint.Activities.Net.Xmpp.IqRoster
{
	public class Group : XmppElement
	{
		public const string TagName = "group";

		public Group(XmppDocument doc)
			: base("group", "jabber:iq:roster", doc)
		{
		}
	}
}
