/*
 * Answers the fast search script's request with JSON text. It reads SiteUrl, ListId and
 * SearchQuery from the query string, then loads the list's non-folder items with the fields named
 * in the list's settings. It scans each row's cells for a case-insensitive substring match on the
 * query. Each matching row becomes one item link, up to the result length from the settings, and
 * the JSON is written straight to the response. If a required parameter is missing nothing is
 * written, and any failure is logged rather than returned to the caller.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using Prirador.SharePoint.FileDeleter.Helpers;

namespace Prirador.SharePoint.FileDeleter.AdvancedFilter.Service
{
    public class FastSearchService : LayoutsPageBase
    {
        private string siteUrl;
        private string listId;
        private string searchQuery;
        private string searchFields;
        private string displayNameField;
        /// <summary>
        /// OnLoad event realization. Generates response string to jQuery call.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Without all three required parameters the page goes on to normal rendering and no
            // JSON is produced.
            if (this.ReadQueryParameters())
            {
                this.GenerateResponse();
            }
        }
        /// <summary>
        /// Generates response string to jQuery call.
        /// </summary>
        private void GenerateResponse()
        {
            try
            {
                using (Microsoft.SharePoint.SPSite currentSite = new Microsoft.SharePoint.SPSite(this.siteUrl))
                {
                    using (Microsoft.SharePoint.SPWeb existingWeb = currentSite.OpenWeb())
                    {
                        Microsoft.SharePoint.SPList list = null;
                        try
                        {
                            // If the lookup fails, the error is logged and list stays null. The
                            // code that follows then throws, at the latest on list.BaseType, and
                            // the outer catch logs that as well, so no JSON is written.
                            list = existingWeb.Lists[new Guid(this.listId)];
                        }
                        catch (Exception ex)
                        {
                            PriradorTraceProvider.LogToSharepointPortalDiagnostics("GenerateResponse: get list failed" + ex.ToString());
                        }

                        SettingsListItem settings = SettingsListHelper.GetSettings(list);

                        // Anything that is not a document library is handled as a plain list. This
                        // flag selects the view fields, the cell skipping and the "type" value in
                        // the JSON.
                        bool isListBaseType = !list.BaseType.Equals(SPBaseType.DocumentLibrary);
                        var items = this.LoadItems(list, isListBaseType, settings.FastSearchSelectedFields);
                        // Null means the list has no items, and the request ends without writing
                        // any JSON.
                        if (items == null)
                        {
                            PriradorTraceProvider.LogToSharepointPortalDiagnostics("GenerateResponse: items equals null");
                            return;
                        }
                        string response = this.BuildResponse(list, items, isListBaseType, settings.FastSearchResultLenght);
                        // The buffered page output is cleared so the response body holds only the
                        // JSON text.
                        this.Response.Clear();
                        this.Response.Write(response);
                        this.Response.End();
                    }
                }
            }
            catch (Exception ex)
            {

                PriradorTraceProvider.LogToSharepointPortalDiagnostics("Prirador Fast Search Service: " + ex.ToString());
            }
        }
        /// <summary>
        /// Loads items from given list.
        /// </summary>
        /// <param name="list">Current list</param>
        /// <param name="isListBaseType">Indicates whether current list is not a document library</param>
        /// <param name="selectedFields">Fields, that should be loaded.</param>
        /// <returns>Collection of items</returns>
        private SPListItemCollection LoadItems(SPList list, bool isListBaseType, string selectedFields)
        {
            // An empty list returns null instead of an empty collection, and GenerateResponse
            // treats null as nothing to report.
            if (list.Items.Count == 0)
            {
                return null;
            }
            SPQuery q = new SPQuery();
            // Recursive scope, starting at the root folder, makes the query cover items in every
            // subfolder.
            q.ViewAttributes = "Scope=\"Recursive\"";
            q.Folder = list.RootFolder;
            q.ViewFields = this.BuildViewFields(selectedFields, isListBaseType);
            // Fields are restricted to the view fields only when the settings name some; otherwise
            // all fields are returned.
            q.ViewFieldsOnly = !string.IsNullOrEmpty(selectedFields);
            q.Query = "<QueryOptions><ViewAttributes Scope='RecursiveAll'/></QueryOptions>";
            if (isListBaseType)
            {
                // FSObjType 0 keeps files and items and leaves folders out.
                q.Query += "<Where><Eq><FieldRef Name='FSObjType' /><Value Type='Integer'>0</Value></Eq></Where>";
            }
            else
            {
                q.Query += "<Where><Eq><FieldRef Name='FSObjType' /><Value Type='Integer'>0</Value></Eq></Where>";
            }
            return list.GetItems(q);
        }
        /// <summary>
        /// Generates query fields string.
        /// </summary>
        /// <param name="selectedFields">Selected fields string</param>
        /// <param name="isListItemType">Indicates whether current list is not a document library: YES - "list", NO - "library"</param>
        /// <returns>Generated query fields string</returns>
        private string BuildViewFields(string selectedFields, bool isListItemType)
        {
            // For example, "Title;Author" gives Title, Author and ID for a list, and Title,
            // Author, ID, FileRef and UniqueId for a library. With no selected fields a list gets
            // an empty string, while a library still gets ID, FileRef and UniqueId.
            StringBuilder viewFieldsBuilder = new StringBuilder();
            if (!string.IsNullOrEmpty(selectedFields))
            {
                var strArray = selectedFields.Split(';');
                for (int index = 0; index < strArray.Length; index++)
                {
                    viewFieldsBuilder.Append(string.Format("<FieldRef Name='{0}' />", strArray[index]));
                }
                if (isListItemType)
                {
                    // ID is added because BuildResponse reads row["ID"] for every matching row.
                    viewFieldsBuilder.Append(string.Format("<FieldRef Name='{0}' />", "ID"));
                }
            }

            //if LibraryItem type
            if (!isListItemType)
            {
                // A library always needs these three fields, because ShouldSkipCell reads ID,
                // UniqueId and FileRef from every row and BuildResponse reads ID.
                viewFieldsBuilder.Append(string.Format("<FieldRef Name='{0}' />", "ID"));
                viewFieldsBuilder.Append(string.Format("<FieldRef Name='{0}' />", "FileRef"));
                viewFieldsBuilder.Append(string.Format("<FieldRef Name='{0}' />", "UniqueId"));
            }

            return viewFieldsBuilder.ToString();
        }
        /// <summary>
        /// Generates response string based on the collection of items.
        /// </summary>
        /// <param name="list">Current list</param>
        /// <param name="items">Collection of items</param>
        /// <param name="isListBaseType">Is list not a document library. YES: "list", NO: "library"</param>
        /// <param name="fastSearchResultLenght">Count of items to display</param>
        /// <returns>Generated response sting</returns>
        private string BuildResponse(Microsoft.SharePoint.SPList list, Microsoft.SharePoint.SPListItemCollection items, bool isListBaseType, int fastSearchResultLenght)
        {
            if (items.Count == 0)
            {
                return string.Empty;
            }

            // The display form URL is looked up once and used to build every library item link.
            string formUrl = list.Forms[PAGETYPE.PAGE_DISPLAYFORM].ServerRelativeUrl;

            StringBuilder responseBuilder = new StringBuilder();
            // The query is JavaScript-encoded so quotes in it cannot break the JSON string. The
            // two opening braces here are matched by the two closing braces appended at the end.
            var leftResponsePart = string.Format("{{\"priradorResponse\":{{\"query\":\"{0}\",\"type\":\"{1}\",\"items\":[", HttpUtility.JavaScriptStringEncode(this.searchQuery), isListBaseType ? "list" : "library");

            StringBuilder rightResponsePart = new StringBuilder();
            // Matching runs against the DataTable form of the items, so each cell is compared by
            // its string value.
            var data = items.GetDataTable();
            int itemsCount = 0;
            bool exitLoops = false;

            foreach (DataRow row in data.Rows)
            {
                foreach (var cell in row.ItemArray)
                {
                    // For libraries the ID, UniqueId and FileRef cells are not searched.
                    if (this.ShouldSkipCell(row, cell, isListBaseType))
                    {
                        continue;
                    }

                    string cellVal = cell.ToString().ToLower();

                    // A case-insensitive substring test. The first matching cell in a row counts
                    // that row once, and the break then moves on to the next row.
                    if (cellVal.Contains(this.searchQuery.ToLower()))
                    {
                        itemsCount++;
                        int itemId = int.Parse(row["ID"].ToString());
                        if (isListBaseType)
                        {
                            // For lists the full item is fetched by ID to build its link. For
                            // libraries the link is built from the display form URL and the row
                            // itself.
                            Microsoft.SharePoint.SPListItem item = list.Items.GetItemById(itemId);
                            ItemLink systemItem = new ItemLink(item, string.Empty);
                            rightResponsePart.Append(systemItem.GetJson());
                        }
                        else
                        {
                            ItemLink libraryResponseItem = new ItemLink(formUrl, itemId, row);
                            rightResponsePart.Append(libraryResponseItem.GetJson());
                        }

                        // With a limit of 3, the first two matches go on to the next row and the
                        // third sets exitLoops, which ends the scan. A limit of zero or less stops
                        // after the first match, because itemsCount is already 1 by then.
                        if (itemsCount < fastSearchResultLenght)
                        {
                            break;
                        }
                        exitLoops = true;
                        break;
                    }
                }
                if (exitLoops)
                {
                    break;
                }
            }
            if (rightResponsePart.Length > 0)
            {
                // The last character of the appended item text is removed before the items array
                // is closed.
                rightResponsePart.Remove(rightResponsePart.Length - 1, 1);
            }
            responseBuilder.Append(leftResponsePart);
            responseBuilder.Append(rightResponsePart);
            responseBuilder.Append("],");
            // For example, two matches produce
            // {"priradorResponse":{"query":"...","type":"list","items":[...],"count":"2"}}. The
            // count is written as a JSON string, not a number.
            responseBuilder.Append(string.Format("\"count\":\"{0}\"", itemsCount));
            responseBuilder.Append("}}");
            return responseBuilder.ToString();
        }
        /// <summary>
        /// Sets class member values.
        /// </summary>
        /// <returns>TRUE: values are set, FALSE: nothing is set</returns>
        private bool ReadQueryParameters()
        {
            if (string.IsNullOrEmpty(Request.QueryString["SiteUrl"]) || string.IsNullOrEmpty(Request.QueryString["ListId"]) || string.IsNullOrEmpty(Request.QueryString["SearchQuery"]))
            {
                return false;
            }
            this.siteUrl = Request.QueryString["SiteUrl"];
            this.listId = Request.QueryString["ListId"];
            // SearchQuery is URL-decoded once more after the query string's own decoding.
            // SearchFields and DisplayNameField are optional and may stay null.
            this.searchQuery = System.Web.HttpUtility.UrlDecode(Request.QueryString["SearchQuery"]);
            this.searchFields = Request.QueryString["SearchFields"];
            this.displayNameField = Request.QueryString["DisplayNameField"];
            return true;
        }
        /// <summary>
        /// Specifies whether item must be skipped.
        /// </summary>
        /// <param name="row">Current row</param>
        /// <param name="cell">Current cell value</param>
        /// <param name="isListBaseType">Indicates whether current list is not a document library</param>
        /// <returns>TRUE: item should be skipped, FALSE: process item</returns>
        private bool ShouldSkipCell(DataRow row, object cell, bool isListBaseType)
        {
            bool skipItem = false;
            if (!isListBaseType)
            {
                // A cell is skipped when its text equals the row's ID, UniqueId or FileRef, so
                // those values never count as a match; this includes any other cell that holds the
                // same text. For lists no cell is skipped.
                if (row["ID"].ToString().Equals(cell.ToString()) || row["UniqueId"].ToString().Equals(cell.ToString()) || row["FileRef"].ToString().Equals(cell.ToString()))
                {
                    skipItem = true;
                }
            }
            return skipItem;
        }
    }
}
