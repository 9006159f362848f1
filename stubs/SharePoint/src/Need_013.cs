// Stand-in for the SharePoint members that part 013 (Workflow Activities Kit, SharePoint Designer 2010 steps)
// calls and the other stand-in files lack: the workflow context and host services a step runs with (its
// history goes to the web's Workflow History list; field updates go to the item), workflow associations
// and starts, navigation, document sets, publishing pages and layouts, list templates. In memory, as the
// rest of this stand-in. Not SharePoint.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.SharePoint.Workflow;

namespace Microsoft.SharePoint.Workflow
{
    public enum SPWorkflowHistoryEventType
    {
        None = 0, WorkflowStarted = 1, WorkflowCompleted = 2, WorkflowCancelled = 3, WorkflowDeleted = 4, TaskCreated = 5,
        TaskCompleted = 6, TaskModified = 7, TaskRolledBack = 8, TaskDeleted = 9, WorkflowError = 10, WorkflowComment = 11
    }

    [Flags]
    public enum SPWorkflowState { None = 0, Locked = 1, Running = 2, Completed = 4, Cancelled = 8, Expiring = 16, Expired = 32, Faulting = 64, Terminated = 128, Suspended = 256, Orphaned = 512, HasNewEvents = 1024, NotStarted = 2048, All = 4095 }

    /// <summary>What a workflow run knows of its start: site, web, list, item and the user who started it.</summary>
    public partial class SPWorkflowActivationProperties
    {
        public SPWorkflowActivationProperties(SPListItem item, SPUser originator)
        {
            Item = item;
            OriginatorUser = originator;
            WorkflowId = Guid.NewGuid();
        }

        public SPListItem Item { get; }
        public SPUser OriginatorUser { get; }
        public Guid WorkflowId { get; }
        public SPList List { get { return Item.ParentList; } }
        public SPWeb Web { get { return List.ParentWeb; } }
        public SPSite Site { get { return Web.Site; } }
        public Guid SiteId { get { return Site.ID; } }
        public Guid WebId { get { return Web.ID; } }
        public Guid ListId { get { return List.ID; } }
        public int ItemId { get { return Item.ID; } }
        public string ItemUrl { get { return Item.Url; } }
        public string Originator { get { return OriginatorUser.LoginName; } }
    }

    /// <summary>The history and messaging service a workflow step asks its context for.</summary>
    public partial interface ISharePointService
    {
        void LogToHistoryList(Guid workflowId, SPWorkflowHistoryEventType eventId, int userId, TimeSpan duration, string outcome, string description, string otherData);
    }

    /// <summary>The item service a workflow step asks its context for: field updates on an item.</summary>
    public partial interface IListItemService
    {
        void UpdateListItem(Guid id, Guid listId, int itemId, Hashtable itemProperties);
        void UpdateDocument(Guid id, Guid listId, int itemId, Hashtable itemProperties, bool overwriteFromTemplate, string templateFileUrl);
    }

    /// <summary>
    /// The services SharePoint's workflow host gives a running step (SharePoint's own class is internal): history
    /// entries become items of the web's "Workflow History" list, item updates are applied to the item.
    /// </summary>
    public partial class SPWinOeHostServices : ISharePointService, IListItemService
    {
        public SPWinOeHostServices(SPWorkflowActivationProperties properties) { Properties = properties; }

        public SPWorkflowActivationProperties Properties { get; }

        public void LogToHistoryList(Guid workflowId, SPWorkflowHistoryEventType eventId, int userId, TimeSpan duration, string outcome, string description, string otherData)
        {
            // The userId and duration arguments are ignored here: the entry's user is always the
            // run's originator, and the duration is not stored. SharePoint records the given user
            // and duration on the history entry.
            SPWorkflow.CreateHistoryEvent(Properties.Web, workflowId, (int)eventId, Properties.OriginatorUser, duration, outcome, description, otherData);
        }

        public void UpdateListItem(Guid id, Guid listId, int itemId, Hashtable itemProperties)
        {
            var item = Properties.Web.Lists[listId].GetItemById(itemId);
            foreach (DictionaryEntry entry in itemProperties) item[(string)entry.Key] = entry.Value;
            item.Update();
        }

        public void UpdateDocument(Guid id, Guid listId, int itemId, Hashtable itemProperties, bool overwriteFromTemplate, string templateFileUrl)
        {
            UpdateListItem(id, listId, itemId, itemProperties);
        }
    }

