/*
 * Reads an xmsResponse element: its Id attribute and the error children reported inside it.
 */
using System.Collections.Generic;
using System.Xml;

namespace Prirador.SharePoint.AlertSendJob.Net.Oms
{
    public class XmsResponseNode:OmsElement
    {
        public const string TagName = "xmsResponse";
        public const string NamespaceUri = "http://schemas.microsoft.com/office/Outlook/2006/OMS";
        public string Id
        {
            // The attribute name is "Id" with a capital I, and XML attribute names are
            // case-sensitive.
            get { return GetAttribute("Id"); }
            set { SetAttribute("Id",value); }
        }
        /// <summary>
        /// Collects only children whose runtime type is ErrorNode, in document order; no errors
        /// gives an empty array.
        /// </summary>
        public ErrorNode[] Errors
        {
            get
            {
                List<ErrorNode> list = new List<ErrorNode>();  
                foreach (XmlNode subNode in ChildNodes)
                {
                    if (subNode is ErrorNode)
                    {
                        list.Add((ErrorNode)subNode);
                    }
                }                
                return list.ToArray();
            }
        }
        public XmsResponseNode(OmsDocument ownerDocument):base(TagName,NamespaceUri,ownerDocument)
        {
        }
        
    }
}
