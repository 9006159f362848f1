/*
 * 'no-valid-streams' element in the stream initiation namespace, with no properties of its own.
 */
namespace Prirador.Sharepoint.Activities.Net.Xmpp.Si {

  public class NoValidStreams : XmppElement {

    public const string TagName = "no-valid-streams";

    public NoValidStreams(XmppDocument document)
      : base(TagName, "http://jabber.org/protocol/si", document) {
    }
  }
}
