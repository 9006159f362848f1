using System;
using System.ComponentModel;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel.Serialization;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Design;
using System.Workflow.Runtime;
using System.Workflow.Activities;
using System.Workflow.Activities.Rules;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WorkflowActions;
using Microsoft.SharePoint.Taxonomy;
using ZaltaVex.Licensing.v3;

namespace Prirador.Sharepoint.Activities
{
    [LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public class DisableUserAccountInAD: BaseSharepointActivity 
    {
        public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(Prirador.Sharepoint.Activities.DisableUserAccountInAD));
        
        [Description("Current SharePoint Site")]
        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public Microsoft.SharePoint.WorkflowActions.WorkflowContext __Context
        {
            get
            {
               return ((Microsoft.SharePoint.WorkflowActions.WorkflowContext)(base.GetValue(Prirador.Sharepoint.Activities.DisableUserAccountInAD.__ContextProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.DisableUserAccountInAD.__ContextProperty, value);
            }
        }

        /// <summary>
        /// Domain placed in the LDAP path; when empty, it is taken from UserName instead.
        /// </summary>
        public static readonly DependencyProperty DomainProperty = DependencyProperty.Register("Domain", typeof(string), typeof(Prirador.Sharepoint.Activities.DisableUserAccountInAD));

        [Description("Domain")]
        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string Domain
        {
            get
            {
                return ((string)(base.GetValue(Prirador.Sharepoint.Activities.DisableUserAccountInAD.DomainProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.DisableUserAccountInAD.DomainProperty, value);
            }
        }

        public static readonly DependencyProperty UserNameProperty = DependencyProperty.Register("UserName", typeof(string), typeof(Prirador.Sharepoint.Activities.DisableUserAccountInAD));

        [Description("User Name")]
        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string UserName
        {
            get
            {
                return ((string)(base.GetValue(Prirador.Sharepoint.Activities.DisableUserAccountInAD.UserNameProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.DisableUserAccountInAD.UserNameProperty, value);
            }
        }

        public DisableUserAccountInAD()
        {
            this.InitializeComponent();
        }
        /// <summary>
        /// A failed license check closes the activity without contacting the directory. The context
        /// is held only while the elevated call runs, and exceptions are traced, logged and
        /// rethrown with their stack intact.
        /// </summary>
        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            var license = new VLicense();
            if (!license.CheckLicense(this, executionContext, true)) return ActivityExecutionStatus.Closed;

			try
			{
				ExecutionContext = executionContext;
				SPSecurity.RunWithElevatedPrivileges(ExecuteInternal);
			}
			catch (Exception e)
			{
				System.Diagnostics.Trace.WriteLine(e.ToString());
                LogException(e);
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
			var userName = this.UserName;
			var domain = this.Domain;
			if (userName.Contains("@"))
			{
				if (string.IsNullOrEmpty(domain))
				{
					domain = userName.Substring(userName.IndexOf('@') + 1);
				}

				// The split point is the first '@', so an explicit Domain overrides the suffix
				// while the suffix is still removed from the account name.
				userName = userName.Substring(0, userName.IndexOf('@'));
			}
			else if (userName.Contains("\\"))
			{
				if (string.IsNullOrEmpty(domain))
				{
					domain = userName.Substring(0, userName.IndexOf('\\'));
				}

				userName = userName.Substring(userName.IndexOf('\\') + 1);
			}

            // When the lookup returns an object, its UserName and Password are sent with the
            // request; when it returns null, the two-argument overload is used.
            var adAuthentication = SetActiveDirectoryAuthentication.FindPreceding(this);

            if (adAuthentication != null) {
                Net.Ldap.LdapDirectory.DisableUserAccount(
					string.Format("LDAP://{0}", domain),
					userName,
                    adAuthentication.UserName,
                    adAuthentication.Password);
            } else {
                Net.Ldap.LdapDirectory.DisableUserAccount(
					string.Format("LDAP://{0}", domain),
                    userName);
            }
        }

        [System.Diagnostics.DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "DisableUserAccountInAD";
        }
    }
}
