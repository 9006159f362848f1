/*
 * SASL 'abort' element in the SASL namespace that adds no properties to XmppElement.
 */
namespace Prirador.Sharepoint.Activities.Net.Xmpp.Sasl {

  public class Abort : XmppElement {

    public const string TagName = "abort";

    public Abort(XmppDocument document)
      : base(TagName, "urn:ietf:params:xml:ns:xmpp-sasl", document) {
    }
  }
}
