namespace Prirador.Helpers
{
    using System.Collections.Generic;
    using Microsoft.SharePoint;

    /// <summary>019's half of 020's ListHelper: the two members Bulk Check-In calls.</summary>
    internal static partial class ListHelper
    {
        /// <summary>The views the current user can pick (SPList.Views holds the user's personal views too).</summary>
        internal static List<SPView> GetUserPersonalViews(SPList list)
        {
            return GetVisibleViews(list);
        }

        /// <summary>A search hit counts when the current user may edit the item.</summary>
        internal static bool CheckIsValidItem(SPListItem item)
        {
            return item != null && item.DoesUserHavePermissions(SPBasePermissions.EditListItems);
        }
    }
}
