/*
 * Sends licensing diagnostic messages to SharePoint's local trace log under a fixed category at
 * Monitorable severity.
 */
using Microsoft.SharePoint.Administration;

namespace Prirador.Licensing.Helpers
{
	public class PriradorTraceProvider {
		internal static void LogTrace(string message) {
			SPDiagnosticsService diagnosticsService = SPDiagnosticsService.Local;
			// Without a local diagnostics service, the message is dropped and no error is raised.
			if (diagnosticsService != null) {
				SPDiagnosticsCategory category = new SPDiagnosticsCategory("Prirador.Licesing", TraceSeverity.Monitorable, EventSeverity.Information);
				diagnosticsService.WriteTrace(1, category, TraceSeverity.Monitorable, message, new object[0]);
			}
		}
	}
}
