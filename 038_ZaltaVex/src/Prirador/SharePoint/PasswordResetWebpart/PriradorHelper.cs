/*
 * Resolves per-request localized UI strings and licence state for the password reset web part.
 * GetResourceString finds a culture name stored by AddCurrentLocalizationToContext in
 * HttpContext.Items. It loads the matching XML file under the layouts resources folder and caches
 * the parsed dictionary in the same Items collection, so each file is read at most once per
 * request. The licence checks run validation under SharePoint elevated privileges and turn any
 * failure into a plain boolean. Small helpers report the assembly file version and select a list
 * item by value.
 */
namespace Prirador.SharePoint.PasswordResetWebpart
{
    using System;
    using System.Web;
    using Microsoft.SharePoint.Administration;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Utilities;
    using ZaltaVex.Licensing.v3;
    using Microsoft.SharePoint.WebControls;
    using System.Web.UI;
    using System.Xml;
    using System.Collections;
    using System.Collections.Generic;
    using System.Web.UI.WebControls;
    using System.Reflection;

    public class PriradorHelper
    {
        /// <summary>
        /// HttpContext.Items is per request, so despite the "Session" wording this key only lives
        /// for the current request; AddCurrentLocalizationToContext must run earlier in the same
        /// request or the parameterless GetResourceString returns empty.
        /// </summary>
        private static string currentCultureSessionKey = "__CurrentPassReserLocalization";
        /// <summary>
        /// Prefix for the per-request cache of parsed resource dictionaries; the localization name
        /// is appended, giving one entry per culture file.
        /// </summary>
        private const string priradorResourcesSessionKey = "__PriradorPassResetResources_";
        /// <summary>
        /// App-relative layouts folder holding the "&lt;localization&gt;.xml" resource files,
        /// mapped to disk through Server.MapPath.
        /// </summary>
        private const string resources_path = "~/_layouts/15/Prirador.PasswordResetWebpart/";

