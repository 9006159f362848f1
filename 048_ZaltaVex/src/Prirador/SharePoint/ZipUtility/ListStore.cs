/*
 * Keeps two hidden generic lists in a SharePoint web: one holds JSON-serialized UnpackingResult
 * records that are found by item ID, and the other holds JSON-serialized UnzipOptions keyed by a
 * title and a list id. Every method except BuildOptionsQuery runs its work under
 * RunWithElevatedPrivileges and first calls the matching GetOrCreate method, which looks the list
 * up by title and creates it with its columns on first use. The result methods open their own
 * SPSite from SPContext.Current, so they need a request context, while the option methods work on
 * the SPWeb the caller passes in. AllowUnsafeUpdates is set to true before list work and back to
 * false after it.
 */
namespace Prirador.SharePoint.ZipUtility
{
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;
    using System;
    using System.Security;
    using System.Text;
    using System.Web.Script.Serialization;
    using Prirador.SharePoint.ZipUtility.Layouts.PriradorZipUtility;

    internal static class ListStore
    {
        #region List Names Constants

        /// <summary>
        /// GetOrCreateResultsList finds the list by this exact title, so changing the value makes
        /// the next call create a new, empty list and leaves the old items unreachable.
        /// </summary>
        internal const string ResultsListName = "PriradorZipUtilityUnpackingResults";

        /// <summary>
        /// GetOrCreateOptionsList looks the list up by this title in the same way, so changing it
        /// loses access to saved options.
        /// </summary>
        internal const string OptionsListName = "PriradorZipUtilityUznipOptions";

        #endregion

        #region Column Names Constants

        /// <summary>Packaging Result</summary>
        internal const string ResultsFieldName = "VUnpackingResults";

        /// <summary>Id of the list the options belong to</summary>
        internal const string OptionsListIdField = "VUOListId";

        /// <summary>Serialized unzip options</summary>
        internal const string OptionsField = "VUOOptions";

        #endregion

        #region Service Methods

