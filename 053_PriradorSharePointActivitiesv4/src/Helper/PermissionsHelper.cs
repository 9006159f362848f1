/*
 * Strips role assignments from SharePoint webs, lists and list items, and resolves text input to
 * SharePoint principals. Every Remove method first copies the member IDs of all role assignments
 * and removes them in a second loop, so the collection being enumerated is not changed
 * mid-foreach. The plain Remove variants return early when the object inherits its permissions;
 * the RemoveAll variants skip that check. ResolvePrincipal tries a group by ID, then a group by
 * name, then a user by login, by EnsureUser and by email. ResolveSPUser runs the user part of that
 * chain alone, and ResolveGroupOwner combines a site group lookup with it.
 */
namespace Prirador.SharePoint.Activities.v4.Helper
{
    using System;
    using System.Collections.Generic;
    using Microsoft.SharePoint;

    internal static class PermissionsHelper
    {
        /// <summary>
        /// Removes all rights of all principals if the web has unique permissions
        /// </summary>
        /// <param name="currentWeb">
        /// current <see cref="SPWeb"/>
        /// </param>
        internal static void RemoveSitePermissions(SPWeb currentWeb)
        {
            // The null check comes first so callers get an ArgumentNullException naming the
            // parameter rather than a failure on the property access below.
            if (currentWeb == null)
            {
                throw new ArgumentNullException("currentWeb");
            }

            // A web that inherits its permissions is left unchanged.
            if (!currentWeb.HasUniqueRoleAssignments)
            {
                return;
            }

            // The IDs are copied out first because the second loop removes entries from the same
            // RoleAssignments collection.
            List<int> principalsIds = new List<int>();

            foreach (SPRoleAssignment roleAssignment in currentWeb.RoleAssignments)
            {
                principalsIds.Add(roleAssignment.Member.ID);
            }

            foreach (int principalId in principalsIds)
            {
                // RemoveById takes the principal's ID, taken from Member.ID, and removes that
                // principal's whole assignment with all its role bindings.
                currentWeb.RoleAssignments.RemoveById(principalId);
            }
        }

        /// <summary>
        /// Removes all rights of all principals
        /// </summary>
        /// <param name="currentWeb">
        /// current <see cref="SPWeb"/>
        /// </param>
        internal static void RemoveAllSitePermissions(SPWeb currentWeb)
        {
            if (currentWeb == null)
            {
                throw new ArgumentNullException("currentWeb");
            }

            // Unlike RemoveSitePermissions, there is no HasUniqueRoleAssignments check here; it
            // removes whatever the web's RoleAssignments contains.
            List<int> principalsIds = new List<int>();

            foreach (SPRoleAssignment roleAssignment in currentWeb.RoleAssignments)
            {
                principalsIds.Add(roleAssignment.Member.ID);
            }

            foreach (int principalId in principalsIds)
            {
                currentWeb.RoleAssignments.RemoveById(principalId);
            }
        }

        /// <summary>
        /// Removes all rights of all principals if the list has unique permissions
        /// </summary>
        /// <param name="currentList">
        /// current <see cref="SPList"/>
        /// </param>
        internal static void RemoveListPermissions(SPList currentList)
        {
            if (currentList == null)
            {
                throw new ArgumentNullException("currentList");
            }

            // A list that inherits its permissions returns here, before Update is ever called.
            if (!currentList.HasUniqueRoleAssignments)
            {
                return;
            }

            List<int> principalsIds = new List<int>();

            foreach (SPRoleAssignment roleAssignment in currentList.RoleAssignments)
            {
                principalsIds.Add(roleAssignment.Member.ID);
            }

            foreach (int principalId in principalsIds)
            {
                currentList.RoleAssignments.RemoveById(principalId);
            }

            // Update persists the list after removal and runs even when the collection was already
            // empty.
            currentList.Update();
        }

        /// <summary>
        /// Removes all rights of all principals
        /// </summary>
        /// <param name="currentList">
        /// current <see cref="SPList"/>
        /// </param>
        internal static void RemoveAllListPermissions(SPList currentList)
        {
            if (currentList == null)
            {
                throw new ArgumentNullException("currentList");
            }

            // Same collect-then-remove pattern as above, but without the inheritance check.
            List<int> principalsIds = new List<int>();

            foreach (SPRoleAssignment roleAssignment in currentList.RoleAssignments)
            {
                principalsIds.Add(roleAssignment.Member.ID);
            }

            foreach (int principalId in principalsIds)
            {
                currentList.RoleAssignments.RemoveById(principalId);
            }

            currentList.Update();
        }

        /// <summary>
        /// Removes all rights of all principals if the item has unique permissions
        /// </summary>
        /// <param name="currentItem">
        /// current <see cref="SPListItem"/>
        /// </param>
        internal static void RemoveListItemPermissions(SPListItem currentItem)
        {
            if (currentItem == null)
            {
                throw new ArgumentNullException("currentItem");
            }

            // An item that inherits its permissions returns here without removing anything or
            // calling Update.
            if (!currentItem.HasUniqueRoleAssignments)
            {
                return;
            }

            List<int> principalsIds = new List<int>();

            foreach (SPRoleAssignment roleAssignment in currentItem.RoleAssignments)
            {
                principalsIds.Add(roleAssignment.Member.ID);
            }

            foreach (int principalId in principalsIds)
            {
                currentItem.RoleAssignments.RemoveById(principalId);
            }

            // Update saves the item with its emptied role assignments.
            currentItem.Update();
        }

