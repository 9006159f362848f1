/*
 * Wraps the stream-initiation si element. Its id, mime-type and profile attributes are exposed as
 * string properties, each read and written directly through GetAttribute and SetAttribute.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.Si {
	public class Si : XmppElement
    {
        public const string TagName = "si";
        public Si(XmppDocument doc)
            : base("si", "http://jabber.org/protocol/si" , doc) {
        }
		public string Id {
			get {
				return this.GetAttribute("id");
			}
			set {
				this.SetAttribute("id", value);
			}
		}
		public string MimeType {
			get {
				return this.GetAttribute("mime-type");
			}
			set {
				this.SetAttribute("mime-type", value);
			}
		}
		public string Profile {
			get {
				return this.GetAttribute("profile");
			}
			set {
				this.SetAttribute("profile", value);
			}
		}
	}
}
