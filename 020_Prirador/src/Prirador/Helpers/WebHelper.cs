namespace Prirador.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using Microsoft.SharePoint;
    using Prirador.Licensing.Helpers;

    /// <summary>
    /// Provides helper member functions for the web project.
    /// </summary>
    public static class WebHelper
    {
        /// <summary>
        /// Selects the List items at the value
        /// </summary>
        /// <param name="ddl">The DDL.</param>
        /// <param name="value">The value.</param>
        /// <returns>true if item exists and selected.</returns>
        internal static bool SelectByValueIgnoreCase(this DropDownList ddl, string value)
        {
            // Item values are compared with the value ignoring case, so an item stored in mixed
            // case, such as "AbC", is found.
            ListItem item = ddl.Items.Cast<ListItem>()
                            .FirstOrDefault(i => string.Equals(i.Value, value, StringComparison.OrdinalIgnoreCase));

            if (item == null)
            {
                return false;
            }

            // Selection is cleared first because a DropDownList allows only one selected item.
            ddl.ClearSelection();
            item.Selected = true;
            return true;
        }

        /// <summary>
        /// Selects the List items at the index
        /// </summary>
        /// <param name="ddl">The DDL.</param>
        /// <param name="index">The index.</param>
        /// <returns>true if item exists and selected.</returns>
        internal static bool SelectByIndex(this DropDownList ddl, int index)
        {
            // The indexer throws for an index outside 0 to Count-1 rather than returning null.
            ListItem item = ddl.Items[index];

            if (item == null)
            {
                return false;
            }

            ddl.ClearSelection();
            item.Selected = true;
            return true;
        }

        /// <summary>
        /// Finds the control recursive.
        /// Usage: Control control = FindControlRecursive(this, "ControlId");
        /// </summary>
        /// <param name="Root">The root.</param>
        /// <param name="Id">The id.</param>
        /// <returns>
        /// result or null
        /// </returns>
        public static Control FindControlRecursive(Control Root, string Id)
        {
            // The root itself is checked first, so the search is depth-first in pre-order and the
            // first match in document order is returned.
            if (Root.ID == Id)
            {
                return Root;
            }

            Control ctrl = null;

            foreach (Control ctl in Root.Controls)
            {
                ctrl = FindControlRecursive(ctl, Id);

                if (ctrl != null)
                {
                    return ctrl;
                }
            }

            return null;
        }

        /// <summary>
        /// Finds the control recursive.
        /// </summary>
        /// <param name="collection">The control collection.</param>
        /// <param name="Id">The id.</param>
        /// <returns>result or null</returns>
        public static Control FindControlRecursive(ControlCollection collection, string Id)
        {
            Control ctrl = null;
            // Only the controls in the collection and their descendants are searched; the control
            // that owns the collection is not compared.
            foreach (Control controla in collection)
            {
                ctrl = FindControlRecursive(controla, Id);

                if (ctrl != null)
                {
                    return ctrl;
                }
            }

            return null;
        }

        /// <summary>
        /// Find controls of type T
        /// </summary>
        /// <typeparam name="T">Type of the controls</typeparam>
        /// <param name="root">The root.</param>
        /// <returns>Controls of type T, the root included</returns>
        public static List<T> FindControlRecursive<T>(Control root) where T : class
        {
            var res = new List<T>();
            // The root is included when it is of type T, so a search started on a T returns that
            // control first.
            var c = root as T;
            if (c != null)
                res.Add(c);

            foreach (Control ctrl in root.Controls)
            {
                var childControls = FindControlRecursive<T>(ctrl);
                if (childControls.Any())
                    res.AddRange(childControls);
            }
            return res;
        }

        /// <summary>
        /// SPLists
        /// </summary>
        /// <param name="webId">webId</param>
        /// <returns>SPLists</returns>
        internal static SPListCollection WebListsById(Guid webId)
        {
            // Guid.Empty is rejected before the lookup in AllWebs.
            if (webId.Equals(Guid.Empty))
            {
                throw new NullReferenceException("WebHelper.WebLists(Guid webId)");
            }

            // Only webs inside the current request's site collection can be found by this ID.
            return SPContext.Current.Site.AllWebs[webId].Lists;
        }

        /// <summary>
        /// Returns Web Lists collection for the Web
        /// </summary>
        /// <param name="siteCollectionUrl">Site collection url</param>
        /// <param name="webUrl">Web Url</param>
        /// <returns>Lists collection</returns>
        internal static SPListCollection WebListsByUrl(string siteCollectionUrl, string webUrl)
        {
            // The two URLs are checked together, so an empty value in either one throws.
            if (string.IsNullOrEmpty(siteCollectionUrl) || string.IsNullOrEmpty(webUrl))
            {
                throw new NullReferenceException("WebHelper.WebList(string siteCollectionUrl, string webUrl)");
            }

            try
            {
                // The site is opened from siteCollectionUrl and the web is opened at webUrl within
                // it; both stay open so the returned collection remains usable.
                var site = new SPSite(siteCollectionUrl);
                SPWeb web = site.OpenWeb(webUrl);
                return web.Lists;
            }
            catch (Exception ex)
            {
                // The full exception text is logged through the trace provider before it reaches
                // the caller.
                PriradorTraceProvider.WriteLicensingTrace(ex.ToString());
                throw ex;
            }
        }
    }
}
