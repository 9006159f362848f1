/*
 * User control that lets a user pick files from a list in a tree, then check them all in or
 * discard their check-outs in one step. Its settings (site URL, list, view, folder, return URL,
 * dialog flag) live in ViewState, so the host sets them once and they survive postbacks. The first
 * visible load builds the view dropdown, the moderation notice and the tree. Later postbacks apply
 * the button actions to the tree's checked items, then leave by redirect or by closing the dialog.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Prirador.SharePoint.BulkCheckIn.Helpers;

namespace Prirador.SharePoint.BulkCheckIn
{
    public partial class BulkCheckInControl : UserControl
    {
        #region Properties

        /// <summary>
        /// Marks that MakeControl has run, so OnLoad skips rebuilding while it is true; the host
        /// web part resets it to false on a first request.
        /// </summary>
        public bool IsDataBound
        {
            set { ViewState["IsDataBound"] = value; }
            get
            {
                if (ViewState["IsDataBound"] == null)
                    return false;
                else
                    return (bool)ViewState["IsDataBound"];
            }
        }

        public string SourceSiteUrl
        {
            set { ViewState["SourceSiteUrl"] = value; }
            get
            {
                if (ViewState["SourceSiteUrl"] != null)
                    return ViewState["SourceSiteUrl"].ToString();
                else
                    return string.Empty;
            }
        }

        /// <summary>
        /// Each Guid property falls back to Guid.Empty when nothing is stored; for SourceListViewId
        /// that matches the value of the first dropdown entry.
        /// </summary>
        public Guid SourceListId
        {
            set { ViewState["SourceListId"] = value; }
            get
            {
                if (ViewState["SourceListId"] == null)
                    return Guid.Empty;
                else
                    return (Guid)ViewState["SourceListId"];
            }
        }

        public Guid SourceListViewId
        {
            set { ViewState["SourceListViewId"] = value; }
            get
            {
                if (ViewState["SourceListViewId"] == null)
                    return Guid.Empty;
                else
                    return (Guid)ViewState["SourceListViewId"];
            }
        }

        public Guid SourceFolderId
        {
            set { ViewState["SourceFolderId"] = value; }
            get
            {
                if (ViewState["SourceFolderId"] == null)
                    return Guid.Empty;
                else
                    return (Guid)ViewState["SourceFolderId"];
            }
        }

        public string RedirectUrl
        {
            set { ViewState["RedirectUrl"] = value; }
            get
            {
                if (ViewState["RedirectUrl"] != null)
                    return ViewState["RedirectUrl"].ToString();
                else
                    return string.Empty;
            }
        }
        /// <summary>
        /// Unlike the other settings, this is a plain auto-property rather than ViewState, so it
        /// holds only for the current request and reaches the tree only inside MakeControl.
        /// </summary>
        public List<System.Guid> SelectedItems
        {
            get;
            set;
        }
        /// <summary>
        /// Stored under the ViewState key "IsWebPart"; when true, Redirect closes the enclosing
        /// modal dialog instead of navigating.
        /// </summary>
        public bool IsDialogMode
        {
            set { ViewState["IsWebPart"] = value; }
            get
            {
                if (ViewState["IsWebPart"] == null)
                    return false;
                else
                    return (bool)ViewState["IsWebPart"];
            }
        }
       
        #endregion

        #region Private Methods        

        /// <summary>
        /// Each action has a plain button and a "Cln" button wired to one shared handler, so both
        /// sets behave the same.
        /// </summary>
        private void AddSubscription()
        {
            ddlView.SelectedIndexChanged += new EventHandler(ddlView_SelectedIndexChanged);

            btnCheckIn.Click += new EventHandler(btnOk_Click);
            btnCheckInCln.Click += new EventHandler(btnOk_Click);

            btnCancelCln.Click += new EventHandler(btnCancel_Click);
            btnCancel.Click += new EventHandler(btnCancel_Click);

            btnDiscard.Click += new EventHandler(btnDiscard_Click);
            btnDiscardCln.Click += new EventHandler(btnDiscard_Click);
        }

        private void AddLocalization()
        {
            btnCheckIn.Text = Prirador.Helpers.ResourceHelper.GetLocalizedString("Button_CheckIn");
            btnCancel.Text = Prirador.Helpers.ResourceHelper.GetLocalizedString("Button_Cancel");

            btnCheckInCln.Text = Prirador.Helpers.ResourceHelper.GetLocalizedString("Button_CheckIn");
            btnCancelCln.Text = Prirador.Helpers.ResourceHelper.GetLocalizedString("Button_Cancel");

            btnDiscardCln.Text = Prirador.Helpers.ResourceHelper.GetLocalizedString("Button_Discard");
            btnDiscard.Text = Prirador.Helpers.ResourceHelper.GetLocalizedString("Button_Discard");
        }
        #endregion

        /// <summary>
        /// Handlers are attached during Init so they are in place before the postback events that
        /// fire after Load.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            AddSubscription(); 
            AddLocalization();
        }

        protected override void OnLoad(EventArgs e)
        {
            // Building only once keeps later postbacks from clearing and refilling the dropdown
            // and tree; hidden instances are not built at all.
            if (!IsDataBound && Visible)
            {
                MakeControl();
            }           
        }
        #region UI Events
        private void ddlView_SelectedIndexChanged(object sender, EventArgs e)
        {                    
            // The first dropdown entry carries Guid.Empty, so choosing it gives the tree an empty
            // view ID.
            priradorTree.SourceListViewId = new Guid(ddlView.SelectedValue);     
            priradorTree.MakeControl(false);
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            // The operation runs before Redirect, which ends the response; code placed after it in
            // the handler would not run.
            RunOperationWithCheckedItems(OperationType.CheckIn);            
            Redirect();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            Redirect();
        }

        private void btnDiscard_Click(object sender, EventArgs e)
        {
            RunOperationWithCheckedItems(OperationType.Discard);
            Redirect();
        }
        #endregion        
        private void Redirect()
        {           
            if (IsDialogMode)
            {
                // The response is cleared so that only the closing script reaches the dialog
                // frame, and End stops the rest of the page from rendering.
                this.Page.Response.Clear();               
                this.Page.Response.Write("<script type=\"text/javascript\">window.frameElement.commonModalDialogClose(1, 1);</script>");
                this.Page.Response.End();
            }
            else
            {               
                // RedirectUrl is URL-decoded before use; without one, the current URL is loaded
                // again.
                if (!string.IsNullOrEmpty(RedirectUrl))
                    Response.Redirect(HttpUtility.UrlDecode(RedirectUrl));               
                else
                    Response.Redirect(Request.Url.ToString());             
            }
        }

        /// <summary>
        /// The notice panel is shown only when the list has content approval (moderation) turned
        /// on.
        /// </summary>
        private void SetApproveAlertPanel()
        {
            using (SPSite onSite = new SPSite(SourceSiteUrl))
            {
                using (SPWeb onWeb = onSite.OpenWeb())
                {
                    SPList onList = onWeb.Lists[SourceListId];
                    pnlApproveAlert.Visible = onList.EnableModeration;
                }
            }
        }

        private void BindViewDdl()
        {           
            ddlView.Items.Clear();            
            // The placeholder entry's value is the empty Guid, matching SourceListViewId's
            // default. The list's visible views follow, and the stored view is then selected by
            // its value.
            ddlView.Items.Add(new ListItem(Prirador.Helpers.ResourceHelper.GetLocalizedString("Tree_View"), Guid.Empty.ToString()));                  
            using (SPSite onSite = new SPSite(SourceSiteUrl))
            {
                using (SPWeb onWeb = onSite.OpenWeb())
                {
                    SPList onList = onWeb.Lists[SourceListId];

                    foreach (SPView view in Prirador.Helpers.ListHelper.GetVisibleViews(onList))
                    {
                        ddlView.Items.Add(new ListItem(view.Title, view.ID.ToString()));
                    }
                }
            }
            
            string value = SourceListViewId.ToString();
            WebHelper.SelectListControlItem(ddlView, value, TextValueEnum.Value);                     
        }
        /// <summary>
        /// Copies the stored settings into the check-in options control and into the tree (switched
        /// to check-in mode), then sets IsDataBound so OnLoad does not repeat the work. The cancel
        /// buttons appear only when a return URL exists.
        /// </summary>
        private void MakeControl()
        {
            btnCancel.Visible = !string.IsNullOrEmpty(RedirectUrl);
            btnCancelCln.Visible = btnCancel.Visible;
            SetApproveAlertPanel();
            BindViewDdl();

            priradorCheckInControl.SourceSiteUrl = SourceSiteUrl;
            priradorCheckInControl.SourceListId = SourceListId;
            
            priradorTree.SourceListId = SourceListId;
            priradorTree.SourceFolderId = SourceFolderId;
            priradorTree.SourceSiteUrl = SourceSiteUrl;          
            priradorTree.SourceListViewId = SourceListViewId;           
            priradorTree.IsCheckIn = true;
            priradorTree.SelectedItems = SelectedItems;
            priradorTree.MakeControl(true);
            
            IsDataBound = true;
        }

        /// <summary>
        /// Reads the tree's checked unique IDs and the check-in options once, then opens the list
        /// and applies the operation to each file. An exception on one file is caught and ignored,
        /// and the loop moves on to the next file. With no checked items, the site is not opened.
        /// </summary>
        private void RunOperationWithCheckedItems(OperationType operationType)
        {
            List<Guid> idCheckedFiles = priradorTree.GetCheckedItems(true);
            CheckInInfo onCheckInInfo =  priradorCheckInControl.GetCheckInInfo();

            if (idCheckedFiles.Count > 0)
            {
                using (SPSite onSite = new SPSite(SourceSiteUrl))
                {
                    using (SPWeb onWeb = onSite.OpenWeb())
                    {
                        SPList onList = onWeb.Lists[SourceListId];

                        foreach (Guid idFile in idCheckedFiles)
                        {
                            // The tree's Guids are item unique IDs, so they are resolved with
                            // GetItemByUniqueId rather than by integer item ID.
                            SPListItem onListItem = onList.GetItemByUniqueId(idFile);
                            SPFile onFile = onListItem.File;

                            try
                            {
                                if (operationType == OperationType.CheckIn)
                                {
                                    CheckInFile(onList.EnableVersioning, onCheckInInfo, onFile);
                                }
                                else//Discard                               
                                {
                                    // Undoing the check-out drops that file's pending changes.
                                    onFile.UndoCheckOut();
                                }
                            }
                            catch { }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// On a versioned list the file is checked in with the chosen type. The one case skipped is
        /// an overwrite check-in of a file whose minor version is 1: a file at 0.1 or 1.1 is left
        /// as is, while 1.0 or 0.2 are checked in. On an unversioned list only the comment is
        /// passed. With KeepCheckOut, the file is checked out again straight after, so its changes
        /// are saved while it stays with the user.
        /// </summary>
        private void CheckInFile(bool enableVersioning, CheckInInfo checkInInfo, SPFile ifile)
        {
            if (ifile != null)
            {
                if (enableVersioning)
                {
                    if (ifile.MinorVersion != 1 || checkInInfo.CheckInType != SPCheckinType.OverwriteCheckIn)
                    {                       
                        ifile.CheckIn(checkInInfo.Comment, checkInInfo.CheckInType);
                        if (checkInInfo.KeepCheckOut)
                        {
                            ifile.CheckOut();
                        }
                    }
                }
                else
                {
                    ifile.CheckIn(checkInInfo.Comment);
                    if (checkInInfo.KeepCheckOut)
                    {
                        ifile.CheckOut();
                    }
                }
            }
        }
        protected override void OnPreRender(EventArgs e)
        {
            // Both discard buttons ask for confirmation first; cancelling the browser confirm stops
            // the postback.
            btnDiscard.OnClientClick = @"
            var msg = '" + Prirador.Helpers.ResourceHelper.GetLocalizedString("TerminateConfirmMsg") + @"';
            return confirm(msg)";
            // The second discard button reuses the same confirm script.
            btnDiscardCln.OnClientClick = btnDiscard.OnClientClick;
        }   
    }

    /// <summary>
    /// Holds a moderation status together with a comment.
    /// </summary>
    internal class ApproveInfo
    {
        public SPModerationStatusType Status { get; set; }

        public string Comment { get; set; }
    }   
}
