/*
 * SASL 'success' element in the SASL namespace that adds nothing to XmppElement.
 */
namespace Prirador.Sharepoint.Activities.Net.Xmpp.Sasl {

  public class Success : XmppElement {

    public const string TagName = "success";

    public Success(XmppDocument document)
      : base(TagName, "urn:ietf:params:xml:ns:xmpp-sasl", document) {
    }
  }
}
