/*
 * Runs a delegate and sends any exception through logging before a chosen handler. Run(runCode)
 * rethrows through ThrowException, RunWithoutException swallows through EmptyCatch, and the
 * two-argument Run takes a custom handler. Each caught exception is logged twice: its full text to
 * ErrorLogger, and message plus stack trace to the SharePoint diagnostics log. The diagnostics
 * category is named by GetProductName.
 */
using System;
using Microsoft.SharePoint.Administration;
using System.Reflection;

namespace Prirador.SharePoint.Cross_SiteLookupSelector.Helpers
{
    public static class TryCatch
    {
        public delegate void RunCode();

        public delegate void CatchCode(Exception e);

        /// <summary>
        /// This single shared handler does nothing, so RunWithoutException returns normally after
        /// logging.
        /// </summary>
        private static CatchCode DefaultCatch = new CatchCode(EmptyCatch);

        public static void RunWithoutException(RunCode runCode)
        {
            Run(runCode, DefaultCatch);
        }

        public static void Run(RunCode runCode)
        {
            Run(runCode, new CatchCode(ThrowException));
        }

        public static void Run(RunCode runCode, CatchCode catchCode) 
        {
            try
            {
                runCode();
            }
            catch (Exception e)
            {
                ErrorLogger.TraceError("Prirador ca: " +  e.ToString());

                SPDiagnosticsService diagnosticsService = SPDiagnosticsService.Local;

                // The category name comes from the assembly of the type that the delegate's method
                // is reflected from, so the trace is grouped by the calling code's product.
                diagnosticsService.WriteTrace(0, new SPDiagnosticsCategory(GetProductName(runCode.Method.ReflectedType.Assembly), TraceSeverity.Monitorable, EventSeverity.ErrorCritical), TraceSeverity.High,
                e.Message + e.StackTrace);

                catchCode(e);
            }
        }

        public static void ThrowException(Exception e)
        {
            throw e;
        }

        /// <summary>
        /// Uses the first AssemblyProduct attribute when present. Otherwise it takes the text
        /// before the first comma of the full name, so "Sample.Lookup, Culture=neutral" gives
        /// "Sample.Lookup". With neither, it returns an empty string.
        /// </summary>
        private static String GetProductName(Assembly _Assembly)
        {
            string productName = "";

            var attributes = _Assembly.GetCustomAttributes(typeof(AssemblyProductAttribute), false);
            if (0 < attributes.Length)
            {
                productName = ((AssemblyProductAttribute)attributes[0]).Product;
            }
            else
            {
                string fullName = _Assembly.FullName;

                if (!string.IsNullOrEmpty(fullName))
                {
                    productName = fullName.Split(new char[] { ',' })[0];
                }
            }

            return productName;
        }

        private static void EmptyCatch(Exception e) { }
    }
}
