/*
 * Collects the outcome of sending one subscription's alerts: success and error counts, the IDs of
 * the items that were sent, and the text of each exception. SendEmailJob gets one back from
 * Master.SendMessages, or adds an error to a fresh one when the send throws. It then reads it to
 * choose which pending items to delete and what last run status to write.
 */
using System;
using System.Collections.Generic;

namespace Prirador.SharePoint.AlertSendJob
{
    class AlertProcessingInfo
    {
        int _successCount = 0;
        int _errorCount = 0;
        List<int> _successItems = new List<int>();
        string _errorDescription = string.Empty;
        internal int SuccessCount
        {
            get { return _successCount; }
            set { _successCount = value; }
        }
        internal int ErrorCount
        {
            get { return _errorCount; }
            private set { _errorCount = value; }
        }
        internal List<int> SuccessItems
        {
            get { return _successItems; }
            private set { _successItems = value; }
        }
        internal string ErrorDescription
        {
            get { return _errorDescription; }
            set { _errorDescription = value; }
        }
        internal AlertProcessingInfo()
        {
            this.ErrorDescription = string.Empty;
            this.SuccessItems = new List<int>();
        }
        internal AlertProcessingInfo(int success, int errorCount)
        {
            this.SuccessItems = new List<int>();
            this.ErrorDescription = string.Empty;
            this.SuccessCount = success;
            this.ErrorCount = errorCount;
        }
        /// <summary>
        /// Appends rather than replaces, so repeated calls keep every ID passed in.
        /// </summary>
        internal void AddSuccessItems(List<int> successItems)
        {
            this.SuccessItems.AddRange(successItems);
        }
        /// <summary>
        /// Adds count to ErrorCount; each non-null exception also appends its full text and a
        /// newline, so a null one only raises the count.
        /// </summary>
        internal void AddErrors(int count, Exception e)
        {
            this.ErrorCount += count;
            if (e != null)
                this.ErrorDescription += e.ToString() + Environment.NewLine;
        }

    }
}
