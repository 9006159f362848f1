/*
 * Exposes the ORG element's organisation name and unit as strings backed by the ORGNAME and
 * ORGUNIT children, read and written through the base class's child-text helpers.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.VCardTemp
{
	/// <summary>
	/// 
	/// </summary>
	public class Organization : XmppElement
	{
		/// <summary>
		/// 
		/// </summary>
		public const string TagName = "ORG";


		/// <summary>
		/// 
		/// </summary>
		/// <param name="doc"></param>
		public Organization(XmppDocument doc)
			: base(TagName, "vcard-temp", doc)
		{
		}


		/// <summary>
		/// 
		/// </summary>
		public string OrganizationName
		{
			get
			{
				return GetChildNodeInnerText("ORGNAME", "vcard-temp");
			}
			set
			{
				// The getter and setter must use the same name and namespace, or written values
				// would not read back.
				SetChildNodeInnerText("ORGNAME", "vcard-temp", value);
			}
		}


		/// <summary>
		/// 
		/// </summary>
		public string OrganizationUnit
		{
			get
			{
				return GetChildNodeInnerText("ORGUNIT", "vcard-temp");
			}
			set
			{
				SetChildNodeInnerText("ORGUNIT", "vcard-temp", value);
			}
		}
	}
}
