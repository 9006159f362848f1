/*
 * Removes a SharePoint group from the set of group IDs kept in a web's vti_associategroups
 * property. Execute runs the license check and then works with elevated privileges. It opens the
 * target site through SetUserToken.OpenSiteAsUser, using SiteWebUrl when that is set and the
 * current web's URL otherwise. The group is looked up by name to get its ID. That ID is then
 * stripped from the semicolon-separated property, and the web is saved. Failures are traced,
 * logged and rethrown, and the stored execution context is cleared on every path.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Collections.Generic;
using System.Linq;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Serialization;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel.Design;
using System.Workflow.Runtime;
using System.Workflow.Activities;
using System.Workflow.Activities.Rules;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WorkflowActions;
using System.Security.Permissions;
using System.Diagnostics;
using System.Web;

namespace Prirador.Sharepoint.Activities
{
    /// <summary>
    /// Activity whose group name and optional site URL come from bound dependency properties.
    /// </summary>
    [LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public class RemoveSharePointGroupFromQuickLaunch : BaseSharepointActivity
    {
        public RemoveSharePointGroupFromQuickLaunch()
        {
            this.InitializeComponent();
        }

        [DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "RemoveSharePointGroupFromQuickLaunch";
        }

        public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(Prirador.Sharepoint.Activities.RemoveSharePointGroupFromQuickLaunch));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Current SharePoint Site")]
        public WorkflowContext __Context
        {
            get { return ((WorkflowContext)(base.GetValue(Prirador.Sharepoint.Activities.RemoveSharePointGroupFromQuickLaunch.__ContextProperty))); }
            set { base.SetValue(Prirador.Sharepoint.Activities.RemoveSharePointGroupFromQuickLaunch.__ContextProperty, value); }
        }

        /// <summary>
        /// Looked up by name in the web's SiteGroups; a null or unknown name ends in an SPException
        /// raised by Execute.
        /// </summary>
        public static readonly DependencyProperty GroupNameProperty = DependencyProperty.Register("GroupName", typeof(System.String), typeof(Prirador.Sharepoint.Activities.RemoveSharePointGroupFromQuickLaunch));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Name of the SharePoinr group")]
        public string GroupName
        {
            get { return ((string)(base.GetValue(Prirador.Sharepoint.Activities.RemoveSharePointGroupFromQuickLaunch.GroupNameProperty))); }
            set { base.SetValue(Prirador.Sharepoint.Activities.RemoveSharePointGroupFromQuickLaunch.GroupNameProperty, value); }
        }
        
        /// <summary>
        /// Defaults to an empty string, which Execute treats as "use the current workflow web's
        /// URL".
        /// </summary>
        public static readonly DependencyProperty SiteWebUrlProperty = DependencyProperty.Register("SiteWebUrl",
            typeof(System.String), typeof(Prirador.Sharepoint.Activities.RemoveSharePointGroupFromQuickLaunch),
            new System.Workflow.ComponentModel.PropertyMetadata(string.Empty));

        [DefaultValue("")]
        [ValidationOption(ValidationOption.Required)]
        [Browsable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("The URL of the site collection to which the user account is being added")]
        public string SiteWebUrl
        {
            get { return ((string)(base.GetValue(Prirador.Sharepoint.Activities.RemoveSharePointGroupFromQuickLaunch.SiteWebUrlProperty))); }
            set { base.SetValue(Prirador.Sharepoint.Activities.RemoveSharePointGroupFromQuickLaunch.SiteWebUrlProperty, value); }
        } 

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            VLicense checker = new VLicense();

            // When the license check fails, the activity closes without opening any site.
            if (!checker.CheckLicense(this, executionContext, true))
                return ActivityExecutionStatus.Closed;
            try
            {
                // Stored before any work and cleared in finally, so it never outlives this call.
                this.ExecutionContext = executionContext;
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    // Falls back to the current web's URL, so an empty or null SiteWebUrl acts on
                    // the web the workflow runs in.
                    string siteUrl = this.__Context.Web.Url;
                    if (!string.IsNullOrEmpty(SiteWebUrl))
                    {
                        siteUrl = SiteWebUrl;
                    }

                    using (SPSite site = SetUserToken.OpenSiteAsUser(this.__Context.Web, this, siteUrl))
                    {
                        using (SPWeb web = site.OpenWeb())
                        {
                            SPGroup group = null;
                            // A lookup that throws ArgumentException leaves group null. That case
                            // and a null result both end in the same SPException below.
                            try
                            {
                                group = web.SiteGroups[GroupName];
                            }
                            catch (ArgumentException)
                            {}
                            if (group == null)
                            {
                                throw new SPException("The specified group '" + (GroupName ?? "[Null]") + "' does not exist.");
                            }

                            // The property holds group IDs separated by semicolons. When it is
                            // missing or empty, nothing is written and Update is not called.
                            string groupId = web.AllProperties["vti_associategroups"] as string;
                            if (!string.IsNullOrEmpty(groupId))
                            {
                                var associateGroups = new List<string> (groupId.Split(';'));
                                // Drops every entry that parses as an int equal to the group's ID,
                                // including repeats. Entries that do not parse as int are kept.
                                associateGroups.RemoveAll(delegate(string i) {
                                    int id;
                                    return (int.TryParse(i, out id) && id == group.ID);
                                });
                                // Example: "3;7;12" with group ID 7 gives "3;12", while "7" alone
                                // leaves an empty list and the property becomes an empty string.
                                if (associateGroups.Count > 0)
                                {
                                    web.AllProperties["vti_associategroups"] = string.Join(";", associateGroups.ToArray());
                                }
                                else
                                {
                                    web.AllProperties["vti_associategroups"] = string.Empty;
                                }
                                // Saves the web whenever the property was non-empty, even when no
                                // entry matched the group's ID.
                                web.Update();
                            }

                            // Written in every case that gets this far, including when the
                            // property was empty and nothing changed.
                            this.LogComment(string.Format("The '{0}' has been removed from Quick Launch",this.GroupName));
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.ToString());
                this.LogException(ex);
                // Rethrown with its original stack trace, so the workflow sees the same exception
                // after logging.
                throw;
            }
            finally
            {
                this.ExecutionContext = null;
            }

            // The base implementation reports Closed after the update.
            return base.Execute(executionContext);
        }
    }
}