    public partial class SPWorkflow
    {
        public Guid AssociationId { get { return ParentAssociation.Id; } }
        public SPWorkflowState InternalState { get; set; } = SPWorkflowState.Running;

        /// <summary>Adds an entry to the web's "Workflow History" list (made on first use).</summary>
        public static void CreateHistoryEvent(SPWeb web, Guid workflowId, int eventId, SPMember user, TimeSpan duration, string outcome, string description, string otherData)
        {
            var list = web.Lists.TryGetList("Workflow History");
            if (list == null)
            {
                list = web.Lists[web.Lists.Add("Workflow History", "", (SPListTemplateType)140)];
                foreach (var name in new[] { "WorkflowInstance", "Event", "Outcome", "Description", "Data" })
                    list.Fields.Add(name, SPFieldType.Text, false);
            }
            var item = list.AddItem();
            item["WorkflowInstance"] = workflowId.ToString("B");
            item["Event"] = ((SPWorkflowHistoryEventType)eventId).ToString();
            item["Outcome"] = outcome;
            item["Description"] = description;
            item["Data"] = otherData;
            item.Update();
        }
    }
}

namespace Microsoft.SharePoint.WorkflowActions
{
    /// <summary>The "__Context" a SharePoint Designer step is bound to: the run's site, web and users.</summary>
    public partial class WorkflowContext
    {
        private SPWorkflowActivationProperties m_inProps;

        public void Initialize(SPWorkflowActivationProperties props) { m_inProps = props; }

        public SPSite Site { get { return m_inProps.Site; } }
        public SPWeb Web { get { return m_inProps.Web; } }
        /// <summary>
        /// This gives the root web's current user, whereas in SharePoint it is the user who made
        /// the workflow association.
        /// </summary>
        public SPUser AssociatorUser { get { return m_inProps.Web.Site.RootWeb.CurrentUser; } }
        public SPUser InitiatorUser { get { return m_inProps.OriginatorUser; } }
    }
}

namespace Microsoft.SharePoint.Navigation
{
    /// <summary>A web's navigation: the Quick Launch (node 1025) and the top link bar (node 1002), each a tree of nodes.</summary>
    public partial class SPNavigation
    {
        internal int LastId = 2000;
        private readonly List<SPNavigationNode> roots = new List<SPNavigationNode>();

        internal SPNavigation()
        {
            roots.Add(new SPNavigationNode("Quick launch", "", false) { Id = 1025, Navigation = this });
            roots.Add(new SPNavigationNode("SharePoint Top Navbar", "", false) { Id = 1002, Navigation = this });
        }

        public SPNavigationNodeCollection QuickLaunch { get { return GetNodeById(1025).Children; } }
        public SPNavigationNodeCollection TopNavigationBar { get { return GetNodeById(1002).Children; } }

        /// <summary>The node with this id anywhere in the web's navigation; null when there is none.</summary>
        public SPNavigationNode GetNodeById(int id) { return roots.SelectMany(r => r.SelfAndDescendants()).FirstOrDefault(n => n.Id == id); }
    }

    public partial class SPNavigationNode
    {
        public SPNavigationNode(string title, string url, bool isExternal)
        {
            Title = title;
            Url = url;
            IsExternal = isExternal;
            Children = new SPNavigationNodeCollection(this);
        }

        public int Id { get; internal set; }
        public string Title { get; set; }
        public string Url { get; set; }
        public bool IsExternal { get; }
        public SPNavigationNode Parent { get; internal set; }
        public SPNavigationNodeCollection Children { get; }
        internal SPNavigation Navigation { get; set; }
        /// <summary>
        /// The body is empty because node changes already take effect in memory; in SharePoint,
        /// Update saves the node's title and URL.
        /// </summary>
        public void Update() { }

        internal IEnumerable<SPNavigationNode> SelfAndDescendants() { return new[] { this }.Concat(Children.SelectMany(c => c.SelfAndDescendants())); }
    }

    public partial class SPNavigationNodeCollection : IEnumerable<SPNavigationNode>
    {
        private readonly SPNavigationNode parent;
        private readonly List<SPNavigationNode> nodes = new List<SPNavigationNode>();
        internal SPNavigationNodeCollection(SPNavigationNode parent) { this.parent = parent; }

        public int Count { get { return nodes.Count; } }
        public SPNavigationNode this[int index] { get { return nodes[index]; } }

