/*
 * Grid view whose PageIndex setter writes the private _pageIndex field of GridView by reflection
 * instead of calling the base setter. When the index really changes, it saves the previous index
 * and the outgoing page's first and last data keys in ViewState.
 */
using System;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebControls;

namespace Prirador.SharePoint
{
    /// <summary>
    /// This is a custom implementation of SPGridView.
    /// The only change is overriden property PageIndex.
    /// </summary>
    public class PriradorSPGridView : SPGridView
    {
        public PriradorSPGridView() : base() { }

        public override int PageIndex
        {
            get
            {
                return base.PageIndex;
            }
            set
            {
                // The old index and DataKeys are captured before the write, so they describe the
                // page being left.
                int previousPageIndex = PageIndex;
                DataKeyArray keys = this.DataKeys;

                if (this.PageIndex != value)
                {
                    try
                    {
                        System.Reflection.BindingFlags fieldFlags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
                        Type gridViewType = typeof(GridView);
                        gridViewType.GetField("_pageIndex", fieldFlags).SetValue(this, value);
                        if (this.Initialized == true)
                        {
                            // Rebinding is requested only after initialization; earlier, the
                            // stored field alone sets the starting page.
                            this.RequiresDataBinding = true;
                        }
                    }
                    catch (Exception) { }
                }

                // The new index is checked rather than value, so a failed reflection write records
                // nothing.
                if (previousPageIndex != this.PageIndex)
                {
                    ViewState["PreviousPageIndex"] = previousPageIndex;

                    if (keys != null && keys.Count > 0)
                    {
                        // With three keyed rows, this stores keys[0] and keys[2] as strings.
                        ViewState["PreviousPageFirstRowDataKey"] = keys[0].Value.ToString();
                        ViewState["PreviousPageLastRowDataKey"] = keys[keys.Count - 1].Value.ToString();
                    }
                    else
                    {
                        // An empty or null key set clears any keys saved by an earlier change.
                        ViewState["PreviousPageFirstRowDataKey"] = null;
                        ViewState["PreviousPageLastRowDataKey"] = null;
                    }
                }
            }
        }
    }
}
