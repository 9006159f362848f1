// Stand-in for SharePoint's farm, persisted objects, services and web.config modifications:
// an in-memory farm that the host (stubs/Host) fills from its seed content. Not SharePoint.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.SharePoint;

namespace Microsoft.SharePoint.Administration
{
    public partial class SPPersistedObject
    {
        private readonly Dictionary<string, SPPersistedObject> children = new Dictionary<string, SPPersistedObject>(StringComparer.OrdinalIgnoreCase);

        protected SPPersistedObject() { Id = Guid.NewGuid(); }

        protected SPPersistedObject(string name, SPPersistedObject parent) : this(name, parent, Guid.NewGuid()) { }

        protected SPPersistedObject(string name, SPPersistedObject parent, Guid id)
        {
            Name = name;
            Parent = parent;
            Id = id;
        }

        public string Name { get; set; }
        public Guid Id { get; set; }
        public SPPersistedObject Parent { get; private set; }
        public virtual string DisplayName { get { return Name; } }
        public Hashtable Properties { get; } = new Hashtable();

        public SPFarm Farm { get { return this as SPFarm ?? (Parent == null ? SPFarm.Local : Parent.Farm); } }

        public virtual void Update()
        {
            if (Parent != null && Name != null)
                Parent.children[Name] = this;
        }

        public virtual void Update(bool ensure) { Update(); }

        public virtual void Delete()
        {
            if (Parent != null && Name != null)
                Parent.children.Remove(Name);
        }

        public virtual void Unprovision() { }

        public T GetChild<T>(string name) where T : SPPersistedObject
        {
            SPPersistedObject child;
            return children.TryGetValue(name ?? string.Empty, out child) ? child as T : null;
        }

        public T GetChild<T>() where T : SPPersistedObject
        {
            return children.Values.OfType<T>().FirstOrDefault();
        }

        internal IEnumerable<T> Children<T>() where T : SPPersistedObject { return children.Values.OfType<T>(); }
    }

    public partial class SPPersistedUpgradableObject : SPPersistedObject
    {
        protected SPPersistedUpgradableObject() { }
        protected SPPersistedUpgradableObject(string name, SPPersistedObject parent) : base(name, parent) { }
        protected SPPersistedUpgradableObject(string name, SPPersistedObject parent, Guid id) : base(name, parent, id) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed partial class PersistedAttribute : Attribute { }

    public sealed partial class SPFarm : SPPersistedUpgradableObject
    {
        private static SPFarm local;

        private SPFarm() : base("Farm", null) { Features = new SPFeatureCollection(this); }

        public SPFeatureCollection Features { get; }

        /// <summary>The host's one farm; made on first use.</summary>
        public static SPFarm Local { get { return local ?? (local = new SPFarm()); } }

        /// <summary>Drops the farm, so that a host or a test starts anew.</summary>
        public static void Reset() { local = null; }

        public SPServiceCollection Services { get; } = new SPServiceCollection();
        public List<SPServer> Servers { get; } = new List<SPServer> { SPServer.Local };
        public Version BuildVersion { get; } = new Version(14, 0, 0, 0);
        public SPSolutionCollection Solutions { get; } = new SPSolutionCollection();
    }

    public partial class SPSolutionCollection : List<SPPersistedObject> { }

    public sealed partial class SPServer : SPPersistedUpgradableObject
    {
        private static readonly SPServer local = new SPServer();
        private SPServer() : base(Environment.MachineName, null) { }
        public static SPServer Local { get { return local; } }
        public string Address { get { return Name; } }
    }

    public partial class SPService : SPPersistedUpgradableObject
    {
        protected SPService() { }
        protected SPService(string name, SPFarm farm) : base(name, farm) { }
        public SPJobDefinitionCollection JobDefinitions { get; } = new SPJobDefinitionCollection();
    }

    public partial class SPServiceCollection : List<SPService>
    {
        public T GetValue<T>() where T : SPService
        {
            var service = this.OfType<T>().FirstOrDefault();
            if (service == null && typeof(T) == typeof(SPWebService))
                service = (T)(object)SPWebService.ContentService;
            return service;
        }

        public T GetValue<T>(string name) where T : SPService
        {
            return this.OfType<T>().FirstOrDefault(s => s.Name == name);
        }
    }

    public sealed partial class SPWebService : SPService
    {
        private static SPWebService contentService;

        private SPWebService(string name) : base(name, SPFarm.Local) { }

        public static SPWebService ContentService
        {
            get
            {
                if (contentService == null || contentService.Farm != SPFarm.Local)
                {
                    contentService = new SPWebService(string.Empty);
                    SPFarm.Local.Services.Add(contentService);
                }
                return contentService;
            }
        }

        public static SPWebService AdministrationService { get { return ContentService; } }

        public SPWebApplicationCollection WebApplications { get; } = new SPWebApplicationCollection();

        /// <summary>Writes every web application's saved modifications into its web.config.</summary>
        public void ApplyWebConfigModifications()
        {
            foreach (var app in WebApplications)
                app.ApplyWebConfigModifications();
        }

        /// <summary>Saves the service, and with it the modifications it gave its web applications (their saved copies).</summary>
        public override void Update()
        {
            base.Update();
            foreach (var app in WebApplications)
                app.SaveWebConfigModifications();
        }
    }

