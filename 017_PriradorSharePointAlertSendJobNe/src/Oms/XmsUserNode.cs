/*
 * Wraps the xmsUser element. User ID, password and custom data are stored as the text of child
 * elements in the OMS namespace, while the client value is an attribute on the element itself.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Oms
{
    public class XmsUserNode:OmsElement
    {
        public const string TagName = "xmsUser";
        public const string NamespaceUri = "http://schemas.microsoft.com/office/Outlook/2006/OMS";
        public string UserId
        {
            get { return GetChildNodeInnerText("userId",NamespaceUri); }
            set { SetChildNodeInnerText("userId",NamespaceUri, value); }
        }
        public string Password
        {
            get { return GetChildNodeInnerText("password",NamespaceUri); }
            set { SetChildNodeInnerText("password",NamespaceUri, value); }
        }
        public string CustomData
        {
            get { return GetChildNodeInnerText("customData",NamespaceUri); }
            set { SetChildNodeInnerText("customData",NamespaceUri, value); }
        }
        /// <summary>
        /// Client is read from the attribute of this element, not from a child, so it goes through
        /// GetAttribute and SetAttribute.
        /// </summary>
        public string Client
        {
            get { return GetAttribute("client"); }
            set { SetAttribute("client",value); }
        }     

        public XmsUserNode(OmsDocument ownerDocument):base(TagName, NamespaceUri, ownerDocument)
        {
        }       
    }
}
