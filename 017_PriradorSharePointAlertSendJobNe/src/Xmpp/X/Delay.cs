using System;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.X
{
	#region Delay

	/// <summary>
	/// Implements legacy delayed delivery (jabber:x:delay).
	/// </summary>
	public class Delay : XmppElement
	{
		#region Fields

		public new const string TagName = "x";

		#endregion

		#region Constructors

		public Delay(XmppDocument doc) :
			base(TagName, "jabber:x:delay", doc)
		{
		}

		#endregion

		#region Properties

		public string From
		{
			get
			{
				return GetAttribute("from");
			}
			set
			{
				SetAttribute("from", value);
			}
		}

		public DateTime Stamp
		{
			get
			{
				return DateTime.Parse(GetAttribute("stamp"));
			}
			set
			{
				SetAttribute("stamp", value.ToString("s"));
			}
		}

		#endregion
	}

	#endregion
}
