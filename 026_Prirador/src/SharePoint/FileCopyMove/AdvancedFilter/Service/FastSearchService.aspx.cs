/*
 * Answers a request with a JSON list of list items whose column values contain a search text.
 * OnLoad reads SiteUrl, ListId and SearchQuery from the query string into instance fields.
 * GenerateResponse then opens the site, loads the list's settings and builds a CAML query from the
 * configured field names. It hands the resulting rows to SerializeSPListItemCollection, which
 * filters them and fills a ResponseDto that is written as JSON before the response ends. When a
 * parameter is missing, the list has no items or a step throws, no JSON is written and errors go
 * to the trace log.
 */
namespace Prirador.SharePoint.FileCopyMove.AdvancedFilter.Service
{
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Utilities;
    using Microsoft.SharePoint.WebControls;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Text;
    using System.Web;
    using System.Web.Script.Serialization;

    /// <summary>
    /// FastSearchPage
    /// </summary>
    public class FastSearchService : LayoutsPageBase
    {
        /// <summary>
        /// These are filled by IsCorrectQueryString and read by the methods below, so they only
        /// hold request values after that check has returned true in the same request.
        /// </summary>
        private string siteUrl = null;
        private string listId = null;
        string searchQuery = null;
        string searchFields = null;
        string displayNameField = null;

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // Without SiteUrl, ListId and SearchQuery, OnLoad returns here and the normal page
            // lifecycle continues with no JSON output.
            if (!IsCorrectQueryString())
            {
                return;
            }

            GenerateResponse();
        }

