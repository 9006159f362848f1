/*
 * Maps the bulk-edit page's script and style identifiers to client includes under the SharePoint
 * 15 layouts folder. The static constructor reads the product version once through ProductManager.
 * That value is appended as a v query parameter to most URLs, so each new version gives new URLs
 * that browsers have not cached. Callers pass a page or control plus an AppScript or AppStyles
 * value. GetResourceurl turns a script value into a registration key and URL, and the AddScript
 * overloads pass them to ScriptManager.
 */
namespace Prirador.SharePoint.BulkEdit
{
    using System;
    using System.Web.UI;
    using Microsoft.SharePoint.WebControls;
    using Prirador.Licensing;

    public static class AppScripts
    {
        private static string _appVersion;

        internal const string JQueryScriptPath = "/_layouts/15/Prirador.SharePoint.BulkEdit/scripts/jquery-1.10.2.min.js";
        internal const string FastSearchScriptPath = "/_layouts/15/Prirador.SharePoint.BulkEdit/scripts/FastSearchScript.js";
        internal const string SettingsScriptPath = "/_layouts/15/Prirador.SharePoint.BulkEdit/scripts/settings.js";

        /// <summary>
        /// Runs once, before the class is first used, so AppVersion stays the same for the rest of
        /// the application domain's lifetime.
        /// </summary>
        static AppScripts()
        {
            AppVersion = ProductManager.GetProductVersion();
        }

        public static string AppVersion
        {
            get { return _appVersion; }
            private set { _appVersion = value; }
        }

        /// <summary>
        /// Values that GetResourceurl does not map register nothing and raise no error. The page's
        /// runtime type is passed as the registration type, so keys are scoped to that type.
        /// </summary>
        public static void AddScript(Page page, AppScript src)
        {
            var resultScript = GetResourceurl(src);
            if (resultScript != null)
                ScriptManager.RegisterClientScriptInclude(page, page.GetType(), resultScript.Item1, resultScript.Item2);
        }

        /// <summary>
        /// Same as the Page overload, for callers that hold only a control; the control's own
        /// runtime type scopes the key.
        /// </summary>
        public static void AddScript(Control page, AppScript src)
        {
            var resultScript = GetResourceurl(src);
            if (resultScript != null)
                ScriptManager.RegisterClientScriptInclude(page, page.GetType(), resultScript.Item1, resultScript.Item2);
        }

        /// <summary>
        /// Returns a key/URL pair, or null for any AppScript value not listed below. The null check
        /// looks at the key, so every listed case must set a non-empty key. For example, if
        /// AppVersion were 2.1, AppScript.Settings would give (priradorSettings,
        /// .../scripts/settings.js?v=2.1).
        /// </summary>
        private static Tuple<string, string> GetResourceurl(AppScript src)
        {
            string key;
            string url;
            switch (src)
            {
                // The jQuery and date picker URLs carry no version suffix, so their addresses stay
                // the same across product versions.
                case AppScript.JQuery:
                    key = "jquery-1.10.2.min";
                    url = JQueryScriptPath;
                    break;
                case AppScript.App:
                    key = "priradorBulkEditApp";
                    url = "/_layouts/15/Prirador.SharePoint.BulkEdit/scripts/app.js?v=" + AppVersion;
                    break;
                case AppScript.FastSearch:
                    key = "priradorFastSearch";
                    url = "/_layouts/15/Prirador.SharePoint.BulkEdit/scripts/FastSearchScript.js?v=" + AppVersion;
                    break;
                case AppScript.Settings:
                    key = "priradorSettings";
                    url = "/_layouts/15/Prirador.SharePoint.BulkEdit/scripts/settings.js?v=" + AppVersion;
                    break;
                case AppScript.TreeView:
                    key = "priradorTreeView";
                    url = "/_layouts/15/Prirador.SharePoint.BulkEdit/scripts/PriradorTreeViewScript.js?v=" + AppVersion;
                    break;
                case AppScript.ExpressionBuilder:
                    key = "priradorExpressionBuilder";
                    url = "/_layouts/15/Prirador.SharePoint.BulkEdit/scripts/FilterExpressionBuilder.js?v=" + AppVersion;
                    break;
                case AppScript.DatePicker:
                    key = "priradorDatePicker";
                    url = "/_layouts/15/datepicker.js";
                    break;
                default:
                    key = string.Empty;
                    url = string.Empty;
                    break;
            }

            if (!string.IsNullOrEmpty(key))
            {
                return new Tuple<string, string>(key, url);
            }
            return null;
        }

        /// <summary>
        /// Registers an arbitrary include with no mapping and no version suffix; the caller
        /// supplies both the key and the URL.
        /// </summary>
        public static void AddScript(Page page, string key, string sourceUrl)
        {
            ScriptManager.RegisterClientScriptInclude(page, page.GetType(), key, sourceUrl);
        }
        
        /// <summary>
        /// Passing false for addScriptTags emits source unchanged, so it must already contain its
        /// own script tags.
        /// </summary>
        public static void AddScriptBlock(Page page, string key, string source)
        {
            page.ClientScript.RegisterClientScriptBlock(page.GetType(), key, source, false);
        }

        /// <summary>
        /// Only AppStyles.App adds anything. The stylesheet is added as a CssRegistration child of
        /// the page, with a versioned URL.
        /// </summary>
        public static void AddCss(Page page, AppStyles css)
        {
            if (css == AppStyles.App)
            {
                var csReg = new CssRegistration
                {
                    ID = "priradorBulkEdit",
                    Name = "/_layouts/15/Prirador.SharePoint.BulkEdit/css/prirador-bulk-edit.css?v=" + AppVersion,
                };
                page.Controls.Add(csReg);
            }
        }
        /// <summary>
        /// Control overload: the CssRegistration goes into the given control's child collection
        /// instead of the page's.
        /// </summary>
        public static void AddCss(Control page, AppStyles css)
        {
            if (css == AppStyles.App)
            {
                var csReg = new CssRegistration
                {
                    ID = "priradorBulkEdit",
                    Name = "/_layouts/15/Prirador.SharePoint.BulkEdit/css/prirador-bulk-edit.css?v=" + AppVersion,
                };
                page.Controls.Add(csReg);
            }
        }

    }
}
