/*
 * Writes messages to the SharePoint trace log under the Prirador.RI category at Unexpected
 * severity. Any exception raised while logging is swallowed.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Prirador.RelatedItems.Services
{
	internal class SharepointLogger : ILogger
	{
		private readonly SPDiagnosticsCategory _category;
		internal SharepointLogger()
		{
			_category = new SPDiagnosticsCategory("Prirador.RI", TraceSeverity.Unexpected, EventSeverity.Error);
		}

		public void Trace(string message)
		{
			// isGood records whether the elevated write took place. The unelevated retry runs only
			// when the elevated block found no diagnostics service. If the elevated call throws,
			// the catch skips the retry.
			var isGood = false;
			try
			{
				SPSecurity.RunWithElevatedPrivileges(() =>
				{
					var loggingService = SPDiagnosticsService.Local;
					if (loggingService != null)
					{
						loggingService.WriteTrace(1, _category, TraceSeverity.Unexpected, message, new object[0]);
						isGood = true;
					}
				});
				if (!isGood)
				{
					var loggingService = SPDiagnosticsService.Local;
					if (loggingService != null) loggingService.WriteTrace(1, _category, TraceSeverity.Unexpected, message);
				}
			}
			catch { }
		}

		/// <summary>
		/// Logs the whole exception text, including its stack trace.
		/// </summary>
		public void Trace(Exception ex)
		{
			Trace(ex.ToString());
		}
	}
}
