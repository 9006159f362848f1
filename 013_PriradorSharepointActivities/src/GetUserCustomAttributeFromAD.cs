/*
 * Reads the "department" attribute of one user from the directory and returns it to the workflow
 * through OutputText. Execute runs the licence check first. If the check passes, it stores the
 * execution context on the base class and runs getCustomAttribute with elevated SharePoint
 * privileges, then clears the context again on every path. getCustomAttribute splits UserName into
 * an account name and a domain, builds an LDAP path from the domain, and asks LdapDirectory for
 * the attribute named by AttributeName. When FindPreceding returns an authentication step, that
 * step's UserName and Password are passed as well. All inputs and the output are workflow
 * dependency properties, so other activities can bind to them.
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
    /// Workflow step that reads the directory attribute named by AttributeName for one user and
    /// writes it to OutputText. The licence provider attribute ties the class to the ZaltaVex
    /// licence checked in Execute.
    /// </summary>
    [System.ComponentModel.LicenseProviderAttribute(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public class GetUserCustomAttributeFromAD : BaseSharepointActivity
    {
        public GetUserCustomAttributeFromAD()
        {
            // InitializeComponent only sets the activity Name, so each new instance starts out
            // named "GetUserCustomAttributeFromAD".
            this.InitializeComponent();
        }
        
        /// <summary>
        /// Registered dependency property behind __Context. Keeping the value in GetValue and
        /// SetValue rather than in a field is what lets the workflow designer bind it.
        /// </summary>
        public static readonly DependencyProperty __ContextProperty = System.Workflow.ComponentModel.DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(Prirador.Sharepoint.Activities.GetUserCustomAttributeFromAD));
		
        /// <summary>
        /// With ValidationOption.Required, workflow validation reports an error when this property
        /// is left unset or unbound.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [Description("Current SharePoint Site")]
        public Microsoft.SharePoint.WorkflowActions.WorkflowContext __Context
        {
            get
            {
                return ((Microsoft.SharePoint.WorkflowActions.WorkflowContext)(base.GetValue(Prirador.Sharepoint.Activities.GetUserCustomAttributeFromAD.__ContextProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.GetUserCustomAttributeFromAD.__ContextProperty, value);
            }
        }
		
        
        /// <summary>
        /// Backing store for Domain. A null or empty value lets getCustomAttribute take the domain
        /// from the user name instead.
        /// </summary>
        public static readonly DependencyProperty DomainProperty = System.Workflow.ComponentModel.DependencyProperty.Register("Domain", typeof(string), typeof(Prirador.Sharepoint.Activities.GetUserCustomAttributeFromAD));
        
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)] 
        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [Description("Domain")]
        public string Domain
        {
            get
            {
                return ((string)(base.GetValue(Prirador.Sharepoint.Activities.GetUserCustomAttributeFromAD.DomainProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.GetUserCustomAttributeFromAD.DomainProperty, value);
            }
        }
        
        /// <summary>
        /// Backing store for UserName, which may be a bare account name, an account@domain name or
        /// a domain\account name.
        /// </summary>
        public static readonly DependencyProperty UserNameProperty = System.Workflow.ComponentModel.DependencyProperty.Register("UserName", typeof(string), typeof(Prirador.Sharepoint.Activities.GetUserCustomAttributeFromAD));
        
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)] 
        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [Description("User Name")]
        public string UserName
        {
            get
            {
                return ((string)(base.GetValue(Prirador.Sharepoint.Activities.GetUserCustomAttributeFromAD.UserNameProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.GetUserCustomAttributeFromAD.UserNameProperty, value);
            }
        }
        
        /// <summary>
        /// Backing store for OutputText. getCustomAttribute writes the lookup result here, so an
        /// activity bound to it sees the value after this step has run.
        /// </summary>
        public static readonly DependencyProperty OutputTextProperty = System.Workflow.ComponentModel.DependencyProperty.Register("OutputText", typeof(string), typeof(Prirador.Sharepoint.Activities.GetUserCustomAttributeFromAD));
        
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)] 
        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [Description("Output Text")]
        public string OutputText
        {
            get
            {
                return ((string)(base.GetValue(Prirador.Sharepoint.Activities.GetUserCustomAttributeFromAD.OutputTextProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.GetUserCustomAttributeFromAD.OutputTextProperty, value);
            }
        }
        
        /// <summary>
        /// Backing store for AttributeName, which is passed to the lookup unchanged as the
        /// attribute to read.
        /// </summary>
        public static readonly DependencyProperty AttributeNameProperty = System.Workflow.ComponentModel.DependencyProperty.Register("AttributeName", typeof(string), typeof(Prirador.Sharepoint.Activities.GetUserCustomAttributeFromAD));
        
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)] 
        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [Description("Attribute Name")]
        public string AttributeName
        {
            get
            {
                return ((string)(base.GetValue(Prirador.Sharepoint.Activities.GetUserCustomAttributeFromAD.AttributeNameProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.GetUserCustomAttributeFromAD.AttributeNameProperty, value);
            }
        }

        /// <summary>
        /// Runs the lookup, then hands over to the base class. A failed licence check closes the
        /// step at once, and OutputText keeps whatever value it had.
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
                // The catch block runs before finally, so LogException still sees this context. It
                // is cleared only after logging.
                ExecutionContext = executionContext;
                // RunWithElevatedPrivileges runs the delegate under the SharePoint application
                // pool identity instead of the workflow user's identity.
                SPSecurity.RunWithElevatedPrivileges(new SPSecurity.CodeToRunElevated(getCustomAttribute));
            }
            catch (Exception ex)
            {
                // The exception is written to the trace listeners and to LogException. The bare
                // throw then rethrows it with its original stack trace, so the workflow runtime
                // still sees the step fail.
                Trace.WriteLine(ex.ToString());
                LogException(ex);
                throw;
            }
            finally
            {
                // Runs after both success and a rethrown failure, so no context reference outlives
                // this call.
                ExecutionContext = null;
            }

            // Reached only when the lookup finished without throwing.
            return base.Execute(executionContext);
        }

        void getCustomAttribute()
        {
            // A null UserName makes the Contains call below throw; Execute then logs and rethrows
            // that exception.
            string username = UserName;
            string domain = Domain;

            if (username.Contains("@"))
            {
                // User name is in the UPN format
                if (string.IsNullOrEmpty(domain))
                {
                    // IndexOf finds the first @, so "a@b@c" gives domain "b@c" and, on the next
                    // line, account "a".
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
                    // Everything after the first backslash becomes the account name, so
                    // "CORP\jdoe" gives "jdoe".
                    username = username.Substring(username.IndexOf('\\') + 1);
                }
            }

            // The result of FindPreceding decides which LdapDirectory overload is called. When it
            // is null, the lookup is made without a user name and password.
            var authentication = SetActiveDirectoryAuthentication.FindPreceding(this);
            if (authentication != null)
            {
                OutputText = LdapDirectory.GetUserCustomAttributeFromLA(string.Format("LDAP://{0}", domain), username, AttributeName, authentication.UserName, authentication.Password);
            }
            else
            {
                OutputText = LdapDirectory.GetUserCustomAttributeFromLA(string.Format("LDAP://{0}", domain), username, AttributeName);
            }                 
        }

        /// <summary>
        /// DebuggerNonUserCode stops the debugger from stepping into this designer-style
        /// initialiser.
        /// </summary>
        [DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.Name = "GetUserCustomAttributeFromAD";
        }
    }
}
