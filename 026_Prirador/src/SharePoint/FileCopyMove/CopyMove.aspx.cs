/*
 * Shows a tree control for copying or moving list items picked in a list view, driven entirely by
 * query string values. The "Source" value is both the site that gets opened and the return
 * address, and its RootFolder parameter gives the folder the items came from. OnLoad opens the
 * source web and turns the pipe-separated "items" ids into item UniqueIds. It then hands these,
 * the source list's settings and the current web as destination to the tree, and adds the tree to
 * the placeholder. The page title is set last.
 */
namespace Prirador.SharePoint.FileCopyMove
{
    using System;
    using System.Collections.Generic;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.WebControls;
    using Microsoft.SharePoint.Utilities;
    using System.Web.UI.WebControls;
    using Helpers;
    using Prirador.Licensing;
 
    public class CopyMove : LayoutsPageBase
    {
        protected Literal ltPageTitle;
        protected PlaceHolder phTreeContol;

        protected string SourceSiteUrl
        {
            get
            {
                // Raw "Source" query value, read again on every access; RedirectUrl returns the
                // same value.
                return Request["Source"];
            }
        }
        private string SourceFolderUrl
        {
            get
            {
                // "RootFolder=" is 11 characters, so i + 11 is the first character of its value.
                int i = SourceSiteUrl.IndexOf("RootFolder=");
                string sFolder = string.Empty;
                
                if (i != -1)
                {
                    sFolder = SourceSiteUrl.Substring(i + 11);
                    // Cuts the value at the next '&' or '?'. For example,
                    // "AllItems.aspx?RootFolder=/Docs/A&View=1" yields "/Docs/A". If no separator
                    // follows, the rest of the string is kept; without RootFolder the result is an
                    // empty string.
                    int iParamPos = sFolder.IndexOfAny(new char[] { '&', '?' },0);
                    if (iParamPos != -1)
                    {
                        sFolder = sFolder.Substring(0, iParamPos);
                    }
                }

                return sFolder;
            }
        }
        protected Guid ListId
        {
            get
            {
                string listID = Request["list"];
                // A missing "list" value gives Guid.Empty, while a malformed one makes the Guid
                // constructor throw a FormatException.
                if (string.IsNullOrEmpty(listID))
                    return Guid.Empty;
                return new Guid(listID);
            }
        }

        protected Guid ListViewId
        {
            get
            {
                string viewID = Request["listView"];
                // Same parsing rule as ListId, applied to "listView".
                if (string.IsNullOrEmpty(viewID))
                    return Guid.Empty;
                return new Guid(viewID);
            }
        }

        public string RedirectUrl
        {
            get
            {
                return Request["Source"];
            }
        }
        protected override void OnLoad(EventArgs e)
        {
            // The tree is created on every request, postbacks included, and always gets the same
            // ID, so ASP.NET can match its view state and events across postbacks.
            PriradorTreeControl tree = LoadControl(SPHelper.TreeControlPath) as PriradorTreeControl;
            tree.ID = "vtc";
            // The SPSite and SPWeb are disposed at the end of these blocks, so only plain values
            // such as URLs, Guids and settings are copied out to the tree.
            using (var src = new SPSite(SourceSiteUrl))
            {
                using (var srcWeb = src.OpenWeb())
                {
                    var sList = srcWeb.Lists[ListId];
                    List<Guid> itemsGuid = new List<Guid>();
                    var ids = GetIntList();
                    // Each id from the query string is resolved to the item's UniqueId in the
                    // source list; the tree receives only these Guids.
                    foreach (var id in ids)
                    {
                        itemsGuid.Add(sList.GetItemById(id).UniqueId);
                    }
                    tree.IsWebPart = false;
                    tree.SourceFolderUrl = SourceFolderUrl;
                    tree.SourceSiteUrl = srcWeb.Url;
                    tree.SourceListId = ListId;
                    // The destination starts as the web the page runs in, which can differ from
                    // the source site opened above.
                    tree.DestSiteUrl = SPContext.Current.Web.Url;
                    tree.RedirectUrl = RedirectUrl;
                    tree.SelectedItems = itemsGuid;
                    tree.Settings = SettingsListManager.GetSettings(sList);
                    // A full rebuild is requested only on the first load; on postbacks the tree
                    // keeps the state it already has.
                    if (!IsPostBack)
                    {
                        tree.RequiresRebuild = true;
                    }

                }
            }

            phTreeContol.Controls.Add(tree);
            UpdatePageTitle();
        }
        /// <summary>
        /// Splits "items" on '|', drops empty parts and skips parts that are not integers, so
        /// "3|7||x|12" gives [3, 7, 12]. A missing or empty value gives an empty list.
        /// </summary>
        private List<int> GetIntList()
        {
            var itemsid = Request["items"];
            var ids = new List<int>();
            if (!string.IsNullOrEmpty(itemsid))
            {

                var itemsArray = itemsid.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var item in itemsArray)
                {
                    int id;
                    if (int.TryParse(item, out id))
                    {
                        ids.Add(id);
                    }
                }
            }
            return ids;
        }
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            // If CSS registration fails, the error is swallowed and the page renders without that
            // stylesheet.
            try
            {
               CssRegistration.Register("WebTaggingUI.css");
            }
            catch 
            { }
        }
        
        private void UpdatePageTitle()
        {
            // Gives "<localized title> - <product version>".
            var pTitle = string.Format("{0} - {1}", ResourceHelper.GetLocalizedString("PageTitleInTitleArea"), ProductManager.GetProductVersion());
            ltPageTitle.Text = pTitle;
        }

    }
}
