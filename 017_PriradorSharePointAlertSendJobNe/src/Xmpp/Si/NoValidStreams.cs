namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.Si
{
	/// <summary>
	/// 
	/// </summary>
	public class NoValidStreams : XmppElement
	{
		/// <summary>
		/// 
		/// </summary>
		public const string TagName = "no-valid-streams";


		/// <summary>
		/// 
		/// </summary>
		/// <param name="doc"></param>
		public NoValidStreams(XmppDocument doc)
			: base(TagName, "http://jabber.org/protocol/si", doc)
		{
		}
	}
}
