/*
 * Central constants for the Kanban task manager running on SharePoint: query-string parameter
 * names, URLs under _layouts, resource and GUID identifiers, and lists of list-field internal
 * names. The class holds no logic; its arrays are built once by the static initializer, and the
 * nested Fields class maps readable names to SharePoint internal field names.
 */
using Microsoft.SharePoint;

namespace Prirador.KanbanTaskManager
{
    public static class Constants
    {
        internal const string WebPartIdParameter = "webPartId";

        internal const string SourceParameter = "kbSource";

        /// <summary>
        /// Server-relative path, beginning with a slash, under the _layouts virtual folder.
        /// </summary>
        internal const string SettingsPageUrl = "/_layouts/Prirador.KanbanTaskManager/Pages/KanbanBoardSettings.aspx";

        internal const string LocaleResourceName = "PriradorKanbanLocale";

        /// <summary>
        /// Format string for string.Format where {0} takes a culture name, so "en-US" yields
        /// /_layouts/15/ScriptResx.ashx?name=Prirador.KanbanTaskManager&amp;culture=en-US.
        /// </summary>
        internal const string ScriptResourceUrlFormat = "/_layouts/15/ScriptResx.ashx?name=Prirador.KanbanTaskManager&culture={0}";

        /// <summary>
        /// GUIDs are kept as strings; parse them with Guid or compare case-insensitively, since
        /// this one is lowercase while KanbanListId is uppercase.
        /// </summary>
        internal const string KanbanFeatureId = "3e267b88-6ea0-4789-8037-cb6cd2bfb5fb";

        internal const string KanbanListId = "7FA0DF27-AAF2-4565-9F86-D658D96756A5";

        /// <summary>
        /// A plain text token, not a date value.
        /// </summary>
        internal const string TodayValue = "today";

        /// <summary>
        /// An SPFieldType cast from an integer rather than one of the enumeration's named members,
        /// so it compares unequal to every named field type and can act as a sentinel.
        /// </summary>
        internal const SPFieldType UnsupportedFieldType = (SPFieldType)9999;

        /// <summary>
        /// Readonly only fixes the array reference; its elements can still be changed. "Order" is
        /// also listed in ExcludedFields below.
        /// </summary>
        internal readonly static string[] ReservedFieldNames = new string[] { "Editor", "Modified", "Order", "Attachments" };

        /// <summary>
        /// Internal names of system and display-only fields. Several entries (AppAuthor, AppEditor,
        /// ComplianceAssetId, Edit) appear twice, which only matters to a caller that counts
        /// entries rather than testing membership; the field is not readonly, so the reference can
        /// be replaced at run time.
        /// </summary>
        public static string[] ExcludedFields = new string[] { "LinkTitle",
                      "LinkTitleNoMenu",
                      "Edit",
                      "AppAuthor",
                      "AppEditor",
                      "DocIcon",
                      "LinkFilenameNoMenu",
                      "LinkFilename",
                      "_UIVersionString",
                      "ContentType",
                      "SyncClientId",
                      "ContentVersion",
                      "_ComplianceTagWrittenTime",
                      "FSObjType",
                      "_ComplianceTagUserId",
                      "_ComplianceFlags",
                      "_ComplianceTag",
                      "SMLastModifiedDate",
                      "NoExecute",
                      "OriginatorId",
                      "FileDirRef",
                      "ProgId",
                      "MetaInfo",
                      "Restricted",
                      "ScopeId",
                      "SortBehavior",
                      "SMTotalFileCount",
                      "SMTotalFileStreamSize",
                      "SMTotalSize",
                      "UniqueId",
                      "FileRef",
                      "_VirusInfo",
                      "_VirusStatus",
                      "_VirusVendorID",
                      "AccessPolicy",
                      "_ModerationStatus",
                      "_ModerationComments",
                      "ComplianceAssetId",
                      "_EditMenuTableEnd",
                      "_EditMenuTableStart",
                      "_EditMenuTableStart2",
                      "PermMask",
                      "EncodedAbsUrl",
                      "BaseName",
                      "File_x0020_Type",
                      "GUID",
                      "HTML_x0020_File_x0020_Type",
                      "InstanceID",
                      "_IsCurrentVersion",
                      "_IsRecord",
                      "ItemChildCount",
                      "FolderChildCount",
                      "Created_x0020_Date",
                      "SelectTitle",
                      "WorkflowInstanceID",
                      "WorkflowVersion",
                      "ServerUrl",
                      "LinkFilename2",
                      "FileLeafRef",
                      "_Level",
                      "Last_x0020_Modified",
                      "PreviouslyAssignedTo",
                      "Order",
                      "owshiddenversion",
                      "_UIVersion",
                      "AppAuthor",
                      "AppEditor",
                      "ComplianceAssetId",
                      "Edit"
        };

