/*
 * SASL 'challenge' element whose payload is read through the Base64 helpers of the base class.
 */
namespace Prirador.Sharepoint.Activities.Net.Xmpp.Sasl {

  public class Challenge : BaseSaslElement {

    public const string TagName = "challenge";

    public Challenge(XmppDocument document)
      : base(TagName, "urn:ietf:params:xml:ns:xmpp-sasl", document) {
    }
  }
}