        public SPNavigationNode AddAsLast(SPNavigationNode node)
        {
            node.Parent = parent;
            node.Navigation = parent.Navigation;
            node.Id = ++parent.Navigation.LastId;
            nodes.Add(node);
            return node;
        }

        public void Delete(SPNavigationNode node) { nodes.Remove(node); }

        public IEnumerator<SPNavigationNode> GetEnumerator() { return nodes.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}

namespace Microsoft.SharePoint
{
    using System.Runtime.CompilerServices;
    using Microsoft.SharePoint.Navigation;

    public partial class SPWeb
    {
        private static readonly ConditionalWeakTable<SPWeb, SPNavigation> navigations = new ConditionalWeakTable<SPWeb, SPNavigation>();
        public SPNavigation Navigation { get { return navigations.GetValue(this, w => new SPNavigation()); } }
        public string CustomMasterUrl { get; set; }

        /// <summary>The list templates of the web: one per list template type.</summary>
        public SPListTemplateCollection ListTemplates
        {
            // The names here are the enum names, such as "GenericList", with one template per
            // positive enum value. SharePoint lists the templates installed for the web under
            // their display names, such as "Custom List".
            get { return new SPListTemplateCollection(Enum.GetValues(typeof(SPListTemplateType)).Cast<SPListTemplateType>().Where(t => (int)t > 0).Select(t => new SPListTemplate(t.ToString(), t))); }
        }
    }

    public partial class SPSite
    {
        /// <summary>The site's custom list templates (saved from lists); the host has none.</summary>
        public SPListTemplateCollection GetCustomListTemplates(SPWeb web) { return new SPListTemplateCollection(new SPListTemplate[0]); }
        public SPWorkflowManager WorkflowManager { get { return new SPWorkflowManager(); } }
    }

    public partial class SPListTemplate
    {
        internal SPListTemplate(string name, SPListTemplateType type) { Name = name; Type = type; }
        public string Name { get; }
        public SPListTemplateType Type { get; }
    }

    public partial class SPListTemplateCollection : List<SPListTemplate>
    {
        internal SPListTemplateCollection(IEnumerable<SPListTemplate> templates) : base(templates) { }
    }

    public partial class SPListCollection
    {
        public Guid Add(string title, string description, SPListTemplate template) { return Add(title, description, template.Type); }
    }

    public static partial class SPBuiltInContentTypeId
    {
        public static readonly SPContentTypeId DocumentSet = new SPContentTypeId("0x0120D520");
    }
}

namespace Microsoft.SharePoint.Taxonomy
{
    /// <summary>A term set or a term: what a term path walks through.</summary>
    public abstract partial class TermSetItem
    {
        public Guid Id { get { return this is Term ? ((Term)this).Id : ((TermSet)this).Id; } }
        public string Name { get { return this is Term ? ((Term)this).Name : ((TermSet)this).Name; } }
    }

    public partial class TermSet : TermSetItem
    {
        public new string Name { get; set; }
    }

    public partial class Term : TermSetItem
    {
        public TermCollection Terms { get; } = new TermCollection();
    }

    public partial class Group
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public List<TermSet> TermSets { get; } = new List<TermSet>();
    }

    public partial class TermStore
    {
        public string Name { get; set; }
        public List<Group> Groups { get; } = new List<Group>();
    }
}

namespace Microsoft.SharePoint.MobileMessage
{
    /// <summary>The web application's text message (SMS) service account.</summary>
    public partial class SPMobileMessagingAccount
    {
        public string ServiceUrl { get; set; }
        public string UserId { get; set; }
        public System.Security.SecureString Password { get; set; }
    }
}

namespace Microsoft.SharePoint.Administration
{
    public partial class SPWebApplication
    {
        public Microsoft.SharePoint.MobileMessage.SPMobileMessagingAccount OutboundSmsServiceAccount { get; set; }
    }
}

namespace Microsoft.SharePoint.Publishing
{
    /// <summary>A page layout of the site's master page gallery.</summary>
    public partial class PageLayout
    {
        public PageLayout(string name, string title) { Name = name; Title = title; }
        public string Name { get; }
        public string Title { get; }
    }

