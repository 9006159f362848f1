// Stand-in for SharePoint's farm start: loads the seed content, finds the joined parts and installs
// and activates their features (calling their receivers), as SharePoint's setup would. Not SharePoint.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace SharePointHost
{
    public static class HostRuntime
    {
        private static readonly object Gate = new object();

        /// <summary>The joined parts: every assembly in the host's bin folder that is not the host's own.</summary>
        public static List<Assembly> Parts { get; private set; } = new List<Assembly>();
        public static List<SPFeatureDefinition> Features { get; } = new List<SPFeatureDefinition>();
        public static List<string> Errors { get; } = new List<string>();
        /// <summary>Features that Central Administration activates by itself (Feature.xml AutoActivateInCentralAdmin="TRUE").</summary>
        public static HashSet<Guid> AdminFeatures { get; } = new HashSet<Guid>();
        public static SPSite Site { get; private set; }
        /// <summary>Central Administration's site collection.</summary>
        public static SPSite AdminSite { get; private set; }
        public static bool Started { get; private set; }

        /// <summary>Starts the farm once: seed content from App_Data, then each part's features.</summary>
        public static void EnsureStarted(string rootPath, string url, string adminUrl)
        {
            lock (Gate)
            {
                if (Started) return;
                Start(rootPath, url, adminUrl);
            }
        }

        public static void Start(string rootPath, string url, string adminUrl = "http://127.0.0.1:8081")
        {
            SPFarm.Reset();
            Features.Clear();
            Errors.Clear();
            AdminFeatures.Clear();
            SPUtility.SetupRoot = Path.Combine(rootPath, "14");
            var webApplication = new SPWebApplication("SharePoint - " + new Uri(url).Port, new Uri(url));
            Site = webApplication.Sites.Add(url, "SHAREPOINT\\system", "");
            var admin = new SPAdministrationWebApplication(new Uri(adminUrl));
            AdminSite = admin.Sites.Add(adminUrl, "SHAREPOINT\\system", "");
            Seed.Load(Path.Combine(rootPath, "App_Data", "seed.xml"), Site);
            // The web part page is a page of the site, as a SharePoint page holding parts is (SPWeb.GetFile finds it).
            var webPartPage = Path.Combine(rootPath, "WebPartPage.aspx");
            if (File.Exists(webPartPage)) Site.RootWeb.RootFolder.Files.Add("WebPartPage.aspx", File.ReadAllBytes(webPartPage), true);
            Parts = LoadParts(System.Web.HttpRuntime.AppDomainAppId != null ? System.Web.HttpRuntime.BinDirectory : AppDomain.CurrentDomain.BaseDirectory);
            foreach (var definition in FindFeatures())
            {
                Features.Add(definition);
                SPFarm.Local.FeatureDefinitions.Add(definition);
                try
                {
                    var receiver = definition.ReceiverType == null ? null : (SPFeatureReceiver)Activator.CreateInstance(definition.ReceiverType);
                    if (receiver != null) receiver.FeatureInstalled(new SPFeatureReceiverProperties(definition, null));
                    (AdminFeatures.Contains(definition.Id) ? AdminSite.WebApplication.Features : FeaturesOf(definition.Scope)).Add(definition);
                }
                catch (Exception ex)
                {
                    Errors.Add(definition.DisplayName + ": " + (ex.InnerException ?? ex).Message);
                }
            }
            webApplication.WebService.ApplyWebConfigModifications();
            Started = true;
        }

        public static bool IsActivated(SPFeatureDefinition definition)
        {
            return (AdminFeatures.Contains(definition.Id) ? AdminSite.WebApplication.Features : FeaturesOf(definition.Scope))[definition.Id] != null;
        }

        private static SPFeatureCollection FeaturesOf(SPFeatureScope scope)
        {
            return scope == SPFeatureScope.Web ? Site.RootWeb.Features : scope == SPFeatureScope.Farm ? SPFarm.Local.Features
                : scope == SPFeatureScope.WebApplication ? Site.WebApplication.Features : Site.Features;
        }

        private static List<Assembly> LoadParts(string bin)
        {
            var own = new[] { "SharePointHost", "Microsoft.SharePoint", "LicenseServer", "WeatherServer" };
            var found = new List<Assembly>();
            foreach (var file in Directory.GetFiles(bin, "*.dll"))
            {
                var name = Path.GetFileNameWithoutExtension(file);
                if (own.Contains(name) || name.StartsWith("System.") || name.StartsWith("xunit") || name.StartsWith("Microsoft.") || name.StartsWith("Newtonsoft") || name.StartsWith("DocumentFormat")) continue;
                try { found.Add(Assembly.LoadFrom(file)); }
                catch (BadImageFormatException) { }
            }
            return found;
        }

        public static IEnumerable<Type> TypesOf<T>(Assembly assembly)
        {
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
            return types.Where(t => typeof(T).IsAssignableFrom(t) && !t.IsAbstract && t.IsPublic);
        }

        /// <summary>
        /// Each Feature.xml under 14\TEMPLATE\FEATURES whose receiver is loaded (or that names none) is a feature, with its Id, Scope and
        /// folder, as in SharePoint. A part's receiver that no Feature.xml names is a site-scoped feature of its own;
        /// a shared library's receiver is installed only through the parts' Feature.xml files.
        /// </summary>
        private static IEnumerable<SPFeatureDefinition> FindFeatures()
        {
            var receivers = Parts.SelectMany(p => TypesOf<SPFeatureReceiver>(p)).ToList();
            var named = new HashSet<Type>();
            var featuresRoot = SPUtility.GetGenericSetupPath(@"TEMPLATE\FEATURES");
            if (Directory.Exists(featuresRoot))
                foreach (var file in Directory.GetFiles(featuresRoot, "Feature.xml", SearchOption.AllDirectories).OrderBy(f => f))
                {
                    var xml = XElement.Load(file);
                    var receiver = receivers.FirstOrDefault(t => t.FullName == (string)xml.Attribute("ReceiverClass"));
                    // A feature without a receiver is one as well (its elements alone); one whose receiver is not loaded is not joined.
                    if (receiver == null && xml.Attribute("ReceiverClass") != null) continue;
                    if (receiver != null) named.Add(receiver);
                    if ((string)xml.Attribute("AutoActivateInCentralAdmin") == "TRUE") AdminFeatures.Add(new Guid((string)xml.Attribute("Id")));
                    yield return new SPFeatureDefinition(new Guid((string)xml.Attribute("Id")), (string)xml.Attribute("Title") ?? receiver?.FullName ?? Path.GetFileName(Path.GetDirectoryName(file)),
                        (SPFeatureScope)Enum.Parse(typeof(SPFeatureScope), (string)xml.Attribute("Scope") ?? "Site"), receiver) { RootDirectory = Path.GetDirectoryName(file) };
                }
            foreach (var type in receivers.Where(t => !named.Contains(t) && char.IsDigit(t.Assembly.GetName().Name[0])))
            {
                var guid = type.GetCustomAttribute<GuidAttribute>();
                yield return new SPFeatureDefinition(guid != null ? new Guid(guid.Value) : type.GUID, type.FullName, SPFeatureScope.Site, type);
            }
        }
    }

    /// <summary>Reads App_Data\seed.xml: the site's webs, users, groups, lists, fields and items.</summary>
    public static class Seed
    {
        public static void Load(string path, SPSite site)
        {
            if (!File.Exists(path)) return;
            var root = XElement.Load(path);
            foreach (var user in root.Elements("user"))
                site.RootWeb.SiteUsers.AddUser((string)user.Attribute("login"), (string)user.Attribute("email"), (string)user.Attribute("name"), "");
            foreach (var group in root.Elements("group"))
            {
                site.RootWeb.SiteGroups.Add((string)group.Attribute("name"), site.RootWeb.CurrentUser, null, "");
                // As a site's groups hold a permission level on its root web: Contribute, as its Members group's.
                var assignment = new SPRoleAssignment(site.RootWeb.SiteGroups[(string)group.Attribute("name")]);
                assignment.RoleDefinitionBindings.Add(site.RootWeb.RoleDefinitions["Contribute"]);
                site.RootWeb.RoleAssignments.Add(assignment);
                foreach (var member in group.Elements("member"))
                    site.RootWeb.SiteGroups[(string)group.Attribute("name")].AddUser(site.RootWeb.EnsureUser((string)member.Attribute("login")));
            }
            LoadWeb(root, site.RootWeb);
        }

        private static void LoadWeb(XElement xml, SPWeb web)
        {
            foreach (var listXml in xml.Elements("list"))
            {
                var template = (SPListTemplateType)Enum.Parse(typeof(SPListTemplateType), (string)listXml.Attribute("template") ?? "GenericList");
                var list = web.Lists[web.Lists.Add((string)listXml.Attribute("title"), "", template)];
                foreach (var field in listXml.Elements("Field"))
                {
                    // A lookup names its list by title here; SharePoint keeps the list's id (SPFieldLookup.LookupList).
                    var target = web.Lists.FirstOrDefault(l => l.Title == (string)field.Attribute("List"));
                    if (target != null) field.SetAttributeValue("List", target.ID.ToString("B"));
                    list.Fields.AddFieldAsXml(field.ToString());
                }
                foreach (var itemXml in listXml.Elements("item"))
                {
                    var item = list.AddItem();
                    foreach (var attribute in itemXml.Attributes())
                        item[attribute.Name.LocalName] = attribute.Value;
                    item.Update();
                }
            }
            foreach (var webXml in xml.Elements("web"))
                LoadWeb(webXml, web.Webs.Add((string)webXml.Attribute("name"), (string)webXml.Attribute("title"), "", 1033, "STS#0", false, false));
        }
    }
}
