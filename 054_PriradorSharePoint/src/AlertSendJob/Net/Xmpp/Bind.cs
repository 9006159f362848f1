using Prirador.SharePoint.AlertSendJob.Net.Xmpp;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp {
	/// <summary>
	/// Resource and Jid are stored as child elements in the bind namespace, not as attributes of
	/// this element.
	/// </summary>
	public class Bind : XmppElement
	{
		/// <summary>
		/// The local name of the XML element as defined by this class.
		/// </summary>
		public const string TagName = "bind";

		public Bind( XmppDocument doc )
			: base( TagName, "urn:ietf:params:xml:ns:xmpp-bind", doc ) {}

		public string Resource
		{
			get { return GetChildNodeInnerText( "resource", "urn:ietf:params:xml:ns:xmpp-bind" ); }
			set { SetChildNodeInnerText( "resource", "urn:ietf:params:xml:ns:xmpp-bind", value ); }
		}

		public string Jid
		{
			get { return GetChildNodeInnerText( "jid", "urn:ietf:params:xml:ns:xmpp-bind" ); }
			set { SetChildNodeInnerText( "jid", "urn:ietf:params:xml:ns:xmpp-bind", value ); }
		}
	} // end class Bind
} // namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
