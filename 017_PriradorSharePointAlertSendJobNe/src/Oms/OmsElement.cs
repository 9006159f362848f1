/*
 * Base class for the OMS XML elements: each subclass passes its tag name and namespace with an
 * empty prefix, and gets helpers for finding, adding and removing children and attributes. New
 * nodes always come from the owner document, so they belong to it. The child-text helpers look up
 * and create a child by the same qualified name, so text set once can be read back with the same
 * arguments.
 */
namespace Prirador.SharePoint.AlertSendJob.Net.Oms
{
    using System.Xml;
    
	public abstract class OmsElement : XmlElement
	{
		protected OmsElement(string tagName, string defaultNs, OmsDocument document) 
			: base(string.Empty, tagName, defaultNs, document)
		{
		}

        public XmlNode SelectChildNode(string localName, string namespaceURI)
        {
            foreach(XmlNode child in this.ChildNodes)
            {
                // Compares Name, the qualified name including any prefix, not LocalName, so a
                // child written as "p:item" does not match "item". The first match in document
                // order wins.
                if (child.NamespaceURI == namespaceURI && child.Name == localName)
                    return child;
            }
            return null;
        }

        public XmlNode SelectChildNode(string localName)
        {
            foreach(XmlNode child in this.ChildNodes)
            {
                // Ignores namespaces, so the first child with this name in any namespace is
                // returned.
                if (child.Name == localName)
                    return child;
            }
            return null;
        }

        public XmlNode AddElement(string name)
        {
            XmlElement child = this.OwnerDocument.CreateElement(name);
            return this.AppendChild(child);
        }

        public XmlNode AddElement(string qualifiedName, string namespaceURI)
        {
            XmlElement child = this.OwnerDocument.CreateElement(qualifiedName, namespaceURI);
            return this.AppendChild(child);
        }

        public XmlNode AddElement(string prefix, string localName, string namespaceURI)
        {
            XmlElement child = this.OwnerDocument.CreateElement(prefix, localName, namespaceURI);
            return this.AppendChild(child);
        }

        public XmlAttribute AddAttribute(string name, string value)
        {
            XmlAttribute attrib = null;
            // Reuses an existing attribute of this name, so repeated calls update one attribute
            // rather than adding duplicates.
            if (this.HasAttribute(name))
            {
                attrib = this.GetAttributeNode(name);
            }
            else
            {
                attrib = OwnerDocument.CreateAttribute(name);
                attrib = this.Attributes.Append(attrib);
            }

            attrib.Value = value;
            return attrib;
        }

        public XmlAttribute AddAttribute(string localName, string namespaceURI, string value)
        {
            XmlAttribute attrib = null;
            if (this.HasAttribute(localName, namespaceURI))
            {
                attrib = this.GetAttributeNode(localName, namespaceURI);
            }
            else
            {
                attrib = OwnerDocument.CreateAttribute(localName, namespaceURI);
                attrib = this.Attributes.Append(attrib);
            }

            attrib.Value = value;
            return attrib;
        }

        public XmlAttribute AddAttribute(string prefix, string localName, string namespaceURI, string value)
        {
            // Unlike the other two overloads, this one always builds a fresh attribute node and
            // does not update an existing one in place.
            XmlAttribute attrib = OwnerDocument.CreateAttribute(prefix, localName, namespaceURI);
            attrib.Value = value;
            return this.Attributes.Append(attrib);
        }

        /// <summary>
        /// These only create the element: unlike AddElement, nothing is appended, so the caller
        /// must insert the result.
        /// </summary>
        public XmlElement CreateElement(string localName, string namespaceURI)
        {
            return CreateElement(string.Empty, localName, namespaceURI);
        }

        public XmlElement CreateElement(string prefix, string localName, string namespaceURI)
        {
            XmlElement child = OwnerDocument.CreateElement(prefix, localName, namespaceURI);
            return child;
        }

        public void Clear()
        {
            // Removing from the end until no child remains avoids iterating a live child list
            // while it shrinks; attributes are kept.
            while(this.LastChild != null)
                this.RemoveChild(this.LastChild);
        }

        public string GetChildNodeInnerText(string qualifiedName, string namespaceURI)
        {
            XmlNode child = SelectChildNode(qualifiedName, namespaceURI);
            // Null means no such child, which callers can tell apart from a child with empty text.
            return (child != null) ? child.InnerText : null;
        }

        public void SetChildNodeInnerText(string qualifiedName, string namespaceURI, string innerText)
        {
            XmlNode child = SelectChildNode(qualifiedName, namespaceURI);
            // A null text removes the child if present. Any other value, even an empty one,
            // creates the child when it is missing and then sets its text.
            if (innerText != null)
            {
                if (child == null)
                    child = this.AddElement(qualifiedName, namespaceURI);
                child.InnerText = innerText;
            }
            else if (child != null)
                this.RemoveChild(child);
        }
    }
}
