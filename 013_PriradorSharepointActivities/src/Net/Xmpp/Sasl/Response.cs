/*
 * SASL 'response' element whose payload is handled by the Base64 helpers of the base class.
 */
namespace Prirador.Sharepoint.Activities.Net.Xmpp.Sasl {

  public class Response : BaseSaslElement {

    public const string TagName = "response";

    public Response(XmppDocument document)
      : base(TagName, "urn:ietf:params:xml:ns:xmpp-sasl", document) {
    }
  }
}
