using System.Globalization;
using Microsoft.SharePoint;

namespace Prirador.SharePoint.FileDownloader.Helpers
{
    /// <summary>Writes a value to the trace (defined nowhere; written from Model.View).</summary>
    internal static class Logger
    {
        internal static void Log(object value, string name) { TraceProvider.WriteTrace(name + ": " + value); }
    }

    /// <summary>The regional settings the client asks for (defined nowhere; written from Api/Spfx.ashx).</summary>
    internal static class CodePageHelper
    {
        /// <summary>The web's locale (the thread's culture outside a web).</summary>
        internal static string CurrentCultureName { get { return SPContext.Current != null ? SPContext.Current.Web.Locale.Name : CultureInfo.CurrentCulture.Name; } }
        /// <summary>The UI culture's number (RegionalSetting.UICulture is a uint).</summary>
        internal static uint GetCurrentUICultureName() { return (uint)CultureInfo.CurrentUICulture.LCID; }
    }
}
