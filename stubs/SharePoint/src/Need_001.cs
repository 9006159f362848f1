// Stand-in for the SharePoint members that part 001 (jQuery Charts) calls and the other stand-in files
// lack: a page's web parts kept under their storage keys and found again through the limited web part
// manager, permission checks on lists and items, calculated fields, user value collections. In memory,
// as the rest of this stand-in. Not SharePoint.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint.WebPartPages;

namespace Microsoft.SharePoint
{
    public interface SPBaseCollection : ICollection { }

    public partial class SPFieldCollection : SPBaseCollection { }

    public partial class SPFieldCalculated : SPField
    {
        public SPFieldCalculated(SPFieldCollection fields, string name) : base(fields, SPFieldType.Calculated, name) { }
        public SPFieldType OutputType { get; set; }
        public bool ShowAsPercentage { get; set; }
    }

    public partial class SPList
    {
        public bool DoesUserHavePermissions(SPBasePermissions permissions) { return DoesUserHavePermissions(ParentWeb.CurrentUser, permissions); }
        /// <summary>A list with its own role assignments answers from them; one that inherits answers as its web does.</summary>
        public bool DoesUserHavePermissions(SPUser user, SPBasePermissions permissions)
        {
            return HasUniqueRoleAssignments ? (EffectivePermissions(ParentWeb, RoleAssignments, user.LoginName) & permissions) == permissions
                : ParentWeb.DoesUserHavePermissions(user.LoginName, permissions);
        }
    }

    public partial class SPListItem
    {
        public bool DoesUserHavePermissions(SPBasePermissions permissions) { return ParentList.DoesUserHavePermissions(permissions); }
    }

    public partial class SPFieldUserValueCollection
    {
        /// <summary>Reads "id;#name;#id;#name..." into one value per user.</summary>
        public SPFieldUserValueCollection(SPWeb web, string fieldValue)
        {
            var parts = fieldValue.Split(new[] { ";#" }, StringSplitOptions.None);
            for (var i = 0; i + 1 < parts.Length; i += 2) Add(new SPFieldUserValue(web, parts[i] + ";#" + parts[i + 1]));
        }
    }

    public partial class SPWeb
    {
        private readonly Dictionary<string, SPLimitedWebPartManager> webPartPages = new Dictionary<string, SPLimitedWebPartManager>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The web parts of the page at this URL (its path; the query is dropped); one store for both scopes.</summary>
        public SPLimitedWebPartManager GetLimitedWebPartManager(string pageUrl, PersonalizationScope scope)
        {
            var path = pageUrl.Split('?')[0];
            Uri uri;
            if (Uri.TryCreate(path, UriKind.Absolute, out uri)) path = uri.AbsolutePath;
            lock (webPartPages)
            {
                SPLimitedWebPartManager manager;
                if (!webPartPages.TryGetValue(path, out manager))
                {
                    webPartPages[path] = manager = new SPLimitedWebPartManager(this);
                    // A list's form page holds the list's form web part.
                    var formList = Lists.FirstOrDefault(l => new[] { "NewForm.aspx", "EditForm.aspx", "DispForm.aspx" }.Any(p => string.Equals(path, l.RootFolder.ServerRelativeUrl + "/" + p, StringComparison.OrdinalIgnoreCase)));
                    if (formList != null) manager.AddWebPart(new ListFormWebPart { ID = "ListForm", ListName = formList.ID.ToString("B") }, "Main", 0);
                }
                return manager;
            }
        }
    }
}

namespace Microsoft.SharePoint.WebPartPages
{
    public partial class WebPart
    {
        internal Guid storageKey;

        /// <summary>The part's key on the page that shows it: the first read puts the part on the current page.</summary>
        public Guid StorageKey
        {
            get
            {
                if (storageKey == Guid.Empty && SPContext.Current != null && HttpContext.Current != null)
                    SPContext.Current.Web.GetLimitedWebPartManager(HttpContext.Current.Request.Path, PersonalizationScope.Shared).AddWebPart(this, "", 0);
                return storageKey;
            }
        }
    }

    public partial class ToolPart
    {
        public WebPart WebPartToEdit { get { return ParentToolPane == null ? null : ParentToolPane.SelectedWebPart; } }
    }

    public partial class SPLimitedWebPartManager : IDisposable
    {
        internal SPLimitedWebPartManager(SPWeb web) { Web = web; }

        public SPWeb Web { get; }
        public SPLimitedWebPartCollection WebParts { get; } = new SPLimitedWebPartCollection();

        /// <summary>Keeps the part on the page; it replaces an earlier part of its ID, and keeps that one's key if of the same type.</summary>
        public void AddWebPart(System.Web.UI.WebControls.WebParts.WebPart webPart, string zoneId, int zoneIndex)
        {
            var part = (WebPart)webPart;
            lock (WebParts.Parts)
            {
                var same = WebParts.Parts.FirstOrDefault(p => p.ID == part.ID);
                part.storageKey = same != null && same.GetType() == part.GetType() ? same.storageKey : Guid.NewGuid();
                WebParts.Parts.Remove(same);
                WebParts.Parts.Add(part);
            }
        }

        public void Dispose() { }
    }

    public partial class SPLimitedWebPartCollection : IEnumerable
    {
        internal readonly List<WebPart> Parts = new List<WebPart>();
        public System.Web.UI.WebControls.WebParts.WebPart this[Guid storageKey] { get { lock (Parts) return Parts.FirstOrDefault(p => p.storageKey == storageKey); } }
        public int Count { get { return Parts.Count; } }
        public IEnumerator GetEnumerator() { lock (Parts) return Parts.ToList().GetEnumerator(); }
    }
}
