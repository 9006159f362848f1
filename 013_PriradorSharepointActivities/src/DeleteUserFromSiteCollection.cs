/*
 * Workflow activity that removes users from a site collection's user list. Execute checks the
 * license, keeps the execution context in a field and runs DoWork elevated. Failures are traced,
 * logged and rethrown, and the context is cleared afterwards. DoWork opens the workflow's current
 * web through SetUserToken.OpenSiteAsUser and resolves the UserName entries. Each entry is mapped
 * to an account name for the web application and removed from SiteUsers, with unsafe updates
 * allowed only around each removal.
 */
namespace Prirador.Sharepoint.Activities
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.ComponentModel.Design;
    using System.Diagnostics;
    using System.Workflow.ComponentModel;
    using System.Workflow.ComponentModel.Compiler;
    using System.Workflow.ComponentModel.Serialization;
    using System.Workflow.Runtime;
    using System.Security;
    using Prirador.Sharepoint.Activities.Net.SharePoint;
    using System.Data;
    using Prirador.Sharepoint.Activities.Utils;
    using System.Net.Mail;
    using System.Web;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WorkflowActions;
using Microsoft.SharePoint.Publishing;
using Microsoft.SharePoint.Taxonomy;


    [System.ComponentModel.LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public class DeleteUserFromSiteCollection: BaseSharepointActivity
    {
#region DependencyPropeties
        /// <summary>
        /// Supplies the current web, whose URL is used to open the site and whose context is used
        /// to resolve the user entries.
        /// </summary>
        public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(DeleteUserFromSiteCollection));
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Current SharePoint Site")]
        [ValidationOption(ValidationOption.Required)]
        public Microsoft.SharePoint.WorkflowActions.WorkflowContext __Context
        {
            get
            {
                return ((Microsoft.SharePoint.WorkflowActions.WorkflowContext)(base.GetValue(DeleteUserFromSiteCollection.__ContextProperty)));
            }
            set
            {
                base.SetValue(DeleteUserFromSiteCollection.__ContextProperty, value);
            }
        }

        /// <summary>
        /// ArrayList of user entries, resolved against the workflow context before removal.
        /// </summary>
        public static readonly DependencyProperty UserNameProperty = DependencyProperty.Register("UserName", typeof(System.Collections.ArrayList), typeof(DeleteUserFromSiteCollection));
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("User Name")]
        [ValidationOption(ValidationOption.Required)]
        public System.Collections.ArrayList UserName
        {
            get
            {
                return ((System.Collections.ArrayList)(base.GetValue(DeleteUserFromSiteCollection.UserNameProperty)));
            }
            set
            {
                base.SetValue(DeleteUserFromSiteCollection.UserNameProperty, value);
            }
        }
#endregion

        public DeleteUserFromSiteCollection()
        {
            this.InitializeComponent();
        }

        

        /// <summary>
        /// Returns Closed without touching the site when the license check fails; otherwise the
        /// result comes from the base Execute after DoWork has finished.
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
                // Runs DoWork under the application pool identity; the site itself is still opened
                // through SetUserToken.OpenSiteAsUser.
                Microsoft.SharePoint.SPSecurity.RunWithElevatedPrivileges(DoWork);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.ToString());
                base.LogException(ex);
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
            // The using blocks dispose both the site and the web, even when a removal throws.
            // OpenWeb with no argument opens the web at the URL the site was opened with, which
            // here is the workflow's current web.
            using (Microsoft.SharePoint.SPSite site = SetUserToken.OpenSiteAsUser(__Context.Web, this, __Context.Web.Url))
            {
                using (Microsoft.SharePoint.SPWeb web = site.OpenWeb())
                {
                    foreach (string un in UserResolver.ResolveUserNames(__Context, UserName))
                    {
                        var trimmedName = un.Trim();
                        // The trimmed entry is converted into the account form used by the web
                        // application, reached through web.Site.WebApplication, before it is
                        // removed.
                        var username = Prirador.Sharepoint.Activities.Net.SharePoint.SharePointAccountHelper.ResolveAccountName(trimmedName, web.Site.WebApplication);
                        // Turned on only around the removal, because the change comes from
                        // workflow code rather than from a form post.
                        web.AllowUnsafeUpdates = true;
                        try
                        {
                            // An exception here ends the loop; users removed earlier stay removed.
                            web.SiteUsers.Remove(username);
                        }
                        finally
                        {
                            // Reset in finally so that a failed Remove does not leave the web
                            // accepting unsafe updates for the next name.
                            web.AllowUnsafeUpdates = false;
                        }
                    }
                }

            }
        }

        [DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "DeleteUserFromSiteCollection";
        }

    }
}
