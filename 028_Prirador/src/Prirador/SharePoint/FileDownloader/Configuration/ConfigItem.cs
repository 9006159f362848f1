/*
 * Serializable settings bag for the downloader, with defaults set in the constructor and a JSON
 * round trip through JavaScriptSerializer. ToJson writes all public properties. ToObject builds a
 * new instance through the parameterless constructor and then applies the values found in the
 * JSON.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Runtime.Serialization.Json;
using Prirador.SharePoint.FileDownloader.Helpers;
using System;

namespace Prirador.SharePoint.FileDownloader.Configuration
{
    [Serializable]
    public class ConfigItem
    {
        /// <summary>
        /// Properties absent from the JSON keep these defaults after ToObject, because
        /// deserialization starts from this constructor.
        /// </summary>
        public ConfigItem()
        {
            this.FollowSetting = false;
            this.ItemCount = 30;
            this.ViewID = null;
            this.DisplayFieldName = null;
            this.IsLinkEnable = true;
            this.IsFileSizeDisplayed = true;
            this.IsEnableTreeView = true;
            this.IsEnableFilterView = true;
            this.IsEnableFastSearchView = true;
            this.FastSearchFields = null;
            this.IsEnableTaxonomyView = true;
            // 0 is what Download's archive action uses as its size limit when the request sends no
            // filesize value and no stored configuration exists.
            this.FileSize = 0;
            this.AllowedViews = new List<string>();
            // A fixed default id string for the fast search view.
            this.FastSearchViewID = "5692601b-f9cd-43ae-aadd-70262227130e";
            this.IsDisable = false;
            this.IsPreserveFolders = true;
            this.CheckoutFiles = false;
            // Every new instance starts with the five list types that Init marks as allowed.
            this.ListTypes = new AllowedListTypes();
            this.ListTypes.Init();
        }
        public AllowedListTypes ListTypes { get; set; }
        public List<string> AllowedViews { get; set; }
        public bool FollowSetting { get; set; }
        public int ItemCount { get; set; }
        public string ViewID { get; set; }
        public string DisplayFieldName { get; set; }
        public bool IsLinkEnable { get; set; }
        public bool IsFileSizeDisplayed { get; set; }
        public bool IsEnableTreeView { get; set; }
        public bool IsEnableFilterView { get; set; }
        public bool IsEnableFastSearchView { get; set; }
        public bool IsPreserveFolders { get; set; }
        public List<string> FastSearchFields { get; set; }
        public string FastSearchViewID { get; set; }
        public bool IsEnableTaxonomyView { get; set; }
        public long FileSize { get; set; }
        public bool IsDisable { get; set; }
        public bool CheckoutFiles { get; set; }
        /// <summary>
        /// Type is not set in the constructor, so it starts at the enum's default value.
        /// </summary>
        public ConfigType Type { get; set; }
        /// <summary>
        /// TempPath has no default and stays null until set; Download builds its FileHelper from
        /// it.
        /// </summary>
        public string TempPath { get; set; }
        public string ToJson()
        {
            
            return new JavaScriptSerializer().Serialize(this);
        }
        public static ConfigItem ToObject(string json)
        {
      
            // The as cast yields null instead of throwing if the result is not a ConfigItem.
            return new JavaScriptSerializer().Deserialize(json, typeof(ConfigItem)) as ConfigItem;
        }
    }

   
}
