/*
 * Adds a bulk-delete entry to a list's action menu. The control climbs its parents to the
 * enclosing XsltListViewWebPart, resolves that part's list and view, and builds a MenuItemTemplate
 * that points at the Deleter.aspx layouts page. When the web's UIVersion is 3, the item navigates
 * straight to the page with the list, source and view in the query string. Otherwise it runs a
 * generated client script that collects the selected item ids, opens the page in a modal dialog,
 * and refreshes the page when the dialog returns OK.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Prirador.SharePoint.FileDeleter.Helpers;

namespace Prirador.SharePoint.FileDeleter
{
    public class DeleterFilesActionMenu : WebControl
    {
        protected override void OnLoad(EventArgs e)
        {
            // EnsureChildControls runs CreateChildControls during load, so the menu item is
            // already in Controls once load ends.
            EnsureChildControls();
            base.OnLoad(e);
        }

        protected override void CreateChildControls()
        {
             // When no list view web part encloses this control, nothing is added and the menu
             // gets no delete entry.
             var webPart = FindParentWebPartManager(this.Parent);
            if (webPart == null)
                return;
            var listId = webPart.ListId.ToString();
            var list = SPContext.Current.Web.Lists[new Guid(listId)];
            // viewGuid first holds the title of the part's view, not an id.
            var viewGuid = list.Views[new Guid(webPart.ViewGuid)].Title;
            
            // A non-empty view title is replaced by the part's ViewGuid string and an empty one by
            // an empty string, so listView carries either the view id or nothing.
            viewGuid = string.IsNullOrEmpty(viewGuid)? string.Empty : webPart.ViewGuid;
            // The full current URL, query string included, becomes Source so the delete page can
            // send the user back here.
            string source = HttpContext.Current.Request.Url.ToString();

            var menuItem = new MenuItemTemplate
            {
                ID = "FileDeleter",
                Text = ResourceHelper.GetLocalizedString("DeleteMenuItem_Text"),
                Description = ResourceHelper.GetLocalizedString("DeleteMenuItem_Description"),
                ImageUrl = "/_layouts/images/Prirador.SharePoint.FileDeleter/FileDeleter.png"
            };
            if (SPContext.Current.Web.UIVersion == 3)
            {
                // This branch passes no selected item ids. The source URL is URL-encoded because
                // it carries its own query string.
                menuItem.ClientOnClickNavigateUrl =
                    string.Format(
                       "~site/_layouts/15/Prirador.SharePoint.FileDeleter/Deleter.aspx?List={0}&Source={1}&listView={2}",
                        listId, HttpUtility.UrlEncode(source), viewGuid);
                
            }
            else
            {
                // The script appends '_layouts/15/...' directly to site, so a trailing slash is
                // ensured; for example, "/sites/a" becomes "/sites/a/".
                string webServerRelativeUrl = SPContext.Current.Web.ServerRelativeUrl;
                if(!webServerRelativeUrl.EndsWith("/"))
                    webServerRelativeUrl += "/";
                // The site, view and list id values are written into the script as quoted literals
                // when the page renders. The loop builds a pipe-prefixed id string, so selected
                // items 4 and 9 give "|4|9". The current page URL is encoded into Source, and OK
                // from the dialog triggers a page refresh.
                menuItem.ClientOnClickScript = "var ctx = SP.ClientContext.get_current();" + Environment.NewLine
                                  + "var site='" + webServerRelativeUrl + "'; " + Environment.NewLine
                                  + "var lv = '" + viewGuid + "'; " + Environment.NewLine
                                  + "var listId = '" + list.ID.ToString() + "'; " + Environment.NewLine + Environment.NewLine
                               +"function onReturnCallback(dialogResult, returnValue)" + Environment.NewLine
                                  +"{" + Environment.NewLine
                                    +"\tif(dialogResult === SP.UI.DialogResult.OK)" + Environment.NewLine
                                   +"\t{" + Environment.NewLine
                                  +"         SP.UI.ModalDialog.RefreshPage(SP.UI.DialogResult.OK);" + Environment.NewLine
                   +"    }" + Environment.NewLine
                  +"}" + Environment.NewLine
                                  +"var items = SP.ListOperation.Selection.getSelectedItems(ctx);" + Environment.NewLine
                                  +"var myItems = '';" + Environment.NewLine
                                  +"var k;" + Environment.NewLine
                                  +"for (k in items) { myItems += '|' + items[k].id; }" + Environment.NewLine
                                  +"var options = {            " + Environment.NewLine
                              +"\turl: site + '_layouts/15/Prirador.SharePoint.FileDeleter/Deleter.aspx?items=' + myItems + '&list=' + listId + '&Source=' + encodeURIComponent(window.location.href) + '&listView=' + lv," + Environment.NewLine
                                 +"   title: 'Prirador Bulk File Delete'," + Environment.NewLine
                                 +"   allowMaximize: true," + Environment.NewLine
                                 +"   showClose: true," + Environment.NewLine
                                 +"   width: 667," + Environment.NewLine
                                 +"   height: 480," + Environment.NewLine
                                 +"\tdialogReturnValueCallback: onReturnCallback" + Environment.NewLine
                                 +"\t};" + Environment.NewLine + Environment.NewLine
                                 +"SP.UI.ModalDialog.showModalDialog(options);";
            }
            Controls.Add(menuItem);
       }

        /// <summary>
        /// The given control is tested first, then each Parent in turn. The first
        /// XsltListViewWebPart found is returned, or null once the top of the tree is reached.
        /// </summary>
        private XsltListViewWebPart FindParentWebPartManager(Control parent)
        {
            if (parent is XsltListViewWebPart)
                return (XsltListViewWebPart)parent;
            if (parent.Parent == null)
                return null;
            return FindParentWebPartManager(parent.Parent);
        }
    }

}
