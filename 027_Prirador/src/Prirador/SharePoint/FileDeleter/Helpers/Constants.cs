/*
 * Fixed strings for the file-deleter SharePoint component. They cover its feature IDs as GUID
 * strings, and server-relative paths to its user controls, scripts and images. They also hold the
 * key names under which settings and request values are stored or looked up.
 */
namespace Prirador.SharePoint.FileDeleter.Helpers {   
    public static class Constants {       
        /// <summary>
        /// These GUIDs are written without braces, in upper case; new Guid(...) and Guid.Parse
        /// accept this form, so they can be turned into Guid values directly.
        /// </summary>
        internal const string FastSearchFeatureId = "F674AAB6-FF39-48E7-969E-44E3B2EB1AE6";
        internal const string TaxonomyFeatureId = "E7578EA4-96F8-47D4-A701-26DEF53541B8";
        /// <summary>
        /// The paths under /_controltemplates/15 and /_layouts/15 point into SharePoint's version
        /// 15 folders, so moving the component's files means changing these strings.
        /// </summary>
        internal const string CamlBuilderControlPath = "/_controltemplates/15/Prirador.SharePoint.FileDeleter/CamlBuilderControl.ascx";
        internal const string CamlBuilderFeatureId = "9D1EA88D-112A-4D1C-B1A0-58C541410312";
        internal const string FastSearchControlPath = "/_controltemplates/15/Prirador.SharePoint.FileDeleter/FastSearchControl.ascx";
        internal const string FileDeleterFeatureId = "F576FA0C-AB7C-4DA3-BF73-390257F6085E";
        internal const string TaxonomyControlPath = "/_controltemplates/15/Prirador.SharePoint.FileDeleter/TaxonomyControl.ascx";
        internal const string JQueryScriptPath = "/_layouts/15/Prirador.SharePoint.FileDeleter/Scripts/jquery-1.10.2.min.js";
        internal const string FastSearchScriptPath = "/_layouts/15/Prirador.SharePoint.FileDeleter/Scripts/FastSearchScript.js";
        internal const string SettingsScriptPath = "/_layouts/15/Prirador.SharePoint.FileDeleter/Scripts/settings.js";
        internal const string IconGifPath = "~/_layouts/15/images/icgen.gif";
        /// <summary>
        /// Format string for a file name in the shared images folder:
        /// string.Format(ImagePathFormat, "icgen.gif") gives the same text as IconGifPath, with the
        /// leading ~ resolved as app-relative.
        /// </summary>
        internal const string ImagePathFormat = "~/_layouts/15/images/{0}";
        internal const string SiteUrl = "SiteUrl";
        /// <summary>
        /// ListIdKey and ListIdQueryKey hold the same text, "ListId", so the two are
        /// interchangeable as strings.
        /// </summary>
        internal const string ListIdKey = "ListId";
        internal const string SearchQuery = "SearchQuery";
        internal const string SearchFields = "SearchFields";
        internal const string DisplayNameField = "DisplayNameField";
        internal const string WebId = "webId";
        internal const string ListIdQueryKey = "ListId";
        internal const string MenuActive = "MenuActive";
        internal const string SelectedFields = "SelectedFields";
        internal const string ListViewId = "ListViewId";
        internal const string TreeViewCheckBoxState = "TreeViewCheckBoxState";
        internal const string WFAutoStartEnabled = "WFAutoStartEnabled";
        internal const string ChangeCTEnabled = "changeCTEnabled";
        internal const string LongOperTrailingHtml = "longOperTrailingHtml";
        internal const string LongOperLeadingHtml = "longOperLeadingHtml";
        internal const string LimitView = "limitView";
        internal const string DefaultFilter = "defaultFilter";
        internal const string EnableCamlFilter = "enableCamlFilter";
        internal const string EnableFastSearch = "enableFastSearch";
        internal const string FastSearchResultLenght = "fastSearchResultLenght";
        internal const string FastSearchFields = "fastSearchFields";
        internal const string EnableTaxonomy = "enableTaxonomy";       
    }
}
