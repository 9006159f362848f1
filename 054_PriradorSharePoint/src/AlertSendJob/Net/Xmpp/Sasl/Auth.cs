/*
 * Builds the SASL auth element and exposes its mechanism attribute as a string; base64 handling of
 * the payload comes from BaseSaslElement.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.Sasl {
	public class Auth : BaseSaslElement {
        public const string TagName = "auth";
        public Auth(XmppDocument doc)
            : base("auth", "urn:ietf:params:xml:ns:xmpp-sasl" , doc) {
        }
		public string Mechanism {
			get {
				return this.GetAttribute("mechanism");
			}
			set {
				this.SetAttribute("mechanism", value);
			}
		}
	}
}
