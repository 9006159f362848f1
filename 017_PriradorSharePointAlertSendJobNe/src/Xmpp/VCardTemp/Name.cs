/*
 * Maps the vcard-temp N element to family, given and middle name properties. Each is stored as the
 * inner text of an upper-case child element in the vcard-temp namespace, through the base class's
 * child-text helpers.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.VCardTemp
{
	/// <summary>
	/// 
	/// </summary>
	public class Name : XmppElement
	{
		/// <summary>
		/// 
		/// </summary>
		public const string TagName = "N";


		/// <summary>
		/// 
		/// </summary>
		/// <param name="doc"></param>
		public Name(XmppDocument doc)
			: base(TagName, "vcard-temp", doc)
		{
		}


		/// <summary>
		/// 
		/// </summary>
		public string Family
		{
			get
			{
				return GetChildNodeInnerText("FAMILY", "vcard-temp");
			}
			set
			{
				// Element names are case-sensitive in XML, so FAMILY must keep its upper case here
				// and in the getter for the value to be found again.
				SetChildNodeInnerText("FAMILY", "vcard-temp", value);
			}
		}


		/// <summary>
		/// 
		/// </summary>
		public string Given
		{
			get
			{
				return GetChildNodeInnerText("GIVEN", "vcard-temp");
			}
			set
			{
				SetChildNodeInnerText("GIVEN", "vcard-temp", value);
			}
		}


		/// <summary>
		/// 
		/// </summary>
		public string Middle
		{
			get
			{
				return GetChildNodeInnerText("MIDDLE", "vcard-temp");
			}
			set
			{
				SetChildNodeInnerText("MIDDLE", "vcard-temp", value);
			}
		}
	}
}
