/*
 * Wraps the SI file-transfer range element, storing offset and length as numeric attributes. The
 * getters use long.Parse, so absent or non-numeric text throws. The setters throw
 * ArgumentOutOfRangeException on negative values before writing anything.
 */
using System;
namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.SiFileTransfer {
	public class Range : XmppElement
    {
        public const string TagName = "range";
        public Range(XmppDocument doc)
            : base("range", "http://jabber.org/protocol/si/profile/file-transfer" , doc) {
        }
		public long Offset {
			get {
				return long.Parse(this.GetAttribute("offset"));
			}
			set {
				if ( value < 0 ) {
					throw new ArgumentOutOfRangeException("offset");
				}
				this.SetAttribute("offset", value.ToString());
			}
		}
		public long Length {
			get {
				return long.Parse(this.GetAttribute("length"));
			}
			set {
				if ( value < 0 ) {
					throw new ArgumentOutOfRangeException("length");
				}
				this.SetAttribute("length", value.ToString());
			}
		}
	}
}
