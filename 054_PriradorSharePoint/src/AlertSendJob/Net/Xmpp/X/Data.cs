/*
 * Wraps the x element of the jabber:x:data namespace, giving typed access to its type attribute,
 * its title and instructions children and its field children.
 */
using System;
using System.Xml;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.X
{
    public class Data : XmppElement
    {
        public const string TagName = "x";

        public Data(XmppDocument doc)
            : base(Data.TagName, "jabber:x:data", doc)
        {
        }

        public DataFormType FormType
        {
            get
            {
                // A missing or empty type attribute maps to None. Any other text is parsed
                // case-insensitively against the enum, so text that is neither a member name nor a
                // number throws. The setter writes the lower-cased name, so reading it back gives
                // the same member.
                if (GetAttribute("type") == String.Empty)
                {
                    return DataFormType.None;
                }

                return (DataFormType)Enum.Parse(typeof(DataFormType), this.GetAttribute("type"), true);
            }

            set
            {
                SetAttribute("type", value.ToString().ToLower());
            }
        }

        public string Title
        {
            get
            {
                return this.GetChildNodeInnerText("title", "jabber:x:data");
            }

            set
            {
                this.SetChildNodeInnerText("title", "jabber:x:data", value);
            }
        }

        public string Instructions
        {
            get
            {
                return this.GetChildNodeInnerText("instructions", "jabber:x:data");
            }

            set
            {
                this.SetChildNodeInnerText("instructions", "jabber:x:data", value);
            }
        }

        /// <summary>
        /// Query Result Fields.
        /// </summary>
        public XmlNodeList FieldItems
        {
            get
            {
                // The XPath query needs a prefix bound to the namespace to match namespaced
                // children, and it returns only direct field children.
                XmlNamespaceManager manager = new XmlNamespaceManager(this.OwnerDocument.NameTable);
                manager.AddNamespace("r", "jabber:x:data");

                return this.SelectNodes("r:field", manager);
            }
        }
    }
}
