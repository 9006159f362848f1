/*
 * Wraps an x element in jabber:iq:oob carrying the same url and desc text children as the oob
 * query.
 */
namespace Prirador.Sharepoint.Activities.Net.Xmpp.IqOob
{
	public class XOob : XmppElement
	{
		public const string TagName = "x";

		public XOob(XmppDocument doc)
			: base("x", "jabber:iq:oob", doc)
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
