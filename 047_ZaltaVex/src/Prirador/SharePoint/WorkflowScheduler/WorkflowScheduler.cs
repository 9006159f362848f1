/*
 * Application page that lists the site collection's workflow schedules in a checkbox table and
 * lets users create, run, enable, disable or delete them. OnLoad checks the license, builds the
 * toolbar and binds the table. Each toolbar click handler then reads the checked rows through
 * GetSelectedIds, changes the schedules through the ScheduleRepository for the current site, and
 * rebinds. The checkboxs list is the shared state: index 0 is the header checkbox and every later
 * entry carries a schedule ItemId in its control ID. OnPreRender turns that list into a
 * client-side ID array and the delete confirmation script.
 */
namespace Prirador.SharePoint.WorkflowScheduler
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Diagnostics.CodeAnalysis;
	using System.Linq;
	using System.Web.UI;
	using System.Web.UI.WebControls;
	using System.Web;
	using System.Drawing;
	using Microsoft.SharePoint;
	using Microsoft.SharePoint.Administration;
	using Microsoft.SharePoint.WebControls;
	using Microsoft.SharePoint.Utilities;
	using Helpers;
	using Prirador.SharePoint.WorkflowScheduler.Model;
	using Prirador.SharePoint.WorkflowScheduler.Schedules.Base;
	using System.Security.Principal;
	using Microsoft.SharePoint.Workflow;

	public class WorkflowScheduler : LicensePageBase
	{
		/// <summary>
		/// Filled by BindSchedules: element 0 is the header checkbox "hcb", and each further
		/// element is "cb" plus a schedule ItemId. GetSelectedIds, RunButton_Click and OnPreRender
		/// all depend on this layout.
		/// </summary>
		private List<CheckBox> checkboxs = new List<CheckBox>();
		protected Panel pnlToolbar;
		protected Panel pnlSchedule;
		protected PlaceHolder phInnerControl1;
		protected Literal checkBoxIDsArray;
		protected ToolBarButton toolbuttonDelete;
		private const string uri_ToolBarButton = "~/_controltemplates/15/ToolBarButton.ascx";
		private const string uri_ToolBar = "~/_controltemplates/15/ToolBar.ascx";
		private const string FormView_DisplayUri = "~/_layouts/15/Prirador.SharePoint.WorkflowScheduler/NewSchedule.aspx?Id={0}";

		/// <summary>
		/// Set only after the license check in OnLoad passes; OnPreRender does nothing while it is
		/// false.
		/// </summary>
		private bool isLoaded;
		private ScheduleRepository _SchedulerList;

		internal bool IsLicensed
		{
			get
			{
				return isLoaded;
			}
			set
			{
				isLoaded = value;
			}
		}

		internal Guid SiteId
		{
			get
			{
				return Microsoft.SharePoint.SPContext.Current.Site.ID;
			}
		}

		/// <summary>
		/// Created on first use and then reused for the rest of the request, bound to the current
		/// context's site.
		/// </summary>
		internal ScheduleRepository Service
		{
			get
			{
				if (_SchedulerList == null)
				{
					_SchedulerList = new ScheduleRepository(Microsoft.SharePoint.SPContext.Current.Site);
				}
				return this._SchedulerList;
			}
		}

		private void RefreshButton_Click( object sender,  EventArgs e)
		{
		}

		private void RunButton_Click( object sender,  EventArgs e)
		{
			// The count includes the header checkbox, so 1 means the table has no schedule rows
			// and nothing is run. 2 or more means at least one row exists, regardless of which
			// rows are checked.
			int total = checkboxs.Count;
			if (total > 1)
			{
				RunWithLongOperation();
			}
			BindSchedules();
		}

		private void DeleteButton_Click( object sender,  EventArgs e)
		{
			IEnumerable<int> selected = GetSelectedIds();
			foreach (var id in selected)
			{
				Service.DeleteSchedule(id);
			}
			BindSchedules();
		}

		/// <summary>
		/// Each checked schedule is loaded, its IsEnabled flag cleared and saved back;
		/// EnableButton_Click does the same with true.
		/// </summary>
		private void DisableButton_Click( object sender,  EventArgs e)
		{
			IEnumerable<int> selected = GetSelectedIds();
			WorkflowSchedule item;
			foreach (var id in selected)
			{
				item = Service.GetSchedule(id);
				item.IsEnabled = false;
				Service.SaveSchedule(item);
			}
			BindSchedules();
		}

		private void EnableButton_Click( object sender,  EventArgs e)
		{
			IEnumerable<int> selected = GetSelectedIds();
			WorkflowSchedule item;
			foreach (var id in selected)
			{
				item = Service.GetSchedule(id);
				item.IsEnabled = true;
				Service.SaveSchedule(item);
			}
			BindSchedules();
		}

		/// <summary>
		/// Toolbar and table are rebuilt on every request, postbacks included. The dynamic buttons
		/// and checkboxes therefore exist with the same IDs when ASP.NET restores their posted
		/// state and raises their click events after Load.
		/// </summary>
		protected override void OnLoad( EventArgs e)
		{
			if (CheckLicense(phInnerControl1))
			{
				CreateToolBar();
				BindSchedules();
				isLoaded = true;
			}
		}

		/// <summary>
		/// Runs each checked schedule at once through the job from CreateSchedule, calling Run
		/// instead of the RunIfDue used by the timer job; a failing schedule is logged and the loop
		/// moves on.
		/// </summary>
		private void RunSelectedSchedules()
		{
			IEnumerable<int> selected = GetSelectedIds();
			WorkflowSchedule item;
			TimerJobBase actions;
			foreach (var id in selected)
			{
				try
				{
					item = Service.GetSchedule(id);
					actions = item.CreateSchedule();
					actions.Run(Microsoft.SharePoint.SPContext.Current.Site.ID);
				}
				catch (Exception ex)
				{
					LogHelper.LogException(ex);
				}
			}
		}

		/// <summary>
		/// Skips the header checkbox and strips the two-character "cb" prefix, so "cb42" yields 42.
		/// The query is lazy, so Checked is read when the caller enumerates it.
		/// </summary>
		private IEnumerable<int> GetSelectedIds()
		{
			return
				from item in checkboxs.Skip(1)
				where item.Checked
				select int.Parse(item.ID.Substring(2));
		}

		private void RunWithLongOperation()
		{
			// The referrer is the address End sends the browser to once the selected schedules
			// have run.
			string ReturnURL = Page.Request.UrlReferrer.ToString();
			Microsoft.SharePoint.SPLongOperation op = new Microsoft.SharePoint.SPLongOperation(this.Page);
			op.LeadingHTML = "Long running operation is being performed";
			op.TrailingHTML = "Please wait while your request is being performed. This can take a couple of seconds.";
			op.Begin();
			try
			{
				RunSelectedSchedules();
				// End redirects and ends the request; the resulting abort is swallowed below,
				// while any other exception goes to the SharePoint error page.
				op.End(ReturnURL);
			}
			//Catch the thread abort exception that we get when using LongOperation
			catch (System.Threading.ThreadAbortException)
			{
			}
			catch (Exception ex)
			{
				Microsoft.SharePoint.Utilities.SPUtility.TransferToErrorPage(ex.ToString());
			}
		}

		private void CreateToolBar()
		{
			ControlCollection controls = pnlToolbar.Controls;
			controls.Clear();
			ToolBar tb = this.Page.LoadControl(uri_ToolBar) as ToolBar;
			//Create A New Buttons
			ToolBarButton createButton = this.Page.LoadControl(uri_ToolBarButton) as ToolBarButton;
			createButton.Text = ResourceHelper.GetLocalizedString("CreateButton");
			createButton.NavigateUrl = "NewSchedule.aspx";
			tb.Buttons.Controls.Add(createButton);
			//Refresh Button
			ToolBarButton refreshButton = this.Page.LoadControl(uri_ToolBarButton) as ToolBarButton;
			refreshButton.Text = ResourceHelper.GetLocalizedString("RefreshButton");
			// Fixed IDs let a posted-back click find the same button when the toolbar is rebuilt
			// on the next request.
			refreshButton.ID = "tbRefresh";
			refreshButton.Click += this.RefreshButton_Click;
			tb.Buttons.Controls.Add(refreshButton);

			//Process Button
			ToolBarButton runButton = this.Page.LoadControl(uri_ToolBarButton) as ToolBarButton;
			runButton.Text = ResourceHelper.GetLocalizedString("RunButton");
			runButton.Text += SPDiagnosticsService.Local != null ? "!" : "?";
			runButton.ID = "tbRun";
			runButton.Click += RunButton_Click;
			tb.Buttons.Controls.Add(runButton);

			//Enable Button
			ToolBarButton enableButton = this.Page.LoadControl(uri_ToolBarButton) as ToolBarButton;
			enableButton.Text = ResourceHelper.GetLocalizedString("EnableButton");
			enableButton.ID = "tbEnable";
			enableButton.Click += EnableButton_Click;
			tb.Buttons.Controls.Add(enableButton);

			//Disable Button
			ToolBarButton disableButton = this.Page.LoadControl(uri_ToolBarButton) as ToolBarButton;
			disableButton.Text = ResourceHelper.GetLocalizedString("DisableButton");
			disableButton.ID = "tbDisable";
			disableButton.Click += DisableButton_Click;
			tb.Buttons.Controls.Add(disableButton);

			//Delete Button
			toolbuttonDelete = this.Page.LoadControl(uri_ToolBarButton) as ToolBarButton;
			toolbuttonDelete.Text = ResourceHelper.GetLocalizedString("DeleteButton");
			toolbuttonDelete.ID = "tbDelete";
			toolbuttonDelete.Click += this.DeleteButton_Click;
			tb.Buttons.Controls.Add(toolbuttonDelete);

			pnlToolbar.Controls.Add(tb);
		}

		private void BindSchedules()
		{
			ControlCollection controls = pnlSchedule.Controls;
			// Clears both the rendered table and the checkbox list, so calling this again after a
			// change leaves no stale rows or IDs.
			controls.Clear();

			List<CheckBox> cbs = checkboxs;
			cbs.Clear();
			checkBoxIDsArray.Text = string.Empty;

			//创建表格用于显示信息
			Table dataTable = new Table();
			dataTable.GridLines = System.Web.UI.WebControls.GridLines.None;
			dataTable.Width = Unit.Percentage(100);
			dataTable.CellPadding = 0;
			dataTable.CellSpacing = 0;
			//头
			TableHeaderRow headerRow = new TableHeaderRow();
			headerRow.CssClass = "ms-vh2";
			headerRow.ForeColor = Color.Gray;
			headerRow.HorizontalAlign = System.Web.UI.WebControls.HorizontalAlign.Left;
			//全选框
			TableCell cb = new TableCell();
			// The header checkbox is added first, so it always sits at index 0 of checkboxs.
			CheckBox cb_ = new CheckBox();
			cb_.ID = "hcb";
			checkboxs.Add(cb_);
			cb.Controls.Add(cb_);
			headerRow.Cells.Add(cb);
			//列头
			List<string> headers = new List<string> { Helpers.ResourceHelper.GetLocalizedString("WorkflowScheduler_Name"),
				Helpers.ResourceHelper.GetLocalizedString("WorkflowScheduler_Workflow"),
				Helpers.ResourceHelper.GetLocalizedString("WorkflowScheduler_List"),
				Helpers.ResourceHelper.GetLocalizedString("WorkflowScheduler_Item"),
				Helpers.ResourceHelper.GetLocalizedString("WorkflowScheduler_Status"),
				Helpers.ResourceHelper.GetLocalizedString("WorkflowScheduler_NextRuntime"),
				Helpers.ResourceHelper.GetLocalizedString("WorkflowScheduler_Triggers"),
				Helpers.ResourceHelper.GetLocalizedString("WorkflowScheduler_LastRuntime"),
				Helpers.ResourceHelper.GetLocalizedString("WorkflowScheduler_LastResolved")
				};
			// Nine header cells follow the checkbox cell; each data row below creates one cell per
			// header, addressed as cells[0] to cells[8].
			foreach (string header in headers)
			{
				headerRow.Cells.Add(new TableCell { Text = header });
			}

			dataTable.Rows.Add(headerRow);

			List<WorkflowSchedule> schs = null;
			ScheduleRepository ss = new ScheduleRepository(Microsoft.SharePoint.SPContext.Current.Site);
			schs = ss.GetSchedules();

			//填充列表
			foreach (WorkflowSchedule sch in schs)
			{
				TableRow dataRow = new TableRow();
				dataRow.CssClass = "ms-vb2";
				dataRow.Font.Size = FontUnit.Point(8);
				dataRow.BackColor = System.Drawing.ColorTranslator.FromHtml("#f9f9f9");
				cb = new TableCell();
				cb_ = new CheckBox();
				// The checkbox ID embeds the schedule ItemId, which GetSelectedIds parses back
				// out.
				cb_.ID = "cb" + sch.ItemId;
				checkboxs.Add(cb_);
				cb.Controls.Add(cb_);
				dataRow.Cells.Add(cb);

				List<TableCell> cells = new List<TableCell>();
				for (int i = 0; i < headers.Count; i++)
				{
					var c = new TableCell();
					dataRow.Cells.Add(c);
					cells.Add(c);
				}
				HyperLink actionLink = new HyperLink();
				actionLink.Text = SPHttpUtility.HtmlEncode(sch.ScheduleName);
				actionLink.NavigateUrl = string.Format(FormView_DisplayUri, sch.ItemId);
				cells[0].Controls.Add(actionLink);

				cells[1].Text = SPHttpUtility.HtmlEncode(sch.WorkflowName);

				HyperLink linkForList = new HyperLink();
				// The schedule's web is opened by WebId and disposed once the list column is
				// filled.
				using (SPWeb spweb = SPContext.Current.Site.AllWebs[sch.WebId])
				{
					// A workflow source of None links to the schedule's list and its default view;
					// any other source links to the web itself.
					if (sch.GetWorkflowSource() == Schedules.Enums.ScheduleOptions.None)
					{
						SPList sl = spweb.Lists[sch.ListId];
						linkForList.Text = SPHttpUtility.HtmlEncode(sl.Title);
						linkForList.NavigateUrl = sl.DefaultViewUrl;
					}
					else
					{
						linkForList.Text = SPHttpUtility.HtmlEncode(spweb.Title);
						linkForList.NavigateUrl = spweb.Url;
					}

					cells[2].Controls.Add(linkForList);
				}

				// The item type's enum name doubles as the resource key for its localized label.
				cells[3].Text = ResourceHelper.GetLocalizedString(sch.GetItemsType().ToString());

				string onoffstyle = "<span style='color:{0}'>{1}</span>";

				if (sch.IsEnabled)
				{
					cells[4].Text = string.Format(onoffstyle, "Green", ResourceHelper.GetLocalizedString("WorkflowScheduler_Enable"));
				}
				else
				{
					cells[4].Text = string.Format(onoffstyle, "Red", ResourceHelper.GetLocalizedString("WorkflowScheduler_Disable"));
				}

				// The next run column shows StartDate, left empty for disabled schedules and for a
				// default DateTime.
				DateTime nextRuntime = sch.StartDate;

				if (sch.IsEnabled)
				{
					cells[5].Text = nextRuntime == default(DateTime) ? string.Empty : nextRuntime.ToString();
				}

				cells[6].Text = sch.Timer.TimerType.ToString();
				// An EndDate equal to default(DateTime) is shown as the localized Never text
				// instead of a date.
				cells[7].Text = (sch.EndDate == default(DateTime)) ? ResourceHelper.GetLocalizedString("WorkflowScheduler_Never") : sch.EndDate.ToString();
				cells[8].Text = SPHttpUtility.HtmlEncode(sch.RecurrenceRule);

				dataTable.Rows.Add(dataRow);
			}

			pnlSchedule.Controls.Add(dataTable);
		}

		/// <summary>
		/// Builds the client click script for the delete button. With isOn true, the script loops
		/// from index 1 to skip the header and alerts and cancels when no row checkbox is checked.
		/// Otherwise it returns the user's answer to a confirm dialog, and with isOn false it
		/// always cancels the click.
		/// </summary>
		protected string SetDeleteButtonStatus( bool isOn)
		{
			if (isOn)
			{
				return @"
            var msg = '" + ResourceHelper.GetLocalizedString("DeleteConfirmMsg") + @"';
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
                            msg = '" + ResourceHelper.GetLocalizedString("DeleteEmptyAlertMsg") + @"';
                            alert(msg);
                            return false ;
                        }
                    }
            return confirm(msg)";
			}
			else
			{
				return "return false;";
			}
		}

		protected override void OnPreRender( EventArgs e)
		{
			if (false == isLoaded)
			{
				return;
			}

			// More than one checkbox means at least one schedule row exists; with none, the delete
			// button gets a script that always returns false.
			bool enableDeletePrompt = checkboxs.Count > 1;
			if (enableDeletePrompt)
			{
				List<string> allCheckBoxIDArray = new List<string>();
				// ClientID is read here in PreRender, after the checkboxes are in the control
				// tree, so the IDs match what the browser receives; the array order mirrors
				// checkboxs, header first.
				allCheckBoxIDArray.Add("'" + checkboxs[0].ClientID + "'");
				checkboxs[0].Attributes["onclick"] = "ChangeAllCheckBoxStates(this.checked);";
				// start at one because [0] is the "all" checkbox
				for (int i = 1; i < checkboxs.Count; i++)
				{
					checkboxs[i].Attributes["onclick"] = "ChangeHeaderAsNeeded()";
					allCheckBoxIDArray.Add("'" + checkboxs[i].ClientID + "'");
				}
				var script = "" + "var CheckBoxIDs =  new Array(" + string.Join(",", allCheckBoxIDArray.ToArray()) + ");";
				checkBoxIDsArray.Text = @"<script type=""text/javascript"">
<!--
" + script + @"
// -->
</script>";
			}
			toolbuttonDelete.OnClientClick += SetDeleteButtonStatus(enableDeletePrompt);

			base.OnPreRender(e);
		}

		#region
		/// <summary>
		/// Gets the folder breadcrumbs.
		/// </summary>
		public string GetFolderBreadcrumbsHtml()
		{
			// Any failure, such as opening the site, yields an empty string instead of breaking
			// the page.
			try
			{
				using (var site = new SPSite(SPContext.Current.Web.Url))
				{
					using (SPWeb web = site.OpenWeb())
					{
						SPWeb currentWeb = web;
						var breadcrumbItems = new List<string>();

						// Only the current web is added, so Reverse leaves the single entry
						// unchanged and the result is just that entry's HTML.
						AddWebToBreadcrumbs(breadcrumbItems, currentWeb.Url, currentWeb.Title);

						breadcrumbItems.Reverse();

						return string.Join(Environment.NewLine, breadcrumbItems.ToArray());
					}
				}
			}
			catch
			{
				return "";
			}
		}

		private static void AddWebToBreadcrumbs( List<string> breadCrumbs,  string url,  string title)
		{
			// Both URL and title are HTML-encoded before going into the link markup, which ends
			// with a ">" separator span.
			breadCrumbs.Add(string.Format(@"<span><a class=""ms-sitemapdirectional"" href=""{0}"">{1}</a></span><span> &gt; </span>", SPHttpUtility.HtmlEncode(url), SPHttpUtility.HtmlEncode(title)));
		}
		#endregion
	}
}
