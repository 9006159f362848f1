/*
 * Answers a request with a JSON list of list items whose column values contain a search string,
 * then ends the response. OnLoad runs Init to copy the query string into the fields. Only when
 * every required parameter is present does FastSearchResult open the site and list and check
 * whether fast search is enabled for the current user in check-in or check-out mode. It then
 * fetches candidate items with a CAML query built by GetFastSearchItems and GetQueryFields, and
 * serializes the matches with GetFastSearchJSON. The request fields are shared state, so Init must
 * succeed before any other private method runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Web;
using Microsoft.SharePoint;
using Prirador.SharePoint.BulkCheckIn.Helpers;
using Prirador.SharePoint.BulkCheckIn.helpers;
using System.Text;
using Prirador.SharePoint.BulkCheckIn.Configuration;
using Prirador.Helpers;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;

namespace Prirador.SharePoint.BulkCheckIn.AdvancedFilter
{
    public class FastSearchService : LayoutsPageBase
    {
        /// <summary>
        /// Request values copied by Init and read by the other methods; they hold nothing until
        /// Init returns true.
        /// </summary>
        string _requestSiteUrl;
        string _requestListId;
        string _requestQueryString;
        string _requestSearchFields;
        bool _requestIsCheckIn;
        string _displayNameField;

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // When a required parameter is missing nothing is written here, and the page goes on
            // through its normal lifecycle.
            if (Init())
            {
                FastSearchResult();
            }
        }

        private void FastSearchResult()
        {
            // The site is opened from the requested URL rather than from the current context, and
            // both the site and the web are disposed when their blocks end.
            using (SPSite site = new SPSite(_requestSiteUrl))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    SPList list = null;

                    // new Guid throws FormatException when ListId is not a GUID.
                    list = web.Lists[new Guid(_requestListId)];
                    ConfigItem configItem = new ConfigItem();
                    // True when the list is anything other than a document library; every later
                    // isLibrary branch follows this meaning, including the JSON type "list".
                    bool isLibrary = !list.BaseType.Equals(SPBaseType.DocumentLibrary);
                    // Check-in and check-out keep separate enable settings for the list and user;
                    // when the chosen one is off no query runs.
                    bool needProcessFastSearch = _requestIsCheckIn ? ListSettingsHelper.GetCheckInFastSearchEnableStatus(list, SPContext.Current.Web.CurrentUser) : ListSettingsHelper.GetCheckOutFastSearchEnableStatus(list, SPContext.Current.Web.CurrentUser);
                    SPListItemCollection siteCollectionItemses = null;
                    if (needProcessFastSearch)
                    {
                        siteCollectionItemses = GetFastSearchItems(list, isLibrary, configItem.FastSearchSelectedFields);
                    }

                    // Null means fast search is off or the list is empty, and then nothing is
                    // written; Response.Clear drops buffered output so only the JSON is sent.
                    if (siteCollectionItemses != null)
                    {
                        string jsonObject = GetFastSearchJSON(list, siteCollectionItemses, isLibrary, configItem.FastSearchResultLenght);
                        Response.Clear();
                        Response.Write(jsonObject);
                    }
                    // Response.End stops the rest of the page lifecycle, so no page markup follows
                    // the JSON; it runs even when nothing was written.
                    Response.End();
                }
            }
        }

        #region Private functions

        /// <summary>
        /// Returns null for an empty list so the caller skips serialization. Otherwise it queries
        /// recursively from the root folder so items in subfolders count. FSObjType 0 keeps items
        /// and files and leaves out folders; when isLibrary is true the items must also have at
        /// least one attachment.
        /// </summary>
        private SPListItemCollection GetFastSearchItems(SPList tmpList, bool isLibrary, string fastSearchSelectedFields)
        {
            if (tmpList.Items.Count == 0)
            {
                return null;
            }

            SPQuery query = new SPQuery();
            query.ViewAttributes = "Scope=\"Recursive\"";
            query.Folder = tmpList.RootFolder;
            query.ViewFields = GetQueryFields(fastSearchSelectedFields, isLibrary);
            // Columns are limited to ViewFields only when a field selection is configured.
            query.ViewFieldsOnly = !String.IsNullOrEmpty(fastSearchSelectedFields);
            query.Query = "<QueryOptions><ViewAttributes Scope='RecursiveAll'/></QueryOptions>";
            if (isLibrary)
            {
                query.Query += "<Where><And><Gt><FieldRef Name='Attachments' /><Value Type='Attachments'>0</Value></Gt><Eq><FieldRef Name='FSObjType' /><Value Type='Integer'>0</Value></Eq></And></Where>";
            }
            else
            {
                query.Query += "<Where><Eq><FieldRef Name='FSObjType' /><Value Type='Integer'>0</Value></Eq></Where>";
            }

            return tmpList.GetItems(query);
        }

        /// <summary>
        /// Builds the ViewFields markup from the ';'-separated selection. With "Title;Author" and
        /// isLib true the result is Title, Author and ID; with isLib false it is Title, Author, ID,
        /// FileRef, FileLeafRef and UniqueId; with no selection and isLib true it is empty.
        /// </summary>
        private string GetQueryFields(string selectedFields, bool isLib)
        {
            StringBuilder sb = new StringBuilder();
            if (!String.IsNullOrEmpty(selectedFields))
            {
                string[] fieldNames = selectedFields.Split(';');
                for (int i = 0; i < fieldNames.Length; i++)
                {
                    sb.Append(String.Format("<FieldRef Name='{0}' />", fieldNames[i]));
                }
                // ID must be present because GetFastSearchJSON parses row["ID"] for every match.
                if (isLib)
                {
                    sb.Append(String.Format("<FieldRef Name='{0}' />", "ID"));
                }
            }
            // Document libraries always get the ID and file columns that
            // CheckValueIsInLibraryHiddenField reads from each row.
            if (!isLib)
            {
                sb.Append(String.Format("<FieldRef Name='{0}' />", "ID"));
                sb.Append(String.Format("<FieldRef Name='{0}' />", "FileRef"));
                sb.Append(String.Format("<FieldRef Name='{0}' />", "FileLeafRef"));
                sb.Append(String.Format("<FieldRef Name='{0}' />", "UniqueId"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Scans rows in query order and each row's cells in column order, matching the query as a
        /// case-insensitive substring of the cell text. Output has the shape
        /// {"priradorResponse":{"query":"abc","type":"list","items":[...],"count":"2"}}, with count
        /// written as a string. Returns an empty string when the query returned no rows.
        /// </summary>
        private string GetFastSearchJSON(SPList tmpList, SPListItemCollection siteCollectionItemses, bool isLibrary, int maxResultRows)
        {
            if (siteCollectionItemses.Count == 0)
            {
                return string.Empty;
            }

            string disposFormUrl = tmpList.Forms[PAGETYPE.PAGE_DISPLAYFORM].ServerRelativeUrl;
            StringBuilder sb = new StringBuilder();

            // JavaScriptStringEncode escapes quotes and backslashes in the echoed query so the
            // JSON string stays intact.
            string json = string.Format("{{\"priradorResponse\":{{\"query\":\"{0}\",\"type\":\"{1}\",\"items\":[",
                HttpUtility.JavaScriptStringEncode(_requestQueryString), isLibrary ? "list" : "library");

            StringBuilder values = new StringBuilder();
            DataTable collectionData = siteCollectionItemses.GetDataTable();
            int count = 0;
            bool resultIsExceed = false;
            foreach (DataRow row in collectionData.Rows)
            {
                foreach (object obj in row.ItemArray)
                {
                    var strObj = obj.ToString().ToLower();
                    // DBNull cells become empty strings and never match, because Init requires a
                    // non-empty query.
                    if (strObj.Contains(_requestQueryString.ToLower()) && !CheckValueIsInLibraryHiddenField(row, obj, isLibrary))
                    {
                        int id = int.Parse(row["ID"].ToString());
                        if (isLibrary)
                        {
                            // This branch reloads the full item by ID. An item that fails
                            // CheckIsValidItem leaves the cell loop uncounted, so its row is
                            // dropped.
                            var item = tmpList.Items.GetItemById(id);
                            if (!ListHelper.CheckIsValidItem(item))
                            {
                                break;
                            }
                            SearchResultRow tmpLibraryItem = new SearchResultRow(item, string.Empty);
                            values.Append(tmpLibraryItem.GetTmpItem());
                        }
                        else
                        {
                            // Document libraries build the entry from the row data and the display
                            // form URL, with no second load.
                            SearchResultRow tmpListItems = new SearchResultRow(disposFormUrl, id, row);
                            values.Append(tmpListItems.GetTmpItem());
                        }
                        count++;
                        // With maxResultRows 5, the fifth match sets resultIsExceed and the outer
                        // loop stops. A limit of 0 or less still returns one item, because the
                        // check comes after the increment.
                        if ((count >= maxResultRows))
                        {
                            resultIsExceed = true;
                            break;
                        }
                        // A row adds at most one entry, even when several of its cells match.
                        break;
                    }
                }
                if (resultIsExceed)
                    break;
            }

            // Drops the last character of the collected entries before the array is closed.
            if (values.Length > 0)
                values.Remove(values.Length - 1, 1);

            sb.Append(json);
            sb.Append(values);
            sb.Append("],");
            sb.Append(string.Format("\"count\":\"{0}\"",count));
            sb.Append("}}");
            return sb.ToString();
        }

        /// <summary>
        /// Only for document libraries (isLibrary false) does it report a cell whose text equals
        /// the row's ID, UniqueId or FileRef, so those system values don't count as matches.
        /// FileLeafRef isn't among them, so a file name still matches. The test is by value, so any
        /// other cell equal to one of these values is skipped as well.
        /// </summary>
        private bool CheckValueIsInLibraryHiddenField(DataRow row, object obj, bool isLibrary)
        {
            bool result = false;
            if (isLibrary == false)
            {
                if (row["ID"].ToString().Equals(obj.ToString()) || row["UniqueId"].ToString().Equals(obj.ToString()) || row["FileRef"].ToString().Equals(obj.ToString()))
                {
                    result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Requires SiteUrl, ListId, SearchQuery and IsCheckIn; if any is missing or empty it
        /// returns false and leaves the fields unset. IsCheckIn must parse as a Boolean ("true" or
        /// "false" in any case), or Boolean.Parse throws FormatException.
        /// </summary>
        private bool Init()
        {
            if (String.IsNullOrEmpty(Request.QueryString["SiteUrl"]) ||
                String.IsNullOrEmpty(Request.QueryString["ListId"]) ||
                String.IsNullOrEmpty(Request.QueryString["SearchQuery"]) ||
                String.IsNullOrEmpty(Request.QueryString["IsCheckIn"]))
                return false;
            _requestSiteUrl = Request.QueryString["SiteUrl"];
            _requestListId = Request.QueryString["ListId"];
            _requestQueryString = HttpUtility.UrlDecode(Request.QueryString["SearchQuery"]);
            _requestSearchFields = Request.QueryString["SearchFields"];
            _requestIsCheckIn = Boolean.Parse(Request.QueryString["IsCheckIn"].ToString());
            _displayNameField = Request.QueryString["DisplayNameField"];
            return true;
        }

        #endregion
    }
}
