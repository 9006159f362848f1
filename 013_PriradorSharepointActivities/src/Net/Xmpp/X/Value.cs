/*
 * Wraps a value element in jabber:x:data; callers set its InnerText directly.
 */
namespace Prirador.Sharepoint.Activities.Net.Xmpp.X
{
	public class Value : XmppElement
	{
		public const string TagName = "value";

		public Value(XmppDocument xmppDocument)
			: base("value", "jabber:x:data", xmppDocument)
		{ }
	}
}
