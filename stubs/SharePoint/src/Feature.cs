// Stand-in for SharePoint's features, event receivers and timer jobs: the host activates features
// (calling their receivers), items fire receivers, and the host runs a job on request. Not SharePoint.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public enum SPFeatureScope { ScopeInvalid = -1, Farm = 0, WebApplication = 1, Site = 2, Web = 3 }

    public partial class SPFeatureDefinition
    {
        public SPFeatureDefinition(Guid id, string displayName, SPFeatureScope scope, Type receiver)
        {
            Id = id;
            DisplayName = displayName;
            Scope = scope;
            ReceiverType = receiver;
        }

        public Guid Id { get; }
        public string DisplayName { get; }
        public string Name { get { return DisplayName; } }
        public SPFeatureScope Scope { get; }
        public Type ReceiverType { get; }
        /// <summary>The feature's folder, where its element files (Products.xml and the like) lie.</summary>
        public string RootDirectory { get; set; }
        public Hashtable Properties { get; } = new Hashtable();

        /// <summary>The Receiver elements of the feature's element files that SharePoint adds to each list of a template.</summary>
        internal IEnumerable<XElement> ListReceivers(int listTemplate)
        {
            if (RootDirectory == null) return Enumerable.Empty<XElement>();
            return Directory.GetFiles(RootDirectory, "*.xml", SearchOption.AllDirectories).SelectMany(f => XElement.Load(f).Descendants())
                .Where(x => x.Name.LocalName == "Receivers" && (int?)x.Attribute("ListTemplateId") == listTemplate)
                .SelectMany(x => x.Elements().Where(r => r.Name.LocalName == "Receiver"));
        }

        /// <summary>The site columns (Field elements) of the feature's element files.</summary>
        internal IEnumerable<XElement> SiteColumns()
        {
            if (RootDirectory == null) return Enumerable.Empty<XElement>();
            return Directory.GetFiles(RootDirectory, "*.xml", SearchOption.AllDirectories).Select(XElement.Load)
                .Where(x => x.Name.LocalName == "Elements").SelectMany(x => x.Elements().Where(f => f.Name.LocalName == "Field"));
        }
    }

    public partial class SPFeature
    {
        internal SPFeature(SPFeatureDefinition definition, object parent) { Definition = definition; Parent = parent; }
        public SPFeatureDefinition Definition { get; }
        public Guid DefinitionId { get { return Definition.Id; } }
        public object Parent { get; }
        public Hashtable Properties { get { return Definition.Properties; } }
    }

    public partial class SPFeatureCollection : IEnumerable<SPFeature>
    {
        private readonly object parent;
        private readonly List<SPFeature> features = new List<SPFeature>();
        internal SPFeatureCollection(object parent) { this.parent = parent; }

        public int Count { get { return features.Count; } }
        public SPFeature this[Guid id] { get { return features.FirstOrDefault(f => f.DefinitionId == id); } }

        /// <summary>Activates a feature here and calls its receiver's FeatureActivated.</summary>
        public SPFeature Add(SPFeatureDefinition definition)
        {
            var feature = new SPFeature(definition, parent);
            features.Add(feature);
            var columnsWeb = parent is SPWeb ? (SPWeb)parent : parent is SPSite ? ((SPSite)parent).RootWeb : null;
            foreach (var column in columnsWeb == null ? Enumerable.Empty<XElement>() : definition.SiteColumns())
                if (!columnsWeb.Fields.Contains(new Guid((string)column.Attribute("ID")))) columnsWeb.Fields.AddFieldAsXml(new XElement("Field", column.Attributes()).ToString());
            var receiver = definition.ReceiverType == null ? null : (SPFeatureReceiver)Activator.CreateInstance(definition.ReceiverType);
            if (receiver != null) receiver.FeatureActivated(new SPFeatureReceiverProperties(definition, feature));
            var webs = parent is SPWeb web ? new[] { web } : parent is SPSite site ? site.RootWeb.SelfAndDescendants() : Enumerable.Empty<SPWeb>();
            foreach (var list in webs.SelectMany(w => w.Lists).ToList()) list.AddFeatureReceivers(new[] { feature });
            return feature;
        }

        /// <summary>Deactivates the feature and calls its receiver's FeatureDeactivating.</summary>
        public void Remove(Guid id)
        {
            var feature = this[id];
            if (feature == null) return;
            var receiver = feature.Definition.ReceiverType == null ? null : (SPFeatureReceiver)Activator.CreateInstance(feature.Definition.ReceiverType);
            if (receiver != null) receiver.FeatureDeactivating(new SPFeatureReceiverProperties(feature.Definition, feature));
            features.Remove(feature);
        }

        public IEnumerator<SPFeature> GetEnumerator() { return features.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public partial class SPFeatureReceiverProperties
    {
        public SPFeatureReceiverProperties(SPFeatureDefinition definition, SPFeature feature) { Definition = definition; Feature = feature; }
        public SPFeatureDefinition Definition { get; }
        public SPFeature Feature { get; }
        public SPSite UserCodeSite { get { return Feature == null ? null : Feature.Parent as SPSite; } }
    }

    public abstract partial class SPFeatureReceiver
    {
        public virtual void FeatureActivated(SPFeatureReceiverProperties properties) { }
        public virtual void FeatureDeactivating(SPFeatureReceiverProperties properties) { }
        public virtual void FeatureInstalled(SPFeatureReceiverProperties properties) { }
        public virtual void FeatureUninstalling(SPFeatureReceiverProperties properties) { }
        public virtual void FeatureUpgrading(SPFeatureReceiverProperties properties, string upgradeActionName, IDictionary<string, string> parameters) { }
    }

    public enum SPEventReceiverType
    {
        InvalidReceiver = -1, ItemAdding = 1, ItemUpdating = 2, ItemDeleting = 3, ItemCheckingIn = 4, ItemCheckingOut = 5,
        ItemAdded = 10001, ItemUpdated = 10002, ItemDeleted = 10003, ItemCheckedIn = 10004, ItemCheckedOut = 10005, ItemAttachmentDeleted = 10008
    }

    public enum SPEventReceiverStatus { Continue = 0, CancelNoError = 1, CancelWithError = 2, CancelWithRedirectUrl = 3 }

    public partial class SPEventReceiverDefinition
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
        public SPEventReceiverType Type { get; set; }
        public string Assembly { get; set; }
        public string Class { get; set; }
        public int SequenceNumber { get; set; }
        public string Data { get; set; }
        internal SPEventReceiverDefinitionCollection Owner { get; set; }
        public void Update() { if (!Owner.Contains(this)) Owner.Add(this); }
        public void Delete() { Owner.Remove(this); }
    }

    public partial class SPEventReceiverDefinitionCollection : List<SPEventReceiverDefinition>
    {
        public SPEventReceiverDefinition Add() { return new SPEventReceiverDefinition { Owner = this }; }

        public void Add(SPEventReceiverType type, string assembly, string className)
        {
            Add(new SPEventReceiverDefinition { Type = type, Assembly = assembly, Class = className, Owner = this, SequenceNumber = 10000 });
        }
    }

    public abstract partial class SPEventReceiverBase
    {
        public bool EventFiringEnabled { get; set; } = true;
    }

    public partial class SPItemEventProperties : IDisposable
    {
        internal SPItemEventProperties(SPList list, SPListItem item, SPEventReceiverType type, Hashtable after)
        {
            List = list;
            ListItem = item;
            EventType = type;
            AfterProperties = new SPItemEventDataCollection(after);
        }

        public SPList List { get; }
        public SPListItem ListItem { get; }
        public int ListItemId { get { return ListItem == null ? 0 : ListItem.ID; } }
        public Guid ListId { get { return List.ID; } }
        public string ListTitle { get { return List.Title; } }
        public SPWeb Web { get { return List.ParentWeb; } }
        public SPWeb OpenWeb() { return List.ParentWeb; }
        public Guid SiteId { get { return List.ParentWeb.Site.ID; } }
        public string WebUrl { get { return List.ParentWeb.Url; } }
        public SPEventReceiverType EventType { get; }
        public SPItemEventDataCollection AfterProperties { get; }
        public SPItemEventDataCollection BeforeProperties { get; } = new SPItemEventDataCollection(null);
        public bool Cancel { get; set; }
        public SPEventReceiverStatus Status { get; set; }
        public string ErrorMessage { get; set; }
        public string RedirectUrl { get; set; }
        public string ReceiverData { get; set; }
        public int CurrentUserId { get { return List.ParentWeb.CurrentUser.ID; } }
        public string UserLoginName { get { return List.ParentWeb.CurrentUser.LoginName; } }
        public void Dispose() { }
    }

    public partial class SPItemEventDataCollection : IEnumerable
    {
        private readonly Hashtable values;
        internal SPItemEventDataCollection(Hashtable values) { this.values = values ?? new Hashtable(StringComparer.OrdinalIgnoreCase); }
        public object this[string name] { get { return values[name]; } set { values[name] = value; } }
        public IEnumerator GetEnumerator() { return values.GetEnumerator(); }
    }

    public partial class SPItemEventReceiver : SPEventReceiverBase
    {
        public virtual void ItemAdding(SPItemEventProperties properties) { }
        public virtual void ItemAdded(SPItemEventProperties properties) { }
        public virtual void ItemUpdating(SPItemEventProperties properties) { }
        public virtual void ItemUpdated(SPItemEventProperties properties) { }
        public virtual void ItemDeleting(SPItemEventProperties properties) { }
        public virtual void ItemDeleted(SPItemEventProperties properties) { }
        protected void DisableEventFiring() { EventFiringEnabled = false; }
        protected void EnableEventFiring() { EventFiringEnabled = true; }
    }
}

