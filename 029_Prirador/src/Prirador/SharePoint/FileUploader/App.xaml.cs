/*
 * Starts the file-uploader app: it builds the upload page from init parameters the host page
 * passes, and routes unhandled errors to an error window. The constructor wires Startup, Exit and
 * the unhandled-exception handlers. On startup, SetCulture runs first so that CurrentCulture is
 * set before the page's language is derived from it. The helper methods then decode the Base64,
 * JSON and boolean parameters and hand the results to MainPage. Query-string keys that start with
 * "redirect" can override the redirect URL passed in the parameters.
 */
namespace Prirador.SharePoint.FileUploader {
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.Text;
    using System.Threading;
    using System.Windows;
    using System.Windows.Browser;
    using System.Windows.Controls;
    using System.Windows.Ink;
    using System.Windows.Media.Animation;

    public partial class App : Application {
        #region Methods

        public App() {
            //We need to set the new version to be avaliable for the browser and Desktop         
            this.CheckAndDownloadUpdateAsync();

            this.Startup += this.Application_Startup;
            this.Exit += this.Application_Exit;
            // Exceptions raised on the dispatcher are wrapped in
            // ApplicationUnhandledExceptionEventArgs so they reach the same handler that shows the
            // error window.
            this.DispatcherUnhandledException += (sender, e) => this.Application_UnhandledException(sender, new ApplicationUnhandledExceptionEventArgs(e.Exception, false));

            this.InitializeComponent();
        }

        private void Application_Startup(object sender, StartupEventArgs e) {
            // The keys lcid, metafields, redirectUrl, xs, listid, id, siteurl and source are read
            // with the indexer, so a missing key throws. The optional flags are read through
            // GetInitParameter and fall back to a default instead.
            string lcid = e.InitParams["lcid"];

            // Set culture depending on current language in SharePoint
            SetCulture(lcid);

            this.RootVisual = new Grid();
            bool allowVersion = GetInitParameter(e.InitParams, "versions", false);
            string metainfo = Base64Decode(e.InitParams["metafields"]);

            string redirectUrlFallback = GetRedirectionUrl(e.InitParams["redirectUrl"]);
            var settings = ParseEncodedObject<SettingsListItemAdvanced>(e.InitParams["xs"]);

            Dictionary<string, object> defVal = null;
            // The default field values come from the decoded settings object rather than from a
            // separate init parameter.
            defVal = ParseDefaultValues(settings.DefaultValues);

            bool checkFileCheckout = GetInitParameter(e.InitParams, "checkRF", false);
            // Overwrite defaults to true. The other flags default to false when they are absent or
            // not "true"/"false".
            bool overwrite = GetInitParameter(e.InitParams, "overwrite", true);
            string library = e.InitParams["listid"];
            string itemId = e.InitParams["id"];
            bool attachments = GetInitParameter(e.InitParams, "attach", false);
            bool changefolder = GetInitParameter(e.InitParams, "chfolder", false);

            MainPage startingPage = new MainPage(e.InitParams["siteurl"],
                                                 e.InitParams["source"],
                                                 library,
                                                 redirectUrlFallback,
                                                 allowVersion,
                                                 metainfo,
                                                 defVal,
                                                 checkFileCheckout,
                                                 overwrite,
                                                 itemId,
                                                 attachments,
                                                 changefolder,
                                                 settings);

            // The page's XmlLanguage is taken from CurrentCulture, which SetCulture may just have
            // changed, so bindings format numbers and dates in the SharePoint language.
            startingPage.Language = System.Windows.Markup.XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentCulture.Name);
            this.RootVisual = startingPage;
        }

        /// <summary>
        /// The value is Base64-decoded and read as UTF-8. A string target gets the text as is; any
        /// other type is deserialized from it as JSON. Null or empty input gives default(T), which
        /// is null for reference types. Input that is not valid Base64 makes Convert throw a
        /// FormatException.
        /// </summary>
        private static T ParseEncodedObject<T>(string value) {
            if (String.IsNullOrEmpty(value)) {
                return default(T);
            }
            byte[] decoded = Convert.FromBase64String(value);
            var result = Encoding.UTF8.GetString(decoded, 0, decoded.Length);
            if (typeof(T) == typeof(String)) {
                return (T)(object)result;
            }
            return JsonHelper.FromJson<T>(result);
        }

        /// <summary>
        /// Returns the fallback both when the key is missing and when its value doesn't parse. For
        /// example, "True" or "false" parse regardless of case, while "1" or "yes" give the
        /// fallback.
        /// </summary>
        private static bool GetInitParameter(IDictionary<string, string> initParams, string initParamName, bool fallbackValue) {
            if (initParams == null) {
                throw new ArgumentNullException("initParams");
            }

            if (initParamName == null) {
                throw new ArgumentNullException("initParamName");
            }

            bool result;

            if (!initParams.ContainsKey(initParamName) || !Boolean.TryParse(initParams[initParamName], out result)) {
                return fallbackValue;
            }

            return result;
        }

        /// <summary>
        /// Follows the same rule as the boolean overload: for example, "42" gives 42, and "abc" or
        /// a missing key gives the fallback.
        /// </summary>
        private static int GetInitParameter(IDictionary<string, string> initParams, string initParamName, int fallbackValue) {
            if (initParams == null) {
                throw new ArgumentNullException("initParams");
            }

            if (initParamName == null) {
                throw new ArgumentNullException("initParamName");
            }

            int result;

            if (!initParams.ContainsKey(initParamName) || !Int32.TryParse(initParams[initParamName], out result)) {
                return fallbackValue;
            }

            return result;
        }

