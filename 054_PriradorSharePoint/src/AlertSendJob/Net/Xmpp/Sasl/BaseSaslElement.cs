/*
 * Adds base64 handling of inner text to SASL elements. Base64InnerText converts between a plain
 * string, encoded as UTF-8, and the base64 text stored in the element. InnerTextIsBase64 reports
 * whether that text decodes.
 */
using System;
using System.Text;
namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.Sasl
{
	public abstract class BaseSaslElement: XmppElement {
        protected BaseSaslElement(string localName, string namespaceURI, XmppDocument doc)
            : base(localName, namespaceURI, doc) {
        }
		public string Base64InnerText
		{
			get {
				// Throws FormatException when the text is not valid base64, so check
				// InnerTextIsBase64 first.
				byte[] bin = Convert.FromBase64String(this.InnerText);
				return Encoding.UTF8.GetString(bin, 0, bin.Length);
			}
			set {
				// For example, "abc" is stored as "YWJj".
				byte[] bin = Encoding.UTF8.GetBytes(value);
				this.InnerText = Convert.ToBase64String(bin, 0, bin.Length);
			}
		}
		public bool InnerTextIsBase64 {
			get {
				try {
					// Empty inner text decodes to zero bytes, so it counts as base64.
					Convert.FromBase64String(this.InnerText);
					return true;
				} catch {
					return false;
				}
			}
		}
	}
}
