// Stand-in for SharePoint's lists, fields, items and queries: in memory; adding, updating and
// deleting an item fires the list's registered event receivers. Not SharePoint.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public enum SPListTemplateType
    {
        InvalidType = -1, NoListTemplate = 0, GenericList = 100, DocumentLibrary = 101, Survey = 102, Links = 103,
        Announcements = 104, Contacts = 105, Events = 106, Tasks = 107, DiscussionBoard = 108, PictureLibrary = 109,
        DataSources = 110, WebTemplateCatalog = 111, UserInformation = 112, WebPartCatalog = 113, ListTemplateCatalog = 114,
        XMLForm = 115, MasterPageCatalog = 116, WorkflowProcess = 118, WebPageLibrary = 119, CustomGrid = 120,
        GanttTasks = 150, IssueTracking = 1100, AdminTasks = 1200, TasksWithTimelineAndHierarchy = 171, Settings = 10001, Users = 10002
    }

    public enum SPBaseType { UnspecifiedBaseType = -1, GenericList = 0, DocumentLibrary = 1, Unused = 2, DiscussionBoard = 3, Survey = 4, Issue = 5 }

    public partial class SPListCollection : List<SPList>
    {
        private readonly SPWeb web;
        internal SPListCollection(SPWeb web) { this.web = web; }

        public SPWeb Web { get { return web; } }

        public SPList this[string title] { get { return TryGetList(title) ?? throw new ArgumentException("List '" + title + "' does not exist."); } }
        public SPList this[Guid id] { get { return this.FirstOrDefault(l => l.ID == id) ?? throw new SPException("List does not exist."); } }

        public SPList TryGetList(string title) { return this.FirstOrDefault(l => string.Equals(l.Title, title, StringComparison.OrdinalIgnoreCase)); }
        public SPList GetList(Guid id, bool fetchMetadata) { return this[id]; }

        public Guid Add(string title, string description, SPListTemplateType templateType)
        {
            if (string.IsNullOrWhiteSpace(title)) throw new SPException("The list title cannot be blank.");
            // As SharePoint, a web holds one list of a title: of two requests that create the same list at once, one is refused.
            lock (this) { if (this.Any(l => string.Equals(l.Title, title, StringComparison.OrdinalIgnoreCase))) throw new SPException("A list, survey, discussion board, or document library with the specified title already exists in this Web site."); return Create(title, description, templateType); }
        }

        private Guid Create(string title, string description, SPListTemplateType templateType)
        {
            var list = new SPList(web, title, templateType) { Description = description };
            // A task list comes with its template's task columns.
            if (templateType == SPListTemplateType.Tasks || templateType == SPListTemplateType.GanttTasks || templateType == SPListTemplateType.TasksWithTimelineAndHierarchy)
            {
                list.Fields.AddFieldAsXml("<Field Type='Choice' Name='Priority' ID='{a8eb573e-9e11-481a-a8c9-1104a54b2fbd}'><CHOICES><CHOICE>(1) High</CHOICE><CHOICE>(2) Normal</CHOICE><CHOICE>(3) Low</CHOICE></CHOICES><Default>(2) Normal</Default></Field>");
                list.Fields.AddFieldAsXml("<Field Type='Choice' Name='Status' DisplayName='" + (templateType == SPListTemplateType.TasksWithTimelineAndHierarchy ? "Task Status" : "Status") + "' ID='{c15b34c3-ce7d-490a-b133-3f4de8801b76}'><CHOICES><CHOICE>Not Started</CHOICE><CHOICE>In Progress</CHOICE><CHOICE>Completed</CHOICE>"
                    + "<CHOICE>Deferred</CHOICE><CHOICE>Waiting on someone else</CHOICE></CHOICES><Default>Not Started</Default></Field>");
                foreach (var column in new[] { "AssignedTo:User:" + SPBuiltInFieldId.AssignedTo, "Body:Note:" + SPBuiltInFieldId.Body, "StartDate:DateTime:" + SPBuiltInFieldId.StartDate,
                    "DueDate:DateTime:" + SPBuiltInFieldId.TaskDueDate, "PercentComplete:Number:" + SPBuiltInFieldId.PercentComplete })
                    list.Fields.AddFieldAsXml(string.Format("<Field Name='{0}' Type='{1}' ID='{2}' />", column.Split(':')));
                // The parent task of a subtask: a lookup to the list itself.
                if (templateType == SPListTemplateType.TasksWithTimelineAndHierarchy)
                    list.Fields.AddFieldAsXml("<Field Type='Lookup' Name='ParentID' DisplayName='Parent ID' ReadOnly='TRUE' List='" + list.ID.ToString("B") + "' ShowField='ID' ID='{fd447db5-3908-4b47-8f8c-a5895ed0aa6a}' />");
            }
            // A calendar comes with its events' start, end and location.
            if (templateType == SPListTemplateType.Events)
            {
                list.Fields.AddFieldAsXml("<Field Name='EventDate' DisplayName='Start Time' Type='DateTime' ID='{64cd368d-2f95-4bfc-a1f9-8d4324ecb007}' />");
                list.Fields.AddFieldAsXml("<Field Name='EndDate' DisplayName='End Time' Type='DateTime' ID='{2684f9f2-54be-429f-ba06-76754fc056bf}' />");
                list.Fields.AddFieldAsXml("<Field Name='Location' DisplayName='Location' Type='Text' ID='{288f5f32-8462-4175-8f09-dd7ba29359a9}' />");
            }
            Add(list);
            list.AddFeatureReceivers(web.Features.Concat(web.Site.Features ?? Enumerable.Empty<SPFeature>()));
            return list.ID;
        }

        public Guid Add(string title, string description, string url, string featureId, int templateType, string docTemplateType)
        {
            var id = Add(title, description, (SPListTemplateType)templateType);
            this[id].RootFolder.Name = url;
            return id;
        }

        public void Delete(Guid id) { Remove(this[id]); }
    }

    public partial class SPList
    {
        private int lastId;

        internal SPList(SPWeb web, string title, SPListTemplateType template)
        {
            ParentWeb = web;
            Title = title;
            BaseTemplate = template;
            ID = Guid.NewGuid();
            Fields = new SPFieldCollection(this);
            Items = new SPListItemCollection(this, new List<SPListItem>());
            RootFolder = new SPFolder(this, title.Replace(" ", ""));
            Views = new SPViewCollection(this);
            EventReceivers = new SPEventReceiverDefinitionCollection();
            Fields.Add(new SPField(Fields, SPFieldType.Counter, "ID") { Id = SPBuiltInFieldId.ID, ReadOnlyField = true });
            Fields.Add(new SPFieldText(Fields, "Title") { Id = SPBuiltInFieldId.Title });
            Fields.Add(new SPField(Fields, SPFieldType.DateTime, "Created") { Id = SPBuiltInFieldId.Created, ReadOnlyField = true });
            Fields.Add(new SPField(Fields, SPFieldType.DateTime, "Modified") { Id = SPBuiltInFieldId.Modified, ReadOnlyField = true });
            Fields.Add(new SPFieldUser(Fields, "Author") { Id = SPBuiltInFieldId.Author, Title = "Created By", ReadOnlyField = true });
            Fields.Add(new SPFieldUser(Fields, "Editor") { Id = SPBuiltInFieldId.Editor, Title = "Modified By", ReadOnlyField = true });
            // What every item tells of itself: a file or item (0) or a folder (1), its unique id, its URL and name and, in lists, whether it has attachments.
            Fields.Add(new SPField(Fields, SPFieldType.Integer, "FSObjType") { Id = SPBuiltInFieldId.FSObjType, Title = "Item Type", Hidden = true, ReadOnlyField = true });
            Fields.Add(new SPField(Fields, SPFieldType.Guid, "UniqueId") { Id = SPBuiltInFieldId.UniqueId, Title = "Unique Id", Hidden = true, ReadOnlyField = true });
            Fields.Add(new SPField(Fields, SPFieldType.Lookup, "FileRef") { Id = SPBuiltInFieldId.FileRef, Title = "URL Path", Hidden = true, ReadOnlyField = true });
            Fields.Add(new SPFieldFile(Fields, "FileLeafRef") { Id = SPBuiltInFieldId.FileLeafRef, Title = "Name", Hidden = BaseType != SPBaseType.DocumentLibrary });
            if (BaseType != SPBaseType.DocumentLibrary)
                Fields.Add(new SPFieldAttachments(Fields, "Attachments") { Id = SPBuiltInFieldId.Attachments, ReadOnlyField = true });
            // The computed columns that views show: the edit link, the title linked to the item, the file type's icon.
            Fields.Add(new SPFieldComputed(Fields, "Edit") { Id = SPBuiltInFieldId.Edit, ReadOnlyField = true });
            Fields.Add(new SPFieldComputed(Fields, "LinkTitle") { Id = SPBuiltInFieldId.LinkTitle, Title = "Title", ReadOnlyField = true });
            Fields.Add(new SPFieldComputed(Fields, "DocIcon") { Id = SPBuiltInFieldId.DocIcon, Title = "Type", ReadOnlyField = true });
            Fields.Add(new SPFieldNumber(Fields, "Order") { Hidden = true });
        }

        public SPWeb ParentWeb { get; }
        public Guid ID { get; }
        public string Title { get; set; }
        public string Description { get; set; }
        public bool Hidden { get; set; }
        public bool OnQuickLaunch { get; set; }
        public bool EnableAttachments { get; set; }
        public SPListTemplateType BaseTemplate { get; }
        public SPBaseType BaseType { get { return BaseTemplate == SPListTemplateType.DocumentLibrary || BaseTemplate == SPListTemplateType.PictureLibrary ? SPBaseType.DocumentLibrary : SPBaseType.GenericList; } }
        public SPFieldCollection Fields { get; }
        public SPListItemCollection Items { get; }
        public int ItemCount { get { return Items.Count; } }
        public SPFolder RootFolder { get; }
        public SPViewCollection Views { get; }
        public SPView DefaultView { get { return Views.FirstOrDefault(); } }
        public string DefaultViewUrl { get { return ParentWeb.ServerRelativeUrl.TrimEnd('/') + "/Lists/" + RootFolder.Name + "/AllItems.aspx"; } }
        public SPEventReceiverDefinitionCollection EventReceivers { get; }
        public Hashtable RootFolderProperties { get { return RootFolder.Properties; } }

        public SPListItem AddItem() { return new SPListItem(this, 0); }

        public SPListItem GetItemById(int id) { return Items.FirstOrDefault(i => i.ID == id) ?? throw new ArgumentException("Item does not exist. It may have been deleted by another user."); }

        public SPListItem GetItemByUniqueId(Guid uniqueId) { return Items.FirstOrDefault(i => i.UniqueId == uniqueId) ?? throw new ArgumentException("Item does not exist."); }

        public SPListItemCollection GetItems(SPQuery query) { return new SPListItemCollection(this, Caml.Apply(query, Items)); }

        public SPListItemCollection GetItems(params string[] fields) { return new SPListItemCollection(this, Items.ToList()); }

        public void Update() { }
        public void Delete() { ParentWeb.Lists.Remove(this); }

        internal int NextId() { return ++lastId; }

        /// <summary>Adds the list receivers that the features' element files declare for this list's template.</summary>
        internal void AddFeatureReceivers(IEnumerable<SPFeature> features)
        {
            foreach (var receiver in features.SelectMany(f => f.Definition.ListReceivers((int)BaseTemplate)))
            {
                string Value(string name) { return (string)receiver.Elements().FirstOrDefault(e => e.Name.LocalName == name); }
                EventReceivers.Add(new SPEventReceiverDefinition { Name = Value("Name"), Type = (SPEventReceiverType)Enum.Parse(typeof(SPEventReceiverType), Value("Type")),
                    Assembly = Value("Assembly"), Class = Value("Class"), SequenceNumber = int.Parse(Value("SequenceNumber") ?? "10000"), Data = Value("Data"), Owner = EventReceivers });
            }
        }

        /// <summary>Runs the list's receivers of one event type, in sequence order; a cancel stops the change.</summary>
        internal void Fire(SPEventReceiverType type, SPListItem item, Hashtable after)
        {
            foreach (var definition in EventReceivers.Where(d => d.Type == type).OrderBy(d => d.SequenceNumber).ToList())
            {
                var receiver = (SPItemEventReceiver)Activator.CreateInstance(Type.GetType(definition.Class + ", " + definition.Assembly, true));
                var properties = new SPItemEventProperties(this, item, type, after) { ReceiverData = definition.Data, ReceiverId = definition.Id };
                switch (type)
                {
                    case SPEventReceiverType.ItemAdding: receiver.ItemAdding(properties); break;
                    case SPEventReceiverType.ItemAdded: receiver.ItemAdded(properties); break;
                    case SPEventReceiverType.ItemUpdating: receiver.ItemUpdating(properties); break;
                    case SPEventReceiverType.ItemUpdated: receiver.ItemUpdated(properties); break;
                    case SPEventReceiverType.ItemDeleting: receiver.ItemDeleting(properties); break;
                    case SPEventReceiverType.ItemDeleted: receiver.ItemDeleted(properties); break;
                    case SPEventReceiverType.ItemAttachmentDeleted: receiver.ItemAttachmentDeleted(properties); break;
                }
                if (properties.Cancel || properties.Status == SPEventReceiverStatus.CancelWithError)
                    throw new SPException(properties.ErrorMessage ?? "The change was cancelled by an event receiver.");
            }
        }
    }

    public partial class SPListItemCollection : IEnumerable<SPListItem>
    {
        private readonly List<SPListItem> items;
        internal SPListItemCollection(SPList list, List<SPListItem> items) { List = list; this.items = items; foreach (var item in items) item.ReadThrough(this); }

        public SPList List { get; }
        public int Count { get { return items.Count; } }
        public SPListItem this[int index] { get { return items[index]; } }
        public SPListItem Add() { return List.AddItem(); }
        public SPListItem GetItemById(int id) { return List.GetItemById(id); }
        public void DeleteItemById(int id) { List.GetItemById(id).Delete(); }
        internal void AddInternal(SPListItem item) { items.Add(item); item.ReadThrough(this); }
        internal void RemoveInternal(SPListItem item) { items.Remove(item); }
        public IEnumerator<SPListItem> GetEnumerator() { return items.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public partial class SPListItem
    {
        private Hashtable values = new Hashtable(StringComparer.OrdinalIgnoreCase);
        /// <summary>The values as last stored: what the item shows to ItemUpdating receivers (the change is in AfterProperties).</summary>
        private Hashtable stored;
        /// <summary>The collections the item was read through: a deleted item leaves them, as in SharePoint.</summary>
        private readonly List<WeakReference> collections = new List<WeakReference>();

        internal void ReadThrough(SPListItemCollection collection)
        {
            collections.RemoveAll(c => !c.IsAlive);
            collections.Add(new WeakReference(collection));
        }

        internal SPListItem(SPList list, int id) { ParentList = list; ID = id; UniqueId = Guid.NewGuid(); }

        public SPList ParentList { get; }
        public int ID { get; private set; }
        public Guid UniqueId { get; }
        public SPWeb Web { get { return ParentList.ParentWeb; } }
        public SPFieldCollection Fields { get { return ParentList.Fields; } }
        public string Title { get { return this["Title"] as string; } }
        public string Name { get { return Title; } }
        public string Url { get { return "Lists/" + ParentList.RootFolder.Name + "/" + ID + "_.000"; } }
        public SPFile File { get; internal set; }
        public SPFolder Folder { get; internal set; }
        public Hashtable Properties { get; } = new Hashtable();

        public object this[string fieldName]
        {
            get
            {
                if (string.Equals(fieldName, "ID", StringComparison.OrdinalIgnoreCase)) return ID;
                var field = ParentList.Fields.TryGetFieldByStaticName(fieldName) ?? ParentList.Fields.FirstOrDefault(f => f.Title == fieldName);
                if (field == null) throw new ArgumentException("Value does not fall within the expected range.");
                if (field.Id == SPBuiltInFieldId.FSObjType) return Folder == null ? 0 : 1;
                if (field.Id == SPBuiltInFieldId.UniqueId) return UniqueId;
                if (field.Id == SPBuiltInFieldId.FileLeafRef && values[field.InternalName] == null) return Folder != null ? Folder.Name.Split('/').Last() : ID + "_.000";
                if (field.Id == SPBuiltInFieldId.FileRef) return File != null ? File.ServerRelativeUrl : Folder != null ? Folder.ServerRelativeUrl : Web.ServerRelativeUrl.TrimEnd('/') + "/" + Url;
                if (field.Id == SPBuiltInFieldId.Attachments) return Attachments.Count > 0;
                if (field.Id == SPBuiltInFieldId.LinkTitle) return values["Title"];
                if (field.Id == SPBuiltInFieldId.DocIcon) return File == null ? null : System.IO.Path.GetExtension(File.Name).TrimStart('.');
                // A multi-column field's text comes back as its value class.
                return field is SPFieldMultiColumn && values[field.InternalName] is string ? field.GetFieldValue((string)values[field.InternalName]) : values[field.InternalName];
            }
            set
            {
                var field = ParentList.Fields.TryGetFieldByStaticName(fieldName) ?? ParentList.Fields.FirstOrDefault(f => f.Title == fieldName);
                if (field == null) throw new ArgumentException("Value does not fall within the expected range.");
                // SharePoint keeps numbers as double and dates as DateTime, whether set as such or as text.
                var text = value as string;
                if ((field.Type == SPFieldType.Number || field.Type == SPFieldType.Currency) && value != null && (text == null || text.Length > 0))
                    value = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                else if (field.Type == SPFieldType.DateTime && !string.IsNullOrEmpty(text))
                    value = DateTime.Parse(text, CultureInfo.InvariantCulture);
                // A user set by its ID is held as its lookup value (id;#name), as Author and Editor are.
                else if (field.Type == SPFieldType.User && value is int)
                    value = value + ";#" + Web.SiteUsers.GetByID((int)value).Name;
                values[field.InternalName] = value;
            }
        }

        public object this[Guid fieldId]
        {
            get { return this[ParentList.Fields[fieldId].InternalName]; }
            set { this[ParentList.Fields[fieldId].InternalName] = value; }
        }

        public object this[int index]
        {
            get { return this[ParentList.Fields[index].InternalName]; }
            set { this[ParentList.Fields[index].InternalName] = value; }
        }

        public void Update()
        {
            var isNew = ID == 0;
            var after = values;
            if (!isNew) values = stored ?? values;
            try { ParentList.Fire(isNew ? SPEventReceiverType.ItemAdding : SPEventReceiverType.ItemUpdating, isNew ? null : this, after); }
            finally { values = after; }
            // What receivers wrote in AfterProperties is stored as the item setter stores it.
            foreach (var key in values.Keys.Cast<string>().ToList())
                if (ParentList.Fields.TryGetFieldByStaticName(key) != null) this[key] = values[key];
            if (isNew)
            {
                // A new item takes its fields' default values where it sets none.
                double number;
                foreach (var field in ParentList.Fields.Where(f => !string.IsNullOrEmpty(f.DefaultValue) && values[f.InternalName] == null && f.Type != SPFieldType.DateTime).ToList())
                    if (field.Type == SPFieldType.Boolean) values[field.InternalName] = field.DefaultValue == "1" || string.Equals(field.DefaultValue, "TRUE", StringComparison.OrdinalIgnoreCase);
                    else if (field.Type != SPFieldType.Number && field.Type != SPFieldType.Currency) values[field.InternalName] = field.DefaultValue;
                    else if (double.TryParse(field.DefaultValue, NumberStyles.Any, CultureInfo.InvariantCulture, out number)) values[field.InternalName] = number;
                ID = ParentList.NextId();
                values["Created"] = DateTime.Now;
                values["Author"] = ParentList.ParentWeb.CurrentUser.ID + ";#" + ParentList.ParentWeb.CurrentUser.Name;
                ParentList.Items.AddInternal(this);
            }
            values["Modified"] = DateTime.Now;
            values["Editor"] = ParentList.ParentWeb.CurrentUser.ID + ";#" + ParentList.ParentWeb.CurrentUser.Name;
            stored = (Hashtable)values.Clone();
            ParentList.Fire(isNew ? SPEventReceiverType.ItemAdded : SPEventReceiverType.ItemUpdated, this, values);
        }

        public void SystemUpdate() { Update(); }
        public void SystemUpdate(bool incrementVersion) { Update(); }
        public void UpdateOverwriteVersion() { Update(); }

        public void Delete()
        {
            ParentList.Fire(SPEventReceiverType.ItemDeleting, this, null);
            foreach (var collection in collections.Select(c => c.Target).OfType<SPListItemCollection>().ToList()) collection.RemoveInternal(this);
            ParentList.Fire(SPEventReceiverType.ItemDeleted, this, null);
        }

        public void Recycle() { Delete(); }
    }

    public partial class SPQuery
    {
        public SPQuery() { }
        public SPQuery(SPView view) { Query = view.Query; RowLimit = view.RowLimit; }
        public string Query { get; set; }
        public string ViewFields { get; set; }
        public uint RowLimit { get; set; }
        public string ViewAttributes { get; set; }
        public bool ViewFieldsOnly { get; set; }
        public SPFolder Folder { get; set; }
        public bool ExpandRecurrence { get; set; }
        public DateTime CalendarDate { get; set; }
        public bool IncludeMandatoryColumns { get; set; }
    }

    /// <summary>Evaluates the CAML Where and OrderBy of a query against items in memory.</summary>
    internal static class Caml
    {
        public static List<SPListItem> Apply(SPQuery query, IEnumerable<SPListItem> items)
        {
            var result = items.ToList();
            if (query == null || string.IsNullOrWhiteSpace(query.Query))
                return Limit(query, result);
            var root = XElement.Parse("<Query>" + query.Query + "</Query>");
            var where = root.Element("Where");
            if (where != null && where.Elements().Any())
                result = result.Where(i => Matches(where.Elements().First(), i)).ToList();
            var orderBy = root.Element("OrderBy");
            if (orderBy != null)
            {
                IOrderedEnumerable<SPListItem> ordered = null;
                foreach (var fieldRef in orderBy.Elements("FieldRef"))
                {
                    var name = (string)fieldRef.Attribute("Name");
                    var descending = string.Equals((string)fieldRef.Attribute("Ascending"), "FALSE", StringComparison.OrdinalIgnoreCase);
                    Func<SPListItem, object> key = i => Value(i, name);
                    ordered = ordered == null
                        ? (descending ? result.OrderByDescending(key, Comparer.Instance) : result.OrderBy(key, Comparer.Instance))
                        : (descending ? ordered.ThenByDescending(key, Comparer.Instance) : ordered.ThenBy(key, Comparer.Instance));
                }
                if (ordered != null) result = ordered.ToList();
            }
            return Limit(query, result);
        }

        private static List<SPListItem> Limit(SPQuery query, List<SPListItem> items)
        {
            return query != null && query.RowLimit > 0 ? items.Take((int)Math.Min(query.RowLimit, int.MaxValue)).ToList() : items;
        }

        private static object Value(SPListItem item, string name)
        {
            try { return item[name]; } catch (ArgumentException) { return null; }
        }

        private static bool Matches(XElement node, SPListItem item)
        {
            var children = node.Elements().ToList();
            switch (node.Name.LocalName)
            {
                case "And": return Matches(children[0], item) && Matches(children[1], item);
                case "Or": return Matches(children[0], item) || Matches(children[1], item);
            }
            var fieldRef = node.Element("FieldRef");
            // A field is named by its internal name or by its ID.
            var name = (string)fieldRef.Attribute("Name") ?? item.ParentList.Fields[new Guid((string)fieldRef.Attribute("ID"))].InternalName;
            var actual = string.Equals((string)fieldRef.Attribute("LookupId"), "TRUE", StringComparison.OrdinalIgnoreCase)
                ? LookupId(Value(item, name)) : Value(item, name);
            var valueNode = node.Element("Value");
            var expected = valueNode == null ? null : valueNode.Value;
            switch (node.Name.LocalName)
            {
                case "IsNull": return actual == null || actual as string == "";
                case "IsNotNull": return !(actual == null || actual as string == "");
                case "Eq": return Compare(actual, expected) == 0;
                case "Neq": return Compare(actual, expected) != 0;
                case "Lt": return actual != null && Compare(actual, expected) < 0;
                case "Leq": return actual != null && Compare(actual, expected) <= 0;
                case "Gt": return actual != null && Compare(actual, expected) > 0;
                case "Geq": return actual != null && Compare(actual, expected) >= 0;
                case "Contains": return actual != null && Convert.ToString(actual, CultureInfo.InvariantCulture).IndexOf(expected ?? "", StringComparison.OrdinalIgnoreCase) >= 0;
                case "BeginsWith": return actual != null && Convert.ToString(actual, CultureInfo.InvariantCulture).StartsWith(expected ?? "", StringComparison.OrdinalIgnoreCase);
                case "In": return node.Element("Values").Elements("Value").Any(v => Compare(actual, v.Value) == 0);
                default: throw new SPException("Unsupported CAML element " + node.Name.LocalName);
            }
        }

        private static object LookupId(object value)
        {
            var text = value as string;
            if (text == null) return value;
            var hash = text.IndexOf(";#", StringComparison.Ordinal);
            return hash < 0 ? text : text.Substring(0, hash);
        }

        internal static int Compare(object actual, string expected)
        {
            if (actual == null) return expected == null ? 0 : -1;
            if (actual is DateTime)
            {
                DateTime other;
                return DateTime.TryParse(expected, CultureInfo.InvariantCulture, DateTimeStyles.None, out other) ? ((DateTime)actual).CompareTo(other) : 1;
            }
            if (actual is bool)
                return ((bool)actual ? "1" : "0") == expected || string.Equals(actual.ToString(), expected, StringComparison.OrdinalIgnoreCase) ? 0 : 1;
            double a, b;
            if (!(actual is string) && double.TryParse(Convert.ToString(actual, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out a)
                && double.TryParse(expected, NumberStyles.Any, CultureInfo.InvariantCulture, out b))
                return a.CompareTo(b);
            return string.Compare(Convert.ToString(actual, CultureInfo.InvariantCulture), expected, StringComparison.OrdinalIgnoreCase);
        }

        private sealed class Comparer : IComparer<object>
        {
            public static readonly Comparer Instance = new Comparer();
            public int Compare(object x, object y)
            {
                if (x == null || y == null) return x == null ? (y == null ? 0 : -1) : 1;
                return x is IComparable && x.GetType() == y.GetType() ? ((IComparable)x).CompareTo(y) : string.Compare(x.ToString(), y.ToString(), StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
