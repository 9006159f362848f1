namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.Tls {
	/// <summary>
	/// Server reply allowing the TLS handshake to start.
	/// </summary>
	public class Proceed : XmppElement {
		/** \brief Initializes a new instance of the Proceed class
		  * with the specified XmppDocument.*/
		public Proceed(XmppDocument doc)
			:base("proceed", "urn:ietf:params:xml:ns:xmpp-tls", doc) {
		}
	}
}