        /// <summary>
        /// Validates under elevated privileges for the given web part. Any exception is swallowed
        /// and leaves license null, so a failed validation reads as "not trial" and returns false.
        /// </summary>
        internal static bool IsTrialLicense(PasswordResetWebpart webPart)
        {
            SecureLicense license = null;
            LicenseValidationRequestInfo request = new LicenseValidationRequestInfo();
            try
            {
                SPSecurity.CodeToRunElevated c = delegate {
                    license = SecureLicenseManager.Validate(webPart, typeof(PasswordResetWebpart), request);
                };
                SPSecurity.RunWithElevatedPrivileges(c);
            }
            catch
            {
            }
            return (license != null && license.IsTrial);
        }
        /// <summary>
        /// Validates with no web part instance. Unlike IsTrialLicense, a failed or throwing
        /// validation counts as true here, because a null license satisfies the first operand.
        /// </summary>
        public static bool IsTrialOrNotActivated()
        {
            SecureLicense license = null;
            LicenseValidationRequestInfo request = new LicenseValidationRequestInfo();
            try
            {
                SPSecurity.CodeToRunElevated c = delegate {
                    license = SecureLicenseManager.Validate(null, typeof(PasswordResetWebpart), request);
                };
                SPSecurity.RunWithElevatedPrivileges(c);
            }
            catch
            {
            }
            // The second null check is redundant once the first operand is false; the result is
            // true for a missing licence or a trial one.
            return (license == null || (license != null && license.IsTrial));
        }
        /// <summary>
        /// Delegates to VLicense.CheckLicense, which also renders the licence banner into the web
        /// part when one is needed.
        /// </summary>
        internal static bool CheckLicense(PasswordResetWebpart lcb, bool withAdd)
        {
            VLicense license = new VLicense();
            if (license.CheckLicense(lcb))
                return true;
            else
                return false;
        }
        /// <summary>
        /// Reads AssemblyFileVersionAttribute from this assembly. It returns an empty string, never
        /// null, when the attribute is absent.
        /// </summary>
        internal static string GetAssemblyFileVersion()
        {
            var assembly = Assembly.GetExecutingAssembly();
            var attributes = assembly.GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false);
            var version = string.Empty;
            if (attributes.Length > 0)
            {
                version = ((AssemblyFileVersionAttribute)attributes[0]).Version;
            }
            version = version ?? "";
            return version;
        }
        /// <summary>
        /// Sets the control localization in the context
        /// </summary>
        /// <param name="localization">The localization name.</param>
        public static void AddCurrentLocalizationToContext(string localization)
        {
            // Overwrites an existing entry rather than calling Add again, which would throw on a
            // duplicate key. Assumes HttpContext.Current is not null.
            if (HttpContext.Current.Items.Contains(currentCultureSessionKey))
            {
                HttpContext.Current.Items[currentCultureSessionKey] = localization;
            }
            else
            {
                HttpContext.Current.Items.Add(currentCultureSessionKey, localization);
            }        
        }
        /// <summary>
        /// Returns empty outside a request or when no culture was stored for this request;
        /// otherwise it defers to the three-argument overload.
        /// </summary>
        public static string GetResourceString(string id)
        {
            if (HttpContext.Current == null)
                return string.Empty;
            string cult = string.Empty;
            if (HttpContext.Current.Items.Contains(currentCultureSessionKey))
                cult = (string)HttpContext.Current.Items[currentCultureSessionKey];
            if (string.IsNullOrEmpty(cult))
                return string.Empty;
            return GetResourceString(HttpContext.Current.Server, cult, id);
        }
        public static string GetResourceString(Page pageInstance, string localization, string id)
        {
            return GetResourceString(pageInstance.Server, localization, id);
        }
        /// <summary>
        /// Returns the text for id from the culture file, or id itself when the file can't be
        /// loaded or lacks that key. For example, "fr" with id "Title" reads ".../fr.xml" once,
        /// then serves later calls from the cached dictionary.
        /// </summary>
        public static string GetResourceString(HttpServerUtility serverInstance, string localization, string id)
        {
            Dictionary<string, string> dic = new Dictionary<string, string>();
            // Reuses the dictionary parsed earlier in this request, so the file is not reopened.
            if (HttpContext.Current.Items.Contains(priradorResourcesSessionKey + localization))
            {
                dic = (Dictionary<string, string>)HttpContext.Current.Items[priradorResourcesSessionKey + localization];
            }
            else
            {
                XmlDocument rd = new XmlDocument();
                // A null resolver stops the parser from fetching external DTDs or entities
                // referenced by the resource file.
                rd.XmlResolver = null;
                try
                {
                    rd.Load(serverInstance.MapPath(resources_path + localization + ".xml"));

                    // Only direct children of the root are read; each one with attributes must
                    // carry an "id" attribute, whose value becomes the key and whose inner text
                    // becomes the value.
                    foreach (XmlNode node in rd.DocumentElement.ChildNodes)
                    {
                        // Text and comment nodes have null Attributes and are skipped. A duplicate
                        // id makes Add throw, which lands in the catch below.
                        if (node.Attributes != null)
                            dic.Add(node.Attributes["id"].Value, node.InnerText);
                    }
                    
                    // Caching happens only after a full successful parse, so a failed load is
                    // retried on the next call in the same request.
                    HttpContext.Current.Items.Add(priradorResourcesSessionKey + localization, dic);
                }
                catch
                {
                    // Any load or parse failure degrades to showing the raw id instead of breaking
                    // the page.
                    return id;
                }
            }
            if (dic.ContainsKey(id))
                return dic[id];
            return id;

        }
        /// <summary>
        /// Lists culture names, meaning the file names without their extension, of every XML file
        /// in the resources folder whose root element is "resources". The list is cached per
        /// request under its own Items key.
        /// </summary>
        public static ArrayList GetResourcesList()
        {
            ArrayList lst = new ArrayList();
            if (HttpContext.Current.Items.Contains("__PriradorPassResourcesList_"))
                lst = (ArrayList)HttpContext.Current.Items["__PriradorPassResourcesList_"];
            else
            {
                System.IO.DirectoryInfo d = new System.IO.DirectoryInfo(HttpContext.Current.Server.MapPath(resources_path));
                foreach (System.IO.FileInfo fi in d.GetFiles("*.xml"))
                {
                    XmlDocument rd = new XmlDocument();
                    rd.XmlResolver = null;
                    rd.Load(fi.FullName);
                    // The root-name comparison ignores case, so "Resources" also qualifies; XML
                    // files with another root are left out of the list.
                    if (rd.DocumentElement.Name.ToLower() == "resources")
                        lst.Add(fi.Name.Substring(0, fi.Name.LastIndexOf(".")));
                }
                // Load errors are not caught in this method, so one unparsable XML file makes the
                // call throw and nothing is cached.
                HttpContext.Current.Items.Add("__PriradorPassResourcesList_", lst);
            }
            return lst;
        }
        /// <summary>
        /// Clears any current selection, then selects the item whose Value equals val.ToString(). A
        /// null val or an unmatched value leaves nothing selected, and an empty list is left
        /// untouched.
        /// </summary>
        public static void SelectListItem(ListControl list, object val)
        {
            if (list.Items.Count == 0)
            {
                return;
            }
            ListItem li = list.SelectedItem;
            if (li != null)
            {
                li.Selected = false;
            }
            if (val != null)
            {
                li = list.Items.FindByValue(val.ToString());
                if (li != null)
                {
                    li.Selected = true;
                }
            }
        }
    }
}
