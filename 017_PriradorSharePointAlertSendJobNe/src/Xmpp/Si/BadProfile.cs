namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.Si
{
	/// <summary>
	/// 
	/// </summary>
	public class BadProfile : XmppElement
	{
		/// <summary>
		/// 
		/// </summary>
		public const string TagName = "bad-profile";


		/// <summary>
		/// 
		/// </summary>
		/// <param name="doc"></param>
		public BadProfile(XmppDocument doc)
			: base(TagName, "http://jabber.org/protocol/si", doc)
		{
		}
	}
}
