/*
 * Reads the "title" attribute of one user from the directory and returns it through OutputText.
 * Execute runs the licence check and then runs getTitleFromAD with elevated SharePoint privileges.
 * The execution context is kept on the base class only while that runs. getTitleFromAD takes the
 * domain from Domain, or from an @ or backslash name when Domain is empty, strips it from the
 * account name, and builds an LDAP path for LdapDirectory.GetUserAttributeFromLA. It passes a user
 * name and password if FindPreceding returns an authentication step.
 */
using System;
using System.Web;
using System.Web.Services;
using System.Xml.Xsl;
using System.Xml.XPath;
using System.Xml.Serialization;
using System.Data;
using System.Diagnostics;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing.Design;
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

using Prirador.Sharepoint.Activities.Net.Ldap;
namespace Prirador.Sharepoint.Activities
{
    /// <summary>
    /// Workflow step that reads a user's "title" attribute from the directory into OutputText. It
    /// requires the ZaltaVex licence checked in Execute.
    /// </summary>
    [System.ComponentModel.LicenseProviderAttribute(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public class GetUserTitleFromAD : BaseSharepointActivity
    {
        public GetUserTitleFromAD()
        {
            // Sets Name to "GetUserTitleFromAD" on construction.
            this.InitializeComponent();
        }
        
        /// <summary>
        /// Dependency property storage for __Context, which keeps it bindable in the workflow
        /// designer.
        /// </summary>
        public static readonly DependencyProperty __ContextProperty = System.Workflow.ComponentModel.DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(Prirador.Sharepoint.Activities.GetUserTitleFromAD));
		
        /// <summary>
        /// Required validation rejects a workflow that leaves this property unset or unbound.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [Description("Current SharePoint Site")]
        public Microsoft.SharePoint.WorkflowActions.WorkflowContext __Context
        {
            get
            {
                return ((Microsoft.SharePoint.WorkflowActions.WorkflowContext)(base.GetValue(Prirador.Sharepoint.Activities.GetUserTitleFromAD.__ContextProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.GetUserTitleFromAD.__ContextProperty, value);
            }
        }
		
        
        /// <summary>
        /// Backing store for Domain. A null or empty value lets the domain come from UserName.
        /// </summary>
        public static readonly DependencyProperty DomainProperty = System.Workflow.ComponentModel.DependencyProperty.Register("Domain", typeof(string), typeof(Prirador.Sharepoint.Activities.GetUserTitleFromAD));
        
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)] 
        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [Description("Domain")]
        public string Domain
        {
            get
            {
                return ((string)(base.GetValue(Prirador.Sharepoint.Activities.GetUserTitleFromAD.DomainProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.GetUserTitleFromAD.DomainProperty, value);
            }
        }
        
        /// <summary>
        /// Backing store for UserName, which may be "account", "account@domain" or
        /// "domain\account".
        /// </summary>
        public static readonly DependencyProperty UserNameProperty = System.Workflow.ComponentModel.DependencyProperty.Register("UserName", typeof(string), typeof(Prirador.Sharepoint.Activities.GetUserTitleFromAD));
        
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)] 
        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [Description("User Name")]
        public string UserName
        {
            get
            {
                return ((string)(base.GetValue(Prirador.Sharepoint.Activities.GetUserTitleFromAD.UserNameProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.GetUserTitleFromAD.UserNameProperty, value);
            }
        }
        
        /// <summary>
        /// Backing store for OutputText, which receives the "title" value read by getTitleFromAD.
        /// </summary>
        public static readonly DependencyProperty OutputTextProperty = System.Workflow.ComponentModel.DependencyProperty.Register("OutputText", typeof(string), typeof(Prirador.Sharepoint.Activities.GetUserTitleFromAD));
        
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)] 
        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [Description("Output Text")]
        public string OutputText
        {
            get
            {
                return ((string)(base.GetValue(Prirador.Sharepoint.Activities.GetUserTitleFromAD.OutputTextProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.GetUserTitleFromAD.OutputTextProperty, value);
            }
        }

        /// <summary>
        /// Returns Closed straight away on a failed licence check, with no lookup and OutputText
        /// untouched. Otherwise it returns the base class result.
        /// </summary>
        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            var myLic = new VLicense();
            if (!myLic.CheckLicense(this, executionContext, true))
            {
                return ActivityExecutionStatus.Closed;
            }
            
            try
            {
                // Remains set during the catch block, so LogException runs with the current
                // context.
                ExecutionContext = executionContext;
                // The lookup runs under the application pool identity, not under the identity of
                // the workflow user.
                SPSecurity.RunWithElevatedPrivileges(new SPSecurity.CodeToRunElevated(getTitleFromAD));
            }
            catch (Exception ex)
            {
                // Sends the exception to trace and to LogException, then rethrows it so the
                // workflow sees the step fail.
                Trace.WriteLine(ex.ToString());
                LogException(ex);
                throw;
            }
            finally
            {
                // Clears the context whether the lookup succeeded or failed.
                ExecutionContext = null;
            }

            return base.Execute(executionContext);
        }

        void getTitleFromAD()
        {
            // A null UserName makes the Contains test throw, and Execute logs and rethrows that
            // exception.
            string username = UserName;
            string domain = Domain;

            if (username.Contains("@"))
            {
                // User name is in the UPN format
                if (string.IsNullOrEmpty(domain))
                {
                    domain = username.Substring(username.IndexOf('@') + 1);
                }
                username = username.Substring(0, username.IndexOf('@'));
            }
            else
            {
                // User name may be in the namespace\samAccountName format
                if (username.Contains("\\"))
                {
                    // User name is in the namespace\samAccountName format
                    if (string.IsNullOrEmpty(domain))
                    {
                        domain = username.Substring(0, username.IndexOf('\\'));
                    }
                    // Keeps the text after the first backslash, so "CORP\lee" becomes "lee".
                    username = username.Substring(username.IndexOf('\\') + 1);
                }
            }

            // A non-null result means its UserName and Password go to the credentialed overload.
            var authentication = SetActiveDirectoryAuthentication.FindPreceding(this);
            if (authentication != null)
            {
                OutputText = LdapDirectory.GetUserAttributeFromLA(string.Format("LDAP://{0}", domain), username, "title", authentication.UserName, authentication.Password);
            }
            else
            {
                // Without a preceding authentication step, only the path, the account name and
                // "title" are passed.
                OutputText = LdapDirectory.GetUserAttributeFromLA(string.Format("LDAP://{0}", domain), username, "title");
            }                 
        }

        /// <summary>
        /// DebuggerNonUserCode keeps the debugger from stepping into this initialiser.
        /// </summary>
        [DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "GetUserTitleFromAD";
        }
    }
}
