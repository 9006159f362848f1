/*
 * Wraps the SI file-transfer file element. Name, size, hash and date live in attributes, the
 * description lives in a desc child, and the optional range lives in a range child. Size and Date
 * convert between typed values and attribute text.
 */
using System;
namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.SiFileTransfer {
	public class File : XmppElement {
        public const string TagName = "file";
        public File(XmppDocument doc)
            : base("file" ,"http://jabber.org/protocol/si/profile/file-transfer" ,doc) {
        }
		public string FileName {
			get {
				return this.GetAttribute("name");
			}
			set {
				this.SetAttribute("name", value);
			}
		}
		/// <summary>
		/// A missing size attribute makes the getter throw.
		/// </summary>
		public long Size {
			get {
				return long.Parse(this.GetAttribute("size"));
			}
			set {
				// Negative sizes are rejected before anything is written, so the attribute keeps
				// its previous value.
				if ( value < 0 ) {
					throw new ArgumentOutOfRangeException("size");
				}
				this.SetAttribute("size", value.ToString());
			}
		}
		
		public string Hash {
			get {
				return this.GetAttribute("hash");
			}
			set {
				this.SetAttribute("hash", value);
			}
		}
		public DateTime Date {
			get {
				return DateTime.Parse(this.GetAttribute("date"));
			}
			set {
				// The "s" pattern writes a sortable date and time with no time zone, so
				// DateTime.Parse reads it back with an unspecified kind.
				this.SetAttribute("date", value.ToString("s"));
			}
		}
		
		public string Description {
			get {
				return this.GetChildNodeInnerText("desc", "http://jabber.org/protocol/si/profile/file-transfer");
			}
			set {
				this.SetChildNodeInnerText("desc", "http://jabber.org/protocol/si/profile/file-transfer", value);
			}
		}
		
		public Range Range {
			get {
				// A null result stays null through the cast, while a node of another type throws
				// InvalidCastException.
				return (Range)SelectChildNode("range", "http://jabber.org/protocol/si/profile/file-transfer");
			}
		}
	}
}
