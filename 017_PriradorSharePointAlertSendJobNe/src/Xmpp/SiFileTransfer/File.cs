/*
 * Wraps the file element of the SI file-transfer profile. The file's name, size, hash and date are
 * stored as attributes on the element, its description as the inner text of a desc child, and its
 * byte range as a Range child element.
 */
using System;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.SiFileTransfer
{
	/// <summary>
	/// 
	/// </summary>
	public class File : XmppElement
	{
		/// <summary>
		/// 
		/// </summary>
		public const string TagName = "file";

		
		/// <summary>
		/// 
		/// </summary>
		/// <param name="doc"></param>
		public File(XmppDocument doc)
			: base(TagName, "http://jabber.org/protocol/si/profile/file-transfer", doc)
		{
		}

		
		/// <summary>
		/// 
		/// </summary>
		public string FileName
		{
			get
			{
				return GetAttribute("name");
			}
			set
			{
				SetAttribute("name", value);
			}
		}


		/// <summary>
		/// 
		/// </summary>
		public long Size
		{
			get
			{
				// The size attribute is parsed as a long, so non-numeric text makes this getter
				// throw.
				return long.Parse(GetAttribute("size"));
			}
			set
			{
				// Negative sizes are rejected, so a size written through this setter is always
				// zero or more.
				if (value < 0)
				{
					throw new ArgumentOutOfRangeException("size");
				}

				SetAttribute("size", value.ToString());
			}
		}


		/// <summary>
		/// 
		/// </summary>
		public string Hash
		{
			get
			{
				return GetAttribute("hash");
			}
			set
			{
				SetAttribute("hash", value);
			}
		}


		/// <summary>
		/// 
		/// </summary>
		public DateTime Date
		{
			get
			{
				return DateTime.Parse(GetAttribute("date"));
			}
			set
			{
				// The "s" format writes the date as year-month-dayThour:minute:second with no
				// fractional seconds or time zone, and the getter's DateTime.Parse reads that form
				// back.
				SetAttribute("date", value.ToString("s"));
			}
		}


		/// <summary>
		/// 
		/// </summary>
		public string Description
		{
			get
			{
				return GetChildNodeInnerText("desc", "http://jabber.org/protocol/si/profile/file-transfer");
			}
			set
			{
				SetChildNodeInnerText("desc", "http://jabber.org/protocol/si/profile/file-transfer", value);
			}
		}


		/// <summary>
		/// 
		/// </summary>
		public Range Range
		{
			get
			{
				// The child node is cast directly to Range, so a child of another type throws
				// InvalidCastException.
				return (Range)SelectChildNode(Range.TagName, "http://jabber.org/protocol/si/profile/file-transfer");
			}
		}
	}
}
