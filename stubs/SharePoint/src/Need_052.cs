// Stand-in for the SharePoint members that part 052 (Kanban Task Manager) calls: typed fields and
// their values, item versions, content types, web part pages, taxonomy, publishing and user
// profiles. In memory, as the rest of this stand-in. Not SharePoint.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint
{
    public partial class SPFieldMultiChoice : SPField
    {
        public SPFieldMultiChoice(SPFieldCollection fields, string name) : base(fields, SPFieldType.MultiChoice, name) { }
        internal SPFieldMultiChoice(SPFieldCollection fields, SPFieldType type, string name) : base(fields, type, name) { }
        public bool FillInChoice { get; set; }
    }

    public partial class SPFieldChoice : SPFieldMultiChoice
    {
        public SPFieldChoice(SPFieldCollection fields, string name) : base(fields, SPFieldType.Choice, name) { }
    }

    public partial class SPFieldLookup : SPField
    {
        public SPFieldLookup(SPFieldCollection fields, string name) : base(fields, SPFieldType.Lookup, name) { }
        internal SPFieldLookup(SPFieldCollection fields, SPFieldType type, string name) : base(fields, type, name) { }
        public bool AllowMultipleValues { get; set; }

        /// <summary>The value ("id;#text", several for a multi-value column) as lookup values.</summary>
        public override object GetFieldValue(string value)
        {
            if (string.IsNullOrEmpty(value)) return null;
            if (!AllowMultipleValues) return new SPFieldLookupValue(value);
            var values = new SPFieldLookupValueCollection();
            var parts = value.Split(new[] { ";#" }, StringSplitOptions.None);
            for (var i = 0; i + 1 < parts.Length; i += 2) values.Add(new SPFieldLookupValue(parts[i] + ";#" + parts[i + 1]));
            return values;
        }
    }

    public enum SPFieldUserSelectionMode { PeopleOnly = 0, PeopleAndGroups = 1 }

    public partial class SPFieldUser : SPFieldLookup
    {
        public SPFieldUser(SPFieldCollection fields, string name) : base(fields, SPFieldType.User, name) { }
        public SPFieldUserSelectionMode SelectionMode { get; set; }

        /// <summary>The value ("id;#name", several for a multi-user column) as user values of the web.</summary>
        public override object GetFieldValue(string value)
        {
            if (string.IsNullOrEmpty(value)) return null;
            var web = ParentList.ParentWeb;
            return AllowMultipleValues ? (object)new SPFieldUserValueCollection(web, value) : new SPFieldUserValue(web, value);
        }
    }

    public partial class SPFieldNumber : SPField
    {
        public SPFieldNumber(SPFieldCollection fields, string name) : base(fields, SPFieldType.Number, name) { }
        internal SPFieldNumber(SPFieldCollection fields, SPFieldType type, string name) : base(fields, type, name) { }
        public bool ShowAsPercentage { get; set; }
    }

    public partial class SPFieldDateTime : SPField
    {
        public SPFieldDateTime(SPFieldCollection fields, string name) : base(fields, SPFieldType.DateTime, name) { }
    }

    public partial class SPFieldLookupValue
    {
        public SPFieldLookupValue() { }
        public SPFieldLookupValue(int id, string value) { LookupId = id; LookupValue = value; }
        public SPFieldLookupValue(string fieldValue)
        {
            var parts = (fieldValue ?? "").Split(new[] { ";#" }, StringSplitOptions.None);
            int id;
            if (int.TryParse(parts[0], out id)) LookupId = id;
            LookupValue = parts.Length > 1 ? parts[1] : null;
        }
        public int LookupId { get; set; }
        public string LookupValue { get; set; }
        public override string ToString() { return LookupId + ";#" + LookupValue; }
    }

    public partial class SPFieldLookupValueCollection : List<SPFieldLookupValue>
    {
        public SPFieldLookupValueCollection() { }
        public override string ToString() { return string.Join(";#", this.Select(v => v.ToString())); }
    }

    public partial class SPFieldUserValue : SPFieldLookupValue
    {
        private readonly SPWeb web;
        public SPFieldUserValue() { }
        public SPFieldUserValue(SPWeb web, string fieldValue) : base(fieldValue) { this.web = web; }
        public SPFieldUserValue(SPWeb web, int id, string value) : base(id, value) { this.web = web; }
        public SPUser User { get { return web == null ? null : web.SiteUsers.FirstOrDefault(u => u.ID == LookupId); } }
    }

    public partial class SPFieldUserValueCollection : List<SPFieldUserValue>
    {
        public SPFieldUserValueCollection() { }
        public override string ToString() { return string.Join(";#", this.Select(v => v.ToString())); }
    }
}

