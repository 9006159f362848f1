/*
 * Holds the shared string constants for the copy/move feature: server-relative paths to user
 * controls, scripts and icons, the parameter and settings key names used to pass and store values,
 * and a few lower-cased feature GUID strings. The `const` members are compile-time constants,
 * while the `static` fields are initialised once, when the type is first used.
 */
using System;

namespace Prirador.SharePoint.FileCopyMove.Helpers
{
    /// <summary>
    /// This class contains the commonly used constants.
    /// </summary>
    public static class Constants
    {
        #region FastResultSearch

        /// <summary>
        /// Absolute server-relative paths (starting with "/") to user control files, so they
        /// resolve the same way from any page.
        /// </summary>
        internal const string FastSearchControlPath = "/_controltemplates/15/Prirador.SharePoint.FileCopyMove/FastSearchControl.ascx";
        internal const string TaxonomyControlPath = "/_controltemplates/15/Prirador.SharePoint.FileCopyMove/TaxonomyControl.ascx";

        #endregion
        /// <summary>
        /// Control Panels Records
        /// </summary>
        internal static string FeatureGuidA = "F674AAB6-FF39-48E7-969E-44E3B2EB1AE6".ToLower();

        /// <summary>
        /// Control Panels Records
        /// </summary>
        internal static string FeatureGuidB = "E7578EA4-96F8-47D4-A701-26DEF53541B8".ToLower();

        #region java_scripts

        /// <summary>
        /// Script paths sit under the shared `_layouts/15` folder, so one URL serves every site.
        /// </summary>
        internal const string JQueryScriptPath = "/_layouts/15/Prirador.SharePoint.FileCopyMove/Scripts/jquery-1.10.2.min.js";
        /// <summary>
        /// 'fastSearch.js'
        /// </summary>
        internal const string FastSearchScriptPath = "/_layouts/15/Prirador.SharePoint.FileCopyMove/Scripts/fastSearch.js";

        internal const string SettingsScriptPath = "/_layouts/15/Prirador.SharePoint.FileCopyMove/Scripts/settings.js";

        internal const string QueryBuilderScriptPath = "/_layouts/15/Prirador.SharePoint.FileCopyMove/Scripts/queryBuilder.js";

        #endregion

        /// <summary>
        /// The "~" prefix marks an application-relative path that ASP.NET resolves against the
        /// application root before it reaches the browser.
        /// </summary>
        internal const string IconPath = "~/_layouts/15/images/icgen.gif";
        /// <summary>
        /// `{0}` is filled by `string.Format` with an image file name inside the same images folder
        /// as `IconPath`.
        /// </summary>
        internal const string IconPathFormat = "~/_layouts/15/images/{0}";

        #region PageParameterNames

        /// <summary>
        /// Keys are matched as exact strings, so changing a value here stops lookups from finding
        /// entries stored under the old text.
        /// </summary>
        internal const string SiteUrlKey = "SiteUrl";
        internal const string ListIdKey = "ListId";
        internal const string SearchQueryKey = "SearchQuery";
        internal const string SearchFieldsKey = "SearchFields";
        internal const string DisplayNameFieldKey = "DisplayNameField";

        internal const string WebIdKey = "webId";
        /// <summary>
        /// This has the same text as `ListIdKey`, so either name reaches the same entry.
        /// </summary>
        internal const string ListIdDataKey = "ListId";

        internal const string MenuActiveKey = "MenuActive";
        internal const string SelectedFieldsKey = "SelectedFields";

        internal const string ListViewIdKey = "ListViewId";
        internal const string TreeViewCheckBoxStateKey = "TreeViewCheckBoxState";


        #endregion

        #region DefaultSiteSettings
        /// <summary>
        /// Key names for per-site settings; their casing differs from the page parameter keys above
        /// and has to be kept as it stands.
        /// </summary>
        internal const string WorkflowAutoStartKey = "WFAutoStartEnabled";
        internal const string ChangeContentTypeEnabledKey = "changeCTEnabled";

        internal const string LongOperationTrailingHtmlKey = "longOperTrailingHtml";
        internal const string LongOperationLeadingHtmlKey = "longOperLeadingHtml";

        internal const string LimitViewKey = "limitView";
        internal const string DefaultFilterKey = "defaultFilter";

        internal const string EnableCamlFilterKey = "enableCamlFilter";

        internal const string EnableFastSearchKey= "enableFastSearch";
        internal const string FastSearchResultLengthKey = "fastSearchResultLenght";
        internal const string FastSearchFieldsKey = "fastSearchFields";

        internal const string EnableTaxonomyKey = "enableTaxonomy";
        #endregion

        #region Common Controls Templates
        /// <summary>
        /// This is a static field, not a `const`, so its value is read at run time from the class.
        /// </summary>
        internal static string CamlBuilderControlPath = "/_controltemplates/15/Prirador.SharePoint.FileCopyMove/CamlBuilderControl.ascx";

        internal static string FeatureGuidC = "9D1EA88D-112A-4D1C-B1A0-58C541410312".ToLower();
        internal static string FeatureGuidD = "F576FA0C-AB7C-4DA3-BF73-390257F6085E".ToLower();
        #endregion
    }
}
