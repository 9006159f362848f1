/*
 * Wraps a vCard EMAIL element. The kinds WORK, HOME, INTERNET and X400 are empty marker children
 * mapped to EmailType flags. PREF marks the preferred address, and USERID holds the address text.
 * The Type getter scans the markers, and its setter updates existing ones before adding missing
 * ones.
 */
using System;
using System.Xml;
namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.VCardTemp {
	public class EMail : XmppElement {
        public const string TagName = "EMAIL";
        public EMail(XmppDocument doc)
            : base("EMAIL", "vcard-temp", doc) {
        }
		public EmailType Type {
			get {
				EmailType ret = EmailType.None;
				// Children outside the vcard-temp namespace, or with other names, are skipped, so
				// only the four marker names affect the result.
				foreach( XmlNode subNode in this.ChildNodes ) {
					if ( subNode.NamespaceURI == "vcard-temp" ) {
						switch ( subNode.Name ) {
							case "WORK":
								ret |= EmailType.Work;
								break;
							case "HOME":
								ret |= EmailType.Home;
								break;
							case "INTERNET":
								ret |= EmailType.Internet;
								break;
							case "X400":
								ret |= EmailType.X400;
								break;
							default:
								break;
						}
					}
				}
				return ret;
			}
			set {
				// Iterates backwards over the children. Each known marker is rewritten as empty
				// text or cleared with null according to value, and its bit is then removed from
				// value to mark it handled.
				for( int i = this.ChildNodes.Count - 1; i >= 0; i-- ) {
					XmlNode subNode = this.ChildNodes[i];
					if ( subNode.NamespaceURI == "vcard-temp" ) {
						switch ( subNode.Name ) {
							case "WORK":
								if ( (value & EmailType.Work) != 0 ) {
									this.SetChildNodeInnerText("WORK", "vcard-temp", string.Empty);
								} else {
									this.SetChildNodeInnerText("WORK", "vcard-temp", null);
								}
								value &= ~EmailType.Work;
								break;
							case "HOME":
								if ( (value & EmailType.Home) != 0 ) {
									this.SetChildNodeInnerText("HOME", "vcard-temp", string.Empty);
								} else {
									this.SetChildNodeInnerText("HOME", "vcard-temp", null);
								}
								value &= ~EmailType.Home;
								break;
							case "INTERNET":
								if ( (value & EmailType.Internet) != 0 ) {
									this.SetChildNodeInnerText("INTERNET", "vcard-temp", string.Empty);
								} else {
									this.SetChildNodeInnerText("INTERNET", "vcard-temp", null);
								}
								value &= ~EmailType.Internet;
								break;
							case "X400":
								if ( (value & EmailType.X400) != 0 ) {
									this.SetChildNodeInnerText("X400", "vcard-temp", string.Empty);
								} else {
									this.SetChildNodeInnerText("X400", "vcard-temp", null);
								}
								value &= ~EmailType.X400;
								break;
							default:
								break;
						}
					}
				}
				// Only flags without an existing marker remain here. For example, with an existing
				// HOME and a value of Internet | Home, the loop rewrites HOME and leaves Internet,
				// so only an INTERNET marker is added.
				if ( (value & EmailType.Work) != 0 ) {
					this.SetChildNodeInnerText("WORK", "vcard-temp", string.Empty);
				}
				if ( (value & EmailType.Home) != 0 ) {
					this.SetChildNodeInnerText("HOME", "vcard-temp", string.Empty);
				}
				if ( (value & EmailType.Internet) != 0 ) {
					this.SetChildNodeInnerText("INTERNET", "vcard-temp", string.Empty);
				}
				if ( (value & EmailType.X400) != 0 ) {
					this.SetChildNodeInnerText("X400", "vcard-temp", string.Empty);
				}
			}
		}
		
		public bool IsPrefered {
			get {
				// Preference is set by writing empty text and cleared by passing null; any
				// non-null text reads as true.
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
		
		public string UserId {
			get {
				return this.GetChildNodeInnerText("USERID", "vcard-temp");
			}
			set {
				this.SetChildNodeInnerText("USERID", "vcard-temp", value);
			}
		}
	}
}
