/*
 * Writes diagnostic messages for the password reset web part to the SharePoint trace log and
 * swallows every exception, so a logging failure never reaches the caller. WriteLog always goes
 * through SharePointTraceProvider with an area the caller supplies. WriteTrace2 prefers the farm's
 * SPDiagnosticsService and falls back to that same provider, with a fixed area, only when the
 * local service is null.
 */
using System.Web;

namespace Prirador.SharePoint.PasswordResetWebpart
{
    internal static class PasswordResetLogger
    {
        /// <summary>
        /// Each call creates and disposes its own provider, so nothing is shared between calls. The
        /// empty catch also covers a failure in the provider's constructor.
        /// </summary>
        internal static void WriteLog(string area, string message)
        {
            try
            {
                using (SharePointTraceProvider log = new SharePointTraceProvider())
                {
                    log.WriteMessageDetailed(SharePointTraceProvider.PackFourChars("vprw"), SharePointTraceProvider.TraceLevel.Level15,
                              "Prirador.SharePoint.PasswordReset.dll", area, "Web Parts",
                              message);
                }
            }
            catch
            {
            }
        }

        internal static void WriteTrace2(string message)
        {
            try
            {
                // When Local is null, the message still goes out through the same provider call
                // WriteLog makes, with the area fixed instead of passed in.
                if (Microsoft.SharePoint.Administration.SPDiagnosticsService.Local != null)
                {
                    Microsoft.SharePoint.Administration.SPDiagnosticsService.Local.WriteTrace(
                        1, 
                        new Microsoft.SharePoint.Administration.SPDiagnosticsCategory(
                            "vprw", 
                            Microsoft.SharePoint.Administration.TraceSeverity.Monitorable, 
                            Microsoft.SharePoint.Administration.EventSeverity.Information), 
                        Microsoft.SharePoint.Administration.TraceSeverity.Monitorable, 
                        message);
                }
                else
                {
                    WriteEtw(); // in a method of its own: Mono cannot load EventProvider, so no method that names it runs there
                    void WriteEtw() {
                    using (SharePointTraceProvider log = new SharePointTraceProvider())
                    {
                        log.WriteMessageDetailed(SharePointTraceProvider.PackFourChars("vprw"), SharePointTraceProvider.TraceLevel.Level15,
                                  "Prirador.SharePoint.PasswordReset.dll", "Prirador Sharepoint Password Reset", "Web Parts",
                                  message);
                    }
                    }
                }
            }
            catch
            {
            }
        }
    }
}
