using System.Collections.Generic;
using System.Data;
using Prirador.SharePoint.Calendar.Spfx;

namespace Prirador.SharePoint.Calendar
{
    /// <summary>
    /// Helper class for mapping DataTable to ListItem array.
    /// </summary>
    public static class MapHelper
    {
        /// <summary>
        /// Map DataTable to ListItem array.
        /// </summary>
        /// <param name="table">Input DataTable.</param>
        /// <param name="forDropDown">Indicates whether ListItem array will be used for DropDown or not.</param>
        /// <returns>ListItem array.</returns>
        public static ListItem[] ToListItems(this DataTable table, bool forDropDown)
        {
            // Returns an empty array, never null, when forDropDown is false or the table has no
            // rows.
            List<ListItem> items = new List<ListItem>();
            if (forDropDown)
            {
                // Reads every row of the underlying table, not the filtered or sorted view, so a
                // RowFilter or Sort on DefaultView has no effect here.
                for (int i = 0; i < table.DefaultView.Table.Rows.Count; i++)
                {
                    DataRow row = table.DefaultView.Table.Rows[i];
                    // Column 0 becomes the key and column 1 the text; a table with fewer than two
                    // columns throws.
                    items.Add(new ListItem
                    {
                        key = row[0].ToString(),
                        text = row[1].ToString(),
                    });
                }
            }
            return items.ToArray();
        }

        /// <summary>
        /// Map DataTable to FieldListItem array.
        /// </summary>
        /// <param name="table">Input DataTable.</param>
        /// <returns>FieldListItem array.</returns>
        public static FieldListItem[] ToFieldListItems(this DataTable table)
        {
            List<FieldListItem> items = new List<FieldListItem>();
            // Like ToListItems, this reads every underlying row and ignores the view's filter and
            // sort.
            for (int i = 0; i < table.DefaultView.Table.Rows.Count; i++)
            {
                DataRow row = table.DefaultView.Table.Rows[i];
                // Needs six columns in this order; columns 3 to 5 must hold "True" or "False", or
                // bool.Parse throws FormatException.
                items.Add(new FieldListItem
                {
                    key = row[0].ToString(),
                    text = row[1].ToString(),
                    fieldType = row[2].ToString(),
                    hidden = bool.Parse(row[3].ToString()),
                    readOnly = bool.Parse(row[4].ToString()),
                    dateOnly = bool.Parse(row[5].ToString()),
                });
            }
            return items.ToArray();
        }
    }
}
