extern alias BulkEdit;

namespace Prirador.Helpers
{
    using System.Collections.Generic;
    using Microsoft.SharePoint;

    /// <summary>Bulk Check-In's ListHelper: 020's, built in 020 (referenced as BulkEdit), and the two members 019 adds.</summary>
    internal static partial class ListHelper
    {
        internal static List<SPView> GetVisibleViews(this SPList list)
        {
            return BulkEdit::Prirador.Helpers.ListHelper.GetVisibleViews(list);
        }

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
