/*
 * Stores upload settings at three levels and resolves which level applies. List and web settings
 * are items in a hidden list that is created on demand in a web. A list's item is keyed by the
 * list GUID, and the web's item by Guid.Empty. Farm settings are one XML string in the farm
 * property bag. GetSettings starts at the list, moves to the web when FollowWebSettings is true,
 * then to the farm when the web also follows and a farm value exists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Mediachase.BusinessFoundation.Data;

namespace Prirador.SharePoint.FileUploaderWeb
{
    /// <summary>
    /// The constructor sets all four flags to true. So a list or web with no stored item returns
    /// settings with FollowWebSettings true, which makes GetSettings defer to the next level.
    /// </summary>
    public class SettingsListItem
    {
        public SettingsListItem()
        {
            FollowWebSettings = true;
            CheckRequiredFields = true;
            Overwrite = true;
            AllowChangeDestFolder = true;

            Advanced = new SettingsListItemAdvanced();
        }

        public bool FollowWebSettings { get; set; }

        public bool CheckRequiredFields { get; set; }

        public bool Overwrite { get; set; }

        public bool AllowChangeDestFolder { get; set; }

        public SettingsListItemAdvanced Advanced { get; set; }
    }

    /// <summary>
    /// Stored as XML in the XSAdvancedSettings note field. Its constructor defaults stand in
    /// whenever the stored text deserializes to null.
    /// </summary>
    public class SettingsListItemAdvanced
    {
        public bool ReplaceInvalidChars { get; set; }

        public string DefaultValues { get; set; }

        public int MaxFileSize { get; set; }

        public int MaxUploadLimit { get; set; }

        public string AllowedTypes { get; set; }

        public string Height { get; set; }

        public string Comment { get; set; }

        
        public bool DisplayResizeControl { get; set; }
        public bool ResizeEnable { get; set; }
        public int ResizeMode { get; set; }
        public int ResizeMode0NewWidth { get; set; }
        public int ResizeMode0NewHeight { get; set; }
        public bool ResizeMode0SmartCroppingEnable { get; set; }
        public int ResizeMode1Percent { get; set; }
        public int ResizeMode2SideType { get; set; }
        public int ResizeMode2Pixels { get; set; }

        public bool DisplayUnzipControl { get; set; }
        public bool UnzipArchive { get; set; }
        public bool UnzipOverwrite { get; set; }
        public bool UnzipDeleteArchive { get; set; }
        public bool UnzipKeepDateTime { get; set; }

        public string AdditionalErrorMessage { get; set; }

        public bool ShowSetAllFilesProperties { get; set; }

        public bool ShowOverwriteOption { get; set; }

        /// <summary>
        /// DefaultValues, AllowedTypes, Height and Comment stay null. MaxFileSize, MaxUploadLimit
        /// and ResizeMode0SmartCroppingEnable keep their zero or false defaults.
        /// </summary>
        public SettingsListItemAdvanced()
        {
            ReplaceInvalidChars = true;

            DisplayResizeControl = true;
            ResizeEnable = false;
            ResizeMode = 1;
            ResizeMode0NewWidth = 800;
            ResizeMode0NewHeight = 600;
            ResizeMode1Percent = 50;
            ResizeMode2SideType = 0;
            ResizeMode2Pixels = 100;

            DisplayUnzipControl = true;
            UnzipArchive = false;
            UnzipOverwrite = true;
            UnzipDeleteArchive = true;
            UnzipKeepDateTime = true;

            AdditionalErrorMessage = string.Empty;

            ShowSetAllFilesProperties = true;
            ShowOverwriteOption = true;
        }

        /// <summary>
        /// Produces JSON, a separate format from the XML used when these settings are saved.
        /// </summary>
        public string Serialize()
        {
            System.Web.Script.Serialization.JavaScriptSerializer serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            return serializer.Serialize(this);
        }
    }

    internal class SettingsListManager
    {
        /// <summary>
        /// Used both as the hidden list title and as the farm property key.
        /// </summary>
        private const string SettingsListName = "Prirador.SharePoint.BulkUpload.Settings.List";

        /// <summary>
        /// {0} is filled with Guid's default hyphenated format, the same text the save methods
        /// write into ListId, so saved items are found again.
        /// </summary>
        private const string QueryListId = "<Where><Eq><FieldRef Name=\"ListId\" /><Value Type=\"Text\">{0}</Value></Eq></Where>";

        internal const string UseCurrentViewValue = "UseCurrentViewValue";

        public static string FieldSettingsEmptyString = "EmptyString";


        /// <summary>
        /// AllowUnsafeUpdates is turned on only while the list is created, and the finally block
        /// turns it off even if creation throws.
        /// </summary>
        private static SPList GetOrCreateSettingsList(SPWeb web)
        {
            SPList settingsList;
            var contains = SPExtensions.SPWebExtensions.ListExists(web, SettingsListName);
            if (contains)
            {
                settingsList = web.Lists[SettingsListName];
            }
            else
            {
                try
                {
                    web.AllowUnsafeUpdates = true;
                    settingsList = CreateSettingsList(web);
                    settingsList.Update();

                }
                finally
                {
                    web.AllowUnsafeUpdates = false;
                }
            }
            return settingsList;
        }

        /// <summary>
        /// Returns the first item whose ListId matches, or null. RowLimit 1 means any further
        /// duplicates are ignored.
        /// </summary>
        private static SPListItem GetSettingsListItem(SPList settingsList, Guid listId)
        {
            if (settingsList == null)
            {
                throw new ArgumentNullException("settingsList");
            }
            SPListItem retVal = null;
            var query = new SPQuery();
            query.Query = string.Format(QueryListId, listId);
            query.RowLimit = 1;
            var items = settingsList.GetItems(query);
            if (items.Count > 0)
            {
                retVal = items[0];
            }
            return retVal;
        }


        /// <summary>
        /// Every column is required except the XSAdvancedSettings note. The list is hidden, so it
        /// does not appear in the site's list navigation.
        /// </summary>
        private static SPList CreateSettingsList(SPWeb web)
        {
            var id = web.Lists.Add(SettingsListName, "Use this list to configure Bulk File Upload Settings", SPListTemplateType.GenericList);
            var list = web.Lists[id];
            list.Hidden = true;
            var fields = list.Fields;
            fields.Add("ListId", SPFieldType.Text, true);
            fields.Add("FollowWebSettings", SPFieldType.Boolean, true);
            fields.Add("CheckRequiredFields", SPFieldType.Boolean, true);
            fields.Add("Overwrite", SPFieldType.Boolean, true);
            fields.Add("AllowChangeDestFolder", SPFieldType.Boolean, true);
            fields.Add("XSAdvancedSettings", SPFieldType.Note, false);
            return list;
        }

        /// <summary>
        /// Reads from the settings list of the web at SPContext.Current.Web.Url, so it needs a
        /// request context. It finds the item written by SaveListSettings only when the list
        /// belongs to that web. When no item exists, the constructor defaults are returned
        /// unchanged.
        /// </summary>
        public static SettingsListItem GetListSettings(SPList list)
        {
            if (list == null)
            {
                throw new ArgumentNullException("list");
            }

            SettingsListItem retVal = new SettingsListItem();

            SPSecurity.RunWithElevatedPrivileges(
                () =>
                {
                    // The site and web are opened inside the elevated delegate so they carry the
                    // elevated identity. The using blocks dispose of both.
                    using (var siteRoot = new SPSite(SPContext.Current.Web.Url))
                    using (var web = siteRoot.OpenWeb())
                    {
                        var settingsList = GetOrCreateSettingsList(web);
                        var settigsListItem = GetSettingsListItem(settingsList, list.ID);
                        if (settigsListItem != null)
                        {
                            // Direct casts assume the required Boolean columns hold values.
                            retVal.AllowChangeDestFolder = (bool)settigsListItem["AllowChangeDestFolder"];
                            retVal.CheckRequiredFields = (bool)settigsListItem["CheckRequiredFields"];
                            retVal.Overwrite = (bool)settigsListItem["Overwrite"];
                            retVal.FollowWebSettings = (bool)settigsListItem["FollowWebSettings"];
                            retVal.Advanced = McXmlSerializer.GetObject<SettingsListItemAdvanced>((string)settigsListItem["XSAdvancedSettings"]);
                            if (retVal.Advanced == null)
                            {
                                retVal.Advanced = new SettingsListItemAdvanced();
                            }
                        }

                    }
                }
            );
            
            return retVal;
        }

        /// <summary>
        /// Writes to the settings list in the list's own parent web. The list is created there
        /// first if needed, and then the matching item is updated, or a new one is added.
        /// </summary>
        public static void SaveListSettings(SPList list, SettingsListItem settings)
        {
            if (list == null)
            {
                throw new ArgumentNullException("list");
            }
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }

            SPSecurity.RunWithElevatedPrivileges(
                () =>
                {
                    
                    using (var siteRoot = new SPSite(list.ParentWeb.Url))
                    using (var web = siteRoot.OpenWeb())
                    {

                        var settingsList = GetOrCreateSettingsList(web);
                        // Stays on for the add and update, and the finally block resets it whether
                        // or not the write succeeds.
                        web.AllowUnsafeUpdates = true;
                        try
                        {
                            var settigsListItem = GetSettingsListItem(settingsList, list.ID);
                            if (settigsListItem == null)
                            {
                                settigsListItem = settingsList.Items.Add();
                            }
                            // Written on every save so that a newly added item carries the key the
                            // query matches.
                            settigsListItem["ListId"] = list.ID.ToString();
                            settigsListItem["FollowWebSettings"] = settings.FollowWebSettings;
                            settigsListItem["AllowChangeDestFolder"] = settings.AllowChangeDestFolder;
                            settigsListItem["CheckRequiredFields"] = settings.CheckRequiredFields;
                            settigsListItem["Overwrite"] = settings.Overwrite;
                            // Only the Advanced part is serialized into the note field. The four
                            // flags live in their own columns.
                            settigsListItem["XSAdvancedSettings"] = McXmlSerializer.GetString<SettingsListItemAdvanced>(settings.Advanced);
                            settigsListItem.Update();
                        }
                        finally
                        {
                            web.AllowUnsafeUpdates = false;
                        }

                    }
                }

                );

        }

        /// <summary>
        /// Works like GetListSettings, but the item is keyed by Guid.Empty, which holds the
        /// settings for the whole web.
        /// </summary>
        public static SettingsListItem GetWebSettings()
        {
            SettingsListItem retVal = new SettingsListItem();
            SPSecurity.RunWithElevatedPrivileges(
                () =>
                {
                    using (var siteRoot = new SPSite(SPContext.Current.Web.Url))
                    using (var web = siteRoot.OpenWeb())
                    {
                        var settingsList = GetOrCreateSettingsList(web);
                        var settigsListItem = GetSettingsListItem(settingsList, Guid.Empty);
                        if (settigsListItem != null)
                        {
                            retVal.AllowChangeDestFolder = (bool)settigsListItem["AllowChangeDestFolder"];
                            retVal.CheckRequiredFields = (bool)settigsListItem["CheckRequiredFields"];
                            retVal.Overwrite = (bool)settigsListItem["Overwrite"];
                            retVal.FollowWebSettings = (bool)settigsListItem["FollowWebSettings"];
                            retVal.Advanced = McXmlSerializer.GetObject<SettingsListItemAdvanced>((string)settigsListItem["XSAdvancedSettings"]);
                            if (retVal.Advanced == null)
                            {
                                retVal.Advanced = new SettingsListItemAdvanced();
                            }

                        }
                    }
                }
                );

            return retVal;
        }

        /// <summary>
        /// Saves under the Guid.Empty key in the current context web's settings list, adding the
        /// item on the first save.
        /// </summary>
        public static void SaveWebSettings(SettingsListItem settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }
            SPSecurity.RunWithElevatedPrivileges(
                () =>
                {
                    using (var siteRoot = new SPSite(SPContext.Current.Web.Url))
                    using (var web = siteRoot.OpenWeb())
                    {
                        var settingsList = GetOrCreateSettingsList(web);
                        web.AllowUnsafeUpdates = true;
                        try
                        {
                            var settigsListItem = GetSettingsListItem(settingsList, Guid.Empty);
                            if (settigsListItem == null)
                            {
                                settigsListItem = settingsList.Items.Add();
                            }
                            settigsListItem["ListId"] = Guid.Empty.ToString();
                            settigsListItem["FollowWebSettings"] = settings.FollowWebSettings;
                            settigsListItem["AllowChangeDestFolder"] = settings.AllowChangeDestFolder;
                            settigsListItem["CheckRequiredFields"] = settings.CheckRequiredFields;
                            settigsListItem["Overwrite"] = settings.Overwrite;
                            settigsListItem["XSAdvancedSettings"] = McXmlSerializer.GetString<SettingsListItemAdvanced>(settings.Advanced);
                            settigsListItem.Update();
                        }
                        finally
                        {
                            web.AllowUnsafeUpdates = false;
                        }
                    }
                }
                );
        }


        /// <summary>
        /// Returns null when the property is missing or empty. Otherwise the whole
        /// SettingsListItem, flags included, is deserialized from the stored XML.
        /// </summary>
        public static SettingsListItem GetFarmSettings()
        {
            SettingsListItem retVal = null;
            string value = GetFarmProperty<string>(SettingsListName);
            if (!string.IsNullOrEmpty(value))
            {
                retVal = McXmlSerializer.GetObject<SettingsListItem>(value);
            }
            return retVal;
        }

        /// <summary>
        /// Returns default(T) when there is no local farm or the key is absent. The cast throws if
        /// the stored value has a different type.
        /// </summary>
        private static T GetFarmProperty<T>(string key)
        {
            T value = default(T);

            SPSecurity.RunWithElevatedPrivileges(() =>
                {
                    if (SPFarm.Local != null)
                    {
                        System.Collections.Hashtable collection = SPFarm.Local.Properties;
                        if (collection.ContainsKey(key))
                        {

                            value = (T)collection[key];
                        }
                    }
                }
                );
            return value;

        }


        /// <summary>
        /// Changes the farm's Properties hashtable and then calls Update, so the value is persisted
        /// across the farm rather than only in this object.
        /// </summary>
        private static void SetFarmProperty<T>(string key, T value)
        {
            SPSecurity.RunWithElevatedPrivileges(() =>
                        {
                            
                    if (SPFarm.Local != null)
                    {
                        System.Collections.Hashtable collection = SPFarm.Local.Properties;
                        collection[key] = value;
                        SPFarm.Local.Update(true);
                    }
                }
            );
        }

        /// <summary>
        /// Stores the entire settings object as XML text under the same key that GetFarmSettings
        /// reads.
        /// </summary>
        public static void SaveFarmSettings(SettingsListItem settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }

            string val = McXmlSerializer.GetString(settings);
            SetFarmProperty(SettingsListName, val);
        }


        public static SettingsListItem GetSettings(SPList currentList)
        {
            return GetSettings(false, currentList);
        }

        /// <summary>
        /// Example: a list with no stored item starts with defaults whose FollowWebSettings is
        /// true, so web settings are loaded. If the web item also has FollowWebSettings true and a
        /// farm value exists, the farm settings are returned. If no farm value exists, the web
        /// values stay. With isFarm true, the farm value or defaults are returned, and
        /// FollowWebSettings is not checked.
        /// </summary>
        public static SettingsListItem GetSettings(bool isFarm, SPList currentList)
        {
            SettingsListItem retVal = new SettingsListItem();

            if (isFarm)
            {
                var farmSettings = GetFarmSettings();
                if (farmSettings != null)
                {
                    retVal = farmSettings;
                }
            }
            else if (currentList == null)
            {

                // With no list, resolution starts at the web level.
                retVal = GetWebSettings();
                if (retVal.FollowWebSettings)
                {
                    var farmSettings = GetFarmSettings();
                    if (farmSettings != null)
                    {
                        retVal = farmSettings;
                    }
                }
            }
            else
            {
                // When the list follows the web, every list value, Advanced included, is replaced
                // by the web result rather than merged with it.
                retVal = GetListSettings(currentList);
                if (retVal.FollowWebSettings)
                {
                    retVal = GetWebSettings();
                    if (retVal.FollowWebSettings)
                    {
                        var farmSettings = GetFarmSettings();
                        if (farmSettings != null)
                        {
                            retVal = farmSettings;
                        }
                    }
                }
            }
            return retVal;
        }

    }
}
