/*
 * Holds the data for one outgoing message and derives extra recipients from the alerted item.
 * SendPackage groups a subject, a text, the ids of the rows it covers, recipient addresses and
 * attached files. Master.GetExtRecipients fills the recipient list from a lookup column named in
 * the alert configuration.
 */
using System.Collections.Generic;
using Microsoft.SharePoint;

namespace Prirador.SharePoint.AlertSendJob
{
    /// <summary>One message to send: subject, text, the pending rows it covers, recipients from the item, attachments.</summary>
    internal class SendPackage
    {
        internal string subject;
        internal string mess;
        /// <summary>
        /// ids and extRecipients start as empty lists; attaches stays null until it is assigned.
        /// </summary>
        internal List<int> ids = new List<int>();
        internal List<string> extRecipients = new List<string>();
        internal List<SPFile> attaches;

        internal SendPackage() { }

        /// <summary>
        /// The lists are stored by reference, so later changes the caller makes to them also appear
        /// in this package.
        /// </summary>
        internal SendPackage(string subject, string mess, List<int> ids, List<string> extRecipients)
        {
            this.subject = subject;
            this.mess = mess;
            this.ids = ids;
            this.extRecipients = extRecipients;
        }
    }

    internal partial class Master
    {
        /// <summary>Recipients taken from the alerted item: for "6" (lookup), the column the subscription names.</summary>
        private static List<string> GetExtRecipients(SPListItem spConfigItem, string rowXml, SPList sourceList)
        {
            // Returns an empty list unless Recipient Type is exactly "6" and a lookup source
            // column is set.
            var result = new List<string>();
            if (spConfigItem["Recipient Type"] == null || spConfigItem["Recipient Type"].ToString() != "6" || spConfigItem["Recipient Lookup Alert Source"] == null)
                return result;
            var value = GetValueFromXML(rowXml, sourceList, spConfigItem["Recipient Lookup Alert Source"].ToString());
            // The value is split on ';' and ',', each part is trimmed, blank parts are dropped and
            // exact duplicates are removed, so " a@x; b@x,a@x" gives a@x and b@x. A null value
            // gives an empty list.
            foreach (var part in (value ?? string.Empty).Split(';', ','))
                if (part.Trim().Length > 0 && !result.Contains(part.Trim())) result.Add(part.Trim());
            return result;
        }
    }
}
