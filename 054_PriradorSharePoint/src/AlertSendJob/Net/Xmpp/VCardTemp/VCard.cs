/*
 * Wraps the vCard root element in the vcard-temp namespace. Simple text fields map to same-named
 * children through the base class helpers, and Birthday converts between DateTime and BDAY text.
 * NameInfo, Organization and Photo return typed child elements. Telephones, Addresses and EMails
 * gather every child of the matching class into an array.
 */
using System;
using System.Collections;
using System.Xml;
namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.VCardTemp {
	public class VCard : XmppElement {
        public const string TagName = "vCard";
        public VCard(XmppDocument doc)
            : base("vCard", "vcard-temp", doc) {
        }
		public string JabberId {
			get {
				return this.GetChildNodeInnerText("JABBERID", "vcard-temp");
			}
			set {
				this.SetChildNodeInnerText("JABBERID", "vcard-temp", value);
			}
		}
		
		public string FullName {
			get {
				return this.GetChildNodeInnerText("FN", "vcard-temp");
			}
			set {
				this.SetChildNodeInnerText("FN", "vcard-temp", value);
			}
		}
		
		public Name NameInfo {
			get {
				// A null result stays null through the cast, while a node of another type throws
				// InvalidCastException.
				return (Name)SelectChildNode("N", "vcard-temp");
			}
		}
		
		public string NickName {
			get {
				return this.GetChildNodeInnerText("NICKNAME", "vcard-temp");
			}
			set {
				this.SetChildNodeInnerText("NICKNAME", "vcard-temp", value);
			}
		}
		
		public string Url {
			get {
				return this.GetChildNodeInnerText("URL", "vcard-temp");
			}
			set {
				this.SetChildNodeInnerText("URL", "vcard-temp", value);
			}
		}
		
		public DateTime Birthday {
			get {
				string text = this.GetChildNodeInnerText("BDAY", "vcard-temp");
				// A missing BDAY maps to DateTime.MinValue, and setting MinValue clears the child,
				// so MinValue stands for no birthday in both directions.
				if ( text == null ) {
					return DateTime.MinValue;
				}
				// DateTime.Parse throws FormatException for text it cannot read.
				return DateTime.Parse(text);
			}
			set {
				if ( value == DateTime.MinValue ) {
					this.SetChildNodeInnerText("BDAY", "vcard-temp", null);
				} else {
					// Only the date part is written, so any time of day is lost and the value
					// reads back at midnight.
					this.SetChildNodeInnerText("BDAY", "vcard-temp", value.ToString("yyyy-MM-dd"));
				}
			}
		}
		
		public Organization Organization {
			get {
				return (Organization)SelectChildNode("ORG", "vcard-temp");
			}
		}
		
		public string Title {
			get {
				return this.GetChildNodeInnerText("TITLE", "vcard-temp");
			}
			set {
				this.SetChildNodeInnerText("TITLE", "vcard-temp", value);
			}
		}
		
		public string Role {
			get {
				return this.GetChildNodeInnerText("ROLE", "vcard-temp");
			}
			set {
				this.SetChildNodeInnerText("ROLE", "vcard-temp", value);
			}
		}

		public Telephone[] Telephones {
			get {
				// Matches by runtime type, so only children created as Telephone instances are
				// returned. Order follows the document, and no matches give an empty array. The
				// capacity of five only sets the list's starting size.
				ArrayList telephones = new ArrayList(5);
				foreach( XmlNode node in this.ChildNodes ) {
					if ( node is Telephone ) {
						telephones.Add(node);
					}
				}
				return telephones.ToArray(typeof(Telephone)) as Telephone[];
			}
		}
		public Address[] Addresses {
			get {
				ArrayList addresses = new ArrayList(5);
				foreach( XmlNode node in this.ChildNodes ) {
					if ( node is Address ) {
						addresses.Add(node);
					}
				}
				return addresses.ToArray(typeof(Address)) as Address[];
			}
		}
		public EMail[] EMails {
			get {
				ArrayList emails = new ArrayList(5);
				foreach( XmlNode node in this.ChildNodes ) {
					if ( node is EMail ) {
						emails.Add(node);
					}
				}
				return emails.ToArray(typeof(EMail)) as EMail[];
			}
		}
		public string Description {
			get {
				return this.GetChildNodeInnerText("DESC", "vcard-temp");
			}
			set {
				this.SetChildNodeInnerText("DESC", "vcard-temp", value);
			}
		}
		
		public string Gender {
			get {
				return this.GetChildNodeInnerText("GENDER", "vcard-temp");
			}
			set {
				this.SetChildNodeInnerText("GENDER", "vcard-temp", value);
			}
		}
		
		
		public Photo Photo {
			get {
				return (Photo)SelectChildNode("PHOTO", "vcard-temp");
			}
		}
	}
}
