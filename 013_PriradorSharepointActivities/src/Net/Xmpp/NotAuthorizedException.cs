/*
 * Exception carrying the NotAuthorized stanza error condition, with or without a message.
 */
using Prirador.SharePoint.AlertSendJob.Net.Xmpp;

namespace Prirador.Sharepoint.Activities.Net.Xmpp {

  public class NotAuthorizedException : StanzaErrorException {

    public NotAuthorizedException() : base(StanzaErrorCondition.NotAuthorized) { }

    public NotAuthorizedException(string message) : base(StanzaErrorCondition.NotAuthorized, message) { }
  }
}
