/*
 * TLS 'failure' element in the xmpp-tls namespace, with no properties of its own.
 */
namespace Prirador.Sharepoint.Activities.Net.Xmpp.Tls {

  public class Failure : XmppElement {

    public Failure(XmppDocument document)
      : base("failure", "urn:ietf:params:xml:ns:xmpp-tls", document) {
    }
  }
}
