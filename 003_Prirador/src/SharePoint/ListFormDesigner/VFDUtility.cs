/*
 * Provides shared helpers for the list form designer. One group checks the license and reads the
 * assembly's file version. Another looks up localized strings from XML files in the designer's
 * _layouts folder, using a resource set name stored per request by SetCurrentLocalization and
 * caching parsed files in HttpContext.Current.Items for the rest of the request. A third gathers
 * visible SharePoint lists, across the site collection or from the current web. The last selects a
 * drop-down value only when that value exists.
 */
#region Using Directives

using System;
using System.IO;
using System.Xml;
using System.Web;
using System.Security.Cryptography;
using System.Collections;
using System.Collections.Generic;
using System.Web.UI.WebControls;
using System.Reflection;
using System.ComponentModel.Design.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

using System.Linq;
using System.Xml.Serialization;

#endregion




namespace Prirador.SharePoint.ListFormDesigner
{
    internal static class VFDUtility
    {
        internal static bool CheckLicense(BaseWebPart lcb, bool withAdd)
        {
            VLicense vlicense = new VLicense();

            // The result is inverted: true means VLicense.CheckLicense returned false for this web
            // part.
            return !vlicense.CheckLicense(lcb);
        }

        internal static string GetAssemblyVersion()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            object[] attributes = assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyFileVersionAttribute), false);
            string version = String.Empty;

            // Reads the first AssemblyFileVersionAttribute; with none, the method returns an empty
            // string rather than null.
            if (attributes.Length > 0)
            {
                version = ((AssemblyFileVersionAttribute)attributes[0]).Version;
            }
            version = version ?? "";

            return version;
        }

        #region Local resources accessor
        public static void SetCurrentLocalization(string resourceSet)
        {
            // The chosen resource set lives only in the current request's Items, so it must be set
            // again on every request before GetLocalResourceObject(id) can find text.
            if (HttpContext.Current.Items.Contains("__CurrentLocalization"))
                HttpContext.Current.Items["__CurrentLocalization"] = resourceSet;
            else
                HttpContext.Current.Items.Add("__CurrentLocalization", resourceSet);
        }

        public static string GetLocalResourceObject(string id)
        {
            // Returns empty outside a web request, and also when no resource set was chosen, so
            // callers never get null.
            if (HttpContext.Current == null)
                return string.Empty;

            string resourceSet = string.Empty;

            if (HttpContext.Current.Items.Contains("__CurrentLocalization"))
                resourceSet = (string)HttpContext.Current.Items["__CurrentLocalization"];

            if (string.IsNullOrEmpty(resourceSet))
                return string.Empty;

            return Prirador.SharePoint.ListFormDesigner.VFDUtility.GetLocalResourceObject(HttpContext.Current.Server, resourceSet, id);
        }

        public static string GetLocalResourceObject(System.Web.UI.Page pg, string resourceSet, string id)
        {
            return Prirador.SharePoint.ListFormDesigner.VFDUtility.GetLocalResourceObject(pg.Server, resourceSet, id);
        }

        public static string GetLocalResourceObject(HttpServerUtility server, string resourceSet, string id)
        {
            Dictionary<string, string> resourcesList = new Dictionary<string, string>();

            // Parsed files are cached per request under a key built from the set name, so each
            // file is read at most once per request when loading succeeds.
            if (HttpContext.Current.Items.Contains("__PriradorFDResources_" + resourceSet))
            {
                resourcesList = (Dictionary<string, string>)HttpContext.Current.Items["__PriradorFDResources_" + resourceSet];
            }
            else
            {
                System.Xml.XmlDocument doc = new XmlDocument();
                // With no resolver, loading does not fetch external resources that the document
                // references.
                doc.XmlResolver = null;

                try
                {
                    doc.Load(server.MapPath("~/_layouts/Prirador.SharePoint.ListFormDesigner/" + resourceSet + ".xml"));

                    foreach (XmlNode part in doc.DocumentElement.ChildNodes)
                    {
                        // Non-element children such as comments or text have null Attributes and
                        // are skipped; each element maps its id attribute to its inner text.
                        if (part.Attributes != null)
                            resourcesList.Add(part.Attributes["id"].Value, part.InnerText);
                    }

                    HttpContext.Current.Items.Add("__PriradorFDResources_" + resourceSet, resourcesList);
                }
                catch
                {
                    // Any failure, such as a missing file, a duplicate id that makes Add throw, or
                    // an element without an id, yields the id itself, and nothing is cached, so
                    // the next call tries again.
                    return id;
                }
            }

            // An unknown key falls back to the key, so a lookup of "Save" with no entry shows
            // "Save".
            if (resourcesList.ContainsKey(id))
                return resourcesList[id];

            return id;
        }

        public static ArrayList GetLocalResourcesList()
        {
            ArrayList resourcesList = new ArrayList();

            // Cached per request like the resource files; the list holds set names usable as
            // resourceSet above.
            if (HttpContext.Current.Items.Contains("__PriradorResourcesList_"))
            {
                resourcesList = (ArrayList)HttpContext.Current.Items["__PriradorResourcesList_"];
            }
            else
            {
                System.IO.DirectoryInfo dirInfo = new DirectoryInfo(HttpContext.Current.Server.MapPath("~/_layouts/Prirador.SharePoint.ListFormDesigner/"));

                foreach (FileInfo file in dirInfo.GetFiles("*.xml"))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    doc.Load(file.FullName);

                    // The root name is compared in lower case, so <Resources> also counts; the
                    // extension is cut at the last dot, turning "en-US.xml" into "en-US".
                    if (doc.DocumentElement.Name.ToLower() == "resources")
                        resourcesList.Add(file.Name.Substring(0, file.Name.LastIndexOf(".")));
                }

                HttpContext.Current.Items.Add("__PriradorResourcesList_", resourcesList);
            }

            return resourcesList;
        }
        #endregion

        internal static List<SPList> GetListsWithElevatedPrivileges()
        {
            List<SPList> lists = new List<SPList>();
            List<String> allWebsApps = new List<String>();

            
            // The lookups run with elevated rights, but each web is still filtered by the Open
            // permission of the actual current user, read from SPContext.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite site = new SPSite(SPContext.Current.Site.Url))
                {

                    // The first pass only records URLs and disposes each web from AllWebs at once,
                    // so no enumerated web is kept open.
                    foreach (SPWeb subWeb in site.AllWebs)
                    {
                        try
                        {
                            if (subWeb.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser.LoginName, SPBasePermissions.Open))
                            {
                                allWebsApps.Add(subWeb.Url);
                            }
                        }
                        finally
                        {
                            if (subWeb != null)
                            {
                                subWeb.Dispose();
                            }
                        }
                    }
                }

                // Each URL is reopened in its own SPSite; an exception for one web is swallowed,
                // so that web is skipped and the others are still searched.
                foreach (String webApp in allWebsApps)
                {
                    try
                    {
                        // site and web stay open: the returned lists belong to them
                        SPSite site = new SPSite(webApp);
                        {
                            SPWeb web = site.OpenWeb();
                            {

                                if (web.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser.LoginName, SPBasePermissions.Open))
                                {
                                    foreach (SPList list in web.Lists)
                                    {
                                        // Hidden lists are left out here and in GetAllLists.
                                        if (!list.Hidden)
                                        {
                                            lists.Add(list);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            });

            return lists;
        }

        internal static List<SPList> GetAllLists()
        {
            List<SPList> lists = new List<SPList>();

            // The permission check runs against a freshly opened copy of the context web, but the
            // lists come from SPContext.Current.Web, so they stay valid after the using blocks
            // dispose the copy.
            using (SPSite site = new SPSite(SPContext.Current.Site.Url))
            {
                using (SPWeb web = site.OpenWeb(SPContext.Current.Web.ID))
                {
                    try
                    {
                        if (web.DoesUserHavePermissions(SPContext.Current.Web.CurrentUser.LoginName, SPBasePermissions.Open))
                        {
                            foreach (SPList list in SPContext.Current.Web.Lists)
                            {
                                if (!list.Hidden)
                                {
                                    lists.Add(list);
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }

            return lists;
        }

        internal static bool SelectDDListValue(DropDownList ddl, string val)
        {
            bool res = false;

            // Returns true only when the list exists, has items and contains the value; otherwise
            // the current selection is left unchanged.
            if (ddl != null && ddl.Items.Count > 0 && ddl.Items.FindByValue(val) != null)
            {
                ddl.SelectedValue = val;
                res = true;
            }

            return res;
        }
    }
}
