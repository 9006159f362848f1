using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using System.DirectoryServices;

namespace Prirador.SharePoint.AlertsReceivers
{
    /// <summary>
    /// Provides useful functunality for event receivers.
    /// </summary>
    public class RecHelper
    {
        /// <summary>
        /// Selects the Prirador alert lists by title, so a renamed list is not found.
        /// </summary>
        public const string LicenseComponentUid = "82e11a15-be79-47b1-9a33-1bf7f32e481a";
        /// <summary>
        /// Checks if Prirador Alert Subscription List exists in a web.
        /// </summary>
        /// <param name="web">Microsoft.SharePoint.SPWeb object.</param>
        /// <returns>True if list exists.</returns>
        public static bool IsConfigListExists(SPWeb web)
        {
            bool listExists = false;
            try
            {
                SPListCollection allLists = web.Lists;
                foreach (SPList list in allLists)
                {
                    if (list.Title == "Prirador Alert Subscription List")
                    {
                        listExists = true;
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }
            return listExists;
        }
        /// <summary>
        /// Checks if Prirador Alert Pending List exists in a web.
        /// </summary>
        /// <param name="web">Microsoft.SharePoint.SPWeb object.</param>
        /// <returns>True if list exists.</returns>
        public static bool IsPendingListExists(SPWeb web)
        {
            bool listExists = false;
            try
            {
                SPListCollection allLists = web.Lists;
                foreach (SPList list in allLists)
                {
                    if (list.Title == PendingList.AlertPendingListName)
                    {
                        listExists = true;
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }
            return listExists;
        }
        /// <summary>
        /// Checks if Prirador Alert Communications List exists in a web.
        /// </summary>
        /// <param name="web">Microsoft.SharePoint.SPWeb object.</param>
        /// <returns>True if list exists.</returns>
        public static bool IsCommListExists(SPWeb web)
        {
            bool listExists = false;
            SPListCollection allLists = web.Lists;
            foreach (SPList list in allLists)
            {
                if (list.Title == "Prirador Alert Communications List")
                {
                    listExists = true;
                    break;
                }
            }
            return listExists;
        }
        /// <summary>
        /// Checks if Prirador Alert Reminder Log List exists in a web.
        /// </summary>
        /// <param name="web">Microsoft.SharePoint.SPWeb object.</param>
        /// <returns>True if list exists.</returns>
        public static bool IsReminderLogListExists(SPWeb web)
        {
            bool listExists = false;
            SPListCollection allLists = web.Lists;
            foreach (SPList list in allLists)
            {
                if (list.Title == "Prirador Alert Reminder Log List")
                {
                    listExists = true;
                    break;
                }
            }
            return listExists;
        }

        /// <summary>
        /// Returns dictionary with UserProfileProperties actual Name and DisplayName.
        /// </summary>
        /// <param name="assemblyPath">Path to Microsoft.Office.Server.UserProfiles.dll.</param>
        /// <param name="siteUrl">Site URL with User Profiles Service Aplication</param>
        /// <returns>Dictionary</returns>
        public static IDictionary<string, string> GetUserProfileProperties(string assemblyPath, string siteUrl)
        {
            var assembly = LoadUserProfileAssembly(assemblyPath);
            return GetUserProfileProperties(assembly, siteUrl);
        }

        /// <summary>
        /// Returns dictionary with UserProfileProperties actual Name and DisplayName.
        /// </summary>
        /// <param name="assembly">Microsoft.Office.Server.UserProfiles assembly.</param>
        /// <param name="siteUrl">Site URL with User Profiles Service Aplication</param>
        /// <returns>Dictionary</returns>
        private static IDictionary<string, string> GetUserProfileProperties(Assembly assembly, string siteUrl)
        {
            IDictionary<string, string> result = new Dictionary<string, string>();
            if (assembly == null)
                return result;
            try
            {
                var manager = GetUserProfileManagerFromAssembly(assembly, siteUrl);
                var managerType = assembly.GetType("Microsoft.Office.Server.UserProfiles.UserProfileManager");
                var propertiesProperty = managerType.GetProperty("Properties");
                var propertiesValue = propertiesProperty.GetValue(manager, null);
                var propertyType = assembly.GetType("Microsoft.Office.Server.UserProfiles.Property");
                var nameProperty = propertyType.GetProperty("Name");
                var displayNameProperty = propertyType.GetProperty("DisplayName");
                foreach (var prop in (System.Collections.IEnumerable)propertiesValue)
                {
                    var name = (string)nameProperty.GetValue(prop, null);
                    var displayName = (string)displayNameProperty.GetValue(prop, null);
                    result.Add(name, displayName);
                }
            }
            catch (Exception ex) { PriradorTraceProvider.WriteException(ex); }
            return result;
        }

        /// <summary>
        /// Gets value for specific user Profile property.
        /// </summary>
        /// <param name="assemblyPath">Path to Microsoft.Office.Server.UserProfiles.dll.</param>
        /// <param name="siteUrl">Site URL with User Profiles Service Aplication</param>
        /// <param name="profileLogin">Account of profile owner.</param>
        /// <param name="valueName">Profile Property name.</param>
        /// <returns>Property value or empty string.</returns>
        public static string GetUserProfileValue(string assemblyPath, string siteUrl, string profileLogin, string valueName)
        {
            var assembly = LoadUserProfileAssembly(assemblyPath);
            return GetUserProfileValue(assembly, siteUrl, profileLogin, valueName);
        }

        /// <summary>
        /// Gets value for specific user Profile property.
        /// </summary>
        /// <param name="assembly">Microsoft.Office.Server.UserProfiles assembly.</param>
        /// <param name="siteUrl">Site URL with User Profiles Service Aplication</param>
        /// <param name="profileLogin">Account of profile owner.</param>
        /// <param name="valueName">Profile Property name.</param>
        /// <returns>Property value or empty string.</returns>
        private static string GetUserProfileValue(Assembly assembly, string siteUrl, string profileLogin, string valueName)
        {
            string result = string.Empty;
            var manager = GetUserProfileManagerFromAssembly(assembly, siteUrl);
            var profileType = assembly.GetType("Microsoft.Office.Server.UserProfiles.UserProfile");
            var managerType = assembly.GetType("Microsoft.Office.Server.UserProfiles.UserProfileManager");
            var getUserMethod = managerType.GetMethod("GetUserProfile", new[] { typeof(string) });
            var profile = getUserMethod.Invoke(manager, new[] { profileLogin });
            var profileValue = profileType.GetProperty("Item");
            result = profileValue.GetValue(profile, new[] { valueName }).ToString();
            return result;
        }

        /// <summary>
        /// Return Microsoft.Office.Server.UserProfiles.UserProfileManager object by calling 
        /// static method Microsoft.Office.Server.ServerContext.GetContext and passing result into constructor
        /// of Microsoft.Office.Server.UserProfiles.UserProfileManager. SPSite created with siteUrl.
        /// </summary>
        /// <param name="assembly">Microsoft.Office.Server.UserProfiles assembly from Global Assembly Cache (GAC).</param>
        /// <param name="siteUrl">Site URL with User Profile Service Application</param>
        /// <returns>Object with type Microsoft.Office.Server.UserProfiles.UserProfileManager.</returns>
        private static object GetUserProfileManagerFromAssembly(Assembly assembly, string siteUrl)
        {
            object manager = null;
            using (SPSite site = new SPSite(siteUrl))
            {
                var serverContextType = assembly.GetType("Microsoft.Office.Server.ServerContext");
                var getContextMethod = serverContextType.GetMethod("GetContext", new[] { typeof(SPSite) });
                var serverContextObj = getContextMethod.Invoke(null, new[] { site });
                var managerType = assembly.GetType("Microsoft.Office.Server.UserProfiles.UserProfileManager");
                var managerConstructor = managerType.GetConstructor(new[] { serverContextType });
                manager = managerConstructor.Invoke(new[] { serverContextObj });
            }
            return manager;
        }

        /// <summary>
        /// Loads assembly. Path to Microsoft.Office.Server.UserProfiles.dll.
        /// </summary>
        /// <param name="assemblyPath">Path to Microsoft.Office.Server.UserProfiles.dll.</param>
        /// <returns>Microsoft.Office.Server.UserProfiles assembly.</returns>
        private static Assembly LoadUserProfileAssembly(string assemblyPath)
        {
            // Assembly.LoadFile needs an absolute path and loads the file again on each call.
            return Assembly.LoadFile(assemblyPath);
        }

        /// <summary>
        /// Premium edition is detected by both the OssNavigation and Publishing feature definitions
        /// being installed in the farm. The result is cached under one key for all sites in
        /// ThreadStateStore.
        /// </summary>
        public static bool IsMOSS(SPSite fSite)
        {
            string cacheKey = "Prirador.IsMossFlag";
            object obj = ThreadStateStore.Instance.Get(cacheKey);
            if (obj != null)
            {
                return (bool)obj;
            }

            bool IsMossResult = false;
            if (fSite.WebApplication.Farm.FeatureDefinitions["OssNavigation"] != null && fSite.WebApplication.Farm.FeatureDefinitions["Publishing"] != null)
            {
                IsMossResult = true;
            }

            ThreadStateStore.Instance.Set(cacheKey, IsMossResult);
            return IsMossResult;
        }

        public static string RemoveAllReciviers()
        {
            return RemoveAllReciviers(SPContext.Current.Site.ID);
        }

        /// <summary>
        /// Gathers the subsite URLs first and disposes each SPWeb right away, then reopens each URL
        /// on its own. A failure in one subsite is swallowed so the others are still processed.
        /// </summary>
        public static string RemoveAllReciviers(Guid siteId)
        {
            string ret = string.Empty;
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                List<string> listWebs = new List<string>();
                using (var site = new SPSite(siteId))
                {
                    foreach (SPWeb w in site.AllWebs)
                    {
                        try
                        {
                            listWebs.Add(w.Url);
                        }
                        finally
                        {
                            if (w != null)
                                w.Dispose();
                        }
                    }
                }
                foreach (string strFolder in listWebs)
                {
                    try
                    {
                        using (SPSite site = new SPSite(strFolder))
                        {
                            using (SPWeb web = site.OpenWeb())
                            {
                                foreach (SPList list in web.Lists)
                                {
                                    // The product's own lists are skipped, and their receivers are
                                    // left in place.
                                    if (list.Title != "Prirador Alert Subscription List" &&
                                        list.Title != PendingList.AlertPendingListName &&
                                        list.Title != "Prirador Alert Communications List" &&
                                        list.Title != "Prirador Alert Reminder Log List")
                                    {
                                        //remove the list event receivers
                                        var receiversToDelete = new List<Guid>();
                                        // Receiver IDs are collected first because deleting from
                                        // list.EventReceivers while enumerating it would change
                                        // the collection.
                                        foreach (SPEventReceiverDefinition receiverDef in list.EventReceivers)
                                        {
                                            // Only receivers whose assembly string matches
                                            // exactly, version and key token included, are
                                            // removed.
                                            if (receiverDef.Assembly == "Prirador.SharePoint.AlertsReceivers, Version=14.0.0.0, Culture=neutral, PublicKeyToken=1b614c8841aa5f16")
                                            {
                                                receiversToDelete.Add(receiverDef.Id);
                                            }
                                        }

                                        foreach (var receiverId in receiversToDelete)
                                        {
                                            // Builds an HTML report with one line per receiver,
                                            // joined by <br />.
                                            ret += (strFolder + " " + SPEncode.HtmlEncode(list.Title));
                                            try
                                            {
                                                web.AllowUnsafeUpdates = true;
                                                list.EventReceivers[receiverId].Delete();
                                                list.Update();
                                                web.AllowUnsafeUpdates = false;
                                                ret += " - Removed Succeeded";
                                            }
                                            catch (Exception ex)
                                            {
                                                ret += " - Removed Failed " + ex.Message;
                                            }
                                            ret += "<br />";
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
            // An empty report means no matching receivers were found, or that any failures were
            // swallowed silently.
            if (!string.IsNullOrEmpty(ret))
            {
                return ret;
            }
            else
            {
                return "There are no Event Receivers for Prirador dlls!";
            }
        }
    }
}