    /// <summary>A page of the web's "Pages" library and its layout (kept in the item's "PublishingPageLayout" property).</summary>
    public partial class PublishingPage
    {
        internal PublishingPage(PublishingWeb web, SPListItem item) { PublishingWeb = web; ListItem = item; }
        public PublishingWeb PublishingWeb { get; }
        public SPListItem ListItem { get; }
        public PageLayout Layout
        {
            get { var name = ListItem.Properties["PublishingPageLayout"] as string; return PublishingWeb.GetAvailablePageLayouts().FirstOrDefault(l => l.Name == name); }
            set { ListItem.Properties["PublishingPageLayout"] = value.Name; }
        }
        public void Update() { ListItem.Update(); }
    }

    public partial class PublishingPageCollection : List<PublishingPage>
    {
        internal PublishingPageCollection(IEnumerable<PublishingPage> pages) : base(pages) { }
    }

    public partial class PublishingWeb
    {
        /// <summary>The pages of the web's "Pages" library that the CAML query selects; none when it has no such library.</summary>
        public PublishingPageCollection GetPublishingPages(string camlQuery)
        {
            var pages = Web.Lists.TryGetList("Pages");
            return new PublishingPageCollection(pages == null ? new PublishingPage[0] : pages.GetItems(new SPQuery { Query = camlQuery }).Select(i => new PublishingPage(this, i)));
        }

        /// <summary>The layouts of the root web's master page gallery (its .aspx files), named by file name.</summary>
        public PageLayout[] GetAvailablePageLayouts()
        {
            var gallery = Web.Site.RootWeb.Lists.FirstOrDefault(l => l.BaseTemplate == SPListTemplateType.MasterPageCatalog);
            return gallery == null ? new PageLayout[0] : gallery.Items.Where(i => i.File != null && i.File.Name.EndsWith(".aspx", StringComparison.OrdinalIgnoreCase))
                .Select(i => new PageLayout(i.File.Name, (i["Title"] as string) ?? i.File.Name)).ToArray();
        }
    }
}

namespace Microsoft.Office.DocumentManagement.DocumentSets
{
    using Microsoft.SharePoint;

    /// <summary>A document set: a folder of a library with a Document Set content type.</summary>
    public partial class DocumentSet
    {
        private DocumentSet(SPFolder folder) { Folder = folder; }
        public SPFolder Folder { get; }

        /// <summary>
        /// The provisionDefaultContent argument is ignored, so no default documents are added,
        /// whereas SharePoint adds the content type's default documents when it is true. Keys in
        /// properties that name no field are skipped without error.
        /// </summary>
        public static DocumentSet Create(SPFolder parentFolder, string name, SPContentTypeId ctid, System.Collections.Hashtable properties, bool provisionDefaultContent)
        {
            var item = parentFolder.ParentList.AddItem();
            var folder = new SPFolder(parentFolder.ParentList, parentFolder.Url + "/" + name) { ParentFolder = parentFolder };
            item.Folder = folder;
            item.Properties["ContentTypeId"] = ctid.ToString();
            item["Title"] = name;
            foreach (System.Collections.DictionaryEntry property in properties)
                if (item.Fields.ContainsField((string)property.Key)) item[(string)property.Key] = property.Value;
            item.Update();
            return new DocumentSet(folder);
        }
    }
}

namespace Microsoft.SharePoint
{
    using System.IO;
    using System.Runtime.CompilerServices;

    public enum SPRoleType { None = 0, Guest = 1, Reader = 2, Contributor = 3, WebDesigner = 4, Administrator = 5, Editor = 6 }
    public enum SPFileSystemObjectType { Invalid = -1, File = 0, Folder = 1, Web = 2 }

    /// <summary>A permission level of a web (Full Control, Design, Contribute, Read, Limited Access).</summary>
    public partial class SPRoleDefinition
    {
        internal SPRoleDefinition(string name, SPRoleType type, SPBasePermissions permissions) { Name = name; Type = type; BasePermissions = permissions; }
        public string Name { get; }
        public SPRoleType Type { get; }
        public SPBasePermissions BasePermissions { get; set; }
    }

    public partial class SPRoleDefinitionCollection : List<SPRoleDefinition>
    {
        internal SPRoleDefinitionCollection()
        {
            const SPBasePermissions read = SPBasePermissions.ViewListItems | SPBasePermissions.OpenItems | SPBasePermissions.ViewVersions | SPBasePermissions.Open | SPBasePermissions.ViewPages;
            const SPBasePermissions contribute = read | SPBasePermissions.AddListItems | SPBasePermissions.EditListItems | SPBasePermissions.DeleteListItems;
            Add(new SPRoleDefinition("Full Control", SPRoleType.Administrator, SPBasePermissions.FullMask));
            Add(new SPRoleDefinition("Design", SPRoleType.WebDesigner, contribute | SPBasePermissions.ApproveItems | SPBasePermissions.CancelCheckout | SPBasePermissions.ManageLists));
            Add(new SPRoleDefinition("Contribute", SPRoleType.Contributor, contribute));
            Add(new SPRoleDefinition("Read", SPRoleType.Reader, read));
            Add(new SPRoleDefinition("Limited Access", SPRoleType.Guest, SPBasePermissions.Open));
        }