        /// <summary>
        /// Removes all rights of all principals
        /// </summary>
        /// <param name="currentItem">
        /// current <see cref="SPListItem"/>
        /// </param>
        internal static void RemoveAllListItemPermissions(SPListItem currentItem)
        {
            if (currentItem == null)
            {
                throw new ArgumentNullException("currentItem");
            }

            // Same collect-then-remove pattern for items, with no inheritance check.
            List<int> principalsIds = new List<int>();

            foreach (SPRoleAssignment roleAssignment in currentItem.RoleAssignments)
            {
                principalsIds.Add(roleAssignment.Member.ID);
            }

            foreach (int principalId in principalsIds)
            {
                currentItem.RoleAssignments.RemoveById(principalId);
            }

            currentItem.Update();
        }

        /// <summary>
        /// Resolves the principal.
        /// </summary>
        /// <param name="currentWeb">The current web.</param>
        /// <param name="principal">The principal.</param>
        /// <returns>principal</returns>
        internal static SPPrincipal ResolvePrincipal(SPWeb currentWeb, string principal)
        {
            // Stays null if no lookup succeeds, so callers must check the result for null.
            SPPrincipal retVal = null;
            SPGroup principalAsSPGroup = null;
            SPUser principalAsSPUser = null;

            // --- Resolve groups by using its ID
            try
            {
                // --- Try to get the group by its ID
                principalAsSPGroup = currentWeb.Groups.GetByID(int.Parse(principal));
            }
            catch
            {
            }

            // --- Resolve groups by using its name
            if (principalAsSPGroup == null)
            {
                // The name lookup runs only when the ID lookup found nothing. int.Parse throws on
                // null or non-numeric text, and that exception is swallowed. Example: "Site
                // Owners" fails to parse and is then looked up by name. "7" is tried as group ID 7
                // first, and only if no such group exists is it tried as the name "7".
                try
                {
                    // --- Try to get the group by its name
                    principalAsSPGroup = currentWeb.Groups.GetByName(principal);
                }
                catch
                {
                }
            }

            // --- Do anything only if the input is a group
            if (principalAsSPGroup != null)
            {
                // Once a group is found it is the result, and the user lookups below are skipped.
                retVal = principalAsSPGroup;
            }

            // --- Resolve users
            if (principalAsSPGroup == null)
            {
                // --- Resolve users by using the claim provider.
                // --- The user exits in SharePoint already.
                try
                {
                    // --- Try to get the user by its login name
                    principalAsSPUser = currentWeb.AllUsers[principal];
                }
                catch
                {
                }

                // --- Add the new user
                if (principalAsSPUser == null)
                {
                    // EnsureUser runs only when the login is not already among the web's users,
                    // and it may add that login to the site as a side effect.
                    try
                    {
                        // --- Try to add the user
                        principalAsSPUser = currentWeb.EnsureUser(principal);
                    }
                    catch
                    {
                    }
                }

                // --- Add the new user
                if (principalAsSPUser == null)
                {
                    // Email lookup is the last fallback, reached only when both login-based
                    // attempts returned nothing.
                    try
                    {
                        // --- Try to get the user by email
                        principalAsSPUser = currentWeb.Users.GetByEmail(principal);
                    }
                    catch
                    {
                    }
                }
            }

            // --- Do anything only if the input is a user
            if (principalAsSPUser != null)
            {
                // The user block runs only when no group was found, so this never overwrites a
                // group result.
                retVal = principalAsSPUser;
            }

            return retVal;
        }

        /// <summary>
        /// Resolves the SP user.
        /// </summary>
        /// <param name="currentWeb">The current web.</param>
        /// <param name="principal">The principal.</param>
        /// <returns>resolved SPUser object</returns>
        internal static SPUser ResolveSPUser(SPWeb currentWeb, string principal)
        {
            SPUser retVal = null;

            // Resolve users by using the claim provider.
            // The user exits in SharePoint already.
            try
            {
                // The AllUsers indexer throws when the login is unknown; the exception is
                // swallowed so the next attempt can run.
                retVal = currentWeb.AllUsers[principal];
            }
            catch
            {
            }

            // Add the new user
            if (retVal == null)
            {
                try
                {
                    retVal = currentWeb.EnsureUser(principal);
                }
                catch
                {
                }
            }

            // Add the new user
            if (retVal == null)
            {
                try
                {
                    retVal = currentWeb.Users.GetByEmail(principal);
                }
                catch
                {
                }
            }

            // Null when lookup by login, EnsureUser and lookup by email all fail.
            return retVal;
        }

        /// <summary>
        /// Resolves the group owner.
        /// </summary>
        /// <param name="currentWeb">The current web.</param>
        /// <param name="owner">The owner.</param>
        /// <returns>group owner member</returns>
        internal static SPMember ResolveGroupOwner(SPWeb currentWeb, string owner)
        {
            SPMember groupOwner = null;

            // A null or empty owner falls back to the web's author instead of being resolved as
            // text.
            if (!string.IsNullOrEmpty(owner))
            {
                // --- Get a group
                try
                {
                    // SiteGroups holds the site collection's groups, unlike the web-level Groups
                    // used by ResolvePrincipal. Its indexer throws for an unknown name, and that
                    // exception is swallowed.
                    groupOwner = currentWeb.SiteGroups[owner];
                }
                catch (Exception)
                {
                }

                // --- Get a user
                if (groupOwner == null)
                {
                    // SPUser derives from SPMember, so the result is either a site group or a
                    // user, or null if neither resolves.
                    groupOwner = ResolveSPUser(currentWeb, owner);
                }
            }
            else
            {
                string ownerLoginName = currentWeb.Author.LoginName;
                // The author's login goes through the same user chain, so it may be added to the
                // site through EnsureUser.
                groupOwner = ResolveSPUser(currentWeb, ownerLoginName);
            }

            return groupOwner;
        }
    }
}
