/*
 * Hosts a bulk approval page. On first load it fills a view drop-down from the source list and
 * builds the checkbox tree through PriradorTree; on OK it approves every checked item and leaves
 * the page. The source site, list, folder, view, redirect target and dialog flag live in ViewState
 * so they survive postbacks. SelectedItems is not kept there and is only used on that first bind.
 * Status and comment come from PriradorApproveControl, which is given the same site and list.
 * Event handlers are wired in OnInit, before postback events are raised.
 */
using System;
using System.Collections.Generic;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Workflow;
using Prirador.Helpers;
using Prirador.Licensing;
using Prirador.SharePoint.BulkCheckIn.Helpers;
using Microsoft.SharePoint.Utilities;
using System.Web.UI;

namespace Prirador.SharePoint.BulkCheckIn
{
    public class BulkApproveControl : System.Web.UI.UserControl
    {
        #region Controls

        protected System.Web.UI.WebControls.PlaceHolder phTreeContent;
        protected System.Web.UI.WebControls.PlaceHolder phLicense1;
        protected System.Web.UI.WebControls.DropDownList ddlView;
        protected System.Web.UI.WebControls.Button btnOk;
        protected System.Web.UI.WebControls.Button btnCancel;
        protected System.Web.UI.WebControls.Button btnOkCln;
        protected System.Web.UI.WebControls.Button btnCancelCln;
        protected PriradorApproveControl priradorApproveControl;
        protected PriradorTree priradorTree;

        #endregion

        #region Properties
        protected SPBasePermissions RightsRequired
        {
            // Callers need both the edit and the approve right on list items.
            get { return (SPBasePermissions.EditListItems | SPBasePermissions.ApproveItems); }
        }

        /// <summary>
        /// Set once MakeControl finishes. While it is true, OnLoad skips rebuilding, so postbacks
        /// keep the tree state that the child controls restore.
        /// </summary>
        public bool IsDataBound
        {
            get
            {
                if (this.ViewState["IsDataBound"] == null) return false;
                return (bool)this.ViewState["IsDataBound"];
            }
            set { this.ViewState["IsDataBound"] = value; }
        }

        public string SourceSiteUrl
        {
            get
            {
                if (this.ViewState["SourceSiteUrl"] != null)
                    return this.ViewState["SourceSiteUrl"].ToString();
                return string.Empty;
            }
            set { this.ViewState["SourceSiteUrl"] = value; }
        }

        public System.Guid SourceListId
        {
            get
            {
                if (this.ViewState["SourceListId"] == null) return System.Guid.Empty;
                return (System.Guid)this.ViewState["SourceListId"];
            }
            set { this.ViewState["SourceListId"] = value; }
        }

        public System.Guid SourceListViewId
        {
            get
            {
                if (this.ViewState["SourceListViewId"] == null) return System.Guid.Empty;
                return (System.Guid)this.ViewState["SourceListViewId"];
            }
            set { this.ViewState["SourceListViewId"] = value; }
        }

        public System.Guid SourceFolderId
        {
            get
            {
                if (ViewState["SourceFolderId"] == null) return System.Guid.Empty;
                return (System.Guid)ViewState["SourceFolderId"];
            }
            set { ViewState["SourceFolderId"] = value; }
        }

        public string RedirectUrl
        {
            get
            {
                if (this.ViewState["RedirectUrl"] != null)
                    return this.ViewState["RedirectUrl"].ToString();
                return string.Empty;
            }
            set { this.ViewState["RedirectUrl"] = value; }
        }

        /// <summary>
        /// Selected Items should be checked in Tree View
        /// </summary>
        public List<System.Guid> SelectedItems { get; set; }

        #endregion

        #region Load UI Control and Data

        /// <summary>
        /// Kept under the IsWebPart view-state key. When it is true, Redirect closes the hosting
        /// modal dialog instead of navigating.
        /// </summary>
        public bool IsDialogMode
        {
            get
            {
                if (this.ViewState["IsWebPart"] == null) return false;
                return (bool)this.ViewState["IsWebPart"];
            }
            set { this.ViewState["IsWebPart"] = value; }
        }


        /// <summary>
        /// Add Event Subscription
        /// </summary>
        private void AddSubscription()
        {
            // Both OK buttons share one handler and both Cancel buttons share another, so either
            // copy of a button does the same work.
            this.ddlView.SelectedIndexChanged += new EventHandler(this.ddlView_SelectedIndexChanged);
            this.btnOk.Click += new EventHandler(this.btnOk_Click);
            this.btnOkCln.Click += new EventHandler(this.btnOk_Click);
            this.btnCancelCln.Click += new EventHandler(this.btnCancel_Click);
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
        }

        /// <summary>
        /// Add Loc
        /// </summary>
        private void AddLocalization()
        {
            this.btnOk.Text = ResourceHelper.GetLocalizedString("Button_OK");
            this.btnCancel.Text = ResourceHelper.GetLocalizedString("Button_Cancel");
            this.btnOkCln.Text = ResourceHelper.GetLocalizedString("Button_OK");
            this.btnCancelCln.Text = ResourceHelper.GetLocalizedString("Button_Cancel");
        }

        protected override void OnInit(EventArgs e)
        {
            AddSubscription();
            AddLocalization();
        }

        protected override void OnLoad(EventArgs e)
        {
            // Builds the UI only on the first load of a visible control. Later postbacks rely on
            // view state instead of querying SharePoint again.
            if (!IsDataBound && Visible) MakeControl();
        }

        private void ddlView_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The drop-down value is a view id, with Guid.Empty for the first entry, which the
            // tree treats as folder mode. Rebuilding with false leaves out the initial
            // SelectedItems checks.
            priradorTree.SourceListViewId = new System.Guid(this.ddlView.SelectedValue);
            priradorTree.MakeControl(false);
        }

