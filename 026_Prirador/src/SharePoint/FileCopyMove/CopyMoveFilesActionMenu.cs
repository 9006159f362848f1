/*
 * Adds a copy/move menu item to the list view web part that hosts this control, which it finds by
 * walking up the control tree. When the web's UI version is 3, the item navigates to CopyMove.aspx
 * and passes the list, source page and view as query values. Otherwise it runs client script that
 * gathers the selected item IDs and opens the same page in a modal dialog, refreshing the page
 * when the dialog returns OK.
 */
using System;
using System.Security.Permissions;
using System.Web.UI.WebControls;
using System.Web.UI;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

using Prirador.SharePoint.FileCopyMove.Helpers;
using System.Web;

namespace Prirador.SharePoint.FileCopyMove
{
    public class CopyMoveFilesActionMenu : WebControl
    {
        protected override void OnLoad(EventArgs e)
        {
            // The child controls are built before the base OnLoad, so the menu item already exists
            // while the load phase runs.
            this.EnsureChildControls();
            base.OnLoad(e);
        }

        protected override void CreateChildControls()
        {
            XsltListViewWebPart xsltListViewWebPart = GetListView(this.Parent);
            if (xsltListViewWebPart == null)
            {
                // Without an enclosing XsltListViewWebPart there is no list or view to pass, so no
                // menu item is added.
                return;
            }

            string sCurrentList = xsltListViewWebPart.ListId.ToString();
            string strListViewID = xsltListViewWebPart.ViewGuid.ToString();
            string strCurrentPageURL = HttpContext.Current.Request.Url.ToString();

            MenuItemTemplate menuTemplate = new MenuItemTemplate();
            menuTemplate.ID = "FileCopyMove";
            menuTemplate.Text = ResourceHelper.GetLocalizedString("CopyMoveMenuItem_Text");
            menuTemplate.Description = ResourceHelper.GetLocalizedString("CopyMoveMenuItem_Description");
            menuTemplate.ImageUrl = "/_layouts/images/Prirador.SharePoint.FileCopyMove/FileCopyMove.png";

            if (SPContext.Current.Web.UIVersion == 3)
            {
                // The current page URL is URL-encoded because it is itself a query value and may
                // contain its own '?' and '&'.
                menuTemplate.ClientOnClickNavigateUrl = string.Format("~site/_layouts/Prirador.SharePoint.FileCopyMove/CopyMove.aspx?List={0}&Source={1}&listView={2}", sCurrentList, HttpUtility.UrlEncode(strCurrentPageURL), strListViewID);
            }
            else
            {
                string site = SPContext.Current.Web.ServerRelativeUrl;
                // The script appends '_layouts/...' directly to site, so a trailing slash is added
                // when missing: "/sites/a" becomes "/sites/a/".
                if (!site.EndsWith("/"))
                {
                    site += "/";
                }
                // Each item ID is appended with a leading '|', so selecting items 4 and 7 sends
                // items=|4|7. The list ID comes from the client-side selection, while the view
                // GUID is written into the script on the server.
                menuTemplate.ClientOnClickScript = "var ctx = SP.ClientContext.get_current();" +
          Environment.NewLine + "var site='" + site + "'; " + Environment.NewLine + Environment.NewLine +
"function onReturnCallback(dialogResult, returnValue)" + Environment.NewLine +
"{" + Environment.NewLine +
"	if(dialogResult === SP.UI.DialogResult.OK)" + Environment.NewLine +
"	{" + Environment.NewLine +
"         SP.UI.ModalDialog.RefreshPage(SP.UI.DialogResult.OK);" + Environment.NewLine +
"    }" + Environment.NewLine +
"}" + Environment.NewLine +
"var items = SP.ListOperation.Selection.getSelectedItems(ctx);" + Environment.NewLine +
"var myItems = '';" + Environment.NewLine +
"var k;" + Environment.NewLine +
"for (k in items) { myItems += '|' + items[k].id; }" + Environment.NewLine +
"var options = {            " + Environment.NewLine +
        "	url: site +  '_layouts/Prirador.SharePoint.FileCopyMove/CopyMove.aspx?items=' + myItems + '&list=' +  SP.ListOperation.Selection.getSelectedList() + '&Source=' + encodeURIComponent(window.location.href) + '&listView=' + '" + strListViewID + "'," + Environment.NewLine +
"   title: 'Copy-Move Documents'," + Environment.NewLine +
"   allowMaximize: true," + Environment.NewLine +
"   showClose: true," + Environment.NewLine +
"   width: 667," + Environment.NewLine +
"   height: 480," + Environment.NewLine +
        "	dialogReturnValueCallback: onReturnCallback" + Environment.NewLine +
        "	};" + Environment.NewLine + Environment.NewLine +
  "SP.UI.ModalDialog.showModalDialog(options);";
            }
            this.Controls.Add(menuTemplate);
        }

        /// <summary>
        /// Recurses up through Parent until it finds an XsltListViewWebPart, and returns null once
        /// it reaches the root without a match.
        /// </summary>
        private XsltListViewWebPart GetListView(Control control)
        {
            if (control is XsltListViewWebPart)
                return (XsltListViewWebPart)control;
            if (control.Parent == null)
                return null;

            return GetListView(control.Parent);
        }

    }
}