namespace Microsoft.SharePoint
{
    public enum SPViewScope { Default = 0, Recursive = 1, RecursiveAll = 2, FilesOnly = 3 }

    /// <summary>One version of an item; the stand-in keeps no history, so an item has its current state as its one version.</summary>
    public partial class SPListItemVersion
    {
        internal SPListItemVersion(SPListItem item) { ListItem = item; }
        public SPListItem ListItem { get; }
        public object this[string fieldName] { get { return ListItem[fieldName]; } }
        public SPFieldCollection Fields { get { return ListItem.Fields; } }
        public int VersionId { get { return 512; } }
        public string VersionLabel { get { return "1.0"; } }
        public bool IsCurrentVersion { get { return true; } }
        public DateTime Created { get { return ListItem["Modified"] as DateTime? ?? DateTime.Now; } }
        public SPFieldUserValue CreatedBy { get { return new SPFieldUserValue(ListItem.Web, ListItem["Editor"] as string); } }
    }

    public partial class SPListItemVersionCollection : List<SPListItemVersion>
    {
        internal SPListItemVersionCollection(IEnumerable<SPListItemVersion> versions) : base(versions) { }
    }

    public partial class SPListItem
    {
        public SPListItemVersionCollection Versions { get { return new SPListItemVersionCollection(new[] { new SPListItemVersion(this) }); } }
    }
}

namespace Microsoft.SharePoint.Utilities
{
    public enum PAGETYPE { PAGE_INVALID = -1, PAGE_DEFAULTVIEW = 0, PAGE_NORMALVIEW = 1, PAGE_DIALOGVIEW = 2, PAGE_VIEW = 3, PAGE_DISPLAYFORM = 4, PAGE_EDITFORM = 6, PAGE_NEWFORM = 8 }
}

namespace Microsoft.SharePoint.JsonUtilities
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class JsonIgnoreAttribute : Attribute { }
}

namespace Microsoft.SharePoint.Taxonomy
{
    public enum StringMatchOption { StartsWith = 0, ExactMatch = 1 }

    /// <summary>A managed metadata column. The host has no term store, so lookups find no terms.</summary>
    public partial class TaxonomyField : SPFieldLookup
    {
        public TaxonomyField(SPFieldCollection fields, string name) : base(fields, SPFieldType.Invalid, name) { }
        public Guid SspId { get; set; }
        public Guid TermSetId { get; set; }
        public Guid AnchorId { get; set; }
        public bool Open { get; set; }
    }

    public partial class TaxonomyFieldValue
    {
        public TaxonomyFieldValue(SPField field) { }
        public string Label { get; set; }
        public string TermGuid { get; set; }
        public override string ToString() { return Label + "|" + TermGuid; }
    }

    public partial class TaxonomyFieldValueCollection : List<TaxonomyFieldValue>
    {
        public TaxonomyFieldValueCollection(SPField field) { }
    }

    public partial class TaxonomySession
    {
        public TaxonomySession(SPSite site) { }
        public TermStoreCollection TermStores { get; } = new TermStoreCollection();
    }

    public partial class TermStoreCollection : List<TermStore>
    {
        public TermStore this[Guid id] { get { return this.FirstOrDefault(s => s.Id == id); } }
    }

    public partial class TermStore
    {
        public Guid Id { get; set; }
        public List<int> Languages { get; } = new List<int> { 1033 };
        public List<TermSet> TermSets { get; } = new List<TermSet>();
        public TermSet GetTermSet(Guid id) { return TermSets.FirstOrDefault(s => s.Id == id); }
        public void CommitAll() { }
    }

    public partial class TermSet
    {
        public Guid Id { get; set; }
        public TermCollection Terms { get; } = new TermCollection();
        public TermCollection GetTerms(string label, bool defaultLabelOnly, StringMatchOption option, int limit, bool trimUnavailable)
        {
            var found = Terms.Where(t => option == StringMatchOption.ExactMatch ? string.Equals(t.Name, label, StringComparison.OrdinalIgnoreCase) : t.Name.StartsWith(label, StringComparison.OrdinalIgnoreCase));
            var result = new TermCollection();
            result.AddRange(found.Take(limit));
            return result;
        }
        public Term CreateTerm(string name, int lcid) { var term = new Term { Id = Guid.NewGuid(), Name = name }; Terms.Add(term); return term; }
    }

