/*
 * Models the error child of a stanza: a type attribute, an optional legacy numeric code, one
 * condition element and an optional text element. The condition and text elements are in the
 * xmpp-stanzas namespace, and the Condition setter keeps the condition ahead of any text element.
 */
using System.Xml;

namespace Prirador.Sharepoint.Activities.Net.Xmpp {

  public class StanzaError : XmppElement {

    public const string TagName = "error";

    /// <summary>
    /// The element takes the namespace reported by the document's stream element, so
    /// document.StreamElement must exist when this constructor runs.
    /// </summary>
    public StanzaError(XmppDocument document)
      : base(TagName, document.StreamElement.StreamTypeName, document) {
    }

    public StanzaErrorType ErrorType {
      get { return XmppElementUtil.GetStanzaErrorType(GetAttribute("type")); }
      set {
        // Values that have no string form are refused before the attribute is touched.
        if (!XmppElementUtil.CanGetString(value)) {
          throw new System.ArgumentOutOfRangeException();
        }
        SetAttribute("type", XmppElementUtil.GetString(value));
      }
    }

    protected XmlNode GetConditionNode() {
      // Returns the first child in the stanzas namespace whose name XmppElementUtil recognises as
      // a condition, or null.
      foreach (XmlNode node in ChildNodes) {
        if (node.NamespaceURI == "urn:ietf:params:xml:ns:xmpp-stanzas"
            && XmppElementUtil.CanGetStanzaErrorCondition(node.Name)) {
          return node;
        }
      }
      return null;
    }

    protected XmlNode GetTextNode() {
      return SelectChildNode("text", "urn:ietf:params:xml:ns:xmpp-stanzas");
    }

    public StanzaErrorCondition Condition {
      get {
        XmlNode node = GetConditionNode();
        if (node == null) {
          return StanzaErrorCondition.UndefinedCondition;
        }

        return XmppElementUtil.GetStanzaErrorCondition(node.Name);
      }
      set {
        XmlNode node = GetConditionNode();
        if (node != null) {
          StanzaErrorCondition condition = XmppElementUtil.GetStanzaErrorCondition(node.Name);
          // An unchanged condition leaves the element as it is; a different one replaces the old
          // child.
          if (condition == value) {
            return;
          }
          RemoveChild(node);
        }

        XmlNode newNode = OwnerDocument.CreateElement(XmppElementUtil.GetString(value),
          "urn:ietf:params:xml:ns:xmpp-stanzas");
        // Inserting the new condition before an existing text child keeps the condition first.
        XmlNode textNode = GetTextNode();
        if (textNode != null) {
          InsertBefore(newNode, textNode);
        } else {
          AppendChild(newNode);
        }
      }
    }

    public string Text {
      get {
        XmlNode node = GetTextNode();
        if (node != null) {
          return node.InnerText;
        }
        return null;
      }
      // Null removes the text child; any other value updates the text or creates the child at the
      // end.
      set {
        XmlNode node = GetTextNode();
        if (node != null) {
          if (value != null) {
            node.InnerText = value;
          } else {
            RemoveChild(node);
          }
        } else {
          if (value != null) {
            node = OwnerDocument.CreateElement("text", "urn:ietf:params:xml:ns:xmpp-stanzas");
            node.InnerText = value;
            AppendChild(node);
          }
        }
      }
    }

    public int LegacyErrorCode {
      get {
        string legacyText = GetAttribute("code");
        // An empty attribute reads as 0; non-numeric text makes int.Parse throw.
        if (legacyText != string.Empty) {
          return int.Parse(legacyText);
        }
        return 0;
      }
      set { SetAttribute("code", value.ToString()); }
    }
  }
}
