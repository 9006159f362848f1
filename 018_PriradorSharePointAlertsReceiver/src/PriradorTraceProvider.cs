/*
 * Writes messages and exceptions to the SharePoint trace log, creating and disposing a
 * SharePointTraceProvider for each call. Every entry uses the same four-character code "vacc", the
 * same product name and the "Timer" category. Only the first overload lets the caller choose the
 * area name.
 */
using System;


namespace Prirador.SharePoint.AlertsReceivers
{
    public static class PriradorTraceProvider
    {
        public static void WriteTrace(string webPartName, string message)
        {
            using (SharePointTraceProvider log = new SharePointTraceProvider())
            {
                log.TraceMessageWithDetail(SharePointTraceProvider.EncodeFourCC("vacc"), SharePointTraceProvider.TraceLevel.Monitorable, @"Prirador.SharePoint.AlertSendJob.dll", webPartName, "Timer", message);
            }
        }

        public static void WriteTrace(string message)
        {
            using (SharePointTraceProvider log = new SharePointTraceProvider())
            {
                log.TraceMessageWithDetail(SharePointTraceProvider.EncodeFourCC("vacc"), SharePointTraceProvider.TraceLevel.Monitorable, @"Prirador.SharePoint.AlertSendJob.dll", "Prirador Alert Customizer", "Timer", message);
            }
        }
        /// <summary>
        /// Logs the full ex.ToString() text, including the stack trace, at Exception level instead
        /// of Monitorable.
        /// </summary>
        public static void WriteException(Exception ex)
        {
            using (SharePointTraceProvider log = new SharePointTraceProvider())
            {
                log.TraceMessageWithDetail(SharePointTraceProvider.EncodeFourCC("vacc"), SharePointTraceProvider.TraceLevel.Exception, @"Prirador.SharePoint.AlertSendJob.dll", "Prirador Alert Customizer", "Timer", ex.ToString());
            }
        }

    }
}
