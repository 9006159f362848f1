/*
 * Hands message formatting and logging calls to one shared TraceLogger, created when the class is
 * first used; each method passes true as the logger's second argument along with the caller's
 * values.
 */
using System.Web;
using System.Windows.Forms;

namespace ZaltaVex.Licensing.v3
{
	/// <summary>
	/// Forwards message formatting and logging calls to a shared trace logger.
	/// </summary>
    internal sealed class LicenseLog
    {
        /// <summary>
        /// Private, so callers go through the static members only.
        /// </summary>
        private LicenseLog()
        {
        }

        #region Instance Members
        public static string Format(string @class, params object[] args)
        {
            return m_Instance.Format(@class, true, args);
        }
        public static void LogMessage(object instance, bool invokeInvokeRequired, params object[] args)
        {
            m_Instance.Invoke(instance, true, invokeInvokeRequired, args);
        }
        public static void LogControlMessage(Control control, bool invokeInvokeRequired, params object[] args)
        {
            // Same forwarding as LogMessage, with the Control passed as the instance argument.
            m_Instance.Invoke(control, true, invokeInvokeRequired, args);
        }
        #endregion

        private static TraceLogger m_Instance = new TraceLogger("ZaltaVex.Licensing.v3");
    }
}
