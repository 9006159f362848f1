using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Prirador.SharePoint.FileDownloader.Configuration
{
    public enum ConfigType { List, Site, Farm }

    public enum ListType { None, All, Generic, Library, Tasks, Calendar }

    /// <summary>
    /// The settings store (defined nowhere; the callers name it Configuration, ConfigManager, ConfigurationStorage and
    /// ConfigService): a ConfigItem as JSON in the farm's properties, per list and web (an empty list id is the site's
    /// default, an empty web id the farm's). A list that follows the settings, or has none, gets the site's, then the farm's.
    /// </summary>
    public class Configuration : IDisposable
    {
        private const string KeyPrefix = "Prirador.FileDownloader.Config.";
        private readonly string listId;
        private readonly string webId;
        private readonly SPSite site;

        public Configuration(string listId, SPSite site, string webId)
        {
            this.listId = string.IsNullOrEmpty(listId) ? Guid.Empty.ToString() : listId;
            this.site = site;
            this.webId = string.IsNullOrEmpty(webId) ? Guid.Empty.ToString() : webId;
        }

        private static ConfigItem Read(string key)
        {
            var json = SPFarm.Local.Properties[KeyPrefix + key] as string;
            return json == null ? null : ConfigItem.ToObject(json);
        }

        private string Key { get { return webId + "." + listId; } }

        /// <summary>The list's own settings, as stored (null when there are none).</summary>
        public ConfigItem GetCurrentConfigurationItem() { return Read(Key); }
        public ConfigItem GetSiteDefaultConfigurationItem() { return Read(site.ID + "." + Guid.Empty); }
        public ConfigItem GetFarmConfigurationItem() { return Read(Guid.Empty + "." + Guid.Empty); }

        /// <summary>The settings in force for the list: its own unless it follows, then the site's, then the farm's.</summary>
        public ConfigItem Get()
        {
            var own = GetCurrentConfigurationItem();
            if (own != null && !own.FollowSetting) return own;
            return GetSiteDefaultConfigurationItem() ?? GetFarmConfigurationItem() ?? own;
        }

        /// <summary>The settings in force, never null (the defaults when nothing is stored).</summary>
        public ConfigItem GetAsByPass() { return Get() ?? new ConfigItem(); }

        public void Update(string json)
        {
            var key = listId == Guid.Empty.ToString() && webId != Guid.Empty.ToString() ? site.ID + "." + Guid.Empty : Key;
            SPFarm.Local.Properties[KeyPrefix + key] = json;
        }

        public void Dispose() { }
    }
}
