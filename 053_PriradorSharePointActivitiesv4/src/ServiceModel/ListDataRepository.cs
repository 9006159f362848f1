using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;

using Prirador.SharePoint.Activities.v4.Helper;

namespace Prirador.SharePoint.Activities.v4.ServiceModel
{
    /// <summary>
    /// Provides access to list data
    /// </summary>
    internal class ListDataRepository
    {
        #region Fields

        /// <summary>
        /// Set only by the constructors. The SPList constructor stores its argument unchecked, so a
        /// null list fails on the first member that reads it.
        /// </summary>
        private SPList list;

        #endregion

        #region Properties

        /// <summary>
        /// Identifies if the list is document library.
        /// </summary>
        /// <value>
        /// Returns True if the list is document library.
        /// </value>
        internal bool IsLibrary
        {
            // Callers use this to tell document libraries apart from other lists.
            get { return this.list.BaseType == SPBaseType.DocumentLibrary; }
        }

        internal SPList List
        {
            get
            {
                return this.list;
            }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// ListDataRepository Constructor
        /// </summary>
        /// <param name="web">SharePoint web</param>
        /// <param name="targetList">List container argumnets</param>
        internal ListDataRepository(SPWeb web, string targetList)
        {
            Validation.NotNull(web, "web");
            
            try
            {
                // Lookup order: a GUID string selects the list by ID. Otherwise the title is tried
                // first, then the value is resolved through BuildAbsoluteURL and opened with
                // GetList.
                if (Validation.isGuid(targetList))
                {
                    list = web.Lists[new Guid(targetList)];
                }
                else
                {
                    // TryGetList returns null instead of throwing when no list has that title, so
                    // the URL fallback runs only in that case.
                    list = web.Lists.TryGetList(targetList);
                    if (list == null)
                        list = web.GetList(web.BuildAbsoluteURL(targetList));
                }
            }
            catch
            {
                // Any failure in the lookup, whatever its cause, is reported as this one not-found
                // message, and the inner exception is not kept.
                throw new Exception(string.Format("The list {0} is not found on the site {1} on the site collection with url {2}", targetList, web.Title, web.Site.Url));
            }
        }

        /// <summary>
        /// ListDataRepository Constructor
        /// </summary>
        /// <param name="list">Existing list</param>
        internal ListDataRepository(SPList list)
        {
            this.list = list;
        }
        #endregion

        /// <summary>
        /// Gets Item/s depending on CAML query
        /// </summary>
        /// <param name="caml">CAML query</param>
        /// <returns>Returns an SPListItemCollection</returns>
        internal SPListItemCollection GetItems(string caml)
        {
            // Without a folder argument the query runs against the list root folder.
            return GetItems(caml, list.RootFolder);
        }

        /// <summary>
        /// Gets Item/s from the desired folder depending on CAML query
        /// </summary>
        /// <param name="caml">CAML query</param>
        /// <param name="folderPath">Target folder</param>
        /// <returns>Returns an SPListItemCollection</returns>
        internal SPListItemCollection GetItems(string caml, string folderPath)
        {
            var folder = GetFolder(folderPath);
            return GetItems(caml, folder);
        }

        /// <summary>
        /// Gets Item/s from the desired SPFolder depending on CAML query
        /// </summary>
        /// <param name="caml">CAML query</param>
        /// <param name="folderPath">Target folder</param>
        /// <returns>Returns an SPListItemCollection</returns>
        internal SPListItemCollection GetItems(string caml, SPFolder folder)
        {
            Validation.NotNull(folder, "folder");
            Validation.FolderExists(folder);
            SPQuery qery = new SPQuery();

            // The CAML string becomes the whole view definition of the query.
            qery.ViewXml = caml;
            // Limits the results to this folder.
            qery.Folder = folder;

            return list.GetItems(qery);
        }

        /// <summary>
        /// Gets Item/s from the desired SPFolder depending on CAML query
        /// </summary>
        /// <param name="folder">Target folder</param>
        /// <returns>Returns an SPListItemCollection</returns>
        internal SPListItemCollection GetItems(SPFolder folder)
        {
            Validation.NotNull(folder, "folder");
            Validation.FolderExists(folder);
            return GetItems(folder, SPViewScope.Default);
        }

        internal SPListItemCollection GetItems(SPFolder folder, SPViewScope scope)
        {
            Validation.NotNull(folder, "folder");
            Validation.FolderExists(folder);
            var query = new SPQuery();

            // Default leaves ViewAttributes unset, so only the folder's direct files and
            // subfolders come back. Any value not listed here behaves the same way.
            switch (scope)
            {
                case SPViewScope.FilesOnly:
                    query.ViewAttributes = "Scope=\"FilesOnly\"";
                    break;
                case SPViewScope.Recursive:
                    query.ViewAttributes = "Scope=\"Recursive\"";
                    break;
                case SPViewScope.RecursiveAll:
                    query.ViewAttributes = "Scope=\"RecursiveAll\"";
                    break;
                case SPViewScope.Default:
                    break;
            }
          
            query.Folder = folder;

            return list.GetItems(query);
        }

        /// <summary>
        /// Creates a new list item in the desired target 
        /// </summary>
        /// <param name="fieldValues">Item columns</param>
        /// <param name="folderPath">Target folder</param>
        /// <returns>Returns an ID of the item created</returns>
        internal int CreateItem(IDictionary<string, string> fieldValues, string folderPath, bool triggerEvent)
        {
            var folder = this.GetFolder(folderPath);
            return CreateItem(fieldValues, folder, triggerEvent);
        }

        /// <summary>
        /// Creates a new list item in the desired target 
        /// </summary>
        /// <param name="fieldValues">Item columns</param>
        /// <param name="folder">Target folder</param>
        /// <returns>Returns an ID of the item created</returns>
        private int CreateItem(IDictionary<string, string> fieldValues, SPFolder folder, bool triggerEvent)
        {
            // Items are always added as file objects, never as folders. Field values are buffered
            // in FieldMapper and written once by its Update.
            SPListItem itemToAdd = list.AddItem(folder.ServerRelativeUrl, SPFileSystemObjectType.File);
            var fieldMapper = new FieldMapper(itemToAdd);
            foreach (var fieldVal in fieldValues)
            {
                fieldMapper[fieldVal.Key] = fieldVal.Value;
            }

            fieldMapper.Update(triggerEvent, WFStartOptions.Create);

            // The ID is read after Update, once the item has been saved.
            return fieldMapper.ListItem.ID;
        }

        /// <summary>
        /// Returns the target SPFolder
        /// </summary>
        /// <param name="folderPath">Target folder</param>
        /// <returns>Returns an Folder object </returns>
        private SPFolder GetFolder(string folderPath)
        {
            // A null or empty path means the root folder. Any other path must resolve to an
            // existing folder, or an exception is thrown.
            var folder = list.RootFolder;

            if (!String.IsNullOrEmpty(folderPath))
            {
                if (Validation.isAbsoluteURL(folderPath))
                {
                    folder = list.ParentWeb.GetFolder(folderPath);
                }
                else
                {
                    // A relative path is tried against the web first, then as a list-relative path
                    // through BuildSiteRelativeURL.
                    folder = list.ParentWeb.GetFolder(list.ParentWeb.BuildAbsoluteURL(folderPath));
                    if (!folder.Exists)
                    {
                        folder = list.ParentWeb.GetFolder(list.ParentWeb.BuildAbsoluteURL(list.BuildSiteRelativeURL(folderPath)));
                    }
                }
                if (!folder.Exists)
                    throw new Exception(String.Format("The folder \"{0}\" is not found on the site \"{1}\" on the site collection with url \"{2}\"", folderPath, list.ParentWeb.Title, list.ParentWeb.Site.Url));
            }
            return folder;
        }

        /// <summary>
        /// Updates the list item with the provided columns
        /// </summary>
        /// <param name="itemID">Item ID</param>
        /// <param name="fieldValues">Item columns</param>
        internal void UpdateItem(int itemID, IDictionary<string, string> fieldValues)
        {
            // Same as the three-argument overload with triggerEvent set to false.
            this.UpdateItem(itemID, fieldValues, false);
        }

        /// <summary>
        /// Updates the list item with the provided columns
        /// </summary>
        /// <param name="itemID">Item ID</param>
        /// <param name="fieldValues">Item columns</param>
        internal void UpdateItem(int itemID, IDictionary<string, string> fieldValues, bool triggerEvent)
        {
            // GetItemById throws when no item has this ID, so nothing is written for a missing
            // item.
            SPListItem itemToUpdate = list.GetItemById(itemID);

            FieldMapper fieldMapper = new FieldMapper(itemToUpdate);

            foreach (var fieldVal in fieldValues)
            {
                fieldMapper[fieldVal.Key] = fieldVal.Value;
            }

            fieldMapper.Update(triggerEvent, WFStartOptions.Change);
        }

        /// <summary>
        /// Creates a new folder based on the url provided.
        /// </summary>
        /// <param name="folderPath">Folder url</param>
        /// <returns>Returns the created folder</returns>
        internal SPFolder AddFolder(string folderPath)
        {
            Validation.NotNullOrEmpty(folderPath, "folderPath");

            // Strips the list root from the path so that only the folder names below it remain.
            if (Validation.isAbsoluteURL(folderPath))
            {
                folderPath = folderPath.Replace(list.ParentWeb.BuildAbsoluteURL(list.RootFolder.Url), String.Empty);
            }
            else
            {
                // Adds a leading slash so the path can match ServerRelativeUrl, which begins with
                // one. Example: with root Url "Docs", "Docs/A/B" becomes "/Docs/A/B", then
                // "//A/B", which splits into A and B.
                folderPath = folderPath.StartsWith("/") ? folderPath : "/" + folderPath;

                if (folderPath.Contains(list.RootFolder.ServerRelativeUrl))
                    folderPath = folderPath.Replace(list.RootFolder.ServerRelativeUrl, String.Empty);
                else if (folderPath.Contains(list.RootFolder.Url))
                    folderPath = folderPath.Replace(list.RootFolder.Url, String.Empty);
            }

            // Empty entries are dropped, so leading, trailing or doubled slashes produce no empty
            // folder names.
            string[] folderColl = folderPath.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            var curFolder = list.RootFolder;

            // Walks one segment at a time, so each parent level exists before its child is added.
            for (int i = 0; i < folderColl.Length; ++i)
            {
                var curItem = folderColl[i];
                var newFolderURL = curFolder.Url + "/" + curItem;

                var folder = list.ParentWeb.GetFolder(list.ParentWeb.BuildAbsoluteURL(newFolderURL));

                if (!folder.Exists)
                {
                    // Libraries create folders through SubFolders. Other lists need a folder-type
                    // list item whose Title is the folder name.
                    if (IsLibrary)
                    {
                        curFolder.SubFolders.Add(curItem);
                    }
                    else
                    {
                        SPListItem newFolder = list.AddItem(curFolder.ServerRelativeUrl, SPFileSystemObjectType.Folder);
                        newFolder["Title"] = curItem;
                        newFolder.Update();
                    }

                    folder = list.ParentWeb.GetFolder(list.ParentWeb.BuildAbsoluteURL(newFolderURL));
                }

                curFolder = folder;
            }

            // If no segments remain after stripping, the root folder is returned and nothing is
            // created.
            return curFolder;
        }

        /// <summary>
        /// Removes the desired folder 
        /// </summary>
        /// <param name="folderPath">Target folder path</param>
        internal void RemoveFolder(string folderPath)
        {
            Validation.NotNullOrEmpty(folderPath, "folderPath");

            // GetFolder throws when the folder cannot be found.
            var folder = GetFolder(folderPath);

            RemoveFolder(folder);
        }

        /// <summary>
        /// Removes the desired folder 
        /// </summary>
        /// <param name="folder">Target folder object</param>
        internal void RemoveFolder(SPFolder folder)
        {
            Validation.FolderExists(folder);
            // Recycle moves the folder and its contents to the recycle bin instead of deleting
            // them permanently.
            folder.Recycle();
        }

        /// <summary>
        /// Removes the desired folder content 
        /// </summary>
        /// <param name="folder">Target folder object</param>
        internal void RemoveFolderContent(SPFolder folder)
        {
            Validation.FolderExists(folder);
            SPListItemCollection itemColl = GetItems(folder);
            // Items are copied out first because recycling during the enumeration would change the
            // collection under the enumerator. Only direct children are listed; recycling a
            // subfolder takes its contents with it.
            var itemList = new List<SPListItem>();

            foreach (SPListItem item in itemColl)
            {
                itemList.Add(item);
            }

            foreach (var item in itemList)
            {
                item.Recycle();
            }
        }

        /// <summary>
        /// Returns a list attachments collection
        /// </summary>
        /// <param name="itemID">Item id</param>
        /// <returns></returns>
        internal SPAttachmentCollection GetItemAttachments(int itemID)
        {
            Validation.NotLessZero(itemID, "itemID");

            SPAttachmentCollection attColl = null;

            // Lookup failures, such as a missing item, are traced and swallowed, so the caller
            // receives null and must check for it.
            try
            {
                attColl = list.GetItemById(itemID).Attachments;
            }
            catch (Exception ex)
            {
                TraceProvider.WriteTrace(String.Format("Tried to get the item attachments: {0}", itemID));
                TraceProvider.WriteTrace(ex.ToString());
            }

            return attColl;
        }

        /// <summary>
        /// Returns item from the default root folder
        /// </summary>
        /// <param name="itemID">Item iD</param>
        /// <returns>List item</returns>
        internal SPListItem GetItem(int itemID)
        {
            // No wrapper here: a missing ID throws, unlike GetItemAttachments.
            return list.GetItemById(itemID);
        }

        /// <summary>
        /// Returns the desired list absolute URL
        /// </summary>
        /// <returns></returns>
        internal string GetRootFolderURL()
        {
            // Joins the web URL and the list root folder URL. A web at /sites/a with root
            // Lists/Tasks gives the web URL plus "/Lists/Tasks".
            return String.Format("{0}/{1}", list.ParentWeb.Url, list.RootFolder.Url);
        }

        /// <summary>
        /// Hangs up the target attachment to a sp list item
        /// </summary>
        /// <param name="item">Target sp list item</param>
        /// <param name="filePath">Target sp file</param>
        internal void UploadAttachments(SPListItem item, string fileURL)
        {
            Validation.NotNull(item, "item");
            Validation.NotNullOrEmpty(fileURL, "AttachmentURL");

            // The URL must be absolute, because SPSite opens the site collection that contains it.
            // Site and web are disposed at the end of this block, so the file is read inside it.
            using (var site = new SPSite(fileURL))
            using (var web = site.OpenWeb())
            {
                SPFile file = web.GetFile(fileURL);
                Validation.FileExists(file);
                UploadAttachments(item, file);
            }
        }

        /// <summary>
        /// Hangs up the target attachment to a sp list item
        /// </summary>
        /// <param name="item">Target sp list item</param>
        /// <param name="filePath">Target sp file</param>
        internal void UploadAttachments(SPListItem item, SPFile file)
        {
            Validation.NotNull(item, "item");
            Validation.FileExists(file);
            // The attachment takes the source file's name, and OpenBinary reads the whole file
            // into memory.
            item.Attachments.Add(file.Name, file.OpenBinary());
            // The added attachment is stored only when the item is updated.
            item.Update();
        }
    }
}
