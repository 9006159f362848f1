/*
 * Describes a byte range of a file transfer as offset and length attributes, both non-negative
 * longs.
 */
using System;

namespace Prirador.Sharepoint.Activities.Net.Xmpp.SiFileTransfer {

  public class Range : XmppElement {

    public const string TagName = "range";

    public Range(XmppDocument document)
      : base(TagName, "http://jabber.org/protocol/si/profile/file-transfer", document) {
    }

    public long Offset {
      // Reading a missing or non-numeric attribute throws from long.Parse, so the value must be
      // set before it is read.
      get {
        return long.Parse(GetAttribute("offset"));
      }
      set {
        if (value < 0) {
          throw new ArgumentOutOfRangeException("offset");
        }

        SetAttribute("offset", value.ToString());
      }
    }

    public long Length {
      get {
        return long.Parse(GetAttribute("length"));
      }
      set {
        if (value < 0) {
          throw new ArgumentOutOfRangeException("length");
        }

        SetAttribute("length", value.ToString());
      }
    }
  }
}
