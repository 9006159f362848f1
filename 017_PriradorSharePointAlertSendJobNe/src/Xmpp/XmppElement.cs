using System.Xml;
using System.Net.Sockets;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp
{
	/// <summary>
	/// Represents is a base class for the XMPP elements and defines basic properties for all the
	/// xmpp elements.
	/// </summary>
	/// <remarks>
	/// All of the XMPP elements implement this abstract class.
	/// This class is abstract and inherits from the XmlElement class. The constructor is protected,
	/// because it should not be instantiated. Every XMPP element implementation needs to extend this
	/// class and all the elements need to include their attributes.
	/// </remarks>
	public abstract class XmppElement : XmlElement
	{	
		/// <summary>
		/// The empty prefix puts the element in namespaceUri as its default namespace, so its tag
		/// carries no prefix.
		/// </summary>
		protected XmppElement(string name, string namespaceUri, XmppDocument document) : base(string.Empty, name , namespaceUri, document)
		{
		}

		/// <summary>
		/// The SelectChildNode method returns the first child node with the specified name and namespace.
		/// </summary>
		/// <param name="localName">Name of a node that is being searched for.</param>
		/// <param name="namespaceURI">Namespace the node resides in.</param>
		/// <returns>Node specified as a parameter.</returns>
		/// <remarks>
		/// The SelectChildNode method returns a child node. This node is in the namespace specified
		/// in the namespaceURI parameter as W3 Consortium suggests. The localName string defines 
		/// which node is being looked for, and the node is returned as a XmlNode class.
		/// 
		/// XmlNode class includes basic properties and methods for working with nodes. These are further
		/// defined on the Microsoft Windows .NET Framework Class Library documentation.
		/// </remarks>
		public XmlNode SelectChildNode(string localName, string namespaceURI)
		{
			foreach (XmlNode node in ChildNodes)
			{
				// Compares Name, the qualified name, so a prefixed child such as x:resource does
				// not match "resource" even in the right namespace. The first match wins, and null
				// means no match.
				if (node.NamespaceURI == namespaceURI && node.Name == localName)
				{
					return node;
				}
			}
			return null;
		}

		public XmlNode SelectChildNode(string localName)
		{
			foreach (XmlNode node in ChildNodes)
			{
				// This overload ignores namespaces, so a child with the same name from any
				// namespace also matches.
				if (node.Name == localName)
				{
					return node;
				}
			}
			return null;
		}

		/// <summary>
		/// The AddElement method adds a node.
		/// </summary>
		/// <param name="name">A string containing a presumably qualified name</param>
		/// <returns>Added node.</returns>
		/// <remarks>
		/// The node is determined on the name and is inserted within the XML document as a childNode
		/// node. The node is returned as a XmlNode class.
		/// </remarks>
		public XmlNode AddElement(string name)
		{
			// The node is created through the owner document because AppendChild refuses a node
			// that belongs to another document.
			XmlElement elem = OwnerDocument.CreateElement(name);
			return AppendChild(elem);
		}
		public XmlNode AddElement(string qualifiedName, string namespaceURI)
		{
			XmlElement elem = OwnerDocument.CreateElement(qualifiedName, namespaceURI);
			return AppendChild(elem);
		}
		public XmlNode AddElement(string prefix, string localName, string namespaceURI)
		{
			XmlElement elem = OwnerDocument.CreateElement(prefix, localName, namespaceURI);
			return AppendChild(elem);
		}

		/// <summary>
		/// The AddAttribute method adds an attribute to the element.
		/// </summary>
		/// <param name="name">A string containing a presumably qualified name</param>
		/// <returns>Returns the attribute</returns>
		/// <remarks>
		/// The method is overloaded to include a few options for its usage. It adds an attribute.
		/// The string name is a string representing the attribute name. The string value is the atribute
		/// value and the namespaceUri represents the namespace the attribute belongs to.
		/// 
		/// The ability for customizing the namespaces is given with prefix and localName. This way you
		/// can make your custom namespaces in the string namespaceUri. The string prefix represents the
		/// namespace prefix and the localName represents the attribute name.
		/// 
		/// This method of adding an attribute allows you to create specific attributes and adjust them to
		/// your reqirements.
		/// </remarks>
		public XmlAttribute AddAttribute(string name, string value)
		{
			XmlAttribute attr = null;
			// An existing attribute is reused, so repeated calls change its value instead of
			// adding a second attribute.
			if (HasAttribute(name))
			{
				attr = GetAttributeNode(name);
			}
			else
			{
				attr = OwnerDocument.CreateAttribute(name);
				attr = Attributes.Append(attr);
			}
			attr.Value = value;
			return attr;
		}
		public XmlAttribute AddAttribute(string localName, string namespaceURI, string value)
		{
			XmlAttribute attr = null;
			if (this.HasAttribute(localName, namespaceURI))
			{
				attr = this.GetAttributeNode(localName, namespaceURI);
			}
			else
			{
				attr = OwnerDocument.CreateAttribute(localName, namespaceURI);
				attr = Attributes.Append(attr);
			}
			attr.Value = value;
			return attr;
		}
		public XmlAttribute AddAttribute(string prefix, string localName,
			string namespaceURI, string value)
		{
			XmlAttribute attr = OwnerDocument.CreateAttribute(prefix, localName, namespaceURI);
			attr.Value = value;
			return Attributes.Append(attr);
		}

		/// <summary>
		/// The CreateElement method creates an element.
		/// </summary>
		/// <returns>Returns an element</returns>
		/// <remarks>
		/// The method is overloaded to include a few options for its usage. When called, it creates an
		/// element. The method creates the element within the XML document.
		/// </remarks>
		public XmlElement CreateElement(string localName, string namespaceURI)
		{
			return CreateElement(string.Empty, localName, namespaceURI);
		}
		public XmlElement CreateElement(string prefix, string localName, string namespaceURI)
		{
			// The element is created but not attached; the caller must append it.
			return OwnerDocument.CreateElement(prefix, localName, namespaceURI);
		}

		public void Clear()
		{
			// Only child nodes are removed; attributes stay.
			while (LastChild != null)
				RemoveChild(LastChild);
		}

		public string GetChildNodeInnerText(string qualifiedName, string namespaceURI)
		{
			XmlNode node = SelectChildNode(qualifiedName, namespaceURI);
			if (node != null)
				return node.InnerText;
			// Null means the child is absent. A child that is present but empty gives an empty
			// string.
			return null;
		}

		public void SetChildNodeInnerText(string qualifiedName, string namespaceURI, string innerText)
		{
			XmlNode node = SelectChildNode(qualifiedName, namespaceURI);
			// Null removes the child, while an empty string keeps it with empty text. A new child
			// is created only when text is set and none exists yet.
			if (innerText != null)
			{
				if (node == null)
					node = AddElement(qualifiedName, namespaceURI);
				node.InnerText = innerText;
			}
			else
			{
				if (node != null)
					RemoveChild(node);
			}
		}
	}
}
