/*
 * Wraps the vCard N element, reading and writing the family, given and middle name parts as the
 * text of FAMILY, GIVEN and MIDDLE children in the vcard-temp namespace.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.VCardTemp {
	public class Name : XmppElement {
        public const string TagName = "N";
        public Name(XmppDocument doc)
            : base("N", "vcard-temp" , doc) {
        }
		public string Family {
			get {
				return this.GetChildNodeInnerText("FAMILY", "vcard-temp");
			}
			set {
				this.SetChildNodeInnerText("FAMILY", "vcard-temp", value);
			}
		}
		public string Given {
			get {
				return this.GetChildNodeInnerText("GIVEN", "vcard-temp" );
			}
			set {
				this.SetChildNodeInnerText("GIVEN", "vcard-temp", value);
			}
		}
		public string Middle {
			get {
				return this.GetChildNodeInnerText("MIDDLE", "vcard-temp");
			}
			set {
				this.SetChildNodeInnerText("MIDDLE", "vcard-temp", value);
			}
		}
	}
}
