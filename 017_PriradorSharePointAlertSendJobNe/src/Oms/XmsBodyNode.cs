/*
 * Holds the body of an SMS or MMS message as a list of content children. Text parts are appended
 * with a generated content ID and location, and Contents reads them back by filtering the child
 * nodes by type. The format attribute is read and written directly.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Prirador.SharePoint.AlertSendJob.Net.Oms
{
    public class XmsBodyNode:OmsElement
    {
        public const string TagName = "xmsBody";
        public const string NamespaceUri = "http://schemas.microsoft.com/office/Outlook/2006/OMS";
        public const string SmsFormatName = "SMS";
        public const string MmsFormatName = "MMS";
        public string Format
        {
            get { return GetAttribute("format"); }
            set { SetAttribute("format",value); }
        }
        /// <summary>
        /// Children of any other node type are skipped; with none present the result is an empty
        /// array.
        /// </summary>
        public ContentNode[] Contents
        {
            get
            {                
                List<ContentNode> list = new List<ContentNode>();
                foreach (XmlNode subNode in ChildNodes)
                {
                    if (subNode is ContentNode)
                    {
                        list.Add((ContentNode)subNode);
                    }
                }
                return list.ToArray();
            }
        }
        public XmsBodyNode(OmsDocument ownerDocument):base(TagName,NamespaceUri,ownerDocument)
        {
        }
        /// <summary>
        /// The number comes from the current child count: with 2 children and extension "txt",
        /// location becomes "Att2.txt" and the ID is "Att2.txt@" followed by the 32 hex digits of a
        /// new GUID; a null or empty extension gives "Att2".
        /// </summary>
        protected string GenerateContentIdAndLocation(string extension,out string location)
        {
            string contentId = ChildNodes.Count.ToString();
            location =  "Att" + contentId + (String.IsNullOrEmpty(extension)?"":"."+extension);
            return  location + "@" + System.Guid.NewGuid().ToString("N"); 
        }
        public ContentNode AddTextContent(string text)
        {
            // The cast throws InvalidCastException if the created element is not a ContentNode.
            ContentNode node = (ContentNode)AddElement("content", NamespaceUri);
            node.ContentType = "text/plain";
            string location;
            node.ContentId = GenerateContentIdAndLocation("txt",out location);
            node.ContentLocation = location;            
            node.InnerText = text;
            return node;
        }
    }
}