        private void GenerateResponse()
        {
            try
            {
                using (SPSite site = new SPSite(siteUrl))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        SPList list = null;
                        try
                        {
                            list = web.Lists[new Guid(listId)];
                        }
                        catch (Exception ex)
                        {
                            TraceLogger.LogTrace("GenerateResponse: get list failed" + ex.ToString());
                        }

                        var settings = SettingsListManager.GetSettings(list);
                        // This is true when the list's base type is anything other than
                        // DocumentLibrary. The same flag then decides the view fields, which
                        // columns count as technical and how each hit is added.
                        bool isLibrary = !list.BaseType.Equals(SPBaseType.DocumentLibrary);
                        SPListItemCollection listItemCollection =
                            GetListItemCollection(list, isLibrary, settings.FastSearchSelectedFields);
                        // GetListItemCollection returns null only when the list has no items at
                        // all.
                        if (listItemCollection == null)
                        {
                            TraceLogger.LogTrace("GenerateResponse: items equals null");
                            return;
                        }

                        var responseDto = SerializeSPListItemCollection(list, listItemCollection, isLibrary, settings.FastSearchResultLenght);
                        
                        // Clear drops any markup buffered so far so the body holds only the JSON,
                        // and End stops the page so nothing is rendered after it.
                        Response.Clear();
                        JavaScriptSerializer jsSerializer = new JavaScriptSerializer();
                        string output = jsSerializer.Serialize(responseDto);

                        Response.Write(output);
                        Response.End();
                    }
                }
            }
            catch (Exception ex)
            {
                TraceLogger.LogTrace("Prirador Fast Search Service: " + ex.ToString());
            }
        }

        private SPListItemCollection GetListItemCollection(
            SPList list, bool isLibrary, string fastSearchSelectedFields)
        {
            if (list.Items.Count == 0)
            {
                return null;
            }

            SPQuery spq = new SPQuery();
            // Recursive scope together with the root folder makes the query return items from
            // every subfolder, not just the top level.
            spq.ViewAttributes = "Scope=\"Recursive\"";
            spq.Folder = list.RootFolder;
            spq.ViewFields = GenerateViewFields(fastSearchSelectedFields, isLibrary);
            // When no fields are configured, ViewFieldsOnly stays false, so the query is not
            // limited to the listed FieldRefs.
            spq.ViewFieldsOnly = !string.IsNullOrEmpty(fastSearchSelectedFields);
            spq.Query = "<QueryOptions><ViewAttributes Scope='RecursiveAll'/></QueryOptions>";

            // The FSObjType 0 filter keeps folders out of the results.
            if (isLibrary)
            {
                spq.Query += "<Where><Eq><FieldRef Name='FSObjType' /><Value Type='Integer'>0</Value></Eq></Where>";
            }
            else
            {
                spq.Query += "<Where><Eq><FieldRef Name='FSObjType' /><Value Type='Integer'>0</Value></Eq></Where>";
            }

            SPListItemCollection result = list.GetItems(spq);
            return result;
        }

        private string GenerateViewFields(string fastSearchSelectedFields, bool isLibrary)
        {
            // For "Title;Author" with isLibrary true this yields FieldRefs for Title, Author and
            // ID. With isLibrary false it yields Title, Author, ID, FileRef and UniqueId. An empty
            // setting yields ID, FileRef and UniqueId when isLibrary is false, and an empty string
            // when it is true.
            StringBuilder viewFields = new StringBuilder();
            if (!string.IsNullOrEmpty(fastSearchSelectedFields))
            {
                string[] fields = fastSearchSelectedFields.Split(';');
                for (int i = 0; i < fields.Length; i++)
                {
                    viewFields.Append(string.Format("<FieldRef Name='{0}' />", fields[i]));
                }

                //if it is list we should always return back the item interntal url
                if (isLibrary)
                {
                    viewFields.Append(string.Format("<FieldRef Name='{0}' />", "ID"));
                }
            }

            // IsTechnicalItem reads ID, UniqueId and FileRef from every row when isLibrary is
            // false, so these columns have to be in the result.
            if (!isLibrary)
            {
                viewFields.Append(string.Format("<FieldRef Name='{0}' />", "ID"));
                viewFields.Append(string.Format("<FieldRef Name='{0}' />", "FileRef"));
                viewFields.Append(string.Format("<FieldRef Name='{0}' />", "UniqueId"));
            }

            return viewFields.ToString();
        }

        private ResponseDto SerializeSPListItemCollection(
            SPList list, SPListItemCollection items, bool isLibrary, int fastSearchResultLenght)
        {
            ResponseDto responseDto = new ResponseDto();
            responseDto.type = isLibrary ? "list" : "library";
            responseDto.query = searchQuery;
            if (items.Count == 0)
            {
                return responseDto;
            }

            //List item forms
            string formsUrlFolderPart = list.Forms[PAGETYPE.PAGE_DISPLAYFORM].ServerRelativeUrl;

            DataTable dataTable = items.GetDataTable();
            int itemsCount = 0;
            bool breakLoop = false;
            // Each row counts at most once: the first non-technical column whose text contains the
            // search text, ignoring case, adds the row, and the inner break moves on to the next
            // row. Example: with a limit of 2, query "bud" and rows whose only matching column is
            // Title with "Budget", "Plan", "budget 2" and "Budget 3", the first and third rows are
            // added and the fourth is never examined.
            foreach (DataRow itemRow in dataTable.Rows)
            {
                foreach (var obj in itemRow.ItemArray)
                {
                    if (IsTechnicalItem(itemRow, obj, isLibrary))
                    {
                        continue;
                    }

                    if (!obj.ToString().ToLower().Contains(searchQuery.ToLower()))
                    {
                        continue;
                    }

                    itemsCount++;
                    int itemId = int.Parse(itemRow["ID"].ToString());
                    if (isLibrary)
                    {
                        // Library hits reload the full item by ID so ResponseDto can read its
                        // Title and display form; the empty display field name makes it use the
                        // Title.
                        SPListItem item = list.Items.GetItemById(itemId);
                        responseDto.Add(item, string.Empty);
                    }
                    else
                    {
                        responseDto.Add(formsUrlFolderPart, itemId, itemRow);
                    }

                    // The limit is checked after adding, so the first match is always added even
                    // when the limit is zero or negative.
                    if (itemsCount >= fastSearchResultLenght)
                    {
                        breakLoop = true;
                    }

                    break;
                }

                if (breakLoop)
                {
                    break;
                }
            }

            return responseDto;
        }

        /// <summary>
        /// SiteUrl, ListId and SearchQuery must all be non-empty. SearchFields and DisplayNameField
        /// are optional and are stored as given.
        /// </summary>
        private bool IsCorrectQueryString()
        {
            if (string.IsNullOrEmpty(Request.QueryString["SiteUrl"]) ||
                string.IsNullOrEmpty(Request.QueryString["ListId"]) ||
                string.IsNullOrEmpty(Request.QueryString["SearchQuery"]))
            {
                return false;
            }

            //Get Parameters From QueryString
            siteUrl = Request.QueryString["SiteUrl"];
            listId = Request.QueryString["ListId"];
            searchQuery = HttpUtility.UrlDecode(Request.QueryString["SearchQuery"]);
            searchFields = Request.QueryString["SearchFields"];
            displayNameField = Request.QueryString["DisplayNameField"];
            return true;
        }

        /// <summary>
        /// For a non-library list, a column value counts as technical when it equals that row's ID,
        /// UniqueId or FileRef text, so a search for "12" does not match an item just because its
        /// ID is 12. When isLibrary is true, nothing is treated as technical.
        /// </summary>
        private bool IsTechnicalItem(DataRow itemRow, object fieldValue, bool isLibrary)
        {
            bool result = false;
            if (!isLibrary)
            {
                if (itemRow["ID"].ToString().Equals(fieldValue.ToString()) ||
                    itemRow["UniqueId"].ToString().Equals(fieldValue.ToString()) ||
                     itemRow["FileRef"].ToString().Equals(fieldValue.ToString()))
                {
                    result = true;
                }
            }

            return result;
        }
    }
}
