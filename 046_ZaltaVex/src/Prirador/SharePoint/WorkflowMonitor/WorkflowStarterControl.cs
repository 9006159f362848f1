/*
 * Starts a chosen workflow on items of a chosen list in the current web, then redirects to the
 * monitor settings page. The first request fills a chain of dropdowns: lists that have workflows,
 * then that list's enabled associations plus any subscriptions from WorkflowFourUtility, then
 * views and items. A selection whose name matches a list association is started through the site's
 * workflow manager. Any other selection is treated as a subscription, and its input comes from a
 * dynamically loaded WorkflowInitDataControl that is re-added on each postback. The OK button
 * picks the items by all, view, CAML where clause or single item.
 */
using System;
using System.Data;
using System.Globalization;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WorkflowServices;
using Microsoft.SharePoint.WebPartPages;
using Prirador.SharePoint.WorkflowMonitor.Helpers;

namespace Prirador.SharePoint.WorkflowMonitor
{
    /// <summary>
    /// The protected fields are filled from the control's markup by ID. OnInit and the binding
    /// methods dereference them, so the markup must declare each one that is used.
    /// </summary>
    public class WorkflowStarterControl : UserControl
    {
        protected DropDownList ddlLists;
        protected DropDownList ddlWorkflows;
        protected DropDownList ddlListView;
        protected DropDownList ddlItems;

        protected Panel pnlStartOption;
        protected RadioButton rbtnAll;
        protected RadioButton rbtnListView;
        protected RadioButton rbtnItem;
        protected RadioButton rbtnCAML;

        protected TextBox tbxOptional;
        protected TextBox tbxCAML;
        protected Button btnOK;
        protected Button btnCancel;
        protected PlaceHolder phResult;
        protected PlaceHolder phSettings;
        protected PlaceHolder phLicense;
        protected GridView gvWorkflows;
        protected PlaceHolder phOptional;
        protected CustomValidator cvCAML;

        /// <summary>
        /// Kept in ViewState so the dynamically loaded init control can be rebuilt on the next
        /// postback. A missing value reads as false, and only AddInitControl sets it, always to
        /// true.
        /// </summary>
        private bool AddInitAfterPostBack
        {
            get
            {
                if (ViewState["AddInitWorkflowControl"] == null)
                    return false;
                return bool.Parse(ViewState["AddInitWorkflowControl"].ToString());
            }
            set
            {
                ViewState["AddInitWorkflowControl"] = value;
            }
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            ddlLists.SelectedIndexChanged += ddlLists_SelectedIndexChanged;
            ddlWorkflows.SelectedIndexChanged += ddlWorkflows_SelectedIndexChanged;
            btnOK.Click += btnOK_Click;
            btnCancel.Click += btnCancel_Click;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The license check is given phLicense. A failed check hides the whole control, but
            // the binding below still runs.
            if (!LicensePageBase.CheckLicense(new LicensePageBase(), phLicense, true))
            {
                Visible = false; 
            }
            // On postback the dropdown contents come back from ViewState, but the dynamically
            // added init control does not. It is re-added here, before any change event can
            // replace it.
            if (!IsPostBack)
            {
                BindProperties();
                // OK is usable only when at least one workflow was bound for the first list.
                btnOK.Enabled = ddlWorkflows.Enabled;
            }
            else if (AddInitAfterPostBack)
                AddInitControl(ddlWorkflows.SelectedValue);
        }

        #region Binding

        /// <summary>
        /// Bind controls
        /// </summary>
        private void BindProperties()
        {
            // Each step needs the previous one: workflows need a selected list, and views, items
            // and the start options need a selected workflow.
            BindDdlLists();
            if (ddlLists.Enabled)
            {
                BindDdlWorkflows();
                if (ddlWorkflows.Enabled)
                {
                    BindRadioPanel();
                }
            }
        }

