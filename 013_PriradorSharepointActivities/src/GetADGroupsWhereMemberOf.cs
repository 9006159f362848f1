/*
 * Workflow activity that looks up the Active Directory groups a user belongs to and stores them as
 * an ArrayList in OutputResult. Execute checks the license and runs DoWork under
 * SPSecurity.RunWithElevatedPrivileges. DoWork splits the user name into account and domain, then
 * calls LdapDirectory, passing credentials from a preceding SetActiveDirectoryAuthentication
 * activity when one is found.
 */
using System;
using System.DirectoryServices;
using System.ComponentModel;
using System.ComponentModel.Design;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WorkflowActions;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel.Serialization;
using System.Workflow.Runtime;
using System.Workflow.Activities;
using System.Workflow.ComponentModel.Design;
using ZaltaVex.Licensing.v3;
using Prirador.Sharepoint.Activities.Net.Ldap;

namespace Prirador.Sharepoint.Activities
{
	[LicenseProvider(typeof(ZaltaVex.Licensing.v3.SecureLicenseManager))]
	public partial class GetADGroupsWhereMemberOf : BaseSharepointActivity
	{

		public GetADGroupsWhereMemberOf()
		{
			InitializeComponent();
		}

		protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
		{

            VLicense license = new VLicense();
            if (!license.CheckLicense(this, executionContext, true)) 
                return ActivityExecutionStatus.Closed;

			try
			{
				ExecutionContext = executionContext;
				SPSecurity.RunWithElevatedPrivileges(DoWork);
			}
			catch (Exception ex)
			{
				// The full exception text is traced before LogException records it and the rethrow
				// fails the activity.
				System.Diagnostics.Trace.WriteLine(ex.ToString());
				LogException(ex);
				throw;
			}
			finally
			{
				ExecutionContext = null;
			}

			return base.Execute(executionContext);
		}

		void DoWork()
		{

            // A null or empty UserName returns early and leaves OutputResult as it was.
            if (string.IsNullOrEmpty(UserName))
				return;

            string userName = UserName;
			string domain = Domain;
			

            if (userName.Contains("@"))
            {
                if (string.IsNullOrEmpty(domain))
                    domain = userName.Substring(userName.IndexOf('@') + 1);

                userName = userName.Substring(0, userName.IndexOf('@'));
            }
            else if (userName.Contains(@"\"))
            {
                if (string.IsNullOrEmpty(domain))
                    domain = userName.Substring(0, userName.IndexOf('\\'));

                userName = userName.Substring(userName.IndexOf('\\') + 1);

            }

            // When a preceding authentication activity exists, its user name and password go to
            // the LDAP query; otherwise the overload without credentials is called.
            var authentication = SetActiveDirectoryAuthentication.FindPreceding(this);
            if (authentication != null)
            {
                // Only GroupNameStyle 1 is passed as true; every other value is passed as false.
                OutputResult = LdapDirectory.GetADGroupsWhereMemberOf(string.Format("LDAP://{0}", domain), userName, authentication.UserName,
                                         authentication.Password, GroupNameStyle == 1, Filter);
            }
            else 
            {
                OutputResult = LdapDirectory.GetADGroupsWhereMemberOf(string.Format("LDAP://{0}", domain), userName, 
                    GroupNameStyle == 1, Filter);
            }
            
		}
	}
}
