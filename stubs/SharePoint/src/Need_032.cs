// Stand-in for the SharePoint members that 032 (DataGrid web part) calls: the menu column's link settings and the
// menu separator. Not SharePoint.
using System.Runtime.CompilerServices;
using System.Web.UI;

namespace Microsoft.SharePoint.WebControls
{
    /// <summary>A line between the items of an item menu.</summary>
    public partial class MenuSeparatorTemplate : Control { }

    /// <summary>
    /// SPMenuField's link: the fields whose values fill NavigateUrlFormat ({0} ...). SPMenuField (Need_Alerts054) is not
    /// partial, so these are extension properties, kept with the field.
    /// </summary>
    public static class SPMenuFieldNavigation
    {
        internal sealed class Link { public string Fields; public string Format; }
        private static readonly ConditionalWeakTable<SPMenuField, Link> Links = new ConditionalWeakTable<SPMenuField, Link>();

        extension(SPMenuField menu)
        {
            public string NavigateUrlFields { get { return Links.GetOrCreateValue(menu).Fields; } set { Links.GetOrCreateValue(menu).Fields = value; } }
            public string NavigateUrlFormat { get { return Links.GetOrCreateValue(menu).Format; } set { Links.GetOrCreateValue(menu).Format = value; } }
        }
    }
}
