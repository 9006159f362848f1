/*
 * Wraps a presence stanza and exposes its type, show, status and priority; the constants hold the
 * type attribute names. Show, status and priority are child elements in the stanza's namespace,
 * handled by the base class helpers.
 */
using System;

namespace Prirador.Sharepoint.Activities.Net.Xmpp {

  public class Presence : Stanza {

    public const string TagName = "presence";
    public const string UnavailableTypeName = "unavailable";
    public const string SubscribeTypeName = "subscribe";
    public const string SubscribedTypeName = "subscribed";
    public const string UnsubscribeTypeName = "unsubscribe";
    public const string UnsubscribedTypeName = "unsubscribed";
    public const string ProbeTypeName = "probe";
    public const string ErrorTypeName = "error";
    public const string InvisibleTypeName = "invisible";

    public Presence(XmppDocument document) : base(TagName, document) { }

    /// <summary>
    /// A type that XmppElementUtil cannot map reads as Unavailable.
    /// </summary>
    public PresenceType PresenceType {
      get {
        if (XmppElementUtil.CanGetPresenceType(Type)) {
          return XmppElementUtil.GetPresenceType(Type);
        }
        return PresenceType.Unavailable;
      }
      set { Type = XmppElementUtil.GetString(value); }
    }

    public string Show {
      get { return GetChildNodeInnerText("show", NamespaceURI); }
      set { SetChildNodeInnerText("show", NamespaceURI, value); }
    }

    public string Status {
      get { return GetChildNodeInnerText("status", NamespaceURI); }
      set { SetChildNodeInnerText("status", NamespaceURI, value); }
    }

    /// <summary>
    /// A missing priority, read as null, becomes 0. Text that is not an integer makes int.Parse
    /// throw FormatException.
    /// </summary>
    public int Priority {
      get {
        string text = GetChildNodeInnerText("priority", NamespaceURI);
        if (text == null) {
          return 0;
        }

        return int.Parse(text);
      }
      set {
        // The range is inclusive: 127 and -128 are accepted, while 128 throws before anything is
        // written.
        if (value < -128 || value > 127) {
          throw new ArgumentOutOfRangeException(
              "value", value, "The value must be an integer between -128 and +127.");
        }

        SetChildNodeInnerText("priority", NamespaceURI, value.ToString());
      }
    }
  }
}
