/*
 * Answers a fast-search HTTP request over one SharePoint list and writes a JSON response of
 * matching items. OnLoad reads the query string into the page fields through validateRequestData,
 * then generateResponse runs. generateResponse opens the site and list, loads the list's saved
 * settings, queries all non-recursive-limited items through getItems and getFieldsRefs, and turns
 * matching rows into JSON through generateJsonResponse. Each hit is built by SearchHit, which
 * wraps a SearchResultItem that does the final per-item JSON encoding. Any exception is only
 * traced, and the response is then left without a body.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using System.Web;
using System.Data;
using System.Text;
using Prirador.Licensing.Helpers;

namespace Prirador.SharePoint.BulkEdit.AdvancedFilter.Service
{
    public class FastSearchService : LayoutsPageBase
    {
        /// <summary>
        /// These fields are filled only by validateRequestData and are read by the later steps, so
        /// it must run before generateResponse.
        /// </summary>
        string webUrl;
        string listId;
        string searchQuery;
        string searchFields;
        string displayField;

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // When a required parameter is missing, nothing is written to the response.
            if (!validateRequestData())
                return;

            generateResponse();
        }

        private void generateResponse()
        {          
            try
            {
                using (SPSite site = new SPSite(webUrl))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        SPList list = null;
                        try
                        {
                            list = web.Lists[new Guid(listId)];
                        }
                        catch(Exception ex)
                        {
                            PriradorTraceProvider.WriteLicensingTrace("GenerateResponse: get list failed" + ex.ToString());
                        }
                        // Settings are keyed by site and list ID and supply the searched fields,
                        // the display field and the result limit.
                        var settings = SettingsListManager.LoadSettings(site.ID, list.ID);
                        // The value is true when the list is not a document library, and it is
                        // passed on as the list-item flag to the methods below.
                        var isDocumentLibrary = !list.BaseType.Equals(SPBaseType.DocumentLibrary);
                        var items = getItems(list, isDocumentLibrary, settings.FastSearchSelectedFields);
                        // An empty list makes getItems return null, so the request ends with no
                        // body written.
                        if (items == null)
                        {
                            PriradorTraceProvider.WriteLicensingTrace("GenerateResponse: items equals null");
                            return;
                        }
                        var strResponse = generateJsonResponse(list, items, isDocumentLibrary, settings);

                        // Clearing first discards any page markup already buffered, so the body
                        // holds only the JSON.
                        Response.Clear();
                        Response.Write(strResponse);
                        Response.End();
                    }
                }
            }
            catch (Exception ex)
            {
                PriradorTraceProvider.WriteLicensingTrace("Prirador Fast Search Service: " + ex.ToString());
            }
        }

        /// <summary>
        /// Builds a recursive query rooted at the list's root folder, so items inside subfolders
        /// are returned as well.
        /// </summary>
        private SPListItemCollection getItems(SPList list, bool elementIsListItem, string searchFields)
        {
            var itemsCount = list.Items.Count;
            if (itemsCount == 0)
                return null;
            var spQuery = new SPQuery();           
            spQuery.ViewAttributes = "Scope=\"Recursive\"";
            spQuery.Folder = list.RootFolder;
            spQuery.ViewFields = getFieldsRefs(searchFields, elementIsListItem);
            // With no configured fields, ViewFieldsOnly is false and every column is returned.
            // With configured fields, only the columns from getFieldsRefs are returned.
            spQuery.ViewFieldsOnly = !String.IsNullOrEmpty(searchFields);

            spQuery.Query = "<QueryOptions>" + "<ViewAttributes Scope='RecursiveAll'/>" + "</QueryOptions>";

            if (elementIsListItem)                
                spQuery.Query += "<Where>" + "<Eq>" + "<FieldRef Name='FSObjType' />" +"<Value Type='Integer'>0</Value>"  + "</Eq>" + "</Where>";
            else
                spQuery.Query += "<Where>" + "<Eq>" + "<FieldRef Name='FSObjType' />" + "<Value Type='Integer'>0</Value>" + "</Eq>" + "</Where>";

            return list.GetItems(spQuery);
        }

        /// <summary>
        /// Turns the semicolon-separated field names into a list of FieldRef elements. For example,
        /// with "Title;Status", a true flag gives Title, Status, ID. A false flag gives Title,
        /// Status, ID, FileRef, FileLeafRef, UniqueId. With an empty input and a true flag it
        /// returns an empty string.
        /// </summary>
        private string getFieldsRefs(string searchFields, bool elementIsListItem)
        {
            var sbRefs = new StringBuilder();
            bool inputStringIsEmpty = String.IsNullOrEmpty(searchFields);
            if (!inputStringIsEmpty)
            {
                var fields = searchFields.Split(new char[] { ';' });
                foreach (var field in fields)
                {
                    sbRefs.Append(String.Format("<FieldRef Name='{0}' />", field));
                }
                if(elementIsListItem)
                    sbRefs.Append(String.Format("<FieldRef Name='{0}' />", "ID"));
            }
            if (elementIsListItem)
                return sbRefs.ToString();
            // The library branch of SearchHit and checkDataRowItemArray read ID, FileRef,
            // FileLeafRef and UniqueId from each row, so these columns are always requested here.
            sbRefs.Append(String.Format("<FieldRef Name='{0}' />", "ID"));
            sbRefs.Append(String.Format("<FieldRef Name='{0}' />", "FileRef"));
            sbRefs.Append(String.Format("<FieldRef Name='{0}' />", "FileLeafRef"));
            sbRefs.Append(String.Format("<FieldRef Name='{0}' />", "UniqueId"));
            return sbRefs.ToString();
        }

        /// <summary>
        /// Scans every cell of each row for the search text, ignoring case. A row counts once, at
        /// its first matching cell, and scanning stops when the count reaches
        /// FastSearchResultLenght. For example, with a limit of 2 and rows A (match), B (no match),
        /// C (match), the scan stops after C with count 2. The output has the form
        /// {"priradorResponse":{"query":…,"type":"list"|"library","items":[…],"count":"2"}}.
        /// </summary>
        private string generateJsonResponse(SPList list, SPListItemCollection items, bool elementIsItem, SettingsListItem settings)
        {
            if (items.Count == 0)
                return String.Empty;
            var listFromsUrl = list.Forms[PAGETYPE.PAGE_DISPLAYFORM].ServerRelativeUrl;
            var sbResult = new StringBuilder();
            var jsonResponseBodyStart = String.Format("{{\"priradorResponse\":{{\"query\":\"{0}\",\"type\":\"{1}\",\"items\":[",
                                                        HttpUtility.JavaScriptStringEncode(searchQuery), elementIsItem ? "list" : "library");
            var hitsJson = new StringBuilder();

            var itemsTable = items.GetDataTable();

            int countFounded = 0;
            bool needBreak = false;

            foreach (DataRow row in itemsTable.Rows)
            {                
                foreach (var item in row.ItemArray)
                {
                    // For libraries, cells that are the row's own ID, UniqueId or FileRef are
                    // skipped, so the search text never matches on those values.
                    if (!checkDataRowItemArray(row, item, elementIsItem) && item.ToString().ToLower().Contains(searchQuery.ToLower()))
                    {
                        countFounded++;
                        // The count rises even when a hit later serializes to an empty string, so
                        // count can be larger than the number of items written.
                        int itemId = int.Parse(row["ID"].ToString());
                        if (elementIsItem)
                        {
                            var listItem = list.Items.GetItemById(itemId);
                            Guid? fieldGuid = null;
                            if (settings.DisplayField != null)
                            {
                                fieldGuid = settings.DisplayField.Id;
                            }

                            SearchHit itemBuilder = new SearchHit(listItem, fieldGuid);
                            hitsJson.Append(itemBuilder.ToJson());
                        }
                        else
                        {
                            SearchHit builder = new SearchHit(listFromsUrl, itemId, row);
                            hitsJson.Append(builder.ToJson());
                        }
                        if (countFounded >= settings.FastSearchResultLenght)
                            needBreak = true;
                        // Leaves the cell loop after the first match, so one row never yields two
                        // hits.
                        break;
                    }
                }
                if (needBreak)
                    break;
            }
            // Each serialized hit ends with a comma, so the last comma is removed to keep the JSON
            // array valid.
            if (hitsJson.Length > 0)
                hitsJson.Remove(hitsJson.Length - 1, 1);


            sbResult.Append(jsonResponseBodyStart);
            sbResult.Append(hitsJson);
            sbResult.Append("],");
            sbResult.Append(String.Format("\"count\":\"{0}\"", countFounded));
            sbResult.Append("}}");
            return sbResult.ToString();
        }

        /// <summary>
        /// Requires SiteUrl, ListId and SearchQuery. SearchFields and DisplayNameField may be
        /// absent and are stored as null.
        /// </summary>
        private bool validateRequestData()
        {
            if (String.IsNullOrEmpty(Request.QueryString["SiteUrl"]))
                return false;
            if (String.IsNullOrEmpty(Request.QueryString["ListId"]))
                return false;
            if (String.IsNullOrEmpty(Request.QueryString["SearchQuery"]))
                return false;
            webUrl = Request.QueryString["SiteUrl"];
            listId = Request.QueryString["ListId"];
            // The search text is URL-decoded once more on top of the decoding that QueryString
            // already applies.
            searchQuery = HttpUtility.UrlDecode(Request.QueryString["SearchQuery"]);
            searchFields = Request.QueryString["SearchFields"];
            displayField = Request.QueryString["DisplayNameField"];

            return true;
        }

        /// <summary>
        /// Returns true when a cell's text equals the row's ID, UniqueId or FileRef, which excludes
        /// that cell from matching. For example, in a row with ID 7, a cell holding "7" returns
        /// true. For list items it always returns false.
        /// </summary>
        private bool checkDataRowItemArray(DataRow row, object item, bool elementIsItem)
        {
            bool isMatch = false;

            if (elementIsItem)
                return isMatch;

            isMatch = row["ID"].ToString().Equals(item.ToString());
            if (isMatch)
                return true;

            isMatch = row["UniqueId"].ToString().Equals(item.ToString());
            if (isMatch)
                return true;

            isMatch = row["FileRef"].ToString().Equals(item.ToString());
            if (isMatch)
                return true;

            return isMatch;
        }
    }

    /// <summary>
    /// Turns one result into the fields of a SearchResultItem. One constructor takes a loaded list
    /// item; the other takes a library data row.
    /// </summary>
    internal class SearchHit
    {
        SearchResultItem _builder;
        public SearchHit(SPListItem listItem, Guid? displayFieldId)
        {
            Initialize(listItem, displayFieldId);
        }
        
        public SearchHit(string folderUrl, int itemId, DataRow row)
        {
            var itemUrl = String.Format("{0}?ID={1}", folderUrl, itemId);
            var itemName = row["FileLeafRef"].ToString();
            // FileLeafRef can arrive as a value such as "12;#Report.docx". Everything after the
            // first '#' is kept, which gives "Report.docx".
            if (itemName.Contains(";#"))
            {
                itemName = itemName.Substring(itemName.IndexOf('#') + 1);
            }
            _builder = new SearchResultItem(itemName, itemUrl, itemId.ToString(), row["UniqueId"].ToString());
        }

        private void Initialize(SPListItem listItem, Guid? displayFieldId)
        {
            // Folders leave _builder null, so ToJson returns an empty string and no hit is
            // written.
            if (listItem.Folder != null)
                return;

            var name = String.Empty;

            // With a display field, its value is shown as text. Otherwise the item Title is shown,
            // and an empty result falls back to "No title".
            name = displayFieldId.HasValue? listItem.Fields[displayFieldId.Value].GetFieldValueAsText(listItem[displayFieldId.Value]): listItem.Title;

            if (String.IsNullOrEmpty(name))
                name = "No title";
            var itemUrl = String.Format("{0}?ID={1}", listItem.ParentList.Forms[PAGETYPE.PAGE_DISPLAYFORM].ServerRelativeUrl, listItem.ID);
            _builder = new SearchResultItem(name, itemUrl, listItem.ID.ToString(), listItem.UniqueId.ToString());
        }

        public string ToJson()
        {
            if (_builder == null)
                return String.Empty;
            return _builder.ToJson();
        }
    }

    /// <summary>
    /// Holds the four strings for one hit and serializes them as a JSON object followed by a comma.
    /// Each value is encoded with JavaScriptStringEncode.
    /// </summary>
    internal class SearchResultItem
    {
        string _name;
        string _itemUrl;
        string _itemId;
        string _itemUniqueId;
        public SearchResultItem(string name, string itemUrl, string itemId, string itemUniqueId)
        {
            _name = name;
            _itemUrl = itemUrl;
            _itemId = itemId;
            _itemUniqueId = itemUniqueId;
        }

        public string ToJson()
        {
            if (!DataIsValid())
                return String.Empty;
            return String.Format("{{\"name\":\"{0}\",\"urlItem\":\"{1}\",\"itemId\":\"{2}\",\"uniqueId\":\"{3}\"}},",
                HttpUtility.JavaScriptStringEncode(_name),
                HttpUtility.JavaScriptStringEncode(_itemUrl),
                HttpUtility.JavaScriptStringEncode(_itemId),
                HttpUtility.JavaScriptStringEncode(_itemUniqueId));
        }

        /// <summary>
        /// If any of the four values is null or empty, the item is dropped from the output.
        /// </summary>
        private bool DataIsValid()
        {
            var anyMissing = String.IsNullOrEmpty(_name);
            if (!anyMissing)
                anyMissing = String.IsNullOrEmpty(_itemUrl);
            if (!anyMissing)
                anyMissing = String.IsNullOrEmpty(_itemUniqueId);
            if (!anyMissing)
                anyMissing = String.IsNullOrEmpty(_itemId);
            return !anyMissing;
        }    
    }
}
