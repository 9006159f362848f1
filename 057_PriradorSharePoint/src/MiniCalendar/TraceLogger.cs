/*
 * Writes an error message to the SharePoint trace log through SPDiagnosticsService when that
 * service is available. Otherwise it uses an EtwTraceSession registration that is started and
 * stopped around each message.
 */
using System;
using Microsoft.SharePoint.Administration;
namespace Prirador.SharePoint.MiniCalendar
{
    internal static class TraceLogger
    {

        internal static void WriteError(string msg)
        {
            // The catch swallows every exception, including failures of logging itself, so writing
            // a message never throws to the caller.
            try
            {
                if (SPDiagnosticsService.Local != null)
                {
                    // Messages are written under category VMC at Monitorable severity; the other
                    // path tags them with the four-char code vmcc and level Major.
                    SPDiagnosticsCategory cat = new SPDiagnosticsCategory("VMC", TraceSeverity.Monitorable, EventSeverity.Information);
                    SPDiagnosticsService.Local.WriteTrace(1, cat, TraceSeverity.Monitorable, msg);
                }
                else
                {
                    EtwTraceSession.StartTraceSession();
                    EtwTraceSession.WriteTraceEvent(EtwTraceSession.EncodeFourCC("vmcc"),
                               EtwTraceSession.TraceLevel.Major, default(Guid), "Prirador.SharePoint.MiniCalendar.dll", "Prirador Mini Calendar web part",
                               "Web Parts", msg);
                    EtwTraceSession.StopTraceSession();
                }

            }
            catch
            {
            }
        }
    }
}
