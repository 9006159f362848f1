/*
 * Wraps the stream-initiation si element and exposes its id, mime-type and profile attributes as
 * strings that read and write straight through to the element's attributes, with no validation or
 * caching.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.Si
{
	/// <summary>
	/// 
	/// </summary>
	public class Si : XmppElement
	{
		/// <summary>
		/// 
		/// </summary>
		public const string TagName = "si";


		/// <summary>
		/// 
		/// </summary>
		/// <param name="doc"></param>
		public Si(XmppDocument doc)
			: base(TagName, "http://jabber.org/protocol/si", doc)
		{
		}


		/// <summary>
		/// 
		/// </summary>
		public string Id
		{
			get
			{
				return GetAttribute("id");
			}
			set
			{
				// Writes through at once, so changing Id alters the underlying XML immediately.
				SetAttribute("id", value);
			}
		}


		/// <summary>
		/// 
		/// </summary>
		public string MimeType
		{
			get
			{
				return GetAttribute("mime-type");
			}
			set
			{
				SetAttribute("mime-type", value);
			}
		}


		/// <summary>
		/// 
		/// </summary>
		public string Profile
		{
			get
			{
				return GetAttribute("profile");
			}
			set
			{
				SetAttribute("profile", value);
			}
		}
	}
}
