using Microsoft.SharePoint;

namespace Prirador.SharePoint.FileDownloader.Helpers
{
    /// <summary>Written from its caller (defined nowhere): whether the current user may manage the list.</summary>
    internal static class PermissionHelper
    {
        internal static bool HasManagePermissions(SPList list) { return list.DoesUserHavePermissions(SPBasePermissions.ManageLists); }
    }
}
