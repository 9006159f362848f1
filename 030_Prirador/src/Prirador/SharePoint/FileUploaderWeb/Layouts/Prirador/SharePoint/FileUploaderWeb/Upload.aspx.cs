/*
 * Backs the layouts page that hosts the Silverlight multiple-file uploader for a list or library.
 * It reads the list id, item id and Source URL from the request, then lazily resolves and caches
 * the list, the item id and the destination folder. From these it builds the folder breadcrumbs
 * and the page title. OnLoad runs the license check; at pre-render, and only when a License object
 * exists, it serializes the list's uploader settings into one comma-separated parameter string and
 * injects a script that creates the Silverlight control inside the host element.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Prirador.SharePoint.FileUploaderWeb.Controls;

namespace Prirador.SharePoint.FileUploaderWeb.Layouts.Prirador.SharePoint.FileUploaderWeb
{
    /// <summary>
    /// The page to start multiple file uploader
    /// </summary>
    public class Upload : LicensePageBase
    {
        private const string _silverlightDivName = "silverlightHost";
        /// <summary>
        /// A version-and-timestamp query string is appended to this path at render time.
        /// </summary>
        private const string _xapLocation = @"/_layouts/15/Prirador.SharePoint.FileUploader/Prirador.SharePoint.FileUploader.xap";        
        /// <summary>
        /// Cached item id: null means not yet parsed, and -1 means the ID parameter was missing or
        /// not an integer.
        /// </summary>
        private int? _listItemId;        
        private string _listTitle;
        /// <summary>
        /// _currentList, _sourceFolder and _sourceFolderUrl are filled on first use and reused for
        /// the rest of the request.
        /// </summary>
        private SPList _currentList;
        private SPFolder _sourceFolder;
        private string _sourceFolderUrl;

        protected ScriptLink ScriptLink1;

        protected PageRenderMode PageRenderMode1;

        protected PlaceHolder phInnerControl;

        protected Literal ltXapConfig;

        /// <summary>
        /// This element's ClientID is passed to createSL; when the element is absent, no uploader
        /// script is emitted.
        /// </summary>
        protected HtmlGenericControl silverlightHost;
        protected override SPBasePermissions RightsRequired
        {
            get
            {
                return SPBasePermissions.Open | (SPBasePermissions)4096; // ViewFormPages, which the stand-in's enum lacks
            }
        }

        protected override bool RequireDefaultLayoutsRights
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gets current list or library
        /// </summary>
        protected Guid ListId
        {
            get
            {
                var listId = Request["list"];
                if (string.IsNullOrEmpty(listId))
                {
                    return Guid.Empty;
                }
                // A non-empty value that is not a GUID makes the Guid constructor throw, so a
                // malformed list parameter fails instead of falling back to Guid.Empty.
                return new Guid(listId);
            }
        }

        /// <summary>
        /// Gets list item id
        /// </summary>
        protected int ListItemId
        {
            get
            {
                if (_listItemId.HasValue)
                {
                    return _listItemId.Value;
                }

                string idParam = Request["ID"];
                // For lists that RecursiveEventUtility reports as recurrent, the raw ID is first
                // converted with GetID; the unconverted value is what RecurrenceId exposes.
                if (RecursiveEventUtility.ContainsRecurrency(this.CurrentList))
                {
                    idParam = RecursiveEventUtility.GetID(idParam);
                }

                int id;
                if (int.TryParse(idParam, out id))
                {
                    _listItemId = id;
                }
                else
                {
                    // -1 means that it's impossible to parse the parameter as int. Could be because ID param was not been provided or because it's not integer.
                    _listItemId = -1;
                }

                return _listItemId.Value;
            }

            // A value set here replaces the request parameter for the rest of the request.
            set
            {
                _listItemId = value;
            }
        }

        /// <summary>
        /// Gets the id of a recurrence item
        /// </summary>
        protected string RecurrenceId
        {
            get
            {
                // Returns the raw ID only for recurrent lists and null otherwise;
                // CreateSilverlightObject falls back to ListItemId when this is null.
                string idParam = Request["ID"];
                if (RecursiveEventUtility.ContainsRecurrency(this.CurrentList))
                {
                    return idParam;
                }

                return null;
            }
        }

        /// <summary>
        /// Gets current source URL
        /// </summary>
        protected string SourceUrl
        {
            get
            {
                // A missing Source parameter becomes an empty string because
                // GetCurrentFolderFromUrl rejects null.
                string url = Request["Source"];
                if (url == null)
                {
                    return string.Empty;
                }

                return url;
            }
        }
        /// <summary>
        ///  Gets list title for current list
        /// </summary>
        public string ListTitle
        {
            get 
            {
                // The title is computed once. It defaults to the list title, but becomes the
                // item's own title when a valid item id points to a non-folder item in a list that
                // is not a document library.
                if (_listTitle == null)
                {
                    SPList list = this.CurrentList;
                    if (list != null)
                    {
                        _listTitle = list.Title;
                    }
                    else
                    {
                        _listTitle = string.Empty;
                    }

                    if (this.ListItemId > 0 && list.BaseType != SPBaseType.DocumentLibrary)
                    {
                        // it's possible to have invalid value for list item id for some cases (attachments for very new manual created list items. Those list items do not have any data associated and doesn't have ability to update
                        // the item with all list properties).
                        try
                        {
                            var currentListItem = this.CurrentList.GetItemById(this.ListItemId);
                            if (currentListItem.Folder == null)
                            {
                                _listTitle = currentListItem.Title;
                            }
                        }
                        catch (Exception)
                        {
                            // just skip this part - for some cases the list item id might be incorrect.
                        }
                    }
                }

                return _listTitle;
            }
        }
        private SPList CurrentList
        {
            get
            {
                // The list is resolved from the current web by the id in the list parameter and
                // then cached; every other member that needs the list goes through this property.
                if (_currentList == null)
                {
                    SPWeb web = SPContext.Current.Web;
                    _currentList = web.Lists[this.ListId];
                }

                return _currentList;
            }
        }

        /// <summary>
        /// Overriding onload to check the license
        /// </summary>
        /// <param name="e">event argument for event args</param>
        protected override void OnLoad(EventArgs e) {
            // Only the license check runs here, with the inner placeholder and withAdd set to
            // true. OnPreRender later renders the uploader only when License is non-null.
            LicensePageBase.CheckLicense(this, phInnerControl, true);
        }

        /// <summary>
        /// Used to render breadcrumb control.
        /// </summary>
        /// <returns>the bread crumb markup.</returns>
        public string GetFolderBreadcrumbsHtml()
        {
            try 
            {
                SPWeb currentWeb = SPContext.Current.Web;
                SPList list = this.CurrentList;
                SPFolder currentFolder = this.SourceFolder;

                List<string> breadCrumbList = new List<string>();
                if (this.ListItemId > 0 && list.BaseType != SPBaseType.DocumentLibrary)
                {
                    SPListItem listItem;

                    // it's possible to have invalid value for list item id for some cases (attachments for very new manual created list items. Those list items do not have any data associated and doesn't have ability to update
                    // the item with all list properties).
                    try
                    {
                        listItem = this.CurrentList.GetItemById(this.ListItemId);
                        if (listItem.Folder == null)
                        {
                            // this is a list item. Needs to add breadcrumbs for attachments.
                            RenderBreadcrumb(breadCrumbList, string.Format("{0}?ID={1}", listItem.ParentList.Forms[PAGETYPE.PAGE_DISPLAYFORM].ServerRelativeUrl, listItem.ID), listItem.Title);
                        }
                    }
                    catch (Exception)
                    {
                        // just skip this part - for some cases the list item id might be incorrect.
                    }
                }

                // Walks up from the source folder while the folder still belongs to a list. It
                // adds one link for each existing folder except those named Forms, so the entries
                // come out deepest first.
                while(currentFolder.ParentListId != Guid.Empty)
                {
                    // not needed to add root folder links - it's just the text. The breadcrumb will be applicable in scenarios when Forms folder is 
                    // stored nested inside the library for some reasons. Needed to check to skip the folder in this case.
                    if (currentFolder.Exists && currentFolder.Name != "Forms")
                    {
                        RenderBreadcrumb(breadCrumbList, SPContext.Current.Web.Url + "/" + currentFolder.Url, currentFolder.Name);
                    }

                    currentFolder = currentFolder.ParentFolder;
                }

                // add the site link.
                SPWeb parentWeb = list.ParentWeb;
                RenderBreadcrumb(breadCrumbList, parentWeb.Url, parentWeb.Title);

                // Entries were added innermost first, so reversing them puts the site first, then
                // the folders from the top down, then the list item if any, for example Site >
                // Shared > Reports > Item. Every entry, including the last, ends with a separator.
                breadCrumbList.Reverse();
                return string.Join(Environment.NewLine, breadCrumbList.ToArray());
            }
            catch(Exception ex)
            {
                // On any failure the breadcrumb area shows the encoded source folder URL and the
                // exception text, with newlines turned into HTML line breaks, instead of failing
                // the page.
                return string.Format("Source Folder Url: {0}<br/>Error:{1}", HttpUtility.HtmlEncode(this.SourceFolderUrl), HttpUtility.HtmlEncode(ex.ToString()).Replace(Environment.NewLine, "<br/>"));
            }
        }
        
        private static void RenderBreadcrumb(List<string> breadCrumbLines, string currentItemUrl, string currentItemName)
        {
            // The URL is encoded for attribute context and the name for text context before both
            // are placed in the link.
            breadCrumbLines.Add(string.Format(@"<span><a class=""ms-sitemapdirectional"" href=""{0}"">{1}</a></span><span> &gt; </span>", HttpUtility.HtmlAttributeEncode(currentItemUrl), HttpUtility.HtmlEncode(currentItemName)));
        }

        private SPFolder SourceFolder
        {
            get
            {
                if (_sourceFolder == null)
                {
                    SPWeb currentWeb = SPContext.Current.Web;
                    _sourceFolder = currentWeb.GetFolder(this.SourceFolderUrl);
                }

                return _sourceFolder;
            }
        }
        
        private string SourceFolderUrl
        {
            get
            {
                if (_sourceFolderUrl == null)
                {
                    SPFolder currentFolder = GetCurrentFolderFromUrl(this.CurrentList, this.SourceUrl, this.ListItemId);
                    // Stored as an absolute URL: the web URL, a slash, then the folder's
                    // web-relative URL.
                    _sourceFolderUrl = SPContext.Current.Web.Url + "/" + currentFolder.Url;
                }

                return _sourceFolderUrl;

            }
        }


        internal static SPFolder GetCurrentFolderFromUrl(SPList currentList, string sourceUrl, int listItemId)
        {
            if (currentList == null)
            {
                throw new ArgumentNullException("currentList");
            }

            if (sourceUrl == null)
            {
                throw new ArgumentNullException("sourceUrl");
            }

            // Starts from the list's root folder, so a Source without RootFolder together with a
            // missing or invalid item id leads to the root.
            SPFolder currentFolder = currentList.RootFolder;

            // Collect the folder
            int startRootFolderIndex = sourceUrl.IndexOf(@"RootFolder=");
            if (startRootFolderIndex != -1)
            {
                var folderUrl = sourceUrl.Substring(startRootFolderIndex + @"RootFolder=".Length);
                var endIndex = folderUrl.IndexOfAny(new[] { '&', '?' } /*query markers(?,&)*/);
                if (endIndex != -1)
                {
                    folderUrl = folderUrl.Substring(0, endIndex);
                }
                currentFolder = SPContext.Current.Web.GetFolder(folderUrl);
            }

            // A valid item id that is itself a folder overrides the RootFolder value; a non-folder
            // item keeps the folder found so far.
            if (listItemId > 0)
            {
                // it's possible to have invalid value for list item id for some cases (attachments for very new manual created list items. Those list items do not have any data associated and doesn't have ability to update
                // the item with all list properties).
                try
                {
                    var currentListItem = currentList.GetItemById(listItemId);
                    if (currentListItem.Folder != null)
                    {
                        currentFolder = currentListItem.Folder;
                    }
                }
                catch (Exception)
                {
                    // just skip this part - for some cases the list item id might be incorrect.
                }
            }

            return currentFolder;
        }

        /// <summary>
        /// Get SharePoint page mode
        /// </summary>
        /// <param name="e">EventArgs</param>
        protected override void OnPreRender(EventArgs e)
        {
            // Without a License object, only the base pre-render runs and neither the uploader nor
            // the scripts are added.
            bool result = License == null;
            if (result) { base.OnPreRender(e); return; }

            base.OnPreRender(e);
            CreateSilverlightObject();
            var cManager = Page.ClientScript;
            // Each include is registered only if its key is not already present, so each helper
            // script appears once on the page.
            if (!cManager.IsClientScriptIncludeRegistered("sl_javascript"))
            {
                cManager.RegisterClientScriptInclude(GetType(), "sl_javascript", "/_layouts/15/Prirador.SharePoint.FileUploader/Silverlight.js");
            }

            if (!cManager.IsClientScriptIncludeRegistered("spsl_javascript"))
            {
                cManager.RegisterClientScriptInclude(GetType(), "spsl_javascript", "/_layouts/15/Prirador.SharePoint.FileUploader/SpSilverlight.js");
            }
        }

        private void CreateSilverlightObject()
        {
            var container = silverlightHost;
            if (container != null)
            {
                var l = SettingsListManager.GetSettings(CurrentList);

                // Any list other than a document library is treated as attachment upload. For such
                // lists, default values are not computed and unzipping is switched off entirely.
                var isAttachmentsLibrary = CurrentList.BaseType != SPBaseType.DocumentLibrary;
                if (!isAttachmentsLibrary)
                {
                    l.Advanced.DefaultValues = FileUploaderWebPart.CreateDefaultValues(CurrentList, l.Advanced.DefaultValues);
                    // Unzipping is offered only when ZipUtility reports itself valid; otherwise
                    // both the control and the unzip option are forced off.
                    if (ZipUtility.IsValid())
                    {
                        l.Advanced.DisplayUnzipControl = true;
                    }
                    else
                    {
                        l.Advanced.DisplayUnzipControl = false;
                        l.Advanced.UnzipArchive = false;
                    }
                }
                else
                {
                    // have no access for it
                    l.Advanced.DisplayUnzipControl = false;
                    l.Advanced.UnzipArchive = false;
                }

                // After path encoding, apostrophes, commas and plus signs are also
                // percent-encoded. Commas separate the parameters, and the value ends up inside a
                // single-quoted script string. The result is URL-encoded once more in the
                // parameter string.
                var source = HttpUtility.UrlPathEncode(SourceFolderUrl).Replace(@"'", @"%27").Replace(@",", @"%2C").Replace(@"+", @"%2B");
                // The settings are serialized, encoded as UTF-8 and then as Base64, so they
                // contain no commas that would clash with the separators.
                var customSettings = Convert.ToBase64String(Encoding.UTF8.GetBytes(l.Advanced.Serialize()));
                // The placeholders are numbered out of order, and index 6 is never referenced, so
                // check the indexes against the argument order when adding a value. redirectUrl is
                // the encoded Source unless the page is a dialog (IsDlg=1) without
                // ReturnToEditForm=1, in which case it is the word back. The id is RecurrenceId,
                // or else ListItemId, encoded for JavaScript.
                var param = string.Format("siteurl={0},source={1},listid={13},id={9},attach={10},versions={2},redirectUrl={3},lcid={4},metafields={5},checkRF={7},overwrite={8},chfolder={11},xs={12}",
                    HttpUtility.UrlEncode(SPContext.Current.Web.Url),
                    HttpUtility.UrlEncode(source),
                    CurrentList.EnableVersioning,

                    // ReturnUrlParameters
                    Request.QueryString["ReturnToEditForm"] == "1" || Request.QueryString["IsDlg"] != "1"
                      ? HttpUtility.UrlEncode(SourceUrl)
                      : "back",

                    ResourceHelper.CurrentUICulture(),
                    string.Empty,
                    string.Empty,
                    l.CheckRequiredFields,
                    l.Overwrite,
                    HttpUtility.JavaScriptStringEncode(RecurrenceId ?? ListItemId.ToString()),
                    isAttachmentsLibrary,
                    l.AllowChangeDestFolder,
                    customSettings,
                    CurrentList.ID
                    );

                // To jump to new version of XAP with out F5, test on SL demo
                var fileVersionInfo = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
                // The file version followed by the current ticks in hex gives each page load a
                // different XAP URL, so a cached copy is not reused.
                var v1 = fileVersionInfo.FileVersion.ToString();
                v1 += DateTime.Now.Ticks.ToString("X");
                // The script waits until sp.js provides SP.ClientContext. It then calls createSL
                // with the host id, a width of 100%, the configured height (450 when empty), the
                // versioned XAP URL and the parameter string, in that order.
                var uploaderCreating =
                    string.Format(
                        @"<script type=""text/javascript"">SP.SOD.executeFunc('sp.js', 'SP.ClientContext', runCreateSL); function runCreateSL() {{ createSL('{4}', '{2}', '{3}', '{0}', '{1}');}} </script>",
                        _xapLocation + "?" + v1,
                        param,
                        "100%",
                        string.IsNullOrEmpty(l.Advanced.Height) ? "450" : l.Advanced.Height,
                        container.ClientID
                        );

                // inject javascript to create until SPRegisterLatest will work
                var le = new LiteralControl(uploaderCreating);
                Controls.Add(le);
            }
        }

        /// <summary>
        /// Gets the page title depending on the current UI culture
        /// </summary>
        /// <returns>returns page tittle depending on the current UI culture</returns>
        public string GetPageTitle()
        {
            // Uses the same test as the uploader setup: any list other than a document library
            // gets the attachments title.
            var isAttachmentsLibrary = CurrentList.BaseType != SPBaseType.DocumentLibrary;
            if (isAttachmentsLibrary)
            {
                return ResourceHelper.GetResourceString("AttachMultipleFiles_Text");
            }
            
            return ResourceHelper.GetResourceString("Prirador.FileUploader.Upload.LabelText");
        }
    }
}
