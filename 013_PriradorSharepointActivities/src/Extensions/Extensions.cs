// Written from its one caller (ConvertInfoPathToPDF): the argument checks and URL helpers it calls as extensions.
using System;
using Microsoft.SharePoint;

namespace Prirador.Sharepoint.Activities.Extensions
{
    internal static class Extensions
    {
        internal static void InvariantNotNull(this object value)
        {
            if (value == null) throw new ArgumentNullException("value");
        }

        internal static void InvariantNotNullOrEmpty(this string value, string name)
        {
            if (string.IsNullOrEmpty(value)) throw new ArgumentNullException(name);
        }

        internal static bool IsNumeric(this string value) { int number; return int.TryParse(value, out number); }

        internal static bool IsAbsoluteUrl(this string value) { return Uri.IsWellFormedUriString(value, UriKind.Absolute); }

        internal static bool IsGuid(this string value) { Guid id; return Guid.TryParse(value, out id); }

        /// <summary>A web-relative or server-relative URL made absolute against the web ("Lists/Forms" gives "http://h/web/Lists/Forms").</summary>
        internal static string ToAbsoluteUrl(this SPWeb web, string url)
        {
            return url.StartsWith("/") ? new Uri(new Uri(web.Url), url).ToString() : web.Url.TrimEnd('/') + "/" + url;
        }
    }
}
