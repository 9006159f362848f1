using System.Web.UI.WebControls;

namespace Prirador.SharePoint.FileDownloader.Helpers
{
    /// <summary>Written from its callers (defined nowhere).</summary>
    internal static class FDUtility
    {
        /// <summary>Selects the entry with this value, if the drop-down has one.</summary>
        internal static void SelectItemInDropdown(DropDownList dropDown, string value)
        {
            var item = dropDown.Items.FindByValue(value ?? "");
            if (item == null) return;
            dropDown.ClearSelection();
            item.Selected = true;
        }
    }
}
