/*
 * Edits a web's workflow-monitor settings, which are kept as strings in the current SPWeb property
 * bag. A license check runs first and hides the whole control when it fails; otherwise the first,
 * non-postback load fills the form from the bag through BindProperties. The OK handler removes
 * each entry and writes it again. The workflow limit is always rewritten, each rule is saved as a
 * serialized AutoTerminateWebSettings when its check box is set, and report settings are saved as
 * a serialized ReportSettings. Both buttons end in Redirect, which follows a Source query value
 * only when IsLocalRedirectUrl accepts it and otherwise goes to the settings page.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Workflow;

namespace Prirador.SharePoint.WorkflowMonitor
{
    using System;
    using System.Web;
    using System.Web.UI.WebControls;

    using SPHelpers = Prirador.SharePoint.Helpers;

	/// <summary>
	/// Settings User Control
	/// </summary>
	public class SettingsControl : System.Web.UI.UserControl
	{
		#region Controls

		protected CheckBox cbInProgress;
		protected DropDownList ddlInProgress;
		protected TextBox txbInProgress;
		protected CheckBox cbErrorOccurred;
		protected DropDownList ddlErrorOccurred;
		protected TextBox txbErrorOccurred;
		protected Button btnOK;
		protected Button btnCancel;
		protected RequiredFieldValidator rqfvInProgress;
		protected RegularExpressionValidator revInProgress;
		protected RequiredFieldValidator rqfvErrorOccurred;
		protected RegularExpressionValidator revErrorOccurred;
		protected CheckBox cbAutoRestartTerminated;
		protected Literal ltIntervalHeader;
		protected Literal ltIntervalDescr;
		protected CheckBox cbReportEnable;
		protected Label lblInterval;
		protected Label lblStoreLast;
		protected Label lblStoreLastEnd;
		protected TextBox tbxInterval;
		protected DropDownList ddlInterval;
		protected TextBox tbxStoreLast;
		protected RequiredFieldValidator rqfvInterval;
		protected RegularExpressionValidator revInterval;
		protected RequiredFieldValidator rqfvStoreLast;
		protected RegularExpressionValidator revStoreLast;
		protected LinkButton lbtnReportList;
		protected TextBox txbLimit;

		#endregion


		#region Properties

		/// <summary>
		/// Gets Tool part ID
		/// </summary>
		public int Id
		{
			get
			{
				// Returns -1 when the ID query value is absent or empty; int.Parse throws
				// FormatException for non-numeric text such as "abc".
				return !string.IsNullOrEmpty(Request["ID"]) ? int.Parse(Request["ID"]) : -1;
			}
		}



		/// <summary>
		/// Gets or sets is Settings bonded
		/// </summary>
		private bool IsBound
		{
			// A missing ViewState entry reads as false; the stored bool goes through its string
			// form "True" or "False".
			get { return this.ViewState["EF_IsBound"] != null && bool.Parse(this.ViewState["EF_IsBound"].ToString()); }
			set { this.ViewState["EF_IsBound"] = value; }
		}


		#endregion


		#region Events Handling
		

		#region AddLocalization

		/// <summary>
		/// Add localization to GUI
		/// </summary>
		private void AddLocalization()
		{
			this.cbAutoRestartTerminated.Text = SPHelpers.ResourceHelper.GetLocalizedString("AutoRestartTerminated");
			this.cbInProgress.Text = SPHelpers.ResourceHelper.GetLocalizedString("cbInProgress");
			this.cbErrorOccurred.Text = SPHelpers.ResourceHelper.GetLocalizedString("cbErrorOccurred");
			this.ltIntervalDescr.Text = SPHelpers.ResourceHelper.GetLocalizedString("ltIntervalDescr");
			this.ltIntervalHeader.Text = SPHelpers.ResourceHelper.GetLocalizedString("ltIntervalHeader");
			this.cbReportEnable.Text = SPHelpers.ResourceHelper.GetLocalizedString("Enable");
			this.lblInterval.Text = SPHelpers.ResourceHelper.GetLocalizedString("lblInterval");
			this.lblStoreLast.Text = SPHelpers.ResourceHelper.GetLocalizedString("lblStoreLast");
			this.lblStoreLastEnd.Text = SPHelpers.ResourceHelper.GetLocalizedString("Days");
			// GetReportList must return a list for the current web, since its DefaultViewUrl
			// becomes the link's postback target.
			lbtnReportList.PostBackUrl = SPHelpers.WebHelper.GetReportList(SPContext.Current.Web).DefaultViewUrl;
			lbtnReportList.Text = SPHelpers.ResourceHelper.GetLocalizedString("ReportList");
		}

		#endregion


		#region AddSubscription

		/// <summary>
		/// Add button events. Call once on page init.
		/// </summary>
		private void AddSubscription()
		{
			// Called from OnInit on every request, because event subscriptions are not kept across
			// postbacks.
			this.btnOK.Click += new EventHandler(this.BtnOkClick);
			this.btnCancel.Click += new EventHandler(this.BtnCancelClick);
		}

		#endregion


		#region Page and Button Events
		
		/// <summary>
		/// Page Init
		/// </summary>
		/// <param name="e">EventArgs param</param>
		protected override void OnInit(EventArgs e)
		{
			this.AddLocalization();
			this.AddSubscription();
		}



		/// <summary>
		/// Page Load
		/// </summary>
		/// <param name="e">EventArgs param</param>
		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			var license = new VLicense();
			// When the license check fails the control is hidden and nothing is bound.
			if (!license.CheckLicense())
			{
				this.Visible = false;
				return;
			}
			this.Visible = true;

			// Binding only on the first request keeps the posted values; rebinding on a postback
			// would overwrite them before the click handler reads them.
			if (!this.IsPostBack)
			{
				this.BindProperties();
			}
		}

		#endregion



	#endregion


		#region Methods

		#region BindProperties

		/// <summary>
		/// Bind properties to GUI
		/// </summary>
		private void BindProperties()
		{
			SPWeb spWeb = SPContext.Current.Web;
			// The report inputs and their validators are enabled only when a report entry exists;
			// otherwise they keep the state declared in the markup.
			if (spWeb.Properties.ContainsKey("ReportIntervalKey"))
			{
				ReportSettings reportSettings = ReportSettings.CreateFromString(spWeb.Properties["ReportIntervalKey"]);
				this.cbReportEnable.Checked = true;
				tbxInterval.Text = reportSettings != null ? reportSettings.Interval.ToString() : string.Empty;
				tbxStoreLast.Text = reportSettings != null ? reportSettings.StoreLast.ToString() : string.Empty;
				ddlInterval.SelectedValue = reportSettings.IntervalType.ToString();
				tbxInterval.Enabled = true;
				tbxStoreLast.Enabled = true;
				ddlInterval.Enabled = true;
				rqfvInterval.Enabled = true;
				revInterval.Enabled = true;
				rqfvStoreLast.Enabled = true;
				revStoreLast.Enabled = true;
			}

			// The key is the status name, "InProgress", and the entry's presence alone checks the
			// box.
			if (spWeb.Properties[AutoTerminateWebSettings.KeyInProgress] != null)
			{
				this.cbInProgress.Checked = true;

				AutoTerminateWebSettings inProgressRuleSettings = AutoTerminateWebSettings.CreateFromString(
					spWeb.Properties[AutoTerminateWebSettings.KeyInProgress]);

				// One check box serves both rules; when both entries exist, the error-occurred
				// rule is read later and decides its state.
				cbAutoRestartTerminated.Checked = inProgressRuleSettings.AutoRestartTerminatedWorkflows;
				this.txbInProgress.Enabled = true;
				this.txbInProgress.Text = inProgressRuleSettings.Interval.ToString();
				this.ddlInProgress.Enabled = true;
				// SelectedValue must match a drop-down item value, here an IntervalTypeEnum member
				// name.
				this.ddlInProgress.SelectedValue = inProgressRuleSettings.IntervalType.ToString();
				this.revInProgress.Enabled = true;
				this.rqfvInProgress.Enabled = true;
			}

			if (spWeb.Properties[AutoTerminateWebSettings.KeyErrorOccurred] != null)
			{
				this.cbErrorOccurred.Checked = true;

				AutoTerminateWebSettings errorOccurredRuleSettings = AutoTerminateWebSettings.CreateFromString(
					spWeb.Properties[AutoTerminateWebSettings.KeyErrorOccurred]);

				cbAutoRestartTerminated.Checked = errorOccurredRuleSettings.AutoRestartTerminatedWorkflows;
				this.txbErrorOccurred.Enabled = true;
				this.txbErrorOccurred.Text = errorOccurredRuleSettings.Interval.ToString();
				this.ddlErrorOccurred.Enabled = true;
				this.ddlErrorOccurred.SelectedValue = errorOccurredRuleSettings.IntervalType.ToString();
				this.revErrorOccurred.Enabled = true;
				this.rqfvErrorOccurred.Enabled = true;
			}


			// Falls back to GridViewHelper.Constants.DefaultLimit when the web has no stored
			// limit.
			if (spWeb.Properties.ContainsKey("PriradorMonitorLimitWorkflow"))
			{
				txbLimit.Text = spWeb.Properties["PriradorMonitorLimitWorkflow"];
			}
			else
			{
				txbLimit.Text = GridViewHelper.Constants.DefaultLimit.ToString();
			}
		}

		#endregion

		#region OK/Cancel Clicks
		
		/// <summary>
		/// OK click
		/// </summary>
		/// <param name="sender">Sender object</param>
		/// <param name="e">EventArgs param</param>
		private void BtnOkClick(object sender, EventArgs e)
		{
			SPWeb web = SPContext.Current.Web;

			// Each entry is removed before it is written again, so an unchecked box leaves the web
			// without that rule.
			if (web.Properties.ContainsKey(AutoTerminateWebSettings.KeyInProgress))
			{
				WebSettingsManager.RemoveSettings(web, AutoTerminateWebSettings.KeyInProgress);
			}

			if (web.Properties.ContainsKey("PriradorMonitorLimitWorkflow"))
			{
				WebSettingsManager.RemoveSettings(web, "PriradorMonitorLimitWorkflow");
			}

			// The limit text is stored as typed, without parsing, on every save.
			WebSettingsManager.AddSettings(web, "PriradorMonitorLimitWorkflow", txbLimit.Text);

			if (cbInProgress.Checked)
			{
				// The rule records the site collection's server-relative URL, the web ID and the
				// chosen status; int.Parse throws if the interval text is not an integer. The same
				// auto-restart value goes into both rules.
				AutoTerminateWebSettings inProgressRuleSettings = new AutoTerminateWebSettings(
					web.Site.ServerRelativeUrl,
					web.ID, SPWorkflowStatus.InProgress,
					(IntervalTypeEnum)Enum.Parse(typeof(IntervalTypeEnum), ddlInProgress.SelectedItem.Value),
					int.Parse(this.txbInProgress.Text), cbAutoRestartTerminated.Checked);

				WebSettingsManager.AddSettings(
					web, AutoTerminateWebSettings.KeyInProgress, inProgressRuleSettings.ToString());
			}
			else
			{
				// When the box is unchecked, only the inputs are disabled and no entry is written.
				this.ddlInProgress.Enabled = false;
				this.txbInProgress.Enabled = false;
			}

			if (web.Properties.ContainsKey(AutoTerminateWebSettings.KeyErrorOccurred))
			{
				WebSettingsManager.RemoveSettings(web, AutoTerminateWebSettings.KeyErrorOccurred);
			}

			if (cbErrorOccurred.Checked)
			{
				AutoTerminateWebSettings errorOccurredRuleSettings = new AutoTerminateWebSettings(
					web.Site.ServerRelativeUrl,
					web.ID, SPWorkflowStatus.ErrorOccurred,
					(IntervalTypeEnum)Enum.Parse(typeof(IntervalTypeEnum), this.ddlErrorOccurred.SelectedValue),
					int.Parse(this.txbErrorOccurred.Text), this.cbAutoRestartTerminated.Checked);

				WebSettingsManager.AddSettings(
					web, AutoTerminateWebSettings.KeyErrorOccurred, errorOccurredRuleSettings.ToString());
			}
			else
			{
				this.ddlErrorOccurred.Enabled = false;
				this.txbErrorOccurred.Enabled = false;
			}

			if (web.Properties.ContainsKey("ReportIntervalKey"))
			{
				WebSettingsManager.RemoveSettings(web, "ReportIntervalKey");
			}
			if (cbReportEnable.Checked)
			{
				// Stores the interval with its unit plus the StoreLast day count; both text boxes
				// must hold integers or int.Parse throws.
				ReportSettings reportSettings = new ReportSettings(
					web.Site.ServerRelativeUrl,
					web.ID,
					(IntervalTypeEnum)Enum.Parse(typeof(IntervalTypeEnum), ddlInterval.SelectedValue),
					int.Parse(tbxInterval.Text), int.Parse(tbxStoreLast.Text));
				WebSettingsManager.AddSettings(web, "ReportIntervalKey", reportSettings.ToString());
			}

			// Rebinds from the freshly written bag before redirecting.
			this.BindProperties();
			this.Redirect();
		}



		/// <summary>
		/// Cancel click
		/// </summary>
		/// <param name="sender">Sender object</param>
		/// <param name="e">EventArgs param</param>
		private void BtnCancelClick(object sender, EventArgs e)
		{
			this.Redirect();
		}

		#endregion



		#region Redirect
		
		/// <summary>
		/// Redirect after clicks
		/// </summary>
		private void Redirect()
		{
			// Source is taken from the query string and URL-decoded once more; an empty or missing
			// value counts as no Source.
			string source = !string.IsNullOrEmpty(Request.QueryString["Source"])
				? HttpUtility.UrlDecode(Request.QueryString["Source"])
				: null;

			// Example: a Source of "//host/page" fails the local check, so the user lands on the
			// current web's WorkflowMonitorSettings layouts page. Passing true ends the response
			// after the redirect.
			if (!string.IsNullOrEmpty(source) && this.IsLocalRedirectUrl(source))
			{
				Response.Redirect(source, true);
			}
			else
			{
				Response.Redirect(SPContext.Current.Web.Url + "/_layouts/Prirador.WorkflowMonitor/WorkflowMonitorSettings.aspx", true);
			}
		}

		/// <summary>
		/// Checks that the url points to the current host
		/// </summary>
		/// <param name="url">Url to check</param>
		/// <returns>True if the url is relative or on the current host</returns>
		private bool IsLocalRedirectUrl(string url)
		{
			string trimmed = url.Trim();
			Uri target;
			// A string that TryCreate cannot parse is rejected.
			if (!Uri.TryCreate(trimmed, UriKind.RelativeOrAbsolute, out target))
			{
				return false;
			}

			// Relative forms that start with "//", "/\" or "\" are rejected because they can
			// resolve to another host.
			if (!target.IsAbsoluteUri)
			{
				return !trimmed.StartsWith("//") && !trimmed.StartsWith("/\\") && !trimmed.StartsWith("\\");
			}

			// An absolute URL passes only with an http or https scheme and an authority (host,
			// plus port when it is not the default) equal to the current request's, compared
			// case-insensitively. A javascript: URL therefore fails on its scheme.
			return (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps)
				&& string.Equals(target.Authority, Request.Url.Authority, StringComparison.OrdinalIgnoreCase);
		}

		#endregion


		#endregion


	}
}