        public SPRoleDefinition this[string name] { get { return this.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase)) ?? throw new SPException("Permission level '" + name + "' cannot be found."); } }
        public SPRoleDefinition GetByType(SPRoleType type) { return this.First(d => d.Type == type); }
    }

    public partial class SPRoleDefinitionBindingCollection : List<SPRoleDefinition> { }

    /// <summary>A principal's permission levels on a web or an item.</summary>
    public partial class SPRoleAssignment
    {
        public SPRoleAssignment(SPPrincipal principal) { Member = principal; }
        public SPPrincipal Member { get; }
        public SPRoleDefinitionBindingCollection RoleDefinitionBindings { get; } = new SPRoleDefinitionBindingCollection();
        public void ImportRoleDefinitionBindings(SPRoleDefinitionBindingCollection bindings) { RoleDefinitionBindings.AddRange(bindings.Where(b => !RoleDefinitionBindings.Contains(b))); }
        /// <summary>
        /// The body is empty because bindings take effect in memory as soon as they are added; in
        /// SharePoint, Update saves the assignment.
        /// </summary>
        public void Update() { }
    }

    public partial class SPRoleAssignmentCollection : List<SPRoleAssignment>
    {
        public new void Add(SPRoleAssignment assignment)
        {
            var existing = GetAssignmentByPrincipal(assignment.Member);
            if (existing == null) base.Add(assignment); else existing.ImportRoleDefinitionBindings(assignment.RoleDefinitionBindings);
        }

        public SPRoleAssignment GetAssignmentByPrincipal(SPPrincipal principal) { return this.FirstOrDefault(a => a.Member.ID == principal.ID); }
        public void RemoveById(int id) { RemoveAll(a => a.Member.ID == id); }

        internal SPRoleAssignmentCollection Copy()
        {
            var copy = new SPRoleAssignmentCollection();
            foreach (var assignment in this)
            {
                var clone = new SPRoleAssignment(assignment.Member);
                clone.ImportRoleDefinitionBindings(assignment.RoleDefinitionBindings);
                copy.Add(clone);
            }
            return copy;
        }
    }

    public partial class SPWeb
    {
        private static readonly ConditionalWeakTable<SPWeb, SPRoleDefinitionCollection> roleDefinitions = new ConditionalWeakTable<SPWeb, SPRoleDefinitionCollection>();
        private static readonly ConditionalWeakTable<SPWeb, SPRoleAssignmentCollection> roleAssignments = new ConditionalWeakTable<SPWeb, SPRoleAssignmentCollection>();

        public SPRoleDefinitionCollection RoleDefinitions { get { return IsRootWeb ? roleDefinitions.GetValue(this, w => new SPRoleDefinitionCollection()) : Site.RootWeb.RoleDefinitions; } }
        public SPRoleAssignmentCollection RoleAssignments { get { return roleAssignments.GetValue(this, w => new SPRoleAssignmentCollection()); } }
        /// <summary>The user who made the web: the site's first user (its owner).</summary>
        public SPUser Author { get { return SiteUsers.First(); } }
        /// <summary>The web's root folder: the welcome page is kept in its WelcomePage.</summary>
        private static readonly ConditionalWeakTable<SPWeb, SPFolder> rootFolders = new ConditionalWeakTable<SPWeb, SPFolder>();
        public SPFolder RootFolder { get { return rootFolders.GetValue(this, w => new SPFolder(null, "") { PageWeb = w }); } }
        /// <summary>The pages kept in the web's root folder, in no list.</summary>
        internal readonly List<SPFile> Pages = new List<SPFile>();
        public SPWebFileCollection Files { get { return new SPWebFileCollection(this); } }

        /// <summary>The item at this URL (absolute, server-relative or web-relative): a file, or "Lists/x/DispForm.aspx?ID=n".</summary>
        public SPListItem GetListItem(string url)
        {
            var query = url.IndexOf("ID=", StringComparison.OrdinalIgnoreCase);
            if (query > 0)
            {
                var list = GetList(url.Substring(0, url.LastIndexOf('/', url.IndexOf('?'))));
                return list.GetItemById(int.Parse(url.Substring(query + 3).Split('&')[0]));
            }
            var path = url.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? new Uri(url).AbsolutePath : url;
            // A list item's own address: <list URL>/<id>_.000.
            var itemAddress = System.Text.RegularExpressions.Regex.Match(path, @"^(.*)/(\d+)_\.000$");
            if (itemAddress.Success) return GetList(itemAddress.Groups[1].Value).GetItemById(int.Parse(itemAddress.Groups[2].Value));
            var file = GetFile(path);
            if (file.Item == null) throw new FileNotFoundException("No item at " + url);
            return file.Item;
        }
    }

    public partial class SPListItem
    {
        private SPRoleAssignmentCollection uniqueAssignments;

        public bool HasUniqueRoleAssignments { get { return uniqueAssignments != null; } }
        /// <summary>The item's own assignments once inheritance is broken; until then its web's.</summary>
        public SPRoleAssignmentCollection RoleAssignments { get { return uniqueAssignments ?? Web.RoleAssignments; } }
        /// <summary>
        /// The copied assignments come from the web here, whereas in SharePoint an item inherits
        /// from its list and breaking inheritance copies the list's assignments.
        /// </summary>
        public void BreakRoleInheritance(bool copyRoleAssignments) { uniqueAssignments = copyRoleAssignments ? Web.RoleAssignments.Copy() : new SPRoleAssignmentCollection(); }
        public void ResetRoleInheritance() { uniqueAssignments = null; }

        public bool DoesUserHavePermissions(SPUser user, SPBasePermissions permissions)
        {
            return user.IsSiteAdmin || RoleAssignments.Any(a => (a.Member.ID == user.ID || (a.Member is SPGroup && ((SPGroup)a.Member).Users.Contains(user)))
                && (a.RoleDefinitionBindings.Aggregate(SPBasePermissions.EmptyMask, (all, d) => all | d.BasePermissions) & permissions) == permissions);
        }

        /// <summary>Workflow data is in memory already.</summary>
        public void EnsureWorkflowInformation() { }
    }

    public partial class SPListItemCollection
    {
        /// <summary>A new item in the folder at this URL ("leafName" becomes its title); save it with Update.</summary>
        public SPListItem Add(string folderUrl, SPFileSystemObjectType underlyingObjectType, string leafName)
        {
            var item = List.AddItem();
            if (leafName != null) item["Title"] = leafName;
            if (underlyingObjectType == SPFileSystemObjectType.Folder)
                item.Folder = new SPFolder(List, (folderUrl ?? List.RootFolder.Url).TrimEnd('/') + "/" + leafName) { ParentFolder = List.RootFolder };
            return item;
        }
    }

    public partial class SPFile
    {
        public enum SPCheckOutStatus { None = 0, ShortTerm = 1, LongTerm = 2 }
        /// <summary>
        /// Any checkout reads as LongTerm here; SharePoint also reports ShortTerm for short-term
        /// locks, such as those taken while a client edits the file.
        /// </summary>
        public SPCheckOutStatus CheckOutStatus { get { return CheckedOutByUser == null ? SPCheckOutStatus.None : SPCheckOutStatus.LongTerm; } }
        /// <summary>
        /// This is always the list's root folder, whereas in SharePoint it is the folder that
        /// actually holds the file, which may be a subfolder.
        /// </summary>
        public SPFolder ParentFolder { get { return Item.ParentList.RootFolder; } }
        public bool CanOpenFile(bool checkCanGetFileSource) { return Item != null; }
        public void Approve(string comment) { Moderate(SPModerationStatusType.Approved, comment); }
        public void Deny(string comment) { Moderate(SPModerationStatusType.Denied, comment); }
        public void SaveBinary(Stream file) { var buffer = new MemoryStream(); file.CopyTo(buffer); SaveBinary(buffer.ToArray()); }
        /// <summary>
        /// The checkRequiredFields, createVersion and etag arguments and formatMetadata are
        /// ignored, and etagNewFile is always null; SharePoint checks the etag against the file and
        /// returns the file's new ETag.
        /// </summary>
        public void SaveBinary(Stream file, bool checkRequiredFields, bool createVersion, string etagMatch, string etagNew, Stream formatMetadata, out string etagNewFile) { SaveBinary(file); etagNewFile = null; }

        private void Moderate(SPModerationStatusType status, string comment)
        {
            Item.ModerationInformation.Status = status;
            Item.ModerationInformation.Comment = comment;
            Item.Update();
        }
    }

    /// <summary>A web's files: a URL names the library the file goes to.</summary>
    public partial class SPWebFileCollection : SPFileCollection
    {
        private readonly SPWeb web;
        internal SPWebFileCollection(SPWeb web) : base(null) { this.web = web; }

        public new SPFile Add(string urlOfFile, Stream file, bool overwrite) { var buffer = new MemoryStream(); file.CopyTo(buffer); return Add(urlOfFile, buffer.ToArray(), overwrite); }

        public new SPFile Add(string urlOfFile, byte[] file, bool overwrite)
        {
            var path = urlOfFile.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? new Uri(urlOfFile).AbsolutePath : urlOfFile;
            var relative = path.TrimStart('/');
            var webPath = web.ServerRelativeUrl.Trim('/');
            if (webPath.Length > 0 && relative.StartsWith(webPath + "/", StringComparison.OrdinalIgnoreCase)) relative = relative.Substring(webPath.Length + 1);
            var list = web.Lists.First(l => relative.StartsWith(l.RootFolder.Url + "/", StringComparison.OrdinalIgnoreCase));
            return list.RootFolder.Files.Add(relative.Substring(list.RootFolder.Url.Length + 1), file, overwrite);
        }
    }

    public partial class SPAttachmentCollection
    {
        public string this[int index] { get { return names[index]; } }
    }

    public partial class SPContentTypeCollection
    {
        public SPContentType this[string name] { get { return this.FirstOrDefault(t => t.Name == name) ?? throw new ArgumentException("Content type '" + name + "' does not exist."); } }
    }

    public static partial class SPBuiltInContentTypeId
    {
        public static readonly SPContentTypeId Task = new SPContentTypeId("0x0108");
    }

    public partial class SPUser
    {
        /// <summary>
        /// Every call here gives a new empty token, whereas SharePoint's token carries this user's
        /// identity for opening a site as them.
        /// </summary>
        public SPUserToken UserToken { get { return new SPUserToken(); } }
    }

    public partial class SPFolder
    {
        public string WelcomePage { get; set; }
    }

    public partial class SPList
    {
        public bool ForceCheckout { get; set; }
    }

    public partial class SPGroup
    {
        public bool OnlyAllowMembersViewMembership { get; set; }
        public bool AllowMembersEditMembership { get; set; }
    }

    public partial class SPGroupCollection
    {
        public SPGroupCollection GetCollection(string[] names) { return new SPGroupCollection(web, this.Where(g => names.Contains(g.Name, StringComparer.OrdinalIgnoreCase))); }
        public SPGroupCollection GetCollection(int[] ids) { return new SPGroupCollection(web, this.Where(g => ids.Contains(g.ID))); }
        public void Remove(string name) { Remove(this[name]); }
    }

    public partial class SPUserCollection
    {
        public void Remove(string loginName) { Remove(this[loginName] ?? throw new SPException("User cannot be found.")); }
    }

    public partial class SPQuery
    {
        public bool DatesInUtc { get; set; }
    }

    public partial class SPFeatureDefinition
    {
        /// <summary>
        /// The culture is ignored and the display name is returned, whereas SharePoint gives the
        /// feature's title localized for that culture.
        /// </summary>
        public string GetTitle(CultureInfo culture) { return DisplayName; }
    }

    public partial class SPFeatureDefinitionCollection
    {
        public SPFeatureDefinition this[Guid id] { get { return this.FirstOrDefault(d => d.Id == id); } }
    }
}

