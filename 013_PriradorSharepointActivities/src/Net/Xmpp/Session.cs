/*
 * Builds the 'session' element in the xmpp-session namespace, with no properties of its own.
 */
namespace Prirador.Sharepoint.Activities.Net.Xmpp {

  public class Session : XmppElement {

    public const string TagName = "session";

    public Session(XmppDocument document)
      : base(TagName, "urn:ietf:params:xml:ns:xmpp-session", document) { }
  }
}
