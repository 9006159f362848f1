/*
 * Wraps a jabber:iq:oob query whose url and desc children hold text; Description maps to desc.
 */
namespace Prirador.Sharepoint.Activities.Net.Xmpp.IqOob
{
	public class Query : XmppElement
	{
		public const string TagName = "query";

		public Query(XmppDocument doc)
			: base("query", "jabber:iq:oob", doc)
		{
		}

		public string Url
		{
			get { return GetChildNodeInnerText("url", "jabber:iq:oob"); }
			set { SetChildNodeInnerText("url", "jabber:iq:oob", value); }
		}

		public string Description
		{
			get { return GetChildNodeInnerText("desc", "jabber:iq:oob"); }
			set { SetChildNodeInnerText("desc", "jabber:iq:oob", value); }
		}
	}
}