namespace Microsoft.SharePoint.Administration
{
    public sealed partial class SPWebService
    {
        public SPFeatureCollection Features { get { return SPFarm.Local.Features; } }
    }

    /// <summary>An IIS web site of a web application and its authentication.</summary>
    public partial class SPIisSettings
    {
        public System.Web.Configuration.AuthenticationMode AuthenticationMode { get; set; } = System.Web.Configuration.AuthenticationMode.Windows;
        public bool UseClaimsAuthentication { get; set; }
        public bool UseWindowsIntegratedAuthentication { get; set; } = true;
    }

    public partial class SPWebApplication
    {
        public Dictionary<SPUrlZone, SPIisSettings> IisSettings { get; } = new Dictionary<SPUrlZone, SPIisSettings> { { SPUrlZone.Default, new SPIisSettings() } };
    }
}

namespace Microsoft.SharePoint.Taxonomy
{
    public partial class TaxonomyFieldValue
    {
        public string WssId { get; set; } = "-1";
    }
}

namespace Microsoft.SharePoint.Workflow
{
    using System.Runtime.CompilerServices;

    public partial class SPWorkflowAssociation
    {
        public string Name { get; set; }
        public bool AutoStartCreate { get; set; }
        public bool AutoStartChange { get; set; }
        public string AssociationData { get; set; }
    }

