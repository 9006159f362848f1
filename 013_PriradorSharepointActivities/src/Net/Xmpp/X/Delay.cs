using System;

namespace Prirador.Sharepoint.Activities.Net.Xmpp.X
{
	public class Delay : XmppElement
	{
		public const string TagName = "x";

		public Delay(XmppDocument xmppDocument)
			: base("x", "jabber:x:delay", xmppDocument)
		{}

		public string From
		{
			get { return GetAttribute("from"); }
			set { SetAttribute("from", value); }
		}

		/// <summary>
		/// Written in the sortable "s" format with no time-zone suffix. Reading uses DateTime.Parse
		/// with the current culture.
		/// </summary>
		public DateTime Stamp
		{
			get { return DateTime.Parse(GetAttribute("stamp")); }
			set { SetAttribute("stamp", value.ToString("s")); }
		}
	}
}
