/*
 * Exception for a malformed XMPP address that carries the JidMalformed stanza error condition. Its
 * message is built by string.Format from a '{0}' pattern and the offending text.
 */
namespace Prirador.Sharepoint.Activities.Net.Xmpp {

  public class JidMalformedException : StanzaErrorException {

    public JidMalformedException(string jidString) : this("Invalid Jid: '{0}'.", jidString) {
    }

    public JidMalformedException(string format, string jidString)
      : base(StanzaErrorCondition.JidMalformed, string.Format(format, jidString)) {
    }
  }
}
