using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
using Prirador.SharePoint.BulkCheckIn.Configuration;

// Types the product's code names and no part defines under any name; written from their callers.
namespace Prirador.SharePoint.BulkCheckIn
{
    /// <summary>The check-in options PriradorCheckInControl collects.</summary>
    internal class CheckInInfo
    {
        public SPCheckinType CheckInType { get; set; }
        public string Comment { get; set; }
        public bool KeepCheckOut { get; set; }
    }

    internal enum OperationType { CheckIn, Discard }
}

namespace Prirador.SharePoint.BulkCheckIn.Helpers
{
    internal enum TextValueEnum { Text, Value }

    internal static class ListSettingsHelper
    {
        /// <summary>Fast search is on when the list's settings (BulkCheckInConfigPage) enable it; both modes read the one setting.</summary>
        internal static bool GetCheckInFastSearchEnableStatus(SPList list, SPUser user)
        {
            return new ConfigManager(list.ID.ToString(), list.ParentWeb.Site).GetConfig().IsEnableFastSearch;
        }

        internal static bool GetCheckOutFastSearchEnableStatus(SPList list, SPUser user)
        {
            return GetCheckInFastSearchEnableStatus(list, user);
        }
    }
}

namespace Prirador.SharePoint.BulkCheckIn.Configuration
{
    /// <summary>A list's settings, kept serialized in the site's root web property bag under the list's id.</summary>
    internal class ConfigManager
    {
        private readonly string _key;
        private readonly SPSite _site;

        public ConfigManager(string listId, SPSite site)
        {
            _key = "Prirador.SharePoint.BulkCheckIn.Config." + listId;
            _site = site;
        }

        public ConfigItem GetConfig()
        {
            string value = _site.RootWeb.AllProperties[_key] as string;
            return string.IsNullOrEmpty(value) ? new ConfigItem() : ConfigItem.Deserialize(value);
        }

        public void SaveConfig(string config)
        {
            _site.RootWeb.AllProperties[_key] = config;
            _site.RootWeb.Update();
        }
    }
}

namespace Prirador.SharePoint.BulkCheckIn.AdvancedFilter
{
    internal static class TaxonomyFilterHelper
    {
        /// <summary>The taxonomy filter needs a term store in the farm.</summary>
        internal static bool HasTaxonomyFilter()
        {
            return new TaxonomySession(SPContext.Current.Site).TermStores.Count > 0;
        }
    }
}
