/*
 * Builds the bulk check-in page from query-string values and checks the license before anything
 * else. On a failed check it hides the check-in control; otherwise, on the first request only, it
 * hands the control the source site URL, list, view, folder, return URL and selected items. The
 * source folder comes from a RootFolder parameter inside the Source URL, or else the list's root
 * folder. Both are cached in fields for the life of the page object. GetFolderBreadcrumbsHtml
 * walks from that folder up to the web and returns linked HTML for the path.
 */
using System;
using System.Collections.Generic;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System.Web.UI;
using Prirador.SharePoint.BulkCheckIn.Helpers;

namespace Prirador.SharePoint.BulkCheckIn
{
    public class BulkCheckIn : LicensePageBase
    {
        protected BulkCheckInControl bulkCheckInControl;
        protected PlaceHolder phLicense;

        protected Guid SourceListId
        {
            get
            {
                // A missing or empty value gives Guid.Empty; malformed text makes the Guid
                // constructor throw FormatException.
                string strId = Request["list"];
                if (string.IsNullOrEmpty(strId))
                    return Guid.Empty;
                return new Guid(strId);
            }
        }

        protected string SourceSiteUrl
        {
            get
            {
                return Request["Source"];
            }
        }

        protected Guid SourceListViewId
        {
            get
            {
                string strId = Request["listView"];
                if (string.IsNullOrEmpty(strId))
                    return Guid.Empty;
                return new Guid(strId);
            }
        }

        SPList _currentList;

        SPList CurrentList
        {
            get
            {
                if (_currentList == null)
                {
                    SPWeb web = SPContext.Current.Web;
                    // Looked up once per page instance and reused by SourceFolderUrl.
                    _currentList = web.Lists[this.SourceListId];
                }
                return _currentList;
            }
        }

        string _sourceFolderUrl;

        string SourceFolderUrl
        {
            get
            {
                if (_sourceFolderUrl == null)
                {
                    SPFolder sourceFolder = CurrentList.RootFolder;
                    // Example: a Source of ".../AllItems.aspx?RootFolder=/sites/a/Docs/Sub&View=x"
                    // gives "/sites/a/Docs/Sub".
                    int rootFolderIndex = this.SourceSiteUrl.IndexOf("RootFolder=");
                    if (rootFolderIndex != -1)
                    {
                        // 11 is the length of "RootFolder=", so the substring starts just after
                        // the equals sign. The value is taken as it stands, with no further
                        // decoding.
                        string rootFolder = this.SourceSiteUrl.Substring(rootFolderIndex + 11);
                        // The parameter ends at the next '&' or '?'; with neither, the rest of the
                        // URL is used.
                        int index = rootFolder.IndexOfAny(new char[] { '&', '?' });
                        if (index != -1)
                        {
                            rootFolder = rootFolder.Substring(0, index);
                        }
                        sourceFolder = SPContext.Current.Web.GetFolder(rootFolder);;
                    }
                    // The web-relative folder URL is joined to the web URL to make an absolute
                    // URL, which SourceFolder then resolves again.
                    _sourceFolderUrl = SPContext.Current.Web.Url + "/" + sourceFolder.Url;
                }
                return _sourceFolderUrl;
            }
        }
        SPFolder _sourceFolder;
        SPFolder SourceFolder
        {
            get
            {
                if (_sourceFolder == null)
                {
                    SPWeb web = SPContext.Current.Web;
                    _sourceFolder = web.GetFolder(this.SourceFolderUrl);
                }
                return _sourceFolder;
            }
        }

        public string RedirectUrl
        {
            get { return this.Request["Source"]; }
        }

        protected override void OnLoad(EventArgs e)
        {
            // When the license check fails, setup and item lookup never run.
            if (!LicensePageBase.CheckLicense(this, phLicense, true))
            {
                bulkCheckInControl.Visible = false;
                return;
            }
            // Only the first request configures the control; postbacks skip it.
            if (!IsPostBack)
            {
                bulkCheckInControl.SourceSiteUrl = SourceSiteUrl;
                bulkCheckInControl.SourceListId = SourceListId;
                bulkCheckInControl.SourceListViewId = SourceListViewId;
                bulkCheckInControl.SourceFolderId = SourceFolder.UniqueId;
                bulkCheckInControl.RedirectUrl = this.RedirectUrl;
                bulkCheckInControl.IsDataBound = false;

                var selectedItems = new List<Guid>();
                // The site is opened from the Source URL rather than the context web, and both
                // objects are disposed by the using blocks.
                using (var currentSite = new Microsoft.SharePoint.SPSite(SourceSiteUrl))
                {
                    using (var currentWeb = currentSite.OpenWeb())
                    {
                        Microsoft.SharePoint.SPList currentList = currentWeb.Lists[SourceListId];
                        // Integer ids from "items", for example "3|7", become item UniqueIds so
                        // the control works with Guids.
                        var selectedItemsIds = WebHelper.GetSelectedItems(this.Request["items"]);
                        foreach (var selectedItemId in selectedItemsIds)
                        {
                            selectedItems.Add(currentList.GetItemById(selectedItemId).UniqueId);
                        }
                    }
                }
                bulkCheckInControl.SelectedItems = selectedItems;
                bulkCheckInControl.IsDialogMode = IsDialogMode;
            }
        }
        
        /// <summary>
        /// Appends one encoded link followed by a " &gt; " separator; the order of lines is fixed
        /// later by the caller.
        /// </summary>
        private static void RenderBreadcrumb(List<string> breadCrumbLines, string currentItemUrl, string currentItemName)
        {
            breadCrumbLines.Add(string.Format(
                "<span><a class=\"ms-sitemapdirectional\" href=\"{0}\">{1}</a></span><span> &gt; </span>",
                SPHttpUtility.HtmlUrlAttributeEncode(currentItemUrl), SPHttpUtility.HtmlEncode(currentItemName)
            ));

        }
        /// <summary>
        /// Returns links ordered web, list, then subfolders down to the source folder; any
        /// exception returns an HTML-encoded error text instead.
        /// </summary>
        public string GetFolderBreadcrumbsHtml() 
        {
            try
            {
                var web = SPContext.Current.Web;
                var currentList = web.Lists[SourceListId];
                var currentFolder = web.GetFolder(SourceFolder.UniqueId);
                var lines = new List<string>();

                // Climbing stops at the first folder that belongs to no list, which is above the
                // list's root folder.
                while (currentFolder.ParentListId != Guid.Empty)
                {
                    // Folders that do not exist and folders named "Forms" are left out of the
                    // path.
                    if (currentFolder.Exists && currentFolder.Name != "Forms")
                    {
                        // The list's root folder is shown under the list title rather than its
                        // folder name.
                        var currentItemName = currentFolder.UniqueId.Equals(currentList.RootFolder.UniqueId)
                                              ? currentList.Title
                                              : currentFolder.Name;
                        RenderBreadcrumb(lines, SPContext.Current.Web.Url + "/" + currentFolder.Url, currentItemName);
                    }
                    currentFolder = currentFolder.ParentFolder;
                }

                var parentWeb = currentList.ParentWeb;
                RenderBreadcrumb(lines, parentWeb.Url, parentWeb.Title);
                // Lines were gathered from the deepest folder upward, so reversing puts the web
                // first.
                lines.Reverse();
                return string.Join(Environment.NewLine, lines.ToArray());
            }
            catch (Exception exception)
            {
                return string.Format("Source Folder Url: {0}<br/>Error:{1}", SourceFolder.UniqueId,
                                     SPHttpUtility.HtmlEncode(exception.ToString()).Replace(Environment.NewLine, "<br/>"));
            }
        }
    }
}
