/*
 * Provides the SharePoint form for creating or editing a scheduled workflow run. On the first
 * request it fills cascading drop-downs: lists or sites that have workflow associations, then
 * views, items and associations for the current choice. Later postbacks rebuild the dependent
 * controls through the change handlers. Selections are encoded as "webId#listId" for lists and
 * "webId#Guid.Empty" for sites, and SetWorkflows, GetSelectedWebListValues and SaveSchedule all
 * read that pair. On OK the form is validated, turned into a Schedule, stored through WebHelper
 * for the current site collection, and the browser is sent back to the schedule page.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using Prirador.SharePoint.WorkflowScheduler.Helpers;

namespace Prirador.SharePoint.WorkflowScheduler
{
    /// <summary>
    /// Works as a code-behind user control: it drives the controls declared as protected fields and
    /// exchanges whole Schedule objects with WebHelper through SetSchedule (load) and SaveSchedule
    /// (save).
    /// </summary>
    public class NewScheduleControl : System.Web.UI.UserControl
    {
        /// <summary>
        /// Assigned to the err* labels when a check in ValidateData fails; the leading break puts
        /// the text on its own line under the field, since Label renders it as HTML.
        /// </summary>
        private const string INVALID_MESSAGE = "<br/>Required field";

        /// <summary>
        /// Both Cancel and a successful save redirect here with SPUtility.Redirect.
        /// </summary>
        private const string MANUAL_PAGE = "Prirador.WorkflowScheduler/WorkflowScheduler.aspx";

        #region Controls
        /// <summary>
        /// Shows the full text of any exception caught in btnOK_Click, so a failed save stays on
        /// the page instead of raising an error.
        /// </summary>
        protected Label lblError;
        protected Label lblStep1;
        protected Label lblStep2;
        protected Label lblStep3;
        protected Label lblStep4;
        protected Label lblStep5;
        protected Label lblStep6;
        protected Label lblStep7;
        protected Label lblStep1Descr;
        protected Label lblStep2Descr;
        protected Label lblStep3Descr;
        protected Label lblStep4Descr;
        protected Label lblStep5Descr;
        protected Label lblStep6Descr;
        protected Label lblStep7Descr;
        protected Label lblJobName;
        protected Label lblList;
        protected Label lblJobEnable;
        protected Label lblStartOption;
        protected Label lblSelectWorkflow;
        protected Label lblEventData;
        protected Label lblTimeTrigger;
        protected Label lblSpecificAccount;
        /// <summary>
        /// The err* labels start empty; ValidateData fills each one when its own check fails and
        /// clears it when the check passes.
        /// </summary>
        protected Label errJobName;
        protected Label errListView;
        protected Label errList;
        protected Label errSpecificAccount;
        /// <summary>
        /// Also carries the item-limit notice written by SetListItems, so a later validation pass
        /// can replace that notice.
        /// </summary>
        protected Label errListItems;
        protected Label errWorkflows;
        protected Panel pnlStartOption;
        /// <summary>
        /// Each item's value is "webId#listId" (default GUID format), as built in SetLists; the
        /// text is the HTML-encoded "list (web)" label that SaveSchedule stores as WebTitle.
        /// </summary>
        protected DropDownList ddlList;
        protected DropDownList ddlListView;
        /// <summary>
        /// Values are item UniqueId GUID strings, so SaveSchedule can turn the selection back into
        /// a Guid.
        /// </summary>
        protected DropDownList ddlItems;
        /// <summary>
        /// A value is either an association Id GUID for list or site workflows, or "association
        /// name#content type name" for a content-type association.
        /// </summary>
        protected DropDownList ddlWorkflows;
        protected TextBox tbxJobName;
        protected TextBox tbxCAML;
        protected TextBox tbxEventData;
        protected CheckBox cbJobEnable;
        protected CheckBox cbSpecificAccount;
        protected CheckBox cbListViewItemsLimit;
        protected RadioButton rbtnAll;
        protected RadioButton rbtnListView;
        protected RadioButton rbtnItem;
        protected RadioButton rbtnCAML;
        protected CustomValidator cvCAML;
        protected Microsoft.SharePoint.WebControls.PeopleEditor peSpecificAccount;
        protected Button btnOK;
        protected Button btnCancel;
        protected TimeControl vTimeControl;
        protected PlaceHolder phInnerControl1;
        protected PlaceHolder phSettings;
        protected RadioButton rbtnWorfklowTypeList;
        protected RadioButton rbtnWorfklowTypeSite;
        /// <summary>
        /// Values are "webId#" followed by Guid.Empty; the empty list part is how SetWorkflows and
        /// SaveSchedule tell site workflows apart from list workflows.
        /// </summary>
        protected DropDownList ddlSite;
        protected Label errSite;
        protected CheckBox cbIncludeFolder;
        protected Label lblCancel;
        /// <summary>
        /// Maps to Schedule.CancelChangedToPrevValueItems in both SetSchedule and SaveSchedule.
        /// </summary>
        protected CheckBox cbCancelWf;
        #endregion

        #region Fields
        /// <summary>
        /// True when the request carries an "Id" value, which puts the form in edit mode for an
        /// existing schedule.
        /// </summary>
        private bool HasScheduleId
        {
            get { return !string.IsNullOrEmpty(Request["Id"]); }
        }

        /// <summary>
        /// Returns -1 when no Id is present; a non-numeric Id makes int.Parse throw a
        /// FormatException.
        /// </summary>
        private int Id 
        {
            get
            {
                if (!HasScheduleId)
                    return -1;
                
                return int.Parse(Request["Id"]);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Fills every caption from localized resources by key; OnInit calls this on each request,
        /// before view state is loaded.
        /// </summary>
        private void InitializeControls()
        {   
            lblStep1.Text = SPExtensions.ResourceHelper.GetLocalizedString("NewSchedule_Step1");
            lblStep2.Text = SPExtensions.ResourceHelper.GetLocalizedString("NewSchedule_Step2");
            lblStep3.Text = SPExtensions.ResourceHelper.GetLocalizedString("NewSchedule_Step3");
            lblStep4.Text = SPExtensions.ResourceHelper.GetLocalizedString("NewSchedule_Step4");
            lblStep5.Text = SPExtensions.ResourceHelper.GetLocalizedString("NewSchedule_Step5");
            lblStep6.Text = SPExtensions.ResourceHelper.GetLocalizedString("NewSchedule_Step6");
            lblStep7.Text = SPExtensions.ResourceHelper.GetLocalizedString("NewSchedule_Step7");

            lblStep1Descr.Text = SPExtensions.ResourceHelper.GetLocalizedString("NewSchedule_Step1Descr");
            lblStep2Descr.Text = SPExtensions.ResourceHelper.GetLocalizedString("NewSchedule_Step2Descr");
            lblStep3Descr.Text = SPExtensions.ResourceHelper.GetLocalizedString("NewSchedule_Step3Descr");
            lblStep4Descr.Text = SPExtensions.ResourceHelper.GetLocalizedString("NewSchedule_Step4Descr");
            lblStep5Descr.Text = SPExtensions.ResourceHelper.GetLocalizedString("NewSchedule_Step5Descr");
            lblStep6Descr.Text = SPExtensions.ResourceHelper.GetLocalizedString("NewSchedule_Step6Descr");
            lblStep7Descr.Text = SPExtensions.ResourceHelper.GetLocalizedString("NewSchedule_Step7Descr");

            lblJobName.Text = SPExtensions.ResourceHelper.GetLocalizedString("NewSchedule_JobName");
            lblList.Text = SPExtensions.ResourceHelper.GetLocalizedString("NewSchedule_JobList");
            lblJobEnable.Text = SPExtensions.ResourceHelper.GetLocalizedString("NewSchedule_JobEnable");
            lblStartOption.Text = SPExtensions.ResourceHelper.GetLocalizedString("NewSchedule_StartOption");
            lblSelectWorkflow.Text = SPExtensions.ResourceHelper.GetLocalizedString("NewSchedule_SelectWorkflow");
            lblEventData.Text = SPExtensions.ResourceHelper.GetLocalizedString("NewSchedule_EventData");
            lblTimeTrigger.Text = SPExtensions.ResourceHelper.GetLocalizedString("NewSchedule_TimeTrigger");
            lblSpecificAccount.Text = SPExtensions.ResourceHelper.GetLocalizedString("NewSchedule_EnableSpecificAccount");

            rbtnAll.Text = SPExtensions.ResourceHelper.GetLocalizedString("NewSchedule_AllItems");           
            rbtnListView.Text = SPExtensions.ResourceHelper.GetLocalizedString("NewSchedule_ListViewItems");
            rbtnItem.Text = SPExtensions.ResourceHelper.GetLocalizedString("NewSchedule_SingleItem");
            rbtnCAML.Text = SPExtensions.ResourceHelper.GetLocalizedString("NewSchedule_ItemsCAML");
            btnCancel.Text = SPExtensions.ResourceHelper.GetLocalizedString("Button_Cancel");
            btnOK.Text = SPExtensions.ResourceHelper.GetLocalizedString("Button_OK");
            cbListViewItemsLimit.Text = SPExtensions.ResourceHelper.GetLocalizedString("NewSchedule_ListViewItemsLimit");

            rbtnWorfklowTypeList.Text = SPExtensions.ResourceHelper.GetLocalizedString("NewSchedule_ListWorkflow");
            rbtnWorfklowTypeSite.Text = SPExtensions.ResourceHelper.GetLocalizedString("NewSchedule_SiteWorkflow");

            cbIncludeFolder.Text = SPExtensions.ResourceHelper.GetLocalizedString("NewSchedule_cbIncludeFolder");

            lblCancel.Text = SPExtensions.ResourceHelper.GetLocalizedString("NewSchedule_lblCancel");
        }

        /// <summary>
        /// Attaches the postback handlers. Delegates are not kept between requests, so OnInit
        /// reattaches them every time; without that, changes to the drop-downs and radio buttons
        /// would not refresh the dependent controls.
        /// </summary>
        private void AddEventHandlers()
        {
            ddlList.SelectedIndexChanged += new EventHandler(ddlList_SelectedIndexChanged);
            ddlListView.SelectedIndexChanged += new EventHandler(ddlListView_SelectedIndexChanged);
            ddlWorkflows.SelectedIndexChanged += new EventHandler(ddlWorkflows_SelectedIndexChanged);
            rbtnAll.CheckedChanged += new EventHandler(rbtn_CheckedChanged);
            rbtnCAML.CheckedChanged += new EventHandler(rbtn_CheckedChanged);
            rbtnItem.CheckedChanged += new EventHandler(rbtn_CheckedChanged);
            rbtnListView.CheckedChanged += new EventHandler(rbtn_CheckedChanged);
            cbSpecificAccount.CheckedChanged += new EventHandler(cbSpecificAccount_CheckedChanged);
            btnCancel.Click += new EventHandler(btnCancel_Click);
            btnOK.Click += new EventHandler(btnOK_Click);
            ddlSite.SelectedIndexChanged += new EventHandler(ddlSite_SelectedIndexChanged);
            rbtnWorfklowTypeList.CheckedChanged += new EventHandler(rbtnWorfklowTypeList_CheckedChanged);
            rbtnWorfklowTypeSite.CheckedChanged += new EventHandler(rbtnWorfklowTypeSite_CheckedChanged);
        }

        /// <summary>
        /// Opens the web by Id only long enough to read the list's default view URL; the string is
        /// read before the using block disposes the web.
        /// </summary>
        private string GetListUrl(Guid webId, Guid listId)
        {           
            using (SPWeb web = SPContext.Current.Site.OpenWeb(webId))
            {
                SPList list = web.Lists[listId];
                return list.DefaultViewUrl;
            }
        }

        /// <summary>
        /// Opens the web by Id in a using block and returns its Url, which SaveSchedule stores for
        /// site workflows.
        /// </summary>
        private string GetWebUrl(Guid webId)
        {
            using (SPWeb web = SPContext.Current.Site.OpenWeb(webId))
            {
                return web.Url;
            }
        }

        /// <summary>
        /// Stores the schedule under the current site collection's Id; the parameterless
        /// SaveSchedule below builds the object and calls this.
        /// </summary>
        private void SaveSchedule(Schedule schedule)
        {                  
            WebHelper.SaveSchedule(SPContext.Current.Site.ID, schedule);
        }
        #endregion

        #region Event handlers
        /// <summary>
        /// Enables the drop-down for the chosen mode and disables the other. Item options only
        /// apply to list workflows, so the start-option panel is disabled for site workflows. The
        /// workflow list is rebuilt for the new mode with no preferred value.
        /// </summary>
        void rbtnWorfklowTypeSite_CheckedChanged(object sender, EventArgs e)
        {
            ddlList.Enabled = rbtnWorfklowTypeList.Checked;
            ddlSite.Enabled = rbtnWorfklowTypeSite.Checked;

            pnlStartOption.Enabled = ddlList.Enabled;
            SetWorkflows(string.Empty);
        }

        /// <summary>
        /// Same logic as the site handler; both are wired so that whichever button fires, the
        /// enabled states follow the current Checked values.
        /// </summary>
        void rbtnWorfklowTypeList_CheckedChanged(object sender, EventArgs e)
        {
            ddlList.Enabled = rbtnWorfklowTypeList.Checked;
            ddlSite.Enabled = rbtnWorfklowTypeSite.Checked;

            pnlStartOption.Enabled = ddlList.Enabled;
            SetWorkflows(string.Empty);
        }

        /// <summary>
        /// A different site has its own associations, so the workflow drop-down is rebuilt.
        /// </summary>
        void ddlSite_SelectedIndexChanged(object sender, EventArgs e)
        {
            SetWorkflows(string.Empty);
        }

        /// <summary>
        /// The people picker is usable only while the checkbox is ticked; unticking also clears any
        /// earlier "required" error, since ValidateData skips the account check in that case.
        /// </summary>
        void cbSpecificAccount_CheckedChanged(object sender, EventArgs e)
        {
            peSpecificAccount.Enabled = cbSpecificAccount.Checked;
            if (!cbSpecificAccount.Checked)
                errSpecificAccount.Text = string.Empty;
        }  

        /// <summary>
        /// A new list changes the available workflows, views and items. Views and items are
        /// reloaded only when their option is active, because their drop-downs are disabled
        /// otherwise.
        /// </summary>
        void ddlList_SelectedIndexChanged(object sender, EventArgs e)
        {
            SetWorkflows(string.Empty);

            if (rbtnListView.Checked)
                SetListViews(string.Empty);

            if (rbtnItem.Checked)
                SetListItems(string.Empty);
        }

        /// <summary>
        /// Fills ddlItems and shows a notice when FillListItems stops at Constants.LimitItemsCount,
        /// so the user knows the drop-down is truncated; otherwise it hides the label.
        /// </summary>
        private void SetListItems(string firstValue)
        {
            if (FillListItems(firstValue))
            {
                errListItems.Text = "<br/>The limit of items is exceeded. Shown only " + Constants.LimitItemsCount + " items.";
                errListItems.Visible = true;
            }
            else
                errListItems.Visible = false;
        }
     
        /// <summary>
        /// Items are reloaded only in single-item mode, the only mode where ddlItems is enabled.
        /// </summary>
        void ddlListView_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (rbtnItem.Checked)
                SetListItems(string.Empty);
        }

        /// <summary>
        /// Copies the chosen association's AssociationData into the event-data box. It needs a
        /// "webId#listId" pair; anything else, such as an empty selection, returns without changes.
        /// </summary>
        void ddlWorkflows_SelectedIndexChanged(object sender, EventArgs e)
        {
            string[] sImport = GetSelectedWebListValues();
            if (sImport.Length != 2)
                return;

            Guid gWeb = new Guid(sImport[0]);
            Guid gList = new Guid(sImport[1]);
            using (SPWeb web = SPContext.Current.Site.OpenWeb(gWeb))
            {
                // An empty list GUID means a site-level selection, so the association is looked up
                // on the web instead.
                if (gList != Guid.Empty)
                {
                    SPList list = web.Lists[gList];
                    if (ddlWorkflows.Items.Count > 0)
                    {
                        // A '#' marks a content-type association, stored as "association
                        // name#content type name"; any other value is an association Id GUID.
                        if (ddlWorkflows.SelectedValue.Contains("#"))
                        {
                            // The first part (sContentType) is passed to GetAssociationByName as
                            // the association name, and the second (sWorkflow) indexes
                            // list.ContentTypes, which matches the value order built in
                            // SetWorkflows.
                            string sContentType = ddlWorkflows.SelectedValue.Split('#')[0];
                            string sWorkflow = ddlWorkflows.SelectedValue.Split('#')[1];
                            SPWorkflowAssociation association = list.ContentTypes[sWorkflow].WorkflowAssociations.GetAssociationByName(sContentType, System.Globalization.CultureInfo.InvariantCulture);
                            if (association != null)
                                tbxEventData.Text = association.AssociationData;
                        }
                        else
                        {
                            // Plain values are association Id GUIDs of the list itself; a value
                            // that is not a GUID makes the Guid constructor throw.
                            SPWorkflowAssociation association = list.WorkflowAssociations[new Guid(ddlWorkflows.SelectedValue)];
                            if (association != null)
                                tbxEventData.Text = association.AssociationData;
                        }
                    }
                }
                else
                {
                    if (ddlWorkflows.Items.Count > 0)
                    {
                        SPWorkflowAssociation association = web.WorkflowAssociations[new Guid(ddlWorkflows.SelectedValue)];
                        if (association != null)
                            tbxEventData.Text = association.AssociationData;
                    }
                }
            }
        }

        /// <summary>
        /// Shared by the four item-scope radio buttons; the sender's ID decides which input is
        /// enabled. The folder option only applies to all items and is unticked when disabled, so a
        /// hidden stale choice is not saved. Views and items are loaded when their mode is chosen,
        /// because they may not have been filled yet.
        /// </summary>
        void rbtn_CheckedChanged(object sender, EventArgs e)
        {
            RadioButton rb = sender as RadioButton;
            ddlListView.Enabled = rb.ID == rbtnListView.ID;
            cbListViewItemsLimit.Enabled = rb.ID == rbtnListView.ID;
            ddlItems.Enabled = rb.ID == rbtnItem.ID;
            tbxCAML.Enabled = rb.ID == rbtnCAML.ID;
            cbIncludeFolder.Enabled = rb.ID == rbtnAll.ID;
            if (!cbIncludeFolder.Enabled)
                cbIncludeFolder.Checked = false;
            if (rb.ID.Equals(rbtnItem.ID))
            {
                SetListItems(string.Empty);
            }
            if (rb.ID.Equals(rbtnListView.ID))
            {
                SetListViews(string.Empty);
            }
        } 
       
        void btnCancel_Click(object sender, EventArgs e)
        {
            // Leaves without saving; nothing on the form is written.
            SPUtility.Redirect(MANUAL_PAGE, SPRedirectFlags.Static | SPRedirectFlags.Trusted, HttpContext.Current);
        }

        /// <summary>
        /// Saves and redirects only when every check in ValidateData passes; otherwise the page
        /// re-renders with the err* labels set. Any exception from validation, saving or the
        /// redirect is written to lblError.
        /// </summary>
        void btnOK_Click(object sender, EventArgs e)
        {
            try
            {
                if (ValidateData())
                {
                    SaveSchedule();
                    SPUtility.Redirect(MANUAL_PAGE, SPRedirectFlags.Static | SPRedirectFlags.Trusted, HttpContext.Current);
                }
            }
            catch (Exception ex)
            {
                lblError.Text = ex.ToString();
            }
        }

        #endregion

        #region Validation
        /// <summary>
        /// Runs every check without stopping at the first failure, so each error label is set or
        /// cleared in a single pass, and returns false if any check failed. List and item checks
        /// apply only to list workflows, and the site check only to site workflows.
        /// </summary>
        private bool ValidateData()
        {
            bool isSuccess = true;

            if (string.IsNullOrEmpty(tbxJobName.Text.Trim()))
            {
                isSuccess = false;
                errJobName.Text = INVALID_MESSAGE;
            }
            else
                errJobName.Text = string.Empty;

            if (rbtnWorfklowTypeList.Checked)
            {
                // For a DropDownList, SelectedIndex is -1 only when it has no items, so these
                // checks in practice reject empty drop-downs.
                if (ddlList.SelectedIndex == -1)
                {
                    isSuccess = false;
                    errList.Text = INVALID_MESSAGE;
                }
                else
                    errList.Text = string.Empty;

                // The CAML and all-items options have no required field here, so only the view and
                // single-item modes are checked.
                if (rbtnListView.Checked)
                {
                    if (ddlListView.SelectedIndex == -1)
                    {
                        isSuccess = false;
                        errListView.Text = INVALID_MESSAGE;
                    }
                    else
                        errListView.Text = string.Empty;
                }
                else if (rbtnItem.Checked)
                {
                    if (ddlItems.SelectedIndex == -1)
                    {
                        isSuccess = false;
                        errListItems.Text = INVALID_MESSAGE;
                    }
                    else
                        errListItems.Text = string.Empty;
                }
            }

            if (rbtnWorfklowTypeSite.Checked)
            {
                if (ddlSite.SelectedIndex == -1)
                {
                    isSuccess = false;
                    errSite.Text = INVALID_MESSAGE;
                }
                else
                    errSite.Text = string.Empty;
            }

            if (ddlWorkflows.SelectedIndex == -1)
            {
                isSuccess = false;
                errWorkflows.Text = INVALID_MESSAGE;
            }
            else
                errWorkflows.Text = string.Empty;

            if (cbSpecificAccount.Checked)
            {
                // At least one resolved entity is required, because SaveSchedule reads
                // ResolvedEntities[0] directly.
                if (peSpecificAccount.ResolvedEntities.Count <= 0)
                {
                    isSuccess = false;
                    errSpecificAccount.Text = INVALID_MESSAGE;
                }
                else
                    errSpecificAccount.Text = string.Empty;
            }
            // The time control checks itself and shows its own messages; its result is combined
            // with the others instead of returning early.
            if (!this.vTimeControl.Validate())
                isSuccess = false;
            return isSuccess;
        }
        #endregion

        #region Request handler methods
        /// <summary>
        /// Captions and handlers are set up before base.OnInit so they exist before view state and
        /// postback events are processed.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            InitializeControls();
            AddEventHandlers();
            base.OnInit(e);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // When the license check fails, the settings area is hidden and nothing is loaded from
            // SharePoint.
            bool licenseIsOk = LicensePageBase.CheckLicense((LicensePageBase)Page, phInnerControl1, true);
            if (licenseIsOk == false)
                phSettings.Visible = false;
            else
            {
                // Drop-downs are filled only on the first request; on postbacks their contents
                // come from view state and are changed only by the handlers.
                if (!IsPostBack)
                {
                    if (!HasScheduleId)
                    {
                        // Order matters: SetLists checks the list radio button and fills ddlList
                        // before views and workflows, which read ddlList.SelectedValue and the
                        // selected mode. For example, with no explicit selection, ddlList's first
                        // item supplies the "webId#listId" pair.
                        SetLists(string.Empty);
                        SetListViews(string.Empty);
                        SetWorkflows(string.Empty);
                        if (rbtnItem.Checked)
                        {
                            SetListItems(string.Empty);
                        }
                    }
                    else
                    {
                        // If WebHelper returns null, SetSchedule throws ArgumentNullException, and
                        // OnLoad does not catch it.
                        Schedule schedule = WebHelper.GetSchedule(SPContext.Current.Site.ID, Id);
                        SetSchedule(schedule);
                    }
                }
            }
        }

        /// <summary>
        /// Loads a saved schedule into the form. Lists come first so SetLists can select the stored
        /// "webId#listId" (or the site entry) before views, items and workflows read that
        /// selection. SetWorkflows writes the association's default data into tbxEventData, so the
        /// stored event data is applied afterwards to take precedence.
        /// </summary>
        private void SetSchedule(Schedule schedule)
        {
            if (schedule == null)
                throw new ArgumentNullException("schedule");

            tbxJobName.Text = schedule.Title;
            // Both Guid parts are formatted the same way as in SetLists, so FindByValue can match;
            // a site schedule's ListId is Guid.Empty and matches a ddlSite entry.
            SetLists(schedule.WebId + "#" + schedule.ListId);
            cbJobEnable.Checked = schedule.IsEnabled;
            cbCancelWf.Checked = schedule.CancelChangedToPrevValueItems;
            SetWorkItemsTypeSettings(schedule.ListId, schedule.WorkflowItemsType);

            // Each branch loads only the input for its mode and clears the others. The default
            // branch covers AllItems and any other value, and restores the folder option.
            switch (schedule.WorkflowItemsType)
            {
                case WorkflowItemsType.ItemsFromListView:
                    SetListViews(schedule.ListViewId.ToString());
                    tbxCAML.Text = string.Empty;
                    cbListViewItemsLimit.Checked = schedule.IsListViewItemsLimit;
                    break;
                case WorkflowItemsType.SingleListItem:
                    SetListViews(string.Empty);
                    // SetListItems shows the item-limit notice here as well; if the stored item is
                    // beyond the limit, FindByValue finds nothing and no item is selected.
                    SetListItems(schedule.ListItemId.ToString());
                    tbxCAML.Text = string.Empty;
                    break;
                case WorkflowItemsType.CAMLQueryItems:
                    SetListViews(string.Empty);
                    tbxCAML.Text = schedule.CAMLQueryItems;
                    break;
                default:
                    SetListViews(string.Empty);
                    tbxCAML.Text = string.Empty;
                    cbIncludeFolder.Checked = schedule.IncludeFolder;
                    break;
            }

            // Rebuilds the drop-down value: content-type associations use
            // "Association2010ContentType#WorkflowName", which is the order SaveSchedule split it
            // into; others use the association Id GUID.
            string wf_value = schedule.Is2010 ? string.Format("{0}#{1}", schedule.Association2010ContentType.ToString(), schedule.WorkflowName) : schedule.WorkflowAssociationId.ToString();
            SetWorkflows(wf_value);
            // An empty stored value leaves the association's default data that SetWorkflows just
            // wrote.
            if (!string.IsNullOrEmpty(schedule.EventData))
                tbxEventData.Text = schedule.EventData;

            vTimeControl.Settings = schedule.TimerSettings;

            cbSpecificAccount.Checked = schedule.EnableSpecificAccount;
            peSpecificAccount.Enabled = schedule.EnableSpecificAccount;

            // The stored accounts are loaded into the picker and checked, so that ResolvedEntities
            // is populated for ValidateData on the next postback.
            if (schedule.EnableSpecificAccount)
            {
                peSpecificAccount.CommaSeparatedAccounts = schedule.SpecificAccount;

                this.peSpecificAccount.Validate();
            }
        }

        /// <summary>
        /// Checks the radio button for the stored item scope; a value outside the four cases leaves
        /// none checked. The enabled states mirror rbtn_CheckedChanged. Start options stay disabled
        /// when listId is Guid.Empty, meaning a site workflow.
        /// </summary>
        private void SetWorkItemsTypeSettings(Guid listId, WorkflowItemsType workItemsType)
        {            

            switch (workItemsType)
            {
                case WorkflowItemsType.AllItems:
                    rbtnAll.Checked = true;
                    break;
                case WorkflowItemsType.ItemsFromListView:
                    rbtnListView.Checked = true;
                    break;
                case WorkflowItemsType.SingleListItem:
                    rbtnItem.Checked = true;
                    break;
                case WorkflowItemsType.CAMLQueryItems:
                    rbtnCAML.Checked = true;
                    break;
            }

            ddlListView.Enabled = (workItemsType == WorkflowItemsType.ItemsFromListView);
            cbListViewItemsLimit.Enabled = (workItemsType == WorkflowItemsType.ItemsFromListView);
            ddlItems.Enabled = (workItemsType == WorkflowItemsType.SingleListItem);
            tbxCAML.Enabled = (workItemsType == WorkflowItemsType.CAMLQueryItems);
            pnlStartOption.Enabled = (listId != System.Guid.Empty);
        }

        /// <summary>
        /// Rebuilds both location drop-downs by walking every web in the site collection. Each
        /// SPWeb returned by AllWebs is disposed in the finally block, even when enumerating its
        /// lists throws. A list is offered once if it, or any of its content types, has an
        /// association; a web goes into ddlSite when it has web-level associations.
        /// </summary>
        private void SetLists(string firstValue)
        {
            ddlList.Items.Clear();
            ddlSite.Items.Clear();

            SPSite site = SPContext.Current.Site;
            SPWebCollection webs = site.AllWebs;
            foreach (SPWeb web in webs)
            {
                try
                {
                    foreach (SPList list in web.Lists)
                    {
                        if (list.WorkflowAssociations.Count > 0)
                        {
                            ddlList.Items.Add(new System.Web.UI.WebControls.ListItem(SPEncode.HtmlEncode(list.Title) + " (" + SPEncode.HtmlEncode(web.Title) + ")", web.ID + "#" + list.ID));                            
                            // The list already qualifies, so the content-type scan is skipped to
                            // avoid adding it twice.
                            continue;
                        }
                        try
                        {
                            foreach (SPContentType list_contentType in list.ContentTypes)
                            {
                                if (list_contentType.WorkflowAssociations.Count > 0)
                                {
                                    ddlList.Items.Add(new System.Web.UI.WebControls.ListItem(
                                        SPEncode.HtmlEncode(list.Title) + " (" + SPEncode.HtmlEncode(web.Title) + ")",
                                        web.ID + "#" + list.ID));
                                    // Stops at the first content type with an association, so the
                                    // list is added only once.
                                    break;
                                }
                            }
                        }
                        catch { }
                    }

                    if (web.WorkflowAssociations.Count > 0)
                        ddlSite.Items.Add(new System.Web.UI.WebControls.ListItem(SPEncode.HtmlEncode(web.Title), web.ID + "#" + Guid.Empty));
                }
                finally
                {
                    if (web != null)
                        web.Dispose();
                }
            }

            WebHelper.SortDropDownList(ddlList);
            WebHelper.SortDropDownList(ddlSite);
            // A preferred value is tried against sites first, then lists. Whatever is matched, the
            // matching radio button is checked; a value found in neither still selects list mode.
            if (!string.IsNullOrEmpty(firstValue))
            {
                System.Web.UI.WebControls.ListItem site_li = ddlSite.Items.FindByValue(firstValue);
                if (site_li != null)
                {
                    ddlSite.ClearSelection();
                    site_li.Selected = true;

                    rbtnWorfklowTypeSite.Checked = true;
                }
                else
                {
                    System.Web.UI.WebControls.ListItem list_li = ddlList.Items.FindByValue(firstValue);
                    if (list_li != null)
                    {
                        ddlList.ClearSelection();
                        list_li.Selected = true;
                    }
                    rbtnWorfklowTypeList.Checked = true;
                }

            }
            else
                rbtnWorfklowTypeList.Checked = true;
        }

        /// <summary>
        /// Fills ddlListView with the visible, titled views of the list in ddlList; with no lists
        /// it leaves the drop-down empty. Values are view Id strings, matching
        /// schedule.ListViewId.ToString() in SetSchedule.
        /// </summary>
        private void SetListViews(string firstValue)
        {
            ddlListView.Items.Clear();
            if (ddlList.Items.Count == 0)
                return;

            // With items but no explicit selection, DropDownList.SelectedValue returns the first
            // item's value, so a "webId#listId" pair is always present here.
            string sImport = ddlList.SelectedValue;
            string[] sSplit = sImport.Split('#');
            Guid gWeb = new Guid(sSplit[0]);
            Guid gList = new Guid(sSplit[1]);
            // The web is opened here rather than taken from the context, so it is disposed in the
            // finally block.
            SPWeb web = SPContext.Current.Site.OpenWeb(gWeb);
            try
            {
                SPList list = web.Lists[gList];
                foreach (SPView view in list.Views)
                {
                    if (!view.Hidden && !string.IsNullOrEmpty(view.Title))
                        ddlListView.Items.Add(new System.Web.UI.WebControls.ListItem(view.Title, view.ID.ToString()));
                }
            }
            finally
            {
                if (web != null)
                    web.Dispose();
            }

            if (!string.IsNullOrEmpty(firstValue))
            {
                System.Web.UI.WebControls.ListItem li = ddlListView.Items.FindByValue(firstValue);
                if (li != null)
                {
                    ddlListView.ClearSelection();
                    li.Selected = true;
                }
            }
        }
        
        /// <summary>
        /// Fills ddlItems from the list selected in ddlList and returns true when it stopped at
        /// Constants.LimitItemsCount. Labels fall back from Name to Title to the numeric ID; values
        /// are UniqueId GUIDs matching schedule.ListItemId.
        /// </summary>
        private bool FillListItems(string firstValue)
        {
            ddlItems.Items.Clear();
            var limitIsExceeded = false;

            if (ddlList.Items.Count == 0)
                return limitIsExceeded;           

            string sImport = ddlList.SelectedValue;
            string[] sSplit = sImport.Split('#');
            Guid gWeb = new Guid(sSplit[0]);
            Guid gList = new Guid(sSplit[1]);
            SPWeb web = SPContext.Current.Site.OpenWeb(gWeb);
            try
            {
                SPList list = web.Lists[gList];
                int limitItemsCount = 0;

                // The second argument is passed as true to this SPExtensions helper; its item set
                // decides what the user can pick.
                SPListItemCollection items = SPExtensions.SPWebExtensions.GetItems(list, true);
                foreach (SPListItem item in items)
                {
                    var itemTitle = item.Name;
                    if (string.IsNullOrEmpty(itemTitle))
                        itemTitle = item.Title;
                    if (string.IsNullOrEmpty(itemTitle))
                        itemTitle = item.ID.ToString();

                    ddlItems.Items.Add(new System.Web.UI.WebControls.ListItem(itemTitle, item.UniqueId.ToString()));

                    limitItemsCount++;
                    // Reaching the limit, not going past it, sets the flag and ends the loop, so
                    // at most Constants.LimitItemsCount entries are added.
                    if (limitItemsCount >= Constants.LimitItemsCount)
                    {
                        limitIsExceeded = true;
                        break;
                    }                        
                }

                // The preferred item is matched only among the entries added, so one past the
                // limit stays unselected.
                if (!string.IsNullOrEmpty(firstValue))
                {
                    System.Web.UI.WebControls.ListItem li = ddlItems.Items.FindByValue(firstValue);
                    if (li != null)
                    {
                        ddlItems.ClearSelection();
                        li.Selected = true;
                    }
                }
            }
            finally
            {
                if (web != null)
                    web.Dispose();
            }

            return limitIsExceeded;
        }

        /// <summary>
        /// Rebuilds ddlWorkflows for the current site or list. For a list it adds enabled list
        /// associations (value: Id GUID) and every content-type association (value: "name#content
        /// type name", text: "name [content type]"). For a site it adds enabled web associations.
        /// It then copies the selected association's data into tbxEventData. Fewer than two parts
        /// in the selection, such as an empty drop-down, leave it empty.
        /// </summary>
        private void SetWorkflows(string firstValue)
        {
            ddlWorkflows.Items.Clear();

            string[] sImport = GetSelectedWebListValues();
            if (sImport.Length < 2)
                return;
            Guid gWeb = new Guid(sImport[0]);
            Guid gList = new Guid(sImport[1]);

            SPList list = null;
            using (SPWeb web = SPContext.Current.Site.OpenWeb(gWeb))
            {
                if (gList != Guid.Empty)
                {
                    list = web.Lists[gList];
                    foreach (SPWorkflowAssociation association in list.WorkflowAssociations)
                    {
                        if (association.Enabled)
                            ddlWorkflows.Items.Add(new System.Web.UI.WebControls.ListItem(association.Name, association.Id.ToString()));
                    }

                    foreach (SPContentType contentType in list.ContentTypes)
                    {
                        foreach (SPWorkflowAssociation association in contentType.WorkflowAssociations)
                        { 
                            ddlWorkflows.Items.Add(new System.Web.UI.WebControls.ListItem(association.Name+String.Format(" [{0}]", contentType.Name), 
                                association.Name+ '#' +contentType.Name));
                        }
                    }
                }
                else
                {
                    foreach (SPWorkflowAssociation association in web.WorkflowAssociations)
                    {
                        if (association.Enabled)
                            ddlWorkflows.Items.Add(new System.Web.UI.WebControls.ListItem(association.Name, association.Id.ToString()));
                    }
                }

                if (ddlWorkflows.Items.Count > 0)
                {
                    // firstValue and TextValueEnum.Value go to WebHelper; the item selected after
                    // this call is the one whose AssociationData is copied below.
                    WebHelper.SortDropDownList(ddlWorkflows, firstValue, TextValueEnum.Value);

                    // list stays null in site mode, so a null list sends the lookup to
                    // web.WorkflowAssociations.
                    if (list != null)
                    {
                        // A '#' in the value marks a content-type association; list-level and
                        // site-level values are plain association Id GUIDs and contain no '#'.
                        if (ddlWorkflows.SelectedValue.Contains('#'))
                        {
                            string sContentType = ddlWorkflows.SelectedValue.Split('#')[0];
                            string sWorkflow = ddlWorkflows.SelectedValue.Split('#')[1];
                            // As in ddlWorkflows_SelectedIndexChanged, the first part is used as
                            // the association name and the second selects the content type.
                            SPWorkflowAssociation association = list.ContentTypes[sWorkflow].WorkflowAssociations.GetAssociationByName(sContentType, System.Globalization.CultureInfo.InvariantCulture);
                            if (association != null)
                                tbxEventData.Text = association.AssociationData;
                        }
                        else
                        {
                            SPWorkflowAssociation association = list.WorkflowAssociations[new Guid(ddlWorkflows.SelectedItem.Value)];
                            if (association != null)
                                tbxEventData.Text = association.AssociationData;
                        }
                    }
                    else
                    {
                        SPWorkflowAssociation association = web.WorkflowAssociations[new Guid(ddlWorkflows.SelectedItem.Value)];
                        if (association != null)
                            tbxEventData.Text = association.AssociationData;
                    }
                    
                }
            }
        }

        /// <summary>
        /// Returns the selected "webId#listId" pair split on '#' for the active mode, or an empty
        /// array when neither mode is checked. An empty drop-down yields "" and so a one-element
        /// array, which callers reject by checking the length.
        /// </summary>
        private string[] GetSelectedWebListValues()
        {
            if (rbtnWorfklowTypeSite.Checked && ddlSite.SelectedValue != null)
                return ddlSite.SelectedValue.Split('#');

            if (rbtnWorfklowTypeList.Checked && ddlList.SelectedValue != null)
                return ddlList.SelectedValue.Split('#');

            return new string[] { };
        }

        /// <summary>
        /// Builds a Schedule from the form and stores it; it runs only after ValidateData succeeds,
        /// so the location and workflow drop-downs have selections and indexing sImport[1] is
        /// covered. For an edit, ScheduleId is taken from the request Id.
        /// </summary>
        private void SaveSchedule()
        {
            Schedule schedule = new Schedule();

            if (HasScheduleId)
                schedule.ScheduleId = Id;

            schedule.Title = tbxJobName.Text;
            schedule.IsEnabled = cbJobEnable.Checked;
            schedule.CancelChangedToPrevValueItems = cbCancelWf.Checked;

            string[] sImport = GetSelectedWebListValues();
            Guid gWeb = new Guid(sImport[0]);
            Guid gList = new Guid(sImport[1]);
            schedule.WebId = gWeb;
            schedule.ListId = gList;
            // An empty list GUID marks a site workflow: the title comes from ddlSite and the URL
            // is the web's. A list workflow uses the list label and its default view URL.
            if (schedule.ListId != Guid.Empty)
            {
                schedule.WebTitle = ddlList.SelectedItem.Text;
                schedule.WebUrl = GetListUrl(gWeb, gList);
            }
            else
            {
                schedule.WebTitle = ddlSite.SelectedItem.Text;
                schedule.WebUrl = GetWebUrl(gWeb);
            }

            // Item scope is only recorded for list workflows; site schedules leave
            // WorkflowItemsType and its related fields unset here.
            if (rbtnWorfklowTypeList.Checked)
            {
                if (rbtnAll.Checked)
                {
                    schedule.WorkflowItemsType = WorkflowItemsType.AllItems;
                    schedule.IncludeFolder = cbIncludeFolder.Checked;
                }
                else if (rbtnCAML.Checked)
                {
                    schedule.WorkflowItemsType = WorkflowItemsType.CAMLQueryItems;
                    schedule.CAMLQueryItems = tbxCAML.Text;
                }
                else if (rbtnItem.Checked)
                {
                    schedule.WorkflowItemsType = WorkflowItemsType.SingleListItem;
                    schedule.ListItemId = new Guid(ddlItems.SelectedValue);
                }
                else if (rbtnListView.Checked)
                {
                    schedule.WorkflowItemsType = WorkflowItemsType.ItemsFromListView;
                    schedule.ListViewId = new Guid(ddlListView.SelectedValue);
                    schedule.IsListViewItemsLimit = cbListViewItemsLimit.Checked;
                }
            }

            // Plain values are stored as the association Id; content-type values are split so that
            // wf_value[0] goes to Association2010ContentType and wf_value[1] to WorkflowName, the
            // order SetSchedule joins them back in.
            if (!ddlWorkflows.SelectedValue.Contains("#"))
                schedule.WorkflowAssociationId = new Guid(ddlWorkflows.SelectedValue);
            else
            {
                string[] wf_value = ddlWorkflows.SelectedValue.Split('#');
                schedule.WorkflowName = wf_value[1];
                schedule.Association2010ContentType = wf_value[0];
            }
            schedule.WorkflowDescription = ddlWorkflows.SelectedItem.Text;
            schedule.EventData = tbxEventData.Text;

            var timerSettings = this.vTimeControl.GetValue();
            schedule.TimerSettings = timerSettings;
            // The first run is computed from the current local time with the timer settings just
            // read from the control.
            schedule.NextStartDate = timerSettings.GetNextByKrontabSettings(DateTime.Now);

            schedule.EnableSpecificAccount = cbSpecificAccount.Checked;
            if (schedule.EnableSpecificAccount)
            {
                // ValidateData has already required at least one resolved entity; only the first
                // is used.
                Microsoft.SharePoint.WebControls.PickerEntity entity = peSpecificAccount.ResolvedEntities[0] as Microsoft.SharePoint.WebControls.PickerEntity;
                int nID;
                // The account key is stored only when the entity's SPUserID data parses as an
                // integer.
                bool bSuccess = int.TryParse(Convert.ToString(entity.EntityData["SPUserID"]), out nID);
                if (bSuccess)
                    schedule.SpecificAccount = entity.Key;
            }

            SaveSchedule(schedule);
        }
        #endregion
    }
}
