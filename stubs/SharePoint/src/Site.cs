// Stand-in for SharePoint's site collections, webs and users: in memory, filled by the host. Not SharePoint.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public partial class SPSiteCollection : List<SPSite>
    {
        private readonly SPWebApplication webApplication;
        internal SPSiteCollection(SPWebApplication webApplication) { this.webApplication = webApplication; }

        public SPSite Add(string url, string ownerLogin, string ownerEmail)
        {
            var site = new SPSite(url, true) { WebApplication = webApplication };
            Add(site);
            return site;
        }
    }

    public partial class SPSite : IDisposable
    {
        /// <summary>Opens the site collection whose URL starts the given one, as SharePoint does.</summary>
        public SPSite(string requestUrl)
        {
            var found = SPWebService.ContentService.WebApplications.SelectMany(a => a.Sites)
                .Where(s => requestUrl.StartsWith(s.Url, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(s => s.Url.Length).FirstOrDefault();
            if (found == null)
                throw new System.IO.FileNotFoundException("No site collection at " + requestUrl);
            CopyFrom(found);
        }

        public SPSite(Guid id)
        {
            var found = SPWebService.ContentService.WebApplications.SelectMany(a => a.Sites).FirstOrDefault(s => s.ID == id);
            if (found == null)
                throw new System.IO.FileNotFoundException("No site collection " + id);
            CopyFrom(found);
        }

        public SPSite(Guid id, SPUserToken token) : this(id) { }
        public SPSite(string url, SPUserToken token) : this(url) { }

        internal SPSite(string url, bool create)
        {
            Url = url.TrimEnd('/');
            ID = Guid.NewGuid();
            Features = new SPFeatureCollection(this);
            RootWeb = new SPWeb(this, null, "", "Home");
        }

        private void CopyFrom(SPSite site)
        {
            Url = site.Url;
            ID = site.ID;
            WebApplication = site.WebApplication;
            RootWeb = site.RootWeb;
            Features = site.Features;
        }

        public string Url { get; private set; }
        public Guid ID { get; private set; }
        public SPWebApplication WebApplication { get; internal set; }
        public SPWeb RootWeb { get; private set; }
        public SPFeatureCollection Features { get; private set; }
        public string ServerRelativeUrl { get { var path = new Uri(Url).AbsolutePath; return path.Length == 0 ? "/" : path; } }
        public SPUserToken SystemAccount { get { return new SPUserToken(); } }
        public bool AllowUnsafeUpdates { get; set; }
        public SPWebCollection AllWebs { get { return new SPWebCollection(RootWeb.SelfAndDescendants()); } }

        public SPWeb OpenWeb() { return RootWeb; }

        public SPWeb OpenWeb(Guid id) { return RootWeb.SelfAndDescendants().First(w => w.ID == id); }

        public SPWeb OpenWeb(string serverRelativeUrl)
        {
            var path = (serverRelativeUrl ?? "").Trim('/');
            var root = ServerRelativeUrl.Trim('/');
            if (root.Length > 0 && path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                path = path.Substring(root.Length).Trim('/');
            return RootWeb.SelfAndDescendants().FirstOrDefault(w => string.Equals(w.RelativePath, path, StringComparison.OrdinalIgnoreCase)) ?? RootWeb;
        }

        public void Dispose() { }
    }

    public partial class SPUserToken { }

    public partial class SPWebCollection : List<SPWeb>
    {
        private readonly SPWeb parent;
        public SPWebCollection(IEnumerable<SPWeb> webs) : base(webs) { }
        internal SPWebCollection(SPWeb parent) { this.parent = parent; }

        public SPWeb this[string name] { get { return this.FirstOrDefault(w => string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase)); } }
        public SPWeb this[Guid id] { get { return this.FirstOrDefault(w => w.ID == id); } }

        public SPWeb Add(string name, string title, string description, uint language, string template, bool uniquePermissions, bool convertIfThere)
        {
            var web = new SPWeb(parent.Site, parent, name, title) { Description = description };
            Add(web);
            return web;
        }

        public SPWeb Add(string name) { return Add(name, name, "", 1033, "STS#0", false, false); }
    }

    public partial class SPWeb : IDisposable
    {
        internal SPWeb(SPSite site, SPWeb parent, string name, string title)
        {
            Site = site;
            ParentWeb = parent;
            Name = name;
            Title = title;
            ID = Guid.NewGuid();
            Lists = new SPListCollection(this);
            Webs = new SPWebCollection(this);
            Features = new SPFeatureCollection(this);
            SiteUsers = parent == null ? new SPUserCollection(this) : parent.SiteUsers;
            SiteGroups = parent == null ? new SPGroupCollection(this) : parent.SiteGroups;
            CurrentUser = parent == null ? SiteUsers.AddUser("SHAREPOINT\\system", "", "System Account", "") : parent.CurrentUser;
            if (parent == null) CurrentUser.IsSiteAdmin = true;
        }

        public SPSite Site { get; }
        public SPWeb ParentWeb { get; }
        public string Name { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public Guid ID { get; }
        public SPListCollection Lists { get; }
        public SPWebCollection Webs { get; }
        public SPFeatureCollection Features { get; }
        public SPUserCollection SiteUsers { get; }
        public SPUserCollection AllUsers { get { return SiteUsers; } }
        public SPGroupCollection SiteGroups { get; }
        /// <summary>The site collection's groups that have a role on this web (on its parent's, while it inherits them), as SharePoint's; SiteGroups holds them all.</summary>
        public SPGroupCollection Groups { get { return IsRootWeb || HasUniqueRoleAssignments ? new SPGroupCollection(this, SiteGroups.Where(g => RoleAssignments.GetAssignmentByPrincipal(g) != null)) : ParentWeb.Groups; } }
        public SPUser CurrentUser { get; set; }
        public bool AllowUnsafeUpdates { get; set; }
        public bool IsRootWeb { get { return ParentWeb == null; } }
        public uint Language { get; set; } = 1033;
        public System.Globalization.CultureInfo Locale { get; set; } = System.Globalization.CultureInfo.GetCultureInfo("en-US");
        public SPPropertyBag Properties { get; } = new SPPropertyBag();
        public Hashtable AllProperties { get { return Properties; } }

        internal string RelativePath { get { return ParentWeb == null ? "" : (ParentWeb.RelativePath + "/" + Name).Trim('/'); } }
        public string Url { get { return (Site.Url + "/" + RelativePath).TrimEnd('/'); } }
        public string ServerRelativeUrl
        {
            get
            {
                var root = Site.ServerRelativeUrl.TrimEnd('/');
                var url = root + "/" + RelativePath;
                return url.Length > 1 ? url.TrimEnd('/') : "/";
            }
        }

        public SPList GetList(string url)
        {
            var path = url.TrimEnd('/').Replace(" ", "");
            return Lists.FirstOrDefault(l => path.EndsWith("/" + l.RootFolder.Name, StringComparison.OrdinalIgnoreCase) || path.EndsWith("/Lists/" + l.RootFolder.Name, StringComparison.OrdinalIgnoreCase))
                ?? throw new System.IO.FileNotFoundException("No list at " + url);
        }

        public SPUser EnsureUser(string logonName)
        {
            return SiteUsers[logonName] ?? SiteUsers.AddUser(logonName, "", logonName, "");
        }

        public bool DoesUserHavePermissions(SPBasePermissions permissions) { return true; }

        public void Update() { }
        public void Delete() { if (ParentWeb != null) ParentWeb.Webs.Remove(this); }
        public void Dispose() { }

        internal IEnumerable<SPWeb> SelfAndDescendants()
        {
            yield return this;
            foreach (var web in Webs)
                foreach (var inner in web.SelfAndDescendants())
                    yield return inner;
        }
    }

    public partial class SPPropertyBag : Hashtable
    {
        public SPPropertyBag() : base(StringComparer.OrdinalIgnoreCase) { }
        public new string this[string key] { get { return base[key] as string; } set { base[key] = value; } }
        public void Update() { }
    }

    [Flags]
    public enum SPBasePermissions : ulong
    {
        EmptyMask = 0, ViewListItems = 1, AddListItems = 2, EditListItems = 4, DeleteListItems = 8, ApproveItems = 16,
        OpenItems = 32, ViewVersions = 64, CancelCheckout = 256, ManageLists = 2048, Open = 65536, ViewPages = 131072, AddDelPrivateWebParts = 268435456, ManageWeb = 1073741824, FullMask = ulong.MaxValue
    }

    public partial class SPMember { }

    public partial class SPPrincipal : SPMember
    {
        public int ID { get; internal set; }
        public string Name { get; set; }
        public string LoginName { get; set; }
        public SPWeb ParentWeb { get; internal set; }
    }

    public partial class SPUser : SPPrincipal
    {
        public string Email { get; set; }
        public string Notes { get; set; }
        public bool IsSiteAdmin { get; set; }
        public bool IsDomainGroup { get; set; }
        public SPGroupCollection Groups { get { return new SPGroupCollection(ParentWeb, ParentWeb.SiteGroups.Where(g => g.Users.Contains(this))); } }
    }

    public partial class SPUserCollection : List<SPUser>
    {
        private readonly SPWeb web;
        internal SPUserCollection(SPWeb web) { this.web = web; }

        public SPUser this[string loginName] { get { return this.FirstOrDefault(u => string.Equals(u.LoginName, loginName, StringComparison.OrdinalIgnoreCase)); } }

        public SPUser GetByID(int id) { return this.FirstOrDefault(u => u.ID == id) ?? throw new SPException("User cannot be found."); }
        public SPUser GetByEmail(string email) { return this.FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase)) ?? throw new SPException("User cannot be found."); }

        public SPUser AddUser(string loginName, string email, string name, string notes)
        {
            var user = new SPUser { ID = web.Site == null ? Count + 1 : NextId(), LoginName = loginName, Email = email, Name = name, Notes = notes, ParentWeb = web };
            Add(user);
            return user;
        }

        public void Add(string loginName, string email, string name, string notes) { AddUser(loginName, email, name, notes); }

        private int NextId() { return 1 + Math.Max(this.Select(u => u.ID).DefaultIfEmpty(0).Max(), web.SiteGroups == null ? 0 : web.SiteGroups.Select(g => g.ID).DefaultIfEmpty(0).Max()); }
    }

    public partial class SPGroup : SPPrincipal
    {
        public string Description { get; set; }
        public SPUser Owner { get; set; }
        public List<SPUser> Users { get; } = new List<SPUser>();
        public void AddUser(SPUser user) { if (!Users.Contains(user)) Users.Add(user); }
        public void RemoveUser(SPUser user) { Users.Remove(user); }
        public void Update() { }
    }

    public partial class SPGroupCollection : List<SPGroup>
    {
        private readonly SPWeb web;
        internal SPGroupCollection(SPWeb web) { this.web = web; }
        internal SPGroupCollection(SPWeb web, IEnumerable<SPGroup> groups) : base(groups) { this.web = web; }

        public SPGroup this[string name] { get { return this.FirstOrDefault(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase)) ?? throw new SPException("Group cannot be found."); } }
        public SPGroup GetByID(int id) { return this.FirstOrDefault(g => g.ID == id) ?? throw new SPException("Group cannot be found."); }

        public void Add(string name, SPMember owner, SPUser defaultUser, string description)
        {
            var id = 1 + Math.Max(web.SiteUsers.Select(u => u.ID).DefaultIfEmpty(0).Max(), this.Select(g => g.ID).DefaultIfEmpty(0).Max());
            Add(new SPGroup { ID = id, Name = name, LoginName = name, Description = description, Owner = owner as SPUser, ParentWeb = web });
        }
    }

    public partial class SPException : Exception
    {
        public SPException() { }
        public SPException(string message) : base(message) { }
        public SPException(string message, Exception inner) : base(message, inner) { }
    }
}
