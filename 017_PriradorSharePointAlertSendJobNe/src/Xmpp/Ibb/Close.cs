namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.Ibb
{
	/// <summary>
	/// Summary description for Close.
	/// </summary>
	public class Close : XmppElement
	{
		public const string TagName = "close";

		public Close(XmppDocument ownerDocument) : base("close", "http://jabber.org/protocol/ibb", ownerDocument)
		{}

		/// <summary>
		/// The Sid property represents the sid attribute of close element.
		/// </summary>  
		public string Sid
		{
			get
			{
				// Reads an empty string, not null, when the close element has no sid attribute.
				return GetAttribute("sid");
			}
			set
			{
				SetAttribute("sid", value);
			}
		}
	}
}
