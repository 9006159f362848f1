/*
 * Rejects list item additions and updates when a configured unique column would receive a value
 * that already exists. ItemAdding and ItemUpdating check the license first and then call
 * CheckSettings. With elevated privileges, CheckSettings reads the configuration list in the root
 * web for rows whose ListId matches the event's list. For each row with a non-empty incoming
 * value, it either searches that row's own list (List scope) or finds sibling rows sharing the
 * same scope and column, then calls IsClashed against each target list. Any match cancels the
 * event with a message naming the clashing values and columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using Prirador.SharePoint.CustomMask;
using System.Security.Permissions;
using System.Web.UI;
using System.Web;

namespace Prirador.SharePoint.CustomMask
{
    public class CustomMaskEventReceiver : LicenseEventReceiver
    {
        /// <summary>
        /// CAML filter for Web scope. It matches configuration rows with the same Scope,
        /// InternalName, ColumnType and WebUrl, so the same column in several lists of one web is
        /// checked together. The placeholders are filled with HTML-encoded values.
        /// </summary>
        const string queryUnique = "<Where><And><Eq><FieldRef Name=\"Scope\" /><Value Type=\"Text\">{0}</Value></Eq><And><Eq><FieldRef Name=\"InternalName\" /><Value Type=\"Text\">{1}</Value></Eq><And><Eq><FieldRef Name=\"ColumnType\" /><Value Type=\"Text\">{2}</Value></Eq><Eq><FieldRef Name=\"WebUrl\" /><Value Type=\"Text\">{3}</Value></Eq></And></And></And></Where>";
        /// <summary>
        /// Site-scope variant of queryUnique: identical except that the fourth condition compares
        /// ListName instead of WebUrl.
        /// </summary>
        const string queryUniqueSite = "<Where><And><Eq><FieldRef Name=\"Scope\" /><Value Type=\"Text\">{0}</Value></Eq><And><Eq><FieldRef Name=\"InternalName\" /><Value Type=\"Text\">{1}</Value></Eq><And><Eq><FieldRef Name=\"ColumnType\" /><Value Type=\"Text\">{2}</Value></Eq><Eq><FieldRef Name=\"ListName\" /><Value Type=\"Text\">{3}</Value></Eq></And></And></And></Where>";
        /// <summary>
        /// Selects the configuration rows registered for one list; {0} is the list GUID as text.
        /// </summary>
        const string queryDependency = "<Where><Eq><FieldRef Name=\"ListId\" /><Value Type=\"Text\">{0}</Value></Eq></Where>";
        /// <summary>
        /// Equality filter on one field of the target list. {1} is either empty or LookupId='true',
        /// so lookup and user columns are compared by ID instead of display text.
        /// </summary>
        const string querySpecial = "<Where><Eq><FieldRef Name='{0}' {1} /><Value Type='Text'>{2}</Value></Eq></Where>";
        
        HttpContext context;

        public CustomMaskEventReceiver()
        {
            context = HttpContext.Current;
        }

        /// <summary>
        /// Sets properties.Cancel and ErrorMessage when any configured unique column would get a
        /// duplicate value, and leaves them untouched otherwise. It runs synchronously inside the
        /// -ing events, so cancelling stops the save.
        /// </summary>
        void CheckSettings(SPItemEventProperties properties)
        {
            // Event firing is off during the check and back on afterwards, also when an
            // exception is thrown inside.
            base.EventFiringEnabled = false;
            try
            {
            // Runs under the application pool account, so the configuration list and other webs
            // can be read whatever the current user's rights. The SPSite is opened by ID inside
            // the delegate so that it carries the elevated identity.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                Guid siteGuid = properties.SiteId;
                using (SPSite site = new SPSite(siteGuid))
                using (SPWeb web = site.RootWeb)
                {
                    // The configuration list is looked up by title in the root web of the site
                    // collection; indexing by a missing title throws.
                    SPList fieldsList = web.Lists[Extensions.ConfigListName];
                    SPQuery query = new SPQuery();
                    query.Query = String.Format(queryDependency, properties.ListId.ToString());
                    SPListItemCollection clashedItems = fieldsList.GetItems(query);
                    List<string> clashedFields = new List<string>();
                    List<string> clashedValues = new List<string>();
                    foreach (SPListItem it in clashedItems)
                    {
                        // The incoming value is read from AfterProperties by the column's internal
                        // name. A missing or empty value means there is nothing to check, so the
                        // row is skipped.
                        string ChekValue = properties.AfterProperties[((String)it["InternalName"])] as string;
                        if (String.IsNullOrEmpty(ChekValue))
                            continue;
                        SPQuery specialQuery = new SPQuery();
                        // The stored Scope text must match a Scope enum name. Enum.Parse throws
                        // otherwise, which aborts the whole check.
                        Scope enumScope = (Scope)Enum.Parse(typeof(Scope), ((String)it["Scope"]));
                        switch (enumScope)
                        {
                            case Scope.List:
                                // List scope needs no sibling lookup. The empty query sends
                                // control to the else branch, which searches only this row's own
                                // list.
                                specialQuery.Query = String.Empty;
                                break;
                            case Scope.Web:
                                specialQuery.Query = String.Format(queryUnique, enumScope.ToString(), HttpUtility.HtmlEncode((String)it["InternalName"]), HttpUtility.HtmlEncode((String)it["ColumnType"]), HttpUtility.HtmlEncode((String)it["WebUrl"]));
                                break;
                            case Scope.Site:
                                specialQuery.Query = String.Format(queryUniqueSite, enumScope.ToString(), HttpUtility.HtmlEncode((String)it["InternalName"]), HttpUtility.HtmlEncode((String)it["ColumnType"]), HttpUtility.HtmlEncode((String)it["ListName"]));
                                break;
                        }
                        // Each sibling row names a list to search, and the current row matches its
                        // own filter, so it is among them. Each sibling with a duplicate adds one
                        // entry, so the same column can be reported more than once.
                        if (!String.IsNullOrEmpty(specialQuery.Query))
                        {
                            SPListItemCollection relatedItems = fieldsList.GetItems(specialQuery);
                            foreach (SPListItem checkSibling in relatedItems)
                            {
                                // properties.ListItem is null during ItemAdding, so every match
                                // then counts as a clash. During ItemUpdating the item being saved
                                // is excluded.
                                if (IsClashed(site, checkSibling, properties.ListItem, ChekValue))
                                {
                                    clashedFields.Add("'" + ((String)it["ColumnName"]) + "'");
                                    clashedValues.Add("'" + ChekValue + "'");
                                }
                            }

                        }
                        else
                        {
                            SPListItem currentItem = properties.ListItem;
                            if (IsClashed(site, it, currentItem, ChekValue))
                            {
                                clashedFields.Add("'" + ((String)it["ColumnName"]) + "'");
                                clashedValues.Add("'" + ChekValue + "'");
                            }
                        }
                    }

                    // Example: clashes on value ABC-1 in column Code and value 7 in column Ref
                    // give the values 'ABC-1' '7' and the fields 'Code' 'Ref', each list joined by
                    // spaces.
                    if (clashedFields.Count > 0)
                    {
                        String errorMessage = String.Format("Dublicate values {0} for fields {1}", String.Join(" ", clashedValues.ToArray()), String.Join(" ", clashedFields.ToArray()));
                        properties.Cancel = true;
                        properties.ErrorMessage = errorMessage;
                    }

                }
            }
            );
            }
            finally
            {
                base.EventFiringEnabled = true;
            }
        }

        /// <summary>
        /// Opens the web at the row's WebUrl and finds the list by its stored ListId; the Guid
        /// constructor throws if ListId is not a GUID. It then queries that list for items whose
        /// InternalName field equals checkValue, and returns true on the first match that is not
        /// searchItem itself. A null searchItem makes any match count.
        /// </summary>
        bool IsClashed(SPSite site, SPListItem searchList, SPListItem searchItem, string checkValue)
        {
            bool clashed = false;
            String checkWebUrl = ((string)searchList["WebUrl"]);
            Guid checkListId = new Guid((string)searchList["ListId"]);
            String checkInternalName = ((string)searchList["InternalName"]);

            using (SPWeb web = site.OpenWeb(checkWebUrl))
            {
                SPList checkList = web.Lists[checkListId];
                String Lookup = String.Empty;
                // User and Lookup columns compare by ID, and URL columns compare by address only;
                // every other column type compares the raw value.
                switch (((String)searchList["ColumnType"]))
                {
                    case "User":
                    case "Lookup":
                        Lookup = "LookupId='true'";
                        break;
                    case "URL":
                        // URL values are "address, description"; only the part before the first
                        // comma is compared. A value without a comma is compared whole.
                        if (checkValue.IndexOf(',') >= 0)
                            checkValue = checkValue.Substring(0, checkValue.IndexOf(','));
                        break;
                    default:
                        break;
                }
                SPQuery q = new SPQuery();
                q.Query = String.Format(querySpecial, checkInternalName, Lookup, HttpUtility.HtmlEncode(checkValue));
                SPListItemCollection collection = checkList.GetItems(q);
                foreach (SPListItem currentMaskField in collection)
                {
                    // A match is treated as the item being saved only when both the item ID and
                    // the parent list ID agree. An item with the same ID in a different list is
                    // still a clash.
                    if (searchItem != null &&
                        currentMaskField.ID == searchItem.ID)
                    {
                        if (currentMaskField.ParentList.ID.Equals(searchItem.ParentList.ID))
                            continue;
                    }
                    // One match is enough, so the loop stops at the first one.
                    clashed = true;
                    break;
                }
            }
            return clashed;
        }



        /// <summary>
        /// If the license check fails, validation is skipped entirely and the add goes ahead
        /// unchecked; ItemUpdating behaves the same way.
        /// </summary>
        public override void ItemAdding(SPItemEventProperties properties)
        {
            if (!LicenseEventReceiver.CheckLicense())
                return;
            CheckSettings(properties);
        }

        public override void ItemUpdating(SPItemEventProperties properties)
        {
            if (!LicenseEventReceiver.CheckLicense())
                return;
            CheckSettings(properties);
        }

    }
}
