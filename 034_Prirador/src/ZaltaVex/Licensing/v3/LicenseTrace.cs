/*
 * Forwards formatting and logging calls to one shared static LicenseLog, adding true as an extra
 * argument ahead of the caller's values.
 */
namespace ZaltaVex.Licensing.v3
{
    using System.Windows.Forms;

    internal sealed class LicenseTrace
    {
        /// <summary>
        /// Private constructor prevents instances, so callers use only the static methods.
        /// </summary>
        private LicenseTrace()
        {
        }

        public static string Format(string format, params object[] args)
        {
            return log.arc(format, true, args);
        }

        public static void Log(object target, bool flag, params object[] args)
        {
            log.ຆ(target, true, flag, args);
        }

        public static void LogControl(Control control, bool flag, params object[] args)
        {
            log.ຊ(control, true, flag, args);
        }

        private static LicenseLog log = new LicenseLog("ZaltaVex.Licensing.v3");
    }
}
