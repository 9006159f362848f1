using Microsoft.SharePoint;
using Microsoft.SharePoint.WorkflowActions;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Workflow.ComponentModel;
using Prirador.Sharepoint.Activities;
using Prirador.Sharepoint.Activities.Net.Ldap;
using System.Workflow.ComponentModel.Compiler;

namespace Prirador.Sharepoint.Activities
{
    [LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
    public class MoveUserIntoOU : BaseSharepointActivity
    {
        #region Public Static Dependency Properties

        #region __Context

        public static readonly DependencyProperty __ContextProperty =
            DependencyProperty.Register("__Context", typeof(WorkflowContext),
            typeof(MoveUserIntoOU));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [Description("Current SharePoint Site")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public WorkflowContext __Context
        {
            get
            {
                return ((WorkflowContext)(base.GetValue(
                   MoveUserIntoOU.__ContextProperty)));
            }
            set
            {
                base.SetValue(MoveUserIntoOU.__ContextProperty, value);
            }
        }

        #endregion

        #region Domain

        /// <summary>
        /// When this is empty at run time, Execute takes the domain from UserName or else
        /// OrganizationalUnit; a value set here always wins over both.
        /// </summary>
        public static readonly DependencyProperty DomainProperty =
            DependencyProperty.Register("Domain", typeof(string),
            typeof(MoveUserIntoOU));

        [Browsable(true)]
        [Description("Domain")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]
        public string Domain
        {
            get
            {
                return ((string)(base.GetValue(
                   MoveUserIntoOU.DomainProperty)));
            }
            set
            {
                base.SetValue(MoveUserIntoOU.DomainProperty, value);
            }
        }

        #endregion

        #region UserName

        public static readonly DependencyProperty UserNameProperty =
            DependencyProperty.Register("UserName", typeof(string),
            typeof(MoveUserIntoOU));

        [Browsable(true)]
        [Description("User Name")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [ValidationOption(ValidationOption.Required)]       
        public string UserName
        {
            get
            {
                return ((string)(base.GetValue(
                   MoveUserIntoOU.UserNameProperty)));
            }
            set
            {
                base.SetValue(MoveUserIntoOU.UserNameProperty, value);
            }
        }

        #endregion

        #region OrganizationUnit

        /// <summary>
        /// Accepts a plain value or one in name@domain or domain\name form; Execute strips the
        /// domain part and writes the stripped value back to this property.
        /// </summary>
        public static readonly DependencyProperty OrganizationalUnitProperty =
            DependencyProperty.Register("OrganizationalUnit", typeof(string),
            typeof(MoveUserIntoOU));

        [ValidationOption(ValidationOption.Required)]
        [Description("Organizational Unit")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string OrganizationalUnit
        {
            get
            {
                return ((string)(base.GetValue(
                   MoveUserIntoOU.OrganizationalUnitProperty)));
            }
            set
            {
                base.SetValue(MoveUserIntoOU.OrganizationalUnitProperty, value);
            }
        }

        #endregion

        #endregion


        #region Designer generated code

        
        [System.Diagnostics.DebuggerNonUserCode()]
        private void InitializeComponent()
        {
            this.Name = "MoveUserIntoOU";
        }

        #endregion

        #region Public Methods

        public MoveUserIntoOU()
        {
            this.InitializeComponent();
        }

        protected override ActivityExecutionStatus
            Execute(ActivityExecutionContext executionContext)
        {
            VLicense l = new VLicense();
            // A failed license check closes the activity without contacting the directory.
            if (!l.CheckLicense(this, executionContext, true))
                return ActivityExecutionStatus.Closed;
           
            try
            {

                // The elevated delegate takes no arguments, so the context travels through this
                // property and is cleared in the finally block.
                this.ExecutionContext = executionContext;
                SPSecurity.RunWithElevatedPrivileges(Execute);

            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                this.LogException(ex);
                throw;
            }
            finally
            {
                ExecutionContext = null;
            }

            return base.Execute(executionContext);
        }

        #endregion

        #region Private Methods

        private void Execute()
        {
            string user = UserName;
            string domain = Domain;

            if (user.Contains("@"))
            {
                if (string.IsNullOrEmpty(domain))
                    domain = user.Substring(user.IndexOf('@') + 1);
                user = user.Substring(0, user.IndexOf('@'));
            }
            else if (user.Contains(@"\"))
            {
                if (string.IsNullOrEmpty(domain))
                    domain = user.Substring(0, user.IndexOf('\\'));
                user = user.Substring(user.IndexOf('\\') + 1);
            }

            // The same split is applied to the raw OU text before ProcessStringField expands it; a
            // domain comes from here only when neither Domain nor UserName supplied one.
            if (OrganizationalUnit.Contains("@"))
            {
                if (string.IsNullOrEmpty(domain))
                    domain = this.OrganizationalUnit.Substring(OrganizationalUnit.IndexOf('@') + 1);
                // Because the property itself is overwritten, a later run of this same activity
                // instance sees the already stripped value.
                this.OrganizationalUnit = this.OrganizationalUnit.Substring(0, OrganizationalUnit.IndexOf('@'));
            }
            else if (OrganizationalUnit.Contains(@"\"))
            {
                if (string.IsNullOrEmpty(domain))
                    domain = this.OrganizationalUnit.Substring(0, OrganizationalUnit.IndexOf('\\'));
                this.OrganizationalUnit = this.OrganizationalUnit.Substring(OrganizationalUnit.IndexOf('\\') + 1);
            }



            var auth = SetActiveDirectoryAuthentication.FindPreceding(this);

            if (auth != null)
            {
                LdapDirectory.Move(
                    string.Format("LDAP://{0}", domain),
                    user,
                    this.ProcessStringField(this.OrganizationalUnit), auth.UserName, auth.Password);
            }
            else
            {
                LdapDirectory.Move(
                    string.Format("LDAP://{0}", domain),
                    user,
                    this.ProcessStringField(this.OrganizationalUnit));
            }
        }

        #endregion
    }
}
