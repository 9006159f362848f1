// Stand-in for the SharePoint members that the Prirador Alerts parts (016, 017, 018, 054) call and the
// other stand-in files lack: in memory, as SharePoint would do them. Not SharePoint.
using System;

namespace Microsoft.SharePoint.Workflow
{
    public partial class SPWorkflowManager { }
}

namespace Microsoft.SharePoint.Administration
{
    public partial class SPPersistedObject
    {
        protected virtual bool HasAdditionalUpdateAccess() { return false; }
    }
}

namespace Microsoft.SharePoint.Administration
{
    public sealed partial class SPFarm
    {
        public SPFeatureDefinitionCollection FeatureDefinitions { get; } = new SPFeatureDefinitionCollection();
        public Guid TraceSessionGuid { get; } = Guid.Empty;
    }
}

namespace Microsoft.SharePoint
{
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>The farm's installed feature definitions, by id or name.</summary>
    public partial class SPFeatureDefinitionCollection : List<SPFeatureDefinition>
    {
        public SPFeatureDefinition this[string name] { get { return this.FirstOrDefault(d => d.DisplayName == name); } }
    }

    public partial class SPEventReceiverDefinitionCollection
    {
        public SPEventReceiverDefinition this[Guid id] { get { return this.FirstOrDefault(d => d.Id == id); } }
    }

    public partial class SPViewCollection
    {
        public enum SPViewType { Html = 1, Grid = 2048, Calendar = 524288, Recurrence = 8193, Chart = 131072, Gantt = 67108864 }

        public SPView Add(string title, System.Collections.Specialized.StringCollection fields, string query, uint rowLimit, bool paged, bool makeDefault, SPViewType type, bool personal)
        {
            return Add(title, fields, query, rowLimit, paged, makeDefault);
        }
    }

    public partial class SPList
    {
        public SPListItemCollection GetItems(SPView view) { return GetItems(new SPQuery(view)); }
    }

    public partial class SPListItem
    {
        /// <summary>The item as a z:row element with ows_ attributes, as SharePoint gives it.</summary>
        public string Xml
        {
            get
            {
                var row = new System.Xml.Linq.XElement("row", new System.Xml.Linq.XAttribute("ows_ID", ID));
                foreach (var name in Fields.Select(f => f.InternalName).Where(n => n != "ID" && this[n] != null))
                    row.SetAttributeValue("ows_" + name, this[name] is DateTime ? ((DateTime)this[name]).ToString("yyyy-MM-dd HH:mm:ss") : Convert.ToString(this[name], System.Globalization.CultureInfo.InvariantCulture));
                return row.ToString();
            }
        }
    }

    public partial class SPField
    {
        public Type FieldValueType { get { return Type == SPFieldType.DateTime ? typeof(DateTime) : Type == SPFieldType.Number ? typeof(double) : typeof(string); } }
    }

    public partial class SPFile
    {
        public SPUser CheckedOutBy { get; set; }
    }

    public partial class SPWeb
    {
        public SPRegionalSettings RegionalSettings { get; } = new SPRegionalSettings();
    }

    public partial class SPRegionalSettings
    {
        public SPTimeZone TimeZone { get; } = new SPTimeZone();
    }

    public partial class SPTimeZone
    {
        public DateTime LocalTimeToUTC(DateTime date) { return date.ToUniversalTime(); }
        public DateTime UTCToLocalTime(DateTime date) { return date.ToLocalTime(); }
    }
}

namespace Microsoft.SharePoint.Utilities
{
    public static partial class SPUtility
    {
        public static string CreateISO8601DateTimeFromSystemDateTime(DateTime date) { return date.ToString("yyyy-MM-ddTHH:mm:ssZ"); }
    }
}

