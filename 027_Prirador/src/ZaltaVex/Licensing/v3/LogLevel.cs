/*
 * Log levels whose values rise with severity: Debug 0, Info 1, Error 2.
 */
using System.Diagnostics;
using System.Xml.XPath;
namespace ZaltaVex.Licensing.v3 {
    internal enum LogLevel {
        Debug = 0,
        Info = 1,
        Error = 2,
    }
}
