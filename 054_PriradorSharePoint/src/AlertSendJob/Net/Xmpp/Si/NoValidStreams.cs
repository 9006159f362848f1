/*
 * Builds the stream-initiation no-valid-streams element in the SI protocol namespace; it has no
 * members beyond construction.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.Si {
	public class NoValidStreams : XmppElement
    {
        public const string TagName = "no-valid-streams";
        public NoValidStreams(XmppDocument doc)
            : base("no-valid-streams", "http://jabber.org/protocol/si" , doc) {
        }
	}
}
