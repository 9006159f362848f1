/*
 * Static helpers for a SharePoint feature: license queries, the assembly file version, per-request
 * localization, drop-down selection and feature activation checks. SetCurrentLocalization stores
 * the chosen locale in HttpContext.Current.Items, and GetLocalizedResource reads it back and hands
 * it to LoadResourceString. LoadResourceString parses a per-locale XML file under the layouts
 * ADConfigFeature folder and caches the resulting dictionary in the same request items, so each
 * locale file is parsed once per request when it loads successfully. A locale file that fails to
 * load falls back to "1033.English", and an id missing from the file is returned unchanged.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using Microsoft.SharePoint;
using ZaltaVex.Licensing.v3;

namespace Prirador.SharePoint.ADConfigFeature
{
    class LicenseHelper
    {
        /// <summary>
        /// Only a license that the library decodes and marks as trial gives true; any exception
        /// from validation is swallowed, so a failing or missing license gives false.
        /// </summary>
        internal static bool IsTrialLicense()
        {
            SecureLicense decoded = null;
            LicenseValidationRequestInfo requestInfo = new LicenseValidationRequestInfo();
            try
            {
                // The delegate runs under SharePoint's elevated identity and writes the captured
                // local, which is read after RunWithElevatedPrivileges returns.
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    decoded = SecureLicenseManager.Validate(null, typeof(BaseWebPart), requestInfo);
                });
            }
            catch
            {
            }
            if (decoded != null)
                return decoded.IsTrial;

            return false;
        }
        /// <summary>
        /// Check license
        /// </summary>
        internal static bool CheckLicense(BaseWebPart lcb, bool withAdd)
        {
            // A new VLicense is created on each call; see VLicense.CheckLicense for how withAdd
            // decides whether a notice is rendered and what is returned.
            VLicense licControl = new VLicense();
            return licControl.CheckLicense(lcb, withAdd);
        }
        internal static string GetAssemblyFileVersion()
        {
            // Reads the AssemblyFileVersion attribute of the executing assembly, not the calling
            // one; without the attribute the result is an empty string.
            object[] attributes = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(System.Reflection.AssemblyFileVersionAttribute), false);
            string version = string.Empty;
            if (attributes.Length > 0)
                version = ((System.Reflection.AssemblyFileVersionAttribute)attributes[0]).Version;
            return version ?? "";
        }
        #region Localization
        /// <summary>
        /// The first entry becomes the active locale and the whole array the available list,
        /// replacing values stored earlier in the request. An empty array throws
        /// IndexOutOfRangeException at localizations[0].
        /// </summary>
        public static void SetCurrentLocalization(string[] localizations)
        {
            // Items.Add throws on an existing key, so an existing value is replaced through the
            // indexer instead.
            if (HttpContext.Current.Items.Contains("__CurrentLocalization"))
            {
                HttpContext.Current.Items["__CurrentLocalization"] = localizations[0];
            }
            else
            {
                HttpContext.Current.Items.Add("__CurrentLocalization", localizations[0]);
            }

            if (HttpContext.Current.Items.Contains("__CurrentLocalizations"))
            {
                HttpContext.Current.Items["__CurrentLocalizations"] = localizations;
            }
            else
            {
                HttpContext.Current.Items.Add("__CurrentLocalizations", localizations);
            }
        }
        /// <summary>
        /// Rerturn localized resourse value.
        /// </summary>
        /// <param name="resId">Idetifier of resourse.</param>
        /// <returns>Localized value</returns>
        public static string GetLocalizedResource(string resId)
        {
            // Outside a web request there is no per-request store, so an empty string is returned
            // rather than the id.
            if (HttpContext.Current == null)
                return string.Empty;

            String currentLocalization = String.Empty;
            if (HttpContext.Current.Items.Contains("__CurrentLocalization"))
                currentLocalization = (string)HttpContext.Current.Items["__CurrentLocalization"];
            // With no locale set for this request the result is empty, unlike LoadResourceString,
            // which returns the id when a lookup fails.
            if (String.IsNullOrEmpty(currentLocalization))
                return string.Empty;
            return LoadResourceString(HttpContext.Current.Server, currentLocalization, resId);
        }
        public static string GetResourceForPage(Page curPage, string localeId, string resId)
        {
            return LoadResourceString(curPage.Server, localeId, resId);
        }
        /// <summary>
        /// For localeId "1033.English" the file is
        /// "~/_layouts/15/ADConfigFeature/1033.English.xml"; each child of its root that has
        /// attributes contributes its id attribute as key and its inner text as value.
        /// </summary>
        public static string LoadResourceString(HttpServerUtility srv, string localeId, string resId)
        {
            Dictionary<string, string> res = new Dictionary<string, string>();
            if (HttpContext.Current.Items.Contains("__PriradorADResources_" + localeId))
                res = (Dictionary<string, string>)HttpContext.Current.Items["__PriradorADResources_" + localeId];
            else
            {
                XmlDocument resxml = new XmlDocument();
                // A null resolver stops XmlDocument from resolving external entities or DTD
                // references while loading.
                resxml.XmlResolver = null;
                try
                {
                    resxml.Load(srv.MapPath("~/_layouts/15/ADConfigFeature/" + localeId + ".xml"));
                    foreach (XmlNode node in resxml.DocumentElement.ChildNodes)
                    {
                        // Comment and text nodes have null Attributes and are skipped. An element
                        // without an id attribute, or a duplicate id, throws inside the try, so
                        // the dictionary is not cached and the fallback below runs instead.
                        if (node.Attributes != null)
                            res.Add(node.Attributes["id"].Value, node.InnerText);
                    }
                    HttpContext.Current.Items.Add("__PriradorADResources_" + localeId, res);
                }
                catch
                {
                    // Recursion is one level deep at most: the English call either loads its file
                    // or returns resId from this same branch.
                    if (localeId == "1033.English")
                        return resId;
                    else
                        return LoadResourceString(srv, "1033.English", resId);
                }
            }
            // An unknown id comes back as itself, so a missing translation shows its key.
            if (res.ContainsKey(resId))
                return res[resId];
            else return resId;
        }
        /// <summary>
        /// Returns localized resource collection names.
        /// </summary>
        /// <returns>ArrayList of localized resouces.</returns>
        public static ArrayList GetResourceNames()
        {
            // Lists every *.xml file in the folder whose root element is "resources" in any letter
            // case, returning the name up to its last dot, e.g. "1033.English.xml" gives
            // "1033.English". The list is cached for the request; a malformed file makes Load
            // throw out of this method.
            ArrayList localizations = new ArrayList();
            if (HttpContext.Current.Items.Contains("__PriradorResourcesList_"))
                localizations = (ArrayList)HttpContext.Current.Items["__PriradorResourcesList_"];
            else
            {
                System.IO.DirectoryInfo d = new System.IO.DirectoryInfo(HttpContext.Current.Server.MapPath("~/_layouts/15/ADConfigFeature/"));
                foreach (System.IO.FileInfo r in d.GetFiles("*.xml"))
                {
                    XmlDocument xml = new XmlDocument();
                    xml.XmlResolver = null;
                    xml.Load(r.FullName);
                    if (xml.DocumentElement.Name.ToLower() == "resources")
                        localizations.Add(r.Name.Substring(0, r.Name.LastIndexOf(".")));
                }
                HttpContext.Current.Items.Add("__PriradorResourcesList_", localizations);
            }
            return localizations;

        }
        #endregion

        /// <summary>
        /// Leaves at most one item selected: the current selection is cleared first, then the item
        /// whose value equals value.ToString() is selected. A null or unmatched value leaves
        /// nothing selected.
        /// </summary>
        public static void SelectDropDownItem(DropDownList list, object value)
        {
            if (list.Items.Count == 0)
            {
                return;
            }

            // Clear previous existing selection first.
            ListItem item = list.SelectedItem;
            // A DropDownList with two selected items fails when it renders, so the old selection
            // must be cleared before a new one is set.
            if (item != null)
            {
                item.Selected = false;
            }

            if (value != null)
            {
                item = list.Items.FindByValue(value.ToString());
                if (item != null)
                {
                    item.Selected = true;
                }
            }

        }

        /// <summary>
        /// Opens a new SPSite for the current site collection under elevated privileges and scans
        /// its site-scoped features. Only an activated feature with a definition, a matching
        /// definition ID and a non-hidden definition counts. Requires SPContext.Current, so it
        /// works only within a SharePoint request.
        /// </summary>
        internal static bool HasFeatureActivated(Guid featureId)
        {
            bool isActive = false;
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                // The using block disposes the SPSite opened here; the context's own site object
                // is only read for its ID.
                using (SPSite spSite = new SPSite(SPContext.Current.Site.ID))
                {
                    foreach (SPFeature feature in spSite.Features)
                    {
                        if (feature.Definition != null && feature.DefinitionId == featureId && !feature.Definition.Hidden)
                        {
                            isActive = true;
                            break;
                        }
                    }
                }
            });
            return isActive;
         }

    }
}
