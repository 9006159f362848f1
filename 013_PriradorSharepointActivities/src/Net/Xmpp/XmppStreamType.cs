/*
 * Stream kinds; Unknown is 0, the enum's default value.
 */
namespace Prirador.Sharepoint.Activities.Net.Xmpp
{
	public enum XmppStreamType
	{
		Unknown,
		JabberClient,
		JabberServer
	}
}
