/*
 * Looks up the web part's display strings in per-language XML files in its layouts folder and
 * caches them in the current request's HttpContext.Items, so each file is parsed at most once per
 * request. SetLocalization records the language for the request. GetLocalizedString reads it,
 * falls back to 1033.English, and passes it to LookupResource, which returns the key itself when
 * the file or entry is missing. GetAvailableLocalizations lists the language names a tool part can
 * offer, and SelectItemByValue selects one of them in a drop-down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI.WebControls;
using System.Xml;
using System.IO;
using System.Collections;
using System.Web.UI;

namespace Prirador.SharePoint.PasswordChangeWebpart
{
    internal class LocalizationHelper
    {
        /// <summary>
        /// Items key holding the language name that SetLocalization chose for the current request.
        /// </summary>
        private const string localStorageKey = "__CurrentPassLocalization";
        /// <summary>
        /// Prefix for the cached per-language dictionaries; the language name is appended, e.g.
        /// "__PriradorPassResources_1033.English".
        /// </summary>
        private const string localResourceKey = "__PriradorPassResources_";
        private const string localResourceListKey = "__PriradorPassResourcesList_";
        /// <summary>
        /// Application-relative folder holding the language XML files; MapPath turns it into a
        /// physical path.
        /// </summary>
        private const string webpArtURL = "~/_layouts/15/Prirador.SharePoint.PasswordChangeWebpart/";

        /// <summary>
        /// Returns true only when validation, run with elevated privileges, produced a license
        /// object that reports itself as a trial; any exception during validation leaves license
        /// null, so the result is false.
        /// </summary>
        internal static bool IsTrialLicense(PasswordChangeWebpart twc)
        {
            ZaltaVex.Licensing.v3.LicenseValidationRequestInfo f1 = new ZaltaVex.Licensing.v3.LicenseValidationRequestInfo();
            ZaltaVex.Licensing.v3.SecureLicense license = null;
            try
            {
                Microsoft.SharePoint.SPSecurity.RunWithElevatedPrivileges(delegate
                {
                    license = ZaltaVex.Licensing.v3.SecureLicenseManager.Validate(twc, typeof(PasswordChangeWebpart), f1);
                });
            }
            catch
            {
            }
            return license != null && license.IsTrial;
        }

        internal static bool CheckLicense()
        {
            VLicense vVLicense = new VLicense();
            return vVLicense.CheckLicense();
        }

        internal static bool CheckLicense(PasswordChangeWebpart lcb, bool withAdd)
        {
            VLicense vVLicense = new VLicense();
            return vVLicense.CheckLicense(lcb);
        }

        /// <summary>
        /// Returns the executing assembly's file version string, or an empty string when that
        /// attribute is absent.
        /// </summary>
        internal static string GetFileVersion()
        {

            System.Reflection.Assembly oAsm = System.Reflection.Assembly.GetExecutingAssembly();
            object[] attributes = oAsm.GetCustomAttributes(typeof(System.Reflection.AssemblyFileVersionAttribute), false);

            string assemblyFileVersion = String.Empty;
            if (attributes.Length > 0)
            {
                assemblyFileVersion = ((System.Reflection.AssemblyFileVersionAttribute)attributes[0]).Version;
            }

            assemblyFileVersion = assemblyFileVersion ?? "";
            return assemblyFileVersion;
        }

        /// <summary>
        /// The value lasts for the current request only, and a later call replaces it; it should be
        /// a language file name without extension such as "1033.English", otherwise lookups return
        /// their keys.
        /// </summary>
        public static void SetLocalization(string words)
        {
            if (System.Web.HttpContext.Current.Items.Contains(localStorageKey))
                System.Web.HttpContext.Current.Items[localStorageKey] = words;
            else
                System.Web.HttpContext.Current.Items.Add(localStorageKey, words);
        }

        public static string GetLocalizedString(string Key)
        {
            // Outside a request there is neither a language nor a server to map paths with, so an
            // empty string is returned rather than the key.
            if (System.Web.HttpContext.Current == null) return string.Empty;
            string value = string.Empty;
            if (System.Web.HttpContext.Current.Items.Contains(localStorageKey))
                value = (string)System.Web.HttpContext.Current.Items[localStorageKey];
            if (string.IsNullOrEmpty(value))
                value = "1033.English";
            return LookupResource(System.Web.HttpContext.Current.Server, value, Key);
        }


        public static string GetLocalizedStringForPage(System.Web.UI.Page page, string Language, string Key)
        {
            return LookupResource(page.Server, Language, Key);
        }

        /// <summary>
        /// Loads Language + ".xml" from the layouts folder once per request and caches its
        /// id-to-text dictionary; e.g. "1033.English" reads 1033.English.xml and is cached as
        /// __PriradorPassResources_1033.English. The result is the text for Key, or Key itself when
        /// the entry is missing or the file can't be loaded.
        /// </summary>
        public static string LookupResource(System.Web.HttpServerUtility server, string Language, string Key)
        {
            Dictionary<string, string> resourceItem = new Dictionary<string, string>();
            if (System.Web.HttpContext.Current.Items.Contains(localResourceKey + Language))
                resourceItem = (Dictionary<string, string>)System.Web.HttpContext.Current.Items[localResourceKey + Language];
            else
            {
                System.Xml.XmlDocument xDoc = new System.Xml.XmlDocument();
                // A null resolver stops the parser from fetching external DTDs or entities
                // referenced by the file.
                xDoc.XmlResolver = null;

                try
                {
                    xDoc.Load(server.MapPath(webpArtURL + Language + ".xml"));

                    foreach (XmlNode Resource in xDoc.DocumentElement.ChildNodes)
                    {
                        // Only elements have an attribute collection; comment, text and whitespace
                        // nodes return null and are skipped.
                        if (Resource.Attributes != null)
                        {
                            // An element without an id attribute, or a repeated id, throws here;
                            // the catch then returns Key and nothing is cached, so the next lookup
                            // in this request reads the file again.
                            resourceItem.Add(Resource.Attributes["id"].Value, Resource.InnerText);
                        }
                    }

                    System.Web.HttpContext.Current.Items.Add(localResourceKey + Language, resourceItem);
                }
                catch
                {
                    return Key;
                }
            }
            if (resourceItem.ContainsKey(Key))
                return resourceItem[Key];

            return Key;

        }

        /// <summary>
        /// Returns the name, without its last extension, of each XML file whose root element is
        /// named resources in any case, e.g. "1033.English.xml" gives "1033.English", and caches
        /// the list for the rest of the request. A file that fails to parse makes the call throw.
        /// </summary>
        public static ArrayList GetAvailableLocalizations()
        {
            ArrayList result = new ArrayList();

            if (System.Web.HttpContext.Current.Items.Contains(localResourceListKey))
                result = (ArrayList)System.Web.HttpContext.Current.Items[localResourceListKey];
            else
            {
                DirectoryInfo di = new DirectoryInfo(System.Web.HttpContext.Current.Server.MapPath(webpArtURL));

                foreach (FileInfo fi in di.GetFiles("*.xml"))
                {
                    System.Xml.XmlDocument xDoc = new System.Xml.XmlDocument();
                    xDoc.XmlResolver = null;
                    xDoc.Load(fi.FullName);

                    if (xDoc.DocumentElement.Name.ToLower() == "resources")
                        result.Add(fi.Name.Substring(0, fi.Name.LastIndexOf(".")));
                }
                System.Web.HttpContext.Current.Items.Add(localResourceListKey, result);
            }
            return result;
        }

        /// <summary>
        /// Clears the current selection first, because a DropDownList with two selected items
        /// throws when rendered, then selects the item whose value equals Obj.ToString(). A null
        /// Obj or an unmatched value leaves no item explicitly selected.
        /// </summary>
        public static void SelectItemByValue(DropDownList DropDownList1, object Obj)
        {

            if (DropDownList1.Items.Count == 0) return;
            ListItem selectedItem = DropDownList1.SelectedItem;

            if (selectedItem != null)
            {
                selectedItem.Selected = false;
            }
            if (Obj != null)
            {
                selectedItem = DropDownList1.Items.FindByValue(Obj.ToString());
                if (selectedItem != null)
                {
                    selectedItem.Selected = true;
                }
            }
        }
    }
}
