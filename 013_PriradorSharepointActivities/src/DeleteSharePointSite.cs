/*
 * Deletes a SharePoint subsite named by SiteUrl from a workflow. Execute checks the license,
 * stores the execution context for logging and runs DeleteSite with elevated privileges. It logs
 * and rethrows any exception and clears the context afterwards. DeleteSite opens the site
 * collection through SetUserToken.OpenSiteAsUser, opens the web at the server-relative form of the
 * URL and refuses to delete a root web.
 */
namespace Prirador.Sharepoint.Activities {
    using System;
    using System.ComponentModel;
    using System.ComponentModel.Design;
    using System.Diagnostics;
    using System.Workflow.ComponentModel;
    using System.Workflow.ComponentModel.Compiler;
    using System.Workflow.ComponentModel.Serialization;
    using System.Workflow.ComponentModel.Design;
    using System.Workflow.Runtime;
    using System.Workflow.Activities;
    using System.Workflow.Activities.Rules;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Utilities;
    using Microsoft.SharePoint.Workflow;
    using Microsoft.SharePoint.WorkflowActions;
    using System.Data;
    using System.Data.Sql;
    using System.Data.SqlClient;
    using Prirador.Sharepoint.Activities.Utils;
    using ZaltaVex.Licensing.v3;

    [System.ComponentModel.LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public class DeleteSharePointSite : BaseSharepointActivity {
        #region Dependency properties

        /// <summary>
        /// The __ Context property
        /// </summary>

        [Browsable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), Description("Current SharePoint Site"), ValidationOption(ValidationOption.Required)]
        public Microsoft.SharePoint.WorkflowActions.WorkflowContext __Context {
            get {
                return ((Microsoft.SharePoint.WorkflowActions.WorkflowContext)(base.GetValue(DeleteSharePointSite.__ContextProperty)));
            }
            set {
                base.SetValue(DeleteSharePointSite.__ContextProperty, value);
            }
        }
        /// <summary>
        /// Only __Context.Web is used, as the starting point for SetUserToken.OpenSiteAsUser.
        /// </summary>
        public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(DeleteSharePointSite));

        /// <summary>
        /// The SiteUrl dependency property.
        /// </summary>
        [Description("Url of the site"), Browsable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), ValidationOption(ValidationOption.Required)]
        public string SiteUrl {
            get {
                return ((string)(base.GetValue(DeleteSharePointSite.SiteUrlProperty)));
            }
            set {
                base.SetValue(DeleteSharePointSite.SiteUrlProperty, value);
            }
        }
        /// <summary>
        /// Registered without a default, so it is null unless bound; it must point at a subsite,
        /// not at a site collection root.
        /// </summary>
        public static readonly DependencyProperty SiteUrlProperty = DependencyProperty.Register("SiteUrl", typeof(System.String), typeof(DeleteSharePointSite));

        #endregion

        public DeleteSharePointSite() {
            InitializeComponent();
        }

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext) {
            VLicense license = new VLicense();
            // A failed license check closes the activity without deleting anything.
            if (!license.CheckLicense(this, executionContext, true)) {
                return ActivityExecutionStatus.Closed;
            }

            try {
                // Needed by LogComment inside DeleteSite; reset to null in the finally block
                // whether or not the delete succeeds.
                ExecutionContext = executionContext;
                SPSecurity.RunWithElevatedPrivileges(new SPSecurity.CodeToRunElevated(this.DeleteSite));
            }
            catch (Exception ex) {
                Trace.WriteLine(ex.ToString());
                LogException(ex);
                throw;
            }
            finally {
                ExecutionContext = null;
            }

            return base.Execute(executionContext);
        }

        private void DeleteSite() {
            string siteUrl = SiteUrl;
            using (SPSite site = SetUserToken.OpenSiteAsUser(__Context.Web, this, siteUrl)) {
                // Opening by the server-relative path selects the web at SiteUrl itself rather
                // than the site collection's root web.
                using (SPWeb web = site.OpenWeb(CreateSharePointSite.GetServerRelativeUrl(siteUrl))) {
                    // A root web cannot be removed this way; the ArgumentException names the
                    // SiteUrl property and is logged and rethrown by Execute.
                    if (web.IsRootWeb) {
                        throw new ArgumentException(string.Format("Cannot delete root web '{0}'", siteUrl), "SiteUrl");
                    }
                    web.Delete();
                    // Logged only after Delete returns, so this message confirms the removal.
                    LogComment(string.Format("SharePoint site '{0}' has been deleted", siteUrl));
                }
            }
        }

        [DebuggerNonUserCode]
        private void InitializeComponent() {
            this.Name = "DeleteSharePointSite";
        }
    }
}
