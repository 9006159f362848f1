/*
 * SASL 'mechanism' element that holds one mechanism name as its inner text inside a mechanisms
 * list.
 */
namespace Prirador.Sharepoint.Activities.Net.Xmpp.Sasl {

  public class Mechanism : XmppElement {

    public const string TagName = "mechanism";

    public Mechanism(XmppDocument document)
      : base(TagName, "urn:ietf:params:xml:ns:xmpp-sasl", document) {
    }
  }
}
