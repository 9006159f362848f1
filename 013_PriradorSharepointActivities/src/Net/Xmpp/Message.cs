/*
 * Wraps a message stanza. Its type maps between the Type attribute and MessageType through
 * XmppElementUtil, and subject, body and thread are child elements in the stanza's own namespace,
 * read and written through the base class helpers.
 */
namespace Prirador.Sharepoint.Activities.Net.Xmpp {

  public class Message : Stanza {

    public const string TagName = "message";

    public Message(XmppDocument document) : base(TagName, document) {
    }

    /// <summary>
    /// A type that XmppElementUtil cannot map reads as Normal instead of throwing.
    /// </summary>
    public MessageType MessageType {
      get {
        if (XmppElementUtil.CanGetMessageType(Type)) {
          return XmppElementUtil.GetMessageType(Type);
        }
        return MessageType.Normal;
      }
      set { Type = XmppElementUtil.GetString(value); }
    }

    public string Subject {
      get { return GetChildNodeInnerText("subject", NamespaceURI); }
      set { SetChildNodeInnerText("subject", NamespaceURI, value); }
    }

    public string Body {
      get { return GetChildNodeInnerText("body", NamespaceURI); }
      set { SetChildNodeInnerText("body", NamespaceURI, value); }
    }

    public string Thread {
      get { return GetChildNodeInnerText("thread", NamespaceURI); }
      set { SetChildNodeInnerText("thread", NamespaceURI, value); }
    }
  }
}
