/*
 * Builds the JSON entry for one item, either from a live SharePoint list item or from a DataRow,
 * and hands out its text through GetJson. Folders, and items that produced no valid entry, yield
 * an empty string.
 */
using System.Data;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace Prirador.SharePoint.FileDeleter.AdvancedFilter.Service
{
    internal class ItemLink
    {
        private ItemJsonEntry entry;

        public ItemLink(SPListItem listItem, string fieldName)
        {
            LoadListItem(listItem, fieldName);
        }

        public ItemLink(string groupName, int countItem, DataRow rows)
        {
            // groupName is used directly as the URL prefix: with "/lib/DispForm.aspx" and 7 the
            // URL is "/lib/DispForm.aspx?ID=7", and 7 is also stored as the item id.
            var itemUrl = string.Format("{0}?ID={1}", groupName, countItem);
            var nameItem = rows["FileLeafRef"].ToString();

            // Values such as "12;#report.pdf" are cut after the first '#', leaving "report.pdf".
            if (nameItem.Contains(";#"))
            {
                nameItem = nameItem.Substring(nameItem.IndexOf('#') + 1);
            }

            entry = new ItemJsonEntry(nameItem, itemUrl, countItem.ToString(), rows["UniqueId"].ToString());
        }

        private void LoadListItem(SPListItem listItem, string field)
        {
            // Folders get no entry, so GetJson returns an empty string for them.
            if (listItem.Folder != null)
            {
                return;
            }

            var name = string.Empty;
            if (string.IsNullOrEmpty(field))
            {
                name = listItem.Title;
            }
            else
            {
                // A named field is rendered as display text by the field itself. With no field
                // name, the item title is used, and an empty result falls back to "No title".
                name = listItem.Fields[field].GetFieldValueAsText(listItem[field]);
            }

            if (string.IsNullOrEmpty(name))
            {
                name = "No title";
            }

            var itemUrl = string.Format("{0}?ID={1}", listItem.ParentList.Forms[PAGETYPE.PAGE_DISPLAYFORM].ServerRelativeUrl, listItem.ID);

            entry = new ItemJsonEntry(name, itemUrl, listItem.ID.ToString(), listItem.UniqueId.ToString());
        }

        public string GetJson()
        {
            if (entry == null)
            {
                return string.Empty;
            }

            return entry.BuildJson();
        }
    }
}
