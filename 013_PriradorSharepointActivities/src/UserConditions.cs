using System;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WorkflowActions;
using Microsoft.SharePoint.Workflow;
using System.Web.Hosting;
using System.Workflow.Runtime;

namespace Prirador.Sharepoint.Activities
{
    public static class UserConditions
    {
        /// <summary>
        /// Checks whether the user is assigned to a role
        /// </summary>
        public static bool IsUserRoleAssigned(WorkflowContext context, string listId, int listItem, string role, string userName)
        {
            // An empty user name ends the check before CheckRole is called, so the other arguments
            // are not consulted.
            if (String.IsNullOrEmpty(userName))
                return false;

            try
            {
                return Prirador.Sharepoint.Activities.Permissions.PermissionRequestCommitter.CheckRole(context, listId, listItem, role, userName);
            }
            catch (Exception ex)
            {
                // Logging happens before the rethrow so the failure is visible in workflow history
                // even though the condition faults.
                LogHistoryEvent(context, ex.Message, ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Checks whether the user is a member of the SharePoint group
        /// </summary>
        public static bool IsUserPartOfSharepointGroup(WorkflowContext context, string listId, int listItem, string user, string sharepointGroup)
        {
            if (String.IsNullOrEmpty(user))
                return false;
            if (String.IsNullOrEmpty(sharepointGroup))
                return false;
            try
            {
                return Prirador.Sharepoint.Activities.Permissions.PermissionRequestCommitter.IsGroupMember(context, listId, listItem, user, sharepointGroup);
            }
            catch (Exception ex)
            {
                LogHistoryEvent(context, ex.Message, ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Checks whether the user is a member of this Active Directory group
        /// </summary>
        public static bool IsUserPartOfADGroup(WorkflowContext context, string listId, int listItem, string user, string adGroup, string domain)
        {
            if (String.IsNullOrEmpty(user))
                return false;
            if (String.IsNullOrEmpty(adGroup))
                return false;
            try
            {
                string userToCheck = user;
                string domainName = domain;

                if (userToCheck.Contains("@"))
                {
                    if (string.IsNullOrEmpty(domainName))
                        domainName = user.Substring(user.IndexOf('@') + 1);
                    // The account part is stripped even when an explicit domain argument is used.
                    userToCheck = user.Substring(0, user.IndexOf('@'));
                }
                else if (userToCheck.Contains(@"\"))
                {
                    // For example, "CORP\svc" with an empty domain gives domainName "CORP" and
                    // userToCheck "svc". A name with neither separator is passed unchanged.
                    if (string.IsNullOrEmpty(domainName))
                        domainName = user.Substring(0, user.IndexOf('\\'));
                    userToCheck = user.Substring(user.IndexOf('\\') + 1);
                }

                bool returnValue = false;

                // Impersonate switches to the hosting process identity for the LDAP queries and
                // reverts it when the using block ends.
                using (HostingEnvironment.Impersonate())
                {
                    // The group name is resolved to a distinguished name first, because the
                    // membership test is made against that DN.
                    string dn = Prirador.Sharepoint.Activities.Net.Ldap.LdapDirectory.GetDistinguishedName(String.Format("LDAP://{0}", domainName), adGroup, null, null);
                    returnValue = Prirador.Sharepoint.Activities.Net.Ldap.LdapDirectory.IsUserPartOfADGroup(String.Format("LDAP://{0}", domainName), dn, userToCheck);
                }

                return returnValue;
            }
            catch (Exception ex)
            {
                LogHistoryEvent(context, ex.Message, ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Logs the error to the workflow history
        /// </summary>
        internal static void LogHistoryEvent(WorkflowContext context, string shortDescription, string longDescription)
        {
            // Without a context, or when either description is missing, nothing is written and the
            // method returns quietly.
            if ((context == null) || (shortDescription == null) || (String.IsNullOrEmpty(longDescription)))
                return;

            // The event is recorded against the current workflow instance and the context's
            // associator user, with the exception message as the short text and the full exception
            // as the details.
            SPWorkflow.CreateHistoryEvent(context.Web, WorkflowEnvironment.WorkflowInstanceId, 10, context.AssociatorUser, TimeSpan.MinValue, shortDescription, longDescription, string.Empty);
        }

        /// <summary>
        /// Checks whether the user is valid in active directory
        /// </summary>
        public static bool IsMemberExistInAD(WorkflowContext context, string listId, int listItem, string user, string domain)
        {
            bool returnValue = false;

            if (String.IsNullOrEmpty(user))
                return false;

            try
            {
                string userToCheck = user;
                string domainName = domain;

                if (userToCheck.Contains("@"))
                {
                    if (string.IsNullOrEmpty(domainName))
                        domainName = user.Substring(user.IndexOf('@') + 1);
                    userToCheck = user.Substring(0, user.IndexOf('@'));
                }
                else if (userToCheck.Contains(@"\"))
                {
                    if (string.IsNullOrEmpty(domainName))
                        domainName = user.Substring(0, user.IndexOf('\\'));
                    userToCheck = user.Substring(user.IndexOf('\\') + 1);
                }

                // The user counts as existing when the distinguished name lookup returns, and the
                // returned name itself is ignored.
                try
                {
                    Net.Ldap.LdapDirectory.GetDistinguishedName(String.Format("LDAP://{0}", domainName), userToCheck);
                    returnValue = true;
                }
                catch (ArgumentException aex)
                {
                    // An ArgumentException from the lookup is logged and turns into a false
                    // result. Any other exception reaches the outer catch and is rethrown.
                    LogHistoryEvent(context, aex.Message, aex.ToString());
                }

                return returnValue;
            }
            catch (Exception ex)
            {
                LogHistoryEvent(context, ex.Message, ex.ToString());
                throw;
            }
        }
    }
}