namespace Microsoft.SharePoint
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;

    public partial class SPFieldBoolean : SPField { public SPFieldBoolean(SPFieldCollection fields, string name) : base(fields, SPFieldType.Boolean, name) { } }
    public partial class SPFieldCurrency : SPField { public SPFieldCurrency(SPFieldCollection fields, string name) : base(fields, SPFieldType.Currency, name) { } }
    public partial class SPFieldText : SPField { public SPFieldText(SPFieldCollection fields, string name) : base(fields, SPFieldType.Text, name) { } }
    public partial class SPFieldUrl : SPField { public SPFieldUrl(SPFieldCollection fields, string name) : base(fields, SPFieldType.URL, name) { } }

    public partial class SPFieldMultiLineText : SPField
    {
        public SPFieldMultiLineText(SPFieldCollection fields, string name) : base(fields, SPFieldType.Note, name) { }
        public string GetFieldValueAsHtml(object value) { return GetFieldValueAsText(value); }
    }

    /// <summary>A URL column value, "url, description".</summary>
    public partial class SPFieldUrlValue
    {
        public SPFieldUrlValue(string fieldValue)
        {
            var parts = (fieldValue ?? "").Split(new[] { ", " }, 2, StringSplitOptions.None);
            Url = parts[0];
            Description = parts.Length > 1 ? parts[1] : parts[0];
        }
        public string Url { get; set; }
        public string Description { get; set; }
    }

    public static partial class SPBuiltInFieldId
    {
        public static readonly Guid StartDate = new Guid("64cd368d-2f95-4bfc-a1f9-8d4324ecb007");
        public static readonly Guid EMail = new Guid("fce16b4c-fe53-4793-aaab-b4892e736d15");
        public static readonly Guid Email2 = new Guid("e232d6c8-9f49-4be2-bb28-b90570bcf167");
        public static readonly Guid Email3 = new Guid("8bd5c4ab-0ca4-4cc8-9d0c-8a00f4fa6e3c");
    }

    /// <summary>An item's attachments: their file names, in the order added, and their bytes.</summary>
    public partial class SPAttachmentCollection : IEnumerable
    {
        private readonly List<string> names = new List<string>();
        internal readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        private readonly SPListItem item;
        internal SPAttachmentCollection(SPListItem item) { this.item = item; }
        public string UrlPrefix { get { return item.ParentList.RootFolder.ServerRelativeUrl + "/Attachments/" + item.ID + "/"; } }
        public int Count { get { return names.Count; } }
        public void Add(string name, byte[] data) { names.Add(name); Files[name] = (byte[])data.Clone(); }
        public IEnumerator GetEnumerator() { return names.GetEnumerator(); }
    }

    public partial class SPListItem
    {
        private SPAttachmentCollection attachments;
        public SPAttachmentCollection Attachments { get { return attachments ?? (attachments = new SPAttachmentCollection(this)); } }
        public string RecurrenceID { get { return ID.ToString(); } }
        public string GetFormattedValue(string fieldName) { return Convert.ToString(this[fieldName]); }
    }

    public partial class SPForm
    {
        internal SPForm(SPList list, string page) { ServerRelativeUrl = list.RootFolder.ServerRelativeUrl + "/" + page; }
        public string ServerRelativeUrl { get; }
    }

    public partial class SPFormCollection
    {
        private readonly SPList list;
        internal SPFormCollection(SPList list) { this.list = list; }
        public SPForm this[Utilities.PAGETYPE type] { get { return new SPForm(list, type == Utilities.PAGETYPE.PAGE_EDITFORM ? "EditForm.aspx" : type == Utilities.PAGETYPE.PAGE_NEWFORM ? "NewForm.aspx" : "DispForm.aspx"); } }
    }

    public partial class SPList
    {
        public SPFormCollection Forms { get { return new SPFormCollection(this); } }
    }

    public partial class SPFolder
    {
        public SPFolder ParentFolder { get; internal set; }
    }

    public partial class SPWeb
    {
        /// <summary>The folder at a list-relative URL ("Lists/x/..."); its parent is the list's root folder (the root folder's, the web's).</summary>
        public SPFolder GetFolder(string url)
        {
            url = url.StartsWith(Url + "/", StringComparison.OrdinalIgnoreCase) ? url.Substring(Url.Length + 1) : url.TrimStart('/');
            var list = Lists.FirstOrDefault(l => url.StartsWith(l.RootFolder.Url + "/", StringComparison.OrdinalIgnoreCase) || url == l.RootFolder.Url);
            if (list == null) return new SPFolder(null, url.Substring(url.LastIndexOf('/') + 1)) { PageWeb = this }; // no such folder: Exists is false
            if (url == list.RootFolder.Url) return GetFolder(list.RootFolder.UniqueId);
            // A folder item of the list ("Docs/A" or "Docs/A/") is that folder.
            var folder = list.Items.Where(i => i.Folder != null).Select(i => i.Folder).FirstOrDefault(f => f.Url == url.TrimEnd('/'));
            return folder ?? new SPFolder(list, url.Substring(url.LastIndexOf('/') + 1)) { ParentFolder = list.RootFolder };
        }

        public SPList SiteUserInfoList
        {
            get
            {
                var list = Lists.TryGetList("User Information List") ?? Lists[Lists.Add("User Information List", "", SPListTemplateType.UserInformation)];
                if (!list.Fields.ContainsField("Name")) list.Fields.Add("Name", SPFieldType.Text, false);
                return list;
            }
        }
    }
}

namespace Microsoft.SharePoint.Administration
{
    public partial class SPServiceInstance : SPPersistedObject { public SPServer Server { get; set; } = SPServer.Local; }
    public partial class SPOutboundMailServiceInstance : SPServiceInstance { }

    public partial class SPWebApplication
    {
        /// <summary>Outgoing mail of the web application; none until the host or a test sets one.</summary>
        public SPOutboundMailServiceInstance OutboundMailServiceInstance { get; set; }
        public string OutboundMailSenderAddress { get; set; }
    }
}

namespace Microsoft.SharePoint.Utilities
{
    using System.Linq;

    [Flags]
    public enum SPPrincipalType { None = 0, User = 1, DistributionList = 2, SecurityGroup = 4, SharePointGroup = 8, All = 15 }

    public partial class SPPrincipalInfo
    {
        public string LoginName { get; set; }
        public string Email { get; set; }
        public string DisplayName { get; set; }
        public SPPrincipalType PrincipalType { get; set; }
    }

    public static partial class SPUtility
    {
        public static DateTime CreateSystemDateTimeFromXmlDataDateTimeFormat(string value) { return DateTime.Parse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal); }

        public static bool IsEmailServerSet(SPWeb web) { return web.Site.WebApplication.OutboundMailServiceInstance != null; }

        /// <summary>The members of a site group, as principals.</summary>
        public static SPPrincipalInfo[] GetPrincipalsInGroup(SPWeb web, string input, int maxCount, out bool reachedMaxCount)
        {
            var users = web.SiteGroups.Where(g => g.Name == input).SelectMany(g => g.Users).Take(maxCount).ToList();
            reachedMaxCount = false;
            return users.Select(u => new SPPrincipalInfo { LoginName = u.LoginName, Email = u.Email, DisplayName = u.Name, PrincipalType = SPPrincipalType.User }).ToArray();
        }
    }
}
