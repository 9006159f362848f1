/*
 * Wraps the OMS "to" element as a recipient list: each recipient is a child "recipient" element
 * whose text is the address. Add and AddRange append recipients, Remove deletes one by exact text
 * match, and ToArray reads them back in document order, which Count also relies on.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Prirador.SharePoint.AlertSendJob.Net.Oms
{
    public class ToNode:OmsElement
    {
        public const string TagName = "to";
        public const string NamespaceUri = "http://schemas.microsoft.com/office/Outlook/2006/OMS";

        public ToNode(OmsDocument ownerDocument):base(TagName,NamespaceUri, ownerDocument)
        {

        }
        /// <summary>
        /// Null is rejected before any element is created; an empty string is accepted and stored
        /// as an empty recipient.
        /// </summary>
        public void Add(string recipient)
        {
            if (recipient==null)
            {
                throw new ArgumentNullException("recipient");
            }
            XmlNode nd = AddElement("recipient",NamespaceUri);
            nd.InnerText = recipient;
        }
        /// <summary>
        /// A null element stops the loop with ArgumentNullException and leaves the recipients
        /// before it already added; a null array fails in the foreach itself.
        /// </summary>
        public void AddRange(params string[] recipients)
        {
            foreach (string rec in recipients)
	        {
                Add(rec);
	        }
        }
        /// <summary>
        /// Only the first child whose text equals the recipient exactly (ordinal, case-sensitive)
        /// is removed; a recipient that is not present is ignored without error.
        /// </summary>
        public void Remove(string recipient)
        {
            if (recipient==null)
            {
                throw new ArgumentNullException("recipient");
            }
            // The prefix "n" is bound to the OMS namespace so the XPath "n:recipient" matches the
            // namespaced child elements.
            XmlNamespaceManager mgr = new XmlNamespaceManager(OwnerDocument.NameTable);
            mgr.AddNamespace("n",NamespaceUri);
            XmlNode nd = null;
            foreach (XmlNode candidate in SelectNodes("n:recipient", mgr))
            {
                if (candidate.InnerText == recipient)
                {
                    nd = candidate;
                    break;
                }
            }
            if (nd!=null)
            {
                RemoveChild(nd);
            }
        }
        public string[] ToArray()
        {
            List<string> list = new List<string>();
            XmlNamespaceManager mgr = new XmlNamespaceManager(this.OwnerDocument.NameTable);
            mgr.AddNamespace("n", NamespaceUri);
            foreach (XmlNode recipient in SelectNodes("n:recipient", mgr))
            {
                list.Add(recipient.InnerText);
            }
            return list.ToArray();
        }
        /// <summary>
        /// Rebuilds the whole array on each read.
        /// </summary>
        public int Count
        {
            get
            {
                return ToArray().Length;
            }
        }
    }
}
