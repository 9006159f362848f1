/*
 * Blocks adding or updating a list item when a configured column's new value already appears in
 * another item. The configuration is stored in the storage list in the root web of the site
 * collection. The settings page writes one entry there per list and column, giving the column's
 * name, type, web URL, list name and a scope. UpdateProperties reads the entries for the item's
 * list and decides which lists to search for each column with a non-empty new value. List scope
 * searches only that list. Web and Site scope search every entry with the same column and type
 * that matches the web URL or the list name. CheckDublicate queries each of those lists, and any
 * hits cancel the event with a single error message.
 */
namespace Prirador.CustomMask
{
    using Microsoft.SharePoint;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Web;

    /// <summary>
    /// The settings page registers this receiver for ItemAdding and ItemUpdating. Both handlers run
    /// the same check, and only when the license check passes; otherwise the change goes through
    /// unchecked.
    /// </summary>
    public class CustomMaskEventReceiver : LicenseEventReceiver
    {
        #region Public Constructors

        public CustomMaskEventReceiver()
        {
            currentContext = HttpContext.Current;
        }

        #endregion Public Constructors

        #region Public Methods

        /// <summary>
        /// Event before item add
        /// </summary>
        /// <param name="properties"></param>
        public override void ItemAdding(SPItemEventProperties properties)
        {
            if (!CheckLicense())
                return;
            UpdateProperties(properties);
        }

        /// <summary>
        /// Event before item update
        /// </summary>
        /// <param name="properties"></param>
        public override void ItemUpdating(SPItemEventProperties properties)
        {
            if (!CheckLicense())
                return;
            UpdateProperties(properties);
        }

        #endregion Public Methods

        #region Private Constants

        /// <summary>
        /// Web scope selects storage entries with the same scope, internal name, column type and
        /// web URL, so the same column on other lists of that web is searched too.
        /// </summary>
        private const string WebScopeQuery = "<Where><And><Eq><FieldRef Name=\"Scope\" /><Value Type=\"Text\">{0}</Value></Eq><And><Eq><FieldRef Name=\"InternalName\" /><Value Type=\"Text\">{1}</Value></Eq><And><Eq><FieldRef Name=\"ColumnType\" /><Value Type=\"Text\">{2}</Value></Eq><Eq><FieldRef Name=\"WebUrl\" /><Value Type=\"Text\">{3}</Value></Eq></And></And></And></Where>";

        /// <summary>
        /// Site scope matches on list name instead of web URL. Lists with that title anywhere in
        /// the site collection that have the same column configured are searched.
        /// </summary>
        private const string SiteScopeQuery = "<Where><And><Eq><FieldRef Name=\"Scope\" /><Value Type=\"Text\">{0}</Value></Eq><And><Eq><FieldRef Name=\"InternalName\" /><Value Type=\"Text\">{1}</Value></Eq><And><Eq><FieldRef Name=\"ColumnType\" /><Value Type=\"Text\">{2}</Value></Eq><Eq><FieldRef Name=\"ListName\" /><Value Type=\"Text\">{3}</Value></Eq></And></And></And></Where>";

        private const string ListIdQuery = "<Where><Eq><FieldRef Name=\"ListId\" /><Value Type=\"Text\">{0}</Value></Eq></Where>";

        /// <summary>
        /// {1} receives the LookupId attribute for User and Lookup columns, so those are compared
        /// by lookup id rather than by display text; {2} is the HTML-encoded value.
        /// </summary>
        private const string FieldValueQuery = "<Where><Eq><FieldRef Name='{0}' {1} /><Value Type='Text'>{2}</Value></Eq></Where>";

        #endregion Private Constants

        #region Private Fields

        private HttpContext currentContext;

        #endregion Private Fields

        #region Private Methods

