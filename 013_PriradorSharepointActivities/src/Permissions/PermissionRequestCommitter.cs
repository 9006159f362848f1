/*
 * Applies batches of queued SharePoint permission changes. Commit walks the collection of
 * PermissionRequest objects in order and dispatches each by its Action to a private handler. Each
 * handler reopens the site and web by ID under elevated privileges and loads the list item. It
 * edits the item's role assignments through the shared static helpers, then saves with
 * SystemUpdate, retrying when the save fails. The helpers turn a login or group name into a
 * principal, test whether a principal holds a named role definition on an item, and add, strip or
 * clear assignments. An exception from any request stops the requests after it.
 */
namespace Prirador.Sharepoint.Activities.Permissions
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Transactions;
    using System.Workflow.ComponentModel;
    using System.Workflow.Runtime;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.WorkflowActions;
    using Microsoft.SharePoint.Utilities;

    /// <summary>
    /// Implements IPendingWork, so Commit, Complete and MustCommit receive the batch as an
    /// ICollection. The class has no instance fields, so the single Instance object can serve every
    /// batch.
    /// </summary>
    internal class PermissionRequestCommitter : IPendingWork
    {
        /// <summary>
        /// Replaces the access of the listed principals on one item. It breaks inheritance, keeping
        /// copies of the inherited assignments, and drops guest-only assignments. It removes every
        /// assignment each principal holds, then grants each requested level to each principal that
        /// lacks it. Example: User "a;b" with PermissionLevel "Read, Contribute" gives four HasRole
        /// checks and up to four AddRoleAssignment calls.
        /// </summary>
        private void AddItemPermission(PermissionRequest pr)
        {
            if (pr == null)
                throw new ArgumentNullException("pr");

            if (pr.User == null)
                throw new ArgumentNullException("pr.User");

            if (pr.PermissionLevel == null)
                throw new ArgumentNullException("pr.PermissionLevel");

            // The site and web are opened by ID inside the delegate so that they carry the
            // elevated identity. The using blocks dispose them when the delegate ends, whether it
            // returns or throws.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                int i = 0;
                using (SPSite elevatedSite = new SPSite(pr.SiteId))
                {
                    using (SPWeb elevatedWeb = elevatedSite.AllWebs[pr.WebId])
                    {
                        SPList list = elevatedWeb.Lists[pr.ListId];
                        SPListItem item = list.GetItemById(pr.ItemId);
                        while (true)
                        {
                            if (!item.HasUniqueRoleAssignments)
                            {
                                item.BreakRoleInheritance(true);
                            }
                            // Guest cleanup runs only while the item has fewer than 100
                            // assignments; at 100 or more it is skipped and guest-only assignments
                            // stay.
                            if (item.RoleAssignments.Count < 100)
                            {
                                RemoveGuestAssignments(item);
                            }
                            // justRemove is false here, but the item already has unique
                            // assignments from the step above, so each principal's existing
                            // assignment is removed rather than skipped.
                            foreach (var principal in SplitPrincipals(pr.User))
                            {
                                RemoveUserAssignments(item, principal.Trim(), false);
                            }
                            foreach (var permission in SplitPermissions(pr.PermissionLevel))
                            {
                                string permissioncheck = permission.Trim();
                                foreach (var principal in SplitPrincipals(pr.User))
                                {
                                    // HasRole loads its own copy of the item by ID and returns
                                    // false on any error it catches, so a failed lookup leads to
                                    // an add attempt.
                                    if (!HasRole(elevatedSite, elevatedWeb, pr.ListId.ToString(), pr.ItemId, permissioncheck, principal.Trim()))
                                    {
                                        item = AddRoleAssignment(elevatedWeb, item, permissioncheck, principal.Trim());
                                    }
                                }
                            }
                            // A failed save sends control back to the top of the loop, so the
                            // whole sequence of steps runs again on the same item object. The
                            // counter allows up to five SystemUpdate attempts in total (i = 0 to
                            // 4). The fifth failure is thrown, so the commit reports it.
                            try
                            {
                                item.SystemUpdate();
                                break;
                            }
                            catch
                            {
                                if (i <= 3)
                                {
                                    i++;
                                    continue;
                                }
                                throw;
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Grants the requested levels on the item identified by pr.ItemId, like the item variant
        /// but without first removing the principals' existing assignments. New levels are
        /// therefore added alongside whatever each principal already holds, and levels a principal
        /// already has are skipped through HasRole.
        /// </summary>
        private void AddListPermission(PermissionRequest pr)
        {
            if (pr == null)
                throw new ArgumentNullException("pr");

            if (pr.User == null)
                throw new ArgumentNullException("pr.User");

            if (pr.PermissionLevel == null)
                throw new ArgumentNullException("pr.PermissionLevel");

            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                int i = 0;
                using (SPSite elevatedSite = new SPSite(pr.SiteId))
                {
                    using (SPWeb elevatedWeb = elevatedSite.AllWebs[pr.WebId])
                    {
                        SPList list = elevatedWeb.Lists[pr.ListId];
                        SPListItem item = list.GetItemById(pr.ItemId);
                        while (true)
                        {
                            if (!item.HasUniqueRoleAssignments)
                            {
                                item.BreakRoleInheritance(true);
                            }
                            if (item.RoleAssignments.Count < 100)
                            {
                                RemoveGuestAssignments(item);
                            }
                            foreach (var permission in SplitPermissions(pr.PermissionLevel))
                            {
                                string permissioncheck = permission.Trim();
                                foreach (var principal in SplitPrincipals(pr.User))
                                {
                                    if (!HasRole(elevatedSite, elevatedWeb, pr.ListId.ToString(), pr.ItemId, permissioncheck, principal.Trim()))
                                    {
                                        item = AddRoleAssignment(elevatedWeb, item, permissioncheck, principal.Trim());
                                    }
                                }
                            }
                            // Same retry rule as the item variant: up to five save attempts, then
                            // the failure is thrown.
                            try
                            {
                                item.SystemUpdate();
                                break;
                            }
                            catch
                            {
                                if (i <= 3)
                                {
                                    i++;
                                    continue;
                                }
                                throw;
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Splits on commas and semicolons and drops empty entries; entries are not trimmed, so
        /// callers call Trim on each. Null or empty input gives an empty array, so the loops run
        /// zero times. Example: "Read;;Contribute " gives "Read" and "Contribute ", and the second
        /// becomes "Contribute" after Trim.
        /// </summary>
        private static string[] SplitPermissions(string value)
        {
            return string.IsNullOrEmpty(value) ? new string[0] :
                value.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Same splitting rule as SplitPermissions, applied to the list of logins or group names.
        /// </summary>
        private static string[] SplitPrincipals(string value)
        {
            return string.IsNullOrEmpty(value) ? new string[0] :
                value.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Takes access away on one item. Unlike the add handlers, PermissionLevel may be null or
        /// empty. In that case each listed principal's whole assignment is deleted. Otherwise only
        /// the named levels are unbound from principals that HasRole reports as holding them, and
        /// each assignment object stays in place.
        /// </summary>
        private void RemoveItemPermission(PermissionRequest pr)
        {
            if (pr == null)
                throw new ArgumentNullException("pr");

            if (pr.User == null)
                throw new ArgumentNullException("pr.User");

            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                int i = 0;
                using (SPSite elevatedSite = new SPSite(pr.SiteId))
                {
                    using (SPWeb elevatedWeb = elevatedSite.AllWebs[pr.WebId])
                    {
                        SPList list = elevatedWeb.Lists[pr.ListId];
                        SPListItem item = list.GetItemById(pr.ItemId);
                        while (true)
                        {
                            if (!item.HasUniqueRoleAssignments)
                            {
                                item.BreakRoleInheritance(true);
                            }
                            // With no level given, RemoveUserAssignments runs with justRemove
                            // true, which breaks inheritance itself if it is still on.
                            if (string.IsNullOrEmpty(pr.PermissionLevel))
                            {
                                foreach (var principal in SplitPrincipals(pr.User))
                                {
                                    RemoveUserAssignments(item, principal.Trim(), true);
                                }
                            }
                            else
                            {
                                foreach (var permission in SplitPermissions(pr.PermissionLevel))
                                {
                                    string permissioncheck = permission.Trim();
                                    foreach (var principal in SplitPrincipals(pr.User))
                                    {
                                        if (HasRole(elevatedSite, elevatedWeb, pr.ListId.ToString(), pr.ItemId, permissioncheck, principal.Trim()))
                                        {
                                            item = RemoveRoleBinding(elevatedWeb, item, permissioncheck, principal.Trim());
                                        }
                                    }
                                }
                            }
                            // Same retry rule: up to five save attempts, after which the failure
                            // is thrown.
                            try
                            {
                                item.SystemUpdate();
                                break;
                            }
                            catch
                            {
                                if (i <= 3)
                                {
                                    i++;
                                    continue;
                                }
                                throw;
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Restores inheritance on the item. The item is fetched again at the top of each pass, so
        /// a retry works on a fresh object rather than on the one whose save failed. An item that
        /// already inherits leaves the loop without a save. Failed saves follow the five-attempt
        /// rule used by the other handlers.
        /// </summary>
        private void ResetItemPermission(PermissionRequest pr)
        {
            if (pr == null)
                throw new ArgumentNullException("pr");

            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                int i = 0;
                using (SPSite elevatedSite = new SPSite(pr.SiteId))
                {
                    using (SPWeb elevatedWeb = elevatedSite.AllWebs[pr.WebId])
                    {
                        SPList list = elevatedWeb.Lists[pr.ListId];
                        while (true)
                        {
                            SPListItem item = list.GetItemById(pr.ItemId);
                            if (item.HasUniqueRoleAssignments)
                            {
                                item.ResetRoleInheritance();
                                try
                                {
                                    item.SystemUpdate();
                                    break;
                                }
                                catch
                                {
                                    if (i <= 3)
                                    {
                                        i++;
                                        continue;
                                    }
                                    throw;
                                }
                            }
                            else
                                break;
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Leaves the item with unique permissions and no assignments at all. As in the reset
        /// handler, the item is fetched again at the top of each retry pass before the clearing
        /// step is repeated.
        /// </summary>
        private void BreakItemPermission(PermissionRequest pr)
        {
            if (pr == null)
                throw new ArgumentNullException("pr");

            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                int i = 0;
                using (SPSite elevatedSite = new SPSite(pr.SiteId))
                {
                    using (SPWeb elevatedWeb = elevatedSite.AllWebs[pr.WebId])
                    {
                        SPList list = elevatedWeb.Lists[pr.ListId];
                        while (true)
                        {
                            SPListItem item = list.GetItemById(pr.ItemId);
                            // Remove all permissions
                            BreakAndClearAssignments(item);
                            try
                            {
                                item.SystemUpdate();
                                break;
                            }
                            catch
                            {
                                if (i <= 3)
                                {
                                    i++;
                                    continue;
                                }
                                throw;
                            }
                        }
                    }
                }
            });
        }


        #region IPendingWork Members

        /// <summary>
        /// Each element is cast to PermissionRequest by the foreach, so an element of another type
        /// throws InvalidCastException. An Action value with no case is silently ignored. The
        /// transaction argument is not used. Requests run one after another, and an exception from
        /// a handler propagates and stops the rest.
        /// </summary>
        public void Commit(Transaction transaction, ICollection items)
        {
            foreach (PermissionRequest pr in items)
            {
                switch (pr.Action)
                {
                    case ItemPermissionTypes.AddItemPermission:
                        AddItemPermission(pr);
                        break;
                    case ItemPermissionTypes.AddListPermission:
                        AddListPermission(pr);
                        break;
                    case ItemPermissionTypes.RemoveItemPermission:
                        RemoveItemPermission(pr);
                        break;
                    case ItemPermissionTypes.ResetItemPermission:
                        ResetItemPermission(pr);
                        break;
                    case ItemPermissionTypes.BreakItemPermission:
                        BreakItemPermission(pr);
                        break;
                }
            }
        }

        /// <summary>
        /// Nothing is held between Commit and Complete, so there is nothing to release whether or
        /// not the batch succeeded.
        /// </summary>
        public void Complete(bool succeeded, ICollection items)
        {
            return;
        }

        /// <summary>
        /// Reports that every batch needs committing, regardless of its contents.
        /// </summary>
        public bool MustCommit(ICollection items)
        {
            return true;
        }

        #endregion

        /// <summary>
        /// A shared instance. The class has no per-instance state, so one object serves every
        /// caller.
        /// </summary>
        internal readonly static PermissionRequestCommitter Instance = new PermissionRequestCommitter();

        /// <summary>
        /// Resolves the principal, finds its assignment on the item and checks whether that
        /// assignment's bindings include the role definition named by level. The GUID parse and the
        /// list and item lookups sit outside the try. Malformed list text therefore throws
        /// FormatException from the Guid constructor. Any exception raised inside the try, such as
        /// one from resolving the principal or finding the definition, is swallowed and gives
        /// false.
        /// </summary>
        internal static bool HasRole(SPSite elevatedSite, SPWeb elevatedWeb, string list, int item, string level, string user)
        {
            bool flag = false;

            // The list argument must be GUID text. Callers pass pr.ListId.ToString() for this
            // reason.
            var ListGuid = new Guid(list);

            SPList oList = elevatedWeb.Lists[ListGuid];

            SPListItem oListItem = oList.GetItemById(item);

            try
            {
                SPPrincipal principal = ResolvePrincipal(elevatedSite, user);
                SPRoleAssignment role = oListItem.RoleAssignments.GetAssignmentByPrincipal(principal);
                if (role != null)
                {
                    flag = role.RoleDefinitionBindings.Contains(elevatedWeb.RoleDefinitions[level]);
                }
            }
            catch
            {
            }
            return flag;
        }

        /// <summary>
        /// Checks the permissions.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="list">The list.</param>
        /// <param name="item">The item.</param>
        /// <param name="level">The level.</param>
        /// <param name="user">The user.</param>
        /// <returns></returns>
        public static bool CheckRole(WorkflowContext context, string list, int item, string level, string user)
        {
            // SPSite built from the workflow web's URL followed by OpenWeb with no arguments opens
            // that same web, so the check runs elevated against the workflow's own web. The flag
            // is captured by the delegate and set inside it.
            bool flag = false;

            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite elevatedSite = new SPSite(context.Web.Url))
                {
                    using (SPWeb elevatedWeb = elevatedSite.OpenWeb())
                    {
                        flag = HasRole(elevatedSite, elevatedWeb, list, item, level, user);
                    }
                }
            });

            return flag;
        }


        /// <summary>
        /// Checks the user.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="list">The list.</param>
        /// <param name="item">The item.</param>
        /// <param name="user">The user.</param>
        /// <param name="group">The group.</param>
        /// <returns></returns>
        public static bool IsGroupMember(WorkflowContext context, string list, int item, string user, string group)
        {
            // The group is found by name among the web's site groups, and each of its users' login
            // names is compared to user ignoring case. The loop does not stop at a match; the
            // result is true if any login matched.
            bool flag = false;

            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite elevatedSite = new SPSite(context.Site.ID))
                {
                    using (SPWeb elevatedWeb = elevatedSite.AllWebs[context.Web.ID])
                    {
                        SPGroup gp = elevatedWeb.SiteGroups[group];
                        foreach (SPUser userr in gp.Users)
                        {
                            if (userr.LoginName.Equals(user, StringComparison.OrdinalIgnoreCase))
                            {
                                flag = true;
                            }
                        }
                    }
                }
            });

            return flag;
        }

        /// <summary>
        /// Gets the user.
        /// </summary>
        /// <param name="site">The site.</param>
        /// <param name="account">The account.</param>
        /// <returns></returns>
        public static SPPrincipal ResolvePrincipal(SPSite site, string account)
        {
            // A valid login is passed to EnsureUser on the root web, which also adds the user to
            // the site when absent. Any other text is compared, case-sensitively, with the names
            // of the root web's site groups. When neither matches, the result is null.
            // AddRoleAssignment and RemoveRoleBinding turn a null result into an
            // ArgumentException, and HasRole catches the failure it causes.
            SPPrincipal principal = null;

            if (SPUtility.IsLoginValid(site, account))
            {
                principal = site.RootWeb.EnsureUser(account);

            }
            else
            {
                foreach (SPGroup group in site.RootWeb.SiteGroups)
                {
                    if (group.Name == account)
                    {
                        principal = group;
                    }
                }
            }

            return principal;
        }


        /// <summary>
        /// Clears the role assignments.
        /// </summary>
        /// <param name="item">The item.</param>
        public static void RemoveGuestAssignments(SPListItem item)
        {
            // Does nothing on an item that still inherits. The member IDs are collected first and
            // removed afterwards, so the RoleAssignments collection is not changed while it is
            // being enumerated. Only assignments whose one binding is the web's Guest role are
            // taken; an assignment with Guest plus another level stays.
            if (!item.HasUniqueRoleAssignments)
            {
                return;
            }
            List<int> list = new List<int>();
            foreach (SPRoleAssignment assignment in item.RoleAssignments)
            {
                if ((assignment.RoleDefinitionBindings.Count == 1) && assignment.RoleDefinitionBindings.Contains(item.Web.RoleDefinitions.GetByType(SPRoleType.Guest)))
                {
                    list.Add(assignment.Member.ID);
                }
            }
            foreach (int num in list)
            {
                item.RoleAssignments.RemoveById(num);
            }
        }

        /// <summary>
        /// Clears the role assignments.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="principal">The principal.</param>
        /// <param name="justRemove">if set to <c>true</c> [just remove].</param>
        public static void RemoveUserAssignments(SPListItem item, string principal, bool justRemove)
        {
            // With justRemove true, an inheriting item gets unique assignments before the removal.
            // With justRemove false, an inheriting item is left unchanged. Assignments are matched
            // by member ID against the resolved principal, and the IDs are gathered before removal
            // for the same enumeration reason as the guest cleanup.
            List<int> list = new List<int>();
            if (!item.HasUniqueRoleAssignments && (justRemove != false))
            {
                item.BreakRoleInheritance(true);
            }
            else if (!item.HasUniqueRoleAssignments)
            {
                return;
            }
            SPPrincipal elevatedUser = ResolvePrincipal(item.Web.Site, principal);
            foreach (SPRoleAssignment assignment in item.RoleAssignments)
            {
                if (assignment.Member.ID == elevatedUser.ID)
                {
                    list.Add(assignment.Member.ID);
                }
            }
            foreach (int num in list)
            {
                item.RoleAssignments.RemoveById(num);
            }
        }

        /// <summary>
        /// Clears the role assignments.
        /// </summary>
        /// <param name="item">The item.</param>
        public static void BreakAndClearAssignments(SPListItem item)
        {
            // Breaking inheritance with copying on and then removing every collected member ID
            // deletes the copied assignments as well. The item ends with unique permissions and no
            // assignments.
            if (!item.HasUniqueRoleAssignments)
            {
                item.BreakRoleInheritance(true);
            }
            List<int> list = new List<int>();
            foreach (SPRoleAssignment assignment in item.RoleAssignments)
            {
                list.Add(assignment.Member.ID);
            }
            foreach (int num in list)
            {
                item.RoleAssignments.RemoveById(num);
            }
        }

        /// <summary>
        /// Adds the or update item permission.
        /// </summary>
        /// <param name="web">The web.</param>
        /// <param name="item">The item.</param>
        /// <param name="level">The level.</param>
        /// <param name="user">The user.</param>
        /// <returns></returns>
        public static SPListItem AddRoleAssignment(SPWeb web, SPListItem item, string level, string user)
        {
            // The level is looked up by name in the web's role definitions before the principal is
            // resolved. A new assignment carrying only that binding is added to the item. The same
            // item object is returned, which the handlers store back into their item variable
            // before saving.
            if (!item.HasUniqueRoleAssignments)
            {
                item.BreakRoleInheritance(true);
            }
            SPRoleDefinition definition = web.RoleDefinitions[level];

            var requestedUser = ResolvePrincipal(web.Site, user);
            if (requestedUser == null)
                throw new ArgumentException(string.Format("user:{0} is not a valid sharepoint user!", user));

            SPRoleAssignment roleAssignment = new SPRoleAssignment(requestedUser);
            roleAssignment.RoleDefinitionBindings.Add(definition);
            item.RoleAssignments.Add(roleAssignment);
            return item;
        }

        /// <summary>
        /// Removes the item permission.
        /// </summary>
        /// <param name="web">The web.</param>
        /// <param name="item">The item.</param>
        /// <param name="level">The level.</param>
        /// <param name="user">The user.</param>
        /// <returns></returns>
        public static SPListItem RemoveRoleBinding(SPWeb web, SPListItem item, string level, string user)
        {
            // Removes one binding from the principal's existing assignment rather than deleting
            // the assignment. If the principal has no assignment on the item, nothing changes. The
            // same item object is returned for the callers' reassignment.
            if (!item.HasUniqueRoleAssignments)
            {
                item.BreakRoleInheritance(true);
            }
            SPRoleDefinition roleDef = web.RoleDefinitions[level];
            var requestedUser = ResolvePrincipal(web.Site, user);
            if (requestedUser == null)
                throw new ArgumentException(string.Format("user:{0} is not a valid sharepoint user!", user));

            SPRoleAssignment roleAssignment = item.RoleAssignments.GetAssignmentByPrincipal(requestedUser);
            if (roleAssignment != null)
            {
                roleAssignment.RoleDefinitionBindings.Remove(roleDef);
                // The binding removal is written through the assignment's own Update, separate
                // from the item save the calling handler performs.
                roleAssignment.Update();
            }
            return item;
        }
    }
}
