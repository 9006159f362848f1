/*
 * Wraps the vCard ORG element; the organization name and unit are the text of ORGNAME and ORGUNIT
 * children in the vcard-temp namespace.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.VCardTemp {
	public class Organization : XmppElement {
        public const string TagName = "ORG";
        public Organization(XmppDocument doc)
            : base("ORG", "vcard-temp", doc) {
        }
		public string OrganizationName {
			get {
				return this.GetChildNodeInnerText("ORGNAME", "vcard-temp");
			}
			set {
				this.SetChildNodeInnerText("ORGNAME", "vcard-temp", value);
			}
		}
		public string OrganizationUnit {
			get {
				return this.GetChildNodeInnerText("ORGUNIT", "vcard-temp");
			}
			set {
				this.SetChildNodeInnerText("ORGUNIT", "vcard-temp", value);
			}
		}
	}
}
