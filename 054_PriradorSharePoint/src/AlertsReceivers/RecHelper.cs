/*
 * Helpers for Prirador alert installations on SharePoint. Four lookups find a web's subscription,
 * pending, communications and reminder-log lists and return the list ID through an out parameter.
 * The user-profile helpers load an assembly from a file path and drive its profile classes only
 * through reflection, building a new ServerContext and UserProfileManager for the given site on
 * every call. IsMOSS detects two farm features once and keeps the answer in PropertyCache.
 * RemoveAllReciviers strips this product's event receivers from the lists of each web in a site
 * collection, leaving the four Prirador lists alone, and reports each removal as HTML.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.SharePoint;
using System.Reflection;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace Prirador.SharePoint.AlertsReceivers
{
    public class RecHelper
    {
        public const string LicenseComponentUid = "82e11a15-be79-47b1-9a33-1bf7f32e481a";

        /// <summary>
        /// Finds the first list whose title is the configured name or its
        /// ConfigListHelper.DeleteSpaces form, or whose default display form URL contains that
        /// DeleteSpaces form, where a null URL counts as empty. On any exception the error is
        /// traced and the method returns false with listID left as Guid.Empty. The three lookups
        /// below follow the same rules for their own list names.
        /// </summary>
        public static bool IsConfigListExists(SPWeb web, out Guid listID)
        {
            bool listExists = false;
            listID = Guid.Empty;

            try
            {
                SPList list = web.Lists.Cast<SPList>().FirstOrDefault(a => (a.Title   == "Prirador Alert Subscription v2" ||
                                                                           a.Title   == ConfigListHelper.DeleteSpaces("Prirador Alert Subscription v2")) ||
                                                                          (a.DefaultDisplayFormUrl ?? "").Contains(ConfigListHelper.DeleteSpaces("Prirador Alert Subscription v2")));

                listExists = list != null;
                listID = listExists ? list.ID : Guid.Empty;
            }
            catch (Exception ex)
            {
                PriradorTraceProvider.WriteException(ex);
            }


            return listExists;
        }

        public static bool IsPendingListExists(SPWeb web, out Guid listID)
        {
            bool listExists = false;
            listID = Guid.Empty;

            try
            {
                SPList list = web.Lists.Cast<SPList>().FirstOrDefault(a => (a.Title == "Prirador Alert Pending List" || a.Title == ConfigListHelper.DeleteSpaces("Prirador Alert Pending List")) ||
                                                                           (a.DefaultDisplayFormUrl ?? "").Contains(ConfigListHelper.DeleteSpaces("Prirador Alert Pending List")));

                listExists = list != null;
                listID = listExists ? list.ID : Guid.Empty;
            }
            catch (Exception ex)
            {
                PriradorTraceProvider.WriteException(ex);
            }

            return listExists;
        }

        public static bool IsCommListExists(SPWeb web, out Guid listID)
        {
            bool listExists = false;
            listID = Guid.Empty;
            try
            {
                SPList list = web.Lists.Cast<SPList>().FirstOrDefault(a => (a.Title == "Prirador Alert Communications List" || a.Title == ConfigListHelper.DeleteSpaces("Prirador Alert Communications List")) ||
                                                                           (a.DefaultDisplayFormUrl ?? "").Contains(ConfigListHelper.DeleteSpaces("Prirador Alert Communications List")));

                listExists = list != null;
                listID = listExists ? list.ID : Guid.Empty;
            }
            catch (Exception ex)
            {
                PriradorTraceProvider.WriteException(ex);
            }

            return listExists;
        }

        public static bool IsReminderLogListExists(SPWeb web, out Guid listID)
        {
            bool listExists = false;
            listID = Guid.Empty;
            try
            {
                SPList list = web.Lists.Cast<SPList>().FirstOrDefault(a => (a.Title == "Prirador Alert Reminder Log List" || a.Title == ConfigListHelper.DeleteSpaces("Prirador Alert Reminder Log List")) ||
                                                                           (a.DefaultDisplayFormUrl ?? "").Contains(ConfigListHelper.DeleteSpaces("Prirador Alert Reminder Log List")));

                listExists = list != null;
                listID = listExists ? list.ID : Guid.Empty;
            }
            catch (Exception ex)
            {
                PriradorTraceProvider.WriteException(ex);
            }
            return listExists;
        }

        /// <summary>
        /// Maps each profile property's Name to its DisplayName. The assembly is loaded before
        /// ProccGetUserProfileProperties enters its try block, so a failed load reaches the caller
        /// instead of being traced.
        /// </summary>
        public static IDictionary<string, string> GetUserProfileProperties(string assemblyPath, string siteUrl)
        {
            return ProccGetUserProfileProperties(ReflectAssembly(assemblyPath), siteUrl);
        }

        static IDictionary<string, string> ProccGetUserProfileProperties(Assembly assembly, string siteUrl)
        {
            IDictionary<string, string> properties = new Dictionary<string, string>();
            if (assembly == null)
            {
                return properties;
            }
            try
            {
                object userProfileManagerInstance = GetProfilePropertyMgr(assembly, siteUrl);

                // Types are looked up by full name in the loaded assembly, so nothing here binds
                // to the profile API at compile time. A name that is not found makes GetType
                // return null, and the next member access throws into the catch below.
                object collection = assembly.GetType("Microsoft.Office.Server.UserProfiles.UserProfileManager").GetProperty("Properties").GetValue(userProfileManagerInstance, null);
                var property = assembly.GetType("Microsoft.Office.Server.UserProfiles.Property");
                var nameProperty = property.GetProperty("Name");
                var displayNameProperty = property.GetProperty("DisplayName");
                foreach (object mossProperty in (System.Collections.IEnumerable)collection)
                {
                    var key = nameProperty.GetValue(mossProperty, null);
                    var value = displayNameProperty.GetValue(mossProperty, null);
                    // Dictionary.Add throws on a repeated Name; that exception, like any other
                    // here, is traced, and the entries gathered so far are returned.
                    properties.Add((string)key, (string)value);
                }
            }
            catch (Exception ex)
            {
                PriradorTraceProvider.WriteException(ex);
            }
            return properties;
        }

        public static string GetUserProfileValue(string assemblyPath, string siteUrl, string profileLogin, string valueName)
        {
            return ProccGetUserProfileValue(ReflectAssembly(assemblyPath), siteUrl, profileLogin, valueName);
        }

        static string ProccGetUserProfileValue(Assembly assembly, string siteUrl, string profileLogin, string valueName)
        {
            try
            {
                string output = string.Empty;
                object userProfileManagerInstance = GetProfilePropertyMgr(assembly, siteUrl);
                var userClass = assembly.GetType("Microsoft.Office.Server.UserProfiles.UserProfile");
                // GetUserProfile is chosen by its single string parameter. The profile's indexer,
                // which reflection exposes as the Item property, is then read with valueName as
                // its index, and a null value becomes an empty string.
                var userProfile = assembly.GetType("Microsoft.Office.Server.UserProfiles.UserProfileManager").GetMethod("GetUserProfile", new[] { typeof(string) }).Invoke(userProfileManagerInstance, new object[] { profileLogin });

                return (userClass.GetProperty("Item").GetValue(userProfile, new object[] { valueName }) ?? "").ToString();
            }
            catch (Exception ex)
            {
                // Any exception on the way yields an empty string and, unlike the other helpers
                // here, is not traced.
                return string.Empty;
            }
        }

        /// <summary>
        /// Invokes ServerContext.GetContext(SPSite) as a static method, with a null target, and
        /// passes its result to the UserProfileManager constructor that takes a ServerContext.
        /// </summary>
        static object GetProfilePropertyMgr(Assembly customAssembly, string siteUrl)
        {
            object profileManager = null;
            using (SPSite mySite = new SPSite(siteUrl))
            {
                Type serverContextClass = customAssembly.GetType("Microsoft.Office.Server.ServerContext");
                var context = serverContextClass.GetMethod("GetContext", new[] { typeof(SPSite) }).Invoke(null, new object[] { mySite });

                profileManager = customAssembly.GetType("Microsoft.Office.Server.UserProfiles.UserProfileManager").GetConstructor(new[] { serverContextClass }).Invoke(new[] { context });
            }
            return profileManager;
        }

        private static Assembly ReflectAssembly(string assemblyPath)
        {
            // LoadFile needs an absolute path and throws if the file is missing or is not a valid
            // assembly.
            return Assembly.LoadFile(@assemblyPath);
        }

        public static bool IsMOSS(SPSite fSite)
        {
            const string isMossFlagPropetyName = "Prirador.IsMossFlag";

            // A cached flag is returned at once, so the farm lookup below runs only when the cache
            // holds nothing under this key; the cast expects that value to be a boxed bool.
            object isMossFlag = PropertyCache.Instance.GetProperty(isMossFlagPropetyName);
            if (isMossFlag != null)
            {
                return (bool)isMossFlag;
            }

            bool isMossflagValue = false;

            var features = fSite.WebApplication.Farm.FeatureDefinitions;

            // The result is true only when both the OssNavigation and Publishing feature
            // definitions exist in the farm; false is cached as well.
            if (features["OssNavigation"] != null && features["Publishing"] != null)
                isMossflagValue = true;

            PropertyCache.Instance.SetProperty(isMossFlagPropetyName, isMossflagValue);

            return isMossflagValue;
        }

        public static string RemoveAllReciviers()
        {
            // Uses the site of the current request, so SPContext.Current must be set.
            return RemoveAllReciviers(SPContext.Current.Site.ID);
        }

        public static string RemoveAllReciviers(Guid siteId)
        {
            string result = string.Empty;
            SPSecurity.RunWithElevatedPrivileges(delegate
            {
                List<string> allWebs = new List<string>();

                using (SPSite site = new SPSite(siteId))
                {
                    // In the first pass only each web's URL is kept, and every SPWeb handed out by
                    // AllWebs is disposed in the finally block. The lists are changed later, on
                    // webs that are reopened from these URLs.
                    foreach (SPWeb subWeb in site.AllWebs)
                    {
                        try
                        {
                            allWebs.Add(subWeb.Url);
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

                foreach (string subSiteUrl in allWebs)
                {
                    try
                    {
                        using (SPSite subSite = new SPSite(subSiteUrl))
                        {
                            using (SPWeb subWeb = subSite.OpenWeb())
                            {
                                foreach (SPList list in subWeb.Lists)
                                {
                                    // The product's own four lists are matched by their
                                    // ConfigListHelper.ReplaceSpaces forms and skipped.
                                    if (ConfigListHelper.ReplaceSpaces(list.Title) == ConfigListHelper.ReplaceSpaces("Prirador Alert Subscription v2") ||
                                        ConfigListHelper.ReplaceSpaces(list.Title) == ConfigListHelper.ReplaceSpaces("Prirador Alert Pending List") || ConfigListHelper.ReplaceSpaces(list.Title) == ConfigListHelper.ReplaceSpaces("Prirador Alert Communications List") ||
                                        ConfigListHelper.ReplaceSpaces(list.Title) == ConfigListHelper.ReplaceSpaces("Prirador Alert Reminder Log List"))
                                        continue;

                                    List<Guid> eventIds = new List<Guid>();
                                    // IDs are collected before any deletion, because deleting
                                    // inside this loop would change the EventReceivers collection
                                    // while it is enumerated. Only an exact match on the full
                                    // assembly string, version included, is removed.
                                    foreach (SPEventReceiverDefinition def in list.EventReceivers)
                                        if (def.Assembly == "Prirador.SharePoint.AlertWebPart, Version=15.0.0.0, Culture=neutral, PublicKeyToken=1b614c8841aa5f16")
                                            eventIds.Add(def.Id);

                                    foreach (Guid eid in eventIds)
                                    {
                                        // Each matched receiver adds one HTML line: the web URL,
                                        // the encoded list title, the outcome and a br tag. A list
                                        // with two matched receivers therefore gets two lines.
                                        result += subSiteUrl + " " + SPEncode.HtmlEncode(list.Title);

                                        try
                                        {
                                            subWeb.AllowUnsafeUpdates = true;
                                            list.EventReceivers[eid].Delete();
                                            list.Update();
                                            subWeb.AllowUnsafeUpdates = false;
                                            result += " - Removed Succeeded";
                                        }
                                        catch (Exception ex)
                                        {
                                            // A failed delete is reported with its exception
                                            // message and the loop goes on to the next receiver. A
                                            // web that cannot be opened at all is skipped silently
                                            // by the outer catch.
                                            result += " - Removed Failed " + ex.Message;
                                        }

                                        result += "<br />";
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

            // An empty result means no matching receiver was found in any web that could be
            // opened, so the fixed message is returned instead.
            if (!string.IsNullOrEmpty(result))
                return result;
            else
                return "There are no Event Receivers for Prirador dlls!";
        }
    }
}
