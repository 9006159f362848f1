/*
 * Builds the SASL abort element in the XMPP SASL namespace; it adds no members beyond its tag
 * name.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.Sasl {
	public class Abort : XmppElement {
		public const string TagName = "abort";
		public Abort(XmppDocument doc)
			: base("abort", "urn:ietf:params:xml:ns:xmpp-sasl", doc) {
		}
	}
}
