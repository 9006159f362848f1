/*
 * Writes messages to the farm's trace log and swallows every exception, so tracing never breaks
 * the caller. TraceMessage writes through the local diagnostics service under category "VURF" at
 * Monitorable severity. It falls back to an ETW record through TraceEventProvider only when no
 * local service exists. TraceEvent always uses TraceEventProvider, with a title the caller gives.
 */
using System.Diagnostics;
using System.Diagnostics.Eventing;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Prirador.SharePoint.UserRedirect
{
	internal static class TraceHelper
	{
		internal static void TraceEvent(string title, string message)
		{
			try
			{
				// A provider is created and disposed on each call. The event id is built from the
				// four characters of "vurf".
				using (TraceEventProvider provider = new TraceEventProvider())
				{
					provider.WriteEvent2(
						TraceEventProvider.ToEventId("vurf"),
						TraceEventProvider.EventLevel.Trace,
						"Prirador.SharePoint.UserRedirect.dll",
						title,
						"Web Parts",
						message);
				}
			}
			catch
			{
			}
		}

		internal static void TraceMessage(string message)
		{
			try
			{
				if (Microsoft.SharePoint.Administration.SPDiagnosticsService.Local != null)
				{
					Microsoft.SharePoint.Administration.SPDiagnosticsService.Local.WriteTrace(
						1,
						new Microsoft.SharePoint.Administration.SPDiagnosticsCategory("VURF", Microsoft.SharePoint.Administration.TraceSeverity.Monitorable, Microsoft.SharePoint.Administration.EventSeverity.Information),
						Microsoft.SharePoint.Administration.TraceSeverity.Monitorable,
						message);
				}
				else
				{
					WriteEtw(); // in a method of its own: Mono cannot load TraceEventProvider, so no method that names it runs there
					void WriteEtw() {
					using (TraceEventProvider provider = new TraceEventProvider())
					{
						provider.WriteEvent2(
							TraceEventProvider.ToEventId("vurf"),
							TraceEventProvider.EventLevel.Trace,
							"Prirador.SharePoint.UserRedirect.dll",
							"Prirador User Redirect Feature",
							"Web Parts",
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
