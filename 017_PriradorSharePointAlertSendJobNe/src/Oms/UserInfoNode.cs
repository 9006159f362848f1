/*
 * Exposes the OMS userInfo element. Reply phone, SMTP address and custom data are read and written
 * as the text of same-named child elements in the OMS namespace, and an optional error child can
 * be read or added with its code and severity.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Oms
{
    public class UserInfoNode:OmsElement
    {
        public const string TagName = "userInfo";
        public const string NamespaceUri = "http://schemas.microsoft.com/office/Outlook/2006/OMS";        

        public string ReplyPhone
        {
            get { return GetChildNodeInnerText("replyPhone", NamespaceUri); }
            set { SetChildNodeInnerText("replyPhone",NamespaceUri, value); }
        }
        public string SmtpAddress
        {
            get { return GetChildNodeInnerText("smtpAddress",NamespaceUri); }
            set { SetChildNodeInnerText("smtpAddress",NamespaceUri, value); }
        }
        public string CustomData
        {
            get { return GetChildNodeInnerText("customData",NamespaceUri); }
            set { SetChildNodeInnerText("customData",NamespaceUri, value); }
        }
        /// <summary>
        /// The cast throws InvalidCastException if the node found is not an ErrorNode.
        /// </summary>
        public ErrorNode Error
        {
            get
            {
                return (ErrorNode)SelectChildNode("error", NamespaceUri);
            }
        }        
        public UserInfoNode(OmsDocument ownerDocument):base(TagName,NamespaceUri, ownerDocument)
        {
        }

        /// <summary>
        /// Code and severity are set on the new error node, which is then returned for further
        /// changes.
        /// </summary>
        public ErrorNode AddError(string code, string severity)
        {
            ErrorNode node = (ErrorNode)AddElement("error",NamespaceUri);
            node.Code = code;
            node.Severity = severity;
            return node;
        }
        
    }
}
