/*
 * Wraps one choice of a list field in jabber:x:data. The display label is kept as an attribute and
 * the submitted text as a value child.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.X
{
	#region Option

	/// <summary>
	/// Implements Data Forms.
	/// </summary>
	/// <remarks>http://www.xmpp.org/extensions/xep-0004.html</remarks>
	public class Option : XmppElement
	{
		#region Fields

		public new const string TagName = "option";

		#endregion

		#region Constructors

		public Option(XmppDocument doc) :
			base(TagName, "jabber:x:data", doc)
		{
		}

		#endregion

		#region Properties

		public string Label
		{
			get
			{
				return GetAttribute("label");
			}
			set
			{
				SetAttribute("label", value);
			}
		}

		public string OptionValue
		{
			get
			{
				// The option's text lives in a nested value element rather than in the option's
				// own text.
				return GetChildNodeInnerText("value", "jabber:x:data");
			}
			set
			{
				SetChildNodeInnerText("value", "jabber:x:data", value);
			}
		}
		#endregion
	}

	#endregion
}