    public partial class TermCollection : List<Term> { }

    public partial class Term
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }
}

namespace Microsoft.SharePoint.Publishing
{
    /// <summary>The host's webs are no publishing webs.</summary>
    public partial class PublishingWeb
    {
        private PublishingWeb(SPWeb web) { Web = web; }
        public SPWeb Web { get; }
        public SPList PagesList { get { return Web.Lists.TryGetList("Pages"); } }
        public static bool IsPublishingWeb(SPWeb web) { return false; }
        public static PublishingWeb GetPublishingWeb(SPWeb web) { return new PublishingWeb(web); }
    }
}

namespace Microsoft.SharePoint
{
    public enum SPCheckinType { MinorCheckIn = 0, MajorCheckIn = 1, OverwriteCheckIn = 2 }

    public partial class SPFile
    {
        /// <summary>True while the file is in its library (an attachment, on its item); a URL that names no file gives one that does not exist.</summary>
        public bool Exists { get { return Item != null ? Item.ParentList.Items.Contains(Item) : AttachedTo != null ? AttachedTo.Attachments.Files.ContainsKey(Name) : PageWeb != null && PageWeb.Pages.Contains(this); } }
        /// <summary>The item whose attachment this is (SPWeb.GetFile at the attachment's URL).</summary>
        internal SPListItem AttachedTo { get; set; }
        public SPUser CheckedOutByUser { get; private set; }
        public void CheckOut() { CheckedOutByUser = Item.Web.CurrentUser; }
        public void CheckIn(string comment, SPCheckinType type) { CheckedOutByUser = null; }
        public void Update() { }

        /// <summary>The web parts of this page, kept by its web under the page's URL.</summary>
        public WebPartPages.SPLimitedWebPartManager GetLimitedWebPartManager(System.Web.UI.WebControls.WebParts.PersonalizationScope scope)
        {
            return (Item == null ? PageWeb : Item.Web).GetLimitedWebPartManager(ServerRelativeUrl, scope);
        }
    }

    public partial class SPListItemCollection
    {
        public bool Contains(SPListItem item) { return items.Contains(item); }
    }

    public partial class SPWeb
    {
        /// <summary>The file at this URL (server-relative, or relative to the web) in one of the web's lists.</summary>
        public SPFile GetFile(string url)
        {
            Uri absolute;
            var path = (Uri.TryCreate(url, UriKind.Absolute, out absolute) && absolute.Scheme.StartsWith("http") ? absolute.AbsolutePath : url.Split('?')[0]).TrimStart('/');
            var file = Pages.Concat(Lists.SelectMany(l => l.Items).Where(i => i.File != null).Select(i => i.File))
                .FirstOrDefault(f => string.Equals(f.ServerRelativeUrl.TrimStart('/'), path, StringComparison.OrdinalIgnoreCase) || string.Equals(f.Url, path, StringComparison.OrdinalIgnoreCase));
            // An item's attachment: <list folder>/Attachments/<item id>/<name>.
            var attachment = file != null ? null : Lists.SelectMany(l => l.Items).Where(i => i.Attachments.Count > 0)
                .Select(i => new { Item = i, i.Attachments, Name = path.Substring(path.LastIndexOf('/') + 1) })
                .FirstOrDefault(a => string.Equals(a.Attachments.UrlPrefix.TrimStart('/') + a.Name, path, StringComparison.OrdinalIgnoreCase) && a.Attachments.Files.ContainsKey(a.Name));
            if (attachment != null) return new SPFile(null, attachment.Name, attachment.Attachments.Files[attachment.Name]) { PageWeb = this, PagePath = path, AttachedTo = attachment.Item };
            return file ?? new SPFile(null, path.Substring(path.LastIndexOf('/') + 1), new byte[0]) { PageWeb = this, PagePath = path };
        }
    }
}

namespace Microsoft.SharePoint.WebPartPages
{
    public partial class SPLimitedWebPartManager
    {
        /// <summary>Keeps the part's changed properties: the part is kept as it is, and put on the page if it is not yet there.</summary>
        public void SaveChanges(System.Web.UI.WebControls.WebParts.WebPart webPart)
        {
            lock (WebParts.Parts)
                if (!WebParts.Others.Contains(webPart) && !(webPart is WebPart && WebParts.Parts.Contains((WebPart)webPart)))
                    WebParts.Others.Add(webPart);
        }
    }

