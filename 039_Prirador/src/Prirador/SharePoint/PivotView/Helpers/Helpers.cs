// Written from their callers: settings (de)serialisation and drop-down helpers (WebHelper), the product's resource
// strings (ResourceHelper, from Resources/Prirador.SharePoint.PivotView.resx), and the cache of
// generated collections (CacheHelper), kept in the web's list "PivotView Cache" (one item per web part, with its schedule,
// its next and last run, and the status the cache manager's Rebuild sets).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Web.UI.WebControls;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace Prirador.SharePoint.PivotView.Helpers
{
    public static class WebHelper
    {
        public static string Serialize<T>(T value)
        {
            var writer = new StringWriter();
            new XmlSerializer(typeof(T)).Serialize(writer, value);
            return writer.ToString();
        }

        /// <summary>An empty setting gives a new T.</summary>
        public static T Deserialize<T>(string xml) where T : new()
        {
            return string.IsNullOrEmpty(xml) ? new T() : (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(xml));
        }

        /// <summary>The JSON form of an XML setting, for the page's scripts.</summary>
        public static string Serjson(string xml) { return new JavaScriptSerializer().Serialize(Deserialize<ToolParts.ToolPartProperties.ToolbarCustomActionProperties>(xml)); }

        public static T Deserjson<T>(string xml) where T : new() { return Deserialize<T>(xml); }

        public static void SelectItem(ListControl list, string value, TextValueEnum by)
        {
            var item = by == TextValueEnum.Value ? list.Items.FindByValue(value ?? "") : list.Items.FindByText(value ?? "");
            if (item == null) return;
            list.ClearSelection();
            item.Selected = true;
        }

        public static void SelectDropDownItem(ListControl list, string value, TextValueEnum by) { SelectItem(list, value, by); }

        public static void SelectFirstItem(ListControl list)
        {
            list.ClearSelection();
            if (list.Items.Count > 0) list.Items[0].Selected = true;
        }

        public static void SortDropDownList(ListControl list)
        {
            var items = list.Items.Cast<ListItem>().OrderBy(i => i.Text).ToArray();
            list.Items.Clear();
            list.Items.AddRange(items);
        }
    }

    public static class ResourceHelper
    {
        public static string GetLocalizedString(string key)
        {
            var web = SPContext.Current == null ? null : SPContext.Current.Web;
            return SPUtility.GetLocalizedString("$Resources:Prirador.SharePoint.PivotView," + key, "Prirador.SharePoint.PivotView", web == null ? 1033 : web.Language);
        }
    }

    public static class CacheHelper
    {
        private const string ListTitle = "PivotView Cache";

        public static SPList GetSPListCache(SPWeb web)
        {
            var list = web.Lists.TryGetList(ListTitle);
            if (list != null) return list;
            list = web.Lists[web.Lists.Add(ListTitle, "", SPListTemplateType.GenericList)];
            foreach (var name in new[] { "WebPartId", "WebPartUrl", "Settings", "Output", "CurrentStatus", "LastResolved" })
                list.Fields.Add(name, SPFieldType.Note, false);
            list.Fields.Add("Enabled", SPFieldType.Boolean, false);
            list.Fields.Add("NextRuntime", SPFieldType.DateTime, false);
            list.Fields.Add("LastRuntime", SPFieldType.DateTime, false);
            list.Update();
            return list;
        }

        public static SPListItem GetCurrentListItems(SPList list, string id)
        {
            return list.Items.Cast<SPListItem>().FirstOrDefault(i => (string)i["WebPartId"] == id);
        }

        private static SPListItem Find(SPWeb web, string id, string url)
        {
            return GetSPListCache(web).Items.Cast<SPListItem>().FirstOrDefault(i => (string)i["WebPartId"] == id && (url == null || (string)i["WebPartUrl"] == url));
        }

        private static SPListItem Ensure(SPWeb web, string id, string url)
        {
            var item = Find(web, id, url);
            if (item != null) return item;
            item = GetSPListCache(web).AddItem();
            item["Title"] = id;
            item["WebPartId"] = id;
            item["WebPartUrl"] = url;
            return item;
        }

        public static bool CachedOutputExists(SPWeb web, string id, string url)
        {
            var item = Find(web, id, url);
            return item != null && true.Equals(item["Enabled"]) && !string.IsNullOrEmpty((string)item["Output"]);
        }

        public static byte[] GetCachedOutput(SPWeb web, string id, string url) { return Convert.FromBase64String((string)Find(web, id, url)["Output"]); }

        /// <summary>Keeps a generated collection for the part.</summary>
        public static void SaveOutput(SPWeb web, string id, string url, byte[] output)
        {
            var item = Ensure(web, id, url);
            item["Output"] = Convert.ToBase64String(output);
            item.Update();
        }

        /// <summary>Generates the part's collection again and keeps it; its schedule gives the next run.</summary>
        public static void Rebuild(SPWeb web, string id, string url)
        {
            var part = web.GetLimitedWebPartManager(new Uri(new Uri(web.Url), url).AbsolutePath, System.Web.UI.WebControls.WebParts.PersonalizationScope.Shared).WebParts[id] as PivotBasePart;
            if (part == null) return;
            SaveOutput(web, id, url, Encoding.UTF8.GetBytes(PivotHttpHandlers.GetCollection(web, part).ToString()));
            var item = Find(web, id, url);
            item["LastRuntime"] = DateTime.Now;
            item["NextRuntime"] = GetCacheSettings(web, id, url).GetNextOccurrence(DateTime.Now);
            item["CurrentStatus"] = CacheListItemStatus.Ok.ToString();
            item["LastResolved"] = "Succeeded";
            item.Update();
        }

        public static bool IsCacheEnabled(SPWeb web, string id, string url) { var item = Find(web, id, url); return item != null && true.Equals(item["Enabled"]); }

        public static TimerSettings GetDefaultLifeTime() { return GetSettingsFromSPSite(); }

        public static TimerSettings GetSettingsFromSPSite() { return new TimerSettings { TimerType = TimerType.Daily, DailyRecur = 1, DailyStartTime = DateTime.Today }; }

        public static void EnableCache(SPWeb web, string id, string url, TimerSettings settings, bool enabled)
        {
            if (enabled) SaveSetings(web, id, url, settings, true);
            else UpdateWebPartEnabled(web, id, false);
        }

        public static TimerSettings GetCacheSettings(SPWeb web, string id, string url)
        {
            var item = Find(web, id, url);
            return item == null || string.IsNullOrEmpty((string)item["Settings"]) ? null : TimerSettings.CreateFromString((string)item["Settings"]);
        }

        public static void SaveSetings(SPWeb web, string id, string url, TimerSettings settings, bool enabled)
        {
            PivotCacheJob.Ensure(web.Site.WebApplication);
            var item = Ensure(web, id, url);
            item["Settings"] = settings.ToString();
            item["NextRuntime"] = settings.GetNextOccurrence(DateTime.Now);
            item["Enabled"] = enabled;
            item.Update();
        }

        public static void UpdateWebPartEnabled(SPWeb web, string id, bool enabled)
        {
            var item = Find(web, id, null);
            if (item == null) return;
            item["Enabled"] = enabled;
            item["Output"] = enabled ? item["Output"] : null;
            item.Update();
        }

        public static void DeleteCache(SPWeb web, string id)
        {
            var item = Find(web, id, null);
            if (item != null) { item["Output"] = null; item.Update(); }
        }

        public static void Delete(SPWeb web, string id)
        {
            var item = Find(web, id, null);
            if (item != null) item.Delete();
        }

        /// <summary>Changes when the cached collection does, so the viewer asks again.</summary>
        public static string GetActualCacheVersionSuffix(SPWeb web, string id, string url)
        {
            var item = Find(web, id, url);
            return item == null || item["Output"] == null ? "" : ((string)item["Output"]).Length.ToString();
        }

        public static IEnumerable<ItemCacheProperty> GetList(SPWeb web)
        {
            return GetSPListCache(web).Items.Cast<SPListItem>().Select(i => new ItemCacheProperty((string)i["WebPartUrl"], (string)i["WebPartId"],
                string.IsNullOrEmpty((string)i["Settings"]) ? null : TimerSettings.CreateFromString((string)i["Settings"]), true.Equals(i["Enabled"]),
                i["NextRuntime"] as DateTime? ?? DateTime.MinValue, i["LastRuntime"] as DateTime? ?? DateTime.MinValue, (string)i["LastResolved"],
                i["Output"] == null ? CacheListItemStatus.NotGenerated : CacheListItemStatus.Ok, (string)i["WebPartId"])).ToList();
        }
    }
}
