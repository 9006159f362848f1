using System;
using Microsoft.SharePoint;

namespace Prirador.SharePoint.FileDownloader.Helpers
{
    /// <summary>
    /// A list's settings (defined nowhere in 028; its settings store is obfuscated): written from FastSearchService after
    /// 027's SettingsListHelper.GetSettings, one row a list in a hidden list of the web, keyed by the list's id.
    /// </summary>
    internal static class Helper
    {
        private const string SettingsListName = "Prirador.SharePoint.FileDownloader.Settings.List";
        private const string SettingsListQuery = "<Where><Eq><FieldRef Name=\"ListId\" /><Value Type=\"Text\">{0}</Value></Eq></Where>";

        /// <summary>The list's row, or the defaults of SettingsListItem when there is none (nothing in 028 writes one).</summary>
        internal static SettingsListItem GetSettingsListItem(SPList list)
        {
            if (list == null)
            {
                throw new ArgumentNullException("list");
            }
            SettingsListItem settings = new SettingsListItem();
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite elevatedSite = new SPSite(SPContext.Current.Web.Url))
                using (SPWeb elevatedWeb = elevatedSite.OpenWeb())
                {
                    SPList settingsList = elevatedWeb.Lists.TryGetList(SettingsListName);
                    if (settingsList == null)
                    {
                        return;
                    }
                    SPQuery query = new SPQuery();
                    query.Query = string.Format(SettingsListQuery, list.ID);
                    query.RowLimit = 1;
                    SPListItemCollection items = settingsList.GetItems(query);
                    if (items.Count > 0)
                    {
                        SPListItem item = items[0];
                        if (item["LimitView"] != null) settings.LimitView = (int)item["LimitView"];
                        if (item["CamlEnable"] != null) settings.IsEnableCamlFilter = (bool)item["CamlEnable"];
                        if (item["FastSearchEnable"] != null) settings.IsEnableFastSearch = (bool)item["FastSearchEnable"];
                        if (item["FastSearchResultLenght"] != null) settings.FastSearchResultLenght = (int)item["FastSearchResultLenght"];
                        if (item["TaxonomyEnable"] != null) settings.IsEnableTaxonomy = (bool)item["TaxonomyEnable"];
                        if (item["DefaultFilter"] != null) settings.DefaultFilter = (string)item["DefaultFilter"];
                        if (item["FastSearchSelectedFields"] != null) settings.FastSearchSelectedFields = (string)item["FastSearchSelectedFields"];
                    }
                }
            });
            return settings;
        }
    }
}
