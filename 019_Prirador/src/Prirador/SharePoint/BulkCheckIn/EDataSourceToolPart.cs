/*
 * Editor part that configures the bulk web part's data source: site URL, list, folder path, view
 * and redirect URL. SyncChanges copies the web part's stored values into the inputs and turns the
 * stored folder GUID into a path. ApplyChanges writes the inputs back, turns the typed path into a
 * folder GUID, and rebuilds the web part's UI. The Refresh button and the auto-postback list
 * dropdown query SharePoint again using the typed site URL, rebind the lists and views, and clear
 * the folder box. Two flags can limit the offered lists to libraries or to moderated lists.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.WebControls;
using Prirador.SharePoint.BulkCheckIn.UI.WebControls.WebParts;
using System.Collections.Generic;
using Prirador.Helpers;
using Microsoft.SharePoint.Utilities;
namespace Prirador.SharePoint.BulkCheckIn
{
    internal class EDataSourceToolPart : SPEditorPart
    {
        protected Label lblSourceSiteUrl, lblSourceList, lblSourceFolder, lblSourceView;
        protected Button btnSourceRefresh;
        protected TextBox tbxSourceSiteUrl, tbxSourceFolder, tbxRedirectUrl;
        protected DropDownList ddlSourceList, ddlSourceView;

        /// <summary>
        /// When true, BindSourceList offers only document libraries.
        /// </summary>
        internal bool ShowOnlyLibrariesInEditToolPart { get; set ;}
        /// <summary>
        /// When true, BindSourceList offers only lists that have content approval enabled.
        /// </summary>
        internal bool ShowOnlyApproveEnabledLists { get; set ;}

        /// <summary>
        /// Markup for the dotted separator placed under each input group.
        /// </summary>
        private const string dotLine = "<div style=\"width: 100%;margin-top:5px\" class=\"UserDottedLine\"></div>";

        public EDataSourceToolPart(
            string PartID,
            string Title
            ) : base(PartID, Title)
        { }

        #region "Overide"
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
        }
        #endregion
       
        /// <summary>
        /// Builds a single-column table of label and input rows in display order. The fixed control
        /// IDs let posted values and events map back to the same controls on postback.
        /// </summary>
        protected override void CreateChildControls()
        {
            Table table = new Table();
            TableRow tr = new TableRow();
            TableCell td = new TableCell();

            this.lblSourceSiteUrl = new Label();
            this.lblSourceSiteUrl.CssClass = "UserSectionHead";
            this.lblSourceSiteUrl.Text = ResourceHelper.GetLocalizedString("Site_Url");
            this.lblSourceSiteUrl.ID = "lblSiteUrl";
            td.Controls.Add(this.lblSourceSiteUrl);
            tr.Cells.Add(td);
            table.Rows.Add(tr);

            td = new TableCell();
            tr = new TableRow();
            this.tbxSourceSiteUrl = new TextBox();
            this.tbxSourceSiteUrl.CssClass = "UserInput";
            this.tbxSourceSiteUrl.ID = "tbxSiteUrl";
            ControlPanel.Controls.Add(this.tbxSourceSiteUrl);
            td.Controls.Add(this.tbxSourceSiteUrl);
            tr.Cells.Add(td);

            btnSourceRefresh = new Button();
            btnSourceRefresh.CssClass = "UserButton";
            btnSourceRefresh.Text = ResourceHelper.GetLocalizedString("Button_Refresh");
            btnSourceRefresh.ID = "btnRefresh";
            btnSourceRefresh.Click += new EventHandler(this.btnRefresh_Click);
            td.Controls.Add(btnSourceRefresh);
            td.Controls.Add(new LiteralControl(dotLine));
            tr.Cells.Add(td);
            table.Rows.Add(tr);

            tr = new TableRow();
            td = new TableCell();
            this.lblSourceList = new Label();
            this.lblSourceList.CssClass = "UserSectionHead";
            this.lblSourceList.Text = ResourceHelper.GetLocalizedString("Label_List");
            this.lblSourceList.ID = "lblList";
            td.Controls.Add(this.lblSourceList);
            tr.Cells.Add(td);
            table.Rows.Add(tr);

            tr = new TableRow();
            td = new TableCell();
            this.ddlSourceList = new DropDownList();
            this.ddlSourceList.CssClass = "UserSelect";
            this.ddlSourceList.ID = "ddlList";
            // AutoPostBack makes a change of list post back at once, so the view dropdown can be
            // rebound for the new list.
            this.ddlSourceList.AutoPostBack = true;
            this.ddlSourceList.SelectedIndexChanged += new EventHandler(this.ddlSourceList_SelectedIndexChanged);
            td.Controls.Add(ddlSourceList);
            td.Controls.Add(new LiteralControl(dotLine));
            tr.Cells.Add(td);
            table.Rows.Add(tr);

            tr = new TableRow();
            td = new TableCell();
            this.lblSourceFolder = new Label();
            this.lblSourceFolder.CssClass = "UserSectionHead";
            this.lblSourceFolder.Text = ResourceHelper.GetLocalizedString("Label_Folder");
            this.lblSourceFolder.ID = "lblFolder";
            td.Controls.Add(this.lblSourceFolder);
            tr.Cells.Add(td);
            table.Rows.Add(tr);

            tr = new TableRow();
            td = new TableCell();
            this.tbxSourceFolder = new TextBox();
            this.tbxSourceFolder.CssClass = "UserInput";
            this.tbxSourceFolder.ID = "tbxFolder";
            td.Controls.Add(this.tbxSourceFolder);
            td.Controls.Add(new LiteralControl(dotLine));
            tr.Cells.Add(td);
            table.Rows.Add(tr);

            tr = new TableRow();
            td = new TableCell();
            this.lblSourceView = new Label();
            this.lblSourceView.CssClass = "UserSectionHead";
            this.lblSourceView.Text = ResourceHelper.GetLocalizedString("Label_View");
            this.lblSourceView.ID = "lblView";
            td.Controls.Add(this.lblSourceView);
            tr.Cells.Add(td);
            table.Rows.Add(tr);


            tr = new TableRow();
            td = new TableCell();
            this.ddlSourceView = new DropDownList();
            this.ddlSourceView.CssClass = "UserSelect";
            this.ddlSourceView.ID = "ddlView";
            td.Controls.Add(this.ddlSourceView);
            td.Controls.Add(new LiteralControl(dotLine));
            tr.Cells.Add(td);
            table.Rows.Add(tr);

            tr = new TableRow();
            td = new TableCell();
            var redirectUrlLabel = new Label();
            redirectUrlLabel.CssClass = "UserSectionHead";
            redirectUrlLabel.Text = ResourceHelper.GetLocalizedString("Label_RedirectUrl");
            redirectUrlLabel.ID = "lblRedirectUrl";
            td.Controls.Add(redirectUrlLabel);
            tr.Cells.Add(td);
            table.Rows.Add(tr);

            tr = new TableRow();
            td = new TableCell();
            tbxRedirectUrl = new TextBox();
            tbxRedirectUrl.CssClass = "UserInput";
            tbxRedirectUrl.ID = "tbxRedirectUrl";
            td.Controls.Add(this.tbxRedirectUrl);
            tr.Cells.Add(td);
            table.Rows.Add(tr);
            ControlPanel.Controls.Add(table);

            base.CreateChildControls();
        }

        /// <summary>
        /// The order of steps matters. The list dropdown must be bound before its value is
        /// selected, and views are bound only after the list selection is set, because
        /// BindSourceView reads the selected list. The folder box shows a path relative to the list
        /// root, derived from the stored folder GUID.
        /// </summary>
        public override void SyncChanges()
        {
            EnsureChildControls();
            var part = base.WebPartToEdit as BulkBaseWebPart;

            this.tbxSourceSiteUrl.Text = part.SourceSiteUrl;

            this.BindSourceList(this.tbxSourceSiteUrl.Text);
            this.SetDdlValue(this.ddlSourceList, part.SourceListId);
            this.tbxSourceFolder.Text = this.GetFolderName(this.tbxSourceSiteUrl.Text, part.SourceFolderId);
            this.BindSourceView();
            this.SetDdlValue(this.ddlSourceView, part.SourceViewId);
            // RedirectUrl is stored URL-encoded by ApplyChanges, so it is decoded here for
            // editing.
            this.tbxRedirectUrl.Text = System.Web.HttpUtility.UrlDecode(part.RedirectUrl);
        }

        /// <summary>
        /// Writes the inputs back into the part. The folder path the user typed is resolved under
        /// the selected list to that folder's UniqueId, and an empty ID is stored when resolution
        /// yields null. Returns true after GenerateWebPartUI rebuilds the part's display from the
        /// new values.
        /// </summary>
        public override bool ApplyChanges()
        {
            BulkBaseWebPart part = base.WebPartToEdit as BulkBaseWebPart;

            part.SourceSiteUrl = this.tbxSourceSiteUrl.Text;
            part.SourceListId = this.ddlSourceList.SelectedValue;

            var folder = this.GetFolder(this.tbxSourceSiteUrl.Text, this.ddlSourceList.SelectedValue, this.tbxSourceFolder.Text);
            part.SourceFolderId = folder == null ? string.Empty : folder.UniqueId.ToString();
            part.SourceViewId = this.ddlSourceView.SelectedValue;
            // Encoded here and decoded in SyncChanges, so a save-and-edit round trip shows the
            // text exactly as typed.
            part.RedirectUrl = System.Web.HttpUtility.UrlEncode(this.tbxRedirectUrl.Text);

            //update control
            part.GenerateWebPartUI();
            return true;
        }

        /// <summary>
        /// Walks the '/'-separated path one segment at a time, starting from the list's root folder
        /// and matching subfolder names exactly and case-sensitively. If any segment has no match,
        /// the result falls back to the root folder rather than the deepest match. For example,
        /// "A/B" where only A exists returns the root. An empty path splits into one empty segment,
        /// which matches nothing, so the root is returned.
        /// </summary>
        private SPFolder GetFolder(string siteName, string libraryId, string libFolder)
        {
            using (SPSite srcSite = new SPSite(siteName))
            {
                using (SPWeb srcWeb = srcSite.OpenWeb())
                {
                    SPFolder currentFolder = null;
                    try
                    {
                        currentFolder = srcWeb.Lists[new Guid(libraryId)].RootFolder;
                        string[] names = libFolder.Split(new char[] { '/' });

                        bool findFolclk = false;
                        foreach (string name in names)
                        {
                            int i = 0;

                            findFolclk = false;

                            for (i = 0; i < currentFolder.SubFolders.Count; i++)
                            {

                                if (name.Equals(currentFolder.SubFolders[i].Name))
                                {
                                    findFolclk = true;
                                    currentFolder = currentFolder.SubFolders[i];
                                    break;
                                }
                                else
                                {
                                    findFolclk = false;
                                }
                            }


                            if (!findFolclk)
                                break;

                        }
                        if (!findFolclk)
                            currentFolder = srcWeb.Lists[new Guid(libraryId)].RootFolder;
                    }
                    catch
                    {
                        // don't display any error message
                    }
                    // Any exception, such as a bad list ID, is swallowed. The result is then
                    // whatever folder was reached so far, or null if the list lookup itself
                    // failed.
                    return currentFolder;
                }
            }
        }

        /// <summary>
        /// Opens the web at siteName and looks up the folder there by its GUID.
        /// </summary>
        private SPFolder GetFolderById(string siteName, string libFolderId)
        {
            using (SPSite srcSite = new SPSite(siteName))
            {
                using (SPWeb srcWeb = srcSite.OpenWeb())
                {
                    return srcWeb.GetFolder(new Guid(libFolderId)); ;
                }
            }
        }

        /// <summary>
        /// Turns a stored folder GUID into a path relative to its list's root folder; for example,
        /// root "/sites/a/Docs" and folder "/sites/a/Docs/A/B" give "A/B". An empty ID, a folder
        /// that does not exist, or the list's root folder (whose parent is the web root with an
        /// empty name, or the "Lists" folder) gives an empty string.
        /// </summary>
        private string GetFolderName(string siteUrl, string folderId)
        {
            if (string.IsNullOrEmpty(folderId))
            {
                return string.Empty;
            }

            string folderName = string.Empty;

            var bCatchAccessDeniedException = SPSecurity.CatchAccessDeniedException;
            // Turning off CatchAccessDeniedException makes access-denied errors surface as
            // exceptions instead of being handled by SharePoint. The previous setting is restored
            // in finally, even when an exception escapes.
            SPSecurity.CatchAccessDeniedException = false;

            try
            {
                using (SPSite srcSite = new SPSite(siteUrl))
                {
                    using (SPWeb srcWeb = srcSite.OpenWeb())
                    {
                        // A folderId that is not a GUID makes the Guid constructor throw, and that
                        // exception is not caught in this method.
                        SPFolder folder = srcWeb.GetFolder(new Guid(folderId));
                        if (folder.Exists)
                        {
                            SPList list = srcWeb.Lists[folder.ParentListId];
                            if (!string.IsNullOrEmpty(folder.ParentFolder.Name) && !string.Equals(folder.ParentFolder.Name, "Lists"))
                            {
                                folderName = folder.ServerRelativeUrl.Replace(list.RootFolder.ServerRelativeUrl + "/", "");
                            }
                        }
                    }
                }
            }
            finally
            {
                SPSecurity.CatchAccessDeniedException = bCatchAccessDeniedException;
            }

            return folderName;
        }

        /// <summary>
        /// A new site URL makes the current list, view and folder choices invalid, so all three are
        /// rebound or cleared.
        /// </summary>
        private void btnRefresh_Click(object sender, EventArgs e)
        {
            this.BindSourceList(this.tbxSourceSiteUrl.Text);
            this.BindSourceView();
            this.tbxSourceFolder.Text = string.Empty;
        }

        /// <summary>
        /// A folder path belongs to one list, so it is cleared whenever the selected list changes.
        /// </summary>
        private void ddlSourceList_SelectedIndexChanged(object sender, EventArgs e)
        {
            this.BindSourceView();
            this.tbxSourceFolder.Text = "";
        }

        /// <summary>
        /// Rebuilds the view dropdown for the selected list and leaves it empty when no list is
        /// selected. The first entry, the localized tree view, has Guid.Empty as its value, and
        /// that is what ApplyChanges stores when it is chosen. The remaining entries come from
        /// ListHelper.GetVisibleViews, each with its view GUID as the value.
        /// </summary>
        private void BindSourceView()
        {
            this.ddlSourceView.Items.Clear();

            if (this.ddlSourceList.SelectedItem == null)
                return;

            this.ddlSourceView.Items.Add(new ListItem(ResourceHelper.GetLocalizedString("Tree_View"), Guid.Empty.ToString()));
            var listId = new Guid(this.ddlSourceList.SelectedValue);
            using (SPSite srcSite = new SPSite(this.tbxSourceSiteUrl.Text))
            {
                using (SPWeb srcWeb = srcSite.OpenWeb())
                {
                    var srcList = srcWeb.Lists[listId];

                    foreach (SPView view in ListHelper.GetVisibleViews(srcList))
                    {
                        this.ddlSourceView.Items.Add(new ListItem(view.Title, view.ID.ToString()));
                    }
                }
            }
        }

        /// <summary>
        /// Fills the list dropdown with the site's lists, skipping hidden ones and applying the
        /// library-only and moderation-only flags, then sorts the entries with DropDownSorter. The
        /// dropdown is cleared only after the site has opened, so a bad URL leaves the old entries
        /// in place and the exception propagates once the access-denied setting is restored.
        /// </summary>
        private void BindSourceList(string sourceSiteUrl)
        {
            bool bCatchAccessDeniedException = SPSecurity.CatchAccessDeniedException;
            SPSecurity.CatchAccessDeniedException = false;

            try
            {
                using (SPSite srcSite = new SPSite(sourceSiteUrl))
                {
                    using (SPWeb srcWeb = srcSite.OpenWeb())
                    {
                        var sourceListArray = new List<KeyValuePair<string, string>>();
                        SPListCollection srcSiteLists = srcWeb.Lists;
                        this.ddlSourceList.Items.Clear();
                        foreach (SPList srcList in srcSiteLists)
                        {
                            if (!srcList.Hidden)
                            {
                                if (!this.ShowOnlyLibrariesInEditToolPart || srcList.BaseType == SPBaseType.DocumentLibrary)
                                {
                                    if (!this.ShowOnlyApproveEnabledLists || srcList.EnableModeration)
                                    {
                                        // The key is the list GUID as a string and the value is
                                        // the list title.
                                        sourceListArray.Add(new KeyValuePair<string, string>(srcList.ID.ToString(), srcList.Title));
                                    }
                                }
                            }
                          
                        }
                        DropDownSorter.SortDDL(sourceListArray, ref this.ddlSourceList);
                    }
                }
            }
            finally
            {
                //turn back to non-catching mode.
                SPSecurity.CatchAccessDeniedException = bCatchAccessDeniedException;
            }
        }
        
        /// <summary>
        /// Selects the item with the given value. If no item matches, the current selection is
        /// kept, which right after binding is the first item.
        /// </summary>
        private void SetDdlValue(DropDownList ddl, string selectedValue)
        {
            var transferType = ddl.Items.FindByValue(selectedValue);
            if (transferType != null)
            {
                ddl.ClearSelection();
                transferType.Selected = true;
            }
        }
    }
}
