/*
 * Wraps the vCard PHOTO element, which carries a TYPE text, image bytes as base64 in BINVAL, and
 * an external location in EXTVAL. LoadImage turns whichever is present into a Bitmap, preferring
 * the embedded bytes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.VCardTemp {
	public class Photo : XmppElement {
        public const string TagName = "PHOTO";
        public Photo(XmppDocument doc)
            : base("PHOTO", "vcard-temp", doc) {
        }
		public string Type {
			get {
				return this.GetChildNodeInnerText("TYPE", "vcard-temp");
			}
			set {
				this.SetChildNodeInnerText("TYPE", "vcard-temp", value);
			}
		}
		public byte[] ImageBinary {
			get {
				string binvalBase64 = this.GetChildNodeInnerText("BINVAL", "vcard-temp");
				if ( binvalBase64 == null ) {
					return null;
				}
				// Throws FormatException if the BINVAL text is not valid base64.
				return Convert.FromBase64String(binvalBase64);
			}
			set {
				// Null is passed through to clear BINVAL, while any array, even an empty one, is
				// stored as base64.
				if ( value != null ) {
					this.SetChildNodeInnerText("BINVAL", "vcard-temp", Convert.ToBase64String(value));
				} else {
					this.SetChildNodeInnerText("BINVAL", "vcard-temp", null);
				}
			}
		}
		public string ImageUrl {
			get {
				return this.GetChildNodeInnerText("EXTVAL", "vcard-temp");
			}
			set {
				this.SetChildNodeInnerText("EXTVAL", "vcard-temp", value);
			}
		}
		public Image LoadImage() {
			byte[] bin = this.ImageBinary;
			if ( bin != null ) {
				return new Bitmap(new MemoryStream(bin, 0, bin.Length));
			} else if ( this.ImageUrl != null ) {
				Uri uri;
				// Only absolute http or https URLs are fetched; any other URL, or neither child
				// present, yields null.
				if ( Uri.TryCreate(this.ImageUrl, UriKind.Absolute, out uri)
					&& (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) ) {
					return new Bitmap(WebRequest.Create(uri).GetResponse().GetResponseStream());
				}
			}
			return null;
		}
	}
}
