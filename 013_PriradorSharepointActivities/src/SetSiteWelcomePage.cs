/*
 * Sets the welcome page of a SharePoint web's root folder as a workflow activity step. Execute
 * first checks a license and closes quietly if it fails. Otherwise it keeps the execution context,
 * picks a target URL, opens the site and web under elevated privileges, and points the welcome
 * page at NewWelcomePage only if that file exists. Any failure is traced, logged and rethrown. The
 * stored context is cleared in every case.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel.Serialization;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Design;
using System.Workflow.Runtime;
using System.Workflow.Activities;
using System.Workflow.Activities.Rules;
using Microsoft.SharePoint.WorkflowActions;
using Microsoft.SharePoint;
using System.IO;

namespace Prirador.Sharepoint.Activities
{
    public class SetSiteWelcomePage : BaseSharepointActivity
    {
        /// <summary>
        /// Holds the workflow context. Its Web supplies the default URL and is passed to the helper
        /// that opens the site.
        /// </summary>
        public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(Prirador.Sharepoint.Activities.SetSiteWelcomePage));

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [Description("Current SharePoint Site")]
        public WorkflowContext __Context
        {
            get
            {
                return ((Microsoft.SharePoint.WorkflowActions.WorkflowContext)(base.GetValue(Prirador.Sharepoint.Activities.SetSiteWelcomePage.__ContextProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.SetSiteWelcomePage.__ContextProperty, value);
            }
        }

        /// <summary>
        /// Defaults to string.Empty, so an unset value falls back to the context web's URL in
        /// Execute.
        /// </summary>
        public static readonly DependencyProperty SiteWebUrlProperty = DependencyProperty.Register("SiteWebUrl", typeof(System.String), typeof(Prirador.Sharepoint.Activities.SetSiteWelcomePage), new PropertyMetadata(string.Empty));

        [Browsable(true)]
        [Description("The URL of the site collection")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [DefaultValue("")]
        [ValidationOption(ValidationOption.Required)]
        public string SiteWebUrl
        {
            get
            {
                return ((string)(base.GetValue(Prirador.Sharepoint.Activities.SetSiteWelcomePage.SiteWebUrlProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.SetSiteWelcomePage.SiteWebUrlProperty, value);
            }
        }

        /// <summary>
        /// Has no default metadata. The same string is used to look up the file and is stored as
        /// the welcome page, so it must be a path the opened web can resolve.
        /// </summary>
        public static readonly DependencyProperty NewWelcomePageProperty = DependencyProperty.Register("NewWelcomePage", typeof(System.String), typeof(Prirador.Sharepoint.Activities.SetSiteWelcomePage));

        public String NewWelcomePage
        {
            get
            {
                return ((string)(base.GetValue(Prirador.Sharepoint.Activities.SetSiteWelcomePage.NewWelcomePageProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.SetSiteWelcomePage.NewWelcomePageProperty, value);
            }
        }

        public SetSiteWelcomePage()
        {
            InitializeComponent();
        }

        [System.Diagnostics.DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "SetSiteWelcomePage";
        }

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            var instance = new VLicense();
            // A failed license check returns Closed at once. No change is made and no error is
            // raised, so the workflow continues as if the step succeeded.
            if (!instance.CheckLicense(this, executionContext, true))
            {
                // don't do anything when there is no license
                return ActivityExecutionStatus.Closed;
            }
            try
            {
                // Kept only while this call runs. The finally block resets it to null on both
                // success and failure.
                this.ExecutionContext = executionContext;
                // The whole lookup and update runs inside SPSecurity.RunWithElevatedPrivileges. An
                // exception thrown in the delegate propagates out to the catch below.
                SPSecurity.RunWithElevatedPrivileges(delegate ()
                {
                    var webUrl = __Context.Web.Url;
                    // For example, an empty SiteWebUrl targets the context web's URL, while any
                    // non-empty value replaces it.
                    if (!String.IsNullOrEmpty(this.SiteWebUrl))
                    {
                        webUrl = this.SiteWebUrl;
                    }
                    // Both using blocks dispose the SPSite and SPWeb even when the missing-file
                    // exception is thrown.
                    using (SPSite site = SetUserToken.OpenSiteAsUser(__Context.Web, this, webUrl))
                    {
                        using (SPWeb web = site.OpenWeb())
                        {
                            var folder = web.RootFolder;
                            var file = web.GetFile(NewWelcomePage);
                            // Checking existence first keeps the root folder from being pointed at
                            // a page that is not there.
                            if (file.Exists)
                            {
                                folder.WelcomePage = NewWelcomePage;
                                // Without Update, the WelcomePage assignment is not saved.
                                folder.Update();
                                LogComment(" The welcome page was successfully updated");
                            }
                            else
                            {
                                throw new FileNotFoundException(String.Format(
                                    "The file at {0} could not be found. Verify that you have typed the URL correctly.",
                                    NewWelcomePage));
                            }
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // The exception goes to the trace output and LogException, then is rethrown, so
                // the workflow sees the failure.
                System.Diagnostics.Trace.WriteLine(ex.ToString());
                LogException(ex);
                throw;
            }
            finally
            {
                this.ExecutionContext = null;
            }
            // Only the success path reaches this line. It returns the base class result rather
            // than Closed directly.
            return base.Execute(executionContext);
        }
    }
}
