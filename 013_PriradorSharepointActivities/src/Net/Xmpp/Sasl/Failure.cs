/*
 * Models a SASL failure element, whose condition is written as a single child element named after
 * the error. A static Hashtable maps each SaslErrorCondition to its tag name and each tag name
 * back to its condition. The Condition property uses the table in both directions to read that
 * child and to replace it.
 */
using System;
using System.Collections;

namespace Prirador.Sharepoint.Activities.Net.Xmpp.Sasl {

  public class Failure : BaseSaslElement {

    public const string TagName = "failure";

    /// <summary>
    /// Holds both directions in one table: enum keys give tag names and string keys give
    /// conditions. A boxed enum key and a string key never compare equal, so the two halves do not
    /// clash.
    /// </summary>
    private static readonly Hashtable conditionTagNameMappingTable;

    static Failure() {
      conditionTagNameMappingTable = new Hashtable();
      conditionTagNameMappingTable.Add(SaslErrorCondition.Aborted, "aborted");
      conditionTagNameMappingTable.Add(SaslErrorCondition.IncorrectEncoding, "incorrect-encoding");
      conditionTagNameMappingTable.Add(SaslErrorCondition.InvalidAuthzid, "invalid-authzid");
      conditionTagNameMappingTable.Add(SaslErrorCondition.InvalidMechanism, "invalid-mechanism");
      conditionTagNameMappingTable.Add(SaslErrorCondition.MechanismTooWeak, "mechanism-too-weak");
      conditionTagNameMappingTable.Add(SaslErrorCondition.NotAuthorized, "not-authorized");
      conditionTagNameMappingTable.Add(SaslErrorCondition.TemporaryAuthFailure, "temporary-auth-failure");
      conditionTagNameMappingTable.Add("aborted", SaslErrorCondition.Aborted);
      conditionTagNameMappingTable.Add("incorrect-encoding", SaslErrorCondition.IncorrectEncoding);
      conditionTagNameMappingTable.Add("invalid-authzid", SaslErrorCondition.InvalidAuthzid);
      conditionTagNameMappingTable.Add("invalid-mechanism", SaslErrorCondition.InvalidMechanism);
      conditionTagNameMappingTable.Add("mechanism-too-weak", SaslErrorCondition.MechanismTooWeak);
      conditionTagNameMappingTable.Add("not-authorized", SaslErrorCondition.NotAuthorized);
      conditionTagNameMappingTable.Add("temporary-auth-failure", SaslErrorCondition.TemporaryAuthFailure);
    }

    public Failure(XmppDocument document)
      : base(TagName, "urn:ietf:params:xml:ns:xmpp-sasl", document) {
    }

    /// <summary>
    /// Reads the first child in the SASL namespace. With no child, or a name the table lacks, it
    /// reports UndefinedCondition. node.Name is the qualified name, so it matches the table only
    /// when the child has no prefix.
    /// </summary>
    public SaslErrorCondition Condition {
      get {
        var nsm = new System.Xml.XmlNamespaceManager(OwnerDocument.NameTable);
        nsm.AddNamespace("sasl", "urn:ietf:params:xml:ns:xmpp-sasl");
        var node = SelectSingleNode("sasl:*", nsm);
        if (node == null || !conditionTagNameMappingTable.ContainsKey(node.Name)) {
          return SaslErrorCondition.UndefinedCondition;
        }
        return (SaslErrorCondition) conditionTagNameMappingTable[node.Name];
      }
      set {
        // UndefinedCondition has no tag name, so it is refused outright.
        if (value == SaslErrorCondition.UndefinedCondition) {
          throw new Exception("You can not set 'UndefinedCondition' condition.");
        }
        var nsm = new System.Xml.XmlNamespaceManager(OwnerDocument.NameTable);
        nsm.AddNamespace("sasl", "urn:ietf:params:xml:ns:xmpp-sasl");
        var node = SelectSingleNode("sasl:*", nsm);
        // If the existing child already holds the requested condition, nothing changes. Otherwise
        // only that first child is removed before the new one is appended.
        if (node != null) {
          SaslErrorCondition condition = conditionTagNameMappingTable.ContainsKey(node.Name)
              ? (SaslErrorCondition) conditionTagNameMappingTable[node.Name]
              : SaslErrorCondition.UndefinedCondition;
          if (condition == value) {
            return;
          }
          RemoveChild(node);
        }

        // The enum key gives the tag name; for example, NotAuthorized becomes an empty
        // 'not-authorized' element in the SASL namespace.
        var text = (string) conditionTagNameMappingTable[value];
        var newNode = OwnerDocument.CreateElement(text, "urn:ietf:params:xml:ns:xmpp-sasl");
        AppendChild(newNode);
      }
    }
  }
}
