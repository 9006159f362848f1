/*
 * Wraps an ibb close element, exposing its sid attribute as a plain string.
 */
namespace Prirador.Sharepoint.Activities.Net.Xmpp.Ibb
{
	public class Close : XmppElement
	{
		public const string TagName = "close";

		public Close(XmppDocument doc)
			: base("close", "http://jabber.org/protocol/ibb", doc)
		{
		}

		public string Sid
		{
			get { return GetAttribute("sid"); }
			set { SetAttribute("sid", value); }
		}
	}
}
