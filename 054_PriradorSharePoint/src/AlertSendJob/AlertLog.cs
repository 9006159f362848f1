/*
 * Holds the per-alert log record that the send job stores as JSON on the alert's configuration
 * item and reloads before each update.
 */
using System.Collections.Generic;
using Prirador.SharePoint.AlertsReceivers;
using Prirador.SharePoint.AlertWebPart;

namespace Prirador.SharePoint.AlertSendJob
{
    public class AlertLog
    {
        public string LastResult { get; set; }
        public string LastError { get; set; }
        public string LastMessage { get; set; }
        public string LastNotification { get; set; }
        public string LastSave { get; set; }
        public string Server { get; set; }
        public List<string> Runs { get; set; }

        /// <summary>
        /// A new log starts with every text field empty and an empty run list. A missing or
        /// unreadable stored log therefore becomes a blank record rather than one with null fields.
        /// </summary>
        public AlertLog()
        {
            this.Runs = new List<string>();
            this.LastResult = string.Empty;
            this.LastError = string.Empty;
            this.LastMessage = string.Empty;
            this.LastSave = string.Empty;
            this.Server = string.Empty;
            this.LastNotification = string.Empty;
        }
    }
}
