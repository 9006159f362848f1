/*
 * Copies or moves SharePoint list items, files, folders, document sets and attachments from a
 * source list or folder into a destination folder, possibly on another site. Run opens both webs
 * with elevated privileges and stores them and their lists on the Source and Destination objects,
 * which every other method reads. CopyItem then sends each requested id either down the library
 * path (CopyLibrary, CopyAttachments, CopyPlainFile) or into the recursive CopyListItem.
 * CopyListItem copies field values, version history, users and timestamps through CopyItemValues,
 * CopyFile and the GetVersionProps overloads. Each copied element adds an entry to Log, and in
 * Move mode the source is deleted only after its entry has no error.
 */
using Microsoft.Office.DocumentManagement.DocumentSets;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
using Microsoft.SharePoint.Utilities;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Prirador.SharePoint.FileCopyMove
{
    public class CopyManager
    {
        /// <summary>
        /// When false, a destination file that already exists at the target URL is reported as an
        /// error and not replaced.
        /// </summary>
        public bool Overwrite { get; set; }
        /// <summary>
        /// Only Move triggers deletion of the source after a copy without errors; any other value
        /// leaves the source in place.
        /// </summary>
        public OperationType Operation { get; set; }
        public Source Source { get; private set; }
        public Source Destination { get; private set; }
        /// <summary>
        /// Chooses the CopyItem path: true treats each id as a folder or file of the source web,
        /// false as a list item's unique id in Source.List.
        /// </summary>
        public bool IsLibraryMode { get; set; }
        public AppLog Log { get; private set; }
        public bool IsLibrary { get; private set; }

        /// <summary>
        /// Limit used by CheckPathName for both a single name and the full server-relative path,
        /// e.g. a 20-character name under a 250-character folder path gives a 271-character path
        /// and is rejected.
        /// </summary>
        const int MaxLenght = 260;

        /// <summary>
        /// Source, Destination and Log are created empty here; Run fills in their webs and lists,
        /// so the copy methods only work inside a Run call.
        /// </summary>
        public CopyManager()
        {
            Source = new Source();
            Destination = new Source();
            Log = new AppLog();
        }

        /// <summary>
        /// Sets the web application's form digest setting to the negation of state, so true turns
        /// digest validation off and false sets it to enabled; any exception is swallowed so the
        /// copy proceeds.
        /// </summary>
        private void SetFormDigestEnabled(bool state)
        {
            try
            {
                Source.Web.Site.WebApplication.FormDigestSettings.Enabled = !state;
            }
            catch { }
        }

        /// <summary>
        /// Copy/Move the given items from the source to the destination
        /// </summary>
        /// <param name="items"></param>
        public void Run(List<Guid> items)
        {
            // The log is initialised with the operation name before any item entries are added by
            // the copy methods.
            Log.Init(Operation == OperationType.Copy ? "Copy" : "Move");

            Log.sourceUrl = Source.SiteUrl;
            Log.targetUrl = Destination.SiteUrl;

            // Everything runs under elevated privileges, and the SPSite/SPWeb objects are opened
            // here and disposed by the using blocks, so Source.Web and Destination.Web must not be
            // used after Run returns.
            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                using (SPSite sourceSite = new SPSite(Source.SiteUrl))
                {
                    using (SPWeb sourceWeb = Source.Web = sourceSite.OpenWeb())
                    {
                        using (SPSite destSite = new SPSite(Destination.SiteUrl))
                        {
                            using (SPWeb destWeb = Destination.Web = destSite.OpenWeb())
                            {
                                // The current AllowUnsafeUpdates values are saved so the finally
                                // block can put back exactly what was there before.
                                bool swNeedSafeUpdates = Source.Web.AllowUnsafeUpdates;
                                bool dwNeedSafeUpdates = Destination.Web.AllowUnsafeUpdates;

                                // Form digest is switched off before the try, and the finally
                                // block switches it on again even when a copy throws.
                                SetFormDigestEnabled(true);
                                try
                                {
                                    Source.Web.AllowUnsafeUpdates = true;
                                    Destination.Web.AllowUnsafeUpdates = true;

                                    // Source.SourceId is used as a list id, while
                                    // Destination.SourceId is used as a folder id; the destination
                                    // list is then taken from that folder's parent list.
                                    Source.List = Source.Web.Lists[Source.SourceId];
                                    var destFolder = Destination.Web.GetFolder(Destination.SourceId);

                                    Destination.List = Destination.Web.Lists[destFolder.ParentListId];

                                    Log.sourceList = Source.List.Title;
                                    Log.targetList = Destination.List.Title;

                                    // Items are copied one by one into the same destination
                                    // folder; an exception that escapes CopyItem stops the
                                    // remaining items but still reaches the finally block.
                                    foreach (var item in items)
                                    {
                                        CopyItem(item, destFolder);
                                    }
                                }
                                finally
                                {
                                    SetFormDigestEnabled(false);

                                    Source.Web.AllowUnsafeUpdates = swNeedSafeUpdates;
                                    Destination.Web.AllowUnsafeUpdates = dwNeedSafeUpdates;
                                }
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Dispatches one id: in library mode a folder id goes to CopyLibrary, a file that belongs
        /// to a list item has that item's attachments copied, and any other file is copied as a
        /// plain file; otherwise the id is looked up in Source.List. Only the CopyListItem path
        /// performs the Move deletion.
        /// </summary>
        private void CopyItem(Guid uniqueId, SPFolder destFolder)
        {
            if (IsLibraryMode)
            {
                SPFolder library = Source.Web.GetFolder(uniqueId);
                if (library.Exists)
                {
                    CopyLibrary(library, destFolder);
                    return;
                }
                SPFile file = Source.Web.GetFile(uniqueId);
                if (file.Item != null)
                {
                    CopyAttachments(file.Item, destFolder);
                    return;
                }
                CopyPlainFile(file, destFolder);
            }
            else
            {
                SPListItem item = Source.List.GetItemByUniqueId(uniqueId);
                CopyListItem(item, destFolder);
            }
        }

        /// <summary>
        /// Copies one list item into destFolder and returns its log entry. Folders are created or
        /// reused and then recursed into, files go through CopyFile, and other items become new
        /// destination items. Errors are caught and stored on the entry, and a child's error marks
        /// the parent's hasErrors, which in turn blocks the parent's deletion in Move mode.
        /// </summary>
        private LogItem CopyListItem(SPListItem item, SPFolder destFolder)
        {
            LogItem li = Log.Add(item.UniqueId);
            li.id = item.ID;

            if (item.Folder != null)
            {
                try
                {
                    var set = DocumentSet.FindParentDocumentSet(item);
                    bool dsChild = false;

                    SPContentType dsContentType = null;
                    // Document set handling only applies when the item has a parent document set
                    // and both lists have content types enabled.
                    if (set != null && Source.List.ContentTypesEnabled && Destination.List.ContentTypesEnabled)
                    {
                        // проверка типов контента. 
                        var srcContentType = item.ContentType;
                        if (srcContentType != null)
                        {
                            var srcContentTypeId = srcContentType.Id;
                            // For a source content type derived from DocumentSet, each destination
                            // content type derived from DocumentSet whose parent id equals the
                            // source content type's parent id is a match.
                            if (srcContentTypeId.IsChildOf(SPBuiltInContentTypeId.DocumentSet))
                                foreach (SPContentType ct in Destination.List.ContentTypes)
                                {
                                    srcContentTypeId = ct.Id;
                                    if (srcContentTypeId.IsChildOf(SPBuiltInContentTypeId.DocumentSet))
                                    {
                                        if (srcContentType.Parent != null)
                                        {
                                            srcContentTypeId = ct.Id;
                                            var x = srcContentTypeId.Parent;
                                            srcContentTypeId = srcContentType.Id;
                                            if (x == srcContentTypeId.Parent)
                                            {
                                                dsChild = true;
                                                // the last matching document set content type is used
                                                dsContentType = ct;
                                            }
                                        }
                                    }
                                }
                        }
                    }

                    li.itemType = "folder";
                    li.name = item.Folder.Name;

                    // A null destination folder is turned into an exception so it is logged
                    // through the outer catch with the path-length hint.
                    if (destFolder == null)
                        throw new ArgumentException("The folder was not found. Please check the length of the URL path!");
                    // A subfolder with the same name already in destFolder is reused and logged as
                    // "exist" instead of being created again.
                    var folder = destFolder.SubFolders.OfType<SPFolder>().FirstOrDefault(f => f.Name == item.Folder.Name);
                    if (folder == null)
                    {
                        string folderPath = SPUtility.ConcatUrls(destFolder.ServerRelativeUrl, item.Folder.Name);
                        // Name and full path are checked against MaxLenght before anything is
                        // created; a non-empty result is the error text stored on the entry.
                        string nameLog = CheckPathName(item.Folder.Name, folderPath, true);
                        if (!string.IsNullOrEmpty(nameLog))
                        {
                            li.error = nameLog;
                        }
                        else
                        {
                            try
                            {
                                // A matching document set content type makes the destination a new
                                // document set; DocumentSet.Create returns its URL, which is
                                // resolved back to an SPFolder.
                                if (dsChild && dsContentType != null)
                                {
                                    var dsUri = new Uri(DocumentSet.Create(destFolder, item.Folder.Name, dsContentType.Id));
                                    folder = Destination.List.ParentWeb.GetFolder(dsUri.AbsoluteUri);
                                    if (folder == null) throw new ArgumentException("Target document set was not found.");
                                }
                                else
                                {
                                    folder = destFolder.SubFolders.Add(item.Folder.Name);
                                }
                                li.msg = "created";
                                // Field values and version history are copied first, then
                                // CopyTimestamps writes Created and Modified again on the folder's
                                // item without creating a new version.
                                CopyItemValues(item, folder.Item);
                                CopyTimestamps(item, folder.Item);
                            }
                            catch (Exception e)
                            {
                                li.error = e.Message;
                                li.errorDetails = e.ToString();
                            }
                        }
                    }
                    else
                    {
                        li.msg = "exist";
                    }

                    // Children are copied unless the folder was just created and that creation
                    // logged an error.
                    if (li.msg != "created" || string.IsNullOrEmpty(li.error))
                    {
                        if (item.Folder.ItemCount > 0)
                        {
                            // The query's Folder setting limits the result to the direct children
                            // of the source folder; deeper levels are reached by the recursive
                            // CopyListItem call.
                            SPQuery query = new SPQuery { Folder = item.Folder };
                            SPListItemCollection itemCol = Source.List.GetItems(query);
                            foreach (SPListItem listItem in itemCol)
                            {
                                if (folder == null)
                                {
                                    // If no folder object is held at this point, it is looked up
                                    // by URL as destFolder plus the source folder name.
                                    folder = Destination.List.ParentWeb.GetFolder(destFolder.Url + "/" + item.Folder.Name);
                                }
                                var log = CopyListItem(listItem, folder);
                                if (!string.IsNullOrEmpty(log.error) || log.hasErrors) li.hasErrors = true;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    li.error = e.Message + ": " + e.StackTrace;
                    li.errorDetails = e.ToString();
                }
            }
            else
            {
                try
                {
                    if (item.File != null)
                    {
                        li.itemType = "file";
                        li.name = item.File.Name;

                        if (destFolder == null)
                            throw new ArgumentException("The file was not found. Please check the length of the URL path!");
                        CopyFile(item, destFolder, li);
                    }
                    else
                    {
                        li.itemType = "listItem";
                        li.name = item.DisplayName;

                        // A plain list item gets a new destination item created in destFolder,
                        // which CopyItemValues then fills and saves.
                        var x = Destination.CreateItem(destFolder);
                        CopyItemValues(item, x);
                    }
                }
                catch (Exception e)
                {
                    li.error = e.Message + ": " + e.StackTrace;
                    li.errorDetails = e.ToString();
                }
            }

            // Move method
            if (Operation == OperationType.Move && string.IsNullOrEmpty(li.error) && !li.hasErrors)
            {
                if (item.File != null)
                {
                    item.File.Delete();
                }
                else if (item.Folder != null)
                {
                    item.Folder.Delete();
                }
                else
                {
                    item.Delete();
                }
            }

            // done is set in every path, including failed ones, so it marks that the item was
            // processed, not that it succeeded.
            li.done = true;
            return li;
        }

        /// <summary>
        /// Copies field values, attachments, author/editor and dates from item onto targetItem.
        /// With destination versioning, each source version is applied and saved with Update from
        /// the highest version index down to 0, so each becomes a destination version. The current
        /// values and the audit fields are then written with UpdateOverwriteVersion, which adds no
        /// further version.
        /// </summary>
        private void CopyItemValues(SPListItem item, SPListItem targetItem)
        {
            if (Destination.List.EnableVersioning)
            {
                for (int i = item.Versions.Count - 1; i > -1; i--)
                {
                    var itemVersion = item.Versions[i];
                    CopyVersionValues(itemVersion, targetItem);
                    targetItem.Update();
                }
            }

            foreach (SPField field in item.Fields)
            {
                if (field.IsValid())
                {
                    // Each source field is matched to a destination field with FindField; fields
                    // missing or failing IsValid on either side are skipped.
                    SPField tField = targetItem.FindField(field);
                    if (tField != null && tField.IsValid())
                    {
                        var value = CopyItemValues(item, field);
                        // A ContentTypeId value is not written when NoContentType returns true for
                        // it; a null value from the value helper is still assigned to the target
                        // field.
                        if (value != null && tField.InternalName == "ContentTypeId" && tField.NoContentType(value)) continue;
                        targetItem[tField.Id] = value;
                    }
                }
            }

            // Files embedded within the items
            if (Destination.List.EnableAttachments && item.Attachments.Count > 0)
            {
                foreach (string fileName in item.Attachments)
                {
                    var sourceAttFile = Source.Web.GetFile(item.Attachments.UrlPrefix + fileName);
                    targetItem.Attachments.Add(sourceAttFile.Name, sourceAttFile.GetContent());
                }
            }

            // Replacing the internal user info for field values if source and destination are on different webs.
            // It replaces internal user ids for "Created By" and "Last Modified" by user names and then simply assigns
            // these user names to targetItem["Author"] and targetItem["Editor"] accordingly.

            var sourceUser = new SPFieldUserValue(Source.Web, item[SPBuiltInFieldId.Author].ToString());
            // Both values are parsed against the source web, then LookUpUser maps them to users in
            // the destination web when the webs differ.
            var destUser = new SPFieldUserValue(Source.Web, item[SPBuiltInFieldId.Editor].ToString());

            var newSourceUser = LookUpUser(sourceUser);
            var newDestUser = LookUpUser(destUser);

            DateTime currentItemTimeCreated = (DateTime)item[SPBuiltInFieldId.Created];
            DateTime currentItemTimeModified = (DateTime)item[SPBuiltInFieldId.Modified];

            targetItem[SPBuiltInFieldId.Author] = newSourceUser;
            targetItem[SPBuiltInFieldId.Editor] = newDestUser;
            targetItem[SPBuiltInFieldId.Created] = currentItemTimeCreated;
            targetItem[SPBuiltInFieldId.Modified] = currentItemTimeModified;

            // UpdateOverwriteVersion saves the Author, Editor, Created and Modified values set
            // just above without adding a new version.
            targetItem.UpdateOverwriteVersion();
        }

        /// <summary>
        ///  It copies all possible field values applicable for SPFormContext.FormMode = SPControlMode.Display.
        /// </summary>
        /// <param name="sourceItemVersion"></param>
        /// <param name="targetItem"></param>
        private void CopyVersionValues(SPListItemVersion sourceItemVersion, SPListItem targetItem)
        {

            SPField AuthorField = targetItem.Fields[SPBuiltInFieldId.Author];
            SPField EditorField = targetItem.Fields[SPBuiltInFieldId.Editor];
            SPField CreatedField = targetItem.Fields[SPBuiltInFieldId.Created];
            SPField ModifiedField = targetItem.Fields[SPBuiltInFieldId.Modified];
            var timeZone = this.Source.Web.RegionalSettings.TimeZone;

            foreach (SPField sourceField in sourceItemVersion.Fields)
            {
                if (sourceField.IsValid())
                {
                    SPField targetField = targetItem.FindField(sourceField);
                    if (targetField != null && targetField.IsValid())
                    {
                        var value = GetFieldValue(sourceItemVersion, sourceField, timeZone);
                        if (targetField.InternalName == "ContentTypeId" && targetField.NoContentType(value)) continue;
                        targetItem[targetField.Id] = value;
                    }
                }

                // These four checks run for every source field, whether or not it passed the
                // validity check, so the audit fields are overwritten after the generic copy.
                if (sourceField.InternalName == "Author")
                {
                    var sourceUser = new SPFieldUserValue(Source.Web, sourceItemVersion["Author"].ToString());
                    targetItem[AuthorField.Id] = LookUpUser(sourceUser);
                }

                if (sourceField.InternalName == "Editor")
                {
                    var sourceUser = new SPFieldUserValue(Source.Web, sourceItemVersion["Editor"].ToString());
                    targetItem[EditorField.Id] = LookUpUser(sourceUser);
                }

                if (sourceField.InternalName == "Created")
                    targetItem[CreatedField.Id] = timeZone.UTCToLocalTime((DateTime)sourceItemVersion["Created"]);

                if (sourceField.InternalName == "Modified")
                    targetItem[ModifiedField.Id] = timeZone.UTCToLocalTime((DateTime)sourceItemVersion["Modified"]);
            }
        }

        /// <summary>
        /// Builds the property table for one version of a file, keyed by destination field internal
        /// name; CopyFile passes it to SourceFile.CopyTo. Values come from GetFieldValue, so users
        /// are already mapped and dates already converted to local time.
        /// </summary>
        private Dictionary<string, object> GetVersionProps(SPListItemVersion SourceItemVersion)
        {
            Dictionary<string, object> dic = new Dictionary<string, object>();

            var DestListFields = Destination.List.Fields;
            var authorField = DestListFields[SPBuiltInFieldId.Author];
            var editorField = DestListFields[SPBuiltInFieldId.Editor];
            var createdField = DestListFields[SPBuiltInFieldId.Created];
            var modifiedField = DestListFields[SPBuiltInFieldId.Modified];
            var timeZone = this.Source.Web.RegionalSettings.TimeZone;

            foreach (SPField srcField in SourceItemVersion.Fields)
            {
                if (srcField.IsValid())
                {
                    SPField destField = DestListFields.FindField(srcField);
                    if (destField != null && destField.IsValid())
                    {
                        var value = GetFieldValue(SourceItemVersion, srcField, timeZone);
                        var key = destField.InternalName;
                        // ContentTypeId is left out of the table when NoContentType returns true
                        // for its value.
                        if (destField.InternalName == "ContentTypeId" && destField.NoContentType(value)) continue;
                        dic[key] = value;
                    }
                }

                if (srcField.InternalName == "Author")
                {
                    var sourceUser = new SPFieldUserValue(Source.Web, SourceItemVersion[srcField.InternalName].ToString());
                    // User values are stored as strings, as produced by Convert.ToString on the
                    // mapped SPFieldUserValue.
                    dic[authorField.InternalName] = Convert.ToString(LookUpUser(sourceUser));
                }

                if (srcField.InternalName == "Editor")
                {
                    var sourceUser = new SPFieldUserValue(Source.Web, SourceItemVersion[srcField.InternalName].ToString());
                    dic[editorField.InternalName] = Convert.ToString(LookUpUser(sourceUser));
                }

                if (srcField.InternalName == "Created")
                    dic[createdField.InternalName] = timeZone.UTCToLocalTime((DateTime)SourceItemVersion[srcField.InternalName]);

                if (srcField.InternalName == "Modified")
                    dic[modifiedField.InternalName] = timeZone.UTCToLocalTime((DateTime)SourceItemVersion[srcField.InternalName]);
            }

            return dic;
        }

        /// <summary>
        /// Builds the property table from the current item when the versioned copy in CopyFile did
        /// not run or failed. A value that cannot be read is traced and stored as null. Users are
        /// mapped and stringified, taxonomy and other non-date values become strings, and date
        /// values stay DateTime.
        /// </summary>
        private Dictionary<string, object> GetVersionProps(SPListItem SourceItem)
        {
            Dictionary<string, object> dic = new Dictionary<string, object>();

            var DestListFields = Destination.List.Fields;
            var authorField = DestListFields[SPBuiltInFieldId.Author];
            var editorField = DestListFields[SPBuiltInFieldId.Editor];
            var createdField = DestListFields[SPBuiltInFieldId.Created];
            var modifiedField = DestListFields[SPBuiltInFieldId.Modified];
            var timeZone = this.Source.Web.RegionalSettings.TimeZone;

            foreach (SPField srcField in SourceItem.Fields)
            {
                if (srcField.IsValid())
                {
                    SPField destField = DestListFields.FindField(srcField);
                    object value = null;
                    try
                    {
                        value = SourceItem[srcField.InternalName];
                    }
                    catch (Exception ex)
                    {
                        TraceLogger.LogTrace("VBCM GetVersionProps: " + ex.ToString());
                    }
                    if (destField != null && destField.IsValid())
                    {
                        if (value != null)
                        {
                            // The user conversion is chosen by the destination field type, while
                            // the multi-value flag is read from the source field cast to
                            // SPFieldUser.
                            if (destField.Type == SPFieldType.User)
                            {
                                if (((SPFieldUser)srcField).AllowMultipleValues)
                                {
                                    var sourceUserCol = value as SPFieldUserValueCollection;
                                    var destUserCol = new SPFieldUserValueCollection();
                                    foreach (SPFieldUserValue user in sourceUserCol)
                                    {
                                        destUserCol.Add(LookUpUser(user));
                                    }
                                    value = Convert.ToString(destUserCol);
                                }
                                else
                                {
                                    var user = value as SPFieldUserValue;
                                    value = Convert.ToString(LookUpUser(user));
                                }
                            }
                            else if (destField.Type != SPFieldType.DateTime)
                            {
                                if (destField.IsTaxonomy())
                                {
                                    value = Convert.ToString(value);
                                }
                                else
                                {
                                    // MetaInfo text has the source web URL replaced with the
                                    // destination web URL when the site URLs differ, e.g.
                                    // ".../src/doc" becomes ".../dst/doc".
                                    if (destField.InternalName == "MetaInfo" && this.Source.SiteUrl != this.Destination.SiteUrl)
                                    {
                                        value = value.ToString().Replace(this.Source.Web.Url, this.Destination.Web.Url);
                                    }
                                    value = Convert.ToString(value);
                                }
                            }
                        }
                        var key = destField.InternalName;
                        dic[key] = value;
                    }
                }

                // Author, Editor, Created and Modified are written after the generic value, so
                // these entries always come from the explicit conversions below.
                if (srcField.InternalName == "Author")
                {
                    var sourceUser = new SPFieldUserValue(Source.Web, SourceItem[srcField.InternalName].ToString());
                    dic[authorField.InternalName] = Convert.ToString(LookUpUser(sourceUser));
                }

                if (srcField.InternalName == "Editor")
                {
                    var sourceUser = new SPFieldUserValue(Source.Web, SourceItem[srcField.InternalName].ToString());
                    dic[editorField.InternalName] = Convert.ToString(LookUpUser(sourceUser));
                }

                if (srcField.InternalName == "Created")
                    dic[createdField.InternalName] = timeZone.UTCToLocalTime((DateTime)SourceItem[srcField.InternalName]);

                if (srcField.InternalName == "Modified")
                    dic[modifiedField.InternalName] = timeZone.UTCToLocalTime((DateTime)SourceItem[srcField.InternalName]);
            }

            return dic;
        }

        /// <summary>
        /// Copies one file item and returns the new SPFile, or null when the name check or the
        /// overwrite check fails. If both lists use versioning, every source version is copied into
        /// the same path. If that fails or there are no versions, only the current file is copied.
        /// Errors are written to li rather than thrown.
        /// </summary>
        private SPFile CopyFile(SPListItem item, SPFolder destFolder, LogItem li)
        {
            string destPath = SPUtility.ConcatUrls(destFolder.Url, item.File.Name);
            string checkPath = SPUtility.ConcatUrls(destFolder.ServerRelativeUrl, item.File.Name);
            string nameLog = CheckPathName(item.File.Name, checkPath, false);
            List<Guid> recycleHistory = new List<Guid>();
            if (!string.IsNullOrEmpty(nameLog))
            {
                li.error = nameLog;
                return null;
            }
            SPFile destFile = Destination.Web.GetFile(destPath);
            // With Overwrite off, an existing file is reported and nothing is copied, so neither
            // copy path below runs.
            if (!Overwrite && destFile.Exists)
            {
                li.error = string.Format("File at \"{0}\" already exists and overwrite option is not specified!", destPath);
                return null;
            }
            SPFile r = null;

            SPUser author = LookUpUser(item.File.Author);
            SPUser editor;
            DateTime modifiedDate;
            string checkInComment;
            // Author and creation time come from the current file and are reused for every copied
            // version; only editor, modified date and check-in comment vary per version.
            DateTime created = item.File.TimeCreated;

            bool fromVersionSucceded = false;
            if (Destination.List.EnableVersioning && Source.List.EnableVersioning)
            {
                try
                {
                    if (destFile.Exists)
                    {
                        // An existing destination file is sent to the recycle bin, and its id is
                        // kept so a failure in the copy can restore it.
                        recycleHistory.Add(destFile.Recycle());
                    }

                    // Index 0 is taken from the current file and higher indexes from the file's
                    // version history by label; with 3 versions the copies are made for 2, 1, then
                    // 0, so the current content is written last.
                    for (int i = item.Versions.Count - 1; i > -1; i--)
                    {
                        SPListItemVersion itemVersion = item.Versions[i];
                        SPFile sourceFile = null;
                        if (i == 0)
                        {
                            sourceFile = item.File;
                            modifiedDate = item.File.TimeLastModified;
                            editor = LookUpUser(item.File.ModifiedBy);
                            checkInComment = item.File.CheckInComment;
                        }
                        else
                        {
                            SPFileVersion version = item.File.Versions.GetVersionFromLabel(itemVersion.VersionLabel);
                            sourceFile = version.File;
                            editor = LookUpUser(version.CreatedBy);
                            modifiedDate = version.Created;
                            checkInComment = version.CheckInComment;
                        }

                        SourceFile spf = new SourceFile(sourceFile);

                        var props = GetVersionProps(itemVersion);
                        // The overwrite argument is true here so each version can be written over
                        // the one copied before it at the same path.
                        r = spf.CopyTo(destFolder.Files, destPath, props, author, editor, created, modifiedDate, checkInComment, true);
                    }
                    // Success is only recorded when at least one version was copied; an empty
                    // version list falls through to the single copy below.
                    fromVersionSucceded = item.Versions.Count > 0;
                }
                catch (Exception e)
                {
                    if (recycleHistory.Any())
                    {
                        Destination.Web.RecycleBin.Restore(recycleHistory.ToArray());
                    }

                    li.error = e.Message;
                    li.errorDetails = e.ToString();
                }
            }

            // Single-copy path: the current file with properties from its list item, using the
            // Overwrite setting.
            if (!fromVersionSucceded)
            {
                try
                {
                    SourceFile spf = new SourceFile(item.File);
                    var props = GetVersionProps(item.File.Item);
                    modifiedDate = item.File.TimeLastModified;
                    editor = LookUpUser(item.File.ModifiedBy);
                    checkInComment = item.File.CheckInComment;
                    r = spf.CopyTo(destFolder.Files, destPath, props, author, editor, created, modifiedDate, checkInComment, Overwrite);
                }
                catch (Exception e)
                {
                    if (recycleHistory.Any())
                    {
                        Destination.Web.RecycleBin.Restore(recycleHistory.ToArray());
                    }

                    li.error = e.Message;
                    li.errorDetails = e.ToString();
                }
            }
            return r;
        }

        /// <summary>
        /// Maps a user to the destination web: the same object is returned when both webs share an
        /// id, otherwise the login name is resolved with EnsureUser in the destination web.
        /// </summary>
        private SPUser LookUpUser(SPUser user)
        {
            if (Source.Web.ID == Destination.Web.ID) return user;

            return Destination.Web.EnsureUser(user.LoginName);
        }

        /// <summary>
        /// Maps a user field value to the destination web; null stays null. A value with a user is
        /// resolved by login name, and one without a user by its lookup text. The result keeps only
        /// the id, with an empty display text.
        /// </summary>
        private SPFieldUserValue LookUpUser(SPFieldUserValue userValue)
        {
            if (Source.Web.ID == Destination.Web.ID) return userValue;

            if (userValue != null)
            {
                // if it is normal user
                if (userValue.User != null)
                {
                    var user = Destination.Web.EnsureUser(userValue.User.LoginName);
                    return new SPFieldUserValue(Destination.Web, user.ID, string.Empty);
                }
                // if it is group
                else
                {
                    var group = Destination.Web.EnsureUser(userValue.LookupValue);
                    return new SPFieldUserValue(Destination.Web, group.ID, string.Empty);
                }
            }
            return null;
        }

        /// <summary>
        /// Writes the source Created and Modified values onto targetItem and saves without a new
        /// version; used after a folder's values are copied.
        /// </summary>
        private void CopyTimestamps(SPListItem item, SPListItem targetItem)
        {
            targetItem[SPBuiltInFieldId.Created] = item[SPBuiltInFieldId.Created];
            targetItem[SPBuiltInFieldId.Modified] = item[SPBuiltInFieldId.Modified];

            targetItem.UpdateOverwriteVersion();
        }

        /// <summary>
        /// Walks the source folder recursively and copies the attachments of every non-folder item
        /// into the same destFolder, so the subfolder structure is not rebuilt at the destination.
        /// </summary>
        private void CopyLibrary(SPFolder sourceLibraryFolder, SPFolder destFolder)
        {
            var listQuery = new SPQuery() { Folder = sourceLibraryFolder };
            SPListItemCollection listItemCol = Source.List.GetItems(listQuery);
            foreach (SPListItem listItem in listItemCol)
            {
                if (listItem.Folder != null)
                {
                    CopyLibrary(listItem.Folder, destFolder);
                }
                else
                {
                    CopyAttachments(listItem, destFolder);
                }
            }
        }

        /// <summary>
        /// Copies each attachment of the item into destFolder as a separate plain file, looked up
        /// by the attachment URL prefix plus its file name.
        /// </summary>
        private void CopyAttachments(SPListItem item, SPFolder destFolder)
        {
            foreach (string fileName in item.Attachments)
            {
                SPFile file = Source.Web.GetFile(item.Attachments.UrlPrefix + fileName);
                CopyPlainFile(file, destFolder);
            }
        }

        /// <summary>
        /// Copies one file with its properties, author, editor, dates and check-in comment into
        /// destFolder, logging it as an attachment with id -1. Path-length and overwrite checks
        /// come first, and either failure only records an error on the log entry.
        /// </summary>
        private void CopyPlainFile(SPFile file, SPFolder destFolder)
        {
            LogItem li = Log.Add(file.UniqueId);
            li.id = -1;
            li.itemType = "attachment";
            li.name = file.Name;

            string fileUrl = SPUtility.ConcatUrls(destFolder.Url, file.Name);
            string checkPath = SPUtility.ConcatUrls(destFolder.ServerRelativeUrl, file.Name);
            string nameLog = CheckPathName(file.Name, checkPath, false);
            if (!string.IsNullOrEmpty(nameLog))
            {
                li.error = nameLog;
                return;
            }

            // After this check the add below passes true for overwrite, which only has effect when
            // Overwrite is set.
            if (!Overwrite && Destination.Web.GetFile(fileUrl).Exists)
            {
                li.error = string.Format("File at \"{0}\" already exists and overwrite option is not specified!", fileUrl);
                return;
            }

            SPUser author = LookUpUser(file.Author);
            SPUser editor = LookUpUser(file.ModifiedBy);
            DateTime created = file.TimeCreated;
            DateTime modified = file.TimeLastModified;

            string checkInComments = file.CheckInComment;

            Hashtable properties = file.Properties;
            var stream = file.OpenBinaryStream();

            destFolder.Files.Add(fileUrl, stream, properties, author, editor, created, modified, checkInComments, true);
        }

        /// <summary>
        /// Returns an error message when the name or the full path exceeds MaxLenght, otherwise
        /// null; the isFolder flag only changes the word used in the message.
        /// </summary>
        private string CheckPathName(string name, string path, bool isFolder)
        {
            if (name.Length > MaxLenght || path.Length > MaxLenght)
            {
                string type = isFolder ? "folder" : "file";
                return string.Format("The specified {0} name <b>\"{1}\"</b> is too long.<br/>The URL path for all files and folders must be {2} characters or less (and no more than {2} characters for any single file or folder name in the URL).", type, name, MaxLenght);
            }
            return null;
        }

        /// <summary>
        /// Reads one field of the current item and converts it for the destination: users are
        /// mapped to the destination web and MetaInfo URLs are rewritten between sites. Any
        /// exception is traced and turns into null.
        /// </summary>
        private object CopyItemValues(SPListItem sourceItem, SPField field)
        {
            try
            {
                var sourceValue = sourceItem[field.Id];

                if (sourceValue != null)
                {
                    if (field.Type == SPFieldType.User)
                    {
                        // In the multi-user branch each entry is mapped and added only when the
                        // mapping is not null.
                        if (((SPFieldUser)field).AllowMultipleValues)
                        {
                            var sourceUserCol = sourceValue as SPFieldUserValueCollection;
                            var destUserCol = new SPFieldUserValueCollection();
                            foreach (SPFieldUserValue user in sourceUserCol)
                            {
                                var test = LookUpUser(user);
                                if (test != null) destUserCol.Add(LookUpUser(test));
                            }
                            sourceValue = destUserCol;
                        }
                        else
                        {
                            // A single user is parsed from the value's text with the field's own
                            // GetFieldValue before being mapped.
                            var sourceUser = (SPFieldUserValue)field.GetFieldValue(sourceValue.ToString());
                            sourceValue = LookUpUser(sourceUser);
                        }
                    }
                    else if (field.Type == SPFieldType.DateTime)
                    {
                        System.Console.WriteLine((DateTime)sourceValue);
                    }
                    else if (field.InternalName == "MetaInfo" && this.Source.SiteUrl != this.Destination.SiteUrl)
                    {
                        sourceValue = sourceValue.ToString().Replace(this.Source.Web.Url, this.Destination.Web.Url);
                    }
                }

                return sourceValue;
            }
            catch (Exception ex)
            {
                TraceLogger.LogTrace("VBCM CopyItemValues: " + ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Same conversion as the item overload but for a version, read by internal name; date
        /// values are treated as UTC and converted to local time with the given time zone. Failures
        /// are traced and return null, which callers then store as the field's value.
        /// </summary>
        private object GetFieldValue(SPListItemVersion sourceItem, SPField field, SPTimeZone tz)
        {
            try
            {
                var sourceValue = sourceItem[field.InternalName];

                if (sourceValue != null)
                {
                    if (field.Type == SPFieldType.User)
                    {
                        if (((SPFieldUser)field).AllowMultipleValues)
                        {
                            var sourceUserCol = sourceValue as SPFieldUserValueCollection;
                            var destUserCol = new SPFieldUserValueCollection();
                            foreach (SPFieldUserValue user in sourceUserCol)
                            {

                                var test = LookUpUser(user);
                                if (test != null)
                                    destUserCol.Add(LookUpUser(test));

                            }
                            sourceValue = destUserCol;
                        }
                        else
                        {
                            var sourceUser = (SPFieldUserValue)field.GetFieldValue(sourceValue.ToString());
                            sourceValue = LookUpUser(sourceUser);
                        }
                    }
                    else if (field.Type == SPFieldType.DateTime)
                    {
                        DateTime originalValue = (DateTime)sourceValue;
                        sourceValue = tz.UTCToLocalTime((DateTime)sourceValue);
                        System.Console.WriteLine(originalValue);
                    }
                    else if (field.InternalName == "MetaInfo" && this.Source.SiteUrl != this.Destination.SiteUrl)
                    {
                        sourceValue = sourceValue.ToString().Replace(this.Source.Web.Url, this.Destination.Web.Url);
                    }
                }

                return sourceValue;
            }
            catch (Exception ex)
            {
                TraceLogger.LogTrace("VBCM CopyVersionValues: " + ex.ToString());
                return null;
            }
        }
    }
}
