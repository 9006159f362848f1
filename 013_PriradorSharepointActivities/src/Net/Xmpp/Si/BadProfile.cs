/*
 * 'bad-profile' element in the stream initiation namespace, with no properties of its own.
 */
namespace Prirador.Sharepoint.Activities.Net.Xmpp.Si {

  public class BadProfile : XmppElement {

    public const string TagName = "bad-profile";

    public BadProfile(XmppDocument document)
      : base(TagName, "http://jabber.org/protocol/si", document) {
    }
  }
}
