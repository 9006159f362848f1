/*
 * Wraps the SASL mechanisms list, in which each entry is a mechanism child whose inner text is the
 * name. The methods read, add and remove those children through XPath, with a 'sasl' prefix bound
 * to the SASL namespace.
 */
using System;
using System.Xml;
using System.Collections;

namespace Prirador.Sharepoint.Activities.Net.Xmpp.Sasl {

  public class Mechanisms : XmppElement {

    public const string TagName = "mechanisms";

    public Mechanisms(XmppDocument document)
        : base(TagName, "urn:ietf:params:xml:ns:xmpp-sasl", document) {
    }

    /// <summary>
    /// Builds a fresh array on each read, in document order. It is empty when there are no
    /// mechanism children.
    /// </summary>
    public string[] MechanismList {
      get {
        var result = new ArrayList();
        var nsm = new XmlNamespaceManager(OwnerDocument.NameTable);
        nsm.AddNamespace("sasl", "urn:ietf:params:xml:ns:xmpp-sasl");
        var nodes = SelectNodes("sasl:mechanism", nsm);
        foreach (XmlNode node in nodes) {
          result.Add(node.InnerText);
        }

        return (string[])result.ToArray(typeof(string));
      }
    }

    public void AddMechanism(string mechanismName) {
      // The cast needs OwnerDocument.CreateElement to return a Mechanism for this name and
      // namespace; otherwise it throws InvalidCastException.
      var node = (Mechanism)OwnerDocument.CreateElement("mechanism", "urn:ietf:params:xml:ns:xmpp-sasl");
      node.InnerText = mechanismName;
      AppendChild(node);
    }

    /// <summary>
    /// Compares ordinally and ignores case, so 'plain' finds 'PLAIN'.
    /// </summary>
    public bool ContainsMechanism(string Name) {
      foreach (string serverMechanism in MechanismList) {
        if (String.Equals(serverMechanism, Name, StringComparison.OrdinalIgnoreCase)) {
          return true;
        }
      }
      return false;
    }

    public void RemoveMechanism(string Name) {
      var nsm = new XmlNamespaceManager(OwnerDocument.NameTable);
      nsm.AddNamespace("sasl", "urn:ietf:params:xml:ns:xmpp-sasl");
      foreach (XmlNode node in SelectNodes("sasl:mechanism", nsm)) {
        // Unlike ContainsMechanism, this match is case-sensitive, and only the first matching
        // child is removed.
        if (node.InnerText == Name) {
          RemoveChild(node);
          break;
        }
      }
    }

    /// <summary>
    /// Removes every child node, not just the mechanism elements.
    /// </summary>
    public void RemoveAllMechanism() {
      while (LastChild != null) {
        RemoveChild(LastChild);
      }
    }
  }
}
