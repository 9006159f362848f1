/*
 * Workflow activity that enables a user account in Active Directory over LDAP. Execute checks the
 * license and runs SetUserAccountAsEnabled under elevated privileges, with the base
 * ExecutionContext set only during that call. That method splits UserName into an account and a
 * domain, and builds an LDAP path from the domain. It then calls LdapDirectory.EnableUserAccount,
 * passing credentials from a preceding SetActiveDirectoryAuthentication activity when one is
 * found. Failures are traced, logged and rethrown.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel.Serialization;
using System.Workflow.Runtime;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WorkflowActions;
using System.Diagnostics;
using Prirador.Sharepoint.Activities.Net.Ldap;

namespace Prirador.Sharepoint.Activities
{
    [LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public class EnableUserAccountInAD : BaseSharepointActivity
    {

        [ValidationOption(ValidationOption.Required)]
        [Description("Current SharePoint Site")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Browsable(true)]
        public WorkflowContext __Context
        {
            get { return ((WorkflowContext)(base.GetValue(EnableUserAccountInAD.__ContextProperty))); }
            set { base.SetValue(EnableUserAccountInAD.__ContextProperty, value); }
        }

        public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(EnableUserAccountInAD));

        #region Properties
        /// <summary>
        /// When set, this takes precedence over any domain embedded in UserName. When null or
        /// empty, the domain is taken from UserName.
        /// </summary>
        public static readonly DependencyProperty DomainProperty = DependencyProperty.Register("Domain", typeof(string), typeof(EnableUserAccountInAD));

        [ValidationOption(ValidationOption.Required)]
        [Description("Domain")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Browsable(true)]
        public string Domain
        {
            get { return ((string)(base.GetValue(EnableUserAccountInAD.DomainProperty))); }
            set { base.SetValue(EnableUserAccountInAD.DomainProperty, value); }
        }

        /// <summary>
        /// Accepts a bare account name, account@domain or DOMAIN\account. A null value fails at the
        /// first Contains call in SetUserAccountAsEnabled.
        /// </summary>
        public static readonly DependencyProperty UserNameProperty = DependencyProperty.Register("UserName", typeof(string), typeof(EnableUserAccountInAD));

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("User Name")]
        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        public string UserName
        {
            get { return ((string)(base.GetValue(EnableUserAccountInAD.UserNameProperty))); }
            set { base.SetValue(EnableUserAccountInAD.UserNameProperty, value); }
        }

        #endregion
        public EnableUserAccountInAD()
            : base()
        {
            this.InitializeComponent();
        }

        [DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "EnableUserAccountInAD";
        }

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            var lic1 = new VLicense();
            // When the license check fails, the activity closes immediately and the account is
            // left unchanged.
            if (!lic1.CheckLicense(this, executionContext, true))
                return ActivityExecutionStatus.Closed;
            try
            {
                base.ExecutionContext = executionContext;
                SPSecurity.RunWithElevatedPrivileges(SetUserAccountAsEnabled);
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());
                LogException(e);
                // Rethrowing after logging lets the workflow runtime fault the activity rather
                // than report success.
                throw;
            }
            finally
            {
                base.ExecutionContext = null;
            }
            return base.Execute(executionContext);
        }

        private void SetUserAccountAsEnabled()
        {
            var user = UserName;
            var domain = Domain;
            if (user.Contains("@"))
            {
                if (string.IsNullOrEmpty(domain))
                    domain = user.Substring(user.IndexOf('@') + 1);
                user = user.Substring(0, user.IndexOf('@'));
            }
            else if (user.Contains("\\"))
            {
                if (string.IsNullOrEmpty(domain))
                    domain = user.Substring(0, user.IndexOf('\\'));
                user = user.Substring(user.IndexOf('\\') + 1);
            }
            var authenticationSettings = SetActiveDirectoryAuthentication.FindPreceding(this);
            if (authenticationSettings != null)
                LdapDirectory.EnableUserAccount(string.Format("LDAP://{0}", domain), user, authenticationSettings.UserName, authenticationSettings.Password);
            else
                LdapDirectory.EnableUserAccount(string.Format("LDAP://{0}", domain), user);
        }


    }
}
