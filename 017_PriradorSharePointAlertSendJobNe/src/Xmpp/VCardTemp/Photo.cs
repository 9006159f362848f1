/*
 * Holds a vcard-temp PHOTO element, which carries an image either inline as base64 in BINVAL or by
 * reference in EXTVAL, plus a TYPE child. ImageBinary converts between bytes and base64 text on
 * every access. LoadImage turns whichever source is present into a Bitmap and prefers the inline
 * data.
 */
using System;
using Prirador.SharePoint.AlertSendJob.Net.Xmpp;
using System.IO;
using System.Drawing;
using System.Net;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.VCardTemp
{
	/// <summary>
	/// 
	/// </summary>
	public class Photo : XmppElement
	{
		/// <summary>
		/// 
		/// </summary>
		public const string TagName = "PHOTO";


		/// <summary>
		/// 
		/// </summary>
		/// <param name="doc"></param>
		public Photo(XmppDocument doc)
			: base(TagName, "vcard-temp", doc)
		{
		}


		/// <summary>
		/// 
		/// </summary>
		public string Type
		{
			get
			{
				return GetChildNodeInnerText("TYPE", "vcard-temp");
			}
			set
			{
				SetChildNodeInnerText("TYPE", "vcard-temp", value);
			}
		}


		/// <summary>
		/// 
		/// </summary>
		public byte[] ImageBinary
		{
			get
			{
				string val = GetChildNodeInnerText("BINVAL", "vcard-temp");

				// A missing BINVAL gives null here instead of passing null to
				// Convert.FromBase64String, which would throw.
				if (val == null)
				{
					return null;
				}

				return Convert.FromBase64String(val);
			}
			set
			{
				if (value != null)
				{
					SetChildNodeInnerText("BINVAL", "vcard-temp", Convert.ToBase64String(value));
				}
				else
				{
					SetChildNodeInnerText("BINVAL", "vcard-temp", null);
				}
			}
		}


		/// <summary>
		/// 
		/// </summary>
		public string ImageUrl
		{
			get
			{
				return GetChildNodeInnerText("EXTVAL", "vcard-temp");
			}
			set
			{
				SetChildNodeInnerText("EXTVAL", "vcard-temp", value);
			}
		}


		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		public Image LoadImage()
		{
			byte[] binary = ImageBinary;

			if (binary != null)
			{
				MemoryStream ms = new MemoryStream(binary, 0, binary.Length);
				return new Bitmap(ms);
			}

			// Reached only when there is no inline data. The URL is fetched synchronously and the
			// response stream is decoded as a bitmap.
			if (ImageUrl != null)
			{
				WebRequest wr = WebRequest.Create(ImageUrl);
				WebResponse ws = wr.GetResponse();

				return new Bitmap(ws.GetResponseStream());
			}

			return null;
		}
	}
}
