/*
 * Adds a "FileDownloader" item to the menu of the list view this control sits in.
 * CreateChildControls climbs the parent chain to the enclosing XsltListViewWebPart; without one,
 * no item is added. With UI version 3 the item simply navigates to the download page, passing the
 * list id, the encoded current URL and the view id. In other UI versions it runs client script
 * that gathers the selected item ids and opens the same page in a modal dialog, refreshing the
 * page when the dialog returns OK.
 */
using System;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

namespace Prirador.SharePoint.FileDownloader
{
    public class DownloadFilesActionMenu : System.Web.UI.WebControls.WebControl
    {
        protected override void OnLoad(EventArgs e)
        {
            // Builds the child controls here so the menu item is in Controls before the base load
            // runs.
            EnsureChildControls();
            base.OnLoad(e);
        }

        protected override void CreateChildControls()
        {
            // The search starts at Parent because this control is never itself the list view web
            // part.
            XsltListViewWebPart ancestorOfType = GetAncestorOfType(Parent);
            if (ancestorOfType == null)
            {
                return;
            }
            string listId = ancestorOfType.ListId.ToString();
            SPList list = SPContext.Current.Web.Lists[new Guid(listId)];
            // The view id is passed on only if that view has a non-empty title; otherwise listView
            // is sent as an empty string.
            string viewGuid = string.IsNullOrEmpty(list.Views[new Guid(ancestorOfType.ViewGuid)].Title) ? string.Empty : ancestorOfType.ViewGuid;
            string url = HttpContext.Current.Request.Url.ToString();
            MenuItemTemplate child = new MenuItemTemplate {
                ID = "FileDownloader",
                Text = Prirador.Helpers.ResourceHelper.GetLocalizedString("DownloadMenuItem_Text"),
                Description = Prirador.Helpers.ResourceHelper.GetLocalizedString("DownloadMenuItem_Description"),
                ImageUrl = "/_layouts/15/images/Prirador.SharePoint.FileDownloader/FileDownloader.png"
            };
            // This branch sends no selected item ids; only the list, Source and listView query
            // values reach the download page.
            if (SPContext.Current.Web.UIVersion == 3)
            {
                child.ClientOnClickNavigateUrl = string.Format("~site/_layouts/15/Prirador.SharePoint.FileDownloader/FileDownloader.aspx?List={0}&Source={1}&listView={2}", listId, HttpUtility.UrlEncode(url), viewGuid);
            }
            else
            {
                string serverRelativeUrl = SPContext.Current.Web.ServerRelativeUrl;
                // The script appends '_layouts/...' straight after the site URL, so it must end
                // with a slash, e.g. "/sites/a" becomes "/sites/a/" and "/" stays as it is.
                if (!serverRelativeUrl.EndsWith("/"))
                {
                    serverRelativeUrl = serverRelativeUrl + "/";
                }
                // The selected ids are joined with a leading bar each, e.g. items 4 and 9 give
                // "|4|9". Source is the page location, URL-encoded.
                child.ClientOnClickScript = "var ctx = SP.ClientContext.get_current();" + Environment.NewLine +
                                            "var site='" + serverRelativeUrl + "'; " + Environment.NewLine +
                                            "var lv = '" + viewGuid + "'; " + Environment.NewLine +
                                            "var listId = '" + list.ID.ToString() + "'; " + Environment.NewLine +
                                            Environment.NewLine +
                                            "function onReturnCallback(dialogResult, returnValue)" + Environment.NewLine +
                                            "{" + Environment.NewLine +
                                            "\tif(dialogResult === SP.UI.DialogResult.OK)" + Environment.NewLine +
                                            "\t{" + Environment.NewLine +
                                            "         SP.UI.ModalDialog.RefreshPage(SP.UI.DialogResult.OK);" + Environment.NewLine +
                                            "    }" + Environment.NewLine +
                                            "}" + Environment.NewLine +
                                            "var items = SP.ListOperation.Selection.getSelectedItems(ctx);" + Environment.NewLine +
                                            "var myItems = '';" + Environment.NewLine +
                                            "var k;" + Environment.NewLine +
                                            "for (k in items) { myItems += '|' + items[k].id; }" + Environment.NewLine +
                                            "var options = {            " + Environment.NewLine +
                                            "\turl: site + '_layouts/15/Prirador.SharePoint.FileDownloader/FileDownloader.aspx?items=' + myItems + '&list=' +  listId + '&Source=' + encodeURIComponent(window.location.href) + '&listView=' + lv," + Environment.NewLine +
                                            "   title: 'Prirador Bulk File Download'," + Environment.NewLine +
                                            "   allowMaximize: true," + Environment.NewLine +
                                            "   showClose: true," + Environment.NewLine +
                                            "   width: 667," + Environment.NewLine +
                                            "   height: 480," + Environment.NewLine +
                                            "\tdialogReturnValueCallback: onReturnCallback" + Environment.NewLine +
                                            "\t};" + Environment.NewLine + Environment.NewLine +
                                            "SP.UI.ModalDialog.showModalDialog(options);";
            }
            Controls.Add(child);
        }

        /// <summary>
        /// Returns the given control itself when it is the list view web part, otherwise recurses
        /// up through Parent and returns null once the top of the tree is reached without a match.
        /// </summary>
        private XsltListViewWebPart GetAncestorOfType(System.Web.UI.Control control)
        {
            if (control is XsltListViewWebPart)
            {
                return (XsltListViewWebPart) control;
            }
            if (control.Parent == null)
            {
                return null;
            }
            return this.GetAncestorOfType(control.Parent);
        }
    }
}
