/*
 * TLS 'proceed' element in the xmpp-tls namespace, with no properties of its own.
 */
namespace Prirador.Sharepoint.Activities.Net.Xmpp.Tls {

  public class Proceed : XmppElement {

    public Proceed(XmppDocument document)
      : base("proceed", "urn:ietf:params:xml:ns:xmpp-tls", document) {
    }
  }
}
