/*
 * Wraps a jabber:x:delay element that records who delayed a stanza and when, kept in the from and
 * stamp attributes.
 */
using System;
using System.Globalization;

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
				string stamp = GetAttribute("stamp");
				// The compact form is tried first as UTC. Any other text falls back to
				// DateTime.Parse, which throws when the stamp is missing or unparsable.
				DateTime result;
				if (DateTime.TryParseExact(stamp, "yyyyMMdd'T'HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out result))
					return result;
				return DateTime.Parse(stamp);
			}
			set
			{
				// The value is converted to UTC before formatting, so the getter's AssumeUniversal
				// reading returns the same instant.
				SetAttribute("stamp", value.ToUniversalTime().ToString("yyyyMMdd'T'HH:mm:ss", CultureInfo.InvariantCulture));
			}
		}

		#endregion
	}

	#endregion
}
