/*
 * Holds the small callback methods and captured state behind the kanban command handler's queries
 * and SharePoint updates. DelegateCache keeps stateless selectors and predicates in static
 * delegate fields that are filled on first use through a single shared instance. BoardState
 * carries the handler and per-request values, so its callbacks can build JSON results, save
 * per-user settings and edit parent-lookup data. CommandContext carries uploaded files, export
 * settings and other request data for its callbacks, which add or delete attachments, upload files
 * into a library, set item order, collect event receiver details and bundle recent diagnostic log
 * lines into a downloadable file. Callbacks return results by writing into fields such as
 * ResultJson, ExportResult and CreatedFileIds rather than through return values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Prirador.KanbanTaskManager.Configuration;
using Prirador.KanbanTaskManager.Configuration.v3;
using Prirador.KanbanTaskManager.Entities;
using Prirador.KanbanTaskManager.Helpers;
using Prirador.KanbanTaskManager.Model;
using Prirador.KanbanTaskManager.Model.Dto;
using FilterDefinition = Prirador.KanbanTaskManager.Configuration.v3.FilterDefinition;

internal partial class KanbanCommandHandler : ApiHandlerBase
{
    private sealed partial class FieldKeyHolder
    {
        internal bool MatchesInternalName(FieldData field)
        {
            // The string comparison is ordinal and case-sensitive, so "Status" does not match
            // "status".
            return field.internalName == FieldName;
        }
    }

    /// <summary>
    /// Stateless callbacks, each paired with a static delegate field. Callers fill a field on first
    /// use with the pattern field ?? (field = Instance.Method), so later calls reuse the same
    /// delegate instance.
    /// </summary>
    [Serializable]
    private sealed class DelegateCache
    {
        public static Func<SPListItemVersion, DateTime> VersionCreatedSelector;
        public static Func<string, bool> PrefixedNamePredicate;
        public static Func<HistoryItem, DateTime> HistoryDateSelector;
        public static Func<SPField, string> FieldDisplaySelector;
        public static Func<SPField, string> FieldRefSelector;
        public static Func<SPListItem, object> ItemOrderSelector;
        public static Func<Column, IEnumerable<Item>> ColumnItemsSelector;
        public static Func<Row, IEnumerable<Item>> RowItemsSelector;
        public static Func<FilterDefinition, bool> SystemFilterPredicate;
        public static Func<Item, bool> CompletedItemPredicate;
        public static BoardExtensions.WebListItemHandler LookupKeySelector;
        public static Func<FileInfo, bool> LogFilePredicate;
        public static Func<FileInfo, DateTime> FileWriteTimeSelector;
        public static Func<SPWeb, Tuple<Guid, string, string>> WebInfoSelector;
        public static Func<SPList, bool> DocumentLibraryPredicate;
        public static Func<SPListItem, bool> AspxItemPredicate;
        public static Func<SPList, IEnumerable<SPListItem>> ListItemsSelector;
        public static Func<SPListItem, bool> PresentItemPredicate;
        public static Func<WebPart, bool> KanbanWebPartPredicate;
        public static Func<PageRecord, IEnumerable<PageRecord>> WebPartPagesSelector;
        public static Func<WebRecord, string> WebNameSelector;
        public static Func<ActionData, IEnumerable<ActionField>> ActionFieldsSelector;
        public static BoardExtensions.WebListHandler FieldTypeHelper;
        public static Func<SPField, string> FieldInternalNameSelector;
        public static Func<object, FieldJsonData> FieldJsonParser;
        public static Func<FieldJsonData, bool> JsonCorrectPredicate;
        public static Func<string, string> ChoiceWrapper;
        public static Func<FieldData, string> FieldDataRefSelector;
        public static Func<FieldData, string> FieldDataNameSelector;
        public static Func<SPFieldUserValue, bool> UserValuePredicate;
        public static Func<SPFieldUserValue, SPUser> UserValueSelector;
        public static Func<SPUser, string> UserLoginSelector;
        public static Func<SPFieldLookupValue, int> LookupIdSelector;
        public static Func<UserData, string> UserFullLoginSelector;
        public static Func<UserData, string> UserFullLoginRefSelector;
        /// <summary>
        /// The only instance the delegate fields are bound to; its methods read no instance state.
        /// </summary>
        public static readonly DelegateCache Instance = new DelegateCache();

        internal DateTime GetVersionCreated(SPListItemVersion version)
        {
            return version.Created;
        }

        internal bool IsPrefixedName(string name)
        {
            // True when the prefix starts the name or begins at exactly index 14; any other
            // position, or no match (-1), gives false.
            return name.IndexOf(BoardExtensions.LogoPrefix) == 14 || name.IndexOf(BoardExtensions.LogoPrefix) == 0;
        }

        internal DateTime GetHistoryCreatedDate(HistoryItem historyItem)
        {
            return historyItem.CreatedDate;
        }

        internal string GetInternalName(SPField field)
        {
            return field.InternalName;
        }

        internal string GetFieldRef(SPField field)
        {
            // Builds the CAML field reference for the field's internal name, for use in query view
            // fields or ordering.
            return CAML.FieldRef(field.InternalName);
        }

        internal object GetItemOrder(SPListItem item)
        {
            // Reads the same "Order" field that CommandContext.SetItemOrder writes.
            return item["Order"];
        }

        internal IEnumerable<Item> GetRowItems(Row row)
        {
            // Flattens every column of the row into a single sequence of items, caching the column
            // selector on first use.
            return row.columns.SelectMany(ColumnItemsSelector ?? (ColumnItemsSelector = Instance.GetColumnItems));
        }

        internal IEnumerable<Item> GetColumnItems(Column column)
        {
            return column.items;
        }

        internal bool IsSystemFilter(FilterDefinition filter)
        {
            return filter.isSystem;
        }

        internal bool IsCompletedItem(Item item)
        {
            return item.isComplited;
        }

        internal void DeleteListItem(SPWeb web, SPList list, SPListItem item)
        {
            // When the site's recycle bin is on, the item is recycled so it can be restored;
            // otherwise it is deleted permanently.
            if (web.RecycleBinEnabled)
            {
                item.Recycle();
                return;
            }
            item.Delete();
        }

        internal bool IsLogFile(FileInfo file)
        {
            return file.Extension == ".log";
        }

        internal DateTime GetFileWriteTime(FileInfo file)
        {
            return file.LastWriteTime;
        }

        internal Tuple<Guid, string, string> GetWebInfo(SPWeb web)
        {
            return new Tuple<Guid, string, string>(web.ID, web.Title, web.ServerRelativeUrl);
        }

        internal bool IsDocumentLibrary(SPList list)
        {
            return list.BaseType == SPBaseType.DocumentLibrary;
        }

        internal IEnumerable<SPListItem> GetListItems(SPList list)
        {
            try
            {
                // ToList forces the enumeration inside the try, so failures while reading the
                // items are caught here rather than later in the caller.
                return list.Items.Cast<SPListItem>().Where(AspxItemPredicate ?? (AspxItemPredicate = Instance.IsAspxPage)).ToList();
            }
            catch (Exception)
            {
                // On any failure this yields a one-element list holding null instead of an empty
                // list, so consumers must handle a null entry.
                return new List<SPListItem> { null };
            }
        }

        internal bool IsAspxPage(SPListItem item)
        {
            // The check is case-sensitive, so a name ending in ".ASPX" is not treated as a page.
            return item.Name.EndsWith(".aspx");
        }

        internal bool IsItemPresent(SPListItem item)
        {
            return item != null;
        }

        internal bool IsKanbanWebPart(WebPart webPart)
        {
            // Matches on the runtime type's full name instead of the type itself, so derived or
            // differently named web part types do not match.
            return webPart.GetType().ToString() == "Prirador.KanbanTaskManager.KanbanWebPart";
        }

        internal IEnumerable<PageRecord> GetWebPartPages(PageRecord page)
        {
            // The selector captures the page, so every web part record on it is projected through
            // SelectPage and gives one PageRecord per web part.
            PageRecordSelector selector = new PageRecordSelector();
            selector.Page = page;
            return selector.Page.Webparts.Select(new Func<WebPartRecord, PageRecord>(selector.SelectPage));
        }

        internal string GetWebName(WebRecord web)
        {
            return web.WebName;
        }

        internal IEnumerable<ActionField> GetActionFields(ActionData action)
        {
            return action.Fields;
        }

        internal void EnableVersioning(SPWeb web, SPList list)
        {
            // Update must follow, or the versioning change is not saved to the list.
            list.EnableVersioning = true;
            list.Update();
        }

        internal string GetFieldInternalName(SPField field)
        {
            return field.InternalName;
        }

        internal FieldJsonData ParseFieldJson(object value)
        {
            return new FieldJsonData(value);
        }

        internal bool IsCorrectFieldJson(FieldJsonData fieldJson)
        {
            return fieldJson.isCorrect;
        }

        internal string WrapChoice(string choice)
        {
            // Produces a CAML choice element, for example "High" becomes "<CHOICE>High</CHOICE>".
            return "<CHOICE>" + choice + "</CHOICE>";
        }

        internal string GetFieldDataRef(FieldData field)
        {
            return CAML.FieldRef(field.internalName);
        }

        internal string GetFieldDataName(FieldData field)
        {
            return field.internalName;
        }

        internal bool HasUserValue(SPFieldUserValue userValue)
        {
            // Both the value and its resolved User must exist; GetUserValue relies on this check
            // because it dereferences User directly.
            return userValue != null && userValue.User != null;
        }

        internal SPUser GetUserValue(SPFieldUserValue userValue)
        {
            return userValue.User;
        }

        internal string GetUserLogin(SPUser user)
        {
            return user.LoginName;
        }

        internal int GetLookupId(SPFieldLookupValue lookupValue)
        {
            return lookupValue.LookupId;
        }

        internal string GetUserFullLogin(UserData user)
        {
            return user.fullLogin;
        }

        internal string GetUserFullLoginRef(UserData user)
        {
            return user.fullLogin;
        }
    }

    /// <summary>
    /// Per-request state captured by the callbacks below; Owner gives access to the handler's
    /// configuration, parameters and site identity.
    /// </summary>
    private sealed class BoardState
    {
        public KanbanCommandHandler Owner;
        public SwimlaneProvider SwimlaneSource;
        public SwimlaneCollection Swimlanes;
        public string ResultJson;
        public bool HasSubtaskFlag;
        public string SettingValue;
        public Func<SPField, bool> SwimlaneFieldPredicate;
        public Func<string, bool> NamePredicate;

        internal string GetFieldValueText(string name)
        {
            // Formats a request parameter for display, for example name "id" with value 7 gives
            // "id: '7'".
            return name + ": '" + Owner.GetParameter(name) + "'";
        }

        internal bool IsSwimlaneCandidate(SPField field)
        {
            // Accepts lookup, user and workflow status fields, leaving out the field already set
            // as the swimlane field; the null checks let this work when no swimlane is configured.
            return (Owner.Config.Swimlanes == null || Owner.Config.Swimlanes.Field == null || field.InternalName != Owner.Config.Swimlanes.Field.InternalName) && (field.Type == SPFieldType.Lookup || field.Type == SPFieldType.User || field.Type == SPFieldType.WorkflowStatus);
        }

        internal bool IsNotParentLookup(string name)
        {
            return name != Owner.Config.Parentlookup;
        }

        internal object GetPrimarySortValue(SPListItem item)
        {
            // Indexes the item by the first configured sort field name.
            return item[Owner.Config.SortFieldNames.FirstOrDefault()];
        }

        internal object GetSecondarySortValue(SPListItem item)
        {
            return item[Owner.Config.SortFieldNames.FirstOrDefault()];
        }

        internal void SaveTitlesJson(SPWeb web, SPList list)
        {
            var fields = list.Fields;
            // Each entry is "internalName#;Title", for example column field "Status" titled
            // "State" gives "Status#;State". Missing fields yield null, and Distinct merges
            // duplicates, so several missing fields leave one null entry.
            ResultJson = SerializeHelper.JSSerialize(new KanbanSubTasksHeader()
            {
                Titles = (new[] {
                    fields.ContainsField(Owner.Config.ColumnFieldName) ? Owner.Config.ColumnFieldName + "#;" + FieldHelper.GetField(fields, Owner.Config.ColumnFieldName).Title : null,
                    !string.IsNullOrWhiteSpace(Owner.Config.OverdueDefinition.FieldName) && fields.ContainsField(Owner.Config.OverdueDefinition.FieldName) ? Owner.Config.OverdueDefinition.FieldName + "#;" + FieldHelper.GetField(fields, Owner.Config.OverdueDefinition.FieldName).Title : null,
                    "ID#;ID",
                    fields.ContainsField(Owner.Config.DisplayTitleFieldName[0] ?? "") ? Owner.Config.DisplayTitleFieldName[0] + "#;" + FieldHelper.GetField(fields, Owner.Config.DisplayTitleFieldName[0]).Title : null,
                    fields.ContainsField(Owner.Config.DisplayTitleFieldName[1] ?? "") ? Owner.Config.DisplayTitleFieldName[1] + "#;" + FieldHelper.GetField(fields, Owner.Config.DisplayTitleFieldName[1]).Title : null,
                    fields.ContainsField(Owner.Config.DisplayTitleFieldName[2] ?? "") ? Owner.Config.DisplayTitleFieldName[2] + "#;" + FieldHelper.GetField(fields, Owner.Config.DisplayTitleFieldName[2]).Title : null }).Distinct().ToList()
            });
        }

        internal void SaveSettingValue()
        {
            using (SPSite spSite = new SPSite(Owner.SiteId))
            {
                using (SPWeb spWeb = spSite.OpenWeb(Owner.WebId))
                {
                    // The original AllowUnsafeUpdates value is saved here and restored once the
                    // property bag has been saved.
                    bool allowUnsafeUpdates = spWeb.AllowUnsafeUpdates;
                    spWeb.AllowUnsafeUpdates = true;
                    // The key is per user (prefix plus login name), so each user keeps their own
                    // setting on the web.
                    string key = KanbanCommandHandler.SettingKeyPrefix + Owner.CurrentUser.LoginName;
                    // Existing keys are overwritten; new keys are added. Either way spWeb.Update
                    // is needed to save the property bag.
                    if (spWeb.AllProperties.ContainsKey(key))
                    {
                        spWeb.AllProperties[key] = SettingValue;
                    }
                    else
                    {
                        spWeb.AllProperties.Add(key, SettingValue);
                    }
                    spWeb.Update();
                    spWeb.AllowUnsafeUpdates = allowUnsafeUpdates;
                }
            }
        }

        internal void WriteSubtaskInfo(SPWeb web, SPList list, SPListItem item)
        {
            // A missing or null parent lookup becomes an empty string, which marks the item as not
            // a subtask.
            string text = (item[Owner.Config.Parentlookup] ?? "").ToString();
            bool flag = !string.IsNullOrWhiteSpace(text);
            ResultJson = SerializeHelper.JSSerialize(new IsSubtaskResult()
            {
                Message = (flag ? "isSubtaskMessage" : ""),
                IsSubtask = flag,
                ParentID = flag ? Convert.ToInt32(text.Split(new char[]
                {
                    ';'
                }).First<string>()) : 0
            });
        }

        internal void ClearParentLookup(SPWeb web, SPList list, SPListItem item)
        {
            // Clearing the lookup detaches the item from its parent; Update saves the change.
            item[Owner.Config.Parentlookup] = null;
            item.Update();
        }
    }

    private sealed partial class CommandContext
    {
        public TotalItem TotalCounter;
        public HttpFileCollection UploadedFiles;
        public List<int> CreatedFileIds;
        public string LogItemSuffix;
        public ResultFile ExportResult;
        public string ExportFileName;
        public DeleteAttacmentsData DeleteAttachmentsRequest;
        public double OrderValue;
        public TestMessage Message;
        public DebugData DebugInfo;
        public BoardTemplateData BoardTemplateInfo;
        public BoardConfig BoardSettings;
        public BoardTemplateData BoardTemplateSource;
        /// <summary>
        /// Lets the callbacks reach BoardState and, through it, the handler's site id.
        /// </summary>
        public BoardState Owner;

        internal void AddAttachments(SPWeb web, SPList list, SPListItem item)
        {
            bool flag = false;
            for (int i = 0; i < UploadedFiles.Count; i++)
            {
                HttpPostedFile httpPostedFile = UploadedFiles[i];
                // Empty uploads are skipped completely.
                if (httpPostedFile.ContentLength > 0)
                {
                    // Deletes any attachment with the same name so the new upload replaces it;
                    // errors such as a missing attachment are ignored.
                    try
                    {
                        string path = Path.GetFileName(httpPostedFile.FileName);
                        if (!string.IsNullOrWhiteSpace(path))
                        {
                            item.Attachments.Delete(path);
                        }
                    }
                    catch (Exception)
                    {
                    }
                    byte[] fileBytes = null;
                    using (BinaryReader binaryReader = new BinaryReader(httpPostedFile.InputStream))
                    {
                        fileBytes = binaryReader.ReadBytes(httpPostedFile.ContentLength);
                    }
                    if (fileBytes.Length != 0)
                    {
                        string fileName = Path.GetFileName(httpPostedFile.FileName);
                        item.Attachments.Add(fileName, fileBytes);
                        flag = true;
                    }
                }
            }
            // The item is only updated when at least one attachment was actually added.
            if (flag)
            {
                item.Update();
            }
        }

        internal void UploadFilesToFolder(SPWeb web, SPList list)
        {
            // The loop runs once, so only the first uploaded file is stored and it is read without
            // checking the collection's count.
            for (int i = 0; i < 1; i++)
            {
                HttpPostedFile httpPostedFile = UploadedFiles[i];
                if (httpPostedFile.ContentLength > 0)
                {
                    byte[] fileBytes = null;
                    string fileName = Path.GetFileName(httpPostedFile.FileName);
                    using (BinaryReader binaryReader = new BinaryReader(httpPostedFile.InputStream))
                    {
                        fileBytes = binaryReader.ReadBytes(httpPostedFile.ContentLength);
                    }
                    // Renames until the name is free, for example "report.docx" becomes
                    // "report_<guid>.docx", so existing files are not overwritten.
                    while (web.GetFile(list.RootFolder.Url + "/" + fileName).Exists)
                    {
                        var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(fileName);
                        var extension = Path.GetExtension(fileName);
                        fileName = fileNameWithoutExtension + "_" + Guid.NewGuid().ToString() + extension;
                    }
                    if (fileBytes.Length != 0)
                    {
                        // The false argument refuses to overwrite; the new item's ID is recorded
                        // in CreatedFileIds for the caller.
                        SPFile sPFile = list.RootFolder.Files.Add(fileName, fileBytes, false);
                        CreatedFileIds.Add(sPFile.Item.ID);
                    }
                }
            }
            // The root folder is updated whether or not a file was added.
            list.RootFolder.Update();
        }

        internal void ExportLogs()
        {
            try
            {
                using (SPSite spSite = new SPSite(Owner.Owner.SiteId))
                {
                    using (SPWeb spWeb = spSite.OpenWeb())
                    {
                        using (MemoryStream stream = new MemoryStream())
                        {
                            TextWriter textWriter = new StreamWriter(stream);
                            // Expands the %CommonProgramFiles% token in the configured log
                            // location into a real path that DirectoryInfo can open.
                            var logLocation = SPDiagnosticsService.Local.LogLocation.Replace("%CommonProgramFiles%", Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles));
                            DirectoryInfo directoryInfo = new DirectoryInfo(logLocation);

                            // Only the three most recently written .log files are read, newest
                            // first.
                            var filesList = directoryInfo.GetFiles().Where(f => f.Extension == ".log")
                                        .OrderByDescending(f => f.LastWriteTime).Take(3);
                            int num = 0;
                            foreach (var fileInfo in filesList)
                            {
                                // The count is checked only before each file starts, so once more
                                // than 25 category lines have been copied no further file is
                                // opened, but the current file is always read to the end.
                                if (num > 25)
                                {
                                    break;
                                }
                                textWriter.WriteLine(fileInfo.FullName);
                                // FileShare.ReadWrite allows reading logs that the logging service
                                // still has open for writing.
                                using (var fileStream = new FileStream(fileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                                {
                                    using (var streamReader = new StreamReader(fileStream))
                                    {
                                        while (!streamReader.EndOfStream)
                                        {
                                            string text = streamReader.ReadLine();
                                            // Lines tagged with the product's diagnostic category
                                            // are copied and counted; lines ending with the
                                            // request's suffix are copied but not counted.
                                            if (text.Contains("\t" + DiagnosticsWriter.CategoryName))
                                            {
                                                textWriter.WriteLine(text);
                                                num++;
                                            }
                                            else if (text.EndsWith("\t" + LogItemSuffix))
                                            {
                                                textWriter.WriteLine(text);
                                            }
                                        }
                                    }
                                }
                                // A blank line separates the output of each file.
                                textWriter.WriteLine();
                            }
                            // Flush is needed before reading the stream, or buffered text would be
                            // missing from the exported bytes.
                            textWriter.Flush();
                            stream.Position = 0L;
                            stream.ToArray();
                            ExportResult = new ResultFile
                            {
                                FileBytes = stream.ToArray(),
                                FileName = ExportFileName,
                                Length = stream.ToArray().Length
                            };
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure no bytes are returned; the exception message is carried in FileName
                // with Length 0.
                ExportResult = new ResultFile
                {
                    FileName = ex.Message,
                    Length = 0
                };
            }
        }

        internal void DeleteAttachments(SPWeb web, SPList list, SPListItem item)
        {
            // Every requested name is deleted before a single item update saves all removals.
            foreach (string name in DeleteAttachmentsRequest.names)
            {
                item.Attachments.Delete(name);
            }
            item.Update();
        }

        internal void SetItemOrder(SPWeb web, SPList list, SPListItem item)
        {
            // Stores the new position in the "Order" field read by DelegateCache.GetItemOrder,
            // then saves the item.
            item["Order"] = OrderValue;
            item.Update();
        }

        internal bool IsMatchingNotification(NotificationRule rule)
        {
            // Selects rules whose notification type equals the type of the current test message.
            return rule.NotificationType == Message.type;
        }

        internal void CollectEventReceivers(SPWeb web, SPList list)
        {
            // For each receiver, records its name and assembly, then a tab-indented URL for each
            // page with a web part linked to that receiver id, then an empty line as a separator.
            foreach (SPEventReceiverDefinition sPEventReceiverDefinition in list.EventReceivers)
            {
                DebugInfo.DataEventReceivers.Add(sPEventReceiverDefinition.Name);
                DebugInfo.DataEventReceivers.Add(sPEventReceiverDefinition.Assembly);
                foreach (WebPartInfo webPartInfo in WebPartLocator.GetWebPartInfos(web, sPEventReceiverDefinition.Id))
                {
                    DebugInfo.DataEventReceivers.Add("\t" + webPartInfo.PageURL);
                }
                DebugInfo.DataEventReceivers.Add("");
            }
        }
    }
}