        /// <param name="properties"></param>
        private void UpdateProperties(SPItemEventProperties properties)
        {
            Guid siteId = properties.SiteId;
            // Event firing is turned off for the whole check and turned back on in finally, even
            // when the elevated code throws.
            EventFiringEnabled = false;
            try
            {
            // The site is reopened by id inside the elevated block, so the storage list and the
            // lists in other webs are read under the elevated account rather than the current
            // user.
            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                using (SPSite currentSite = new SPSite(siteId))
                {
                    using (SPWeb rootWeb = currentSite.RootWeb)
                    {
                        SPList list = rootWeb.Lists["Prirador Custom Identifier Storage list"];
                        SPQuery query = new SPQuery();
                        // Only entries whose ListId matches the list raising the event are
                        // fetched; with none, nothing is searched and the event is left alone.
                        query.Query = string.Format(ListIdQuery, properties.ListId.ToString());
                        SPListItemCollection items = list.GetItems(query);
                        List<string> fieldNames = new List<string>();
                        List<string> fieldValues = new List<string>();
                        foreach (SPListItem item in items)
                        {
                            // The new value is read by the column's internal name, so a column not
                            // set in this change, or set to empty, is skipped.
                            string afterProperties = properties.AfterProperties[item["InternalName"].ToString()] as string;
                            if (string.IsNullOrEmpty(afterProperties))
                                continue;
                            var query2 = new SPQuery();
                            // Enum.Parse throws for stored scope text that is not a Scope name.
                            var currentScope = (Scope)Enum.Parse(typeof(Scope), (item["Scope"].ToString()));
                            switch (currentScope)
                            {
                                case Scope.List:
                                    // List scope searches only the list named by this same entry,
                                    // in the else branch below.
                                    query2.Query = string.Empty;
                                    break;
                                case Scope.Web:
                                    query2.Query = string.Format(WebScopeQuery, currentScope.ToString(), item["InternalName"].ToString(), item["ColumnType"].ToString(), HttpUtility.HtmlEncode(item["WebUrl"].ToString()));
                                    break;
                                case Scope.Site:
                                    query2.Query = string.Format(SiteScopeQuery, currentScope.ToString(), item["InternalName"].ToString(), item["ColumnType"].ToString(), HttpUtility.HtmlEncode(item["ListName"].ToString()));
                                    break;
                            }
                            if (!string.IsNullOrEmpty(query2.Query))
                            {
                                // The result includes this entry itself, so the item's own list is
                                // searched along with the other matching lists. Each entry whose
                                // list has a hit adds another name/value pair.
                                SPListItemCollection col = list.GetItems(query2);
                                foreach (SPListItem current in col)
                                    if (CheckDublicate(currentSite, current, properties.ListItem, afterProperties))
                                    {
                                        fieldNames.Add("'" + item["ColumnName"].ToString() + "'");
                                        fieldValues.Add("'" + afterProperties + "'");
                                    }
                            }
                            else
                            {
                                if (CheckDublicate(currentSite, item, properties.ListItem, afterProperties))
                                {
                                    fieldNames.Add("'" + item["ColumnName"].ToString() + "'");
                                    fieldValues.Add("'" + afterProperties + "'");
                                }
                            }
                        }
                        // Any hit cancels the event. For example, value A-1 found for column Code
                        // gives "Dublicate values 'A-1' for fields 'Code'".
                        if (fieldNames.Count > 0)
                        {
                            var errorMessage = string.Format("Dublicate values {0} for fields {1}", string.Join(" ", fieldValues.ToArray()), string.Join(" ", fieldNames.ToArray()));
                            properties.Status = SPEventReceiverStatus.CancelWithError;
                            properties.ErrorMessage = errorMessage;
                        }
                    }
                }
            });
            }
            finally
            {
                EventFiringEnabled = true;
            }
        }

        /// <summary>
        /// Returns true when the list named by the storage entry, opened from its WebUrl and
        /// ListId, holds an item whose column equals fieldValue, other than currentItem itself.
        /// </summary>
        private bool CheckDublicate(SPSite site, SPListItem listItem, SPListItem currentItem, string fieldValue)
        {
            bool result = false;
            string webUrl = listItem["WebUrl"].ToString();
            Guid listId = new Guid(listItem["ListId"].ToString());
            string internalName = listItem["InternalName"].ToString();
            using (SPWeb web = site.OpenWeb(webUrl))
            {
                SPList list = web.Lists[listId];
                string setLookupId = string.Empty;
                switch (listItem["ColumnType"].ToString())
                {
                    case "User":
                    case "Lookup":
                        setLookupId = "LookupId='true'";
                        break;

                    case "URL":
                        // URL values come as "address, description"; only the address is compared.
                        // A value without a comma is compared whole.
                        if (fieldValue.IndexOf(',') >= 0)
                            fieldValue = fieldValue.Substring(0, fieldValue.IndexOf(','));
                        break;
                }
                SPQuery query = new SPQuery();
                query.Query = string.Format(FieldValueQuery, internalName, setLookupId, HttpUtility.HtmlEncode(fieldValue));
                SPListItemCollection fieldValues = list.GetItems(query);
                foreach (SPListItem item in fieldValues)
                {
                    // A found item counts as the current item only when both its ID and its parent
                    // list match. When currentItem is null, as on add, every match is a duplicate.
                    if(currentItem != null && item.ID == currentItem.ID)
                    {
                        if (item.ParentList.ID.Equals(currentItem.ParentList.ID))
                        {
                            continue;
                        }
                    }
                    result = true;
                    break;
                }
            }
            return result;
        }

        #endregion Private Methods
    }
}
