/*
 * Sorts the caller's list in place by display value, using the current culture's ordering, then
 * appends each pair as a list item with the value as text and the key as value.
 */
using System.Collections.Generic;
using System.Web.UI.WebControls;

namespace Prirador.Helpers
{
    internal static class DropDownFiller
    {
        public static void FillDropDown(List<KeyValuePair<string, string>> items, ref DropDownList dropDown)
        {
            items.Sort((x, y) => string.Compare(x.Value, y.Value));
            foreach (KeyValuePair<string, string> pair in items)
            {
                dropDown.Items.Add(new ListItem(pair.Value, pair.Key));
            }
        }
    }
}
