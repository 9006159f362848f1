/*
 * Fills and reorders ASP.NET drop-down lists by their display text. SortDDL sorts key/value pairs
 * and appends them as new items, while SortDropDownList rebuilds an existing list in place with
 * the case-insensitive ListItemComparer.
 */
using System.Collections.Generic;
using System.Web.UI.WebControls;

namespace Prirador.Helpers
{
	internal static class DropDownSorter
	{
        /// <summary>
        /// Sorts the caller's list in place by Value with a culture-sensitive, case-sensitive
        /// compare. It then appends each pair with Value as the text and Key as the item value;
        /// items already in the drop-down are kept.
        /// </summary>
        public static void SortDDL(List<KeyValuePair<string, string>> list, ref DropDownList objDDL)
        {
            list.Sort(delegate (KeyValuePair<string, string> x, KeyValuePair<string, string> y)
            {
                return string.Compare(x.Value, y.Value);
            });
            foreach (KeyValuePair<string, string> kvp in list)
            {
                objDDL.Items.Add(new ListItem(kvp.Value, kvp.Key));
            }
        }

        internal static void SortDropDownList(DropDownList ddlList)
        {
            List<ListItem> itemlist = null;
            if (ddlList.Items.Count > 0)
            {
                // The items are copied out first because the collection is cleared below. The same
                // ListItem objects are re-added, so their values and Selected flags survive. An
                // empty drop-down is left untouched.
                itemlist = new List<ListItem>();

                //Adding all the items to the List<listitem>
                foreach (ListItem item in ddlList.Items)
                {
                    itemlist.Add(item);
                }
                //Creating instance for Comparer class.
                itemlist.Sort(new ListItemComparer());
                //Clearing the ddl items
                ddlList.Items.Clear();
                //Adding the sorted items to dropdownlist.
                for (int i = 0; i < itemlist.Count; i++)
                {
                    ddlList.Items.Add(itemlist[i]);
                }
            }
        }


	}

    public class ListItemComparer : IComparer<ListItem>
    {
        #region IComparer<ListItem> Members
        /// <summary>
        /// Orders by Text, ignoring case under the current culture, so "apple" sorts before
        /// "Banana".
        /// </summary>
        public int Compare(ListItem x, ListItem y)
        {
            //Instance for CaseInsensitiveComparer class
            System.Collections.CaseInsensitiveComparer cmpr = new System.Collections.CaseInsensitiveComparer();
            return cmpr.Compare(x.Text, y.Text);
        }
        #endregion
    }

}
