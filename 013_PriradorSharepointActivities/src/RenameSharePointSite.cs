 /*
  * Workflow activity that changes the Name of an existing SharePoint web identified by URL.
  * Execute checks the license, keeps the execution context in a field, and runs DoWork elevated.
  * Any failure is traced, logged and rethrown, and the context is cleared in every case. DoWork
  * opens the site for SiteUrl through SetUserToken.OpenSiteAsUser, opens the web at the
  * server-relative form of that URL, sets its Name and saves it.
  */
 using System.ComponentModel;
using System;
using System.ComponentModel.Design;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel.Serialization;
using System.Diagnostics;
using System.Workflow.Runtime;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WorkflowActions;
using System.Security;
using Prirador.Sharepoint.Activities.Utils;
using Prirador.Sharepoint.Activities.Net.SharePoint;


namespace Prirador.Sharepoint.Activities
{
    [LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public class RenameSharePointSite : BaseSharepointActivity
    {
        #region DependencyPropeties
        /// <summary>
        /// Its Web is passed to SetUserToken.OpenSiteAsUser as the starting web for opening the
        /// target site.
        /// </summary>
        public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(RenameSharePointSite));
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Current SharePoint Site")]
        [ValidationOption(ValidationOption.Required)]
        public Microsoft.SharePoint.WorkflowActions.WorkflowContext __Context
        {
            get
            {
                return ((Microsoft.SharePoint.WorkflowActions.WorkflowContext)(base.GetValue(RenameSharePointSite.__ContextProperty)));
            }
            set
            {
                base.SetValue(RenameSharePointSite.__ContextProperty, value);
            }
        }

        /// <summary>
        /// Written to SPWeb.Name, not to the web's Title.
        /// </summary>
        public static readonly DependencyProperty NewSiteNameProperty = DependencyProperty.Register("NewSiteName", typeof(string), typeof(RenameSharePointSite));
        [Description("The new site name.")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
        public string NewSiteName
        {
            get
            {
                return ((string)(base.GetValue(RenameSharePointSite.NewSiteNameProperty)));
            }
            set
            {
                base.SetValue(RenameSharePointSite.NewSiteNameProperty, value);
            }
        }

        /// <summary>
        /// URL of the web to rename. It is used both to open the site and, in server-relative form,
        /// to choose the web inside it.
        /// </summary>
        public static readonly DependencyProperty SiteUrlProperty = DependencyProperty.Register("SiteUrl", typeof(string), typeof(RenameSharePointSite));

        [Description("Url of new site")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
        public string SiteUrl
        {
            get
            {
                return ((string)(base.GetValue(RenameSharePointSite.SiteUrlProperty)));
            }
            set
            {
                base.SetValue(RenameSharePointSite.SiteUrlProperty, value);
            }
        }

#endregion



        public RenameSharePointSite()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Returns Closed without changing anything when the license check fails; otherwise the
        /// result comes from the base Execute after the rename.
        /// </summary>
        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            VLicense vlicense = new VLicense();
            if (!vlicense.CheckLicense(this, executionContext, true))
            {
                return ActivityExecutionStatus.Closed;
            }
            try
            {
                this.ExecutionContext = executionContext;
                // DoWork runs under the application pool identity, while the site is still opened
                // through SetUserToken.OpenSiteAsUser.
                Microsoft.SharePoint.SPSecurity.RunWithElevatedPrivileges(DoWork);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.ToString());
                base.LogException(ex);
                // The rethrow makes the activity fail instead of continuing; the stored context is
                // still cleared in finally.
                throw;
            }
            finally
            {
                this.ExecutionContext = null;
            }
            return base.Execute(executionContext);
        }


        private void DoWork()
        {
            // Both properties are read once into locals before the site is opened.
            var url = SiteUrl;
            var newName = NewSiteName;
            using (var site = SetUserToken.OpenSiteAsUser(__Context.Web, this, url))
            {
                // OpenWeb takes the server-relative URL derived from SiteUrl, so the web at that
                // address is renamed rather than the site's root web.
                using (var web = site.OpenWeb(CreateSharePointSite.GetServerRelativeUrl(url)))
                {
                    web.Name = newName;
                    // Update saves the change; without it, the new Name would be lost when the web
                    // is disposed.
                    web.Update();
                }
            }
        }

        [DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "RenameSharePointSite";
        }
    }
}
