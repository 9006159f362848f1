/*
 * Presence kinds; Unavailable is 0, the enum's default value.
 */
namespace Prirador.Sharepoint.Activities.Net.Xmpp
{
	public enum PresenceType
	{
		Unavailable,
		Subscribe,
		Subscribed,
		Unsubscribe,
		Unsubscribed,
		Probe,
		Error
	}
}