    public partial class SPWorkflowAssociationCollection : List<SPWorkflowAssociation>
    {
        public SPWorkflowAssociation GetAssociationByName(string name, CultureInfo culture) { return this.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase)); }
    }

    public partial class SPWorkflowManager
    {
        /// <summary>Starts the association's workflow on the item: it runs on the item until it is cancelled.</summary>
        public SPWorkflow StartWorkflow(object context, SPWorkflowAssociation association, string eventData, bool isAutoStart) { return StartWorkflow(context, association, eventData); }

        /// <summary>
        /// The run is only recorded on the item and left Running; no activity executes and
        /// eventData is ignored. In SharePoint, the call starts the association's workflow, which
        /// runs its steps.
        /// </summary>
        public SPWorkflow StartWorkflow(object context, SPWorkflowAssociation association, string eventData)
        {
            var item = (SPListItem)context;
            var workflow = new SPWorkflow(item, association);
            item.Workflows.Add(workflow);
            return workflow;
        }
    }

    internal static class WorkflowAssociations
    {
        internal static readonly ConditionalWeakTable<object, SPWorkflowAssociationCollection> Of = new ConditionalWeakTable<object, SPWorkflowAssociationCollection>();
    }
}

namespace Microsoft.SharePoint
{
    using Microsoft.SharePoint.Workflow;

