using System.Data;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace Prirador.SharePoint.BulkCheckIn.AdvancedFilter
{
    /// <summary>
    /// One fast search hit as FastSearchScript.js reads it (name, urlItem, itemId, uniqueId), with a trailing
    /// comma so hits can be joined; written from FastSearchService (027's ItemLink has the same shape).
    /// </summary>
    internal class SearchResultRow
    {
        private readonly string _json;

        /// <summary>A list item, named by the display field (its title when none is given).</summary>
        public SearchResultRow(SPListItem item, string displayField)
        {
            string name = string.IsNullOrEmpty(displayField) ? item.Title : item.Fields.GetFieldByInternalName(displayField).GetFieldValueAsText(item[displayField]);
            _json = ToJson(string.IsNullOrEmpty(name) ? "No title" : name, item.ParentList.Forms[PAGETYPE.PAGE_DISPLAYFORM].ServerRelativeUrl + "?ID=" + item.ID, item.ID, item.UniqueId.ToString());
        }

        /// <summary>A library's file, from its data row: its name is FileLeafRef ("12;#Report.docx" gives "Report.docx").</summary>
        public SearchResultRow(string dispFormUrl, int id, DataRow row)
        {
            string name = row["FileLeafRef"].ToString();
            _json = ToJson(name.Substring(name.IndexOf('#') + 1), dispFormUrl + "?ID=" + id, id, row["UniqueId"].ToString());
        }

        public string GetTmpItem()
        {
            return _json;
        }

        private static string ToJson(string name, string url, int id, string uniqueId)
        {
            return string.Format("{{\"name\":\"{0}\",\"urlItem\":\"{1}\",\"itemId\":\"{2}\",\"uniqueId\":\"{3}\"}},",
                HttpUtility.JavaScriptStringEncode(name), HttpUtility.JavaScriptStringEncode(url), id, HttpUtility.JavaScriptStringEncode(uniqueId));
        }
    }
}
