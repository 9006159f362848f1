/*
 * Workflow activity that deletes one or more directory user accounts over LDAP. Execute checks the
 * license, keeps the execution context in a field, and runs DoWork under SharePoint's elevated
 * privileges. Any exception is traced, logged through the base class and rethrown, and the stored
 * context is cleared whether or not DoWork succeeds. DoWork resolves the UserName entries against
 * the workflow context and splits each into an account and a domain. It then deletes the account,
 * using a user name and password from SetActiveDirectoryAuthentication.FindPreceding when that
 * call returns credentials.
 */
namespace Prirador.Sharepoint.Activities
{
    using System;
    using System.Collections;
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
    using System.Linq;
    using Prirador.Sharepoint.Activities.Utils;
    using System.Net.Mail;
    using System.Web;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WorkflowActions;
using Microsoft.SharePoint.Publishing;
using Microsoft.SharePoint.Taxonomy;


    [System.ComponentModel.LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public class DeleteUserFromActiveDirectory: BaseSharepointActivity
    {
#region DependencyPropeties
        /// <summary>
        /// Workflow context set in the designer; DoWork passes it to UserResolver.ResolveUserNames
        /// so the UserName entries can be turned into account strings.
        /// </summary>
        public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(DeleteUserFromActiveDirectory));
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Current SharePoint Site")]
        [ValidationOption(ValidationOption.Required)]
        public Microsoft.SharePoint.WorkflowActions.WorkflowContext __Context
        {
            get
            {
                return ((Microsoft.SharePoint.WorkflowActions.WorkflowContext)(base.GetValue(DeleteUserFromActiveDirectory.__ContextProperty)));
            }
            set
            {
                base.SetValue(DeleteUserFromActiveDirectory.__ContextProperty, value);
            }
        }

        public static readonly DependencyProperty DomainProperty = DependencyProperty.Register("Domain", typeof(string), typeof(DeleteUserFromActiveDirectory));
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Domain")]
        [ValidationOption(ValidationOption.Required)]
        public string Domain
        {
            get
            {
                return ((string)(base.GetValue(DeleteUserFromActiveDirectory.DomainProperty)));
            }
            set
            {
                base.SetValue(DeleteUserFromActiveDirectory.DomainProperty, value);
            }
        }

        /// <summary>
        /// ArrayList of user entries; each one that resolves to a non-blank name is deleted in
        /// turn.
        /// </summary>
        public static readonly DependencyProperty UserNameProperty = DependencyProperty.Register("UserName", typeof(System.Collections.ArrayList), typeof(DeleteUserFromActiveDirectory));
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("User Name")]
        [ValidationOption(ValidationOption.Required)]
        public System.Collections.ArrayList UserName
        {
            get
            {
                return ((System.Collections.ArrayList)(base.GetValue(DeleteUserFromActiveDirectory.UserNameProperty)));
            }
            set
            {
                base.SetValue(DeleteUserFromActiveDirectory.UserNameProperty, value);
            }
        }

#endregion

        public DeleteUserFromActiveDirectory()
        {
            this.InitializeComponent();
        }

        

        /// <summary>
        /// A failed license check returns Closed at once, so no user is deleted. Otherwise the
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
                // Kept in a field only for the duration of the elevated call, because the
                // parameterless DoWork delegate cannot take it as an argument.
                this.ExecutionContext = executionContext;
                // RunWithElevatedPrivileges runs DoWork under the application pool identity
                // instead of the identity of the user running the workflow.
                Microsoft.SharePoint.SPSecurity.RunWithElevatedPrivileges(DoWork);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.ToString());
                base.LogException(ex);
                // The rethrow keeps the original stack and makes the activity fail; accounts
                // deleted earlier in the loop stay deleted.
                throw;
            }
            finally
            {
                this.ExecutionContext = null;
            }
            return base.Execute(executionContext);
        }

        /// <summary>
        /// Names are handled one at a time, so an exception on one name ends the loop and leaves
        /// the later names untouched.
        /// </summary>
        private void DoWork()
        {
            foreach (string un in UserResolver.ResolveUserNames(__Context, UserName))
            {
                var trimmedName = un.Trim();
                // Entries that are empty or only whitespace after trimming are skipped rather than
                // sent to LDAP.
                if (!string.IsNullOrEmpty(trimmedName))
                {
                    string domain = Domain;
                    if (trimmedName.Contains("@"))
                    {
                        if (string.IsNullOrEmpty(domain))
                        {
                            domain = trimmedName.Substring(trimmedName.IndexOf('@') + 1);
                        }
                        trimmedName = trimmedName.Substring(0, trimmedName.IndexOf('@'));
                    }
                    else if (trimmedName.Contains("\\"))
                    {
                        if (string.IsNullOrEmpty(domain))
                        {
                            // For 'CORP\alice' with an empty Domain, the text before the first
                            // backslash, 'CORP', becomes the domain and 'alice' becomes the
                            // account. A name with neither separator is used unchanged, together
                            // with the Domain value.
                            domain = trimmedName.Substring(0, trimmedName.IndexOf('\\'));
                        }
                        trimmedName = trimmedName.Substring(trimmedName.IndexOf('\\') + 1);
                    }
                    // Looked up again for every name; a non-null result supplies the user name and
                    // password passed to the delete call.
                    var credentials = SetActiveDirectoryAuthentication.FindPreceding(this);

                    if (credentials != null)
                    {
                        Prirador.Sharepoint.Activities.Net.Ldap.LdapDirectory.DeleteLdapUser(string.Format("LDAP://{0}", domain), trimmedName, credentials.UserName, credentials.Password);
                    }
                    else
                    {
                        // Overload without explicit credentials, used when no preceding
                        // authentication is found.
                        Prirador.Sharepoint.Activities.Net.Ldap.LdapDirectory.DeleteLdapUser(string.Format("LDAP://{0}", domain), trimmedName);
                    }

                }
            }
        }

        [DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "DeleteUserFromActiveDirectory";
        }
    }
}
