/*
 * Runs a text search over one SharePoint list or library and writes the result as JSON, driven by
 * query-string parameters. OnLoad has InitParams copy and check the parameters into the private
 * fields, then GenerateResponse opens the site and list and reads the list's settings item. It
 * fetches every non-folder item recursively with a CAML query limited to the configured fields,
 * and FormatJson scans each returned row for a cell containing the search text. List matches are
 * loaded to check view permission, while library entries are built from the row and the display
 * form URL. Exceptions are logged, not rethrown.
 */
using System;
using System.Data;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using Prirador.Helpers;
using Prirador.SharePoint.FileDownloader.Helpers;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using System.Web;
using Prirador.SharePoint.FileDownloader;
using Prirador.SharePoint.FilterExpression;

namespace Prirador.SharePoint.AdvancedFilter.Service
{
    public class FastSearchService : LayoutsPageBase
    {
        #region Private Fields
        /// <summary>
        /// Filled by InitParams; _siteUrl and _listId locate the list, and _searchQuery holds the
        /// decoded text that cells are matched against.
        /// </summary>
        private string _siteUrl;
        private string _listId;
        private string _searchQuery;
        private string _displayNameField;
        private string _searchFields;
        #endregion

        #region Protected Methods
        protected override void OnLoad(System.EventArgs e)
        {
            base.OnLoad(e);
            if (InitParams())
            {
                GenerateResponse();
            }
           
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Generates response in json format
        /// </summary>
        private void GenerateResponse()
        {
            try
            {

                using (SPSite site = new SPSite(_siteUrl))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        SPList list = null;
                        try
                        {
                            // The indexer needs a list GUID; a malformed id or an unknown list is
                            // logged and leaves list null.
                            list = web.Lists[new Guid(_listId)];
                        }
                        catch (Exception catchExc)
                        {
                            Logger.Log("GenerateResponse: get list failed" + catchExc.ToString());
                        }
                        SettingsListItem settingsList = Helper.GetSettingsListItem(list);
                        // Anything other than a document library is searched as a list, which
                        // changes the query filter, the fetched fields and how result entries are
                        // built.
                        bool listUse = ! (list.BaseType.Equals(SPBaseType.DocumentLibrary));
                        SPListItemCollection items = FindItemsRecursive(list, listUse , settingsList.FastSearchSelectedFields);
                        // Null means the list has no items at all, and nothing is written in that
                        // case.
                        if (items == null)
                        {
                            Logger.Log("GenerateResponse: items equals null");
                            return;
                        }

                        string response = FormatJson(list, items ,listUse, settingsList.FastSearchResultLenght);

                        Response.Clear();
                        Response.Write(response);
                        Response.End();
                    }
                }
            }
            catch (Exception catchException)
            {
                Logger.Log("Prirador Fast Search Service: " + catchException.ToString());
            }
        }

        /// <summary>
        /// Finds the items recursive.
        /// </summary>
        /// <param name="list">The list.</param>
        /// <param name="listUse">if set to <c>true</c> [list use].</param>
        /// <param name="filterFields">The filter fields.</param>
        /// <returns></returns>
        private SPListItemCollection FindItemsRecursive(SPList list, bool listUse, String filterFields)
        {
            // An empty list yields null rather than an empty collection.
            if (list.Items.Count == 0)
            {
                return null;
            }
            SPQuery query = new SPQuery();
            // Recursive scope makes GetItems return items from every subfolder, not only the root
            // folder set below.
            query.ViewAttributes = "Scope=\"Recursive\"";
            query.Folder = list.RootFolder;
            query.ViewFields = GetNeedFields(filterFields, listUse);
            // The result is limited to the requested ViewFields only when fields are configured.
            query.ViewFieldsOnly = !String.IsNullOrEmpty(filterFields);
            query.Query = "<QueryOptions><ViewAttributes Scope='RecursiveAll'/></QueryOptions>";
            if (listUse)
            {
                // Lists return only non-folder items (FSObjType 0) that have at least one
                // attachment; libraries return every non-folder item.
                query.Query +=
                    "<Where><And><Gt><FieldRef Name='Attachments' /><Value Type='Attachments'>0</Value></Gt>";
                query.Query += "<Eq><FieldRef Name='FSObjType' /><Value Type='Integer'>0</Value></Eq></And></Where>";
            }
            else
            {
                query.Query += "<Where><Eq><FieldRef Name='FSObjType' /><Value Type='Integer'>0</Value></Eq></Where>";
            }
          
            return list.GetItems(query);
        }

