// Stand-in for the SharePoint members 045 (User Redirect) calls: DateTimeControl.IsDateEmpty and SPGroup.Users.GetByID.
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint
{
    public static class SPGroupUsers045
    {
        /// <summary>SPUserCollection.GetByID on a group's users: throws when the user is not a member.</summary>
        public static SPUser GetByID(this List<SPUser> users, int id) { return users.FirstOrDefault(u => u.ID == id) ?? throw new SPException("User cannot be found."); }
    }
}

namespace Microsoft.SharePoint.WebControls
{
    public partial class DateTimeControl
    {
        /// <summary>True while no date was chosen or posted.</summary>
        public bool IsDateEmpty { get { return ViewState["SelectedDate"] == null; } }
    }
}
