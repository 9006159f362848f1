/*
 * Backs a layouts page that shows a folder tree for one list, built from query-string values.
 * Lazily cached properties read the Source URL, the list and listView GUIDs and the pipe-separated
 * item IDs. OnLoad passes these values, plus the list's stored settings, to a tree user control
 * placed in phTreeContol. GetFolderBreadcrumbsHtml walks up from the chosen folder through its
 * parent folders and webs to build breadcrumb links. The cached folder, URL and list fields live
 * only as long as one page instance, which ASP.NET creates per request.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Collections.Generic;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Administration;
using ZaltaVex.Licensing.v3;
using Prirador.SharePoint.FileDeleter.Helpers;

namespace Prirador.SharePoint.FileDeleter
{
    public class Deleter : LayoutsPageBase
    {
        protected PlaceHolder phTreeContol;

        /// <summary>
        /// Resolved once per page instance from the URL that ToFolderServerRelativeUrl builds, so
        /// later reads reuse the same SPFolder.
        /// </summary>
        private SPFolder _rootFolder;
        private SPFolder RootFolder {
            get {
                if(_rootFolder == null) {
                    SPWeb oWeb = SPContext.Current.Web;
                    _rootFolder = oWeb.GetFolder(ToFolderServerRelativeUrl);
                }
                return _rootFolder;
            }
        }

        protected String SourceUrl{
            get{		
                return Request["Source"];
            }
        }
        /// <summary>
        /// Yields the current web URL, a slash and the folder's web-relative URL. The folder is the
        /// list's root folder unless the Source URL carries a RootFolder parameter, whose value
        /// runs up to the next '&amp;' or '?'.
        /// </summary>
        private String _fullFolderUrl;
        private string ToFolderServerRelativeUrl
        {
            get
            {
                if (_fullFolderUrl == null) {
                    String relativeUrl = SourceUrl;
                    SPFolder folder = DocumentList.RootFolder;
                    int rFolder = relativeUrl.IndexOf("RootFolder=");
                    if (rFolder != -1) {
                        // 11 is the length of "RootFolder=", so the substring starts at the value;
                        // for a Source ending in "?RootFolder=/sites/a/Docs/Sub&View=x" the value
                        // becomes "/sites/a/Docs/Sub".
                        string rootFolder = relativeUrl.Substring(rFolder + 11);
                        int indexOF = rootFolder.IndexOfAny(new char[] { '&', '?' });
                        if (indexOF != -1) {
                            rootFolder = rootFolder.Substring(0, indexOF);
                        }
                        folder = SPContext.Current.Web.GetFolder(rootFolder);
                    }
                    _fullFolderUrl = SPContext.Current.Web.Url + "/" + folder.Url;
                }

                return _fullFolderUrl;
            }
        }

        private SPList _documentList;
        private SPList DocumentList
        {
            get {
                if (_documentList == null)
                {
                    SPWeb oWeb = SPContext.Current.Web;
                    _documentList = oWeb.Lists[this.ListId];
                }
                return _documentList;
            }
        }

        /// <summary>
        /// A missing or empty "list" parameter gives Guid.Empty; any other text must parse as a
        /// GUID, or the Guid constructor throws FormatException.
        /// </summary>
        protected Guid ListId {
            get {
                string list = Request["list"];
                if(string.IsNullOrEmpty(list)) {
                    return Guid.Empty;
                }
                return new Guid(list);
            }
        }
        /// <summary>
        /// Same parsing as ListId, for the "listView" parameter.
        /// </summary>
        protected Guid ListView {
            get {
                string view = Request["listView"];
                if(string.IsNullOrEmpty(view)) {
                    return Guid.Empty;
                }
                return new Guid(view);
            }
        }
        /// <summary>
        /// Reading the cached properties here resolves the folder, list and URL during load, before
        /// the control joins the page.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            PriradorTreeControl ctrl = LoadControl("~/_controltemplates/15/Prirador.SharePoint.FileDeleter/PriradorTreeControl.ascx") as PriradorTreeControl;
            ctrl.IsDialogMode = false;
            ctrl.ID = "vtc";
            ctrl.CurrentFolder = this.RootFolder;
            ctrl.RootNavigateUrl = this.ToFolderServerRelativeUrl;
            ctrl.SiteUrl = this.SourceUrl;
            ctrl.CurrentList = this.DocumentList;
            ctrl.ListId = this.ListId;
            ctrl.SelectedViewId = this.ListView;
            ctrl.CheckedItemIds = GetItemIds();
            // Settings come from the hidden settings list, keyed by this list's ID; constructor
            // defaults apply when no entry exists.
            ctrl.Settings = SettingsListHelper.GetSettings(this.DocumentList);
            this.phTreeContol.Controls.Add(ctrl);
        }

        /// <summary>
        /// Splits the "items" parameter on '|' and keeps only integer parts, so "3|x||7" yields [3,
        /// 7]; a missing parameter yields an empty list.
        /// </summary>
        private List<int> GetItemIds()
        {
            List<int> ids = new List<int>();
            string items = Request["items"];
            if (!string.IsNullOrEmpty(items))
            {
                string[] parts = items.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                int partId;
                foreach (string part in parts)
                {
                    if (int.TryParse(part, out partId))
                    {
                        ids.Add(partId);
                    }
                }
            }
            return ids;
        }

        /// <summary>
        /// URL and title are both HTML-encoded; every entry, including the last one, ends with a "
        /// &gt; " separator span.
        /// </summary>
        private static void AddSiteMapLink(List<string> arr, string strUrl, string strTitle)
        {
            arr.Add(string.Format("<span><a class=\"ms-sitemapdirectional\" href=\"{0}\">{1}</a></span><span> &gt; </span>", SPHttpUtility.HtmlEncode(strUrl), SPHttpUtility.HtmlEncode(strTitle)));
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            try
            {
                // A failure while registering the stylesheet is swallowed, so rendering continues
                // without it.
                CssRegistration.Register("WebTaggingUI.css");
            }
            catch { }
        }

        public string GetFolderBreadcrumbsHtml()
        {
            try
            {
                SPWeb oWeb = SPContext.Current.Web;
                SPList oList = this.DocumentList;
                SPFolder oFolder = this.RootFolder;

                List<string> arr = new List<string>();
                // Folders inside a list have a non-empty ParentListId, so the loop climbs until it
                // leaves the list, skipping folders that don't exist and the Forms folder. Links
                // are collected deepest first.
                while (oFolder.ParentListId != Guid.Empty)
                {
                    if (oFolder.Exists && oFolder.Name != "Forms")
                    {
                        AddSiteMapLink(arr, SPContext.Current.Web.Url + "/" + oFolder.Url, oFolder.Name);
                    }
                    oFolder = oFolder.ParentFolder;
                }

                SPWeb subWeb = oList.ParentWeb;
                // Next comes each web from the list's web up to the top web, whose ParentWeb is
                // null.
                while (subWeb != null)
                {
                    AddSiteMapLink(arr, subWeb.Url, subWeb.Title);
                    subWeb = subWeb.ParentWeb;
                }

                // Reversing puts the top web first and the current folder last.
                arr.Reverse();

                return string.Join(Environment.NewLine, arr.ToArray());
            }
            catch (Exception ex)
            {
                // On any exception the method returns HTML-encoded diagnostic text instead of
                // breadcrumbs, with the exception's line breaks turned into <br/>.
                return string.Format("Source Folder Url: {0}<br/>Error:{1}", SPHttpUtility.HtmlEncode(this.ToFolderServerRelativeUrl),  SPHttpUtility.HtmlEncode(ex.ToString()).Replace(Environment.NewLine, "<br/>"));
            }
        }
    }
}
