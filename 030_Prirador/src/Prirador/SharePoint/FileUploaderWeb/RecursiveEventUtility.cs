using System;
using Microsoft.SharePoint;

namespace Prirador.SharePoint.FileUploaderWeb
{
    /// <summary>
    /// Recurring events (written from Upload.aspx's calls): an occurrence of a recurring event is opened with an
    /// ID such as "5.0.2013-04-01T10:00:00Z", whose item is the number before the first dot.
    /// </summary>
    internal static class RecursiveEventUtility
    {
        /// <summary>Whether the list holds recurring events (it has the recurrence field).</summary>
        public static bool ContainsRecurrency(SPList list)
        {
            return list != null && list.Fields.TryGetFieldByStaticName("fRecurrence") != null;
        }

        /// <summary>The item id of an occurrence id; a plain id comes back as it is.</summary>
        public static string GetID(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return id;
            }
            int dot = id.IndexOf('.');
            return dot < 0 ? id : id.Substring(0, dot);
        }
    }
}
