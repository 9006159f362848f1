[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Prirador.SharePoint.BulkCheckIn")] // 019 uses this ListHelper
namespace Prirador.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Web.UI.WebControls;
    using Microsoft.SharePoint;

    /// <summary>
    /// SharePoint extension helpers
    /// </summary>
    internal static partial class ListHelper
    {
        /// <summary>
        /// Runs the code with SharePoint's catching of access denied exceptions switched off,
        /// so that such exceptions reach the caller. The previous setting is restored afterwards.
        /// </summary>
        /// <param name="codeToRun">Code to run</param>
        public static void RunElevated(SPSecurity.CodeToRunElevated codeToRun)
        {
            // Captured before the try so the finally block puts back whatever setting was in
            // force, including when this call is nested inside another one.
            bool oldValue = SPSecurity.CatchAccessDeniedException;

            try
            {
                // Switched off inside the try so that an exception thrown by the delegate still
                // passes through the finally block and the setting is restored.
                SPSecurity.CatchAccessDeniedException = false;
                SPSecurity.RunWithElevatedPrivileges(codeToRun);
            }
            finally
            {
                SPSecurity.CatchAccessDeniedException = oldValue;
            }
        }

        /// <summary>
        /// Getting List Views with ReadOnlyView is false, Hidden is false and RequiresClientIntegration if false
        /// </summary>
        /// <param name="list">SPList</param>
        /// <returns>List of SPView</returns>
        internal static List<SPView> GetVisibleViews(this SPList list)
        {
            // A view is dropped if any one of the three flags is set, so only views that are not
            // hidden, need no client integration and are not read-only remain, in the list's own
            // order.
            return list.Views.Cast<SPView>().Where(w => !(w.Hidden || w.RequiresClientIntegration || w.ReadOnlyView)).ToList();
        }

        /// <summary>
        /// Get list fields
        /// </summary>
        /// <param name="list">SPList</param>
        /// <returns>List of SPField</returns>
        internal static List<SPField> GetEditableFields(this SPList list)
        {
            if (list == null)
            {
                throw new ArgumentNullException("Param 'list' is null");
            }

            var results = new List<SPField>();
            foreach (SPField field in list.Fields)
            {
                // ShowInEditForm is nullable, and only an explicit false excludes a field; a null
                // value lets the field go on to the remaining checks.
                if (field.ShowInEditForm == false)
                {
                    continue;
                }

                // Content type and workflow name are excluded by their built-in IDs, so they are
                // skipped even when they are neither hidden nor read-only.
                if (!field.Hidden && !field.ReadOnlyField && !field.Id.Equals(SPBuiltInFieldId.ContentType)
                    && !field.Id.Equals(SPBuiltInFieldId.WorkflowName))
                {
                    // These types are excluded regardless of their flags; every other type that
                    // has passed the checks above is added.
                    switch (field.Type)
                    {
                        case SPFieldType.Computed:
                        case SPFieldType.File:
                        case SPFieldType.Attachments:
                        case SPFieldType.Recurrence:
                        case SPFieldType.CrossProjectLink:
                        case SPFieldType.AllDayEvent:
                            // Inside the switch, continue moves on to the next field of the
                            // foreach loop.
                            continue;
                        default:
                            results.Add(field);
                            break;
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Extension. IsEmpty mothod. Indicates whether System.Collections.Generic.IEnumerable<TSource> is empty
        /// </summary>
        /// <typeparam name="TSource">any</typeparam>
        /// <param name="source">IEnumerable</param>
        /// <returns>True - IEnumerable is empty; False - IEnumerable has any element</returns>
        public static bool IsEmpty<TSource>(this IEnumerable<TSource> source)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source is null");
            }

            // Any() stops at the first element, so a lazy sequence is read by at most one item.
            return !source.Any();
        }

        /// <summary>
        /// Checks if a view with that name alreday exists in that list.
        /// </summary>
        /// <param name="list">List where we need to check.</param>
        /// <param name="viewName">Name of the view</param>
        /// <returns>True if a view exists.</returns>
        public static bool HasView(this SPList list, string viewName)
        {
            // Null or empty names return false without enumerating the views.
            if (string.IsNullOrEmpty(viewName))
            {
                return false;
            }

            foreach (SPView view in list.Views)
            {
                // Both sides are lowercased with the invariant culture, so "All Items" matches
                // "all items" regardless of the current culture.
                if (view.Title.ToLowerInvariant().Equals(viewName.ToLowerInvariant()))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Check exists web
        /// </summary>
        /// <param name="webUrl">Web url</param>
        /// <returns>True - exists; False - not exists</returns>
        public static bool SiteExists(string webUrl)
        {
            try
            {
                // OpenWeb() opens the web the URL points to, and both objects are disposed before
                // the result is returned.
                using (var site = new SPSite(webUrl))
                {
                    using (var web = site.OpenWeb())
                    {
                        return web.Exists;
                    }
                }
            }
            catch
            {
                // Any failure, whether a malformed URL, a missing site or denied access, is
                // reported as the site not existing.
                return false;
            }
        }

        /// <summary>
        /// Populate Dropdown Views for current List
        /// </summary>
        /// <param name="ddl">DropDownList in view</param>
        /// <param name="list">SPList</param>
        internal static void FillViews(DropDownList ddl, SPList list)
        {
            FillViews(ddl, list, false);
        }

        /// <summary>
        /// Populate Dropdown Views for current List
        /// </summary>
        /// <param name="ddl">DropDownList in view</param>
        /// <param name="list">SPList</param>
        /// <param name="skipClear">Skip clearing the items</param>
        internal static void FillViews(DropDownList ddl, SPList list, bool skipClear)
        {
            if (list == null)
            {
                throw new ArgumentNullException("Param 'list' is null");
            }

            if (!skipClear)
            {
                ddl.Items.Clear();
            }

            // Item values are view ID GUIDs as strings, so a selection can be resolved back to a
            // view even when titles repeat.
            foreach (var view in GetVisibleViews(list))
            {
                ddl.Items.Add(new ListItem(view.Title, view.ID.ToString()));
            }
        }

        /// <summary>
        /// Populate Dropdown Lists for current web
        /// </summary>
        /// <param name="ddl">DropDownList in view</param>
        /// <param name="web">SPWeb</param>
        internal static void FillLists(DropDownList ddl, SPWeb web)
        {
            FillLists(ddl, web, false);
        }

        /// <summary>
        /// Populate Dropdown Lists for current web
        /// </summary>
        /// <param name="ddl">DropDownList in view</param>
        /// <param name="web">SPWeb</param>
        /// <param name="skipClear">Skip clearing the items</param>
        internal static void FillLists(DropDownList ddl, SPWeb web, bool skipClear)
        {
            if (ddl == null)
            {
                throw new ArgumentNullException("Param 'ddl' is null");
            }

            if (web == null)
            {
                throw new ArgumentNullException("Param 'web' is null");
            }

            if (!skipClear)
            {
                ddl.Items.Clear();
            }

            // Hidden lists are left out, and the rest are sorted by title with the default string
            // comparer.
            var pairs = web.Lists
                .Cast<SPList>()
                .Where(l => !l.Hidden)
                .Select(l => new { Title = l.Title, ID = l.ID.ToString() })
                .OrderBy(p => p.Title);

            foreach (var pair in pairs)
            {
                ddl.Items.Add(new ListItem(pair.Title, pair.ID));
            }
        }
    }
}
