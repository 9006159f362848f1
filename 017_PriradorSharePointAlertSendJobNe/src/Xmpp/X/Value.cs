/*
 * Binds the value tag in jabber:x:data to a type, so Field.AddValue can return it typed.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.X
{
	#region Value

	/// <summary>
	/// Implements Data Forms.
	/// </summary>
	/// <remarks>http://www.xmpp.org/extensions/xep-0004.html</remarks>
	public class Value : XmppElement
	{
		#region Fields

		public new const string TagName = "value";

		#endregion

		#region Constructors

		public Value(XmppDocument doc) :
			base(TagName, "jabber:x:data", doc)
		{
		}

		#endregion
	}

	#endregion
}
