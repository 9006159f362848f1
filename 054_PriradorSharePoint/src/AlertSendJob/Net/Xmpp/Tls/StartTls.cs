/*
 * Wraps the starttls element and exposes whether it holds a required child in the TLS namespace.
 * Both accessors register that namespace under the prefix tls. This way the XPath query matches by
 * namespace, whatever prefix the document itself uses.
 */
using System.Xml;
namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.Tls {
	public class StartTls : XmppElement {
        public const string TagName = "starttls";
        public StartTls(XmppDocument doc)
            : base("starttls", "urn:ietf:params:xml:ns:xmpp-tls", doc) {
        }
		public bool Required {
			get {
				// "tls:required" selects only direct children, and only the first match is
				// returned.
				XmlNamespaceManager nsMgr = new XmlNamespaceManager(this.OwnerDocument.NameTable);
				nsMgr.AddNamespace("tls", "urn:ietf:params:xml:ns:xmpp-tls");
				XmlNode requiredNode = this.SelectSingleNode("tls:required", nsMgr);
				return requiredNode != null;
			}
			set {
				XmlNamespaceManager nsMgr = new XmlNamespaceManager(this.OwnerDocument.NameTable);
				nsMgr.AddNamespace("tls", "urn:ietf:params:xml:ns:xmpp-tls");
				XmlNode requiredNode = this.SelectSingleNode("tls:required", nsMgr);
				// Setting is idempotent: a child is appended only when none exists, and only the
				// first match found is removed.
				if ( value ) {
					if ( requiredNode == null ) {
						requiredNode = this.OwnerDocument.CreateElement("required", "urn:ietf:params:xml:ns:xmpp-tls");
						this.AppendChild(requiredNode);
					}
				} else {
					if ( requiredNode != null ) {
						this.RemoveChild(requiredNode);
					}
				}
			}
		}

	}
}