namespace Microsoft.SharePoint.Administration
{
    public enum SPJobLockType { None = 0, ContentDatabase = 1, Job = 2 }

    public abstract partial class SPSchedule
    {
        public static SPSchedule FromString(string text) { return new SPMinuteSchedule { Text = text }; }
        internal string Text { get; set; }
    }

    public partial class SPMinuteSchedule : SPSchedule { public int BeginSecond { get; set; } public int EndSecond { get; set; } public int Interval { get; set; } }
    public partial class SPHourlySchedule : SPSchedule { public int BeginMinute { get; set; } public int EndMinute { get; set; } }
    public partial class SPDailySchedule : SPSchedule { public int BeginHour { get; set; } public int EndHour { get; set; } public int BeginMinute { get; set; } public int EndMinute { get; set; } public int BeginSecond { get; set; } public int EndSecond { get; set; } }
    public partial class SPWeeklySchedule : SPSchedule { public DayOfWeek BeginDayOfWeek { get; set; } public DayOfWeek EndDayOfWeek { get; set; } public int BeginHour { get; set; } public int EndHour { get; set; } }
    public partial class SPMonthlySchedule : SPSchedule { public int BeginDay { get; set; } public int EndDay { get; set; } public int BeginHour { get; set; } public int EndHour { get; set; } }

