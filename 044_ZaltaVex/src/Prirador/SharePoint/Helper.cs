using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Collections;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Prirador.SharePoint.TaggingFeature;


namespace Prirador.SharePoint
{
    /// <summary>
    /// Static helpers for the central registry of tag lists (a list on the site collection root
    /// web) and for per-tag usage counters. Instances carry state between calls (oList, list,
    /// resultWeb), so a new Helper is needed for each recursive search.
    /// </summary>
    public class Helper
    {
        
        public static string _alphabetical = "alphabetical";
        public static string _rate = "rate";
        SPList oList;
        public SPList list = null;
        public SPWeb resultWeb;

        /// <summary>
        /// Create instance of Tags list on web.
        /// </summary>
        /// <param name="listWeb">Web on which list is created.</param>
        /// <param name="tagsList">Created Tags list.</param>
        /// <param name="InUse"></param>
        public void AddTagsListInstance(SPWeb listWeb, SPList tagsList, bool InUse)
        {

            // Runs as the application pool account so users without rights on the root web can
            // still register a list. The site is reopened by ID so it picks up the elevated
            // identity.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite site = new SPSite(listWeb.Site.ID))
                {
                    SPWeb web = site.RootWeb;

                    SPList list = web.Lists[TaggingResources.TagListsList];

                    SPListItem item = list.Items.Add();

                    item[TaggingResources.TagsListName] = tagsList.Title;
                    item[TaggingResources.TagsListWeb] = listWeb.ID;
                    item[TaggingResources.SiteUrlField] = site.Url;
                    item[TaggingResources.SiteNameField] = site.RootWeb.Title;
                    // Throws if the list has no view named "TagsList". CreateTagsList adds that
                    // view before this method is called.
                    item[TaggingResources.ListUrlField] = tagsList.Views["TagsList"].Url;
                    item[TaggingResources.ListNameField] = tagsList.Title;
                    item[TaggingResources.TagsListInUse] = InUse.ToString();
                    web.AllowUnsafeUpdates = true;
                    // AllWebs opens an SPWeb that is never disposed here. Only the root web's flag
                    // matters for the item.Update that follows.
                    site.AllWebs[listWeb.ID].AllowUnsafeUpdates = true;

                    item.Update();
                }
            });
        }

        /// <summary>
        /// Mark that tags list has been used.
        /// </summary>
        /// <param name="listWeb">Parent object.</param>
        /// <param name="listName">Tags list name.</param>
        /// <param name="InUse"></param>
        public static void SetTagsListInstanceInUse(SPWeb listWeb, string listName, bool InUse)
        {

            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite site = new SPSite(listWeb.Site.ID))
                {
                    SPWeb web = site.RootWeb;

                    SPList list = web.Lists[TaggingResources.TagListsList];

                    // Every registry item whose Title equals listName is updated, so duplicate
                    // registrations all get the same flag.
                    foreach (SPListItem item in list.Items)
                    {
                        if (item.Title == listName)
                        {
                            item[TaggingResources.TagsListInUse] = InUse.ToString();

                            web.AllowUnsafeUpdates = true;
                            site.AllWebs[listWeb.ID].AllowUnsafeUpdates = true;

                            item.Update();
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Check that list name is used.
        /// </summary>
        /// <param name="listWeb">Parent object.</param>
        /// <param name="listName">List name.</param>
        /// <returns></returns>
        public static bool ListNameIsUsed(SPWeb listWeb, string listName)
        {
            // Stays false when the registry is empty. The loop does not stop at the first match,
            // so it always reads every item.
            bool result = false;

            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite site = new SPSite(listWeb.Site.ID))
                {
                    SPWeb web = site.RootWeb;

                    SPList list = web.Lists[TaggingResources.TagListsList];

                    foreach (SPListItem item in list.Items)
                    {
                        if (item.Title == listName)
                        {
                            result = true;
                        }
                    }
                }
            });
            return result;
        }

        /// <summary>
        /// Create a tags list.
        /// </summary>
        /// <param name="ListName"></param>
        /// <param name="oWeb">Parent web.</param>
        /// <param name="InUse"></param>
        /// <returns></returns>
        public SPList CreateTagsList(String ListName, SPWeb oWeb, bool InUse)
        {

            // Check if the list already exists.
            try
            {
                // The indexer throws when no list has this title, and the catch block treats that
                // as "create it". An existing list is returned unchanged and is not registered
                // again.
                oList = oWeb.Lists[ListName];
            }
            catch
            {

                // Create a generic list.
                oWeb.AllowUnsafeUpdates = true;
                oWeb.Lists.Add(ListName, "", SPListTemplateType.GenericList);
                oList = oWeb.Lists[ListName];

                string j = "";
                SPField title = oList.Fields.GetFieldByInternalName("Title");
                title.Title = TaggingResources.TagName;
                title.Update();

                // Hide the list.
                oList.Hidden = true;

                // The field object is created before the existence check but is only added when
                // the list has no TagsCounter field yet.
                SPField fld = oList.Fields.CreateNewField(SPFieldType.Number.ToString(), TaggingResources.TagsCounter);

                // Add a new tagsCounter field to the list.
                if (!oList.Fields.ContainsField(TaggingResources.TagsCounter))
                {
                    fld.ReadOnlyField = true;
                    // Add returns the internal name, which the view sort and view fields need. If
                    // the field already existed, j stays empty and the view sorts on an empty
                    // field reference.
                    j = oList.Fields.Add(fld);
                }

                oList.Update();

                // Specify the ordering for this view.
                string viewQuery = "<OrderBy><FieldRef Name=\"" + j + "\" /></OrderBy>";

                // Add new view.
                StringCollection viewFields = new StringCollection();
                viewFields.Add("Edit");
                viewFields.Add("Title");
                viewFields.Add(j);

                try
                {
                    SPView view = oList.Views["TagsList"];
                    
                }
                catch
                {
                    // Row limit 5000, paged, set as default view. AddTagsListInstance reads this
                    // view's Url, so the view must exist before registration.
                    oList.Views.Add("TagsList", viewFields, viewQuery, (uint)5000, true, true, SPViewCollection.SPViewType.Html, false);
                }

                oList.Update();
                // Add custom event receivers.
                oList.EventReceivers.Add(SPEventReceiverType.ItemDeleting, "Prirador.SharePoint.TaggingFeature, Version=1.0.0.0, Culture=neutral, PublicKeyToken=8749603b9b394f95", "Prirador.SharePoint.CleanTagInstances");
                oList.EventReceivers.Add(SPEventReceiverType.ItemUpdating, "Prirador.SharePoint.TaggingFeature, Version=1.0.0.0, Culture=neutral, PublicKeyToken=8749603b9b394f95", "Prirador.SharePoint.RenameTagInstances");
                oList.Update();
                oWeb.AllowUnsafeUpdates = false;
                oWeb.Update();

                // Create instance of this list on web.
                AddTagsListInstance(oWeb, oList, InUse);
            }
            return oList;
        }

        /// <summary>
        /// Return all tags lists for current SPSite.
        /// </summary>
        /// <param name="site"></param>
        /// <returns></returns>
        public ArrayList SiteCollectionTagLists(SPSite site)
        {
            ArrayList arr = new ArrayList();

            // Select root web for this site.
            SPWeb web = site.RootWeb;

            // Select tags list for this web.
            SPList list = web.Lists[TaggingResources.TagListsList];

            // Iterate through all the items on current tags list.
            foreach (SPListItem item in list.Items)
            {
                // Out to the arraylist name of the tags list.
                arr.Add(item.Title);
            }

            return arr;
        }

        /// <summary>
        /// Return tags list with specified name.
        /// </summary>
        /// <param name="site"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static SPList GetTagsListByName(SPSite site, string name)
        {
            SPList tagsList = null;
            SPWeb currentWeb = site.RootWeb;
            SPWeb listWeb = site.RootWeb;

            // Select tags list for this web.
            SPList TagLists = currentWeb.Lists[TaggingResources.TagListsList];

            // A fresh Helper is needed because GetListByID keeps its result in the instance field
            // resultWeb.
            Helper helper = new Helper();
           

            // Iterate through all the items on current tags list.
            foreach (SPListItem item in TagLists.Items)
            {
                // If we found needed tags list.
                if (item.Title == name)
                {
                    // Get the web id where this tags list appears.
                    string webID= item[TaggingResources.TagsListWeb].ToString();

                    // Check if we use tags list which appears on the current web.
                    if (listWeb.ID.ToString() == webID)
                        tagsList = listWeb.Lists[name];
                    else
                    {
                        // Searches the subweb tree below the root web by ID. If the web is not
                        // found, the result is null and the next line throws.
                        listWeb = helper.GetListByID(currentWeb, webID);
                        tagsList = listWeb.Lists[name];
                    }
                }
            }
            return tagsList;
        }

        /// <summary>
        /// Return tags list that appear to specified web.
        /// </summary>
        /// <param name="web"></param>
        /// <returns></returns>
        public ArrayList SiteTagLists(SPWeb web)
        {
            ArrayList arr = new ArrayList();

            // Select Tags lists list for this web.
            SPList list = web.Site.RootWeb.Lists[TaggingResources.TagListsList];

            // Iterate through all the items on current Tags lists list.
            foreach (SPListItem item in list.Items)
            {
                // Try to get web id tags list items belong to it.
                if (item[TaggingResources.TagsListWeb].ToString() == web.ID.ToString())
                    arr.Add(item.Title);
            }
            return arr;
        }

        /// <summary>
        /// Locate SPListItem with specified title.
        /// </summary>
        /// <param name="list"></param>
        /// <param name="title"></param>
        /// <returns></returns>
        public static SPListItem GetItemByTitle(SPList list, string title)
        {
            SPListItem item = null;

            // Check all items of provided list.
            foreach (SPListItem temp in list.Items)
            {
                // If we found needed item.
                if (title == temp.Title)
                    item = temp;
            }

            return item;
        }

        /// <summary>
        /// Return value of specified setting.
        /// </summary>
        /// <param name="option"></param>
        /// <returns></returns>
        public static string GetSettingsValue(string option)
        {
            string value;
            SPWeb web = SPContext.Current.Site.RootWeb;
            SPList settingsList = web.Lists[TaggingResources.TaggingSettingsList];
            // Settings live in the first item of the settings list. An empty list throws here. A
            // missing value returns an empty string rather than null.
            SPListItem item = settingsList.Items[0];

            if (item[option] != null)
                value = item[option].ToString();
            else
                value = "";

            return value;
        }

        /// <summary>
        /// Return value of specified setting.
        /// </summary>
        /// <param name="option"></param>
        /// <param name="web"></param>
        /// <returns></returns>
        public static string GetSettingsValueNoContext(string option, SPWeb web)
        {
            string value;
            // Same as GetSettingsValue, but works from a given web for callers with no SPContext,
            // such as event receivers.
            SPList settingsList = web.Site.RootWeb.Lists[TaggingResources.TaggingSettingsList];
            SPListItem item = settingsList.Items[0];

            if (item[option] != null)
                value = item[option].ToString();
            else
                value = "";

            return value;
        }

        /// <summary>
        /// Return SPWeb with specified ID.
        /// </summary>
        /// <param name="web"></param>
        /// <param name="webID"></param>
        /// <returns></returns>
        public SPWeb GetListByID(SPWeb web, string webID)
        {
            // Depth-first search over child webs. The result stays in resultWeb, so a match found
            // in a recursive call still comes back through the outer return even though that loop
            // keeps going.
            foreach (SPWeb subweb in web.Webs)
            {
                if (subweb.ID.ToString() == webID)
                {
                    resultWeb = subweb;
                    break;
                }
                else
                {
                    GetListByID(subweb, webID);
                }
                // The matching web is kept open for the caller. Every other subweb visited here is
                // disposed.
                subweb.Dispose();
            }

            return resultWeb;
        }

        /// <summary>
        /// Add or edit Tags to SPListItem.
        /// </summary>
        /// <param name="tags"></param>
        /// <param name="tagsList"></param>
        /// <param name="delimiter"></param>
        /// <param name="mode"></param>
        /// <param name="tagsOld"></param>
        public static void AddEditTagInstance(string tags, SPList tagsList, string delimiter, SPControlMode mode, string tagsOld)
        {
            // Char to split tags list.
            char splitter = Convert.ToChar(delimiter);

            // Split tags list to array of strings.
            string[] field = tags.Split(splitter);

            

            foreach (string name in field)
            {
                if (name != "")
                {
                    // Serach tag in tags list.
                    SPListItem item = GetItemByTitle(tagsList, removeIllegalChars(name));

                    string tagsCount = "0";

                    // Membership compares trimmed split tokens of the old tags, so only a tag that
                    // was already present is not incremented.
                    if (!ContainsTag(tagsOld, splitter, removeIllegalChars(name)))
                    {
                        if (item != null)
                        {
                            if (item[TaggingResources.TagsCounter] != null)
                                tagsCount = item[TaggingResources.TagsCounter].ToString();

                            // Add 1 to TagsCounter field.
                            Int32 count = Convert.ToInt32(tagsCount) + 1;
                            item[TaggingResources.TagsCounter] = count.ToString();
                            item.Update();
                        }
                        else
                        {
                            // Add new tag instance to list.
                            SPListItem newTag = tagsList.Items.Add();
                            newTag[TaggingResources.TagName] = removeIllegalChars(name);
                            newTag[TaggingResources.TagsCounter] = "1";
                            newTag.Update();
                        }
                    }
                }
            }
            string[] fieldOld = tagsOld.Split(splitter);

            

            foreach (string name in fieldOld)
            {
                if (name != "")
                {
                    SPListItem item = GetItemByTitle(tagsList, removeIllegalChars(name));

                    string tagsCount = "0";

                    // Same token test in reverse. Only a tag that remains keeps its count.
                    if (!ContainsTag(tags, splitter, removeIllegalChars(name)))
                    {
                        if (item != null)
                        {
                            if (item[TaggingResources.TagsCounter] != null)
                                tagsCount = item[TaggingResources.TagsCounter].ToString();

                            // Counter compared as text, so "1" deletes the tag item, and any other
                            // value is parsed and decremented. A non-numeric counter throws in
                            // Convert.ToInt32.
                            if (tagsCount == "1")
                                item.Delete();
                            else
                            {
                                // Subtract 1 from TagsCounter field.
                                Int32 count = Convert.ToInt32(tagsCount) - 1;
                                item[TaggingResources.TagsCounter] = count.ToString();
                                item.Update();
                            }
                        }
                        else
                        {
                            //Add new tag instance to list.
                            SPListItem newTag = tagsList.Items.Add();
                            newTag[TaggingResources.TagName] = removeIllegalChars(name);
                            newTag[TaggingResources.TagsCounter] = "1";
                            newTag.Update();
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Trims only leading and trailing spaces, not tabs or other whitespace. An all-space
        /// string becomes empty.
        /// </summary>
        public static string removeIllegalChars(string str)
        {
            while (str.StartsWith(" "))
                {
                    str = str.Substring(1);
                }
            // Check that tags don't end with ' ' symbol
            
            while (str.EndsWith(" "))
            {
                str = str.Substring(0, str.Length - 1);
            }
            return str;
        }

        private static bool ContainsTag(string tagList, char splitter, string tag)
        {
            foreach (string t in tagList.Split(splitter))
            {
                if (removeIllegalChars(t) == tag)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Delete Tags from SPListItem.
        /// </summary>
        /// <param name="tags"></param>
        /// <param name="tagsList"></param>
        /// <param name="delimiter"></param>
        public static void DeleteTagInstance(string tags, SPList tagsList, string delimiter)
        {
            // Char to split tags list.
            char splitter = Convert.ToChar(delimiter);

            // Split tags list to array of strings.
            string[] field = tags.Split(splitter);

            foreach (string name in field)
            {
                if (name != "")
                {
                    // Serach tag in tags list.
                    SPListItem item = GetItemByTitle(tagsList, removeIllegalChars(name));

                    string tagsCount = "0";
                    if (item != null)
                    {
                        if (item[TaggingResources.TagsCounter] != null)
                            tagsCount = item[TaggingResources.TagsCounter].ToString();

                        if (tagsCount == "1")
                            item.Delete();
                        else
                        {
                            // Subtract 1 from TagsCounter field.
                            Int32 count = Convert.ToInt32(tagsCount) - 1;
                            item[TaggingResources.TagsCounter] = count.ToString();
                            item.Update();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Depth-first search of child webs for a list by URL. GetListFromUrl throws SPException
        /// when the URL is not in that web, and that is treated as "not here". Because the result
        /// is the instance field list, a hit in a recursive call survives the outer loop.
        /// </summary>
        public SPList GetListByUrl(string listUrl, SPWeb web)
        {
            foreach (SPWeb subweb in web.Webs)
            {
                try
                {
                    list = subweb.GetListFromUrl(listUrl);
                }
                catch (SPException)
                {
                    list = null;
                }
                if (list != null)
                    break;

                GetListByUrl(listUrl, subweb);
                if (list != null)
                    break;
                subweb.Dispose();
            }

            return list;
        }
    }
}
