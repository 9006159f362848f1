/*
 * Opens SPSite objects either as the workflow initiator named in a request header or, when there
 * is none, under RunWithElevatedPrivileges. GetInitiatorLogin reads that header and throws unless
 * it matches the authenticated SharePoint user, ignoring case. GetUserToken then ensures that user
 * on a site while elevated and returns the user's token, which CreateSite and
 * CreateCentralAdminSite pass to the SPSite constructor. The returned SPSite objects are not
 * disposed here, so callers own them.
 */
using System;
using Microsoft.SharePoint.WorkflowServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Web;

namespace Prirador.SharePoint.Activities.v4.Helper
{
    class SPServiceHelper
    {        
        internal static SPSite CreateSite(string siteURL)
        {            
            Validation.NotNullOrEmpty(siteURL, "SiteURL");            
            SPSite retval = null;
            string initiator = GetInitiatorLogin();
            // The initiator is empty when there is no HttpContext or the header is absent, and
            // then the elevated branch is used.
            if (!string.IsNullOrEmpty(initiator))
            {
                TraceProvider.WriteTrace(string.Format("Run workflow under {0}", initiator));
                SPUserToken token = GetUserToken(initiator, siteURL);
                retval = new SPSite(siteURL, token);
            }
            else
            {
                // The SPSite is built inside the delegate so it carries the elevated identity;
                // retval is captured by the lambda and assigned there.
                SPSecurity.RunWithElevatedPrivileges((SPSecurity.CodeToRunElevated)(() =>
                {
                    retval = new SPSite(siteURL);
                }));
            }
            return retval;
        }

        internal static SPSite CreateCentralAdminSite()
        {
            SPSite retval = null;
            string initiator = GetInitiatorLogin();
            // The central administration site ID is looked up before branching, so both paths open
            // the same site.
            Guid siteID = GetCASiteID();
            if (!string.IsNullOrEmpty(initiator))
            {
                TraceProvider.WriteTrace(string.Format("Run workflow under {0}", initiator));
                // No URL is passed here, so GetUserToken gets the token from the current request's
                // site rather than from the central administration site.
                SPUserToken token = GetUserToken(initiator);
                retval = new SPSite(siteID, token);
            }
            else
            {
                TraceProvider.WriteTrace(string.Format("Run workflow under the Application pool identity"));
                SPSecurity.RunWithElevatedPrivileges((SPSecurity.CodeToRunElevated)(() =>
                {
                    retval = new SPSite(siteID);
                }));
            }

            return retval;
        }

        private static Guid GetCASiteID()
        {
            var retval = Guid.Empty;
            SPSecurity.RunWithElevatedPrivileges((SPSecurity.CodeToRunElevated)(() =>
            {
                SPAdministrationWebApplication caSite = SPAdministrationWebApplication.Local;
                // Takes the first site collection of the local central administration web
                // application.
                retval = caSite.Sites[0].ID;
            }));

            return retval;
        }

        private static SPUserToken GetUserToken(string loginName, string siteURL = null)
        {
            Validation.NotNullOrEmpty(loginName, "LoginName");
            if (string.IsNullOrEmpty(siteURL))
            {
                // Without a URL, the site of the current HTTP request is used.
                siteURL = SPContext.GetContext(HttpContext.Current).Site.Url;
            }
            
            SPUserToken retval = null;
            SPSecurity.RunWithElevatedPrivileges((SPSecurity.CodeToRunElevated)(() =>
            {
                using (SPSite site = new SPSite(siteURL))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        web.RunUnsafeUpdates(() =>
                        {
                            // EnsureUser may add the login to the site's users; its UserToken is
                            // what the SPSite constructor uses for impersonation.
                            SPUser user = web.EnsureUser(loginName);
                            retval = user.UserToken;
                        });
                    }
                }
            }));

            return retval;
        }

        private static string GetInitiatorLogin()
        {
            string initiator = string.Empty;
            if (HttpContext.Current != null)
            {
                initiator = HttpContext.Current.Request.Headers[Constants.WorkflowInitiatorHeader];
                if (!string.IsNullOrEmpty(initiator))
                {
                    SPUser currentUser = SPContext.Current != null ? SPContext.Current.Web.CurrentUser : null;
                    // A missing SPContext counts as a mismatch. Any header value that differs from
                    // the current user's login, apart from letter case, is rejected.
                    if (currentUser == null || !string.Equals(currentUser.LoginName, initiator, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new UnauthorizedAccessException("The workflow initiator does not match the authenticated user.");
                    }
                }
            }
            // Returns an empty string without an HttpContext, or the raw header value, which may
            // be null. Callers test it with IsNullOrEmpty, so both cases behave the same.
            return initiator;
        }
    }
}
