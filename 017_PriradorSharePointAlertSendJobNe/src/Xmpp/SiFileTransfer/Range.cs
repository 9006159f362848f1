/*
 * Describes a byte range of a file transfer as offset and length attributes, both stored as
 * decimal text and parsed back to long on every read.
 */
using System;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.SiFileTransfer
{
	/// <summary>
	/// 
	/// </summary>
	public class Range : XmppElement
	{
		/// <summary>
		/// 
		/// </summary>
		public const string TagName = "range";


		/// <summary>
		/// 
		/// </summary>
		/// <param name="doc"></param>
		public Range(XmppDocument doc)
			: base(TagName, "http://jabber.org/protocol/si/profile/file-transfer", doc)
		{
		}


		/// <summary>
		/// 
		/// </summary>
		public long Offset
		{
			get
			{
				return long.Parse(GetAttribute("offset"));
			}
			set
			{
				// Negative values throw before the attribute is touched, which leaves any earlier
				// value in place; zero is accepted and stored as "0".
				if (value < 0)
				{
					throw new ArgumentOutOfRangeException("offset");
				}

				SetAttribute("offset", value.ToString());
			}
		}


		/// <summary>
		/// 
		/// </summary>
		public long Length
		{
			get
			{
				return long.Parse(GetAttribute("length"));
			}
			set
			{
				if (value < 0)
				{
					throw new ArgumentOutOfRangeException("length");
				}

				SetAttribute("length", value.ToString());
			}
		}
	}
}
