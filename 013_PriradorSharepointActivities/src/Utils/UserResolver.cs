/*
 * Resolves login names and entity text to SharePoint principals and splits semicolon-separated
 * user lists. FindUser looks in the web's known users and otherwise calls EnsureUser.
 * ResolvePrincipal converts the text with LoginHelper.ToWebApplicationLogin, tries a user through
 * FindUser, then a site group with that name, and returns null when neither is found.
 * ResolveUserNames splits every entry on ';', passes each part through Helper.ResolveToUserName,
 * then splits and filters the results again.
 */
using System;
using System.Linq;
using System.Web;
using System.Collections.Generic;
using System.ServiceModel;
using Microsoft.SharePoint;
using System.Collections;
using Microsoft.SharePoint.Workflow;
using Prirador.Sharepoint.Activities.Net.SharePoint;
using Microsoft.SharePoint.WorkflowActions;

namespace Prirador.Sharepoint.Activities.Utils
{
    internal static class UserResolver
    {
        #region Public Methods and Operators

        public static SPUser FindUser(SPWeb web, string loginName)
        {
            SPUser user = null;
            try
            {
                // The AllUsers indexer throws SPException for an unknown login, and that exception
                // is swallowed here. EnsureUser then adds the login to the web, and an exception
                // from it reaches the caller.
                user = web.AllUsers[loginName];
            }
            catch (SPException)
            {
            }

            if (user == null)
            {
                user = web.EnsureUser(loginName);
            }

            return user;
        }

        public static string[] ResolveUserNames(WorkflowContext context, ArrayList sourceUsers)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            if (sourceUsers == null)
            {
                throw new ArgumentNullException("sourceUsers");
            }

            var result = new List<string>();

            var names = UserResolver.SplitUserNames(sourceUsers);
            for (var i = 0; i < names.Count; i++)
            {
                names[i] = Helper.ResolveToUserName(context, names[i]);
            }

            // Splitting again lets a resolved value that itself contains ';' become several names,
            // and empty results are dropped below.
            var resolvedNames = UserResolver.SplitUserNames(names);

            foreach (var name in resolvedNames)
            {
                if (!string.IsNullOrEmpty(name))
                {
                    result.Add(name);
                }
            }

            return result.ToArray();
        }

        private static List<string> SplitUserNames(IEnumerable values)
        {
            var result = new List<string>();
            // Each element is cast to string, so a non-string element in the list throws
            // InvalidCastException. A part made only of spaces trims to empty text and is still
            // added here.
            foreach (string value in values)
            {
                if (!string.IsNullOrEmpty(value))
                {
                    var parts = value.ToString().Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var part in parts)
                    {
                        result.Add(part.Trim());
                    }
                }
            }

            return result;
        }

        internal static SPPrincipal ResolvePrincipal(SPWeb currentWeb, string entity)
        {
            if (currentWeb == null)
            {
                throw new ArgumentNullException("currentWeb");
            }

            if (entity == null)
            {
                throw new ArgumentNullException("entity");
            }

            entity = entity.Trim();
            // The login is converted to the web application's form before both the user lookup and
            // the group lookup.
            entity = LoginHelper.ToWebApplicationLogin(entity, currentWeb.Site.WebApplication);

            // Any exception from the user lookup, including one from EnsureUser, is swallowed so
            // that the group lookup still runs.
            try
            {
                SPUser user = UserResolver.FindUser(currentWeb, entity);
                if (user != null)
                {
                    return user;
                }
            }
            catch (Exception)
            {
            }

            SPGroup group;
            try
            {
                // Groups are looked up by name among the site's groups; a missing group throws,
                // and that exception is caught, giving null.
                group = currentWeb.SiteGroups[entity];
                if (group != null)
                {
                    return group;
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        #endregion
    }
}