        /// <summary>
        /// Bind radio button
        /// </summary>
        private void BindRadioPanel()
        {
            // Every rebind resets the start option to all items, with the view, item and CAML
            // inputs disabled.
            pnlStartOption.Enabled = true;
            rbtnItem.Checked = false;
            rbtnListView.Checked = false;
            rbtnCAML.Checked = false;
            ddlItems.Enabled = false;
            ddlListView.Enabled = false;
            tbxCAML.Enabled = false;
            rbtnAll.Checked = true;
            BindDdlListView();
            BindDdlItems();
            tbxOptional.Enabled = true;
        }

        /// <summary>
        /// Binding ListView
        /// </summary>
        private void BindDdlListView()
        {
            ddlListView.Items.Clear();
            SPWeb web = SPContext.Current.Web;
            SPList list = web.Lists[new Guid(ddlLists.SelectedValue)];
            foreach (SPView view in list.Views)
            {
                if (!String.IsNullOrEmpty(view.Title))
                    ddlListView.Items.Add(new ListItem(view.Title, view.ID.ToString()));
            }
            // Looks up the association by its shown name. A match fills the text box with the
            // association data. No match sends the selected value to AddInitControl as a
            // subscription id.
            SPWorkflowAssociation asAssociation = list.WorkflowAssociations.GetAssociationByName(ddlWorkflows.SelectedItem.Text, CultureInfo.CurrentCulture);
            if (asAssociation != null)
            {
                tbxOptional.Text = asAssociation.AssociationData;
                ShowStandartControl();
            }
            else
                AddInitControl(ddlWorkflows.SelectedValue);
        }

        /// <summary>
        /// Binding dropdown list of workflows
        /// </summary>
        private void BindDdlWorkflows()
        {
            ddlWorkflows.Items.Clear();
            SPWeb web = SPContext.Current.Web;
            SPList list = web.Lists[new Guid(ddlLists.SelectedValue)];
            foreach (SPWorkflowAssociation workflow in list.WorkflowAssociations)
            {
                if (workflow.Enabled == true) 
                {
                    ddlWorkflows.Items.Add(new ListItem(workflow.Name, workflow.Id.ToString()));
                }
            }
            // Subscriptions are appended after the associations. So when any enabled association
            // exists, the first entry, which is the default selection, is an association.
            if (WorkflowFourUtility.CheckExistenceWorkflows(list))
            {
                ddlWorkflows.Items.AddRange(WorkflowFourUtility.GetSubscriptions(list)); 
            }
            ddlWorkflows.Enabled = ddlWorkflows.Items.Count != 0;
            if (ddlWorkflows.Enabled)
            {
                // SelectedItem is the first entry after the rebind. AddInitControl replaces any
                // existing init control, so this call and the later one from BindDdlListView leave
                // one control.
                SPWorkflowAssociation asAssociation = list.WorkflowAssociations.GetAssociationByName(ddlWorkflows.SelectedItem.Text, CultureInfo.CurrentCulture);
                if (asAssociation == null)
                    AddInitControl(ddlWorkflows.SelectedValue);
            }
        }

        /// <summary>
        /// Binding dropdown list of lists
        /// </summary>
        private void BindDdlLists()
        {
            SPWeb web = SPContext.Current.Web;

            // Only visible lists are offered, and only those with at least one association or for
            // which CheckExistenceWorkflows returns true.
            for (int i = 0; i < web.Lists.Count; i++)
            {
                if (!web.Lists[i].Hidden)
                {
                    if (web.Lists[i].WorkflowAssociations.Count > 0 || WorkflowFourUtility.CheckExistenceWorkflows(web.Lists[i]))
                    {
                        ddlLists.Items.Add(new ListItem(web.Lists[i].Title, web.Lists[i].ID.ToString()));
                    }
                }
            }

            // The dropdown is not cleared first because it is filled only once, from
            // BindProperties on the first request. The first entry is selected so the later binds
            // have a SelectedValue.
            if (ddlLists.Items.Count != 0)
                ddlLists.Items[0].Selected = true;

            ddlLists.Enabled = ddlLists.Items.Count != 0;
        }

