/*
 * Models the OMS user element that carries credentials: user ID, password, reply phone and custom
 * data are each stored as the text of a child element in the OMS namespace, read and written
 * through the base class helpers.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Oms
{
    public class UserNode:OmsElement
    {
        public const string TagName = "user";
        public const string NamespaceUri = "http://schemas.microsoft.com/office/Outlook/2006/OMS";

        public string UserId
        {
            get { return GetChildNodeInnerText("userId", NamespaceUri); }
            set { SetChildNodeInnerText("userId",NamespaceUri, value); }
        }
        /// <summary>
        /// No check is made on null or empty values here; they go straight to the base class
        /// setter.
        /// </summary>
        public string Password
        {
            get { return GetChildNodeInnerText("password",NamespaceUri); }
            set { SetChildNodeInnerText("password",NamespaceUri, value); }
        }
        public string ReplyPhone
        {
            get { return GetChildNodeInnerText("replyPhone",NamespaceUri); }
            set { SetChildNodeInnerText("replyPhone",NamespaceUri, value); }
        }
        public string CustomData
        {
            get { return GetChildNodeInnerText("customData",NamespaceUri); }
            set { SetChildNodeInnerText("customData",NamespaceUri, value); }
        }
        public UserNode(OmsDocument ownerDocument):base(TagName,NamespaceUri,ownerDocument)
        {
        }        
    }
}
