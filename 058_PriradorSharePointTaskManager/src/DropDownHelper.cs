/*
 * Fills a DropDownList from key/value pairs ordered by display text, and selects an entry by value
 * with a fallback to a default.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.Taxonomy;
using Microsoft.SharePoint.WebControls;

namespace Prirador.SharePoint.TaskManager
{
    /// <summary>
    /// Extended behavior to operate on the Dropdown control
    /// </summary>
    internal static class DropDownHelper
    {
        /// <summary>
        /// Add items to the destination dropdown list control
        /// </summary>
        public static void AddItems(List<KeyValuePair<string, string>> ddItems, DropDownList objDD)
        {
            // Sorts the caller's list in place by display text, so the caller sees the new order
            // too; items already in the dropdown stay ahead of the added ones.
            ddItems.Sort((x, y) => string.Compare(x.Value, y.Value));

            foreach (var ddi in ddItems)
            {
                objDD.Items.Add(new ListItem(ddi.Value, ddi.Key));
            }
        }

        /// <summary>
        /// Select the item in dropdown list associated with the value
        /// </summary>
        public static void SelectItem(DropDownList objDD, string selectedValue, string defaultValue = null)
        {
            if (objDD == null)
                throw new ArgumentNullException("objDD");

            // Only null skips this lookup; an empty string is still searched for, unlike the
            // default below. If neither value matches, the current selection is left as it was.
            if (selectedValue != null)
            {
                ListItem item = objDD.Items.FindByValue(selectedValue);
                if (item != null)
                {
                    // Clearing first leaves exactly one item selected.
                    objDD.ClearSelection();
                    item.Selected = true;
                    return;
                }
            }

            if (!string.IsNullOrEmpty(defaultValue))
            {
                ListItem item = objDD.Items.FindByValue(defaultValue);
                if (item != null)
                {
                    objDD.ClearSelection();
                    item.Selected = true;
                }
            }
        }
    }
}
