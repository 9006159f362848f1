/*
 * UI helpers for the scheduler pages: sorting and selecting entries in ASP.NET list controls, and
 * a farm-wide check for related products. SortDropDownItems relies on ListItemComparer, which
 * orders entries by display text without regard to case.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Prirador.SharePoint.WorkflowScheduler.Helpers
{
    public class WebHelper
    {
        /// <summary>
        /// Sorts the items in the DropDownList control in alphabetical order.
        /// </summary>
        internal static void SortDropDownItems(DropDownList drp)
        {
            List<ListItem> myList = null;

            // An empty control is left untouched. Otherwise the items are copied out, sorted,
            // cleared and added back, because the Items collection cannot sort itself.
            if (drp.Items.Count > 0)
            {
                myList = new List<ListItem>();
                foreach (ListItem item in drp.Items)
                {
                    myList.Add(item);
                }
                myList.Sort(new ListItemComparer());
                drp.Items.Clear();

                for (int i = 0; i < myList.Count; i++)
                {
                    drp.Items.Add(myList[i]);
                }
            }
        }

        /// <summary>
        /// Sets the control's selected item based on the specified value or text.
        /// </summary>
        internal static bool SelectByTextOrValue(ListControl listControl, string valueText, TextValueEnum enSelectUsing)
        {
            ListItem selectedItem = null;
            // Every value other than TextValueEnum.Value searches by display text.
            switch (enSelectUsing)
            {
                case TextValueEnum.Value:
                    selectedItem = listControl.Items.FindByValue(valueText);
                    break;
                default:
                    selectedItem = listControl.Items.FindByText(valueText);
                    break;
            }

            // The selection is cleared only when a match is found, so a miss keeps the current
            // selection and returns false.
            if (selectedItem != null)
            {
                listControl.ClearSelection();
                selectedItem.Selected = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Determines whether any of the related products is installed in the farm.
        /// </summary>
        internal static bool IsProductInstalled()
        {
            // The result is true if any one of these IDs appears in the local farm's product list.
            var workflowPacks = new[]
                           {
                               new Guid("B2C0B444-3914-4ACB-A0B8-7CF50A8F7AA0"),
                               new Guid("35466B1A-B17B-4DFB-A703-F74E2A1F5F5E"), new Guid("BC7BAF08-4D97-462C-8411-341052402E71"),
                               new Guid("C5D855EE-F32B-4A1C-97A8-F0A28CE02F9C"), new Guid("CBF97833-C73A-4BAF-9ED3-D47B3CFF51BE"),
                               new Guid("B7D84C2B-0754-49E4-B7BE-7EE321DCE0A9"), new Guid("298A586A-E3C1-42F0-AFE0-4BCFDC2E7CD0"),
                               new Guid("D6B57A0D-AE69-4A3E-B031-1F993EE52EDC")
                           };
            return SPFarm.Local.Products.Any((prod => workflowPacks.Contains(prod)));
        }
    }

    public class ListItemComparer : IComparer<ListItem>
    {
        public int Compare(ListItem x, ListItem y)
        {
            // CaseInsensitiveComparer follows the current culture, so "apple" and "Apple" compare
            // equal and the order can vary by culture.
            var compare = new CaseInsensitiveComparer();

            return compare.Compare(x.Text, y.Text);
        }
    }
}
