/*
 * Holds shared values: the empty-selection sentinels and the URLs of the selector templates,
 * scripts, loader image and stylesheet.
 */
namespace Prirador.CrossSiteLookup.Helpers
{
    public static class Constants
    {
        /// <summary>
        /// "-1" and "(None)" match the LookupId and LookupValue that
        /// PriradorLookupSelector.GetValidatedString treats as no value for a required field.
        /// </summary>
        public const string NoneValue = "-1";
        public const string NoneText = "(None)";

        /// <summary>
        /// The "~" paths are application-relative, as Page.LoadControl expects; the others are
        /// server-relative under the SharePoint 15 folders.
        /// </summary>
        public const string SelectorControlPath = "~/_controltemplates/15/Prirador.CrossSiteLookup/Selector.ascx";
        public const string SelectorMultiControlPath = "~/_controltemplates/15/Prirador.CrossSiteLookup/SelectorMulti.ascx";
        public const string SearchableDropDownJsPath = "/_layouts/15/Prirador.CrossSiteLookup/jquery.searchabledropdown-1.0.7.src.js";
        public const string PriradorCroosSiteLookupSelectorJsPath = "/_layouts/15/Prirador.CrossSiteLookup/Scripts/Prirador.CroosSiteLookupSelector.js";
        public const string JQueryJsPath = "/_layouts/15/Prirador.CrossSiteLookup/jquery-1.11.0.js";
        public const string ImgLoaderPath = "/_layouts/15/images/Prirador.Cross-SiteLookupSelector/ajax-loader.gif";
		public static string StyleCssPath = "/_layouts/15/Prirador.CrossSiteLookup/Styles/style.css";
    }
}
