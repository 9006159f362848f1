/*
 * Writes messages to the SharePoint unified logging service under one category name, at
 * Monitorable severity for information and High for errors. Each call looks up the local
 * diagnostics service, skips writing when it is null and swallows any exception, so logging never
 * interrupts the caller.
 */
using Microsoft.SharePoint.Administration;

internal static class DiagnosticsWriter
{
    public static string CategoryName = "Prirador.Kanban";
    /// <summary>
    /// Both categories share CategoryName and differ only in their trace and event severity.
    /// </summary>
    static SPDiagnosticsCategory _sdcCategoryInfo = new SPDiagnosticsCategory(
        CategoryName,
        TraceSeverity.Monitorable,
        EventSeverity.Information);
    static SPDiagnosticsCategory _sdcCategoryError = new SPDiagnosticsCategory(
        CategoryName,
        TraceSeverity.High,
        EventSeverity.Error);

    internal static void WriteDiagnostic(string message)
    {
        try
        {
            SPDiagnosticsService diagSvc = SPDiagnosticsService.Local;
            if (diagSvc != null)
            {
                diagSvc.WriteTrace(
                    1,
                    _sdcCategoryInfo,
                    TraceSeverity.Monitorable, message);
            }
        }
        catch
        {

        }
    }

    internal static void WriteErrorDiagnostic(string message)
    {
        try
        {
            SPDiagnosticsService diagSvc = SPDiagnosticsService.Local;
            if (diagSvc != null)
            {
                diagSvc.WriteTrace(
                    1,
                    _sdcCategoryError,
                    TraceSeverity.High, message);
            }
        }
        catch
        { }
    }
}
