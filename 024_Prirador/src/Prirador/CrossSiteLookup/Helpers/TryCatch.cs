using System;
using Microsoft.SharePoint.Administration;
using System.Reflection;

namespace Prirador.CrossSiteLookup.Helpers
{
    /// <summary>
    /// Class TryCatch.
    /// </summary>
    public static class TryCatch 
    {
        /// <summary>
        /// The code passed to Run.
        /// </summary>
        public delegate void RunCode();
        
        /// <summary>
        /// Delegate CatchCode
        /// </summary>
        /// <param name="e">Exception.</param>
        public delegate void CatchCode(Exception e);
        
        /// <summary>
        /// Runs the without exception.
        /// </summary>
        /// <param name="runCode">Run code.</param>
        public static void RunWithoutException(RunCode runCode)
        {
            // Logs the exception, then swallows it.
            Run(runCode, (e) =>{});
        }

        /// <summary>
        /// Runs the specified runCode.
        /// </summary>
        /// <param name="runCode">Run code.</param>
        public static void Run(RunCode runCode)
        {
            // Logs the exception, then rethrows it through ThrowException.
            Run(runCode, ThrowException);
        }

        /// <summary>
        /// Runs the specified runCode.
        /// </summary>
        /// <param name="runCode">Run code.</param>
        /// <param name="catchCode">Catch code.</param>
        public static void Run(RunCode runCode, CatchCode catchCode)
        {
            // Each exception is logged twice: through LogHelper, and under a category named after
            // the product of the assembly that declares runCode.
            try
            {
                runCode();
            }
            catch (Exception ex)
            {
                // Log all exceptions!
                LogHelper.WriteToLog("Prirador ca: " + ex.ToString());
                var svc = Microsoft.SharePoint.Administration.SPDiagnosticsService.Local;
                // The category name comes from the assembly that declares runCode's method.
                svc.WriteTrace(0, new Microsoft.SharePoint.Administration.SPDiagnosticsCategory(GetAssemblyProductAttribute(runCode.Method.ReflectedType.Assembly), TraceSeverity.Monitorable, EventSeverity.ErrorCritical), TraceSeverity.High, ex.Message + ex.StackTrace);
                catchCode(ex);
            }
        }

        /// <summary>
        /// Catch code method: Throw, enable to rethrow the exception.
        /// </summary>
        /// <param name="e">Exception.</param>
        /// <exception cref="Exception">Rethrow exception.</exception>
        public static void ThrowException(Exception e)
        {
            // The original stack trace has already been logged by Run before this is called.
            throw e;
        }

        /// <summary>
        /// Uses AssemblyProduct when present. Otherwise it uses the text before the first comma of
        /// FullName, and "" if both are missing.
        /// </summary>
        private static string GetAssemblyProductAttribute(Assembly assembly)
        {
            var result = "";
            var attributes = assembly.GetCustomAttributes(typeof(AssemblyProductAttribute), false);
            if (0 < attributes.Length)
            {
                result = ((AssemblyProductAttribute) attributes[0]).Product;
            }
            else {
                var name = assembly.FullName;
                 if (!string.IsNullOrEmpty(name))
                        result = name.Split(',')[0];
            }
            return result;
        }
    }
}