        /// <summary>
        /// Create list if needed. List stores information about packages unpacking.
        /// </summary>
        /// <returns>Unpacking result list</returns>
        internal static SPList GetOrCreateResultsList(SPWeb curWeb)
        {
            SPList reportList = null;
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                //Use Unsafe Update to overcome permission issue.
                curWeb.AllowUnsafeUpdates = true;
                #region UnpackingResults List

                // The SPListCollection string indexer throws when no list has this title, so the
                // catch block is the creation path, and any other failure in the lookup also ends
                // up there.
                try
                {
                    reportList = curWeb.Lists[ResultsListName];
                }
                catch
                {
                    //create list
                    Guid unpLstID = curWeb.Lists.Add(ResultsListName, ResultsListName, SPListTemplateType.GenericList);
                    // Lists.Add returns the new list's Guid, and the list is read back by that id
                    // so its columns can be added.
                    reportList = curWeb.Lists[unpLstID];
                    //add fields
                    if (!reportList.Fields.ContainsField(ResultsFieldName))
                        reportList.Fields.Add(ResultsFieldName, SPFieldType.Note, false);
                    // Hidden keeps the list out of the web's normal list pages, and the one Update
                    // call saves both the new column and the flag.
                    reportList.Hidden = true;
                    reportList.Update();
                }
                finally
                {
                    // Runs on both the found path and the created path, so this method does not
                    // leave the web's unsafe-updates flag on.
                    curWeb.AllowUnsafeUpdates = false;
                }
                #endregion
            });
            return reportList;
        }

        /// <summary>
        /// Serializes the result to JSON into a new item of the results list and returns that
        /// item's ID, which LoadResult and DeleteResult take as reportId. It returns -1 when no
        /// list is obtained.
        /// </summary>
        internal static int SaveResult(Guid siteId, UnpackingResult unpackingResults)
        {
            int retVal = -1;
            SPSecurity.RunWithElevatedPrivileges(() =>
                {
                    // The SPSite is built inside the elevated delegate so that it carries the
                    // elevated identity, whereas the context's own objects keep the caller's
                    // rights. This line needs SPContext.Current.
                    using (SPSite curSite = new SPSite(SPContext.Current.Site.ID))
                    {
                        // OpenWeb(siteId) opens the web with that Guid inside the current site
                        // collection.
                        using (SPWeb curWeb = curSite.OpenWeb(siteId))
                        {
                            SPList LoggingList = GetOrCreateResultsList(curWeb);
                            if (LoggingList != null)
                            {
                                curWeb.AllowUnsafeUpdates = true;

                                JavaScriptSerializer serializer = new JavaScriptSerializer();
                                SPListItem curItem = LoggingList.Items.Add();
                                // Title gets a single space because items are found later by ID,
                                // not by title.
                                curItem[SPBuiltInFieldId.Title] = " ";
                                curItem[ResultsFieldName] = serializer.Serialize(unpackingResults);
                                curItem.Update();
                                LoggingList.Update();

                                // The ID is read after curItem.Update(), which is when the new
                                // item has been saved and numbered.
                                retVal = curItem.ID;
                                curWeb.AllowUnsafeUpdates = false;
                            }

                        }
                    }
                });
            return retVal;
        }

        /// <summary>
        /// Returns the stored result for reportId, or null when no list is obtained, no item has
        /// that ID, or the item's result column is empty.
        /// </summary>
        internal static UnpackingResult LoadResult(Guid siteId, int reportId)
        {
            UnpackingResult retVal = null;
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                using (SPSite curSite = new SPSite(SPContext.Current.Site.ID))
                {
                    using (SPWeb curWeb = curSite.OpenWeb(siteId))
                    {
                        SPList LoggingList = GetOrCreateResultsList(curWeb);
                        if (LoggingList != null)
                        {
                            curWeb.AllowUnsafeUpdates = true;
                            JavaScriptSerializer serializer = new JavaScriptSerializer();

                            SPListItem curUnpackingResult = null;
                            // GetItemById throws for an unknown ID, and the empty catch turns that
                            // into a null item, so the caller gets null instead of an exception.
                            try { curUnpackingResult = LoggingList.GetItemById(reportId); }
                            catch { }

                            if (curUnpackingResult != null && curUnpackingResult[ResultsFieldName] != null)
                            {
                                // The text is the JSON written by SaveResult, and
                                // JavaScriptSerializer maps it back onto UnpackingResult's public
                                // properties.
                                retVal = serializer.Deserialize<UnpackingResult>(curUnpackingResult[ResultsFieldName].ToString());
                            }

                            curWeb.AllowUnsafeUpdates = false;
                        }
                    }
                }
            });
            return retVal;
        }

        /// <summary>
        /// Deletes the results item with reportId, swallowing a missing ID or any other delete
        /// failure. The return value is null on every path.
        /// </summary>
        internal static UnpackingResult DeleteResult(Guid siteId, int reportId)
        {
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                using (SPSite curSite = new SPSite(SPContext.Current.Site.ID))
                {
                    using (SPWeb curWeb = curSite.OpenWeb(siteId))
                    {
                        SPList LoggingList = GetOrCreateResultsList(curWeb);
                        if (LoggingList != null)
                        {
                            curWeb.AllowUnsafeUpdates = true;
                            try
                            {
                                LoggingList.Items.DeleteItemById(reportId);
                            }
                            catch { }

                            curWeb.AllowUnsafeUpdates = false;
                        }
                    }
                }
            });
            return null;
        }

        /// <summary>
        /// Create list if needed. List stores unzip options.
        /// </summary>
        /// <returns>Unzip options list</returns>
        internal static SPList GetOrCreateOptionsList(SPWeb curWeb)
        {
            SPList optionsList = null;
            // Unlike GetOrCreateResultsList, this sets the flag before elevation, directly on the
            // caller's SPWeb object.
            curWeb.AllowUnsafeUpdates = true;
            // The current CatchAccessDeniedException value is saved and then set to false, so an
            // access-denied error inside raises an exception instead of SharePoint's access-denied
            // handling. The saved value is put back before the method returns.
            bool catchAccessDenied = SPSecurity.CatchAccessDeniedException;
            SPSecurity.CatchAccessDeniedException = false;
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                try
                {
                    // The indexer throws when the title is unknown, which sends control to the
                    // creation block below.
                    optionsList = curWeb.Lists[OptionsListName];
                }
                catch
                {
                    //create list
                    Guid optLstID = curWeb.Lists.Add(OptionsListName, OptionsListName, SPListTemplateType.GenericList);
                    optionsList = curWeb.Lists[optLstID];
                    //add fields
                    if (!optionsList.Fields.ContainsField(OptionsListIdField))
                        optionsList.Fields.Add(OptionsListIdField, SPFieldType.Text, false);
                    if (!optionsList.Fields.ContainsField(OptionsField))
                        optionsList.Fields.Add(OptionsField, SPFieldType.Note, false);
                    optionsList.Hidden = true;
                    optionsList.Update();
                }
                finally
                {
                    curWeb.AllowUnsafeUpdates = false;
                }
            });
            SPSecurity.CatchAccessDeniedException = catchAccessDenied;
            return optionsList;
        }

        /// <summary>
        /// Saves unzip options for the given title and list id.
        /// </summary>
        internal static void SaveOptions(SPWeb curWeb, string itemTitle, string listId, UnzipOptions options)
        {
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                SPList optionsList = GetOrCreateOptionsList(curWeb);
                if (optionsList == null)
                    return;

                // BuildOptionsQuery chooses the CAML from which of itemTitle and listId are empty,
                // so the match rules here and in LoadOptions are the same.
                SPQuery query = new SPQuery();
                query.Query = BuildOptionsQuery(itemTitle, listId);
                curWeb.AllowUnsafeUpdates = true;
                SPListItemCollection items = optionsList.GetItems(query);
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                // Works as an upsert: the first match gets the new JSON and any later matches are
                // left untouched. With no match, a new item stores the title, the list id and the
                // options.
                if (items != null && items.Count > 0)
                {
                    SPListItem curItem = items[0];
                    curItem[OptionsField] = serializer.Serialize(options);
                    curItem.Update();
                }
                else
                {
                    SPListItem curItem = optionsList.Items.Add();
                    curItem[SPBuiltInFieldId.Title] = itemTitle;
                    curItem[OptionsListIdField] = listId;
                    curItem[OptionsField] = serializer.Serialize(options);
                    curItem.Update();
                    optionsList.Update();
                }
                curWeb.AllowUnsafeUpdates = false;
            });
        }

        /// <summary>
        /// Loads unzip options for the given title and list id.
        /// </summary>
        internal static UnzipOptions LoadOptions(SPWeb curWeb, string itemTitle, string listId)
        {
            // Stays null when no list is obtained or no item matches the title and list id.
            UnzipOptions retVal = null;
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                SPList optionsList = GetOrCreateOptionsList(curWeb);
                if (optionsList == null)
                    return;

                SPQuery query = new SPQuery();
                query.Query = BuildOptionsQuery(itemTitle, listId);
                curWeb.AllowUnsafeUpdates = true;
                SPListItemCollection items = optionsList.GetItems(query);
                if (items != null && items.Count > 0)
                {
                    SPListItem curItem = items[0];
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    // Turns the first match's stored JSON back into UnzipOptions.
                    retVal = serializer.Deserialize<UnzipOptions>(curItem[OptionsField].ToString());
                }
                curWeb.AllowUnsafeUpdates = false;
            });
            return retVal;
        }

        /// <summary>
        /// Builds the CAML Where clause for a title and list-id pair. For example, title "a.zip"
        /// with listId "x" gives Title = a.zip And VUOListId = x, and title "a.zip" with an empty
        /// listId gives Title = a.zip And VUOListId IsNull.
        /// </summary>
        private static string BuildOptionsQuery(string itemTitle, string listId)
        {
            StringBuilder query = new StringBuilder();
            query.Append("<Where>");
            query.Append("<And>");
            if (!string.IsNullOrEmpty(listId) && !string.IsNullOrEmpty(itemTitle))
            {
                query.Append("<Eq>");
                query.Append("<FieldRef Name='Title' />");
                // Values are escaped before they go into the query XML. For example, "a&b" becomes
                // "a&amp;b", so the query stays well-formed.
                query.AppendFormat("<Value Type='Text' >{0}</Value>", SecurityElement.Escape(itemTitle));
                query.Append("</Eq>");
                query.Append("<Eq>");
                query.AppendFormat("<FieldRef Name='{0}' />", OptionsListIdField);
                query.AppendFormat("<Value Type='Text' >{0}</Value>", SecurityElement.Escape(listId));
                query.Append("</Eq>");
            }
            else if (string.IsNullOrEmpty(listId) && !string.IsNullOrEmpty(itemTitle))
            {
                // A title without a list id matches only items whose list-id column is empty.
                query.Append("<Eq>");
                query.Append("<FieldRef Name='Title' />");
                query.AppendFormat("<Value Type='Text' >{0}</Value>", SecurityElement.Escape(itemTitle));
                query.Append("</Eq>");
                query.Append("<IsNull>");
                query.AppendFormat("<FieldRef Name='{0}' />", OptionsListIdField);
                query.Append("</IsNull>");
            }
            else
            {
                // Reached whenever the title is empty, even if listId has a value, which is then
                // ignored and matched as IsNull.
                query.Append("<IsNull>");
                query.Append("<FieldRef Name='Title' />");
                query.Append("</IsNull>");
                query.Append("<IsNull>");
                query.AppendFormat("<FieldRef Name='{0}' />", OptionsListIdField);
                query.Append("</IsNull>");
            }
            // Each branch puts exactly two conditions inside And, the number the CAML And element
            // takes.
            query.Append("</And>");
            query.Append("</Where>");
            return query.ToString();
        }
        #endregion

    }
}
