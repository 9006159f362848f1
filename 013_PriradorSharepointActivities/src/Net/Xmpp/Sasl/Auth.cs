/*
 * SASL 'auth' element whose mechanism attribute names the chosen mechanism. As a BaseSaslElement
 * it can also hold Base64 data as its inner text.
 */
namespace Prirador.Sharepoint.Activities.Net.Xmpp.Sasl {

  public class Auth : BaseSaslElement {

    public const string TagName = "auth";

    public Auth(XmppDocument document)
      : base(TagName, "urn:ietf:params:xml:ns:xmpp-sasl", document) {
    }

    public string Mechanism {
      get { return GetAttribute("mechanism"); }
      set { SetAttribute("mechanism", value); }
    }
  }
}
