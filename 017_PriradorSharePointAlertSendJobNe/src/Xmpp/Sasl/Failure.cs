/*
 * Represents the SASL 'failure' element and converts its condition child between the
 * SaslErrorCondition enum and the child's element name in the SASL namespace. A single static
 * Hashtable, filled once by the static constructor, holds both directions of the mapping. The
 * Condition getter looks up the first SASL-namespace child by name. The setter swaps that child
 * for the element named by the table.
 */
using System;
using System.Collections;
using System.Xml;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.Sasl
{
    /// <summary>
    /// Indicates an error during the authentication process.
    /// </summary>
    public class Failure : BaseSaslElement
    {
        /// <summary>
        /// The name of the element to use.
        /// </summary>
        public const string TagName = "failure";

        /// <summary>
        /// Enum keys and string keys share this table without clashing, because a boxed enum never
        /// equals a string.
        /// </summary>
        private static Hashtable saslTable;

        static Failure()
        {
            saslTable = new Hashtable();
            // Enum-to-name entries; the setter uses these to pick the element name to create.
            saslTable.Add(SaslErrorCondition.Aborted, "aborted");
            saslTable.Add(SaslErrorCondition.IncorrectEncoding, "incorrect-encoding");
            saslTable.Add(SaslErrorCondition.InvalidAuthzid, "invalid-authzid");
            saslTable.Add(SaslErrorCondition.InvalidMechanism, "invalid-mechanism");
            saslTable.Add(SaslErrorCondition.MechanismTooWeak, "mechanism-too-weak");
            saslTable.Add(SaslErrorCondition.NotAuthorized, "not-authorized");
            saslTable.Add(SaslErrorCondition.TemporaryAuthFailure, "temporary-auth-failure");

            // Name-to-enum entries, read back by the getter from the child's Name.
            saslTable.Add("aborted", SaslErrorCondition.Aborted);
            saslTable.Add("incorrect-encoding", SaslErrorCondition.IncorrectEncoding);
            saslTable.Add("invalid-authzid", SaslErrorCondition.InvalidAuthzid);
            saslTable.Add("invalid-mechanism", SaslErrorCondition.InvalidMechanism);
            saslTable.Add("mechanism-too-weak", SaslErrorCondition.MechanismTooWeak);
            saslTable.Add("not-authorized", SaslErrorCondition.NotAuthorized);
            saslTable.Add("temporary-auth-failure", SaslErrorCondition.TemporaryAuthFailure);

        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Failure"/> class.
        /// </summary>
        /// <param name="ownerDocument">The ownerDocument.</param>
        public Failure(XmppDocument ownerDocument)
            : base("failure", "urn:ietf:params:xml:ns:xmpp-sasl", ownerDocument) { }

        /// <summary>
        /// Gets or sets the condition.
        /// </summary>
        /// <value>The condition.</value>
        public SaslErrorCondition Condition
        {
            get
            {
                XmlNamespaceManager namespaceManager = new XmlNamespaceManager(this.OwnerDocument.NameTable);
                namespaceManager.AddNamespace("sasl", "urn:ietf:params:xml:ns:xmpp-sasl");

                XmlNode condition = this.SelectSingleNode("sasl:*", namespaceManager);
                // A failure with no SASL child, or with a child whose name is not in the table,
                // reads as UndefinedCondition rather than throwing.
                if (condition == null || !saslTable.ContainsKey(condition.Name))
                    return SaslErrorCondition.UndefinedCondition;
                else
                    return (SaslErrorCondition)saslTable[condition.Name];
            }
            set
            {
                // UndefinedCondition has no table entry, so without this check the lookup below
                // would produce a null element name.
                if (value == SaslErrorCondition.UndefinedCondition)
                    throw new Exception("You can not set 'UndefinedCondition' condition.");

                XmlNamespaceManager namespaceManager = new XmlNamespaceManager(this.OwnerDocument.NameTable);
                namespaceManager.AddNamespace("sasl", "urn:ietf:params:xml:ns:xmpp-sasl");

                XmlNode condition = this.SelectSingleNode("sasl:*", namespaceManager);
                if (condition != null)
                {
                    // An unknown existing child, such as a text element, reads as UndefinedCondition.
                    SaslErrorCondition current = saslTable.ContainsKey(condition.Name)
                        ? (SaslErrorCondition)saslTable[condition.Name]
                        : SaslErrorCondition.UndefinedCondition;
                    // Setting the condition it already holds leaves the element unchanged. For
                    // example, setting NotAuthorized on an element holding <aborted/> reads
                    // Aborted, which differs, so aborted is removed and not-authorized is
                    // appended.
                    if (current == value) return;
                    // Only this first SASL child is removed, so any later SASL children stay in
                    // place.
                    this.RemoveChild(condition);
                }

                XmlNode newCondition = this.OwnerDocument.CreateElement((string)saslTable[value], "urn:ietf:params:xml:ns:xmpp-sasl");
                this.AppendChild(newCondition);
            }
        }
    }
}