    public partial class SPLimitedWebPartCollection
    {
        /// <summary>Parts that are not SharePoint web parts (plain ASP.NET ones).</summary>
        internal readonly List<System.Web.UI.WebControls.WebParts.WebPart> Others = new List<System.Web.UI.WebControls.WebParts.WebPart>();

        public System.Web.UI.WebControls.WebParts.WebPart this[string id]
        {
            get { lock (Parts) return Parts.Cast<System.Web.UI.WebControls.WebParts.WebPart>().Concat(Others).FirstOrDefault(p => p.ID == id); }
        }
    }
}

namespace Microsoft.SharePoint
{
    public partial struct SPContentTypeId
    {
        private readonly string id;
        public SPContentTypeId(string id) { this.id = id; }
        public override string ToString() { return id; }
        public override bool Equals(object obj) { return obj is SPContentTypeId && ((SPContentTypeId)obj).id == id; }
        public override int GetHashCode() { return (id ?? "").GetHashCode(); }
        public static bool operator ==(SPContentTypeId a, SPContentTypeId b) { return a.Equals(b); }
        public static bool operator !=(SPContentTypeId a, SPContentTypeId b) { return !a.Equals(b); }
    }

    public static partial class SPBuiltInContentTypeId
    {
        public static readonly SPContentTypeId Item = new SPContentTypeId("0x01");
        public static readonly SPContentTypeId Document = new SPContentTypeId("0x0101");
        public static readonly SPContentTypeId Folder = new SPContentTypeId("0x0120");
    }

    /// <summary>A content type: a web has Item, Document and Folder; a list has one child of Item (Document in a library) with the list's fields.</summary>
    public partial class SPContentType
    {
        internal SPContentType(SPContentTypeId id, string name, SPContentType parent, IEnumerable<SPField> fields) { Id = id; Name = name; Parent = parent ?? this; Fields = new List<SPField>(fields); }
        public SPContentTypeId Id { get; }
        public string Name { get; }
        public SPContentType Parent { get; }
        public bool Hidden { get; set; }
        public List<SPField> Fields { get; }
    }

    public partial class SPContentTypeCollection : List<SPContentType>
    {
        internal SPContentTypeCollection(IEnumerable<SPContentType> types) : base(types) { }
    }

    public partial class SPWeb
    {
        public SPContentTypeCollection AvailableContentTypes
        {
            get
            {
                var item = new SPContentType(SPBuiltInContentTypeId.Item, "Item", null, new SPField[0]);
                return new SPContentTypeCollection(new[] { item, new SPContentType(SPBuiltInContentTypeId.Document, "Document", item, new SPField[0]), new SPContentType(SPBuiltInContentTypeId.Folder, "Folder", item, new SPField[0]) });
            }
        }
        public SPContentTypeCollection ContentTypes { get { return AvailableContentTypes; } }
    }

    public partial class SPList
    {
        public SPContentTypeCollection ContentTypes
        {
            get
            {
                var parent = ParentWeb.AvailableContentTypes[BaseType == SPBaseType.DocumentLibrary ? 1 : 0];
                return new SPContentTypeCollection(new[] { new SPContentType(new SPContentTypeId(parent.Id + "00" + ID.ToString("N")), parent.Name, parent, Fields) });
            }
        }
    }

    /// <summary>The service context of a site; the host runs no service applications.</summary>
    public partial class SPServiceContext
    {
        public static SPServiceContext GetContext(SPSite site) { return new SPServiceContext(); }
    }
}

namespace Microsoft.SharePoint.Administration.Claims
{
    /// <summary>Windows claims as SharePoint encodes them: "i:0#.w|DOMAIN\user".</summary>
    public partial class SPClaim
    {
        internal SPClaim(string value) { Value = value; }
        public string Value { get; }
        public string ToEncodedString() { return "i:0#.w|" + Value; }
    }

