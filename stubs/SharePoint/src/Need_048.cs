// Stand-in for the SharePoint members that part 048 (Zip Utility) calls: SPItem, the base of a list item,
// whose field values are the list item's; a sub-folder by name; a list view web part's list. Not SharePoint.
namespace Microsoft.SharePoint
{
    public abstract partial class SPItem
    {
        public object this[string fieldName] { get { return ((SPListItem)this)[fieldName]; } set { ((SPListItem)this)[fieldName] = value; } }
    }

    public partial class SPListItem : SPItem { }

    public partial class SPFolderCollection
    {
        /// <summary>The sub-folder of this name; none is an error, as in SharePoint.</summary>
        public SPFolder this[string name] { get { return Find(f => string.Equals(f.Name, name, System.StringComparison.OrdinalIgnoreCase)) ?? throw new System.ArgumentException("Folder not found: " + name); } }
    }
}

namespace Microsoft.SharePoint.WebPartPages
{
    public partial class BaseXsltListWebPart
    {
        /// <summary>The id of the list the view shows ({GUID}).</summary>
        public string ListName { get; set; }
    }
}
