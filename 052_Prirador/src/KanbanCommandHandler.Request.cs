/*
 * Serves the board's data requests: a POST body goes to ProcessCommand, and any other method runs
 * a GetCommandRunner whose Output is written back as the response. The other members read query
 * parameters (card mode, view type, dates, activity limit, excluded users) and build the search
 * and subtask filters. The activity members work together, with IsActivityVisible counting
 * accepted entries in visibleActivities. That count lives on the handler and is never reset, so it
 * spans every call on one instance. The nested classes each hold the few values one callback
 * needs, such as the view key to compare or the item to read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web;
using Microsoft.SharePoint;
using Prirador.KanbanTaskManager;
using Prirador.KanbanTaskManager.Api;
using Prirador.KanbanTaskManager.Configuration;
using Prirador.KanbanTaskManager.Configuration.v3;
using Prirador.KanbanTaskManager.Entities;
using Prirador.KanbanTaskManager.Helpers;
using Prirador.KanbanTaskManager.Model.Dto;

/// <summary>
/// The rest of the kanbandata handler: the request entry (GET commands read through GetCommandRunner, POST
/// commands change through ProcessCommand), the request's values, and the small callback holders.
/// </summary>
internal partial class KanbanCommandHandler : ApiHandlerBase
{
    internal const string SettingKeyPrefix = "PriradorKanbanSettings_";
    /// <summary>
    /// The number of activities IsActivityVisible has accepted so far; it is only ever incremented.
    /// </summary>
    private int visibleActivities;

    internal KanbanCommandHandler(HttpContext context) : base(context)
    {
    }

    protected override void ProcessRequest()
    {
        // POST requests end here, and this method writes no response for them.
        if (Method == HttpMethod.Post)
        {
            ProcessCommand(RequestBody);
            return;
        }
        // Any other method is handled as a read; siteURL is passed as given, even when it is
        // missing.
        var job = new GetCommandRunner { Owner = this, WebUrl = GetParameter("siteURL") };
        job.Run();
        WriteResponse(job.Output);
    }

    internal string SiteUrl { get { return Site.Url; } }
    internal Guid SiteId { get { return Site.ID; } }
    internal Guid WebId { get { return Web.ID; } }
    internal string WebApplicationUrl { get { return Site.WebApplication.Url.ToString(); } }
    /// <summary>
    /// A missing cardMode counts as 0; a non-numeric value throws FormatException.
    /// </summary>
    internal int CardMode { get { return int.Parse(GetParameter("cardMode") ?? "0"); } }
    /// <summary>
    /// A missing viewType means Default; the name is matched case-insensitively, and an unknown
    /// name throws ArgumentException.
    /// </summary>
    internal Prirador.KanbanTaskManager.Api.ViewType ViewType { get { return (Prirador.KanbanTaskManager.Api.ViewType)Enum.Parse(typeof(Prirador.KanbanTaskManager.Api.ViewType), GetParameter("viewType") ?? "Default", true); } }

    private void ThrowAccessDenied()
    {
        throw new UnauthorizedAccessException("User does not have permissions to the board");
    }

    private List<UserData> GetUserResults(string query)
    {
        return new SPServices(Site, Web, TraceLog, Config).FindUsers(Config, query);
    }

    /// <summary>The search box's filter: the card title contains the search text; none without text.</summary>
    private FilterDefinition GetKanbanColumnFilter(SPList list, string searchKey)
    {
        // Blank or whitespace-only text gives null, which the caller must treat as "no search
        // filter".
        if (string.IsNullOrWhiteSpace(searchKey)) return null;
        // Uses the configured display title field when the list has it, otherwise the built-in
        // Title field; Config.DisplayTitleFieldName must hold at least one entry.
        var title = FieldHelper.GetFieldOrNull(list.Fields, Config.DisplayTitleFieldName[0]) ?? list.Fields.GetFieldByInternalName("Title");
        return new FilterDefinition { Name = "Search", isSystem = true, Conditions = new List<CamlCondition> { new CamlCondition { Field = new FieldInfo(title), Operator = "Contains", Value = searchKey, Block = 1, Group = 1 } } };
    }

    /// <summary>The system filter that keeps subtasks off the board: items whose parent lookup is empty.</summary>
    private FilterDefinition GetShowSubtaskFilter()
    {
        // The single condition tests the configured parent lookup with IsNull, so only items
        // without a parent pass.
        return new FilterDefinition { Name = FilterData.showSubtasksFilterName, isSystem = true, Conditions = new List<CamlCondition> { new CamlCondition { Field = new FieldInfo { Name = Config.Parentlookup, InternalName = Config.Parentlookup, Type = "Lookup" }, Operator = "IsNull", Block = 1, Group = 1 } } };
    }

    /// <summary>The fields among names whose value differs between two versions, keyed by the field's title.</summary>
    internal Dictionary<string, string> GetChangedValues(Dictionary<string, string> before, Dictionary<string, string> after, string[] names, IEnumerable<FieldData> fields)
    {
        var changed = new Dictionary<string, string>();
        // Only fields named in names and present in after are compared, and a field missing from
        // before counts as changed. Example: names {"Status"}, before Status=Open, after
        // Status=Done gives one entry, keyed by the Status field's display name, with the value
        // Done.
        foreach (var field in fields.Where(f => names.Contains(f.internalName) && after.ContainsKey(f.internalName)))
        {
            string old;
            if (!before.TryGetValue(field.internalName, out old) || old != after[field.internalName])
                changed[field.name] = after[field.internalName];
        }
        return changed;
    }

    /// <summary>
    /// A missing startDate means no lower bound.
    /// </summary>
    internal DateTime GetStartDate() { return ParseDate(GetParameter("startDate"), DateTime.MinValue); }

    /// <summary>
    /// A missing endDate means no upper bound.
    /// </summary>
    internal DateTime GetEndDate() { return ParseDate(GetParameter("endDate"), DateTime.MaxValue); }

    private static DateTime ParseDate(string text, DateTime missing)
    {
        // Text is parsed with the invariant culture, so the server's locale plays no part;
        // unparseable text throws FormatException.
        return string.IsNullOrEmpty(text) ? missing : DateTime.Parse(text, CultureInfo.InvariantCulture);
    }

    /// <summary>How many activity entries to return at most; 0 for all.</summary>
    internal int GetVersionLimit() { return int.Parse(GetParameter("versionLimit") ?? "0"); }

    internal List<int> GetExcludedUsers()
    {
        // IDs may be separated by commas or semicolons, and empty pieces are dropped: "3;;7,"
        // gives [3, 7]. A non-numeric piece throws FormatException.
        return (GetParameter("excludedUsers") ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();
    }

    /// <summary>An activity is shown when it falls in the dates, its editor is not excluded and the limit is not reached.</summary>
    internal bool IsActivityVisible(DateTime start, DateTime end, int versionLimit, DateTime modified, List<int> excludedUsers, int editorId, Dictionary<string, string> changes)
    {
        // The date, editor and empty-change checks come before the limit, so rejected activities
        // never use up the limit.
        if (modified < start || modified > end || excludedUsers.Contains(editorId) || changes.Count == 0) return false;
        // With versionLimit 2, the third activity that would otherwise be accepted returns false;
        // 0 or less means no limit.
        if (versionLimit > 0 && visibleActivities >= versionLimit) return false;
        // Only accepted activities are counted, and since the count is never reset, a later list
        // on the same handler starts from the earlier count.
        visibleActivities++;
        return true;
    }

    internal string GetItemTitle(SPListItem item, Guid listId)
    {
        // Uses the same title rule as the search filter; listId is not used.
        var field = FieldHelper.GetFieldOrNull(item.Fields, Config.DisplayTitleFieldName[0]);
        // A null field value becomes an empty string through Convert.ToString.
        return Convert.ToString(field == null ? item.Title : item[field.InternalName]);
    }

    private sealed partial class GetCommandRunner
    {
        public KanbanCommandHandler Owner;
        public string WebUrl;
        public string ImageFormat;
        /// <summary>
        /// Read after Run and written to the response as is.
        /// </summary>
        public string Output;
    }

    private sealed partial class FieldKeyHolder
    {
        public string FieldName;
    }

    private sealed class PageRecordSelector
    {
        public PageRecord Page;

        /// <summary>
        /// Ignores the web part and always returns the preset Page.
        /// </summary>
        internal PageRecord SelectPage(WebPartRecord webPart) { return Page; }
    }

    private sealed partial class ListFieldsContext
    {
        internal bool IsFilterView(SPView view)
        {
            // Compares the view's ID in Guid.ToString's default form with the stored value for
            // this list's ID; the comparison is exact, so case and format must match.
            return view.ID.ToString() == Context.TotalCounter.filter.views[List.ID.ToString()];
        }
    }

    private sealed class TotalsViewContext
    {
        public ListFieldsContext FilterContext;
        public string DefaultViewKey;

        internal bool IsDefaultView(SPView view)
        {
            // Uses the same exact text comparison, against the configured default view stored
            // under DefaultViewKey.
            return view.ID.ToString() == FilterContext.Context.Owner.Owner.Config.DefaultView[DefaultViewKey];
        }
    }

    private sealed class ExportListContext
    {
        public SPList List;
    }

    /// <summary>A field's value as the board template stores it (see ImportBoard).</summary>
    private sealed class FieldValueReader
    {
        public ExportListContext ListContext;
        public SPListItem Item;

        internal string ReadValueAsText(FieldData field)
        {
            var value = Item[field.internalName];
            // An empty field gives null rather than text.
            if (value == null) return null;
            switch (field.type)
            {
                case SPFieldType.DateTime:
                    // Dates use the shared import/export format with the invariant culture, so the
                    // output does not depend on the server's locale.
                    return ((DateTime)value).ToString(Constants.ImportExportDateTimeFormat, CultureInfo.InvariantCulture);
                case SPFieldType.Number:
                    // Numbers use the invariant culture, so 1.5 stays "1.5" and never becomes
                    // "1,5".
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
                case SPFieldType.Lookup:
                    // Lookup values are stored as "id;#text" pairs, so even positions hold the
                    // IDs. Example: "3;#Alpha;#5;#Beta" splits into [3, Alpha, 5, Beta], and
                    // positions 0 and 2 give "3" and "5", joined by the multi-value delimiter.
                    return string.Join(Constants.ImportExportMultiDelimeteer, value.ToString().Split(new[] { ";#" }, StringSplitOptions.None).Where((v, i) => i % 2 == 0));
                case SPFieldType.User:
                    // Users are written as their login names joined by "; ".
                    return string.Join("; ", ListItemExtensions.GetUserFieldUsers(Item, field.internalName).Select(u => u.LoginName));
                default:
                    return value.ToString();
            }
        }
    }

    private sealed class AddFieldContext
    {
        public string InternalName;
        public string FieldXml;
        public SPField CreatedField;

        internal void CreateField(SPWeb web, SPList list)
        {
            // The internal-name hint makes SharePoint take the XML's Name as the internal name;
            // InternalName must equal that Name, or GetFieldByInternalName throws.
            list.Fields.AddFieldAsXml(FieldXml, true, SPAddFieldOptions.AddFieldInternalNameHint);
            CreatedField = list.Fields.GetFieldByInternalName(InternalName);
        }
    }

    /// <summary>Makes the item a subtask of the task the user typed.</summary>
    private sealed class JoinTaskContext
    {
        public CommandContext Context;
        public JoinTaskData TaskData;

        internal void AssignParent(SPWeb web, SPList list, SPListItem item)
        {
            // Points the parent lookup at the typed task's ID with empty lookup text; taskID must
            // have a value, or .Value throws InvalidOperationException.
            item[Context.Owner.Owner.Config.Parentlookup] = new SPFieldLookupValue(TaskData.taskID.Value, string.Empty);
            // Update saves the item at once, so the change stays stored even if a later step
            // fails.
            item.Update();
        }
    }
}
