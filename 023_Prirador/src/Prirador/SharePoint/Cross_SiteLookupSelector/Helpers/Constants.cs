/*
 * Collects the fixed strings the cross-site lookup selector shares: the value and text of an empty
 * "(None)" choice, the paths of its single- and multi-value selector user controls, and the server
 * paths of its scripts, loader image and stylesheet.
 */
namespace Prirador.SharePoint.Cross_SiteLookupSelector.Helpers
{
    public static class Constants
    {
        public const string NoneValue = "-1";

        public const string NoneText = "(None)";

        /// <summary>
        /// The "~/" paths are application-relative and need resolving, for example by LoadControl;
        /// the "/_layouts" paths below are already rooted.
        /// </summary>
        public const string SelectorControlPath = "~/_controltemplates/Prirador.Cross-SiteLookupSelector/Selector.ascx";

        public const string SelectorMultiControlPath = "~/_controltemplates/Prirador.Cross-SiteLookupSelector/SelectorMulti.ascx";

        public const string SearchableDropDownJsPath = "/_layouts/Prirador.Cross-SiteLookupSelector/jquery.searchabledropdown-1.0.7.src.js";
        public const string PriradorCroosSiteLookupSelectorJsPath = "/_layouts/Prirador.Cross-SiteLookupSelector/Scripts/Prirador.CroosSiteLookupSelector.js";
        public const string JQueryJsPath = "/_layouts/Prirador.Cross-SiteLookupSelector/jquery-1.7.2.js";
        public const string ImgLoaderPath = "/_layouts/images/Prirador.Cross-SiteLookupSelector/ajax-loader.gif";
        public static string StyleCssPath = "/_layouts/Prirador.Cross-SiteLookupSelector/Styles/style.css";
        
    }
}