        /// <summary>
        /// Gets the need fields.
        /// </summary>
        /// <param name="filterFields">The filter fields.</param>
        /// <param name="listUse">if set to <c>true</c> [list use].</param>
        /// <returns></returns>
        private String GetNeedFields(String filterFields, bool listUse)
        {
            // Builds FieldRef elements for ViewFields. For a list, "Title;Body" gives Title, Body
            // and ID refs; for a library, an empty value gives only ID, FileRef and UniqueId.
            // FormatJson needs ID to parse the row id, and CompareItemHscking reads FileRef and
            // UniqueId.
            StringBuilder sb = new StringBuilder();
            if (!String.IsNullOrEmpty(filterFields))
            {
                string[] fields = filterFields.Split(';');
                for (int i = 0; i < fields.Length; i++)
                {
                    sb.Append(String.Format("<FieldRef Name='{0}' />", fields[i]));
                }
                if (listUse)
                {
                    // Add ID field for SPList object using
                    sb.Append(String.Format("<FieldRef Name='{0}' />", "ID"));
                }
            }
            
            if (!listUse)
            {
                sb.Append(String.Format("<FieldRef Name='{0}' />", "ID"));
                sb.Append(String.Format("<FieldRef Name='{0}' />", "FileRef"));
                sb.Append(String.Format("<FieldRef Name='{0}' />", "UniqueId"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Formats the json.
        /// </summary>
        /// <param name="list">The list.</param>
        /// <param name="items">The items.</param>
        /// <param name="listUse">if set to <c>true</c> [list use].</param>
        /// <param name="resultLength">The maximum result length.</param>
        /// <returns></returns>
        private string FormatJson(SPList list, SPListItemCollection items, bool listUse, int resultLength)
        {
            // No rows gives an empty string instead of a JSON object with zero items.
            if (items.Count == 0)
            {
                return String.Empty;
            }

            String viewUrl;
             // Library entries are built with the list's display form URL.
             viewUrl= list.Forms[PAGETYPE.PAGE_DISPLAYFORM].ServerRelativeUrl;
            
            StringBuilder itemContent = new StringBuilder();
            // Result shape: {"priradorResponse":{"query":...,"type":"list" or
            // "library","items":[...],"count":"N"}}, with count written as a string.
            string itemHeader =
               String.Format("{{\"priradorResponse\":{{\"query\":\"{0}\",\"type\":\"{1}\",\"items\":[", EncodeJsonString(_searchQuery), listUse ? "list" : "library");
            StringBuilder sb = new StringBuilder();

            DataTable dataTable = items.GetDataTable();
            int counter = 0;
            bool isResultLestThenMax = false;
           
            string temSearchQuery;
            // Each row contributes at most one entry: the first cell whose lower-cased text
            // contains the lower-cased query ends the scan of that row.
            foreach (DataRow row in dataTable.Rows)
            {
                foreach(object colItem in row.ItemArray)
                {
                    // DBNull cells become an empty string here, which never matches because
                    // InitParams rejects an empty query.
                    temSearchQuery = colItem.ToString().ToLower();
                    if (temSearchQuery.Contains(_searchQuery.ToLower()) && !CompareItemHscking(row, colItem, listUse))
                    {
                        int rowId = Int32.Parse(row["ID"].ToString());
                        if (listUse)
                        {
                            var item = list.Items.GetItemById(rowId);

                            // A false result skips the rest of the row without counting it.
                            if (!Logger.HaveViewItemPermissions(item))
                            {
                                break;
                            }
                            Items viewItem = new Items(item, String.Empty);
                            itemContent.Append(viewItem.Display());    
                        }
                        else
                        {
                            Items viewItem = new Items(viewUrl, rowId, row);
                            itemContent.Append(viewItem.Display());
                        }
                        counter++;
                        // Scanning stops once counter reaches resultLength. With 3, the third
                        // match sets the flag and ends the outer loop, so at most 3 entries come
                        // back. With 0 or less, the first match already stops it, so one entry can
                        // still be returned.
                        if (counter < resultLength)
                        {
                            break;
                        }
                        
                        isResultLestThenMax = true;
                        break;
                    }
                }
                
                if (isResultLestThenMax)
                {
                    break;
                }

            }

            if (itemContent.Length > 0)
            {
                // Drops the final character of the concatenated entries before the closing bracket
                // is appended.
                itemContent.Remove(itemContent.Length - 1, 1);
            }

            sb.Append(itemHeader);
            sb.Append(itemContent);
            sb.Append("],");// items
            sb.Append(String.Format("\"count\":\"{0}\"", counter));
            sb.Append("}}");// priradorResponse
            return sb.ToString();
        }

        private static string EncodeJsonString(string value)
        {
            StringBuilder sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\"':
                        sb.Append("\\\"");
                        break;
                    case '\\':
                        sb.Append("\\\\");
                        break;
                    default:
                        if (c < 0x20 || c == '<' || c == '>' || c == '&' || c == '\'' || c == '\u2028' || c == '\u2029')
                        {
                            sb.AppendFormat("\\u{0:x4}", (int)c);
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }
            return sb.ToString();
        }

        private bool CompareItemHscking(DataRow row, object colItem, bool listUse)
        {
            // For libraries, a match found in the row's own ID, UniqueId or FileRef value is
            // ignored, since GetNeedFields adds those columns to every library query. A query of
            // 12 on a row with ID 12 doesn't count through that cell. List matches are never
            // excluded.
            bool result = false;
            if (!listUse)
            {
               
                if (row["ID"].ToString().Equals(colItem.ToString()) || row["UniqueId"].ToString().Equals(colItem.ToString()) || row["FileRef"].ToString().Equals(colItem.ToString()))
                {
                    result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Inits the params.
        /// </summary>
        /// <returns></returns>
        private bool InitParams()
        {
            // Returns false, and no search runs, if any of the three required parameters is
            // missing or empty; SearchFields and DisplayNameField are optional.
            if (String.IsNullOrEmpty(Request.QueryString["SiteUrl"])
                || String.IsNullOrEmpty(Request.QueryString["ListId"])
                || String.IsNullOrEmpty(Request.QueryString["SearchQuery"]))

            {
                return false;
            }
            _siteUrl = Request.QueryString["SiteUrl"];
            _listId = Request.QueryString["ListId"];
            // Request.QueryString is already decoded once, so this decodes a second time: a raw
            // %2520 ends up as a space.
            _searchQuery = HttpUtility.UrlDecode(Request.QueryString["SearchQuery"]);
            _searchFields = Request.QueryString["SearchFields"];
            _displayNameField = Request.QueryString["DisplayNameField"];
            return  true;
        }
        #endregion
    }
}
