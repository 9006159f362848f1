/*
 * Provides two kinds of helper: one runs a delegate against a web with AllowUnsafeUpdates switched
 * on, and one writes messages and exceptions to the SharePoint diagnostics trace log.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Prirador.SharePoint.WorkflowMonitor.Helpers
{
    static class Extensions
    {
        internal delegate void CodeToRunUnsafe();

        internal static void RunUnsafeUpdates(this SPWeb web, CodeToRunUnsafe code)
        {
            // The old setting is saved so the finally block can restore it even when the code
            // throws. Exceptions are logged and then rethrown to the caller.
            bool isAllowUnsafeUpdates = web.AllowUnsafeUpdates;
            web.AllowUnsafeUpdates = true;

            try
            {
                code();
            }
            catch (Exception ex)
            {
                LogHelper.WriteToLog(ex);
                throw;
            }
            finally
            {
                web.AllowUnsafeUpdates = isAllowUnsafeUpdates;
            }
        }
    }

    static class LogHelper
    {
        internal static void WriteToLog(String msg)
        {
            SPDiagnosticsService service = SPDiagnosticsService.Local;

            // Nothing is written without a local diagnostics service. Every message, progress text
            // included, goes out at Unexpected severity under category Prirador.Monitor with trace
            // id 1.
            if (service != null)
            {
                SPDiagnosticsCategory category = new SPDiagnosticsCategory("Prirador.Monitor", TraceSeverity.Unexpected, EventSeverity.Error);
                service.WriteTrace(1, category, TraceSeverity.Unexpected, msg);
            }
        }

        internal static void WriteToLog(Exception ex)
        {
            WriteToLog(ex.ToString());
        }
    }
}