        /// <summary>
        /// Binding dropdown list items
        /// </summary>
        private void BindDdlItems()
        {
            ddlItems.Items.Clear();
            SPWeb web = SPContext.Current.Web;
            SPList list = web.Lists[new Guid(ddlLists.SelectedValue)];
            SPView view = list.Views[new Guid(ddlListView.SelectedValue)];
            SPListItemCollection listItems;

            // Items come from the whole list through GetAllListItems, not from the selected view.
            listItems = ConfigListsHelper.GetAllListItems(list);

            foreach (SPListItem item in listItems)
            {
                // The value is the item's UniqueId, which btnOK_Click uses to find the item again.
                ddlItems.Items.Add(new ListItem(item.Name, item.UniqueId.ToString()));
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// Lists dropdown feed
        /// </summary>
        private void ddlLists_SelectedIndexChanged(object sender, EventArgs e)
        {
            BindDdlWorkflows();
            // When the newly chosen list offers no workflow, every start input is cleared and
            // disabled and OK is turned off.
            if (!ddlWorkflows.Enabled)
            {
                rbtnItem.Checked = false;
                rbtnListView.Checked = false;
                rbtnCAML.Checked = false;
                rbtnAll.Checked = false;
                pnlStartOption.Enabled = false;
                ddlListView.Items.Clear();
                ddlItems.Items.Clear();
                tbxCAML.Text = "";
                btnOK.Enabled = false;
                tbxOptional.Text = "";
                tbxOptional.Enabled = false;
                return;
            }
            BindRadioPanel();
            tbxOptional.Enabled = true;
            btnOK.Enabled = true;
        }

        /// <summary>
        /// Workflow dropdown feed
        /// </summary>
        private void ddlWorkflows_SelectedIndexChanged(object sender, EventArgs e)
        {
            ddlItems.Enabled = false;
            ddlListView.Enabled = false;
            tbxCAML.Enabled = false;
            // Only the input that belongs to the checked option is enabled again; the all-items
            // option needs none.
            if (rbtnCAML.Checked)
                tbxCAML.Enabled = true;
            else if (rbtnListView.Checked)
                ddlListView.Enabled = true;
            else if (rbtnItem.Checked)
                ddlItems.Enabled = true;

            SPWeb web = SPContext.Current.Web;
            SPList list = web.Lists[new Guid(ddlLists.SelectedValue)];
            // Uses the same lookup as BindDdlListView. A match shows the text box with the
            // association data; otherwise the init control for the subscription is shown.
            var workflowAssociation = list.WorkflowAssociations.GetAssociationByName(ddlWorkflows.SelectedItem.Text, CultureInfo.CurrentCulture);
            if (workflowAssociation != null)
            {
                tbxOptional.Text = workflowAssociation.AssociationData;
                ShowStandartControl();
            }
            else
                AddInitControl(ddlWorkflows.SelectedValue);
        }

        /// <summary>
        /// Event for button "Start"
        /// </summary>
        private void btnOK_Click(object sender, EventArgs e)
        {
            // Stays true unless the CAML text is rejected, the query throws, or the query finds no
            // items. Nothing is started while it is false.
            bool check = true;
            SPSite site = SPContext.Current.Site;
            SPWeb web = SPContext.Current.Web;
            SPList list = web.Lists[new Guid(ddlLists.SelectedValue)];
            SPWorkflowAssociation asAssociation = list.WorkflowAssociations.GetAssociationByName(ddlWorkflows.SelectedItem.Text, CultureInfo.CurrentCulture);
            // If no association has the selected name, the entry is a subscription and is started
            // through WorkflowFourUtility below.
            bool isFourWorkflow = (asAssociation == null);
            // Non-empty text replaces the association data on this association object, and that
            // data is what StartWorkflow receives below.
            if (!String.IsNullOrEmpty(tbxOptional.Text) && !isFourWorkflow)
            {
                asAssociation.AssociationData = tbxOptional.Text;
            }
            SPListItemCollection items = null;
            // With the single item option checked, items stays null and the item branch further
            // down is used.
            if (rbtnAll.Checked)
            {
                items = ConfigListsHelper.GetAllListItems(list);
            }
            else if (rbtnListView.Checked)
            {
                SPView view = list.Views[new Guid(ddlListView.SelectedValue)];
                SPQuery query = new SPQuery(view);
                // Recursive scope makes the view query include items inside folders.
                query.ViewAttributes += " Scope=\"Recursive\"";
                items = list.GetItems(query);
            }
            else if (rbtnCAML.Checked)
            {
                try
                {
                    // The text must contain both the opening and the closing Where tag, for
                    // example a Where element wrapping an Eq condition. Otherwise the validator is
                    // marked invalid and the text box stays editable.
                    if (!tbxCAML.Text.Contains("<Where>") || !tbxCAML.Text.Contains("</Where>"))
                    {
                        check = false;
                        cvCAML.IsValid = false;
                        tbxCAML.Enabled = true;
                    }
                    else
                    {
                        SPQuery query = null;
                        query = new SPQuery();
                        query.Query = tbxCAML.Text;
                        // Setting RowLimit to the largest uint value keeps the query from being
                        // capped at a smaller row count.
                        query.RowLimit = uint.MaxValue;
                        items = list.GetItems(query);
                        // A query with no matches starts nothing, but the validator is not marked
                        // invalid, so the page still redirects.
                        check = (items.Count > 0);
                    }
                }
                catch (System.Exception TextEx)
                {
                    // Writes the exception to the diagnostics log under the PriradorMonitor
                    // category. It also marks the validator invalid, so the page is shown again
                    // instead of redirecting.
                    SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory("PriradorMonitor", TraceSeverity.Unexpected, EventSeverity.Error), TraceSeverity.Unexpected, TextEx.ToString());
                    check = false;
                    cvCAML.IsValid = false;
                    tbxCAML.Enabled = true;
                }
            }
           
            int noWorkflows = 0;
            // One row per attempted start: item name, display form URL, workflow name, workflow
            // URL and the error text, which is empty on success.
            DataTable dt = new DataTable();
            dt.Columns.Add(new DataColumn("ItemName"));
            dt.Columns.Add(new DataColumn("ItemUrl"));
            dt.Columns.Add(new DataColumn("ParentWorkflowName"));
            dt.Columns.Add(new DataColumn("WorkflowUrl"));
            dt.Columns.Add(new DataColumn("Description"));
            string desc = null;
            if (check)
            {
                if (items != null)
                {

                    if (asAssociation != null)
                    {
                        foreach (SPListItem item in items)
                        {
                            SPListItem newItem = list.GetItemById(item.ID);
                            SPWorkflow objInstance = null;
                            try
                            {
                                // A failure on one item is logged, counted in noWorkflows and
                                // recorded in desc, and the loop goes on to the next item.
                                objInstance = site.WorkflowManager.StartWorkflow(newItem, asAssociation, asAssociation.AssociationData);
                                desc = "";
                            }
                            catch (System.Exception TextEx)
                            {
                                SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory("PriradorMonitor", TraceSeverity.Unexpected, EventSeverity.Error), TraceSeverity.Unexpected, TextEx.ToString());
                                desc = TextEx.ToString();
                                noWorkflows++;
                            }
                            // Appends the item ID to the display form URL, for example the form
                            // URL followed by ?ID=7.
                            string itemUrl = list.Forms[PAGETYPE.PAGE_DISPLAYFORM].Url + "?ID=" + newItem.ID;
                            string workflowUrl = null;
                            if (objInstance != null)
                            {
                                // Points at the association's status page for the new instance.
                                // When the start failed, the row gets the generic
                                // _layouts/15/Workflow.aspx page for the item instead.
                                workflowUrl = asAssociation.StatusUrl + "?List={" + list.ID + "}&WorkflowInstanceID={" + objInstance.InstanceId + "}";
                            }
                            else
                            {
                                workflowUrl = "_layouts/15/Workflow.aspx?ID=" + newItem.ID + "&List=" + list.ID;
                            }
                            dt.Rows.Add(item.Name, itemUrl, asAssociation.Name, workflowUrl, desc);
                        }
                    }
                    else
                    {
                        // Subscription path: RunWorkflow gets the whole collection, the
                        // subscription id from the dropdown, and the values from the init control
                        // that OnLoad re-added.
                        WorkflowFourUtility.RunWorkflow(items, ddlWorkflows.SelectedValue, FindControlInit().GetInputFields());
                    }

                    int validateItemCount = items.Count;
                }
                else if (rbtnItem.Checked)
                {
                    // Looks up the chosen item by its UniqueId among the full list's items,
                    // matching how BindDdlItems filled the dropdown.
                    SPListItem item = ConfigListsHelper.GetAllListItems(list)[new Guid(ddlItems.SelectedValue)];
                    SPWorkflow instanceId = null;
                    if (asAssociation != null)
                    {
                        try
                        {
                            instanceId = site.WorkflowManager.StartWorkflow(item, asAssociation, asAssociation.AssociationData);
                            desc = "";
                        }
                        catch (System.Exception TextEx)
                        {
                            SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory("PriradorMonitor", TraceSeverity.Unexpected, EventSeverity.Error), TraceSeverity.Unexpected, TextEx.ToString());
                            desc = TextEx.ToString();
                            noWorkflows++;
                        }
                        string itemUrl = list.Forms[PAGETYPE.PAGE_DISPLAYFORM].Url + "?ID=" + item.ID;
                        string workflowUrl = "";
                        if (instanceId != null)
                        {
                            workflowUrl = asAssociation.StatusUrl + "?List={" + list.ID + "}&WorkflowInstanceID={" + instanceId.InstanceId + "}";
                        }
                        dt.Rows.Add(item.Name, itemUrl, asAssociation.Name, workflowUrl, desc);
                    }
                    else
                    {
                        WorkflowFourUtility.RunWorkflow(item, ddlWorkflows.SelectedValue, FindControlInit().GetInputFields());
                    }
                }
            }
            // Every path except an invalid query ends here. UseSource prefers a Source query parameter over the given URL.
            if (!cvCAML.IsValid)
                return;
            Redirect();
        }

