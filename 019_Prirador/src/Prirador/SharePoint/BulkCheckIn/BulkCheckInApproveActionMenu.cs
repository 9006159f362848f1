/*
 * Adds a bulk approve item to a list view's action menu. The item is added only when this control
 * sits inside a ListViewWebPart whose list has content approval enabled and the current user may
 * approve items. The item links to the BulkApprove layouts page and passes the list ID, the
 * current page URL and the view ID.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Prirador.SharePoint.BulkCheckIn.UI.WebControls.WebParts;
using Prirador.Helpers;

namespace Prirador.SharePoint.BulkCheckIn
{
    /// <summary>
    /// A custom Action Menu
    /// </summary>
    public class BulkCheckInApproveActionMenu : WebControl
    {
        protected override void OnLoad(EventArgs e)
        {
            // Child controls are created during load so the menu item exists before the control
            // renders.
            this.EnsureChildControls();

            base.OnLoad(e);
        }

        protected override void CreateChildControls()
        {
            ListViewWebPart parentWebPart = this.FindListView(this.Parent);

            if(parentWebPart==null)
                return;

            string listGuid = parentWebPart.ListName;
            SPList currentList = SPContext.Current.Web.Lists[new Guid(listGuid)];

            bool enableModeration = currentList.EnableModeration;
            if (enableModeration && currentList.DoesUserHavePermissions(SPBasePermissions.ApproveItems))
            {
                // The view GUID is passed only when the view has a title; an untitled view sends
                // an empty listView parameter.
                string viewId = String.IsNullOrEmpty(currentList.Views[new Guid(parentWebPart.ViewGuid)].Title) ? "" : parentWebPart.ViewGuid;
                string source = HttpContext.Current.Request.Url.ToString();
                MenuItemTemplate menuItem = new MenuItemTemplate();
                menuItem.Text = ResourceHelper.GetLocalizedString("BulkApproveMenuItem_Text");
                menuItem.Description = ResourceHelper.GetLocalizedString("BulkApproveMenuItem_Description");
                menuItem.ImageUrl = "/_layouts/images/Prirador.SharePoint.BulkCheckIn/approve32.png";
                // The current page URL is URL-encoded so it travels as a single Source parameter.
                // The ~site token makes the link relative to the current site.
                menuItem.ClientOnClickNavigateUrl = string.Format("~site/_layouts/Prirador.SharePoint.BulkCheckIn/{0}.aspx?List={1}&Source={2}&listView={3}", "BulkApprove", listGuid, HttpUtility.UrlEncode(source), viewId);

                this.Controls.Add(menuItem);
            }

            base.CreateChildControls();
        }

        /// <summary>
        /// Climbs the Parent chain recursively and returns the first ListViewWebPart found, or null
        /// once the top of the control tree is reached.
        /// </summary>
        private ListViewWebPart FindListView(Control oParent)
        {
            if (oParent is ListViewWebPart)
            {
                return (oParent as ListViewWebPart);
            }
            else if (oParent.Parent == null)
            {
                return null;
            }
            else
            {
                return FindListView(oParent.Parent);
            }
        }
    }
}
