using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Activation;
using Microsoft.SharePoint;
using Prirador.SharePoint.Activities.v4.Helper;
using Prirador.SharePoint.Activities.v4.ServiceModel.Contracts;
using Prirador.SharePoint.Activities.v4.ServiceModel.Model.PermissionsProcessing.Request;
using Prirador.SharePoint.Activities.v4.ServiceModel.Model.PermissionsProcessing.Response;
using Prirador.SharePoint.Activities.v4.ServiceModel.Services.Base;


namespace Prirador.SharePoint.Activities.v4.ServiceModel.Services
{
    /// <summary>
    /// WCF service class behind IPermissionsProcessing, built on LicensedService. The
    /// AspNetCompatibilityRequirements attribute set to Required means the service can only be
    /// hosted with ASP.NET compatibility mode switched on, so its requests run through the ASP.NET
    /// pipeline.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Dificult to eliminate it due to extending of BaseService abstract class.")]
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Required)]
    public class PermissionsProcessing : LicensedService, IPermissionsProcessing
    {
        #region IPermissionsProcessing Members

        /// <summary>
        ///     Adds the user to specified SharePoint group on the specified SharePoint site.
        /// </summary>
        /// <param name="postData">The add remove user request model.</param>
        public void AddUserToSharePointGroup(AddRemoveUserRequestModel postData)
        {
            // Validation runs before any SharePoint object is opened, so a request rejected here
            // never touches the site.
            this.ValidatePostData(postData);

            // The site object and the web opened from it belong to this method alone and are
            // disposed by the using blocks, whether the call returns normally or throws from any
            // of the not-found checks below.
            using (var site = SPServiceHelper.CreateSite(postData.SiteUrl))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    SPGroup group = null;

                    try
                    {
                        // Group is tried first as a numeric ID: '15' looks up group 15, while
                        // 'Approvers' makes int.Parse throw and the empty catch leaves group null.
                        // A group whose name is numeric, such as '42', only reaches the name
                        // lookup below if no group has ID 42.
                        group = web.Groups.GetByID(int.Parse(postData.Group));
                    }
                    catch
                    {
                    }

                    // Name lookup runs only when the ID path found nothing; its own failure is
                    // swallowed as well, so both paths end in the single not-found check that
                    // follows.
                    if (group == null)
                    {
                        try
                        {
                            group = web.Groups.GetByName(postData.Group);
                        }
                        catch
                        {
                        }
                    }

                    // Reached only when neither the ID nor the name matched; the exception leaves
                    // both using blocks, so nothing has been changed on the site.
                    if (group == null)
                    {
                        throw new SPException(
                            string.Format(
                                "Group with ID or name equals '{0}' is not found on the site '{1}'. Try other group ID/name or other site url.",
                                postData.Group,
                                postData.SiteUrl));
                    }

                    SPUser user = null;
                    // User may hold several entries separated by semicolons only;
                    // RemoveEmptyEntries drops blanks, so 'alice; bob;' yields 'alice' and ' bob',
                    // and each is trimmed at lookup. An empty User gives no entries at all, and
                    // the loop then adds nobody without raising an error.
                    string[] loginNames = postData.User.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                    foreach (string loginName in loginNames)
                    {
                        // Reset on every pass because each lookup below runs only while user is
                        // null; without this, the second entry would keep the first entry's user,
                        // skip all three lookups and add that same user again.
                        user = null;

                        try
                        {
                            // First tries the web's AllUsers collection by login name; the indexer
                            // throws for an unknown name, which the catch turns into a null so the
                            // next strategy runs.
                            user = web.AllUsers[loginName.Trim()];
                        }
                        catch
                        {
                        }

                        if (user == null)
                        {
                            try
                            {
                                // EnsureUser resolves the name and adds it to the web as a user if
                                // it is valid but not yet there, so this fallback can itself write
                                // to the web before any group change.
                                user = web.EnsureUser(loginName.Trim());
                            }
                            catch
                            {
                            }
                        }

                        if (user == null)
                        {
                            try
                            {
                                // Last attempt treats the entry as an e-mail address and searches
                                // the web's Users collection for it.
                                user = web.Users.GetByEmail(loginName.Trim());
                            }
                            catch
                            {
                            }
                        }

                        if (user == null)
                        {
                            // The trace records the entry untrimmed, exactly as it appeared in the
                            // request.
                            TraceProvider.WriteTrace(
                                string.Format(
                                    "User with the following login name or email '{0}' was not found on the following site '{1}'. Try other user login name/e-mail or site url.",
                                    loginName,
                                    postData.SiteUrl));
                            // A single-entry request fails outright, while in a multi-entry
                            // request an unresolved name is only traced: for 'alice;nobody' alice
                            // is added and the call succeeds, but 'nobody' alone throws.
                            // 'nobody;;' also counts as one entry, because the empty entries were
                            // removed by the split.
                            if (loginNames.Length == 1)
                            {
                                throw new SPException(
                                    string.Format(
                                        "User with the following login name or email '{0}' was not found on the following site '{1}'. Try other user login name/e-mail or site url.",
                                        loginName,
                                        postData.SiteUrl));
                            }
                            continue;
                        }

                        // Each resolved user is added and the group saved in a separate
                        // RunUnsafeUpdates call, so users handled before a later exception remain
                        // in the group.
                        web.RunUnsafeUpdates(
                            () =>
                            {
                                group.AddUser(user);
                                group.Update();
                            });
                    }
                }
            }
        }

        /// <summary>
        ///     Removes the user from specified SharePoint group on the specified SharePoint site.
        /// </summary>
        /// <param name="postData">The add remove user request model.</param>
        public void RemoveUserFromSharePointGroup(AddRemoveUserRequestModel postData)
        {
            // Validation, site opening and the ID-then-name group lookup are the same as in
            // AddUserToSharePointGroup; only the final group operation differs.
            this.ValidatePostData(postData);

            using (var site = SPServiceHelper.CreateSite(postData.SiteUrl))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    SPGroup group = null;

                    try
                    {
                        group = web.Groups.GetByID(int.Parse(postData.Group));
                    }
                    catch
                    {
                    }

                    if (group == null)
                    {
                        try
                        {
                            group = web.Groups.GetByName(postData.Group);
                        }
                        catch
                        {
                        }
                    }

                    if (group == null)
                    {
                        throw new SPException(
                            string.Format(
                                "Group with ID or name equals '{0}' is not found on the site '{1}'. Try other group ID/name or other site url.",
                                postData.Group,
                                postData.SiteUrl));
                    }

                    SPUser user = null;
                    // Entries are split and resolved exactly as for adding, with the same rule: a
                    // single unresolved entry throws, unresolved entries in a longer list are
                    // traced and skipped.
                    string[] loginNames = postData.User.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                    foreach (string loginName in loginNames)
                    {
                        // Cleared per entry so the three lookups run again for each name instead
                        // of reusing the previous user.
                        user = null;

                        try
                        {
                            user = web.AllUsers[loginName.Trim()];
                        }
                        catch
                        {
                        }

                        if (user == null)
                        {
                            try
                            {
                                user = web.EnsureUser(loginName.Trim());
                            }
                            catch
                            {
                            }
                        }

                        if (user == null)
                        {
                            try
                            {
                                user = web.Users.GetByEmail(loginName.Trim());
                            }
                            catch
                            {
                            }
                        }

                        if (user == null)
                        {
                            TraceProvider.WriteTrace(
                                string.Format(
                                    "User with the following login name or email '{0}' was not found on the following site '{1}'. Try other user login name/e-mail or site url.",
                                    loginName,
                                    postData.SiteUrl));
                            if (loginNames.Length == 1)
                            {
                                throw new SPException(
                                    string.Format(
                                        "User with the following login name or email '{0}' was not found on the following site '{1}'. Try other user login name/e-mail or site url.",
                                        loginName,
                                        postData.SiteUrl));
                            }
                            continue;
                        }

                        // The group is saved after every individual removal, so users removed
                        // before a later exception stay removed.
                        web.RunUnsafeUpdates(
                            () =>
                            {
                                group.RemoveUser(user);
                                group.Update();
                            });
                    }
                }
            }
        }

        /// <summary>
        ///     Determines whether specified user is a member of the specified group on the specified SharePoint site.
        /// </summary>
        /// <param name="postData">The post data.</param>
        /// <returns>
        ///     <c>true</c> if user is a member of the specified SharePoint group; otherwise, <c>false</c>.
        /// </returns>
        public bool IsUserMemberOfSharePointGroup(AddRemoveUserRequestModel postData)
        {
            // Assigned inside the delegate passed to RunUnsafeUpdates below; the value returned at
            // the end is whatever that delegate left here, and stays false when no member matched.
            bool retVal = false;
            this.ValidatePostData(postData);

            using (var site = SPServiceHelper.CreateSite(postData.SiteUrl))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    SPGroup group = null;

                    try
                    {
                        group = web.Groups.GetByID(int.Parse(postData.Group));
                    }
                    catch
                    {
                    }

                    if (group == null)
                    {
                        try
                        {
                            group = web.Groups.GetByName(postData.Group);
                        }
                        catch
                        {
                        }
                    }

                    if (group == null)
                    {
                        throw new SPException(
                            string.Format(
                                "Group with ID or name equals '{0}' is not found on the site '{1}'. Try other group ID/name or other site url.",
                                postData.Group,
                                postData.SiteUrl));
                    }

                    SPUser user = null;

                    // Unlike the add and remove operations, User is used whole here: it is neither
                    // split on semicolons nor trimmed, so it must name exactly one user, and
                    // surrounding spaces are passed on to each lookup.
                    try
                    {
                        user = web.AllUsers[postData.User];
                    }
                    catch
                    {
                    }

                    if (user == null)
                    {
                        try
                        {
                            // Falling back to EnsureUser means a valid name that is not yet a user
                            // of the web can be added to the web as a side effect of this
                            // membership check.
                            user = web.EnsureUser(postData.User);
                        }
                        catch
                        {
                        }
                    }

                    if (user == null)
                    {
                        try
                        {
                            user = web.Users.GetByEmail(postData.User);
                        }
                        catch
                        {
                        }
                    }

                    // With only one entry possible, an unresolved user always throws here instead
                    // of being traced and skipped.
                    if (user == null)
                    {
                        throw new SPException(
                            string.Format(
                                "User with the following login name or email '{0}' was not found on the following site '{1}'. Try other user login name/e-mail or site url.",
                                postData.User,
                                postData.SiteUrl));
                    }

                    web.RunUnsafeUpdates(
                        () =>
                            {
                                // Membership is decided by exact, case-sensitive equality of
                                // LoginName between each group member and the resolved user, and
                                // the loop stops at the first match. An empty group leaves retVal
                                // false.
                                foreach (SPUser groupUser in group.Users)
                                {
                                    if (groupUser.LoginName == user.LoginName)
                                    {
                                        retVal = true;
                                        break;
                                    }
                                }
                            });
                }
            }

            return retVal;
        }

        /// <summary>
        ///     Gets the users of SharePoint group.
        /// </summary>
        /// <param name="postData">The post data.</param>
        /// <returns>
        ///     Collection of users' info instances who are members of the specified SharePoint group.
        /// </returns>
        public List<SPUserInfoResponseModel> GetSharePointGroupUsers(GetGroupUsersRequestModel postData)
        {
            // Created before validation and returned even for a group with no members, so an empty
            // group yields an empty list rather than null; a missing group throws instead.
            var users = new List<SPUserInfoResponseModel>();

            this.ValidatePostData(postData);

            using (var site = SPServiceHelper.CreateSite(postData.SiteUrl))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    SPGroup group = null;

                    try
                    {
                        group = web.Groups.GetByID(int.Parse(postData.Group));
                    }
                    catch
                    {
                    }

                    if (group == null)
                    {
                        try
                        {
                            group = web.Groups.GetByName(postData.Group);
                        }
                        catch
                        {
                        }
                    }

                    if (group == null)
                    {
                        throw new SPException(
                            string.Format(
                                "Group with ID or name equals '{0}' is not found on the site '{1}'. Try other group ID/name or other site url.",
                                postData.Group,
                                postData.SiteUrl));
                    }

                    // Each member is wrapped into a SPUserInfoResponseModel while the web is still
                    // open; the list is returned only after the using blocks have disposed the
                    // site and web.
                    foreach (SPUser user in group.Users)
                    {
                        users.Add(new SPUserInfoResponseModel(user));
                    }
                }
            }

            return users;
        }

        /// <summary>
        ///     Grants the permissions on the specified site.
        /// </summary>
        /// <param name="postData">The add remove post data.</param>
        public void GrantPermissionsOnSite(AddRemoveSitePermissionsRequestModel postData)
        {
            this.ValidatePostData(postData);

            using (var site = SPServiceHelper.CreateSite(postData.SiteUrl))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    // All writes for the site run inside one RunUnsafeUpdates delegate and are
                    // saved together by the single web.Update at its end.
                    web.RunUnsafeUpdates(
                        () =>
                        {
                            // With the override flag set, PermissionsHelper.RemoveSitePermissions
                            // runs before any grant, so whatever it removes cannot include the
                            // assignments made by the loop below; reversing the order would wipe
                            // the new grants.
                            if (postData.OverridePepmissions)
                            {
                                PermissionsHelper.RemoveSitePermissions(web);
                            }

                            // UsersGroups accepts both commas and semicolons: 'alice, Team
                            // Members;bob' yields three entries, each trimmed and passed to
                            // PermissionsHelper.ResolvePrincipal.
                            foreach (
                                string userOrGroup in
                                    postData.UsersGroups.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                SPPrincipal userorgroup = PermissionsHelper.ResolvePrincipal(web, userOrGroup.Trim());
                                if (userorgroup != null)
                                {
                                    // The SPWeb overload adds the role assignment without saving
                                    // the web; the web.Update after the loop is what persists all
                                    // grants.
                                    this.GrantPermissionsToPrincipal(userorgroup, postData.PermissionLevels, web);
                                }
                                else
                                {
                                    // An unresolved entry is traced and skipped even when it is
                                    // the only one, so the call can succeed while granting
                                    // nothing.
                                    TraceProvider.WriteTrace(string.Format("Could not resolve '{0}'.", userOrGroup));
                                }
                            }

                            // One save for the override step and every principal's assignment
                            // together.
                            web.Update();
                        });
                }
            }
        }

        /// <summary>
        ///     Removes the permissions from site.
        /// </summary>
        /// <param name="postData">The post data to remove permissions from site.</param>
        public void RemovePermissionsFromSite(AddRemoveSitePermissionsRequestModel postData)
        {
            this.ValidatePostData(postData);

            using (var site = SPServiceHelper.CreateSite(postData.SiteUrl))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    // No override step here; principals are parsed exactly as in the grant, and
                    // each loses only the permission levels named in PermissionLevels, keeping any
                    // others.
                    web.RunUnsafeUpdates(
                        () =>
                        {
                            foreach (
                                string userOrGroup in
                                    postData.UsersGroups.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                SPPrincipal userorgroup = PermissionsHelper.ResolvePrincipal(web, userOrGroup.Trim());
                                if (userorgroup != null)
                                {
                                    // The SPWeb removal overload does not save the web itself,
                                    // which is why web.Update follows the loop.
                                    this.RemovePermissionsForPrincipal(userorgroup, postData.PermissionLevels, web);
                                }
                                else
                                {
                                    TraceProvider.WriteTrace(string.Format("Could not resolve '{0}'.", userOrGroup));
                                }
                            }

                            web.Update();
                        });
                }
            }
        }

        /// <summary>
        ///     Grants the permissions on the specified list.
        /// </summary>
        /// <param name="postData">The add remove post data.</param>
        public void GrantPermissionsOnList(AddRemoveListPermissionsRequestModel postData)
        {
            this.ValidatePostData(postData);

            using (var site = SPServiceHelper.CreateSite(postData.SiteUrl))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    // Unsafe updates are switched on by hand for the whole list operation and
                    // switched back off on each not-found exit and at the end.
                    web.AllowUnsafeUpdates = true;
                    SPList currentList = null;
                    // List may be given as a folder URL: if a folder exists at that path, its
                    // ParentListId picks the list, so the list's root folder URL or any folder
                    // inside it resolves to the list.
                    SPFolder folder = web.GetFolder(postData.List);

                    if (folder.Exists)
                    {
                        currentList = web.Lists[folder.ParentListId];
                    }

                    // Otherwise the value is tried as a list title through the Lists indexer; an
                    // unknown title throws and the catch leaves currentList null.
                    if (currentList == null)
                    {
                        try
                        {
                            currentList = web.Lists[postData.List];
                        }
                        catch
                        {
                        }
                    }

                    if (currentList == null)
                    {
                        // Switched off before throwing so the web is not left with unsafe updates
                        // enabled when the list cannot be found.
                        web.AllowUnsafeUpdates = false;
                        throw new SPException(
                            string.Format(
                                "List with name or url '{0}' has not been found on '{1}' site. Try other list or site.",
                                postData.List,
                                postData.SiteUrl));
                    }

                    // With override on, PermissionsHelper.RemoveListPermissions runs before the
                    // grants, so whatever it removes cannot include the assignments added by the
                    // loop below.
                    if (postData.OverridePepmissions)
                    {
                        PermissionsHelper.RemoveListPermissions(currentList);
                    }

                    foreach (
                        string userOrGroup in
                            postData.UsersGroups.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        SPPrincipal userorgroup = PermissionsHelper.ResolvePrincipal(web, userOrGroup.Trim());
                        if (userorgroup != null)
                        {
                            // The list overload saves the list after adding each principal's
                            // assignment, so every grant is persisted on its own.
                            this.GrantPermissionsToPrincipal(userorgroup, postData.PermissionLevels, currentList);
                        }
                        else
                        {
                            TraceProvider.WriteTrace(string.Format("Could not resolve '{0}'.", userOrGroup));
                        }
                    }

                    // No list Update is needed here, since each successful grant already saved the
                    // list inside GrantPermissionsToPrincipal.
                    web.AllowUnsafeUpdates = false;
                }
            }
        }

        /// <summary>
        ///     Removes the permissions from list.
        /// </summary>
        /// <param name="postData">The post data to remove permissions from list.</param>
        public void RemovePermissionsFromList(AddRemoveListPermissionsRequestModel postData)
        {
            this.ValidatePostData(postData);

            using (var site = SPServiceHelper.CreateSite(postData.SiteUrl))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    // Same flag handling and folder-URL-then-title list resolution as
                    // GrantPermissionsOnList, without an override step.
                    web.AllowUnsafeUpdates = true;
                    SPList currentList = null;
                    SPFolder folder = web.GetFolder(postData.List);

                    if (folder.Exists)
                    {
                        currentList = web.Lists[folder.ParentListId];
                    }

                    if (currentList == null)
                    {
                        try
                        {
                            currentList = web.Lists[postData.List];
                        }
                        catch
                        {
                        }
                    }

                    if (currentList == null)
                    {
                        web.AllowUnsafeUpdates = false;

                        throw new SPException(
                            string.Format(
                                "List with name or url '{0}' has not been found on '{1}' site. Try other list or site.",
                                postData.List,
                                postData.SiteUrl));
                    }


                    foreach (
                        string userOrGroup in
                            postData.UsersGroups.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        SPPrincipal userorgroup = PermissionsHelper.ResolvePrincipal(web, userOrGroup.Trim());
                        if (userorgroup != null)
                        {
                            // The list overload removes only the named levels for this principal,
                            // drops the assignment if none are left, and saves the list.
                            this.RemovePermissionsForPrincipal(userorgroup, postData.PermissionLevels, currentList);
                        }
                        else
                        {
                            TraceProvider.WriteTrace(string.Format("Could not resolve '{0}'.", userOrGroup));
                        }
                    }

                    // Each removal already saved the list, so only the flag is reset here.
                    web.AllowUnsafeUpdates = false;
                }
            }
        }


        /// <summary>
        ///     Grants the permissions on the specified list item.
        /// </summary>
        /// <param name="postData">The post data.</param>
        public void GrantPermissionsOnListItem(AddRemoveListItemPermissionsRequestModel postData)
        {
            this.ValidatePostData(postData);

            using (var site = SPServiceHelper.CreateSite(postData.SiteUrl))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    // The flag stays on through both the list and the item lookups and is switched
                    // off on each of their not-found exits.
                    web.AllowUnsafeUpdates = true;
                    SPList currentList = null;
                    SPFolder folder = web.GetFolder(postData.List);
                    SPListItem currentItem = null;

                    if (folder.Exists)
                    {
                        currentList = web.Lists[folder.ParentListId];
                    }

                    if (currentList == null)
                    {
                        try
                        {
                            currentList = web.Lists[postData.List];
                        }
                        catch
                        {
                        }
                    }

                    if (currentList == null)
                    {
                        web.AllowUnsafeUpdates = false;

                        throw new SPException(
                            string.Format(
                                "List with name or url '{0}' has not been found on '{1}' site. Try other list or site.",
                                postData.List,
                                postData.SiteUrl));
                    }

                    try
                    {
                        // ItemId is looked up in the resolved list; GetItemById throws for an ID
                        // that does not exist, which the catch turns into the null checked next.
                        currentItem = currentList.GetItemById(postData.ItemId);
                    }
                    catch
                    {
                    }

                    // A missing item is reported with list, site and item ID together, as
                    // placeholders {0}, {1} and {2} in the message.
                    if (currentItem == null)
                    {
                        web.AllowUnsafeUpdates = false;
                        throw new SPException(
                            string.Format(
                                "Item with id '{2}' in list with name or url '{0}' has not been found on '{1}' site. Try other item id, list or site.",
                                postData.List,
                                postData.SiteUrl,
                                postData.ItemId));
                    }

                    // Override clears the item's permissions through PermissionsHelper before the
                    // grants, for the same ordering reason as on the site and list.
                    if (postData.OverridePepmissions)
                    {
                        PermissionsHelper.RemoveListItemPermissions(currentItem);
                    }

                    foreach (
                        string userOrGroup in
                            postData.UsersGroups.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        SPPrincipal userorgroup = PermissionsHelper.ResolvePrincipal(web, userOrGroup.Trim());
                        if (userorgroup != null)
                        {
                            // The item overload reads permission levels from the web that owns the
                            // item's list and saves the item after adding the assignment.
                            this.GrantPermissionsToPrincipal(
                                userorgroup,
                                postData.PermissionLevels,
                                currentItem);
                        }
                        else
                        {
                            TraceProvider.WriteTrace(string.Format("Could not resolve '{0}'.", userOrGroup));
                        }
                    }

                    // Every grant already saved the item, so only the flag is reset here.
                    web.AllowUnsafeUpdates = false;
                }
            }
        }

        /// <summary>
        ///     Removes the permissions from list item.
        /// </summary>
        /// <param name="postData">The post data to remove permissions from specified list item.</param>
        public void RemovePermissionsFromListItem(AddRemoveListItemPermissionsRequestModel postData)
        {
            this.ValidatePostData(postData);

            using (var site = SPServiceHelper.CreateSite(postData.SiteUrl))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    // Mirrors the list and item resolution of GrantPermissionsOnListItem, but only
                    // removes the named levels and has no override step.
                    web.AllowUnsafeUpdates = true;
                    SPList currentList = null;
                    SPFolder folder = web.GetFolder(postData.List);
                    SPListItem currentItem = null;

                    if (folder.Exists)
                    {
                        currentList = web.Lists[folder.ParentListId];
                    }

                    if (currentList == null)
                    {
                        try
                        {
                            currentList = web.Lists[postData.List];
                        }
                        catch
                        {
                        }
                    }

                    if (currentList == null)
                    {
                        web.AllowUnsafeUpdates = false;

                        throw new SPException(
                            string.Format(
                                "List with name or url '{0}' has not been found on '{1}' site. Try other list or site.",
                                postData.List,
                                postData.SiteUrl));
                    }

                    try
                    {
                        currentItem = currentList.GetItemById(postData.ItemId);
                    }
                    catch
                    {
                    }

                    if (currentItem == null)
                    {
                        web.AllowUnsafeUpdates = false;
                        throw new SPException(
                            string.Format(
                                "Item with id '{2}' in list with name or url '{0}' has not been found on '{1}' site. Try other item id, list or site.",
                                postData.List,
                                postData.SiteUrl,
                                postData.ItemId));
                    }

                    foreach (
                        string userOrGroup in
                            postData.UsersGroups.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        SPPrincipal userorgroup = PermissionsHelper.ResolvePrincipal(web, userOrGroup.Trim());
                        if (userorgroup != null)
                        {
                            // Each principal's matching levels are removed from the item and the
                            // item is saved inside the overload.
                            this.RemovePermissionsForPrincipal(userorgroup, postData.PermissionLevels, currentItem);
                        }
                        else
                        {
                            TraceProvider.WriteTrace(string.Format("Could not resolve '{0}'.", userOrGroup));
                        }
                    }

                    web.AllowUnsafeUpdates = false;
                }
            }
        }

        /// <summary>
        ///     Restores the inheriting permissions from parent object.
        /// </summary>
        /// <param name="postData">The post data.</param>
        public void RestoreInheritingPermissionsForSite(RestoreStopSitePermissionsInheritanceRequestModel postData)
        {
            this.ValidatePostData(postData);

            using (var site = SPServiceHelper.CreateSite(postData.SiteUrl))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    web.AllowUnsafeUpdates = true;
                    // ResetRoleInheritance discards the web's own role assignments and makes it
                    // inherit from its parent again; web.Update then saves the change.
                    web.ResetRoleInheritance();
                    web.Update();
                    web.AllowUnsafeUpdates = false;
                }
            }
        }

        /// <summary>
        ///     Stops the inheriting permissions from parent object.
        /// </summary>
        /// <param name="postData">The restore stop site permissions inheritance request model.</param>
        public void StopInheritingPermissionsForSite(RestoreStopSitePermissionsInheritanceRequestModel postData)
        {
            this.ValidatePostData(postData);

            using (var site = SPServiceHelper.CreateSite(postData.SiteUrl))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    web.AllowUnsafeUpdates = true;
                    // Passing true copies the parent's role assignments into the web's new unique
                    // set, so access is unchanged at the moment inheritance is broken and only
                    // later edits diverge.
                    web.BreakRoleInheritance(true);
                    web.Update();
                    web.AllowUnsafeUpdates = false;
                }
            }
        }

        /// <summary>
        ///     Restores the inheriting permissions from parent object.
        /// </summary>
        /// <param name="postData">The post data.</param>
        public void RestoreInheritingPermissionsForList(RestoreStopListPermissionsInheritanceRequestModel postData)
        {
            this.ValidatePostData(postData);

            using (var site = SPServiceHelper.CreateSite(postData.SiteUrl))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    // The list-model overload of RestorePermissionsInheritance is chosen at
                    // compile time from the request type; it resolves the list and manages
                    // AllowUnsafeUpdates itself.
                    this.RestorePermissionsInheritance(web, postData);
                }
            }
        }

        /// <summary>
        ///     Stops the inheriting permissions from parent object.
        /// </summary>
        /// <param name="postData">The post data.</param>
        public void StopInheritingPermissionsForList(RestoreStopListPermissionsInheritanceRequestModel postData)
        {
            this.ValidatePostData(postData);

            using (var site = SPServiceHelper.CreateSite(postData.SiteUrl))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    // Likewise picks the list-model overload of StopPermissionsInheritance, which
                    // breaks inheritance with a copy of the parent's assignments.
                    this.StopPermissionsInheritance(web, postData);
                }
            }
        }

        /// <summary>
        ///     Restores the inheriting permissions from parent object.
        /// </summary>
        /// <param name="postData">The post data.</param>
        public void RestoreInheritingPermissionsForListItem(RestoreStopListItemPermissionsInheritanceRequestModel postData)
        {
            this.ValidatePostData(postData);

            using (var site = SPServiceHelper.CreateSite(postData.SiteUrl))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    // Passing the list-item request model selects the item overload, which
                    // additionally resolves ListItemId within the list.
                    this.RestorePermissionsInheritance(web, postData);
                }
            }
        }

        /// <summary>
        ///     Stops the inheriting permissions from parent object.
        /// </summary>
        /// <param name="postData">The post data.</param>
        public void StopInheritingPermissionsForListItem(RestoreStopListItemPermissionsInheritanceRequestModel postData)
        {
            this.ValidatePostData(postData);

            using (var site = SPServiceHelper.CreateSite(postData.SiteUrl))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    // Item overload of StopPermissionsInheritance, selected by the list-item
                    // request model type.
                    this.StopPermissionsInheritance(web, postData);
                }
            }
        }

        /// <summary>
        ///     Removes all permissions for site.
        /// </summary>
        /// <param name="postData">The post data.</param>
        public void RemoveAllPermissionsForSite(RestoreStopSitePermissionsInheritanceRequestModel postData)
        {
            this.ValidatePostData(postData);

            using (var site = SPServiceHelper.CreateSite(postData.SiteUrl))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    web.RunUnsafeUpdates(
                        () =>
                        {
                            // Clearing is delegated to PermissionsHelper.RemoveAllSitePermissions,
                            // and web.Update inside the same delegate saves it.
                            PermissionsHelper.RemoveAllSitePermissions(web);
                            web.Update();
                        });
                }
            }
        }

        /// <summary>
        ///     Removes all permissions for list.
        /// </summary>
        /// <param name="postData">The post data.</param>
        public void RemoveAllPermissionsForList(RestoreStopListPermissionsInheritanceRequestModel postData)
        {
            this.ValidatePostData(postData);

            using (var site = SPServiceHelper.CreateSite(postData.SiteUrl))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    web.RunUnsafeUpdates(
                        () =>
                        {
                            // Here the list is resolved inside the RunUnsafeUpdates delegate, with
                            // the same folder-URL-then-title order, instead of toggling
                            // AllowUnsafeUpdates by hand as the other list methods do.
                            SPList currentList = null;
                            SPFolder folder = web.GetFolder(postData.List);

                            if (folder.Exists)
                            {
                                currentList = web.Lists[folder.ParentListId];
                            }

                            if (currentList == null)
                            {
                                try
                                {
                                    currentList = web.Lists[postData.List];
                                }
                                catch
                                {
                                }
                            }

                            if (currentList == null)
                            {
                                throw new SPException(
                                    string.Format(
                                        "List with name or url '{0}' has not been found on '{1}' site. Try other list or site.",
                                        postData.List,
                                        postData.SiteUrl));
                            }

                            // Once the list is found, the clearing itself is left entirely to
                            // PermissionsHelper.RemoveAllListPermissions.
                            PermissionsHelper.RemoveAllListPermissions(currentList);
                        });
                }
            }
        }

        /// <summary>
        ///     Removes all permissions for list item.
        /// </summary>
        /// <param name="postData">The post data.</param>
        public void RemoveAllPermissionsForListItem(RestoreStopListItemPermissionsInheritanceRequestModel postData)
        {
            this.ValidatePostData(postData);

            using (var site = SPServiceHelper.CreateSite(postData.SiteUrl))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    web.RunUnsafeUpdates(
                        () =>
                        {
                            SPList currentList = null;
                            SPFolder folder = web.GetFolder(postData.List);
                            SPListItem currentItem = null;

                            if (folder.Exists)
                            {
                                currentList = web.Lists[folder.ParentListId];
                            }

                            if (currentList == null)
                            {
                                try
                                {
                                    currentList = web.Lists[postData.List];
                                }
                                catch
                                {
                                }
                            }

                            if (currentList == null)
                            {
                                throw new SPException(
                                    string.Format(
                                        "List with name or url '{0}' has not been found on '{1}' site. Try other list or site.",
                                        postData.List,
                                        postData.SiteUrl));
                            }

                            try
                            {
                                // This request model names the item ListItemId, while the
                                // add/remove item model uses ItemId; the lookup and not-found
                                // handling are otherwise the same.
                                currentItem = currentList.GetItemById(postData.ListItemId);
                            }
                            catch
                            {
                            }

                            if (currentItem == null)
                            {
                                throw new SPException(
                                    string.Format(
                                        "Item with id '{2}' in list with name or url '{0}' has not been found on '{1}' site. Try other item id, list or site.",
                                        postData.List,
                                        postData.SiteUrl,
                                        postData.ListItemId));
                            }

                            // The whole item clearing is delegated to
                            // PermissionsHelper.RemoveAllListItemPermissions.
                            PermissionsHelper.RemoveAllListItemPermissions(currentItem);
                        });
                }
            }
        }

        #endregion

        /// <summary>
        ///     Restores the permissions inheritance for specified list(which identified itself in the post data model) in the specified site collection (which identified itself in the post data model).
        /// </summary>
        /// <param name="web">The web.</param>
        /// <param name="postData">The post data.</param>
        private void RestorePermissionsInheritance(
            SPWeb web,
            RestoreStopListPermissionsInheritanceRequestModel postData)
        {
            // Arguments are checked before AllowUnsafeUpdates is touched, so a null argument
            // leaves the web's flag unchanged.
            if (web == null)
            {
                throw new ArgumentNullException("web");
            }

            if (postData == null)
            {
                throw new ArgumentNullException("postData");
            }

            // From here on the method owns the flag: it is switched on now and switched off on
            // each not-found exit and after the list has been saved.
            web.AllowUnsafeUpdates = true;
            SPList currentList = null;
            SPFolder folder = web.GetFolder(postData.List);

            if (folder.Exists)
            {
                currentList = web.Lists[folder.ParentListId];
            }

            if (currentList == null)
            {
                try
                {
                    currentList = web.Lists[postData.List];
                }
                catch
                {
                }
            }

            if (currentList == null)
            {
                web.AllowUnsafeUpdates = false;
                throw new SPException(
                    string.Format(
                        "List with name or url '{0}' has not been found on '{1}' site. Try other list or site.",
                        postData.List,
                        postData.SiteUrl));
            }

            // Reset first, then Update saves the list so it inherits its parent's permissions
            // again.
            currentList.ResetRoleInheritance();
            currentList.Update();
            web.AllowUnsafeUpdates = false;
        }

        /// <summary>
        ///     Restores the permissions inheritance for list item (which provided in the post date model) from specified(which identified itself in post data model) list within a specified site collection (which identified itself in post data model).
        /// </summary>
        /// <param name="web">The web.</param>
        /// <param name="postData">The post data.</param>
        private void RestorePermissionsInheritance(
            SPWeb web,
            RestoreStopListItemPermissionsInheritanceRequestModel postData)
        {
            // Same checks and list resolution as the list overload, followed by a lookup of
            // ListItemId in that list.
            if (web == null)
            {
                throw new ArgumentNullException("web");
            }

            if (postData == null)
            {
                throw new ArgumentNullException("postData");
            }

            web.AllowUnsafeUpdates = true;
            SPList currentList = null;
            SPFolder folder = web.GetFolder(postData.List);

            if (folder.Exists)
            {
                currentList = web.Lists[folder.ParentListId];
            }

            if (currentList == null)
            {
                try
                {
                    currentList = web.Lists[postData.List];
                }
                catch
                {
                }
            }

            if (currentList == null)
            {
                web.AllowUnsafeUpdates = false;

                throw new SPException(
                    string.Format(
                        "List with name or url '{0}' has not been found on '{1}' site. Try other list or site.",
                        postData.List,
                        postData.SiteUrl));
            }

            SPListItem currentListItem = null;

            try
            {
                // GetItemById throws for an unknown ID; the catch turns this into the null checked
                // below so the item-specific message is raised.
                currentListItem = currentList.GetItemById(postData.ListItemId);
            }
            catch
            {
            }

            if (currentListItem == null)
            {
                web.AllowUnsafeUpdates = false;

                throw new SPException(
                    string.Format(
                        "Item with id '{2}' in list with name or url '{0}' has not been found on '{1}' site. Try other list item id, list or site.",
                        postData.List,
                        postData.SiteUrl,
                        postData.ListItemId));
            }

            // The item drops its own assignments and inherits from its list again once saved.
            currentListItem.ResetRoleInheritance();
            currentListItem.Update();
            web.AllowUnsafeUpdates = false;
        }

        /// <summary>
        ///     Stops the permissions inheritance for specified list (which identified itself in post data model) in the specified site collection (which identified itself in post data model).
        /// </summary>
        /// <param name="web">The web.</param>
        /// <param name="postData">The post data.</param>
        private void StopPermissionsInheritance(
            SPWeb web,
            RestoreStopListPermissionsInheritanceRequestModel postData)
        {
            if (web == null)
            {
                throw new ArgumentNullException("web");
            }

            if (postData == null)
            {
                throw new ArgumentNullException("postData");
            }

            web.AllowUnsafeUpdates = true;
            SPList currentList = null;
            SPFolder folder = web.GetFolder(postData.List);

            if (folder.Exists)
            {
                currentList = web.Lists[folder.ParentListId];
            }

            if (currentList == null)
            {
                try
                {
                    currentList = web.Lists[postData.List];
                }
                catch
                {
                }
            }

            if (currentList == null)
            {
                web.AllowUnsafeUpdates = false;
                throw new SPException(
                    string.Format(
                        "List with name or url '{0}' has not been found on '{1}' site. Try other list or site.",
                        postData.List,
                        postData.SiteUrl));
            }

            // true copies the parent's role assignments into the list's new unique set, so nobody
            // gains or loses access at the moment inheritance is broken.
            currentList.BreakRoleInheritance(true);
            currentList.Update();
            web.AllowUnsafeUpdates = false;
        }

        /// <summary>
        ///     Stops the permissions inheritance for list item (which provided in the post date model) from specified(which identified itself in post data model) list within a specified site collection (which identified itself in post data model).
        /// </summary>
        /// <param name="web">The web.</param>
        /// <param name="postData">The post data.</param>
        private void StopPermissionsInheritance(
            SPWeb web,
            RestoreStopListItemPermissionsInheritanceRequestModel postData)
        {
            if (web == null)
            {
                throw new ArgumentNullException("web");
            }

            if (postData == null)
            {
                throw new ArgumentNullException("postData");
            }

            web.AllowUnsafeUpdates = true;
            SPList currentList = null;
            SPFolder folder = web.GetFolder(postData.List);

            if (folder.Exists)
            {
                currentList = web.Lists[folder.ParentListId];
            }

            if (currentList == null)
            {
                try
                {
                    currentList = web.Lists[postData.List];
                }
                catch
                {
                }
            }

            if (currentList == null)
            {
                web.AllowUnsafeUpdates = false;
                throw new SPException(
                    string.Format(
                        "List with name or url '{0}' has not been found on '{1}' site. Try other list or site.",
                        postData.List,
                        postData.SiteUrl));
            }

            SPListItem currentListItem = null;

            try
            {
                currentListItem = currentList.GetItemById(postData.ListItemId);
            }
            catch
            {
            }

            if (currentListItem == null)
            {
                web.AllowUnsafeUpdates = false;

                throw new SPException(
                    string.Format(
                        "Item with id '{2}' in list with name or url '{0}' has not been found on '{1}' site. Try other list item id, list or site.",
                        postData.List,
                        postData.SiteUrl,
                        postData.ListItemId));
            }

            // Same copying behaviour for the item: its new unique permissions start as a copy of
            // the list's.
            currentListItem.BreakRoleInheritance(true);
            currentListItem.Update();
            web.AllowUnsafeUpdates = false;
        }

        /// <summary>
        ///     Grants the permissions.
        /// </summary>
        /// <param name="userorgroup">The user or group.</param>
        /// <param name="permissions">The permissions.</param>
        /// <param name="currentItem">The current item.</param>
        private void GrantPermissionsToPrincipal(SPPrincipal userorgroup, string permissions, SPListItem currentItem)
        {
            // Collects the permission levels to grant; all levels found end up in one new role
            // assignment for the principal.
            var roleDefBindingCollection = new SPRoleDefinitionBindingCollection();
            // Permission levels are looked up on the web that owns the item's list, since role
            // definitions belong to a web.
            SPRoleDefinitionCollection roleDefinitions = currentItem.ParentList.ParentWeb.RoleDefinitions;

            // Level names are split on commas and semicolons and trimmed: 'Read; Contribute,Bogus'
            // looks up 'Read', 'Contribute' and 'Bogus'.
            foreach (
                string permssionName in
                    permissions.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string currPermission = permssionName.Trim();

                try
                {
                    // The name indexer throws when no level has that name; the catch records the
                    // miss instead of failing the whole grant.
                    SPRoleDefinition roleDefinition = roleDefinitions[currPermission];
                    roleDefBindingCollection.Add(roleDefinition);
                }
                catch
                {
                    // Builds the available names for the trace, e.g. 'Full Control', 'Read' for a
                    // web with those two levels, so the trace shows which names would have
                    // matched.
                    var stringBuilder = new System.Text.StringBuilder();
                    foreach (SPRoleDefinition definition in roleDefinitions)
                    {
                        if (stringBuilder.Length > 0)
                        {
                            stringBuilder.Append(", ");
                        }
                        stringBuilder.Append("'");
                        stringBuilder.Append(definition.Name);
                        stringBuilder.Append("'");
                    }

                    TraceProvider.WriteTrace(
                        string.Format(
                            "Could not find role definition '{0}' in the current collection ({1})",
                            currPermission,
                            stringBuilder));
                }
            }

            // An assignment is created only if at least one level was found; with the example
            // above, one assignment carrying Read and Contribute is added and Bogus appears only
            // in the trace. If nothing matched, the item is left untouched.
            if (roleDefBindingCollection.Count > 0)
            {
                var assignment = new SPRoleAssignment(userorgroup);
                assignment.ImportRoleDefinitionBindings(roleDefBindingCollection);
                currentItem.RoleAssignments.Add(assignment);
                // The item is saved here for each principal, so callers need no Update of their
                // own.
                currentItem.Update();
            }
        }

        /// <summary>
        ///     Grants the permissions.
        /// </summary>
        /// <param name="userorgroup">The user or group.</param>
        /// <param name="permissions">The permissions.</param>
        /// <param name="currentList">The current list.</param>
        private void GrantPermissionsToPrincipal(SPPrincipal userorgroup, string permissions, SPList currentList)
        {
            var roleDefBindingCollection = new SPRoleDefinitionBindingCollection();
            // Same grant logic as the item overload, taking role definitions from the list's
            // parent web.
            SPRoleDefinitionCollection roleDefinitions = currentList.ParentWeb.RoleDefinitions;

            foreach (
                string permissionName in
                    permissions.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string currPermission = permissionName.Trim();

                try
                {
                    SPRoleDefinition roleDefinition = roleDefinitions[currPermission];
                    roleDefBindingCollection.Add(roleDefinition);
                }
                catch
                {
                    var stringBuilder = new System.Text.StringBuilder();
                    foreach (SPRoleDefinition definition in roleDefinitions)
                    {
                        if (stringBuilder.Length > 0)
                        {
                            stringBuilder.Append(", ");
                        }
                        stringBuilder.Append("'");
                        stringBuilder.Append(definition.Name);
                        stringBuilder.Append("'");
                    }

                    TraceProvider.WriteTrace(
                        string.Format(
                            "Could not find role definition '{0}' in the current collection '{1}'",
                            currPermission,
                            stringBuilder));
                }
            }

            if (roleDefBindingCollection.Count > 0)
            {
                var assignment = new SPRoleAssignment(userorgroup);
                assignment.ImportRoleDefinitionBindings(roleDefBindingCollection);
                currentList.RoleAssignments.Add(assignment);
                // Saved per principal, as in the item overload.
                currentList.Update();
            }
        }

        /// <summary>
        ///     Grants the permissions.
        /// </summary>
        /// <param name="userorgroup">The user or group.</param>
        /// <param name="permissions">The permissions.</param>
        /// <param name="currentWeb">The current site.</param>
        private void GrantPermissionsToPrincipal(
            SPPrincipal userorgroup,
            string permissions,
            SPWeb currentWeb)
        {
            // Unlike the list and item overloads, this one checks its arguments and treats a null
            // or empty permissions string as nothing to grant.
            if (userorgroup == null)
            {
                throw new ArgumentNullException("userorgroup");
            }

            if (currentWeb == null)
            {
                throw new ArgumentNullException("currentWeb");
            }

            if (!string.IsNullOrEmpty(permissions))
            {
                var roleDefBindingCollection = new SPRoleDefinitionBindingCollection();
                SPRoleDefinitionCollection roleDefinitions = currentWeb.RoleDefinitions;

                foreach (
                    string permissionName in
                        permissions.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string currPermission = permissionName.Trim();

                    try
                    {
                        SPRoleDefinition roleDefinition = roleDefinitions[currPermission];
                        roleDefBindingCollection.Add(roleDefinition);
                    }
                    catch
                    {
                        var stringBuilder = new System.Text.StringBuilder();
                        foreach (SPRoleDefinition definition in roleDefinitions)
                        {
                            if (stringBuilder.Length > 0)
                            {
                                stringBuilder.Append(", ");
                            }
                            stringBuilder.Append("'");
                            stringBuilder.Append(definition.Name);
                            stringBuilder.Append("'");
                        }

                        TraceProvider.WriteTrace(
                            string.Format(
                                "Could not find role definition '{0}' in the current collection ({1})",
                                currPermission,
                                stringBuilder));
                    }
                }

                if (roleDefBindingCollection.Count > 0)
                {
                    var assignment = new SPRoleAssignment(userorgroup);
                    assignment.ImportRoleDefinitionBindings(roleDefBindingCollection);
                    // The assignment is added to the web but not saved here;
                    // GrantPermissionsOnSite calls web.Update after all principals are processed.
                    currentWeb.RoleAssignments.Add(assignment);
                }
            }
        }

        /// <summary>
        ///     Removes the permissions for principal.
        /// </summary>
        /// <param name="userorgroup">The principal.</param>
        /// <param name="permissions">The permissions.</param>
        /// <param name="currentWeb">The current site.</param>
        private void RemovePermissionsForPrincipal(SPPrincipal userorgroup, string permissions, SPWeb currentWeb)
        {
            if (currentWeb == null)
            {
                throw new ArgumentNullException("currentWeb");
            }

            if (userorgroup == null)
            {
                throw new ArgumentNullException("principal");
            }

            // An empty permissions string is rejected, so a removal must name at least one level;
            // a value such as ';' passes this check but splits to nothing and removes nothing.
            if (string.IsNullOrEmpty(permissions))
            {
                throw new ArgumentNullException("permissions");
            }

            // Names are split on commas and semicolons and trimmed so ' Read' in 'Contribute,
            // Read' matches the level named 'Read'.
            string[] permissionsArray = permissions.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);

            if (permissionsArray.Length > 0)
            {
                for (int j = 0; j < permissionsArray.Length; j++)
                {
                    permissionsArray[j] = permissionsArray[j].Trim();
                }
            }

            var principalIds = new List<int>();

            foreach (SPRoleAssignment roleAssignment in currentWeb.RoleAssignments)
            {
                // An assignment counts as the principal's only when both ID and Name match;
                // assignments with a null Member are skipped.
                if (roleAssignment.Member != null && roleAssignment.Member.ID == userorgroup.ID
                    && roleAssignment.Member.Name == userorgroup.Name)
                {
                    // Bindings to drop are gathered first and removed in a separate loop, because
                    // removing from RoleDefinitionBindings while enumerating it would break the
                    // enumeration.
                    var permissionsToRemove = new List<SPRoleDefinition>();

                    foreach (SPRoleDefinition roleDefinition in roleAssignment.RoleDefinitionBindings)
                    {
                        // Array.Contains uses ordinary string equality, so level names must match
                        // exactly, including case: 'read' does not remove 'Read'.
                        if (permissionsArray.Contains(roleDefinition.Name))
                        {
                            permissionsToRemove.Add(roleDefinition);
                            // The ID is recorded once per matching binding, so removing
                            // 'Read,Contribute' from principal 7 records 7 twice; the cleanup
                            // below just finds nothing more on the second pass.
                            principalIds.Add(roleAssignment.Member.ID);
                        }
                    }

                    if (permissionsToRemove.Any())
                    {
                        foreach (SPRoleDefinition roleDefinitionBind in permissionsToRemove)
                        {
                            // Each removal is followed by roleAssignment.Update so the reduced
                            // binding set is saved on the assignment.
                            roleAssignment.RoleDefinitionBindings.Remove(roleDefinitionBind);
                            roleAssignment.Update();
                        }
                    }
                }
            }

            if (principalIds.Any())
            {
                foreach (int principalId in principalIds)
                {
                    // An assignment left with no bindings is removed entirely. The index runs
                    // backwards so removing entry i does not shift entries still to be visited; an
                    // assignment that keeps other levels, such as Contribute after only Read was
                    // removed, stays.
                    for (int i = currentWeb.RoleAssignments.Count - 1; i >= 0; i--)
                    {
                        if (currentWeb.RoleAssignments[i].RoleDefinitionBindings.Count == 0
                            && currentWeb.RoleAssignments[i].Member.ID == principalId)
                        {
                            currentWeb.RoleAssignments.Remove(i);
                        }
                    }
                }
            }
        }

        /// <summary>
        ///     Removes the permissions for principal.
        /// </summary>
        /// <param name="userorgroup">The principal.</param>
        /// <param name="permissions">The permissions.</param>
        /// <param name="currentList">The current list.</param>
        private void RemovePermissionsForPrincipal(
            SPPrincipal userorgroup,
            string permissions,
            SPList currentList)
        {
            // Same algorithm as the SPWeb overload applied to the list's role assignments, with a
            // list Update at the end.
            if (currentList == null)
            {
                throw new ArgumentNullException("currentWeb");
            }

            if (userorgroup == null)
            {
                throw new ArgumentNullException("principal");
            }

            if (string.IsNullOrEmpty(permissions))
            {
                throw new ArgumentNullException("permissions");
            }

            string[] permissionsArray = permissions.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);

            if (permissionsArray.Length > 0)
            {
                for (int j = 0; j < permissionsArray.Length; j++)
                {
                    permissionsArray[j] = permissionsArray[j].Trim();
                }
            }

            var principalIds = new List<int>();
            foreach (SPRoleAssignment roleAssignment in currentList.RoleAssignments)
            {
                if (roleAssignment.Member != null && roleAssignment.Member.ID == userorgroup.ID
                    && roleAssignment.Member.Name == userorgroup.Name)
                {
                    var permissionsToRemove = new List<SPRoleDefinition>();

                    foreach (SPRoleDefinition roleDefinition in roleAssignment.RoleDefinitionBindings)
                    {
                        if (permissionsArray.Contains(roleDefinition.Name))
                        {
                            permissionsToRemove.Add(roleDefinition);
                            principalIds.Add(roleAssignment.Member.ID);
                        }
                    }

                    if (permissionsToRemove.Any())
                    {
                        foreach (SPRoleDefinition roleDefinitionBind in permissionsToRemove)
                        {
                            roleAssignment.RoleDefinitionBindings.Remove(roleDefinitionBind);
                            roleAssignment.Update();
                        }
                    }
                }
            }

            if (principalIds.Any())
            {
                foreach (int principalId in principalIds)
                {
                    for (int i = currentList.RoleAssignments.Count - 1; i >= 0; i--)
                    {
                        if (currentList.RoleAssignments[i].RoleDefinitionBindings.Count == 0
                            && currentList.RoleAssignments[i].Member.ID == principalId)
                        {
                            currentList.RoleAssignments.Remove(i);
                        }
                    }
                }
            }

            // The list is saved once after all removals and cleanup for this principal.
            currentList.Update();
        }

        /// <summary>
        ///     Removes the permissions for principal.
        /// </summary>
        /// <param name="userorgroup">The principal.</param>
        /// <param name="permissions">The permissions.</param>
        /// <param name="currentItem">The current item.</param>
        private void RemovePermissionsForPrincipal(SPPrincipal userorgroup, string permissions, SPListItem currentItem)
        {
            // Same algorithm as the SPWeb overload applied to the item's role assignments, with an
            // item Update at the end.
            if (currentItem == null)
            {
                throw new ArgumentNullException("currentWeb");
            }

            if (userorgroup == null)
            {
                throw new ArgumentNullException("principal");
            }

            if (string.IsNullOrEmpty(permissions))
            {
                throw new ArgumentNullException("permissions");
            }

            string[] permissionsArray = permissions.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);

            if (permissionsArray.Length > 0)
            {
                for (int j = 0; j < permissionsArray.Length; j++)
                {
                    permissionsArray[j] = permissionsArray[j].Trim();
                }
            }

            var principalIds = new List<int>();
            foreach (SPRoleAssignment roleAssignment in currentItem.RoleAssignments)
            {
                if (roleAssignment.Member != null && roleAssignment.Member.ID == userorgroup.ID
                    && roleAssignment.Member.Name == userorgroup.Name)
                {
                    var permissionsToRemove = new List<SPRoleDefinition>();

                    foreach (SPRoleDefinition roleDefinition in roleAssignment.RoleDefinitionBindings)
                    {
                        if (permissionsArray.Contains(roleDefinition.Name))
                        {
                            permissionsToRemove.Add(roleDefinition);
                            principalIds.Add(roleAssignment.Member.ID);
                        }
                    }

                    if (permissionsToRemove.Any())
                    {
                        foreach (SPRoleDefinition roleDefinitionBind in permissionsToRemove)
                        {
                            roleAssignment.RoleDefinitionBindings.Remove(roleDefinitionBind);
                            roleAssignment.Update();
                        }
                    }
                }
            }

            if (principalIds.Any())
            {
                foreach (int principalId in principalIds)
                {
                    for (int i = currentItem.RoleAssignments.Count - 1; i >= 0; i--)
                    {
                        if (currentItem.RoleAssignments[i].RoleDefinitionBindings.Count == 0
                            && currentItem.RoleAssignments[i].Member.ID == principalId)
                        {
                            currentItem.RoleAssignments.Remove(i);
                        }
                    }
                }
            }

            // The item is saved once after all removals and cleanup for this principal.
            currentItem.Update();
        }
    }
}
