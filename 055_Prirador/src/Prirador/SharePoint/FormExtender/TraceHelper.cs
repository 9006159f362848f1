/*
 * Writes trace lines to the SharePoint diagnostics log under a category named after the product.
 * Each call builds its category and writes with id 0 at Monitorable severity. Any exception is
 * swallowed, so logging never fails the caller.
 */
using System.Collections.Generic;
using System.Diagnostics.Eventing;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.SharePoint.Administration;
namespace Prirador.SharePoint.FormExtender
{
    internal static class TraceHelper
    {
        /// <summary>
        /// The category name is the product text plus " Web Parts". For example, "Prirador" gives
        /// "Prirador Web Parts".
        /// </summary>
        internal static void LogWebPartEvent(string product, string message)
        {
            try
            {
                // ULS through EventProvider (UlsTraceProvider) does not exist under Mono: the line goes to the host's log.
                SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory(product + " Web Parts", TraceSeverity.Monitorable, EventSeverity.Information), TraceSeverity.Monitorable, message);
            }
            catch { }
        }
        internal static void LogFormExtenderMessage(string message)
        {
            try
            {
                // Uses a fixed category name, so these lines can be told apart from those written
                // by LogWebPartEvent.
                SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory("Prirador Sharepoint List Form Extender Web Parts", TraceSeverity.Monitorable, EventSeverity.Information), TraceSeverity.Monitorable, message);
            }
            catch { }
        }
    }
}
