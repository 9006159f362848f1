/*
 * Stanza error exception that always carries the Forbidden condition, with or without a message.
 */
using Prirador.SharePoint.AlertSendJob.Net.Xmpp;

namespace Prirador.Sharepoint.Activities.Net.Xmpp.Server
{
	public class ForbiddenException : StanzaErrorException 
	{
		public ForbiddenException()
			: base(StanzaErrorCondition.Forbidden)
		{
		}

		public ForbiddenException(string message)
			: base(StanzaErrorCondition.Forbidden, message)
		{
		}
	}
}
