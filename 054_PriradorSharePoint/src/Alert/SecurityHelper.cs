using Microsoft.SharePoint;

namespace Prirador.SharePoint.Alert
{
    /// <summary>The current user for the services, written from its callers.</summary>
    internal static class SecurityHelper
    {
        internal static string GetCurrentUser()
        {
            return SPContext.Current.Web.CurrentUser.Name;
        }

        /// <summary>Extended rights (recipients other than oneself): site administrators.</summary>
        internal static bool HasExtendPermission()
        {
            return SPContext.Current.Web.CurrentUser.IsSiteAdmin;
        }
    }
}
