/*
 * Looks up localized strings in XML files under the _layouts/15/PriradorMiniCalendar folder. Each
 * parsed file, and the list of available localizations, is cached in HttpContext.Current.Items, so
 * a file is read at most once per request. SetCurrentLocalization stores the page's localization
 * in the same per-request items, so GetCurrentResource can find it later without a page object.
 * GetPageResource and GetCurrentResource both end in LoadResource, where a missing file or id
 * falls back to returning the id itself. The class also reads the assembly file version and sets
 * drop-down selections.
 */
using System;
using System.Web;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.Utilities;
using System.Collections;
using System.Xml;
using System.IO;
using System.Web.UI;
using System.Reflection;

namespace Prirador.SharePoint.MiniCalendar
{
    internal class ResourceHelper
    {
        
        /// <summary>
        /// Returns an empty string when the assembly has no AssemblyFileVersionAttribute; the
        /// null-coalescing line also turns a null Version into an empty string.
        /// </summary>
        internal static string GetAssemblyFileVersion()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            object[] attributes = assembly.GetCustomAttributes(typeof(AssemblyFileVersionAttribute), false);
            string version = string.Empty;
            if (attributes.Length > 0)
            {
                version = ((AssemblyFileVersionAttribute)attributes[0]).Version;
            }
            version = version ?? "";
            return version;
        }

        // saves current page's localization for static string method
        internal static void SetCurrentLocalization(string localization)
        {
            // Requires a current HTTP context; the stored value lasts only for the current
            // request.
            if (System.Web.HttpContext.Current.Items.Contains("__CurrentLocalization"))
                System.Web.HttpContext.Current.Items["__CurrentLocalization"] = localization;
            else
                System.Web.HttpContext.Current.Items.Add("__CurrentLocalization", localization);
        }
        // gets resurce string from global locatization for sql data sources
        internal static string GetCurrentResource(string resourceId)
        {
            // Returns an empty string, not the id, when there is no request or no localization was
            // set earlier in this request. This differs from LoadResource, which falls back to the
            // id.
            if (System.Web.HttpContext.Current == null)
                return string.Empty;
            string loc = string.Empty;
            if (System.Web.HttpContext.Current.Items.Contains("__CurrentLocalization"))
                loc = (string)System.Web.HttpContext.Current.Items["__CurrentLocalization"];
            if (string.IsNullOrEmpty(loc))
                return string.Empty;
            
            return LoadResource(System.Web.HttpContext.Current.Server, loc, resourceId);
        }
        // gets resource string from cache
        internal static string GetPageResource(Page page, string localization, string resourceId)
        {      
            return LoadResource(page.Server, localization, resourceId);
        }
        // gets resource string from cache
        internal static string LoadResource(HttpServerUtility server, string localization, string resourceId)
        {
            System.Collections.Generic.Dictionary<string, string> xresources = new System.Collections.Generic.Dictionary<string, string>();
            // Each localization has its own cache key, so lookups for different languages within
            // one request keep separate dictionaries.
            if (System.Web.HttpContext.Current.Items.Contains("__PriradorMiniCalendarResources_" + localization))
            {
                xresources = (System.Collections.Generic.Dictionary<string,string>)System.Web.HttpContext.Current.Items["__PriradorMiniCalendarResources_" + localization];
            }
            else  //  loading file
            {               
                XmlDocument xdoc = new XmlDocument();
                try
                {
                    // The id attribute of each child element becomes the key, and its inner text
                    // becomes the value. Nodes without attributes, such as text and comments, are
                    // skipped.
                    xdoc.Load(server.MapPath("~/_layouts/15/PriradorMiniCalendar/" + localization + ".xml"));
                    foreach (XmlNode node in xdoc.DocumentElement.ChildNodes)
                    {
                        if (node.Attributes != null)
                            xresources.Add(node.Attributes["id"].Value, node.InnerText);
                    }
                    System.Web.HttpContext.Current.Items.Add("__PriradorMiniCalendarResources_" + localization, xresources);
                }
                catch
                {
                    // Any failure returns the id unchanged and caches nothing, so the next lookup
                    // in the same request tries the file again. Failures include a missing file, a
                    // duplicate id, or an element without an id.
                    return resourceId;
                }
            }
            // An id that is absent from the file also comes back as itself; for example, Save
            // returns Save when the file has no Save entry.
            if (xresources.ContainsKey(resourceId))
                return xresources[resourceId];
            return resourceId;
        }
        

        // gets localization names list (using folder and xml files)
        public static ArrayList GetResourceNames()
        {
            ArrayList res = new ArrayList();

            // Cached once per request, like the resource dictionaries. Unlike LoadResource, a file
            // that fails to load here throws to the caller.
            if (System.Web.HttpContext.Current.Items.Contains("__PriradorResourcesList_"))
                res = (ArrayList)System.Web.HttpContext.Current.Items["__PriradorResourcesList_"];
            else
            {
                DirectoryInfo di = new DirectoryInfo(System.Web.HttpContext.Current.Server.MapPath("~/_layouts/15/PriradorMiniCalendar/"));
                foreach (FileInfo file in di.GetFiles("*.xml"))
                {
                    XmlDocument xdoc = new XmlDocument();
                    xdoc.Load(file.FullName);
                    // Only files whose root element is named resources, in any letter case, are
                    // counted. The listed name is the file name without its last extension, so
                    // de-DE.xml yields de-DE.
                    if (xdoc.DocumentElement.Name.ToLower() == "resources")
                        res.Add(file.Name.Substring(0, file.Name.LastIndexOf(".")));
                }
                System.Web.HttpContext.Current.Items.Add("__PriradorResourcesList_", res);
            }
            return res;
        }
        // method for save selecting dropdownlist item, workaround about "list item already has another item selected"
        public static void SelectDropDownValue(DropDownList ddl, object selectedValue)
        {
            if (ddl.Items.Count == 0)
                return;
            // Clearing the current selection first keeps two items from being selected at once,
            // which a DropDownList rejects when it renders.
            ListItem item = ddl.SelectedItem;
            if (item != null)
            {
                item.Selected = false;
            }
            if (selectedValue != null)
            {
                // Matches on the ToString() of the value; if nothing matches, no item is marked
                // selected.
                item = ddl.Items.FindByValue(selectedValue.ToString());
                if (item != null)
                    item.Selected = true;
            }
        }
    }
}
