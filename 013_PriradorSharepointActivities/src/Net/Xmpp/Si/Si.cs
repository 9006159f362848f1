/*
 * Stream initiation 'si' element. Id, mime-type and profile are plain attribute accessors that
 * apply no checks to their values.
 */
namespace Prirador.Sharepoint.Activities.Net.Xmpp.Si {

  public class Si : XmppElement {

    public const string TagName = "si";

    public Si(XmppDocument document)
      : base(TagName, "http://jabber.org/protocol/si", document) {
    }

    public string Id {
      get { return GetAttribute("id"); }
      set { SetAttribute("id", value); }
    }

    public string MimeType {
      get { return GetAttribute("mime-type"); }
      set { SetAttribute("mime-type", value); }
    }

    public string Profile {
      get { return GetAttribute("profile"); }
      set { SetAttribute("profile", value); }
    }
  }
}
