using System.Collections.Generic;
using System.Diagnostics.Eventing;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.SharePoint.Administration;
namespace Prirador.SharePoint.FormExtender
{
    /// <summary>
    /// Writes to the SharePoint ULS trace; failures are swallowed so logging never breaks the
    /// caller.
    /// </summary>
    internal static class TraceHelper
    {
        internal static void LogWebPartEvent(string product, string message)
        {
            try
            {
                using (UlsTraceProvider provider = new UlsTraceProvider())
                {
                    // The tag is packed from four ASCII characters by MakeTag; the tag string
                    // needs at least four characters.
                    provider.TraceMessage(UlsTraceProvider.MakeTag("vfec"), UlsTraceProvider.TraceSeverity.Monitorable, "Prirador.SharePoint.ListFormExtender.dll", product, "Web Parts", message);
                }
            }
            catch { }
        }
        internal static void LogFormExtenderMessage(string message)
        {
            try
            {
                using (UlsTraceProvider provider = new UlsTraceProvider())
                {
                    provider.TraceMessage(UlsTraceProvider.MakeTag("vfec"), UlsTraceProvider.TraceSeverity.Monitorable, "Prirador.SharePoint.ListFormExtender.dll", "Prirador Sharepoint List Form Extender", "Web Parts", message);
                }
            }
            catch { }
        }
    }
}
