/*
 * Settings object passed to the client-side file downloader. The constructor turns a stored
 * ConfigItem plus site, web and list identity into ready values. The caller fills RelativeUrl,
 * ListView, Folder, FirstRow and SelectedItems afterwards. ToJson and FromJson round trip all
 * public properties through JavaScriptSerializer.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using Prirador.SharePoint.FileDownloader.Configuration;

namespace Prirador.SharePoint.FileDownloader.Model
{
    [Serializable]
    public class JSConfig
    {
        /// <summary>
        /// FromJson needs this parameterless constructor, because JavaScriptSerializer creates the
        /// object first and then sets its properties.
        /// </summary>
        public JSConfig()
        { }
        public JSConfig(string siteUrl, string webUrl, string listId, bool isList, ConfigItem config)
        {
            RootUrl = siteUrl;
            SiteUrl = webUrl;
            ListId = listId;
            // Zero means no limit and becomes int.MaxValue; any other value passes through
            // unchanged.
            ItemCount = config.ItemCount == 0 ? int.MaxValue : config.ItemCount;
            // A null view ID falls back to a fixed GUID string, which FileDownload checks for when
            // deciding whether to set ListView.
            ViewID = config.ViewID == null ? "caf8f1d8-14a3-40c7-913a-4e429ec196a7" : config.ViewID;

            // With no configured field, the display column depends on the list kind: generic lists
            // use Title, document libraries use FileLeafRef.
            if (string.IsNullOrEmpty(config.DisplayFieldName))
                DisplayFieldName = isList ? "Title" : "FileLeafRef";
            else
                DisplayFieldName = config.DisplayFieldName;

            IsLinkEnable = config.IsLinkEnable;
            IsFileSizeDisplayed = config.IsFileSizeDisplayed;
            // Tree view is switched on whatever the stored setting says.
            IsEnableTreeView = true;
            IsEnableFilterView = config.IsEnableFilterView;

            IsEnableFastSearchView = config.IsEnableFastSearchView;
            // Null collections are replaced with empty lists, so the serialized JSON carries
            // arrays rather than null.
            FastSearchFields = config.FastSearchFields == null ? new List<string>() : config.FastSearchFields;
            FastSearchViewID = config.FastSearchViewID;

            AllowedViews = config.AllowedViews == null ? new List<string>() : config.AllowedViews;
            IsEnableTaxonomyView = config.IsEnableTaxonomyView;
            // A FileSize of 0 becomes long.MaxValue with HasSizeLimit false. A value such as
            // 10485760 stays as it is with HasSizeLimit true. A negative value is kept and also
            // gives HasSizeLimit false.
            FileSize = config.FileSize == 0 ? long.MaxValue : config.FileSize;
            HasSizeLimit = config.FileSize > 0;
            IsPreserveFolders = config.IsPreserveFolders;
            CheckoutFiles = config.CheckoutFiles;
        }

        public string RootUrl { get; set; }
        public string SiteUrl { get; set; }
        public string RelativeUrl { get; set; }
        public string ListId { get; set; }
        public int ItemCount { get; set; }
        public string ViewID { get; set; }
        public string ListView { get; set; }
        public string Folder { get; set; }
        public string FirstRow { get; set; }
        public string DisplayFieldName { get; set; }
        public bool IsLinkEnable { get; set; }
        public bool IsFileSizeDisplayed { get; set; }
        public bool IsEnableTreeView { get; set; }
        public bool IsEnableFilterView { get; set; }
        public bool IsEnableFastSearchView { get; set; }
        public List<string> FastSearchFields { get; set; }
        public string FastSearchViewID { get; set; }
        public List<string> AllowedViews { get; set; }
        public bool IsEnableTaxonomyView { get; set; }
        public long FileSize { get; set; }
        public bool IsPreserveFolders { get; set; }
        public bool CheckoutFiles { get; set; }
        public bool HasSizeLimit { get; set; }
        public List<int> SelectedItems { get; set; }

        public string ToJson()
        {
            return new JavaScriptSerializer().Serialize(this);
        }
        public static JSConfig FromJson(string src)
        {
            return new JavaScriptSerializer().Deserialize<JSConfig>(src);
        }
    }
}
