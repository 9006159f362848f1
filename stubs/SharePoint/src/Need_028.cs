// Stand-in for the SharePoint members that part 028 (Bulk File Download) calls and the other stand-in files lack.
// In memory. Not SharePoint.
namespace Microsoft.SharePoint.WebControls
{
    public partial class LayoutsPageBase
    {
        /// <summary>Whether anonymous users may open the page (the host lets everyone in).</summary>
        protected virtual bool AllowAnonymousAccess { get { return false; } }
    }
}

namespace Microsoft.SharePoint
{
    public partial class SPFolder
    {
        /// <summary>The id of the library the folder is in.</summary>
        public System.Guid ContainingDocumentLibrary { get { return ParentList.ID; } }
    }
}

namespace Microsoft.SharePoint.Utilities
{
    public static partial class SPUtility
    {
        /// <summary>The setup folder of a SharePoint version: the host has one, its 14 folder.</summary>
        public static string GetVersionedGenericSetupPath(string subDirectory, int desiredVersion)
        {
            return GetGenericSetupPath(subDirectory);
        }
    }
}

namespace Microsoft.SharePoint.WebControls
{
    public partial class CssRegistration
    {
        /// <summary>Registers a style sheet for the control's page: a link in the control.</summary>
        public static void Register(System.Web.UI.Control owner, string name) { owner.Controls.Add(new CssRegistration { Name = name }); }
    }
}

namespace Microsoft.SharePoint.Administration
{
    public partial class SPWebApplication
    {
        private SPRequestManagementSettings requestManagementSettings;
        /// <summary>The web application's request management settings (one object, kept in memory).</summary>
        public SPRequestManagementSettings RequestManagementSettings { get { return requestManagementSettings ?? (requestManagementSettings = new SPRequestManagementSettings()); } }
    }

    public class SPRequestManagementSettings
    {
        public System.TimeSpan RequestTimeout { get; set; } = System.TimeSpan.FromSeconds(100);
        /// <summary>Stores the settings: they are kept in memory already.</summary>
        public void Update() { }
    }
}

namespace Microsoft.SharePoint
{
    public partial class SPList
    {
        /// <summary>Whether search leaves the list out (the host has no search).</summary>
        public bool NoCrawl { get; set; }
    }

    public partial class SPField
    {
        public bool ShowInDisplayForm { get; set; } = true;
    }
}
