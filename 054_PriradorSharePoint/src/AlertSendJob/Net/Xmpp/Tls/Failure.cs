/*
 * Builds the failure element in the XMPP TLS namespace; it has no other members.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.Tls {
	public class Failure : XmppElement {
        public Failure(XmppDocument doc)
            : base("failure", "urn:ietf:params:xml:ns:xmpp-tls", doc) {
        }
	}
}
