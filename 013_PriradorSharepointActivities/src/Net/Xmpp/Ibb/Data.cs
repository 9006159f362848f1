/*
 * Wraps an ibb data element with a sid attribute and an integer seq attribute.
 */
using System;

namespace Prirador.Sharepoint.Activities.Net.Xmpp.Ibb
{
	public class Data : XmppElement
	{
		public const string TagName = "data";

		public Data(XmppDocument doc)
			: base("data", "http://jabber.org/protocol/ibb", doc)
		{
		}

		public string Sid
		{
			get { return GetAttribute("sid"); }
			set { SetAttribute("sid", value); }
		}

		public int Seq
		{
			get { return int.Parse(GetAttribute("seq")); }
			set
			{
				// Accepted range is 0 to 65535, so for example 65536 throws before the attribute
				// is written.
				if (value < 0 || value > ushort.MaxValue)
					throw new ArgumentOutOfRangeException("seq");

				SetAttribute("seq", value.ToString());
			}
		}
	}
}