        /// <summary>
        /// Event Ok Button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnOk_Click(object sender, EventArgs e)
        {
            // Approval runs before Redirect, because in dialog mode Redirect ends the response and
            // otherwise it navigates away.
            ApproveCheckedItems();

            Redirect();
        }

        /// <summary>
        /// Event Cancel Button
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            Redirect();
        }

        /// <summary>
        /// Redirect page
        /// </summary>
        private void Redirect()
        {
            // In dialog mode this writes a script that closes the modal dialog and then ends the
            // response. Otherwise it goes to the URL-decoded RedirectUrl, or reloads the current
            // URL when none is set.
            if (this.IsDialogMode)
            {
                Page.Response.Clear();
                Page.Response.Write(@"<script type=""text/javascript"">window.frameElement.commonModalDialogClose(1, 1);</script>");
                Page.Response.End();
            }
            else if (!string.IsNullOrEmpty(this.RedirectUrl))
                this.Response.Redirect(System.Web.HttpUtility.UrlDecode(this.RedirectUrl));
            else
                this.Response.Redirect(this.Request.Url.ToString());
        }

        /// <summary>
        /// Bind Current Web (site) View Collections to Button Ddl
        /// </summary>
        private void BindViewDdl()
        {
            this.ddlView.Items.Clear();

            // The first entry carries Guid.Empty, which PriradorTree reads as the recursive
            // folder-tree mode rather than a list view.
            ddlView.Items.Add(new ListItem(ResourceHelper.GetLocalizedString("Tree_View"), System.Guid.Empty.ToString()));

            using (SPSite web = new SPSite(SourceSiteUrl))
            {
                using (SPWeb currWeb = web.OpenWeb())
                {
                    SPList list = currWeb.Lists[SourceListId];

                    foreach (SPView view in list.GetVisibleViews())
                    {
                        ddlView.Items.Add(new ListItem(view.Title, view.ID.ToString()));
                    }
                }
            }

            // Selects the entry that matches the stored view id, so an empty id selects the
            // folder-tree entry.
            var dropDownListValue = SourceListViewId.ToString();
            WebHelper.SelectListControlItem(ddlView, dropDownListValue, TextValueEnum.Value);
        }

        /// <summary>
        /// Approve Checked Items
        /// </summary>
        private void ApproveCheckedItems()
        {
            // Passing true makes checked folder leaves count as the items beneath them instead of
            // as the folder itself.
            List<System.Guid> ids = priradorTree.GetCheckedItems(true);
            // Read once, so every item gets the same status and comment.
            var approveInfo = priradorApproveControl.GetApproveInfo();

            if (ids.Count > 0)
            {
                using (SPSite siteCollection = new SPSite(SourceSiteUrl))
                {
                    using (SPWeb web = siteCollection.OpenWeb())
                    {
                        SPList list = web.Lists[SourceListId];

                        foreach (System.Guid itemId in ids)
                        {
                            SPListItem item = list.GetItemByUniqueId(itemId);
                            // A failure on one item is swallowed, so the remaining items are still
                            // processed and no error reaches the page.
                            try
                            {
                                ApproveItem(item, approveInfo);
                            }
                            catch { }
                        }
                    }
                }
            }
        }

        private void ApproveItem(SPListItem item, ApproveInfo approveInfo)
        {
            // The site and web are reopened inside the elevated delegate so they carry the
            // elevated identity. The item passed in keeps the current user's context.
            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                using (SPSite siteCollection = new SPSite(SourceSiteUrl))
                {
                    using (SPWeb web = siteCollection.OpenWeb())
                    {
                        SPList list = web.Lists[SourceListId];

                        SPWorkflowCollection workflows = list.GetItemById(item.ID).Workflows;
                        for (int i = 0; i < workflows.Count; i++)
                        {
                            SPWorkflow wf = workflows[i];
                            // Only instances of the list's default content approval workflow are
                            // cancelled; other workflows on the item are left alone.
                            if (wf.ParentAssociation.Id == list.DefaultContentApprovalWorkflowId)
                                SPWorkflowManager.CancelWorkflow(wf);
                        }
                    }
                }
            });

            // The status and comment are set through the caller's item, outside the elevated
            // block. Update therefore runs with the current user's rights, after the approval
            // workflow has been cancelled.
            item.ModerationInformation.Status = approveInfo.Status;
            item.ModerationInformation.Comment = approveInfo.Comment;
            item.Update();
        }

        /// <summary>
        /// Make Control and Bind Source Tree View
        /// </summary>
        private void MakeControl()
        {
            // The Cancel buttons appear only when there is a RedirectUrl to return to.
            btnCancel.Visible = !string.IsNullOrEmpty(this.RedirectUrl);
            btnCancelCln.Visible = this.btnCancel.Visible;

            BindViewDdl();

            priradorApproveControl.SourceSiteUrl = SourceSiteUrl;
            priradorApproveControl.SourceListId = SourceListId;

            priradorTree.SourceListId = SourceListId;
            priradorTree.SourceFolderId = SourceFolderId;
            priradorTree.SourceSiteUrl = SourceSiteUrl;
            priradorTree.SourceListViewId = SourceListViewId;
            // False makes the tree filter items for approval rather than check-in.
            // MakeControl(true) then checks the items listed in SelectedItems.
            priradorTree.IsCheckIn = false;
            priradorTree.SelectedItems = SelectedItems;
            priradorTree.MakeControl(true);

            // Set last, so a failure while binding leaves the flag false and the next load tries
            // again.
            IsDataBound = true;
        }

        #endregion
    }
}
