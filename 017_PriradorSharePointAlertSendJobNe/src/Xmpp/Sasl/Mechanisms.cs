using System;
using System.Collections;
using System.Xml;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.Sasl
{
    /// <summary>
    /// Sent to list mechanism. Contains a list of Mechanism instances.
    /// </summary>
    public class Mechanisms : XmppElement
    {
        /// <summary>
        /// The element tag name.
        /// </summary>
        public const string TagName = "mechanisms";

        /// <summary>
        /// Initializes a new instance of the <see cref="Mechanisms"/> class.
        /// </summary>
        /// <param name="ownerDocument">The owner document.</param>
        public Mechanisms(XmppDocument ownerDocument)
            : base("mechanisms", "urn:ietf:params:xml:ns:xmpp-sasl", ownerDocument) { }

        /// <summary>
        /// Gets the mechanism list.
        /// </summary>
        /// <value>The mechanism list.</value>
        public string[] MechanismList
        {
            get
            {
                ArrayList mechanismNames = new ArrayList();
                XmlNamespaceManager namespaceManager = new XmlNamespaceManager(this.OwnerDocument.NameTable);
                namespaceManager.AddNamespace("sasl", "urn:ietf:params:xml:ns:xmpp-sasl");

                foreach (XmlNode mechanism in this.SelectNodes("sasl:mechanism", namespaceManager))
                    mechanismNames.Add(mechanism.InnerText);

                return (string[])mechanismNames.ToArray(typeof(string));
            }
        }

        /// <summary>
        /// Adds the mechanism.
        /// </summary>
        /// <param name="mechanismName">Name of the mechanism.</param>
        public void AddMechanism(string mechanismName)
        {
            // The cast assumes the owner document creates Mechanism for this name and namespace.
            Mechanism mechanism = (Mechanism)this.OwnerDocument.CreateElement(Mechanism.TagName, "urn:ietf:params:xml:ns:xmpp-sasl");
            mechanism.InnerText = mechanismName;
            base.AppendChild(mechanism);
        }

        /// <summary>
        /// Determines whether contains a mechanism with the specified name in this instance.
        /// </summary>
        /// <param name="Name">The name.</param>
        /// <returns>
        /// 	<c>True</c> if instance contains the specified name; otherwise, <c>false</c>.
        /// </returns>
        public bool ContainsMechanism(string Name)
        {
            foreach (string current in MechanismList)
            {
                // Matching ignores case, whereas RemoveMechanism matches case-sensitively.
                if (string.Equals(current, Name, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Removes the mechanism.
        /// </summary>
        /// <param name="Name">The name.</param>
        public void RemoveMechanism(string Name)
        {
            XmlNamespaceManager namespaceManager = new XmlNamespaceManager(this.OwnerDocument.NameTable);
            namespaceManager.AddNamespace("sasl", "urn:ietf:params:xml:ns:xmpp-sasl");

            foreach (XmlNode mechanism in this.SelectNodes("sasl:mechanism", namespaceManager))
            {
                // Only the first exact match is removed; duplicates stay.
                if (mechanism.InnerText == Name)
                {
                    base.RemoveChild(mechanism);
                    return;
                }
            }
        }

        /// <summary>
        /// Removes all mechanism.
        /// </summary>
        public void RemoveAllMechanism()
        {
            // Removes every child, including text or nodes that are not mechanism elements.
            while (base.LastChild != null)
                base.RemoveChild(base.LastChild);
        }
    }
}
