/*
 * Builds the stream-initiation bad-profile element in the SI protocol namespace, with no other
 * members.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.Si {
	public class BadProfile : XmppElement {
        public const string TagName = "bad-profile";
        public BadProfile(XmppDocument doc)
            : base("bad-profile", "http://jabber.org/protocol/si" , doc) {
        }
	}
}
