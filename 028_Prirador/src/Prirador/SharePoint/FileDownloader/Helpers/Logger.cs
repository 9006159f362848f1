using System.Globalization;
using Microsoft.SharePoint;

namespace Prirador.SharePoint.FileDownloader.Helpers
{
    /// <summary>Writes a value to the trace (defined nowhere; written from Model.View).</summary>
    internal static class Logger
    {
        internal static void Log(object value, string name) { TraceProvider.WriteTrace(name + ": " + value); }
        /// <summary>A message alone (FastSearchService's form).</summary>
        internal static void Log(string message) { TraceProvider.WriteTrace(message); }
        /// <summary>Whether the current user may see the item (FastSearchService lists only those; 019's ListHelper.CheckIsValidItem asks edit rights).</summary>
        internal static bool HaveViewItemPermissions(SPListItem item) { return item.DoesUserHavePermissions(SPBasePermissions.ViewListItems); }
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