        /// <summary>
        /// Event for button "Cancel"
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            // Cancel starts nothing and goes back the same way OK does.
            Redirect();
        }

        /// <summary>
        /// Redirection on previous page
        /// </summary>
        private void Redirect()
        {
            SPUtility.Redirect(SPContext.Current.Web.Url + "/_layouts/15/Prirador.WorkflowMonitor/WorkflowMonitorSettings.aspx", SPRedirectFlags.UseSource, HttpContext.Current);
        }

        #endregion

        /// <summary>
        /// Hides the text box, drops any existing init control and adds a fresh one bound to the
        /// given subscription id. The ViewState flag is set only when no control was present yet,
        /// so OnLoad rebuilds the control on later postbacks.
        /// </summary>
        private void AddInitControl(string subscriptionId)
        {     
            tbxOptional.Visible = false;
            WorkflowInitDataControl control = FindControlInit();
            if (control != null)
                phOptional.Controls.Remove(control);
            else
                AddInitAfterPostBack = true;

            control = Page.LoadControl(@"/_controltemplates/15/Prirador.WorkflowMonitor/WorkflowInitDataControl.ascx") as WorkflowInitDataControl;
            // The fixed ID lets FindControlInit find the control, and lets its posted values and
            // ViewState map back to it after it is re-added.
            control.ID = "initDataControl";
            control.EnableViewState = true;
            control.Visible = true;
            control.SubscriptionId = subscriptionId;
            phOptional.Controls.Add(control);
        }

        private WorkflowInitDataControl FindControlInit()
        {
            return phOptional.FindControl("initDataControl") as WorkflowInitDataControl;
        }

        /// <summary>
        /// Shows the text box for list associations and hides any init control without removing it.
        /// A later switch to a subscription then replaces that control.
        /// </summary>
        private void ShowStandartControl()
        {
            tbxOptional.Visible = true;
            WorkflowInitDataControl control = FindControlInit();
            if(control != null)
                control.Visible = false;
        }
    }
}
