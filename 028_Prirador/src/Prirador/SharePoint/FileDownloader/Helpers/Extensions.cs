using System;
using System.Web.Script.Serialization;

namespace Prirador.SharePoint.FileDownloader.Helpers
{
    /// <summary>Small extensions the part calls (defined nowhere; written from their callers).</summary>
    internal static class Extensions
    {
        internal static string ToJavaScriptString(this object value) { return new JavaScriptSerializer().Serialize(value); }
        internal static string ToJson(this object value) { return new JavaScriptSerializer().Serialize(value); }
        internal static void ThrowIfNull(this object value, string name) { if (value == null) throw new ArgumentNullException(name); }
        /// <summary>Throws when the request value named so is missing.</summary>
        internal static void RequireValueFrom(this string value, string name) { if (string.IsNullOrEmpty(value) || value == "null") throw new ArgumentNullException(name); }
        /// <summary>Selects the entry with this value, if the drop-down has one.</summary>
        internal static void SelectItemIfExist(this System.Web.UI.WebControls.DropDownList dropDown, string value) { FDUtility.SelectItemInDropdown(dropDown, value); }
        internal static string GetLocalizedString(this string key) { return Prirador.Helpers.ResourceHelper.GetLocalizedString(key); }
    }
}
