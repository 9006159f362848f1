using System;
using System.Globalization;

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
                // The legacy compact form is read as UTC; any other is parsed with the current
                // culture. A missing stamp attribute makes this throw.
                string stamp = this.GetAttribute("stamp");
                DateTime result;
                if (DateTime.TryParseExact(stamp, "yyyyMMdd'T'HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out result))
                    return result;
                return DateTime.Parse(stamp);
            }

            set
            {
                // yyyyMMddTHH:mm:ss in UTC
                this.SetAttribute("stamp", value.ToUniversalTime().ToString("yyyyMMdd'T'HH:mm:ss", CultureInfo.InvariantCulture));
            }
        }
    }
}