        /// <summary>
        /// A present key is returned unchanged, even when its value is empty. Only a missing key
        /// yields the fallback.
        /// </summary>
        private static string GetInitParameter(IDictionary<string, string> initParams, string initParamName, string fallbackValue) {
            if (initParams == null) {
                throw new ArgumentNullException("initParams");
            }

            if (initParamName == null) {
                throw new ArgumentNullException("initParamName");
            }

            if (!initParams.ContainsKey(initParamName)) {
                return fallbackValue;
            }

            return initParams[initParamName];
        }

        /// <summary>
        /// Decodes a Base64 string to a UTF8-encoded string
        /// </summary>
        /// <param name="base64EncodedData"></param>
        /// <returns>A UTF8-encoded string with the decoded data</returns>
        private static string Base64Decode(string base64EncodedData) {
            // Null or empty input gives an empty string rather than an error, so an absent
            // metafields value still produces usable text.
            if (String.IsNullOrEmpty(base64EncodedData)) {
                return String.Empty;
            }

            byte[] decoded = Convert.FromBase64String(base64EncodedData);
            return Encoding.UTF8.GetString(decoded, 0, decoded.Length);
        }


        /// <summary>
        /// The first query-string key that starts with "redirect", ignoring case, replaces the
        /// init-parameter value. For example, "?RedirectUrl=x" wins over the passed URL. With no
        /// such key, or no HTML document, the init-parameter value is returned.
        /// </summary>
        private static string GetRedirectionUrl(string initialValue) {
            string result = initialValue;

            if (HtmlPage.Document != null) {
                foreach (string key in HtmlPage.Document.QueryString.Keys) {
                    if (key.StartsWith("redirect", StringComparison.OrdinalIgnoreCase)) {
                        result = HtmlPage.Document.QueryString[key];
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Parses a string of key-value pairs in the form "key1=value1\nkey2=value2\n..." 
        /// into a dictionary; see http://msdn.microsoft.com/en-us/library/dd904222(office.12).aspx
        /// </summary>
        /// <param name="defaultValues">A String containing the DefaultValues</param>
        /// <returns>A Dictionary containing every default value</returns>
        private Dictionary<string, object> ParseDefaultValues(string defaultValues) {
            Dictionary<string, object> result = new Dictionary<string, object>();

            if (!String.IsNullOrEmpty(defaultValues)) {
                // The string is split on both CR and LF with empty entries removed, so CRLF line
                // endings don't produce blank entries.
                foreach (string line in defaultValues.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)) {
                    int pos = line.IndexOf('=');

                    // Lines without '=' are skipped. The split happens at the first '=', so
                    // "a=b=c" gives key "a" and value "b=c".
                    if (pos != -1) {
                        string key = line.Substring(0, pos);
                        string value = line.Substring(pos + 1);

                        // item.ctx doesn't have vti_title or Title properties; but it does appear as the first entry 
                        if (key == SpecialFieldIds.Title.ToString("B").ToUpper(CultureInfo.InvariantCulture)) {
                            // The key is compared against the Title field id in braced, upper-case
                            // GUID form.
                            key = "vti_title";
                        }
                        // A repeated key keeps the value from its last line.
                        result[key] = value;
                    }
                }
            }

            return result;
        }

        private static void SetCulture(string languageCode) {
            int lcid;
            // A non-numeric code leaves the culture unchanged.
            if (Int32.TryParse(languageCode, out lcid)) {
                try {
                    string cultureCode = Utils.GetLanguageName(lcid);
                    if (!String.IsNullOrEmpty(cultureCode)) {
                        // Both the formatting culture and the UI culture are set. Any failure,
                        // such as an unknown culture name, is swallowed and the current culture
                        // stays.
                        Thread.CurrentThread.CurrentCulture = new CultureInfo(cultureCode);
                        Thread.CurrentThread.CurrentUICulture = new CultureInfo(cultureCode);
                    }
                } catch {
                    // suppress all exceptions, default culture will be used
                }
            }
        }

        private void Application_Exit(object sender, EventArgs e) {
        }

        // If the app encounters an unhandled exception this will cause the plugin to crash. So we need to capture it and show it.
        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e) {
            // With a debugger attached, the exception is left unhandled so the debugger can break
            // on it.
            if (!Debugger.IsAttached) {
                ExceptionWindow newException = new ExceptionWindow();
                newException.ErrorMessage = e.ExceptionObject.Message;
                newException.DetailedInformation = e.ExceptionObject.ToString();
                newException.Show();
                e.Handled = true;
            }
        }

        // If the app encounters an unhandled exception this will cause the plugin to crash. This will allow it to degrade gracefully. 
        private void ReportErrorToDOM(ApplicationUnhandledExceptionEventArgs e) {
            try {
                string errorMsg = e.ExceptionObject.Message + e.ExceptionObject.StackTrace;
                // Double quotes become single quotes and CRLF becomes a literal \n, so the message
                // fits inside the JavaScript string literal below.
                errorMsg = errorMsg.Replace('"', '\'').Replace("\r\n", "\\n");

                HtmlPage.Window.Eval("throw new Error(\"Unhandled Error in Silverlight Application " + errorMsg + "\");");
            } catch (Exception) {
            }
        }

        #endregion
    }
}