    public partial class SPClaimProviderManager
    {
        public static SPClaimProviderManager Local { get; } = new SPClaimProviderManager();
        public static bool IsEncodedClaim(string value) { return value != null && value.Length > 2 && value[1] == ':' && value.Contains("|"); }
        public SPClaim DecodeClaim(string encoded) { return new SPClaim(encoded.Substring(encoded.IndexOf('|') + 1)); }
        public SPClaim ConvertSPUserToClaim(SPUser user) { return IsEncodedClaim(user.LoginName) ? DecodeClaim(user.LoginName) : new SPClaim(user.LoginName); }
        public string ConvertClaimToIdentifier(string encoded) { return DecodeClaim(encoded).Value; }
    }
}

namespace Microsoft.Office.Server.UserProfiles
{
    using Microsoft.SharePoint;

    /// <summary>The user profile service; the host runs none, so no user has a profile.</summary>
    public partial class UserProfileManager
    {
        public UserProfileManager(SPServiceContext context) { }
        public bool UserExists(string accountName) { return false; }
        public UserProfile GetUserProfile(string accountName) { throw new InvalidOperationException("No user profile for " + accountName); }
    }

    public partial class UserProfile
    {
        public ProfileSubtypePropertyManager Properties { get; } = new ProfileSubtypePropertyManager();
        public UserProfileValueCollection this[string name] { get { return new UserProfileValueCollection(); } }
    }

    public partial class ProfileSubtypePropertyManager
    {
        public ProfileSubtypeProperty GetPropertyByName(string name) { return null; }
    }

    public partial class ProfileSubtypeProperty
    {
        public string Name { get; set; }
    }

    public partial class UserProfileValueCollection
    {
        public object Value { get; set; }
    }
}

namespace Microsoft.SharePoint
{
    /// <summary>An external (Business Data Connectivity) column; the host has no external systems.</summary>
    public partial class SPBusinessDataField : SPField
    {
        public SPBusinessDataField(SPFieldCollection fields, string name) : base(fields, SPFieldType.Invalid, name) { }
        public void ValidateParseAndSetValue(SPListItem item, string value) { item[InternalName] = value; }
    }
}

namespace Microsoft.SharePoint
{
    public enum SPEventReceiverSynchronization { Default = 0, Synchronous = 1, Asynchronous = 2 }
    public enum SPUrlFieldFormatType { Hyperlink = 0, Image = 1 }
    public enum SPNumberFormatTypes { Automatic = -1, NoDecimal = 0, OneDecimal = 1, TwoDecimals = 2 }

    public partial class SPEventReceiverDefinition
    {
        public SPEventReceiverSynchronization Synchronization { get; set; }
    }

    /// <summary>The receiver that runs: the list's first one registered for the event.</summary>
    public partial class SPEventContext
    {
        internal SPEventContext(Guid receiverId) { ReceiverId = receiverId; }
        public Guid ReceiverId { get; }
    }

    public partial class SPItemEventProperties
    {
        public SPSite Site { get { return List.ParentWeb.Site; } }
        public string UserDisplayName { get { return List.ParentWeb.CurrentUser.Name; } }
        /// <summary>The receiver that runs.</summary>
        internal Guid ReceiverId { get; set; }
        public SPEventContext Context { get { return new SPEventContext(ReceiverId); } }
    }

    public partial class SPField
    {
        public bool Sealed { get; set; }
        public bool CanBeDisplayedInEditForm { get { return !Hidden && !ReadOnlyField; } }
        public string GetFieldValueAsHtml(object value) { return System.Web.HttpUtility.HtmlEncode(GetFieldValueAsText(value)); }

        /// <summary>An attribute of the field's schema XML.</summary>
        public object GetProperty(string name)
        {
            return SchemaXml == null ? null : (string)System.Xml.Linq.XElement.Parse(SchemaXml).Attribute(name);
        }
    }

    public partial class SPFieldCollection
    {
        public bool ContainsFieldWithStaticName(string name) { return TryGetFieldByStaticName(name) != null; }
    }

    public partial class SPFieldLookup
    {
        public bool IsDependentLookup { get; set; }
        public bool IsLookupToCurrentList() { return ParentList != null && string.Equals((LookupList ?? "").Trim('{', '}'), ParentList.ID.ToString(), StringComparison.OrdinalIgnoreCase); }
    }

    public partial class SPFieldUser
    {
        public int SelectionGroup { get; set; }
    }

    public partial class SPFieldNumber
    {
        public SPNumberFormatTypes DisplayFormat { get; set; } = SPNumberFormatTypes.Automatic;
    }

    public partial class SPFieldCurrency
    {
        public int CurrencyLocaleId { get; set; } = 1033;
    }

