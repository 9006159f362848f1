// Stand-in for the SharePoint members the Image Slider (033) calls: SPWeb.GetListsOfType, SPUrlUtility.IsUrlRelative.
using System;
using System.Linq;

namespace Microsoft.SharePoint
{
    public partial class SPWeb
    {
        public SPListCollection GetListsOfType(SPBaseType baseType)
        {
            var lists = new SPListCollection(this);
            lists.AddRange(Lists.Where(l => l.BaseType == baseType));
            return lists;
        }
    }
}

namespace Microsoft.SharePoint.Utilities
{
    public static partial class SPUrlUtility
    {
        public static bool IsUrlRelative(string url) { return !Uri.IsWellFormedUriString(url, UriKind.Absolute); }
    }
}
