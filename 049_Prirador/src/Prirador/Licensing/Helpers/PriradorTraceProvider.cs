/*
 * Writes a message to the SharePoint unified logging service under a fixed category at Monitorable
 * level. It does nothing when there is no local diagnostics service.
 */
using Microsoft.SharePoint.Administration;


namespace Prirador.Licensing.Helpers
{
	public class PriradorTraceProvider
	{
		internal static void WriteTrace(string c)
		{
			SPDiagnosticsService local = SPDiagnosticsService.Local;
			if (local != null)
			{
				local.WriteTrace(1u, new SPDiagnosticsCategory("Prirador.Licesing", TraceSeverity.Monitorable, EventSeverity.Information), TraceSeverity.Monitorable, c, new object[0]);
			}
		}
	}
}