    public partial class SPFieldCalculated
    {
        public SPDateTimeFieldFormatType DateFormat { get; set; }
    }

    public partial class SPFieldUrl
    {
        public SPUrlFieldFormatType DisplayFormat { get; set; }
    }

    public partial class SPFieldUrlValue
    {
        public SPFieldUrlValue() { }
        public override string ToString() { return Url + ", " + Description; }
    }

    public partial class SPFieldMultiLineText
    {
        public bool AppendOnly { get; set; }
        public bool RichText { get; set; }
    }

    public partial class SPView
    {
        public string Type { get; set; } = "HTML";
        public SPViewScope Scope { get; set; }
    }

    /// <summary>Where a paged query goes on; the stand-in gives one page (up to the row limit), so there is none.</summary>
    public partial class SPListItemCollectionPosition
    {
        public SPListItemCollectionPosition(string pagingInfo) { PagingInfo = pagingInfo; }
        public string PagingInfo { get; }
    }

    public partial class SPQuery
    {
        public bool IndividualProperties { get; set; }
        public SPListItemCollectionPosition ListItemCollectionPosition { get; set; }

        /// <summary>A View element: its Query, ViewFields and RowLimit.</summary>
        public string ViewXml
        {
            get { return "<View><Query>" + Query + "</Query><ViewFields>" + ViewFields + "</ViewFields><RowLimit>" + RowLimit + "</RowLimit></View>"; }
            set
            {
                var view = System.Xml.Linq.XElement.Parse(value);
                var query = view.Element("Query");
                Query = query == null ? null : string.Concat(query.Nodes());
                var fields = view.Element("ViewFields");
                ViewFields = fields == null ? null : string.Concat(fields.Nodes());
                var limit = view.Element("RowLimit");
                RowLimit = limit == null ? 0 : uint.Parse(limit.Value);
            }
        }
    }

    public partial class SPListItemCollection
    {
        public SPListItemCollectionPosition ListItemCollectionPosition { get { return null; } }
    }

    public partial class SPList
    {
        public bool EnableVersioning { get; set; }
        public bool IsSiteAssetsLibrary { get { return false; } }
        public bool IsApplicationList { get { return false; } }
        public string DefaultDisplayFormUrl { get { return Forms[Utilities.PAGETYPE.PAGE_DISPLAYFORM].ServerRelativeUrl; } }
        public string DefaultEditFormUrl { get { return Forms[Utilities.PAGETYPE.PAGE_EDITFORM].ServerRelativeUrl; } }
        public string DefaultNewFormUrl { get { return Forms[Utilities.PAGETYPE.PAGE_NEWFORM].ServerRelativeUrl; } }
    }

    public partial class SPDocumentLibrary : SPList
    {
        internal SPDocumentLibrary(SPWeb web, string title) : base(web, title, SPListTemplateType.DocumentLibrary) { }
        public bool IsCatalog { get { return false; } }
    }

    public partial class SPUser
    {
        public bool IsHiddenInUI { get; set; }
        public bool IsApplicationPrincipal { get; set; }
    }

    public partial class SPGroup
    {
        public bool ContainsCurrentUser { get { return Users.Contains(ParentWeb.CurrentUser); } }
    }

    public partial class SPWeb
    {
        public bool RecycleBinEnabled { get; set; } = true;
        public IEnumerable<System.Globalization.CultureInfo> SupportedUICultures { get { return new[] { Locale }; } }
        public Hashtable ClientFormWebData { get { return new Hashtable { { "LCID", (int)Language } }; } }
    }

    public partial class SPAttachmentCollection
    {
        /// <summary>Removes the attachment at once and runs the list's ItemAttachmentDeleted receivers.</summary>
        public void Delete(string name) { names.Remove(name); Files.Remove(name); item.ParentList.Fire(SPEventReceiverType.ItemAttachmentDeleted, item, null); }
    }

    public partial class SPTimeZone
    {
        /// <summary>SharePoint's number of the web's time zone: 93, (UTC) Coordinated Universal Time, the one zone whose Windows name Mono also knows.</summary>
        public int ID { get; set; } = 93;
    }

    public partial class SPAlternateUrl
    {
        public SPAlternateUrl(Uri uri, SPUrlZone zone) { Uri = uri; UrlZone = zone; }
        public Uri Uri { get; }
        public string IncomingUrl { get { return Uri.ToString().TrimEnd('/'); } }
        public SPUrlZone UrlZone { get; }

