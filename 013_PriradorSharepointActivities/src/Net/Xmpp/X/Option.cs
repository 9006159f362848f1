/*
 * Wraps one option of a data-form field. The label is stored as an attribute, while the option's
 * value lives in a child value element.
 */
namespace Prirador.Sharepoint.Activities.Net.Xmpp.X
{
	public class Option : XmppElement
	{
		public const string TagName = "option";

		public Option(XmppDocument xmppDocument)
			: base("option", "jabber:x:data", xmppDocument)
		{ }

		public string Label
		{
			get { return GetAttribute("label"); }
			set { SetAttribute("label", value); }
		}

		// one: <value/>
		public string OptionValue
		{
			get { return GetChildNodeInnerText("value", "jabber:x:data"); }
			set { SetChildNodeInnerText("value", "jabber:x:data", value); }
		}
	}
}
