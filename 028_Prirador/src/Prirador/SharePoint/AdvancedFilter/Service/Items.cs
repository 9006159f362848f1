using System.Data;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace Prirador.SharePoint.AdvancedFilter.Service
{
    /// <summary>
    /// One fast search hit as JSON (name, urlItem, itemId, uniqueId) with a trailing comma, written from FastSearchService
    /// after 027's ItemLink and ItemJsonEntry (defined nowhere in 028).
    /// </summary>
    internal class Items
    {
        private string name, url, id, uniqueId;

        /// <summary>A list item, named by the field (its title when none is given); folders give no entry.</summary>
        public Items(SPListItem listItem, string field)
        {
            if (listItem.Folder != null)
            {
                return;
            }
            name = string.IsNullOrEmpty(field) ? listItem.Title : listItem.Fields[field].GetFieldValueAsText(listItem[field]);
            if (string.IsNullOrEmpty(name))
            {
                name = "No title";
            }
            url = string.Format("{0}?ID={1}", listItem.ParentList.Forms[PAGETYPE.PAGE_DISPLAYFORM].ServerRelativeUrl, listItem.ID);
            id = listItem.ID.ToString();
            uniqueId = listItem.UniqueId.ToString();
        }

        /// <summary>A library's file from its data row: the display form's URL, the item's id; "12;#Report.docx" gives "Report.docx".</summary>
        public Items(string formUrl, int itemId, DataRow row)
        {
            url = string.Format("{0}?ID={1}", formUrl, itemId);
            name = row["FileLeafRef"].ToString();
            if (name.Contains(";#"))
            {
                name = name.Substring(name.IndexOf('#') + 1);
            }
            id = itemId.ToString();
            uniqueId = row["UniqueId"].ToString();
        }

        /// <summary>The entry, or an empty string when a value is missing.</summary>
        public string Display()
        {
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(url) || string.IsNullOrEmpty(id) || string.IsNullOrEmpty(uniqueId))
            {
                return string.Empty;
            }
            return string.Format("{{\"name\":\"{0}\",\"urlItem\":\"{1}\",\"itemId\":\"{2}\",\"uniqueId\":\"{3}\"}},", HttpUtility.JavaScriptStringEncode(name), HttpUtility.JavaScriptStringEncode(url), id, HttpUtility.JavaScriptStringEncode(uniqueId));
        }
    }
}
