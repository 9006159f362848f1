using System;
using System.Globalization;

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
		/// Written in UTC in the compact "yyyyMMddTHH:mm:ss" format. Reading takes that format as UTC
		/// and otherwise uses DateTime.Parse with the current culture.
		/// </summary>
		public DateTime Stamp
		{
			get
			{
				string stamp = GetAttribute("stamp");
				DateTime result;
				if (DateTime.TryParseExact(stamp, "yyyyMMdd'T'HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out result))
					return result;
				return DateTime.Parse(stamp);
			}
			set { SetAttribute("stamp", value.ToUniversalTime().ToString("yyyyMMdd'T'HH:mm:ss", CultureInfo.InvariantCulture)); }
		}
	}
}
