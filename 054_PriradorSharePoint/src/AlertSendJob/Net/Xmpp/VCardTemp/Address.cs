/*
 * Wraps a vCard ADR element. The address kind is stored as empty WORK and HOME marker children,
 * and preference as a PREF marker. The text fields are children in the vcard-temp namespace,
 * handled through GetChildNodeInnerText and SetChildNodeInnerText. Type builds flags by scanning
 * the markers, and its setter reconciles them with a requested value.
 */
using System;
using System.Xml;
namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.VCardTemp {
	public class Address : XmppElement {
        public const string TagName = "ADR";
        public Address(XmppDocument doc)
            : base("ADR", "vcard-temp", doc) {
        }
		public AddressType Type {
			get {
				AddressType ret = AddressType.None;
				// Only direct children in the vcard-temp namespace count, and others are skipped.
				// With both WORK and HOME present the result is Work | Home.
				foreach( XmlNode subNode in this.ChildNodes ) {
					if ( subNode.NamespaceURI == "vcard-temp" ) {
						switch ( subNode.Name ) {
							case "WORK":
								ret |= AddressType.Work;
								break;
							case "HOME":
								ret |= AddressType.Home;
								break;
							default:
								break;
						}
					}
				}
				return ret;
			}
			set {
				// Walks from the last child down, so changes to later children do not shift the
				// indexes still to visit. Each matched marker is written as empty text or cleared
				// with null. Its bit is then removed from value, so the final step adds only
				// markers that had no element yet.
				for( int i = this.ChildNodes.Count - 1; i >= 0; i-- ) {
					XmlNode subNode = this.ChildNodes[i];
					if ( subNode.NamespaceURI == "vcard-temp" ) {
						switch ( subNode.Name ) {
							case "WORK":
								if ( (value & AddressType.Work) != 0 ) {
									this.SetChildNodeInnerText("WORK", "vcard-temp", string.Empty);
								} else {
									this.SetChildNodeInnerText("WORK", "vcard-temp", null);
								}
								value &= ~AddressType.Work;
								break;
							case "HOME":
								if ( (value & AddressType.Home) != 0 ) {
									this.SetChildNodeInnerText("HOME", "vcard-temp", string.Empty);
								} else {
									this.SetChildNodeInnerText("HOME", "vcard-temp", null);
								}
								value &= ~AddressType.Home;
								break;
							default:
								break;
						}
					}
				}
				// For example, with only a WORK child and a value of Home, the loop clears WORK
				// and leaves Home. This check is then skipped, and the next one writes a HOME
				// marker.
				if ( (value & AddressType.Work) != 0 ) {
					this.SetChildNodeInnerText("WORK", "vcard-temp", string.Empty);
				}
				if ( (value & AddressType.Home) != 0 ) {
					this.SetChildNodeInnerText("HOME", "vcard-temp", string.Empty);
				}
			}
		}
		public AddressType Location {
			get {
				// Type only ever reports Home and Work, so this getter equals Type and the setter
				// stores value unchanged.
				return this.Type & (AddressType.Home | AddressType.Work);
			}
			set {
				this.Type = (this.Type & ~(AddressType.Home | AddressType.Work)) | value;
			}
		}
		
		public bool IsPrefered {
			get {
				// The flag is set by writing empty text and cleared by passing null; any non-null
				// text counts as set.
				return this.GetChildNodeInnerText("PREF", "vcard-temp") != null;
			}
			set {
				if ( value ) {
					this.SetChildNodeInnerText("PREF", "vcard-temp", string.Empty);
				} else {
					this.SetChildNodeInnerText("PREF", "vcard-temp", null);
				}
			}
		}
		
		/** \brief zero or more lines of the appropriately formatted
		  * extended street address of the entity*/
		public string ExtraAddress {
			get {
				return this.GetChildNodeInnerText("EXTADR", "vcard-temp");
			}
			set {
				this.SetChildNodeInnerText("EXTADR", "vcard-temp", value);
			}
		}
		
		/** \brief Street address of the entity*/
		public string Street {
			get {
				return this.GetChildNodeInnerText("STREET", "vcard-temp");
			}
			set {
				this.SetChildNodeInnerText("STREET", "vcard-temp", value);
			}
		}
		
		/** \brief Locality name of this entity*/
		public string Locality {
			get {
				return this.GetChildNodeInnerText("LOCALITY", "vcard-temp");
			}
			set {
				this.SetChildNodeInnerText("LOCALITY", "vcard-temp", value);
			}
		}

		/** \brief Geographic region of the entity*/
		public string Region {
			get {
				return this.GetChildNodeInnerText("REGION", "vcard-temp");
			}
			set {
				this.SetChildNodeInnerText("REGION", "vcard-temp", value);
			}
		}
		
		/** \brief Postal code of the entity*/
		public string PostalCode {
			get {
				return this.GetChildNodeInnerText("PCODE", "vcard-temp");
			}
			set {
				this.SetChildNodeInnerText("PCODE", "vcard-temp", value);
			}
		}
		
		/** \brief Country code of the entity*/
		public string Country {
			get {
				return this.GetChildNodeInnerText("CTRY", "vcard-temp");
			}
			set {
				this.SetChildNodeInnerText("CTRY", "vcard-temp", value);
			}
		}
	}
}
