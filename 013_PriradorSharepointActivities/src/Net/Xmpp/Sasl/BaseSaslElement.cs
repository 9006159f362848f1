/*
 * Shared base for SASL elements whose inner text is Base64, converting between that text and a
 * UTF-8 string.
 */
using System;
using System.Text;

namespace Prirador.Sharepoint.Activities.Net.Xmpp.Sasl {

  public abstract class BaseSaslElement : XmppElement {

    protected BaseSaslElement(string name, string namespaceURI,
        XmppDocument document) : base(name, namespaceURI, document) { }

    /// <summary>
    /// The getter throws FormatException when the text is not valid Base64. For example, inner text
    /// 'dXNlcg==' reads as 'user', and setting 'user' writes 'dXNlcg=='.
    /// </summary>
    public string Base64InnerText {
      get {
        byte[] data = Convert.FromBase64String(InnerText);
        return Encoding.UTF8.GetString(data, 0, data.Length);
      }
      set {
        byte[] data = Encoding.UTF8.GetBytes(value);
        InnerText = Convert.ToBase64String(data, 0, data.Length);
      }
    }

    /// <summary>
    /// Tries a decode and reports any exception as false.
    /// </summary>
    public bool InnerTextIsBase64 {
      get {
        try {
          Convert.FromBase64String(InnerText);
          return true;
        } catch {
          return false;
        }
      }
    }
  }
}