        /// <summary>
        /// Also public and not readonly. MetaInfo appears both here and in ExcludedFields, so any
        /// caller that consults both lists decides which one wins.
        /// </summary>
        public static string[] RequiredFields = new string[] { "Author", "Editor", "Modified", "Created", "ID", "MetaInfo" };

        /// <summary>
        /// Separator for multi-value cells, so values A and B become "A; B"; splitting back must
        /// use the full two-character string.
        /// </summary>
        public static readonly string ImportExportMultiDelimeteer = "; ";
        /// <summary>
        /// Custom DateTime pattern: two-digit day and month and four-digit year separated by dots,
        /// then 24-hour hours, minutes, and seconds joined by a dot rather than a colon; parsing
        /// must use the same pattern.
        /// </summary>
        public static readonly string ImportExportDateTimeFormat = "dd.MM.yyyy HH:mm.ss";
        public static readonly string ImportExportItemIndex = "item_index";

        /// <summary>
        /// Internal (static) names of SharePoint fields, not display titles; in a few cases the
        /// constant's name differs from its value.
        /// </summary>
        public static class Fields
        {
            public const string EndDate = "EndDate";

            public const string EventDate = "EventDate";

            public const string ID = "ID";

            public const string Modified = "Modified";

            public const string Created = "Created";

            public const string Editor = "Editor";

            public const string Author = "Author";

            public const string RecurrenceID = "RecurrenceID";

            public const string RecurrenceData = "RecurrenceData";

            public const string fAllDayEvent = "fAllDayEvent";

            public const string MasterSeriesItemID = "MasterSeriesItemID";

            public const string EventType = "EventType";

            public const string Title = "Title";

            public const string LinkTitle = "LinkTitle";

            public const string FileLeafRef = "FileLeafRef";

            public const string FileDirRef = "FileDirRef";

            public const string LinkTitleNoMenu = "LinkTitleNoMenu";

            public const string Edit = "Edit";

            public const string Attachments = "Attachments";

            public const string AppAuthor = "AppAuthor";

            public const string AppEditor = "AppEditor";

            public const string DocIcon = "DocIcon";

            public const string LinkFilenameNoMenu = "LinkFilenameNoMenu";

            public const string LinkFilename = "LinkFilename";

            /// <summary>
            /// _x0020_ encodes a space inside a SharePoint internal name.
            /// </summary>
            public const string FileType = "File_x0020_Type";

            public const string ContentTypeId = "ContentTypeId";

            public const string ContentType = "ContentType";

            public const string EMail = "EMail";

            public const string Name = "Name";

            public const string IsSiteAdmin = "IsSiteAdmin";

            public const string UserInfoHidden = "UserInfoHidden";

            public const string SipAddress = "SipAddress";

            /// <summary>
            /// Named Version but holds the internal name _UIVersionString.
            /// </summary>
            public const string Version = "_UIVersionString";

            public const string Checkmark = "Checkmark";

            public const string ItemChildCount = "ItemChildCount";

            public const string FolderChildCount = "FolderChildCount";

            public const string RelatedItems = "RelatedItems";

            public const string SyncClientId = "SyncClientId";

            public const string ContentVersion = "ContentVersion";

            public const string ParentID = "ParentID";

            public const string MetaInfo = "MetaInfo";
        }
    }



}
