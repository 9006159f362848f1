/*
 * Shows a grid of workflow instances with a toolbar to start, restart, terminate and refresh them,
 * a status filter drop-down and labels with counts per status. OnLoad first checks the license and
 * then builds the toolbar in code on every request. The toolbar includes a WorkflowsSourceControl
 * that turns the chosen site and list into the WPConfig held in Config. The toolbar handlers, the
 * filter handler and BindGridView set Config and the IsRebind and ShowWorkflows flags before
 * calling DataBind on gvWorkflows, and then call gvUpdatePanel.Update. The sort state is kept in
 * view state across postbacks, and the grid's events add sort arrows, checkbox script and error
 * colouring.
 */
namespace Prirador.SharePoint.WorkflowMonitor
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Drawing;
    using System.Linq;
    using System.Web;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using System.Web.UI.WebControls.WebParts;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;
    using Microsoft.SharePoint.Security;
    using Microsoft.SharePoint.WebControls;
    using Prirador.SharePoint.WorkflowMonitor.GridViewHelper;

    /// <summary>
    /// User Control WorkflowList
    /// </summary>
    public class WorkflowList : UserControl
    {
        protected GridView gvWorkflows;
        protected PlaceHolder toolbarPlaceHolder;
        protected Label lblTotal;
        protected Label lblInProgress;
        protected Label lblErrorOccurred;
        protected Label lblCanceled;
        protected Label lblCompleted;
        protected Label lblFailedOnStart;
        /// <summary>
        /// The toolbar buttons, ddlFilter, lblStatus, wfSource and toolBar are replaced by new
        /// instances in CreateToolbar on every licensed load. The other fields are used as they
        /// were already assigned.
        /// </summary>
        protected ToolBarButton toolbuttonStarter;
        protected ToolBarButton toolbuttonTerminate;
        protected ToolBarButton toolbuttonRefresh;
        protected ToolBarButton toolbuttonSettings;
        protected ToolBarButton toolbuttonRestart;
        protected ObjectDataSource odsWorkflows;
        protected ToolBar toolBar;
        protected DropDownList ddlFilter;
        protected Label lblStatus;
        protected PlaceHolder phLicense;
        protected WorkflowsSourceControl wfSource;
        protected UpdatePanel gvUpdatePanel;
        protected PlaceHolder phStatistics;

        /// <summary>
        /// Indicates whether the grid must be rebound
        /// </summary>
        internal bool IsRebind = false;

        /// <summary>
        /// Indicates whether workflows are shown
        /// </summary>
        internal bool ShowWorkflows = true;

        /// <summary>
        /// Gets or sets the Source
        /// </summary>
        public string Source { get; set; }

        /// <summary>
        /// Gets or sets the webpart configuration
        /// </summary>
        public WPConfig Config { get; set; }
        /// <summary>
        /// No code here assigns these counts. SetWorkflowStatistics only copies them into the
        /// labels.
        /// </summary>
        internal int InProgressCount { get; set; }
        internal int ErrorOccuredCount { get; set; }
        internal int CompletedCount { get; set; }
        internal int FailedOnStartCount { get; set; }
        internal int CanceledCount { get; set; }
        internal int TotalWorkflowCount { get; set; }

        /// <summary>
        /// Gets or sets the gridview sort expression
        /// </summary>
        internal string GVSortExpression
        {
            get
            {
                // A missing key yields an empty string, so no header gets a sort arrow until
                // gvWorkflows_Sorted has stored an expression.
                return this.ViewState["SortExpression"] != null ? this.ViewState["SortExpression"] as string : "";
            }
            set
            {
                this.ViewState["SortExpression"] = value;
            }
        }

        /// <summary>
        /// Gets or sets the gridview sort direction
        /// </summary>
        internal string GVSortDirection
        {
            get
            {
                // Defaults to "ASC" before any sort has run.
                return this.ViewState["SortDirection"] != null ? this.ViewState["SortDirection"] as string : "ASC";
            }

            set
            {
                // Expects SortDirection.ToString() names. Exactly "Ascending" stores ASC, and any
                // other string, "Descending" included, stores DESC.
                if (value.Equals("Ascending"))
                {
                    this.ViewState["SortDirection"] = "ASC";
                    return;
                }

                this.ViewState["SortDirection"] = "DESC";
            }
        }

        internal string SelectedStatus
        {
            // Holds a WorkflowFilterStatus name as text, for example "All", which is the item
            // selected when the drop-down is created.
            get { return ddlFilter.SelectedValue; }
        }

        /// <summary>
        /// Gets the limit of incoming data
        /// </summary>
        internal int Limit
        {
            get
            {
                SPWeb thisWeb = SPContext.Current.Web;
                // This is a per-web override read from the web's property bag. The stored text
                // must parse as an int, or int.Parse throws FormatException. Without the key,
                // Constants.DefaultLimit is returned.
                if (thisWeb.Properties.ContainsKey("PriradorMonitorLimitWorkflow"))
                {
                    return int.Parse(thisWeb.Properties["PriradorMonitorLimitWorkflow"]);
                }

                return Constants.DefaultLimit;
            }
        }

        #region Init
        private void AddSubscription()
        {
            // Wired in OnInit so the handlers are attached before the grid raises row, bound and
            // sort events later in the request.
            gvWorkflows.DataBound += new EventHandler(gvWorkflows_DataBound);
            gvWorkflows.RowCreated += new GridViewRowEventHandler(gvWorkflows_RowCreated);
            gvWorkflows.Sorted += new EventHandler(gvWorkflows_Sorted);
            gvWorkflows.RowDataBound += new GridViewRowEventHandler(gvWorkflows_RowDataBound);
        }

        private void AddLocalization()
        {
        }

        protected override void OnInit(EventArgs e)
        {
            this.AddSubscription();
            this.AddLocalization();
        }
        #endregion

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Makes sure the child controls, such as phLicense, exist before the license check
            // writes into them.
            this.EnsureChildControls();
            // When the license check fails, the method returns before the toolbar, filter and
            // source control are created for this request.
            if (!LicensePageBase.CheckLicense(new LicensePageBase(), phLicense, true))
            {
                return;
            }

            DataWorker worker = new DataWorker(this);
            // Must run on postbacks too. The buttons and the drop-down are created dynamically, so
            // their Click and SelectedIndexChanged handlers only fire if the controls are rebuilt
            // with the same IDs before postback events are processed.
            CreateToolbar();
            if (!IsPostBack)
            { 
                // On the first GET the grid is flagged for binding but the workflows are hidden.
                ShowWorkflows = false; 
                IsRebind = true; // should be initialy after webpart loading
            }
        }

        #region toolbutton events
        private void toolbuttonRestart_Click(object sender, EventArgs e)
        {
            SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory("PriradorMonitor", TraceSeverity.High, EventSeverity.Error), TraceSeverity.High, "Restart button click");
            string webUrl = SPContext.Current.Site.Url;
            // The SPSite is opened from the URL inside the elevated delegate so that it carries
            // the elevated identity. DataKeys[i] lines up with Rows[i] because both describe the
            // rows of the current page.
            SPSecurity.RunWithElevatedPrivileges(delegate() 
            {
                
                using (SPSite site = new SPSite(webUrl))
                {
                    SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory("PriradorMonitor", TraceSeverity.High, EventSeverity.Error), TraceSeverity.High, "siteUrl: " + webUrl);

                    for (int i = 0; i < gvWorkflows.Rows.Count; i++)
                    {
                        if (gvWorkflows.Rows[i].RowType == DataControlRowType.DataRow)
                        {
                            CheckBox ch = gvWorkflows.Rows[i].FindControl("RowLevelCheckBox") as CheckBox;
                            if (ch.Checked)
                            {
                                // DataKeys value 1 is parsed as the web id, and value 0 is parsed
                                // as the second Guid passed to DataWorker.RestartWorkflows. Both
                                // must be Guid strings.
                                Guid gWebId = new Guid(gvWorkflows.DataKeys[i].Values[1].ToString());
                                SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory("PriradorMonitor", TraceSeverity.High, EventSeverity.Error), TraceSeverity.High, "gWebId: " + gWebId);
                                DataWorker.RestartWorkflows(site, gWebId, new Guid(gvWorkflows.DataKeys[i].Values[0] as string));
                                IsRebind = true;
                            }
                        }
                    }
                }
            });

            // Config is rebuilt from the source drop-downs so that the rebind reflects the current
            // site and list selection.
            Config = wfSource.GenerateSource();

            // The grid is rebound only if some row was checked. The panel is updated anyway,
            // because its UpdateMode is Conditional.
            if (IsRebind)
            {
                gvWorkflows.DataBind(); 
            }

            gvUpdatePanel.Update();
        }

        /// <summary>
        /// Follows the same flow as Restart but calls DataWorker.TerminateWorkflow. The client-side
        /// confirm set by SetTermitaneButtonStatus runs before this postback happens.
        /// </summary>
        private void toolbuttonTerminate_Click(object sender, EventArgs e)
        {
            string webUrl = SPContext.Current.Site.Url;
            // Elevate rights to terminate
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite site = new SPSite(webUrl))
                {
                    for (int i = 0; i < gvWorkflows.Rows.Count; i++)
                    {
                        CheckBox checkBox = gvWorkflows.Rows[i].FindControl("RowLevelCheckBox") as CheckBox;
                        if (checkBox.Checked)
                        {
                            Guid gWebId = new Guid(gvWorkflows.DataKeys[i].Values[1].ToString());
                            DataWorker.TerminateWorkflow(site, gWebId, new Guid(gvWorkflows.DataKeys[i].Values[0] as string));
                            IsRebind = true;
                        }
                    }
                }
            });

            Config = wfSource.GenerateSource();

            if (IsRebind)
            {
                gvWorkflows.DataBind();
            }

            gvUpdatePanel.Update();
        }
        
        private void toolbuttonRefresh_Click(object sender, EventArgs e)
        {
            // A refresh always rebinds, whatever rows are checked.
            IsRebind = true;
            Config = wfSource.GenerateSource();
            gvWorkflows.DataBind();
            gvUpdatePanel.Update();
        }
        #endregion

        #region gridview events
        private void gvWorkflows_RowCreated(object sender, GridViewRowEventArgs e)
        {
            // Runs each time header rows are created, including when the grid is rebuilt on a
            // postback. The arrow image is therefore added again every time instead of being kept
            // in view state.
            if (e.Row != null && e.Row.RowType == DataControlRowType.Header)
            {
                foreach (TableCell cell in e.Row.Cells)
                {
                    cell.Style.Add(HtmlTextWriterStyle.PaddingTop, "3");
                    if (cell.HasControls())
                    {
                        LinkButton button = cell.Controls[0] as LinkButton;
                        if (button != null)
                        {
                            button.Style.Add(HtmlTextWriterStyle.PaddingRight, "5");
                            // For example, with GVSortExpression "Created" and direction DESC, the
                            // header whose LinkButton has CommandArgument "Created" gets
                            // SORTDOWN.gif appended after the link.
                            if (this.GVSortExpression == button.CommandArgument)
                            {
                                System.Web.UI.WebControls.Image image = new System.Web.UI.WebControls.Image();
                                if (this.GVSortDirection == "ASC")
                                {
                                    image.ImageUrl = "/_layouts/15/images/Prirador.WorkflowMonitor/SORTUP.gif";
                                }
                                else
                                {
                                    image.ImageUrl = "/_layouts/15/images/Prirador.WorkflowMonitor/SORTDOWN.gif";
                                }
                                cell.Controls.Add(image);
                            }
                        }
                    }
                }
            }
        }

        private void gvWorkflows_DataBound(object sender, EventArgs e)
        {
            GridView view = sender as GridView;
            // An empty grid returns before HeaderRow is read.
            if (view.Rows.Count == 0)
            {
                return;
            }

            CheckBox headerCheckBox = gvWorkflows.HeaderRow.FindControl("HeaderLevelCheckBox") as CheckBox;
            headerCheckBox.Attributes["onclick"] = "ChangeAllCheckBoxStates(this.checked);";

            // Collects the checkbox ClientIDs with the header first, so the terminate confirm
            // script starts at index 1 to look only at the rows.
            List<string> checkBoxArray = new List<string>();
            checkBoxArray.Add("'" + headerCheckBox.ClientID + "'");
            foreach (GridViewRow row in view.Rows)
            {
                CheckBox rowLevelCheckBox = row.FindControl("RowLevelCheckBox") as CheckBox;
                rowLevelCheckBox.Attributes["onclick"] = "ChangeHeaderAsNeeded()";
                checkBoxArray.Add("'" + rowLevelCheckBox.ClientID + "'");
                

                // Set color for error occured field
                if (row.RowType == DataControlRowType.DataRow)
                {
                    // Cell 4 is expected to hold a HyperLink as its first control. Rows rewritten
                    // to "[Site Workflow]" text in gvWorkflows_RowDataBound have had their
                    // controls cleared by setting TableCell.Text, so this check skips them.
                    if (row.Cells[4].HasControls())
                    {
                        HyperLink field = row.Cells[4].Controls[0] as HyperLink;
                        if (field.Text.Equals("Error Occurred"))
                        {
                            field.ForeColor = Color.Red;
                        }
                    }
                }
                
            }
           
            // For example: var CheckBoxIDs = new Array('headerId','row1Id','row2Id');
            String arrayDeclaration = "var CheckBoxIDs =  new Array(" + String.Join(",", checkBoxArray.ToArray()) + ");";

            string script = @"<script type=""text/javascript"">
<!--
" + arrayDeclaration + @"
// -->
</script>";
            // The script is registered through ScriptManager so that it is also emitted on the
            // UpdatePanel's partial postbacks. The fixed key "checkboxScript" keeps it to one copy
            // per response.
            ScriptManager.RegisterStartupScript(Page, Page.GetType(), "checkboxScript", script, false);
        }

        private void ddlFilter_SelectedIndexChanged(object sender, EventArgs e)
        {
            IsRebind = false;
            // Points the data source's cache dependency at the base key with the filter value
            // appended, for example key + "InProgress", so each filter has its own dependency key.
            odsWorkflows.CacheKeyDependency = DataWorker.GenerateCacheKey() + ddlFilter.SelectedValue;
            gvWorkflows.DataBind();
            gvUpdatePanel.Update();
        }

        private void gvWorkflows_Sorted(object sender, EventArgs e)
        {
            GridView gridView = sender as GridView;
            this.GVSortExpression = gridView.SortExpression;
            // Passes the enum name, such as "Descending", which the GVSortDirection setter maps to
            // ASC or DESC.
            this.GVSortDirection = gridView.SortDirection.ToString();
        }
        #endregion

        /// <summary>
        /// Called by WorkflowsSourceControl's search button after it has set Config. Config must be
        /// non-null here because PageSize is read from it.
        /// </summary>
        internal void BindGridView()
        {
            phStatistics.Visible = true;
            ShowWorkflows = true;
            IsRebind = true;
            gvWorkflows.PageSize = Config.PageSize;
            gvWorkflows.DataBind();
            gvUpdatePanel.Update();
        }

        #region Helper
        private void gvWorkflows_RowDataBound(object sender, GridViewRowEventArgs e)
        {
            //replacements a site workflow value(when zero)
            if (e.Row.RowType == DataControlRowType.DataRow)
            {
                // DataItem is cast to DataRowView, so the grid's rows must come from a DataTable
                // or DataView that has an ItemId column.
                DataRow values = (e.Row.DataItem as DataRowView).Row;
                if (values["ItemId"].ToString().Equals("0"))
                {
                    // An ItemId of "0" replaces cells 3 and 4 with plain text, which removes any
                    // controls those cells held.
                    e.Row.Cells[3].Text = "[Site Workflow]";
                    e.Row.Cells[4].Text = "[Site Workflow]";
                }
            }
        }

        private void CreateToolbar()
        {
            // Each button is loaded from the same ToolBarButton template. Only the controls that
            // post back get fixed IDs, which keeps their client IDs and view state stable across
            // requests.
            toolbuttonStarter = this.Page.LoadControl("~/_controltemplates/15/ToolBarButton.ascx") as ToolBarButton;
            toolbuttonStarter.Text = "Start a New Workflow";
            toolbuttonStarter.ImageUrl = "/_layouts/15/images/Prirador.WorkflowMonitor/workflows.gif";

            // The Start and Settings buttons only navigate. They pass this.Source into the query
            // string as it stands.
            toolbuttonStarter.NavigateUrl =
                string.Format("{0}/_layouts/15/Prirador.WorkflowMonitor/WorkflowStarter.aspx?Source={1}", SPContext.Current.Web.Url, this.Source);

            toolbuttonRefresh = this.Page.LoadControl("~/_controltemplates/15/ToolBarButton.ascx") as ToolBarButton;
            toolbuttonRefresh.Text = "Refresh";
            toolbuttonRefresh.ImageUrl = "/_layouts/15/images/Prirador.WorkflowMonitor/REFRESH.gif";
            toolbuttonRefresh.Click += new EventHandler(toolbuttonRefresh_Click);

            toolbuttonTerminate = this.Page.LoadControl("~/_controltemplates/15/ToolBarButton.ascx") as ToolBarButton;
            toolbuttonTerminate.Text = "Terminate";
            toolbuttonTerminate.ID = "toolbuttonTerminate";
            toolbuttonTerminate.ImageUrl = "/_layouts/15/images/Prirador.WorkflowMonitor/DELETE.gif";
            toolbuttonTerminate.Click += new EventHandler(toolbuttonTerminate_Click);

            toolbuttonSettings = this.Page.LoadControl("~/_controltemplates/15/ToolBarButton.ascx") as ToolBarButton;
            toolbuttonSettings.Text = "Settings";

            toolbuttonSettings.NavigateUrl = string.Format("{0}/_layouts/15/Prirador.WorkflowMonitor/Settings.aspx?Source={1}", SPContext.Current.Web.Url, this.Source);

            toolbuttonRestart = this.Page.LoadControl("~/_controltemplates/15/ToolBarButton.ascx") as ToolBarButton;
            toolbuttonRestart.Text = "Restart";
            toolbuttonRestart.ID = "toolbuttonRestart";
            toolbuttonRestart.ImageUrl = "";
            toolbuttonRestart.Click += new EventHandler(toolbuttonRestart_Click);

            ddlFilter = new DropDownList();
            ddlFilter.Items.Add(new ListItem("All Running", WorkflowFilterStatus.AllRunning.ToString()));
            ddlFilter.Items.Add(new ListItem("All Completed", WorkflowFilterStatus.AllCompleted.ToString()));
            // "All" is selected when the drop-down is created. On a postback, the posted value
            // restores the user's choice.
            ddlFilter.Items.Add(new ListItem("All", WorkflowFilterStatus.All.ToString()) { Selected = true });
            ddlFilter.Items.Add(new ListItem("In Progress", WorkflowFilterStatus.InProgress.ToString()));
            ddlFilter.Items.Add(new ListItem("Error Occured", WorkflowFilterStatus.ErrorOccured.ToString()));
            ddlFilter.Items.Add(new ListItem("Canceled", WorkflowFilterStatus.Canceled.ToString()));
            ddlFilter.Items.Add(new ListItem("Completed", WorkflowFilterStatus.Completed.ToString()));
            ddlFilter.Items.Add(new ListItem("Failed on Start", WorkflowFilterStatus.FailedOnStart.ToString()));
            ddlFilter.AutoPostBack = true;
            ddlFilter.SelectedIndexChanged += new EventHandler(ddlFilter_SelectedIndexChanged);
            ddlFilter.ID = "ddlFilter";
            
            lblStatus = new Label();
            lblStatus.Text = "Status:";
            lblStatus.ID = "lblStatus";

            // The source control is added to the toolbar tree while the page is loading, so its
            // own OnInit and OnLoad catch up at that point. This is where it finds this control
            // and fills its drop-downs.
            wfSource = this.Page.LoadControl("~/_controltemplates/15/Prirador.WorkflowMonitor/WorkflowsSourceControl.ascx") as WorkflowsSourceControl;
            wfSource.ID = "wfSource";

            toolBar = this.Page.LoadControl("~/_controltemplates/15/ToolBar.ascx") as ToolBar;
            toolBar.ID = "toolBar";

            toolBar.Buttons.Controls.Add(wfSource);
            toolBar.Buttons.Controls.Add(toolbuttonStarter);
            toolBar.Buttons.Controls.Add(toolbuttonRestart);
            toolBar.Buttons.Controls.Add(toolbuttonRefresh);
            toolBar.Buttons.Controls.Add(toolbuttonTerminate);
            toolBar.Buttons.Controls.Add(toolbuttonSettings);

            toolBar.RightButtons.SeparatorHtml = "&nbsp;";
            toolBar.RightButtons.Controls.Add(lblStatus);
            toolBar.RightButtons.Controls.Add(ddlFilter);


            toolbarPlaceHolder.Controls.Add(toolBar);
            // With Conditional mode the panel only refreshes when Update is called, which is why
            // every handler ends with gvUpdatePanel.Update.
            this.gvUpdatePanel.UpdateMode = UpdatePanelUpdateMode.Conditional;
            this.odsWorkflows.CacheKeyDependency = DataWorker.GenerateCacheKey();
        }

        internal void SetWorkflowStatistics()
        {
            lblTotal.Text = this.TotalWorkflowCount.ToString();
            lblInProgress.Text = this.InProgressCount.ToString();
            lblErrorOccurred.Text = this.ErrorOccuredCount.ToString();
            // The error count is always shown in red, even when it is zero.
            lblErrorOccurred.ForeColor = Color.Red;
            lblCanceled.Text = this.CanceledCount.ToString();
            lblCompleted.Text = this.CompletedCount.ToString();
            lblFailedOnStart.Text = this.FailedOnStartCount.ToString();
        }

        internal void SetTermitaneButtonStatus(bool isOn)
        {
            if (isOn)
            {
                // Relies on CheckBoxIDs from gvWorkflows_DataBound. If no row checkbox is checked,
                // it alerts and returns false. Otherwise it returns the confirm result, so Cancel
                // stops the postback.
                this.toolbuttonTerminate.OnClientClick = @"
            var msg = 'Are you sure want to terminate selected workflows? This will delete any previously created tasks.';
            if (CheckBoxIDs != null) {
                        // check to see if all other checkboxes are checked
                        var isEmpty = true;
                        
                        for (var i = 1; i < CheckBoxIDs.length; i++) {
                            var cb = document.getElementById(CheckBoxIDs[i]);
                            if (cb.checked) {
                                isEmpty = false;
                                break;
                            }
                        }
                        if (isEmpty)
                        {
                            msg = 'No items selected.';
                            alert(msg);
                            return false ;
                        }
                    }
            return confirm(msg)";
            }
            else
            {
                // When off, every click is cancelled on the client before any postback is made.
                this.toolbuttonTerminate.OnClientClick = "return false;";
            }
        }

        internal void RefreshSource()
        {
            if (this.wfSource == null) return; // unlicensed: OnLoad made no source (and no toolbar) to refresh
            // Refresh rebuilds the drop-downs and sets this.Config, which the next line reads for
            // PageSize. ShowWorkflows is cleared before the rebind.
            this.wfSource.Refresh();
            this.gvWorkflows.PageSize = this.Config.PageSize;
            this.ShowWorkflows = false;
            this.gvWorkflows.DataBind();
        }
        #endregion
    }
}
