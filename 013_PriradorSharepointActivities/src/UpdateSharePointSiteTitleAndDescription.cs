/*
 * Changes the title and/or description of the SharePoint web at SiteUrl. Execute checks the
 * license and sets the base-class ExecutionContext for the duration of the call. It runs
 * ExecuteInternal with elevated privileges, then traces, logs and rethrows any exception.
 * ExecuteInternal opens the site collection through SetUserToken.OpenSiteAsUser and opens the web
 * at the path from CreateSharePointSite.GetServerRelativeUrl. It copies the non-empty inputs onto
 * that web and saves it.
 */
using ZaltaVex.Licensing.v3;
namespace Prirador.Sharepoint.Activities
{
    using System;
    using System.Diagnostics;
    using System.ComponentModel;
    using System.ComponentModel.Design;
    using System.Workflow.ComponentModel.Compiler;
    using System.Workflow.ComponentModel.Serialization;
    using System.Workflow.ComponentModel;
    using System.Workflow.ComponentModel.Design;
    using System.Workflow.Runtime;
    using System.Workflow.Activities;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.WorkflowActions;

    [LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public class UpdateSharePointSiteTitleAndDescription : Prirador.Sharepoint.Activities.BaseSharepointActivity
	{
		#region WorkflowContext Property
		/// <summary>
		/// Its Web is passed to OpenSiteAsUser along with the activity and the target URL.
		/// </summary>
		public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(WorkflowContext), typeof(UpdateSharePointSiteTitleAndDescription));

		[Description("Current SharePoint Site")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[ValidationOption(ValidationOption.Required)]
		public WorkflowContext __Context
		{
			get
			{
				return ((WorkflowContext)(base.GetValue(UpdateSharePointSiteTitleAndDescription.__ContextProperty)));
			}
			set
			{
				base.SetValue(UpdateSharePointSiteTitleAndDescription.__ContextProperty, value);
			}
		}
		#endregion

		#region NewTitle Property
		/// <summary>
		/// A null or empty NewTitle leaves the existing title unchanged.
		/// </summary>
		public static readonly DependencyProperty NewTitleProperty = DependencyProperty.Register("NewTitle", typeof(string), typeof(UpdateSharePointSiteTitleAndDescription));

		[Description("The new site title.")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[ValidationOption(ValidationOption.Required)]
		public string NewTitle
		{
			get
			{
				return ((string)(base.GetValue(UpdateSharePointSiteTitleAndDescription.NewTitleProperty)));
			}
			set
			{
				base.SetValue(UpdateSharePointSiteTitleAndDescription.NewTitleProperty, value);
			}
		}
		#endregion

		#region NewDescription Property
		/// <summary>
		/// A null or empty NewDescription leaves the existing description unchanged.
		/// </summary>
		public static readonly DependencyProperty NewDescriptionProperty = DependencyProperty.Register("NewDescription", typeof(string), typeof(UpdateSharePointSiteTitleAndDescription));

		[Description("The new site description.")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[ValidationOption(ValidationOption.Required)]
		public string NewDescription
		{
			get
			{
				return ((string)(base.GetValue(UpdateSharePointSiteTitleAndDescription.NewDescriptionProperty)));
			}
			set
			{
				base.SetValue(UpdateSharePointSiteTitleAndDescription.NewDescriptionProperty, value);
			}
		}
		#endregion

		#region SiteUrl Property
		/// <summary>
		/// Used twice: to open the site collection, and, after conversion by GetServerRelativeUrl,
		/// to choose the web inside it.
		/// </summary>
		public static readonly DependencyProperty SiteUrlProperty = DependencyProperty.Register("SiteUrl", typeof(string), typeof(UpdateSharePointSiteTitleAndDescription));

		[Description("Url of new site")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[ValidationOption(ValidationOption.Required)]
		public string SiteUrl
		{
			get
			{
				return ((string)(base.GetValue(UpdateSharePointSiteTitleAndDescription.SiteUrlProperty)));
			}
			set
			{
				base.SetValue(UpdateSharePointSiteTitleAndDescription.SiteUrlProperty, value);
			}
		}
		#endregion

		public UpdateSharePointSiteTitleAndDescription()
		{
			InitializeComponent();
		}

        /// <summary>
        /// A failed license check closes the activity without changing the site. Otherwise the
        /// status comes from the base class's Execute.
        /// </summary>
        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            VLicense l = new VLicense();
            if (!l.CheckLicense(this, executionContext, true))
            {
                return ActivityExecutionStatus.Closed;
            }
            try
            {
                ExecutionContext = executionContext;
                // The update runs under the application pool identity through
                // SPSecurity.RunWithElevatedPrivileges. ExecutionContext is cleared in finally
                // even if the update fails.
                SPSecurity.RunWithElevatedPrivileges(ExecuteInternal);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                LogException(ex);
                throw;
            }
            finally
            {
                ExecutionContext = null;
            }


            return base.Execute(executionContext);
        }

        private void ExecuteInternal()
        {
            string url = this.SiteUrl;
            // The using blocks dispose both the SPSite and the SPWeb, which SharePoint
            // object-model objects require once work with them is done.
            using (var siteCollection = SetUserToken.OpenSiteAsUser(__Context.Web, this, url))
            {
                var web = CreateSharePointSite.GetServerRelativeUrl(url);
                using (SPWeb elevatedWeb = siteCollection.OpenWeb(web))
                {
                    // Each field is set on its own. For example, NewTitle "Sales" with an empty
                    // NewDescription changes only the title.
                    if (!string.IsNullOrEmpty(this.NewTitle))
                        elevatedWeb.Title = this.NewTitle;
                    if (!string.IsNullOrEmpty(this.NewDescription))
                        elevatedWeb.Description = this.NewDescription;

                    // Update runs even when both inputs are empty, and it then saves the web
                    // without changes.
                    elevatedWeb.Update();
                }
            }
        }

        [DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "UpdateSharePointSiteTitleAndDescription";
        }
    }
}
