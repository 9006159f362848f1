/*
 * Wraps a vCard TEL element. NUMBER holds the number text, and thirteen empty marker children map
 * one-to-one to TelephoneType flags. Type builds the flags by scanning the markers. Its setter
 * rewrites or clears existing markers, then adds markers for requested flags that had none.
 * Location is a view over Type limited to the Home and Work bits.
 */
using System;
using System.Xml;
namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.VCardTemp {

	public class Telephone : XmppElement {
        public const string TagName = "TEL";
        public Telephone(XmppDocument doc)
            : base("TEL", "vcard-temp" , doc) {
        }
		public string Number {
			get {
				return this.GetChildNodeInnerText("NUMBER", "vcard-temp");
			}
			set {
				this.SetChildNodeInnerText("NUMBER", "vcard-temp", value);
			}
		}
		public TelephoneType Location {
			get {
				// Masks Type down to the Home and Work bits; for example, CELL and HOME markers
				// give Home.
				return this.Type & (TelephoneType.Home | TelephoneType.Work);
			}
			set {
				// Keeps every non-location bit and ORs in value. For example, Type Cell | Home
				// with value Work gives ((Cell | Home) & ~(Home | Work)) | Work = Cell | Work, so
				// HOME is cleared and WORK added. Bits outside Home and Work in value are not
				// masked off and pass into Type as well.
				this.Type = (this.Type & ~(TelephoneType.Home | TelephoneType.Work)) | value;
			}
		}
		public TelephoneType Type {
			get {
				// Starts from None, so a TEL with no markers reports None.
				TelephoneType ret = TelephoneType.None;
				foreach( XmlNode subNode in this.ChildNodes ) {
					// Only direct children in vcard-temp count. Each recognised name ORs in one
					// bit, so repeating a name leaves the result unchanged.
					if ( subNode.NamespaceURI == "vcard-temp" ) {
						switch ( subNode.Name ) {
							case "HOME":
								ret |= TelephoneType.Home;
								break;
							case "WORK":
								ret |= TelephoneType.Work;
								break;
							// The BDS child name is read into the Bbs flag; the setter uses the
							// same pairing in both of its passes.
							case "BDS":
								ret |= TelephoneType.Bbs;
								break;
							case "CELL":
								ret |= TelephoneType.Cell;
								break;
							case "FAX":
								ret |= TelephoneType.Fax;
								break;
							case "ISDN":
								ret |= TelephoneType.Isdn;
								break;
							case "MODEM":
								ret |= TelephoneType.Modem;
								break;
							case "MSG":
								ret |= TelephoneType.Msg;
								break;
							case "PAGER":
								ret |= TelephoneType.Pager;
								break;
							case "PCS":
								ret |= TelephoneType.Pcs;
								break;
							case "PREF":
								// Preference is carried as the Pref bit of Type rather than as a
								// separate property.
								ret |= TelephoneType.Pref;
								break;
							case "VIDEO":
								ret |= TelephoneType.Video;
								break;
							case "VOICE":
								ret |= TelephoneType.Voice;
								break;
							default:
								break;
						}
					}
				}
				return ret;
			}
			set {
				// Visits children from last to first, so changes to later children leave the
				// remaining indexes intact. For each known marker, the matching bit decides
				// whether it is rewritten as empty text or cleared with null. The bit is then
				// removed from value.
				for( int i = this.ChildNodes.Count - 1; i >= 0; i-- ) {
					XmlNode subNode = this.ChildNodes[i];
					if ( subNode.NamespaceURI == "vcard-temp" ) {
						switch ( subNode.Name ) {
							case "WORK":
								if ( (value & TelephoneType.Work) != 0 ) {
									this.SetChildNodeInnerText("WORK", "vcard-temp", string.Empty);
								} else {
									this.SetChildNodeInnerText("WORK", "vcard-temp", null);
								}
								// Removing the bit marks the flag as handled, so the final block
								// will not add another WORK marker. If a second WORK child is
								// visited later, it sees the bit already cleared and gets the
								// clearing call.
								value &= ~TelephoneType.Work;
								break;
							case "HOME":
								if ( (value & TelephoneType.Home) != 0 ) {
									this.SetChildNodeInnerText("HOME", "vcard-temp", string.Empty);
								} else {
									this.SetChildNodeInnerText("HOME", "vcard-temp", null);
								}
								value &= ~TelephoneType.Home;
								break;
							case "BDS":
								if ( (value & TelephoneType.Bbs) != 0 ) {
									this.SetChildNodeInnerText("BDS", "vcard-temp", string.Empty);
								} else {
									this.SetChildNodeInnerText("BDS", "vcard-temp", null);
								}
								value &= ~TelephoneType.Bbs;
								break;
							case "CELL":
								if ( (value & TelephoneType.Cell) != 0 ) {
									this.SetChildNodeInnerText("CELL", "vcard-temp", string.Empty);
								} else {
									this.SetChildNodeInnerText("CELL", "vcard-temp", null);
								}
								value &= ~TelephoneType.Cell;
								break;
							case "FAX":
								if ( (value & TelephoneType.Fax) != 0 ) {
									this.SetChildNodeInnerText("FAX", "vcard-temp", string.Empty);
								} else {
									this.SetChildNodeInnerText("FAX", "vcard-temp", null);
								}
								value &= ~TelephoneType.Fax;
								break;
							case "ISDN":
								if ( (value & TelephoneType.Isdn) != 0 ) {
									this.SetChildNodeInnerText("ISDN", "vcard-temp", string.Empty);
								} else {
									this.SetChildNodeInnerText("ISDN", "vcard-temp", null);
								}
								value &= ~TelephoneType.Isdn;
								break;
							case "MODEM":
								if ( (value & TelephoneType.Modem) != 0 ) {
									this.SetChildNodeInnerText("MODEM", "vcard-temp", string.Empty);
								} else {
									this.SetChildNodeInnerText("MODEM", "vcard-temp", null);
								}
								value &= ~TelephoneType.Modem;
								break;
							case "MSG":
								if ( (value & TelephoneType.Msg) != 0 ) {
									this.SetChildNodeInnerText("MSG", "vcard-temp", string.Empty);
								} else {
									this.SetChildNodeInnerText("MSG", "vcard-temp", null);
								}
								value &= ~TelephoneType.Msg;
								break;
							case "PAGER":
								if ( (value & TelephoneType.Pager) != 0 ) {
									this.SetChildNodeInnerText("PAGER", "vcard-temp", string.Empty);
								} else {
									this.SetChildNodeInnerText("PAGER", "vcard-temp", null);
								}
								value &= ~TelephoneType.Pager;
								break;
							case "PCS":
								if ( (value & TelephoneType.Pcs) != 0 ) {
									this.SetChildNodeInnerText("PCS", "vcard-temp", string.Empty);
								} else {
									this.SetChildNodeInnerText("PCS", "vcard-temp", null);
								}
								value &= ~TelephoneType.Pcs;
								break;
							case "PREF":
								if ( (value & TelephoneType.Pref) != 0 ) {
									this.SetChildNodeInnerText("PREF", "vcard-temp", string.Empty);
								} else {
									this.SetChildNodeInnerText("PREF", "vcard-temp", null);
								}
								value &= ~TelephoneType.Pref;
								break;
							case "VIDEO":
								if ( (value & TelephoneType.Video) != 0 ) {
									this.SetChildNodeInnerText("VIDEO", "vcard-temp", string.Empty);
								} else {
									this.SetChildNodeInnerText("VIDEO", "vcard-temp", null);
								}
								value &= ~TelephoneType.Video;
								break;
							case "VOICE":
								if ( (value & TelephoneType.Voice) != 0 ) {
									this.SetChildNodeInnerText("VOICE", "vcard-temp", string.Empty);
								} else {
									this.SetChildNodeInnerText("VOICE", "vcard-temp", null);
								}
								value &= ~TelephoneType.Voice;
								break;

							default:
								break;
						}
					}
				}
				// Adds markers only for flags still left in value, which are those with no
				// element. For example, with VOICE and CELL markers and a value of Voice | Fax,
				// the loop rewrites VOICE, clears CELL and leaves only Fax, so just a FAX marker
				// is written here.
				if ( (value & TelephoneType.Work) != 0 ) {
					this.SetChildNodeInnerText("WORK", "vcard-temp", string.Empty);
				}
				if ( (value & TelephoneType.Home) != 0 ) {
					this.SetChildNodeInnerText("HOME", "vcard-temp", string.Empty);
				}
				if ( (value & TelephoneType.Bbs) != 0 ) {
					// The Bbs flag is written under the BDS name, matching the getter, so it reads
					// back as Bbs.
					this.SetChildNodeInnerText("BDS", "vcard-temp", string.Empty);
				}
				if ( (value & TelephoneType.Cell) != 0 ) {
					this.SetChildNodeInnerText("CELL", "vcard-temp", string.Empty);
				}
				if ( (value & TelephoneType.Fax) != 0 ) {
					this.SetChildNodeInnerText("FAX", "vcard-temp", string.Empty);
				}
				if ( (value & TelephoneType.Isdn) != 0 ) {
					this.SetChildNodeInnerText("ISDN", "vcard-temp", string.Empty);
				}
				if ( (value & TelephoneType.Modem) != 0 ) {
					this.SetChildNodeInnerText("MODEM", "vcard-temp", string.Empty);
				}
				if ( (value & TelephoneType.Msg) != 0 ) {
					this.SetChildNodeInnerText("MSG", "vcard-temp", string.Empty);
				}
				if ( (value & TelephoneType.Pager) != 0 ) {
					this.SetChildNodeInnerText("PAGER", "vcard-temp", string.Empty);
				}
				if ( (value & TelephoneType.Pcs) != 0 ) {
					this.SetChildNodeInnerText("PCS", "vcard-temp", string.Empty);
				}
				if ( (value & TelephoneType.Pref) != 0 ) {
					this.SetChildNodeInnerText("PREF", "vcard-temp", string.Empty);
				}
				if ( (value & TelephoneType.Video) != 0 ) {
					this.SetChildNodeInnerText("VIDEO", "vcard-temp", string.Empty);
				}
				if ( (value & TelephoneType.Voice) != 0 ) {
					this.SetChildNodeInnerText("VOICE", "vcard-temp", string.Empty);
				}
			}
		}
	}
}
