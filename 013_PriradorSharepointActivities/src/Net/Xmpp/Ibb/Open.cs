/*
 * Wraps an ibb open element with a sid attribute and a non-negative integer block-size attribute.
 */
using System;

namespace Prirador.Sharepoint.Activities.Net.Xmpp.Ibb
{
	public class Open : XmppElement
	{
		public const string TagName = "open";

		public Open(XmppDocument doc)
			: base("open", "http://jabber.org/protocol/ibb", doc)
		{
		}

		public string Sid
		{
			get { return GetAttribute("sid"); }
			set { SetAttribute("sid", value); }
		}

		public int BlockSize
		{
			get { return int.Parse(GetAttribute("block-size")); }
			set
			{
				// Only negatives are rejected, so zero is stored; the getter's int.Parse throws on
				// non-integer text.
				if (value < 0)
					throw new ArgumentOutOfRangeException("block-size");

				SetAttribute("block-size", value.ToString());
			}
		}
	}
}
