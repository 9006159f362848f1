/*
 * Maps the xmsHead element. Schedule and required service are typed wrappers over child element
 * text, source type and subject are plain text, and recipients live in a "to" child that is
 * created the first time it is read.
 */
using System;

namespace Prirador.SharePoint.AlertSendJob.Net.Oms
{
    public class XmsHeaderNode:OmsElement
    {
        public const string TagName = "xmsHead";
        public const string NamespaceUri = "http://schemas.microsoft.com/office/Outlook/2006/OMS";

        /// <summary>
        /// Returns null for missing, empty or unparsable text; DateTime.TryParse turns a stored
        /// value ending in Z back into local time.
        /// </summary>
        public DateTime? Scheduled
        {
            get
            {
                string strs = GetChildNodeInnerText("scheduled", NamespaceUri);
                DateTime result;
                if (!String.IsNullOrEmpty(strs) && DateTime.TryParse(strs, out result))
                {
                    return result;
                }
                return null;
            }
            set
            {
                if (value == null)
                {
                    SetChildNodeInnerText("scheduled",NamespaceUri, null);  
                    return;
                }
                // Writes UTC with the seconds fixed at zero: a value of 14:37:52 UTC is written
                // with the time 14:37:00Z.
                SetChildNodeInnerText("scheduled",NamespaceUri, value.Value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:00Z"));
            }
        }
        public RequiredServiceType? RequiredService
        {
            get
            {
                // Enum.Parse is case-sensitive here and throws ArgumentException for a name that
                // is not in RequiredServiceType.
                string response = GetChildNodeInnerText("requiredService", NamespaceUri);
                if (!String.IsNullOrEmpty(response))
                {
                    return (RequiredServiceType)Enum.Parse(typeof(RequiredServiceType), response);
                }
                return null;
            }
            set
            {
                if (value.HasValue)
                {
                    // The enum member name is stored as text, which is the form the getter parses.
                    SetChildNodeInnerText("requiredService",NamespaceUri, value.Value.ToString());
                }
                else
                {
                    SetChildNodeInnerText("requiredService", NamespaceUri, null);
                }
            }
        }
        public string SourceType
        {
            get { return GetChildNodeInnerText("sourceType",NamespaceUri); }
            set { SetChildNodeInnerText("sourceType",NamespaceUri, value); }
        }
        public string Subject
        {
            get { return GetChildNodeInnerText("subject",NamespaceUri); }
            set { SetChildNodeInnerText("subject",NamespaceUri, value); }
        }
        public ToNode Recipients
        {
            get
            {
                // Reading this property can change the document: if no "to" child is found, an
                // empty one is added and returned.
                ToNode node = (ToNode)SelectChildNode(ToNode.TagName,NamespaceUri);
                if (node==null)
                {
                    node = (ToNode)AddElement(ToNode.TagName, ToNode.NamespaceUri);
                }
                return node;
            }
        }
        public XmsHeaderNode(OmsDocument ownerDocument):base(TagName,NamespaceUri,ownerDocument)
        {

        }
            
    }
}
