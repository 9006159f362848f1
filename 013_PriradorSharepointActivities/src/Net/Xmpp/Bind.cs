/*
 * Wraps a bind element in the xmpp-bind namespace.
 */
namespace Prirador.Sharepoint.Activities.Net.Xmpp
{
	public class Bind : XmppElement
	{
		public const string TagName = "bind";

		public Bind(XmppDocument doc)
			: base("bind", "urn:ietf:params:xml:ns:xmpp-bind", doc)
		{
		}

		/// <summary>
		/// Resource and Jid read and write the inner text of child elements that share the
		/// element's own namespace, so a child in another namespace is not matched.
		/// </summary>
		public string Resource
		{
			get { return GetChildNodeInnerText("resource", "urn:ietf:params:xml:ns:xmpp-bind"); }
			set { SetChildNodeInnerText("resource", "urn:ietf:params:xml:ns:xmpp-bind", value); }
		}

		public string Jid
		{
			get { return GetChildNodeInnerText("jid", "urn:ietf:params:xml:ns:xmpp-bind"); }
			set { SetChildNodeInnerText("jid", "urn:ietf:params:xml:ns:xmpp-bind", value); }
		}
	}
}
