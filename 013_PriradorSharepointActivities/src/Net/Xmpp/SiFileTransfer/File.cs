/*
 * File-transfer 'file' element. Name, size, hash and date are attributes, the description is a
 * 'desc' child, and Range returns an optional 'range' child in the same namespace.
 */
using System;

namespace Prirador.Sharepoint.Activities.Net.Xmpp.SiFileTransfer {

  public class File : XmppElement {

    public const string TagName = "file";

    public File(XmppDocument document)
      : base(TagName, "http://jabber.org/protocol/si/profile/file-transfer", document) {
    }

    public string FileName {
      get { return GetAttribute("name"); }
      set { SetAttribute("name", value); }
    }

    public long Size {
      // long.Parse throws when the size attribute is missing or is not a number; the setter
      // rejects negative values.
      get { return long.Parse(GetAttribute("size")); }
      set {
        if (value < 0) {
          throw new ArgumentOutOfRangeException("size");
        }

        SetAttribute("size", value.ToString());
      }
    }

    public string Hash {
      get { return GetAttribute("hash"); }
      set { SetAttribute("hash", value); }
    }

    public DateTime Date {
      get { return DateTime.Parse(GetAttribute("date")); }
      // Written in the sortable 's' pattern yyyy-MM-ddTHH:mm:ss without an offset, and read back
      // with DateTime.Parse.
      set { SetAttribute("date", value.ToString("s")); }
    }

    public string Description {
      get { return GetChildNodeInnerText("desc", "http://jabber.org/protocol/si/profile/file-transfer"); }
      set { SetChildNodeInnerText("desc", "http://jabber.org/protocol/si/profile/file-transfer", value); }
    }

    public Range Range {
      // Yields null when there is no range child. A child that is found must be a Range instance,
      // or the cast throws.
      get { return (Range) SelectChildNode("range", "http://jabber.org/protocol/si/profile/file-transfer"); }
    }
  }
}
