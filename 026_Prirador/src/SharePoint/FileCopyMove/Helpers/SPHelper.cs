/*
 * Fills ASP.NET drop-downs with a web's visible lists and a list's views, selects an entry by
 * value or by text, and checks whether a list or folder can be reached from a site URL. Each
 * existence check opens its own `SPSite`/`SPWeb` from the URL and disposes them. It also turns off
 * SharePoint's access-denied redirect for the duration, so that a permission failure shows up as a
 * `false` or `Unused` result. The bind methods funnel into `SelectItem`, which selects at most one
 * matching entry.
 */
using ms = Microsoft.SharePoint;
using Microsoft.SharePoint;
using System;
using System.Linq;
using System.Web.UI.WebControls;

namespace Prirador.SharePoint.FileCopyMove.Helpers
{
    /// <summary>
    /// class SPHelper
    /// This class SPHelper is used in source and destination file/folder selection.
    /// Source/destination drop-down filled with:
    /// webs (web sites),
    /// lists (document libraries),
    /// content types (folders or/and files)
    /// </summary>
    public static class SPHelper
    {
        /// <summary>
        /// The `Guid` is passed to `GetFolder` as a folder's unique ID. Empty input returns `false`
        /// without opening anything.
        /// </summary>
        internal static bool FolderExists(string siteUrl, Guid webId)
        {
            if (string.IsNullOrEmpty(siteUrl) || Guid.Empty.Equals(webId))
            {
                return false;
            }

            // Calling `OpenWeb()` with no arguments opens the web that `siteUrl` points to, not
            // necessarily the root web.
            using (SPSite site = new SPSite(siteUrl))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    // While `CatchAccessDeniedException` is true, SharePoint handles access-denied
                    // errors by redirecting to its access-denied page. Turning it off lets the
                    // `catch` turn them into `false`, and the `finally` restores the previous
                    // setting on every path.
                    var b = SPSecurity.CatchAccessDeniedException;
                    SPSecurity.CatchAccessDeniedException = false;
                    try
                    {
                        // `GetFolder` returns a folder object even when nothing is there; `Exists`
                        // tells whether it is real.
                        return web.GetFolder(webId).Exists;
                    }
                    catch
                    {
                        return false;
                    }
                    finally {  SPSecurity.CatchAccessDeniedException = b; }

                }
            }
        }


        /// <summary>
        /// The outer `try` also covers a failing `SPSite` constructor, for example a URL that does
        /// not resolve, so this method only ever answers `true` or `false`.
        /// </summary>
        internal static bool ListExists(string siteUrl, Guid listId)
        {
            try
            {
                if (!string.IsNullOrEmpty(siteUrl) && !Guid.Empty.Equals(listId))
                {
                    using (SPSite site = new SPSite(siteUrl))
                    {
                        using (SPWeb web = site.OpenWeb())
                        {
                            var b = SPSecurity.CatchAccessDeniedException;
                            SPSecurity.CatchAccessDeniedException = false;
                            try
                            {
                                // The indexer throws when no list has this ID, so reaching the
                                // `return true` means the list was found and is readable.
                                var list = web.Lists[listId];
                                return true;
                            }
                            catch
                            {
                                return false;
                            }
                            finally {  SPSecurity.CatchAccessDeniedException = b; }
                        }
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// `SPBaseType.Unused` serves as the "no answer" value for empty input, a missing or
        /// unreadable list, and any other error.
        /// </summary>
        internal static SPBaseType GetListBaseType(string siteUrl, Guid listId)
        {
            try
            {
                if (!string.IsNullOrEmpty(siteUrl) && !Guid.Empty.Equals(listId))
                {
                    using (SPSite site = new SPSite(siteUrl))
                    {
                        using (SPWeb web = site.OpenWeb())
                        {
                            var b = SPSecurity.CatchAccessDeniedException;
                            SPSecurity.CatchAccessDeniedException = false;
                            try
                            {
                                return web.Lists[listId].BaseType;
                            }
                            catch
                            {
                                return SPBaseType.Unused;
                            }
                            finally {  SPSecurity.CatchAccessDeniedException = b; }
                        }
                    }
                }
                return SPBaseType.Unused;
            }
            catch
            {
                return SPBaseType.Unused;
            }
        }

        internal static void BindListsOfType(DropDownList ddl, SPWeb web, SPBaseType baseType)
        {
            // Passing `null` as the name makes `SelectItem` return at once, so the first bound
            // entry stays selected.
            BindListsOfTypeSelected(ddl, web, baseType, null, ItemMatchMode.no);
        }
        /// <summary>
        /// the function is used to fill drop-down
        /// control by web names
        ///  - used when creates item
        ///
        /// </summary>
        /// <param name="ddl">drop-down control</param>
        /// <param name="web">SPWeb</param>
        /// <param name="baseType">used to filter needed lists, e.g.
        /// document library SPBaseType.DocumentLibrary</param>
        /// <param name="selectedListName">name of the list to be selected</param>
        /// <param name="selectByText">selected drop-down option should be selected
        /// be text (when you have drop-down by the text)</param>
        internal static void BindListsOfTypeSelected(DropDownList ddl, SPWeb web, SPBaseType baseType, string selectedListName,
                                              ItemMatchMode selectByText)

        {
            // Hidden lists are left out. The key is the list ID as text and the value is the
            // title; `ListItem` takes the text first, so the title is shown and the ID is posted
            // back.
            var lists = from SPList l in web.Lists
                        where (!l.Hidden && l.BaseType == baseType)
                        select new OptionPair<string, string>(l.ID.ToString(), l.Title);

            // Clearing first keeps repeated binding, for example on each postback, from
            // duplicating entries.
            ddl.Items.Clear();
            // Entries are sorted by title with the default string comparison.
            foreach (var l in lists.OrderBy((OptionPair<string, string> l) => l.Value))
            {
                ddl.Items.Add(new ListItem(l.Value, l.Key));
            }
            // With `ItemMatchMode.no`, the match is by value, so `selectedListName` must then hold
            // the list ID text rather than the title.
            SelectListItem(ddl, selectedListName, selectByText);
        }

        /// <summary>
        /// Works like `BindListsOfTypeSelected` without the base-type filter, so document libraries
        /// and other lists are all listed.
        /// </summary>
        internal static void BindVisibleListsSelected(DropDownList ddl, SPWeb web, string selectedListName, ItemMatchMode selectByText)
        {
            var lists = from SPList l in web.Lists
                        where  !l.Hidden
                        select new OptionPair<string, string>(l.ID.ToString(), l.Title);

            ddl.Items.Clear();
            foreach (var l in lists.OrderBy((OptionPair<string, string> l) => l.Value))
            {
                ddl.Items.Add(new ListItem(l.Value, l.Key));
            }

            SelectListItem(ddl, selectedListName, selectByText);
        }

        /// <summary>
        /// Matches by value, so the argument is expected to be a list ID string.
        /// </summary>
        internal static void BindVisibleListsByValue(DropDownList ddl, SPWeb web, string selectedListName)
        {
            BindVisibleListsSelected(ddl, web, selectedListName, ItemMatchMode.no);
        }
        internal static void BindVisibleLists(DropDownList ddl, SPWeb web)
        {
            BindVisibleListsByValue(ddl, web, null);
        }
        /// <summary>
        /// Used to fill views drop-down
        /// filters out views by: PersonalView, ReadOnlyView, Hidden
        /// </summary>
        /// <param name="ddl"></param>
        /// <param name="list">inner list</param>
        internal static void BindViews(DropDownList ddl, SPList list)
        {
            BindViewsSelected(ddl, list, null);
        }
        /// <summary>
        /// Views are added in the order of `list.Views`, unsorted, unlike lists. Hidden,
        /// client-integration and read-only views are skipped, and the match is by value, that is,
        /// by the view ID string.
        /// </summary>
        internal static void BindViewsSelected(DropDownList ddl, SPList list, string selectedViewName)
        {
            ddl.Items.Clear();
            var views = from SPView v in list.Views
                        where (!v.Hidden && !v.RequiresClientIntegration && !v.ReadOnlyView)
                        select new OptionPair<string, string>(v.ID.ToString(), v.Title);
            foreach (var l in views)
            {
                ddl.Items.Add(new ListItem(l.Value, l.Key));
            }
            SelectListItem(ddl, selectedViewName, ItemMatchMode.no);
        }
        /// <summary>
        /// Selects the matching item of the Drop Down List
        /// </summary>
        /// <param name="cDropDownList"></param>
        /// <param name="sTextValue"></param>
        /// <param name="selectByText"></param>
        internal static ListItem SelectListItem(DropDownList cDropDownList, string sTextValue, ItemMatchMode selectByText)
        {
            return SelectItem(cDropDownList, sTextValue, selectByText);
        }
        /// <summary>
        /// A `null` value changes nothing and returns `null`. When no item matches, the current
        /// selection is kept and `null` is returned.
        /// </summary>
        internal static ListItem SelectItem(ListControl control, string value, ItemMatchMode selectByText)
        {
            if (value == null) return null;
            var li = selectByText == ItemMatchMode.no ? control.Items.FindByValue(value) : control.Items.FindByText(value);
            if (li != null)
            {
                // A `DropDownList` throws at render time when more than one item is selected, so
                // the old selection is cleared before the match is marked.
                control.ClearSelection();
                li.Selected = true;
            }
            return li;
        }
        internal static string TreeControlPath = "/_CONTROLTEMPLATES/15/Prirador.SharePoint.FileCopyMove/PriradorTreeControl.ascx";
        /// <summary>
        /// A two-character separator string; `static readonly` rather than `const`, so its value is
        /// read at run time.
        /// </summary>
        internal static readonly string ValueSeparator = "#;";
    }
}
