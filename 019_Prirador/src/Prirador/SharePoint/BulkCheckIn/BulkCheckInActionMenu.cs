/*
 * Adds a bulk check-in item to the menu of the list view web part that contains this control.
 * During load it forces child creation, walks up the parent chain to the nearest ListViewWebPart,
 * and builds a menu item. The item's link opens the bulk check-in page with the list ID, the
 * URL-encoded current address and the view ID. When no list view encloses the control, no item is
 * added.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Prirador.Helpers;

namespace Prirador.SharePoint.BulkCheckIn
{
    public class BulkCheckInActionMenu : WebControl
    {
        protected override void OnLoad(EventArgs e)
        {          
            this.EnsureChildControls();
            base.OnLoad(e);
        }
             
        protected override void CreateChildControls()
        {                       
            ListViewWebPart listView = FindListView(this.Parent);
            if(listView == null)
                return;
            string listId = listView.ListName;
            SPList spList = SPContext.Current.Web.Lists[new Guid(listId)];
            // The view ID is sent only when that view has a title; an untitled view sends an empty
            // listView parameter.
            string viewId = string.IsNullOrEmpty(spList.Views[new Guid(listView.ViewGuid)].Title) ? string.Empty : listView.ViewGuid;

            string strCurUrl = HttpContext.Current.Request.Url.ToString();
            
            MenuItemTemplate menuTem = new MenuItemTemplate();
            menuTem.Text = ResourceHelper.GetLocalizedString("BulkCheckInMenuItem_Text");
            menuTem.Description = ResourceHelper.GetLocalizedString("BulkCheckInMenuItem_Description");
            menuTem.ImageUrl = "/_layouts/images/Prirador.SharePoint.BulkCheckIn/BulkCheckIn.png";
            // "~site" is a SharePoint URL token that resolves to the current site; Source carries
            // the URL-encoded address of the current page.
            menuTem.ClientOnClickNavigateUrl = string.Format("~site/_layouts/Prirador.SharePoint.BulkCheckIn/BulkCheckIn.aspx?List={0}&Source={1}&listView={2}", listId, HttpUtility.UrlEncode(strCurUrl), viewId);

            this.Controls.Add(menuTem);
            base.CreateChildControls();
        }

        /// <summary>
        /// Recurses through parents until it reaches a ListViewWebPart or runs out of parents.
        /// </summary>
        private ListViewWebPart FindListView(Control oParent)
        {           
            if ( oParent is ListViewWebPart)
                return (ListViewWebPart)oParent;

            if (oParent.Parent == null)
            {
                return null;
            }
               
            return FindListView(oParent.Parent);
        }
    }
}
