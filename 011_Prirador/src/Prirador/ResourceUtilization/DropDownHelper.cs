/*
 * Fills DropDownList controls from key/value pairs and selects an item by value, with a fallback
 * value.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Collections.Generic;

namespace Prirador.ResourceUtilization
{
    internal static class DropDownHelper
    {
        public static void PopulateDropDown(List<KeyValuePair<string, string>> list, DropDownList objDD)
        {
            // Sorts the caller's list in place, by display value, using culture-sensitive
            // comparison, so the list passed in is reordered. Existing items stay, and the new
            // ones are appended after them with Value as the text and Key as the item value.
            list.Sort((c1, c2) => string.Compare(c1.Value, c2.Value));
            foreach (var el in list)
            {
                objDD.Items.Add(new System.Web.UI.WebControls.ListItem(el.Value, el.Key));
            }
        }

        /// <summary>
        /// Tries usedValue first, then defaultValue. If neither matches an item value, the current
        /// selection is left unchanged. Example: usedValue "7" with no such item and defaultValue
        /// "1" selects item "1".
        /// </summary>
        public static void SelectListItem(DropDownList objDD, string usedValue, string defaultValue)
        {
            if (objDD == null)
            {
                throw new ArgumentNullException("objDD");
            }
            if (usedValue != null)
            {
                ListItem li = objDD.Items.FindByValue(usedValue);
                if (li != null)
                {
                    // Clearing first is needed because a DropDownList may have only one selected
                    // item.
                    objDD.ClearSelection();
                    li.Selected = true;
                    return;
                }
            }
            if (!string.IsNullOrEmpty(defaultValue))
            {
                ListItem li = objDD.Items.FindByValue(defaultValue);
                if (li != null)
                {
                    objDD.ClearSelection();
                    li.Selected = true;
                }
            }
        }
    }
}
