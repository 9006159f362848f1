/*
 * Serves the bulk-edit layouts page for the list in the current SharePoint context. On load it
 * creates the BulkEditUI user control and fills it with the source web, folder and list, the
 * stored settings, the return URL and the selected item IDs from the request, then adds it to
 * pnlMain. Pre-render attaches the stylesheets. GetFolderBreadcrumbsHtml builds a link trail from
 * the web down to the current folder. The SP properties read SPContext.Current on each access
 * instead of caching it.
 */
namespace Prirador.SharePoint.BulkEdit
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Web;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.WebControls;
    using System.Web.UI;
    using System.Web.UI.WebControls;

    public class BulkEdit : UnsecuredLayoutsPageBase
    {
        private const string _bulkEditUIControlRelativePath = "~/_CONTROLTEMPLATES/15/Prirador.SharePoint.BulkEdit/BulkEditUI.ascx";

        public string AppVersion
        {
            get { return AppScripts.AppVersion; }
        }

        protected BulkEditUI control;

        protected PlaceHolder phLicense1;

        protected Panel pnlMain;

        #region SP properties

        /// <summary>
        /// Site 
        /// </summary>
        private SPSite site_
        {
            get { return SPContext.Current.Site; }
        }

        /// <summary>
        /// web site
        /// </summary>
        private SPWeb web_
        {
            get { return SPContext.Current.Web; }
        }

        /// <summary>
        /// current list
        /// </summary>
        private SPList list_
        {
            get { return SPContext.Current.List; }
        }

        /// <summary>
        /// list ID
        /// </summary>
        private Guid listId_
        {
            get { return SPContext.Current.ListId; }
        }

        /// <summary>
        /// list folder
        /// </summary>
        private string rootFolderUrl_
        {
            get { return SPContext.Current.RootFolderUrl; }
        }


        /// <summary>
        /// ID of <see cref="SPView"/> from querystring
        /// </summary>
        private Guid queryStringListViewId
        {
            // A listView value that is present but not a GUID makes the Guid constructor throw
            // FormatException; an absent or empty value gives Guid.Empty.
            get
            {
                var id = Request.QueryString["listView"];
                return !string.IsNullOrEmpty(id)
                    ? new Guid(id)
                    : Guid.Empty;
            }
        }
        #endregion

        #region Public properties

        #region RedirectUrl

        public string RedirectUrl
        {
            get
            {
                // The Request indexer searches the query string, form, cookies and server
                // variables, so Source can come from any of them; it is null when absent.
                return Request["Source"];
            }
        }

        #endregion

        #endregion
        #region overrided handlers

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            InitUI();
        }

        /// <summary>
        /// Runs from OnLoad after base.OnLoad, so pnlMain from the markup already exists. A list
        /// with no stored settings ends the request with a NullReferenceException rather than
        /// showing the UI without settings.
        /// </summary>
        private void InitUI()
        {
            control = Page.LoadControl(_bulkEditUIControlRelativePath) as BulkEditUI;
            control.SourceSiteUrl = web_.Url;
            control.SourceFolderUrl = rootFolderUrl_;

            control.SourceListId = listId_;

            SettingsListItem settings = SettingsListManager.LoadSettings(site_.ID, listId_);
            if(settings == null)
                throw new NullReferenceException(@"Settings equal null");

            control.Settings = settings;

            control.RedirectUrl = RedirectUrl;
            control.SelectedItems = GetSelectedListItems();
            control.ReBindUI = false;

            pnlMain.Controls.Add(control);
        }

        /// <summary>
        /// Splits the items value on '|' and silently drops entries that are not integers, so
        /// "3|x|7" yields [3, 7]. Duplicates are kept, and a missing value yields an empty list.
        /// </summary>
        private List<int> GetSelectedListItems()
        {
            List<int> listItems = new List<int>();
            var requestValues = Request["items"];
            if (!string.IsNullOrEmpty(requestValues))
            {
                var queryValues = requestValues.Split('|');
                int id;
                foreach (var value in queryValues)
                {
                    if(int.TryParse(value, out id))
                        listItems.Add(id);
                }
            }
            return listItems;
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            // Any exception from style registration is swallowed, so a styling failure does not
            // stop the page from rendering.
            try
            {
                AppScripts.AddCss(this, AppStyles.App);
                CssRegistration.Register("forms.css");
                CssRegistration.Register("WebTaggingUI.css");
            }
            catch
            {
            }
        }
        
        /// <summary>
        /// Both the link URL and the text are HTML-encoded. Every entry ends with a &gt; separator,
        /// including the last one shown.
        /// </summary>
        private static void appendPath(List<string> resultArray, string baseUrl, string relativeUrl)
        {
            resultArray.Add(
                string.Format(
                    "<span><a class=\"ms-sitemapdirectional\" href=\"{0}\">{1}</a></span><span> &gt; </span>",
                    HttpUtility.HtmlEncode(baseUrl), HttpUtility.HtmlEncode(relativeUrl)));
        }

        /// <summary>
        /// Starts at the folder from the context, or at the list's root folder when no folder URL
        /// is set. On error it returns diagnostic HTML instead of throwing.
        /// </summary>
        public string GetFolderBreadcrumbsHtml()
        {
            try
            {
                var web = SPContext.Current.Web;
                var list = list_;
                var spFolder = string.IsNullOrEmpty(SPContext.Current.RootFolderUrl)
                    ? list.RootFolder
                    : web.GetFolder(SPContext.Current.RootFolderUrl);
                var pathway = new List<string>();

                // Climbs until it reaches a folder whose ParentListId is empty, one that lies
                // outside any list, so the list's root folder is the last one added. Folders that
                // do not exist and folders named Forms are skipped.
                while (spFolder.ParentListId != Guid.Empty)
                {
                    if (spFolder.Exists && spFolder.Name != "Forms")
                    {
                        // The list's root folder is shown under the list title instead of its
                        // folder name.
                        var name = spFolder.UniqueId.Equals(list.RootFolder.UniqueId) ? list.Title : spFolder.Name;

                        appendPath(pathway, SPContext.Current.Web.Url + "/" + spFolder.Url, name);
                    }
                    spFolder = spFolder.ParentFolder;
                }
                // Add any hidden web url path
                var site = list.ParentWeb;

                appendPath(pathway, site.Url, site.Title);
                
                // Entries were gathered from the current folder upward, with the web added last;
                // reversing puts the web first. Example: folder Docs/A/B gives web title > Docs
                // list title > A > B.
                pathway.Reverse();
                                return string.Join(Environment.NewLine, pathway.ToArray());
            }
            catch(Exception ex)
            {
                // The error output shows the encoded folder URL and the encoded exception text,
                // with newlines turned into br tags.
                return string.Format("Source Folder Url: {0}<br/>Error:{1}", HttpUtility.HtmlEncode(SPContext.Current.RootFolderUrl), HttpUtility.HtmlEncode(ex.ToString()).Replace(Environment.NewLine, "<br/>"));
            }
        }
        #endregion

    }
}