    public partial class SPWebApplicationCollection : List<SPWebApplication>
    {
        public SPWebApplication this[Guid id] { get { return this.FirstOrDefault(a => a.Id == id); } }
        public SPWebApplication this[string name] { get { return this.FirstOrDefault(a => a.Name == name); } }
    }

    public partial class SPWebApplication : SPPersistedUpgradableObject
    {
        public SPWebApplication(string name, Uri url) : base(name, SPWebService.ContentService)
        {
            Url = url;
            WebService = SPWebService.ContentService;
            WebService.WebApplications.Add(this);
            Sites = new SPSiteCollection(this);
            Features = new SPFeatureCollection(this);
            WebConfig = new XmlDocument();
            WebConfig.LoadXml("<configuration><configSections/><system.web><httpHandlers/><compilation><assemblies/></compilation></system.web></configuration>");
        }

        public Uri Url { get; }
        public SPFeatureCollection Features { get; }
        public SPWebService WebService { get; }
        public Collection<SPWebConfigModification> WebConfigModifications { get; } = new Collection<SPWebConfigModification>();
        public SPJobDefinitionCollection JobDefinitions { get; } = new SPJobDefinitionCollection();
        public SPSiteCollection Sites { get; }
        public bool IsAdministrationWebApplication { get; set; }

        /// <summary>The web application's web.config, as the applied modifications leave it.</summary>
        public XmlDocument WebConfig { get; private set; }

        /// <summary>Modifications applied last time, so that one removed since is taken out of web.config.</summary>
        private readonly List<SPWebConfigModification> applied = new List<SPWebConfigModification>();

        /// <summary>The modifications as last saved (Update): what ApplyWebConfigModifications writes, as SharePoint applies what the configuration database holds.</summary>
        private List<SPWebConfigModification> saved = new List<SPWebConfigModification>();

        public override void Update()
        {
            base.Update();
            SaveWebConfigModifications();
        }

        internal void SaveWebConfigModifications() { saved = WebConfigModifications.ToList(); }

        public static SPWebApplication Lookup(Uri requestUri)
        {
            return SPWebService.ContentService.WebApplications.FirstOrDefault(a => a.Url.Host == requestUri.Host && a.Url.Port == requestUri.Port)
                ?? SPWebService.ContentService.WebApplications.FirstOrDefault();
        }

        internal void ApplyWebConfigModifications()
        {
            foreach (var gone in applied.Where(m => !saved.Contains(m)).ToList())
            {
                var parent = WebConfig.SelectSingleNode(gone.Path);
                var node = parent == null ? null : parent.SelectSingleNode(gone.Name);
                if (node != null && gone.Type != SPWebConfigModification.SPWebConfigModificationType.EnsureAttribute)
                    parent.RemoveChild(node);
                else if (parent is XmlElement && gone.Type == SPWebConfigModification.SPWebConfigModificationType.EnsureAttribute)
                    ((XmlElement)parent).RemoveAttribute(gone.Name);
            }
            applied.Clear();
            foreach (var mod in saved.OrderBy(m => m.Sequence))
            {
                var parent = WebConfig.SelectSingleNode(mod.Path) ?? EnsurePath(mod.Path);
                switch (mod.Type)
                {
                    case SPWebConfigModification.SPWebConfigModificationType.EnsureAttribute:
                        ((XmlElement)parent).SetAttribute(mod.Name, mod.Value);
                        break;
                    case SPWebConfigModification.SPWebConfigModificationType.EnsureSection:
                        if (parent.SelectSingleNode(mod.Name) == null)
                            parent.AppendChild(WebConfig.CreateElement(mod.Name));
                        break;
                    default:
                        var old = parent.SelectSingleNode(mod.Name);
                        var fragment = WebConfig.CreateDocumentFragment();
                        fragment.InnerXml = mod.Value;
                        if (old != null)
                            parent.ReplaceChild(fragment, old);
                        else
                            parent.AppendChild(fragment);
                        break;
                }
                applied.Add(mod);
            }
        }

        private XmlNode EnsurePath(string path)
        {
            XmlNode node = WebConfig;
            foreach (var step in path.Split('/'))
                node = node.SelectSingleNode(step) ?? node.AppendChild(WebConfig.CreateElement(step));
            return node;
        }
    }

    public sealed partial class SPAdministrationWebApplication : SPWebApplication
    {
        public SPAdministrationWebApplication(Uri url) : base("SharePoint Central Administration", url) { IsAdministrationWebApplication = true; }
        public static SPAdministrationWebApplication Local
        {
            get { return SPWebService.ContentService.WebApplications.OfType<SPAdministrationWebApplication>().FirstOrDefault(); }
        }
    }

    public sealed partial class SPWebConfigModification
    {
        public enum SPWebConfigModificationType { EnsureChildNode, EnsureAttribute, EnsureSection }

        public SPWebConfigModification() { }
        public SPWebConfigModification(string name, string path) { Name = name; Path = path; }

        public string Name { get; set; }
        public string Path { get; set; }
        public string Owner { get; set; }
        public uint Sequence { get; set; }
        public SPWebConfigModificationType Type { get; set; }
        public string Value { get; set; }

        /// <summary>Two modifications are one when they name the same node for the same owner.</summary>
        public override bool Equals(object obj)
        {
            var other = obj as SPWebConfigModification;
            return other != null && other.Name == Name && other.Path == Path && other.Owner == Owner && other.Type == Type;
        }

        public override int GetHashCode() { return (Name + "|" + Path + "|" + Owner).GetHashCode(); }
    }
}
