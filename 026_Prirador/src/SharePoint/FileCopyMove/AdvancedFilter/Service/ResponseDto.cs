/*
 * Holds the JSON payload of the fast search: the query, a type label and one ItemJson per hit.
 * Each hit carries a display name, a display-form URL with the item ID, the ID and the unique ID.
 * Two Add overloads fill it, one from a DataTable row whose form URL is already known and one from
 * a loaded SPListItem. Member names are lowercase because JavaScriptSerializer writes them
 * unchanged as JSON keys.
 */
namespace Prirador.SharePoint.FileCopyMove.AdvancedFilter.Service
{
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Utilities;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;

    public class ResponseDto
    {
        public List<ItemJson> items { get; set; }

        public string query { get; set; }

        public string type { get; set; }

        public ResponseDto()
        {
            this.items = new List<ItemJson>();
            this.query = string.Empty;
            // These defaults stand only until the caller overwrites them; FastSearchService sets
            // both type and query.
            this.type = "library";
        }

        public void Add(string listUrl, int id, DataRow row)
        {
            string url = string.Format("{0}?ID={1}", listUrl, id);
            string name = row["FileLeafRef"].ToString();
            // Lookup-style values such as "7;#report.docx" are cut after the first '#', giving
            // "report.docx".
            if (name.Contains(";#"))
            {
                name = name.Substring(name.IndexOf('#') + 1);
            }
            this.items.Add(new ItemJson { name = name, url = url,  id = id, uniqueId = row["UniqueId"].ToString() });
        }

        public void Add(SPListItem item, string displayNameField)
        {
            // Folders produce no entry.
            if (item.Folder != null)
            {
                return;
            }

            string fieldValue;
            if (string.IsNullOrEmpty(displayNameField))
            {
                fieldValue = item.Title;
            }
            else
            {
                fieldValue = item.Fields[displayNameField].GetFieldValueAsText(item[displayNameField]);
            }

            if (string.IsNullOrEmpty(fieldValue))
            {
                fieldValue = "No title";
            }

            string url = string.Format("{0}?ID={1}", item.ParentList.Forms[PAGETYPE.PAGE_DISPLAYFORM].ServerRelativeUrl, item.ID);
            this.items.Add(new ItemJson { name = fieldValue, url = url, id = item.ID, uniqueId = item.UniqueId.ToString() });
        }
    }

    public class ItemJson
    {
        public string name;

        public string url;

        public int id;

        public string uniqueId;
    }
}
