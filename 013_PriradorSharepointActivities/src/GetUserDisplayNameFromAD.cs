using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Diagnostics;
using ZaltaVex.Licensing.v3;
using System.Linq;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel.Serialization;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Design;
using System.Workflow.Runtime;
using System.Windows.Forms;
using System.Xml.Serialization;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WorkflowActions;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Administration;
using Prirador.Sharepoint.Activities.Net.Ldap;

namespace Prirador.Sharepoint.Activities
{
	[LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
	public partial class GetUserDisplayNameFromAD : BaseSharepointActivity
	{
		#region Dependency Properties
        /// <summary>
        /// Used at design-time to specify the current SharePoint site context being used 
        /// by the workflow.
        /// </summary>
        public static readonly DependencyProperty __ContextProperty = DependencyProperty.Register("__Context", typeof(Microsoft.SharePoint.WorkflowActions.WorkflowContext), typeof(GetUserDisplayNameFromAD)); 
		/// <summary>
		/// Workflow context set by the designer; the methods in this class do not read it.
		/// </summary>
		[ValidationOption(ValidationOption.Required)]
        [Description("Current SharePoint Site")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public WorkflowContext __Context
        {
            get
            {
                return ( ( WorkflowContext )( base.GetValue( GetUserDisplayNameFromAD.__ContextProperty ) ) );
            }
            set
            {
                base.SetValue( GetUserDisplayNameFromAD.__ContextProperty, value );
            }
        }		
				
        /// <summary>
        /// Used as the LDAP host part; when empty, the domain is taken from a qualified UserName
        /// instead.
        /// </summary>
        public static readonly DependencyProperty DomainProperty = DependencyProperty.Register("Domain", typeof(System.String), typeof(Prirador.Sharepoint.Activities.GetUserDisplayNameFromAD));
		[ValidationOption(ValidationOption.Required)]
		[Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Domain")]
        public System.String Domain
        {
            get
            {
                return ((System.String)(base.GetValue(Prirador.Sharepoint.Activities.GetUserDisplayNameFromAD.DomainProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.GetUserDisplayNameFromAD.DomainProperty, value);
            }
        }
				
        public static readonly DependencyProperty UserNameProperty = DependencyProperty.Register("UserName", typeof(System.String), typeof(Prirador.Sharepoint.Activities.GetUserDisplayNameFromAD));
		[ValidationOption(ValidationOption.Required)]
		[Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("User Name")]
        public System.String UserName
        {
            get
            {
                return ((System.String)(base.GetValue(Prirador.Sharepoint.Activities.GetUserDisplayNameFromAD.UserNameProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.GetUserDisplayNameFromAD.UserNameProperty, value);
            }
        }
				
        /// <summary>
        /// Receives the displayName attribute returned by LdapDirectory.GetUserProperty.
        /// </summary>
        public static readonly DependencyProperty OutputTextProperty = DependencyProperty.Register("OutputText", typeof(System.String), typeof(Prirador.Sharepoint.Activities.GetUserDisplayNameFromAD));
		[ValidationOption(ValidationOption.Required)]
		[Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("Output Text")]
        public System.String OutputText
        {
            get
            {
                return ((System.String)(base.GetValue(Prirador.Sharepoint.Activities.GetUserDisplayNameFromAD.OutputTextProperty)));
            }
            set
            {
                base.SetValue(Prirador.Sharepoint.Activities.GetUserDisplayNameFromAD.OutputTextProperty, value);
            }
        }
        #endregion

    /// <Summary>
    /// Get User Display Name From AD
    /// </Summary>
	public GetUserDisplayNameFromAD()
		{
		    InitializeComponent();
		}
        /// <summary>
        /// Closed is returned without a lookup when the license check fails; otherwise errors are
        /// traced, logged and rethrown, and the final status comes from the base class.
        /// </summary>
        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
			VLicense license = new VLicense();
    		if (!license.CheckLicense(this, executionContext, true))
			{
    			return ActivityExecutionStatus.Closed;
			}
            try
            {
                // Stored because the elevated delegate takes no arguments; cleared in finally on
                // every path.
                this.ExecutionContext = executionContext;

                SPSecurity.RunWithElevatedPrivileges(new SPSecurity.CodeToRunElevated(executeIt));
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());
        	    this.LogException(e);
                throw;
            }
            finally
            {
                this.ExecutionContext = null;
            }
    	    return base.Execute(executionContext);
        }

        private void executeIt()
        {
            string userName = UserName;
            string domain = Domain;
            if (userName.Contains("@"))
            {
                if (string.IsNullOrEmpty(domain))
                {
                    domain = userName.Substring(userName.IndexOf('@')+1);
                }
                userName = userName.Substring(0, userName.IndexOf('@'));
            }
            else if (userName.Contains("\\"))
            {
                if (string.IsNullOrEmpty(domain))
                {
                    domain = userName.Substring(0, userName.IndexOf('\\'));
                }
                userName = userName.Substring(userName.IndexOf('\\')+1);
            }

            // A non-null result supplies the user name and password passed to the lookup;
            // otherwise the overload without credentials is called.
            var aad = SetActiveDirectoryAuthentication.FindPreceding(this);
            if (aad != null)
            {
                OutputText = LdapDirectory.GetUserProperty(string.Format("LDAP://{0}", domain), userName, "displayName",
                                                aad.UserName, aad.Password);
            }else
            {
                OutputText = LdapDirectory.GetUserProperty(string.Format("LDAP://{0}", domain), userName, "displayName");
            }
        }
    }
}
