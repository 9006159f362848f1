/*
 * Fills a drop-down from key/value pairs: each pair becomes an item that shows the value as its
 * text and carries the key as its item value.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Web.UI.WebControls;
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Prirador.SharePoint.ImageSlider")] // 033 uses DropDownBinder

namespace Prirador.Helpers {
    static class DropDownBinder {
        public static void PopulateDropDown(List<KeyValuePair<string, string>> list, ref DropDownList dropDown) {
            
            // Sorts the caller's list in place by value, using a culture-sensitive comparison; any
            // items already in the drop-down stay ahead of the new ones.
            list.Sort(delegate(KeyValuePair<string, string> item1, KeyValuePair<string, string> item2) { return string.Compare(item1.Value, item2.Value); });

            foreach (var kvp in list)
                dropDown.Items.Add(new ListItem(kvp.Value, kvp.Key));
        }
    }
}