    public partial class SPList
    {
        public SPWorkflowAssociationCollection WorkflowAssociations { get { return Workflow.WorkflowAssociations.Of.GetValue(this, l => new SPWorkflowAssociationCollection()); } }
    }

    public partial class SPContentType
    {
        /// <summary>Content type associations: the host's content types are made afresh each time, so none are kept.</summary>
        public SPWorkflowAssociationCollection WorkflowAssociations { get { return new SPWorkflowAssociationCollection(); } }
    }

    public partial class SPField
    {
        /// <summary>The value as the field keeps it; a value the field cannot take throws.</summary>
        public virtual string GetValidatedString(object value)
        {
            if ((Type == SPFieldType.Number || Type == SPFieldType.Currency || Type == SPFieldType.Integer) && value != null && value.ToString().Length > 0)
                return Convert.ToDouble(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
            if (Type == SPFieldType.DateTime && value != null && !(value is DateTime) && value.ToString().Length > 0)
                return DateTime.Parse(value.ToString(), CultureInfo.InvariantCulture).ToString("s");
            return value == null ? null : value.ToString();
        }
    }
}

namespace Microsoft.SharePoint.Utilities
{
    public partial class SPPrincipalInfo
    {
        public int PrincipalId { get; set; }
    }

    public static partial class SPUtility
    {
        /// <summary>A login this farm knows: a user of one of its sites (the host has no directory to ask).</summary>
        public static SPPrincipalInfo ResolveWindowsPrincipal(Administration.SPWebApplication webApp, string input, SPPrincipalType scopes, bool inputIsEmailOnly)
        {
            // The scopes and inputIsEmailOnly arguments are ignored here, whereas SharePoint uses
            // them to limit which principal types and which input forms are resolved.
            var user = Administration.SPWebService.ContentService.WebApplications.SelectMany(a => a.Sites).Select(s => s.RootWeb.SiteUsers[input]).FirstOrDefault(u => u != null);
            return user == null ? null : new SPPrincipalInfo { PrincipalId = user.ID, LoginName = user.LoginName, Email = user.Email, DisplayName = user.Name, PrincipalType = SPPrincipalType.User };
        }

        /// <summary>A user of the site, or an account name of Windows form (domain\user).</summary>
        public static bool IsLoginValid(SPSite site, string loginName)
        {
            return site.RootWeb.SiteUsers[loginName] != null || loginName.Contains("\\");
        }
    }
}
