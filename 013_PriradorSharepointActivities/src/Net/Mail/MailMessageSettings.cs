namespace Prirador.Sharepoint.Activities.Net.Mail
{
  // holds settings required for each mail activity
  // the argument names are self-explanatory
  class MailMessageSettings
  {
    /// <summary>
    /// Every field is assigned only here. They are internal, so only this assembly reads them.
    /// </summary>
    internal MailMessageSettings(string address, bool isHtml, bool useSsl, MailTransport transport)
    {
      Address = address;
      IsHtml = isHtml;
      Transport = transport;
      UseSsl = useSsl;
    }

    internal bool IsHtml;
    internal MailTransport Transport;
    internal string Address;
    internal bool UseSsl;
  }
}
