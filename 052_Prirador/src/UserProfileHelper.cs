/*
 * Looks up a user's picture URL in the User Profile service. It returns an empty string when no
 * profile, no PictureURL property or no value is found, or when any exception occurs; failures are
 * written to the trace along with the login, user ID and web URL.
 */
using Microsoft.Office.Server.UserProfiles;
using Microsoft.SharePoint;
using System;

class UserProfileHelper
{
    internal static string GetPictureUrl(SPWeb web, int userId, string login)
    {
        string pictureURL = string.Empty;
        try
        {
            // The IDs are read outside the elevated block so that the site and web can be reopened
            // inside it; objects opened there run under the elevated identity.
            Guid siteId = web.Site.ID;
            Guid webId = web.ID;
            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                using (SPSite site = new SPSite(siteId))
                {
                    using (SPWeb currentWeb = site.OpenWeb(webId))
                    {
                        UserProfileManager audienceManager = new UserProfileManager(SPServiceContext.GetContext(site));
                        UserProfile profile = null;
                        // A login that is blank or has no profile falls back to the user ID, which
                        // is resolved through the site's users.
                        if (!String.IsNullOrWhiteSpace(login) && audienceManager.UserExists(login))
                        {
                            profile = audienceManager.GetUserProfile(login);
                        }
                        else
                        {
                            SPUser user = currentWeb.SiteUsers.GetByID(userId);
                            if (user != null && audienceManager.UserExists(user.LoginName))
                            {
                                profile = audienceManager.GetUserProfile(user.LoginName);
                            }
                        }

                        if (profile != null)
                        {
                            var pictureUrlProperty = profile.Properties.GetPropertyByName("PictureURL");
                            if (pictureUrlProperty != null)
                            {
                                // The value is read through the property's own Name and converted
                                // with ToString; a null value gives an empty string.
                                object value = profile[pictureUrlProperty.Name].Value;
                                pictureURL = value != null ? value.ToString() : string.Empty;
                            }
                        }
                    }
                }
            });
        }
        catch (Exception ex)
        {
            Prirador.KanbanTaskManager.Helpers.TraceProvider.WriteTrace(
                string.Format("({0}, {1}, {2}){3}: {4}",
                login, userId, web.ServerRelativeUrl, ex.Message, ex.StackTrace));
        }
        return pictureURL;
    }
}
