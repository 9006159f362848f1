using System;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.X
{
    /// <summary>
    /// The jabber:x:delay element, marking a message as delivered late.
    /// </summary>
    public class Delay : XmppElement
    {
        public const string TagName = "x";

        public Delay(XmppDocument doc)
            : base(Delay.TagName, "jabber:x:delay", doc)
        {
        }

        public string From
        {
            get
            {
                return this.GetAttribute("from");
            }

            set
            {
                this.SetAttribute("from", value);
            }
        }

        public DateTime Stamp
        {
            get
            {
                // Parsed with the current culture. A missing stamp attribute makes this throw.
                return DateTime.Parse(this.GetAttribute("stamp"));
            }

            set
            {
                // yyyy-MM-ddTHH:mm:ss
                this.SetAttribute("stamp", value.ToString("s"));
            }
        }
    }
}
