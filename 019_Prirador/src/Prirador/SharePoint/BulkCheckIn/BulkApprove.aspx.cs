/*
 * Code-behind for the bulk approve page. It reads the list, view, source URL and selected item IDs
 * from the query string, checks the license, and on the first request hands these values to the
 * approval control, turning item IDs into unique IDs. The source folder is taken from the
 * RootFolder parameter inside the Source URL, or is the list root when that parameter is absent,
 * and it is resolved lazily and cached on the page instance. RedirectUrl passes a Source URL
 * through only when it points to the request's own host. GetFolderBreadcrumbsHtml renders links
 * from the web down to that folder.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System.Xml.Serialization;
using Microsoft.SharePoint.WebControls;
using Prirador.SharePoint.BulkCheckIn.UI.WebControls.WebParts;
using Prirador.SharePoint.BulkCheckIn.Helpers;
namespace Prirador.SharePoint.BulkCheckIn
{
    public class BulkApprove : LicensePageBase
    {
        protected BulkApproveControl bulkApproveControl;
        protected System.Web.UI.WebControls.PlaceHolder phLicense;
        /// <summary>
        /// Reads the list GUID from the "list" query parameter. A missing value gives Guid.Empty,
        /// and a value that is not a GUID makes the Guid constructor throw.
        /// </summary>
        protected Guid SourceListId
        {
            get
            {
                string sourceList = Request["list"];
                if (string.IsNullOrEmpty(sourceList))
                    return Guid.Empty;

                return new Guid(sourceList);
            }
        }

        protected string SourceSiteUrl
        {
            get
            {
                return Request["Source"];
            }
        }

        
        /// <summary>
        /// Same rule as SourceListId, applied to the "listView" parameter.
        /// </summary>
        protected Guid SourceListViewId
        {
            get
            {
                string sourceViewId = Request["listView"];
                if (string.IsNullOrEmpty(sourceViewId))
                    return Guid.Empty;

                return new Guid(sourceViewId);
            }
        }

        private SPList _currentList;
        /// <summary>
        /// Looked up once per page instance in the current web by SourceListId and then cached.
        /// </summary>
        private SPList CurrentList
        {
            get
            {
                if (_currentList == null)
                {
                    SPWeb web = SPContext.Current.Web;
                    _currentList = web.Lists[SourceListId];
                }
                return _currentList;
            }
        }


        private string _sourceFolderUrl;
        private string SourceFolderUrl
        {
            get
            {
                if (_sourceFolderUrl == null)
                {
                    var folder = CurrentList.RootFolder; ;

                    //Find folder
                    int folderIndex = SourceSiteUrl.IndexOf("RootFolder=");
                    if (folderIndex != -1)
                    {
                        // 11 is the length of "RootFolder=", so the value starts just after it and
                        // ends at the next '&' or '?'. For example, a Source of
                        // "…/AllItems.aspx?RootFolder=/sites/a/Docs/Sub&View=x" gives
                        // "/sites/a/Docs/Sub".
                        var itemName = SourceSiteUrl.Substring(folderIndex + 11);
                        var endToken = itemName.IndexOfAny(new char[] { '&', '?' });
                        if (endToken != -1)
                        {
                            itemName = itemName.Substring(0, endToken);
                        }
                        folder = SPContext.Current.Web.GetFolder(itemName);
                    }

                    // The cached result is an absolute URL made by joining the current web URL and
                    // the folder's URL.
                    _sourceFolderUrl = SPContext.Current.Web.Url + "/" + folder.Url;
                }
                return _sourceFolderUrl;
            }
        }

        private SPFolder _sourceFolder;
        private SPFolder SourceFolder
        {
            get
            {
                if (_sourceFolder == null)
                {
                    SPWeb web = SPContext.Current.Web;
                    // Resolved from SourceFolderUrl on first use and then cached, so later calls
                    // reuse the same SPFolder.
                    _sourceFolder = web.GetFolder(this.SourceFolderUrl);
                }
                return _sourceFolder;
            }
        }

        public string RedirectUrl
        {
            get 
            {
                string source = Request["Source"];
                if (string.IsNullOrEmpty(source))
                    return source;

                Uri target;
                if (Uri.TryCreate(Request.Url, source, out target)
                    && (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps)
                    && string.Equals(target.Host, Request.Url.Host, StringComparison.OrdinalIgnoreCase))
                {
                    return source;
                }

                return SPContext.Current.Web.Url;
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            // The license check runs first. If it fails, the approval control is hidden and
            // nothing else in this method runs.
            bool licensed = LicensePageBase.CheckLicense(this, this.phLicense, true);
            if (!licensed)
            {
                bulkApproveControl.Visible = false;
                return;
            }
            
            // The control is filled only on the first request and is not reassigned here on
            // postbacks.
            if (!Page.IsPostBack)
            {
                bulkApproveControl.SourceSiteUrl = this.SourceSiteUrl;
                bulkApproveControl.SourceListId = this.SourceListId;
                bulkApproveControl.SourceListViewId = this.SourceListViewId;
                bulkApproveControl.SourceFolderId = this.SourceFolder.UniqueId;
                bulkApproveControl.RedirectUrl = this.RedirectUrl;
                bulkApproveControl.IsDataBound = false;

                List<Guid> items = new List<Guid>();
                // Each ID from the "items" parameter is an integer list-item ID. It is looked up
                // in a web opened from SourceSiteUrl and replaced by that item's UniqueId GUID.
                // The using blocks dispose both the site and the web.
                using (SPSite site = new SPSite(this.SourceSiteUrl))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        SPList list = web.Lists[this.SourceListId];
                        foreach (var itemId in WebHelper.GetSelectedItems(Request["items"]))
                        {
                            SPListItem item = list.GetItemById(itemId);
                            items.Add(item.UniqueId);
                        }
                    }
                }
                bulkApproveControl.SelectedItems = items;
                bulkApproveControl.IsDialogMode = this.IsDialogMode;
            }
        }

        /// <summary>
        /// Adds one crumb: an encoded link followed by a " &gt; " separator, so every crumb,
        /// including the last one, ends with that separator.
        /// </summary>
        private static void RenderBreadcrumb(List<string> breadCrumbLines, string currentItemUrl, string currentItemName)
        {
            breadCrumbLines.Add(string.Format("<span><a class=\"ms-sitemapdirectional\" href=\"{0}\">{1}</a></span><span> &gt; </span>",
                SPHttpUtility.HtmlUrlAttributeEncode(currentItemUrl),
                SPHttpUtility.HtmlEncode(currentItemName)));
        }
        /// <summary>
        /// Walks up from the source folder through ParentFolder until it reaches a folder that is
        /// outside any list (ParentListId is empty). Folders that do not exist or are named "Forms"
        /// are skipped, and the list's root folder is shown with the list title. The parent web is
        /// added last and the order is then reversed. For example, Docs/A/B becomes web &gt; Docs
        /// list title &gt; A &gt; B.
        /// </summary>
        public string GetFolderBreadcrumbsHtml()
        {
            try
            {
                var web = SPContext.Current.Web;

                var list = web.Lists[this.SourceListId];
                var folder = web.GetFolder(this.SourceFolder.UniqueId);
                var breadCrumbLines = new List<string>();

                while (folder.ParentListId != Guid.Empty)
                {
                    if (folder.Exists && folder.Name != "Forms")
                    {
                        string itemName = folder.UniqueId.Equals(list.RootFolder.UniqueId) ? list.Title : folder.Name;
                        RenderBreadcrumb(breadCrumbLines, SPContext.Current.Web.Url + "/" + folder.Url, itemName);
                    }
                    folder = folder.ParentFolder;
                }
                var parentWeb = list.ParentWeb;
                RenderBreadcrumb(breadCrumbLines, parentWeb.Url, parentWeb.Title);
                
                breadCrumbLines.Reverse();
                
                return string.Join(Environment.NewLine, breadCrumbLines.ToArray());
            }
            catch (Exception ex)
            {
                // On any failure the page shows the folder ID and the HTML-encoded exception in
                // place of crumbs, with line breaks turned into <br/>.
                return string.Format("Source Folder Url: {0}<br/>Error:{1}", this.SourceFolder.UniqueId, SPHttpUtility.HtmlEncode(ex.ToString()).Replace(Environment.NewLine, "<br/>"));
            }
        }
    }
}