    /// <summary>Enumerates a snapshot, so that a job may be deleted while its collection is walked.</summary>
    public partial class SPJobDefinitionCollection : IEnumerable<SPJobDefinition>
    {
        private readonly List<SPJobDefinition> jobs = new List<SPJobDefinition>();
        public int Count { get { return jobs.Count; } }
        public SPJobDefinition this[Guid id] { get { return jobs.FirstOrDefault(j => j.Id == id); } }
        public SPJobDefinition this[string name] { get { return jobs.FirstOrDefault(j => j.Name == name); } }
        public bool Contains(SPJobDefinition job) { return jobs.Contains(job); }
        public void Add(SPJobDefinition job) { jobs.Add(job); }
        public void Remove(SPJobDefinition job) { jobs.Remove(job); }
        public IEnumerator<SPJobDefinition> GetEnumerator() { return jobs.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>A timer job: Update registers it with its web application, and the host runs it on request.</summary>
    public partial class SPJobDefinition : SPPersistedObject
    {
        public SPJobDefinition() { }

        public SPJobDefinition(string name, SPWebApplication webApplication, SPServer server, SPJobLockType lockType) : base(name, webApplication)
        {
            WebApplication = webApplication;
            LockType = lockType;
        }

        public SPJobDefinition(string name, SPService service, SPServer server, SPJobLockType lockType) : base(name, service)
        {
            Service = service;
            LockType = lockType;
        }

        public string Title { get; set; }
        public SPWebApplication WebApplication { get; }
        public SPService Service { get; }
        public SPJobLockType LockType { get; }
        public SPSchedule Schedule { get; set; }
        public DateTime LastRunTime { get; private set; }
        public bool IsDisabled { get; set; }

        public virtual void Execute(Guid targetInstanceId) { }

        public override void Update()
        {
            base.Update();
            var jobs = WebApplication != null ? WebApplication.JobDefinitions : Service != null ? Service.JobDefinitions : null;
            if (jobs != null && !jobs.Contains(this)) jobs.Add(this);
        }

        public override void Delete()
        {
            base.Delete();
            if (WebApplication != null) WebApplication.JobDefinitions.Remove(this);
            if (Service != null) Service.JobDefinitions.Remove(this);
        }

        /// <summary>Runs the job now, as the timer service would at its next schedule.</summary>
        public void RunNow()
        {
            Execute(Guid.Empty);
            LastRunTime = DateTime.Now;
        }
    }
}
