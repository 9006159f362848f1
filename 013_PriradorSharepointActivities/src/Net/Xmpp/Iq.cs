/*
 * Iq stanza; Stanza supplies its namespace and addressing attributes.
 */
namespace Prirador.Sharepoint.Activities.Net.Xmpp
{
	public class Iq : Stanza
	{
		#region Constants
		public const string TagName = "iq";
		#endregion

		#region Constructors
		public Iq(XmppDocument doc)
			: base("iq", doc)
		{
		}
		#endregion
	}
}
