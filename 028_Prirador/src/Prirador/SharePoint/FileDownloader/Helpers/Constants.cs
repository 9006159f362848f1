/*
 * Internal string constants shared by the file downloader. They are user control template paths
 * with their identifier strings, script paths under /_layouts, image paths, and the field names
 * used when a dialog is rendered.
 */
namespace Prirador.SharePoint.FileDownloader.Helpers
{
    public static class Constants
    {
        /// <summary>
        /// Each identifier string sits directly above the /_controltemplates path declared with it.
        /// The paths are site-relative and start with "/", not "~/".
        /// </summary>
        internal const string _bulkControlKey = "E7578EA4-96F8-47D4-A701-26DEF53541B8";
        internal const string _bulkCamlBuilder = "/_controltemplates/Prirador.SharePoint.FileDownloader/CamlBuilderControl.ascx";

        internal const string _fastSearchControlKey = "9D1EA88D-112A-4D1C-B1A0-58C541410312";
        internal const string _fastSearchControl = "/_controltemplates/Prirador.SharePoint.FileDownloader/FastSearchControl.ascx";

        internal const string _taxonomyControlKey = "F576FA0C-AB7C-4DA3-BF73-390257F6085E";
        internal const string _taxonomyCamlBuilder = "/_controltemplates/Prirador.SharePoint.FileDownloader/TaxonomyControl.ascx";

        internal const string _jQueryScript = "/_layouts/Prirador.SharePoint.FileDownloader/Scripts/jquery-1.10.2.min.js";
        internal const string _fastSearchScript = "/_layouts/Prirador.SharePoint.FileDownloader/Scripts/FastSearchScript.js";
        internal const string _settingsScript = "/_layouts/Prirador.SharePoint.FileDownloader/Scripts/settings.js";

        /// <summary>
        /// _defaultFolder is one fixed app-relative image. _folderTemplate is a format string:
        /// string.Format(_folderTemplate, "x.gif") gives "~/_layouts/images/x.gif".
        /// </summary>
        internal const string _defaultFolder = "~/_layouts/images/icgen.gif";
        internal const string _folderTemplate = "~/_layouts/images/{0}";

        // constants for dialog render
        internal const string _siteUrl = "SiteUrl";
        /// <summary>
        /// These are names of values, not values. The dialog render code reads and writes values
        /// under these names.
        /// </summary>
        internal const string _listId = "ListId";
        internal const string _searchQueryField = "SearchQuery";
        internal const string _searchFieldsField = "SearchFields";
        internal const string _searchDisplayNameField = "DisplayNameField";
    }
}