        /// <summary>The alternate URL of the web application that serves this address.</summary>
        public static SPAlternateUrl Lookup(Uri uri)
        {
            var app = Administration.SPWebService.ContentService.WebApplications.FirstOrDefault(a => a.Url.Host == uri.Host && a.Url.Port == uri.Port);
            return app == null ? null : new SPAlternateUrl(app.Url, SPUrlZone.Default);
        }
    }

    public enum SPUrlZone { Default = 0, Intranet = 1, Internet = 2, Custom = 3, Extranet = 4 }
}

namespace Microsoft.SharePoint.Utilities
{
    public static partial class SPUrlUtility
    {
        public static string CombineUrl(string baseUrlPath, string additionalNodes) { return baseUrlPath.TrimEnd('/') + "/" + additionalNodes.TrimStart('/'); }
    }
}

namespace Microsoft.SharePoint.Administration
{
    /// <summary>web.config modifications for every web application of the service.</summary>
    public partial class SPWebConfigModificationCollection : System.Collections.ObjectModel.Collection<SPWebConfigModification>
    {
        protected override void InsertItem(int index, SPWebConfigModification item)
        {
            base.InsertItem(index, item);
            foreach (var app in SPWebService.ContentService.WebApplications) app.WebConfigModifications.Add(item);
        }

        protected override void RemoveItem(int index)
        {
            foreach (var app in SPWebService.ContentService.WebApplications) app.WebConfigModifications.Remove(this[index]);
            base.RemoveItem(index);
        }
    }

    public sealed partial class SPWebService
    {
        public SPWebConfigModificationCollection WebConfigModifications { get; } = new SPWebConfigModificationCollection();
    }

    public partial class SPWebApplication
    {
        public List<SPAlternateUrl> AlternateUrls { get { return new List<SPAlternateUrl> { new SPAlternateUrl(Url, SPUrlZone.Default) }; } }
    }

    public sealed partial class SPFarm
    {
        /// <summary>The ids of the SharePoint products installed (none: the host is Foundation only).</summary>
        public List<Guid> Products { get; } = new List<Guid>();
    }

    public partial class SPDiagnosticsService
    {
        /// <summary>Where the ULS log files lie.</summary>
        public string LogLocation { get; set; } = System.IO.Path.GetTempPath();
    }
}

namespace Microsoft.SharePoint
{
    public partial class SPListCollection
    {
        public SPList GetList(Guid id, bool fetchMetadata, bool fetchSecurityData) { return this[id]; }
    }

    public partial class SPBusinessDataField
    {
        public string EntityNamespace { get; set; }
        public string SystemInstanceName { get; set; }
    }

    public partial class SPFolder
    {
        public int ItemCount { get { return ParentList.ItemCount; } }
    }

    /// <summary>SPViewFieldCollection.Exists: the view shows the field.</summary>
    public static partial class SPViewFieldsExtensions
    {
        public static bool Exists(this List<string> viewFields, string internalName) { return viewFields.Contains(internalName); }
    }
}

namespace Microsoft.SharePoint.Administration
{
    public partial class SPWebApplication
    {
        /// <summary>The port of the outgoing mail server.</summary>
        public int OutboundMailPort { get; set; } = 25;
    }
}

namespace Microsoft.SharePoint.Utilities
{
    public static partial class SPUtility
    {
        /// <summary>Sends the mail through the web application's outgoing mail server; false when it has none or the send fails.</summary>
        public static bool SendEmail(SPWeb web, bool appendHtmlTag, bool htmlEncode, string to, string subject, string htmlBody)
        {
            var app = web.Site.WebApplication;
            if (app.OutboundMailServiceInstance == null || string.IsNullOrEmpty(to)) return false;
            try
            {
                using (var client = new System.Net.Mail.SmtpClient(app.OutboundMailServiceInstance.Server.Address, app.OutboundMailPort))
                using (var message = new System.Net.Mail.MailMessage(app.OutboundMailSenderAddress ?? "sharepoint@localhost", to.Replace(';', ','), subject, htmlEncode ? System.Web.HttpUtility.HtmlEncode(htmlBody) : htmlBody) { IsBodyHtml = true })
                    client.Send(message);
                return true;
            }
            catch (System.Net.Mail.SmtpException)
            {
                return false;
            }
        }
    }
}
