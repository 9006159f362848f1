/*
 * Runs one board API request from start to finish. ProcessCommand switches on Command,
 * deserializes the raw body into the DTO that command expects, checks SharePoint web, list or item
 * rights, does the work, and writes one response string. A BoardState carries the raw body, the
 * result text and the swimlane data for the request. A CommandContext wraps that state and holds
 * each command's inputs and outputs, so callbacks can read and fill them; those callbacks run
 * through the BoardExtensions permission wrappers or under RunWithElevatedPrivileges. Every branch
 * either sets ResultJson or keeps the initial "{}", and WriteResponse sends that value once the
 * switch completes without throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Web;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Publishing;
using Microsoft.SharePoint.Taxonomy;
using Prirador.KanbanTaskManager.Configuration;
using Prirador.KanbanTaskManager.Configuration.v3;
using Prirador.KanbanTaskManager.Entities;
using Prirador.KanbanTaskManager.EventReceiver;
using Prirador.KanbanTaskManager.Helpers;
using Prirador.KanbanTaskManager.Model;
using Prirador.KanbanTaskManager.Model.Dto;
using Prirador.KanbanTaskManager.Model.Notifications;
using Prirador.KanbanTaskManager.Notifications;
using Prirador.KanbanTaskManager.Utilities;
using ViewType = Prirador.KanbanTaskManager.Api.ViewType;

internal partial class KanbanCommandHandler : ApiHandlerBase
{
    /// <summary>
    /// This value is not one of the named SPFieldType members. In the save branch, a submitted
    /// value whose type equals it is written through the taxonomy path instead of as plain text.
    /// </summary>
    private const SPFieldType TaxonomyFieldType = (SPFieldType)9999;

    /// <summary>
    /// Handles exactly one command per call. requestData is the raw body; it is kept in
    /// state.SettingValue and deserialized only by the branch that needs it, so its JSON shape
    /// depends on Command. An exception thrown by any branch skips the final WriteResponse.
    /// </summary>
    private void ProcessCommand(string requestData)
    {
        // Shared by the callback methods used below. Owner lets them reach this handler's members,
        // and SettingValue keeps the raw body so later steps can deserialize it.
        var state = new BoardState();
        state.Owner = this;
        state.SettingValue = requestData;
        // Logs every request parameter through state.GetFieldValueText, together with version and
        // server details, before any command runs. The log therefore has this context even when
        // the command later throws.
        _log.Append("params = { " + string.Join("; ", RequestParameters.Keys.Cast<string>().Select(state.GetFieldValueText).ToArray()) + "; ver:" + ServerInfo.KanbanVersion + "; SP:" + ServerInfo.SharePointVersion + "; WFE Servers: " + ServerInfo.Servers + " }; ");

        _log.Append("ProcessPost; ");
        // This is the default response for commands that produce no data, such as SaveConfig or
        // DeleteTask. The subtask flag and the swimlane fields start cleared, so only the branch
        // that fills them sets them.
        state.ResultJson = "{}";
        state.HasSubtaskFlag = false;
        state.SwimlaneSource = null;
        state.Swimlanes = null;
        // One CommandContext is created per request, linked to state. Branches store values on it,
        // such as TotalCounter, UploadedFiles or ExportResult, so that callbacks passed to
        // permission wrappers can read and fill them.
        var commandContext = new CommandContext();
        commandContext.Owner = state;
        switch (Command)
        {
            // Both board commands load swimlanes under RunWithElevatedPrivileges, which runs the
            // delegate with full-control rights. ViewName comes from the swimlane request
            // parameter and must be set before the call, because LoadSwimlanes reads it from the
            // ElevatedContext.
            case LicenseStep.GetBoard:
            case LicenseStep.GetScrumBoard:
                {
                    var elevated = new ElevatedContext { Context = commandContext };
                    _log.Append("RunWithElevatedPrivileges; ");
                    elevated.ViewName = GetParameter("swimlane");
                    SPSecurity.RunWithElevatedPrivileges(elevated.LoadSwimlanes);
                }
                break;
            // Loads the rows. The steps are: check board access, apply the request's swimlane
            // choice, add column and subtask filters for each list, and merge the view and
            // connection CAML. Then it queries every source list, keeps the items accepted for the
            // user field, sorts them, builds the rows and fills subtask counts.
            case LicenseStep.GetRows:
            case LicenseStep.GetKanbanBoard:
                {
                    var rowsContext = new RowsFilterContext { Context = commandContext };
                    // Throws before any list is opened when the user lacks the board permission
                    // held in Config.Permission.
                    if (!BoardExtensions.CanUserAccessBoard(Config.Permission))
                    {
                        ThrowAccessDenied();
                    }
                    // The body is a RowsFilter. filter.filter holds the filter set and the
                    // swimlane choice, searchKey feeds the column filter, and connection holds an
                    // optional extra CAML clause.
                    rowsContext.Filter = SerializeHelper.JSDeserialize<RowsFilter>(state.SettingValue);
                    var filter = rowsContext.Filter;
                    var items = new List<SPListItem>();

                    var swimlaneInternalName = filter.filter.swimlane.InternalName;
                    TraceLog.Append("fSwimlane=" + swimlaneInternalName + ";");

                    // A non-blank swimlane from the client replaces the configured swimlane field
                    // only when no field is configured or the names differ. A blank one leaves the
                    // configuration as it is.
                    if (!string.IsNullOrWhiteSpace(swimlaneInternalName))
                    {
                        if (Config.Swimlanes.Field == null ||
                            swimlaneInternalName != Config.Swimlanes.Field.InternalName)
                        {
                            Config.Swimlanes.SetUserSwimlane(new FieldInfo
                            {
                                InternalName = swimlaneInternalName,
                                Type = filter.filter.swimlane.Type
                            });
                        }
                    }

                    // True for parent-child views, or for dynamic swimlanes that have a named
                    // field. It is stored on state, where the state callbacks can read it.
                    state.HasSubtaskFlag = ViewType == ViewType.ParentChild ||
                                          (Config.Swimlanes.IsDynamic && Config.Swimlanes.Field != null &&
                                           !string.IsNullOrEmpty(Config.Swimlanes.Field.InternalName));

                    TraceLog.Append(string.Format("isDynamic={0};", state.HasSubtaskFlag));
                    // The provider is built after the swimlane override so that it sees the user's
                    // field. GetSwimlanes(null) fills state.Swimlanes before any item is read.
                    state.SwimlaneSource = new SwimlaneProvider(Config, Site, ViewType);
                    TraceLog.Append("create provider done;");
                    state.Swimlanes = state.SwimlaneSource.GetSwimlanes(null);
                    TraceLog.Append("get Swimlanes done;");
                    // Gathers board-level rights across all source lists; it is sent with the rows
                    // as BoardSec.
                    var boardSecurity = new BoardSecurity();
                    // Each configured list may live in a different web, so a web is opened and
                    // disposed for every list.
                    foreach (var listInfo in Config.Source.Lists)
                    {
                        using (var web = Site.OpenWeb(listInfo.URL))
                        {
                            // Offset of this web's regional time zone from UTC at the current
                            // moment, passed to MakeCAML with the web. For a web two hours ahead
                            // of UTC it is +02:00.
                            var timeZoneOffset =
                                TimeZoneResolver.GetTimeZoneById(web.RegionalSettings.TimeZone.ID)
                                    .GetUtcOffset(DateTime.UtcNow);
                            TraceLog.Append("timeZoneOffset done;");
                            // Assigned on every pass, so after the loop it holds the value for the
                            // last web opened. It needs the web right to add or remove private web
                            // parts, a non-null board permission, and the user being able to
                            // manage the board.
                            boardSecurity.CanChangeSettings = web.DoesUserHavePermissions(SPBasePermissions.AddDelPrivateWebParts) && Config.Permission != null &&
                                BoardExtensions.CanUserManageBoard(Config.Permission);
                            TraceLog.Append("Can Change Settings checked;");
                            // Lists in webs the user cannot open are skipped completely: they add
                            // no items and do not affect CanAddNew.
                            if (web.DoesUserHavePermissions(SPBasePermissions.Open))
                            {
                                TraceLog.Append("User Have Permissions;");
                                // TryGetList returns null for a list that does not exist, which
                                // the next check handles. new Guid throws a FormatException when
                                // ListID is not a GUID.
                                var list = web.TryGetList(new Guid(listInfo.ListID));
                                var listContext = new ListContext { List = list, Parent = rowsContext };
                                if (list != null)
                                {
                                    var fieldFilter = new CardFieldFilter { Parent = listContext };
                                    // The column filter for this list and the subtask filter are
                                    // built here. They are appended to the shared filter set
                                    // before its CAML is generated.
                                    var kanbanColumnFilter = this.GetKanbanColumnFilter(list,
                                        filter.searchKey);
                                    var showSubtaskFilter = this.GetShowSubtaskFilter();
                                    if (kanbanColumnFilter != null)
                                    {
                                        filter.filter.filters.Add(kanbanColumnFilter);
                                    }
                                    // Added only in the default view with subtasks enabled, and
                                    // only when the client did not already send a show-subtasks
                                    // filter. This keeps a second one out of the set.
                                    if (ViewType == ViewType.Default && Config.UseSubtasks &&
                                        !filter.filter.ContainsShowSubtasks())
                                    {
                                        filter.filter.filters.Add(showSubtaskFilter);
                                    }
                                    // Combined with OR, so one list that lets the user add items
                                    // is enough to enable adding on the board.
                                    boardSecurity.CanAddNew = boardSecurity.CanAddNew ||
                                                              list.DoesUserHavePermissions(SPBasePermissions.AddListItems);
                                    TraceLog.Append("User Can Add New;");
                                    var orderBy = string.Empty;
                                    // Lists that the filter set does not cover are never queried
                                    // and add no items.
                                    if (filter.filter.Contains(list))
                                    {
                                        // The last argument is true unless OperatorUnionFilter
                                        // equals "or" in any letter case. A null setting counts as
                                        // "And", so it is also true.
                                        string caml = filter.filter.MakeCAML(web, timeZoneOffset, list,
                                            (Config.OperatorUnionFilter ?? "And").ToLower() != "or");
                                        TraceLog.Append("query=" + caml + ";");
                                        // When the filter asks for a filter view on this list,
                                        // that view supplies the extra query; otherwise the
                                        // default view chosen below does.
                                        var useFilterViewForLoading = filter.filter.UseFilterView(list.ID);
                                        var defView = list.DefaultView;
                                        TraceLog.Append("checking DefaultView;");
                                        // A board-level default view, keyed by the list ID,
                                        // overrides the list's own default. If the key exists but
                                        // no view matches, defView becomes null and no view query
                                        // is merged. An exception during the search is logged, and
                                        // the list default stays in place.
                                        if (Config.DefaultView != null)
                                        {
                                            TraceLog.Append("Config.DefaultView != null;");
                                            try
                                            {
                                                // The list ID string is both the key looked up in
                                                // Config.DefaultView and the ViewName that
                                                // MatchesDefaultView receives.
                                                var defaultViewContext = new DefaultViewContext { Parent = fieldFilter, ViewName = list.ID.ToString() };
                                                if (Config.DefaultView.ContainsKey(defaultViewContext.ViewName))
                                                {
                                                    defView = list.Views.Cast<SPView>()
                                                        .FirstOrDefault(defaultViewContext.MatchesDefaultView);
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                TraceLog.Append("Get defView: " + ex.Message + ";");
                                            }
                                        }
                                        TraceLog.Append("set view;");
                                        // With a filter view, this is the first view that
                                        // listContext.Matches accepts. When nothing matches it is
                                        // null, and only the board filter applies.
                                        var view = useFilterViewForLoading
                                            ? list.Views.Cast<SPView>().FirstOrDefault(listContext.Matches)
                                            : defView;
                                        // Stays empty unless an HTML view sets it; the query then
                                        // gets an empty Scope attribute.
                                        string scope = string.Empty;
                                        if (view != null)
                                        {
                                            // Only views of type HTML add their query, order and
                                            // scope. Any other view type leaves caml, orderBy and
                                            // scope unchanged.
                                            if (view.Type == "HTML")
                                            {
                                                string viewQuery = view.Query ?? "";
                                                TraceLog.Append("viewQuery ='" + viewQuery + "';");
                                                // The view's OrderBy fragment is the default sort.
                                                // It is replaced further down when a sort field is
                                                // configured.
                                                orderBy = viewQuery.SubString("OrderBy");
                                                // The Where element is taken out of the view query
                                                // and unwrapped, and its line breaks are removed.
                                                // Its inner condition can then be nested inside an
                                                // And with the board filter.
                                                string where = viewQuery.SubString("Where");
                                                if (!string.IsNullOrEmpty(where))
                                                {
                                                    where = where.Replace("<Where>", "").Replace("</Where>",
                                                        "");
                                                    where = where.Replace("\r\n", "");
                                                }
                                                // Resolves to And whenever the view has a condition,
                                                // and to an empty string otherwise. The empty value
                                                // is never used, because a blank where takes the
                                                // plain branch of the merge below.
                                                string logicOperator = string.IsNullOrWhiteSpace(where)
                                                    ? ""
                                                    : (useFilterViewForLoading ? "And" : "And");

                                                // If either condition is blank, the other is used
                                                // alone. Otherwise both are wrapped together:
                                                // "<Eq>A</Eq>" and "<Eq>B</Eq>" give
                                                // "<And><Eq>A</Eq><Eq>B</Eq></And> ".
                                                caml = string.IsNullOrWhiteSpace(caml)
                                                    ? where
                                                    : (string.IsNullOrWhiteSpace(where))
                                                        ? caml
                                                        : "<" + logicOperator + ">" + caml + where + "</" +
                                                          logicOperator + "> ";

                                                // The name of the view's SPViewScope, such as
                                                // Recursive, is carried into the query's
                                                // ViewAttributes.
                                                scope = view.Scope.ToString();
                                                TraceLog.Append("query after view ='" + caml + "';");
                                            }
                                        }
                                        TraceLog.Append("checking connectionClause;");
                                        // The request's connection clause is ANDed on last, or
                                        // used alone when there is no other condition.
                                        if (!string.IsNullOrWhiteSpace(filter.connection.connectionClause))
                                        {
                                            caml = string.IsNullOrWhiteSpace(caml)
                                                ? filter.connection.connectionClause
                                                : "<And>" + caml + filter.connection.connectionClause + "</And> ";
                                        }
                                        // A null list is replaced by a list holding one null
                                        // entry. The next check treats that as no sort field, so
                                        // the view's order is kept.
                                        if (Config.SortFieldNames == null)
                                        {
                                            Config.SortFieldNames = new List<string> { null };
                                        }
                                        // A configured first sort field overrides the view order.
                                        // With SortDesc false the OrderBy is ascending.
                                        if (Config.SortFieldNames.Count() > 0 && !string.IsNullOrEmpty(Config.SortFieldNames[0]))
                                        {
                                            orderBy = CAML.OrderBy(new OrderByField(Config.SortFieldNames[0], !Config.SortDesc));
                                        }
                                        // The final query text is the Where element followed by
                                        // the OrderBy element. With no condition only the OrderBy
                                        // is sent, and with neither the query is empty.
                                        string camlOrder = orderBy;
                                        if (!string.IsNullOrEmpty(caml))
                                        {
                                            camlOrder = CAML.Where(caml) + camlOrder;
                                        }

                                        TraceLog.Append("Threshold enforced;");
                                        // The fields are read into a list once and reused both for
                                        // the exclusion set and for the ViewFields.
                                        var listFields = list.Fields.Cast<SPField>().ToList();
                                        // ShowAll is true only when a swimlane field is configured
                                        // and it is a lookup field.
                                        fieldFilter.ShowAll = Config.Swimlanes != null && Config.Swimlanes.Field != null ? Config.Swimlanes.Field.IsLookupField : false;
                                        // ExcludedFields is a deferred LINQ chain: the internal
                                        // names of swimlane candidates, narrowed by
                                        // fieldFilter.IsHidden and, with subtasks, by
                                        // state.IsNotParentLookup. Each Where wraps the previous
                                        // one, and nothing runs until the sequence is enumerated.
                                        fieldFilter.ExcludedFields = listFields.Where(state.IsSwimlaneCandidate).Select(DelegateCache.Instance.GetInternalName);
                                        fieldFilter.ExcludedFields = fieldFilter.ExcludedFields.Where(fieldFilter.IsHidden);
                                        if (Config.UseSubtasks)
                                        {
                                            fieldFilter.ExcludedFields = fieldFilter.ExcludedFields.Where(state.IsNotParentLookup);
                                        }
                                        TraceLog.Append("Get Items;");
                                        // ViewFields lists the FieldRef of every field that passes
                                        // fieldFilter.IsHidden. Because ViewFieldsOnly is false,
                                        // the query is not limited to those fields.
                                        var newItems = list.GetItems(new SPQuery()
                                        {
                                            Query = camlOrder,
                                            ViewAttributes = "Scope=\"" + scope + "\"",
                                            ViewFieldsOnly = false,
                                            IndividualProperties = true,
                                            ViewFields = string.Join("", listFields.Where(fieldFilter.IsHidden)
                                                .Select(DelegateCache.Instance.GetFieldRef))
                                        });
                                        TraceLog.Append("Get Items done;");
                                        // A null or empty result adds nothing and skips the
                                        // per-user filtering.
                                        if (newItems != null && newItems.Count > 0)
                                        {
                                            TraceLog.Append("Filter by Users started;");
                                            // ToList takes a snapshot of the results before
                                            // filtering. Each item is kept only if the filter set
                                            // accepts it for Config.UserField.
                                            foreach (SPListItem item in newItems.Cast<SPListItem>().ToList())
                                            {
                                                if (filter.filter.CanAdd(item, Config.UserField))
                                                {
                                                    items.Add(item);
                                                }
                                            }
                                            TraceLog.Append("Filter by Users finished;");
                                        }
                                    }
                                }
                            }
                        }
                    }

                    TraceLog.Append("create KanbanItemsProvider;");
                    // Built once after all lists are read, so rows from every source share one
                    // swimlane provider and the current user's ID.
                    var itemsProvider = new KanbanItemsProvider(state.SwimlaneSource, CurrentUser.ID, ViewType);
                    TraceLog.Append("itemsProvider done;");

                    // Sorting is applied to the merged items, not per list, so items from
                    // different lists interleave. Without a configured sort field the item order
                    // value is used. Otherwise state.GetPrimarySortValue is used descending when
                    // SortDesc is set, and state.GetSecondarySortValue ascending when it is not.
                    if (Config.AllowSorting)
                    {
                        if (Config.SortFieldNames == null || !Config.SortFieldNames.Any() || Config.SortFieldNames.FirstOrDefault() == null)
                        {
                            TraceLog.Append("Sort by order done;");
                            items = items.OrderBy(DelegateCache.Instance.GetItemOrder).ToList();
                        }
                        else if (Config.SortDesc)
                        {
                            TraceLog.Append("Sort by field (Desc);");
                            items = items.OrderByDescending(state.GetPrimarySortValue).ToList();
                        }
                        else
                        {
                            TraceLog.Append("Sort by field (Asc);");
                            items = items.OrderBy(state.GetSecondarySortValue).ToList();
                        }
                    }
                    TraceLog.Append("itemsProvider Generate;");
                    // Generate groups the sorted items into rows. The subtask step below reads
                    // rowData.rows, so it has to run after this call.
                    var rowData = itemsProvider.Generate(items);
                    // Subtask counts are filled only in the default view with subtasks enabled.
                    // All items from every row are first flattened into one list.
                    if (Config.UseSubtasks && ViewType == ViewType.Default)
                    {
                        TraceLog.Append("itemsProvider.Generate fill parent;");
                        List<Item> tasks = new List<Item>();

                        tasks.AddRange(rowData.rows.SelectMany(DelegateCache.Instance.GetRowItems));

                        // With no system filter present, children are counted in memory among the
                        // loaded tasks. A parent with three loaded children, one of them complete,
                        // gets quantity 3 and quantityComplited 1. Tasks with no loaded children
                        // keep their existing counts.
                        if (!filter.filter.filters.Any(DelegateCache.Instance.IsSystemFilter))
                        {
                            foreach (var task in tasks)
                            {
                                var childContext = new ChildItemContext { Target = task };
                                var subTasks = tasks.Where(childContext.IsChildOf);
                                if (subTasks != null && subTasks.Count() > 0)
                                {
                                    task.children.quantityComplited = subTasks.Count(DelegateCache.Instance.IsCompletedItem);
                                    task.children.quantity = subTasks.Count();
                                }
                            }
                        }
                        else
                        {
                            // With a system filter present, counts come from each task's own list
                            // through Config.Parentlookup, opening the task's web once per task.
                            foreach (var task in tasks)
                            {
                                using (var web = Site.OpenWeb(task.info.siteURL))
                                {
                                    var list = web.TryGetList(new Guid(task.info.listID));
                                    ListItemExtensions.LoadChildrenCounts(task.children, list, task.info.itemID, Config.Parentlookup);
                                }
                            }
                        }
                    }
                    TraceLog.Append("itemsProvider.Generate done;");

                    // Attached after generation so the rows and the rights go out in one JSON
                    // response.
                    rowData.BoardSec = boardSecurity;
                    itemsProvider.Clean();

                    state.ResultJson = SerializeHelper.JSSerialize(rowData);
                }

                break;
            case LicenseStep.GetTitles:
                {
                    // Needs view rights on the list named in the body; state.SaveTitlesJson is the
                    // callback that fills the result.
                    BoardExtensions.CheckListPermissionsAndRun(SerializeHelper.JSDeserialize<Info>(state.SettingValue), new[] { SPBasePermissions.ViewListItems }, Site, TraceLog, state.SaveTitlesJson);
                }
                break;
            // Returns the direct children of one item, meaning items whose parent lookup points to
            // its ID. With no parent lookup configured, or no access to the web or list, the
            // result is an empty JSON array.
            case LicenseStep.GetLinkedTasks:
                {
                    if (!BoardExtensions.CanUserAccessBoard(Config.Permission))
                    {
                        ThrowAccessDenied();
                    }
                    var info = SerializeHelper.JSDeserialize<Info>(state.SettingValue);
                    var res = new List<Item>();
                    if (!string.IsNullOrWhiteSpace(Config.Parentlookup))
                    {
                        using (var web = Site.OpenWeb(info.siteURL))
                        {
                            if (web.DoesUserHavePermissions(SPBasePermissions.Open))
                            {
                                var list = web.TryGetList(new Guid(info.listID));
                                if (list != null)
                                {
                                    // Matches on the lookup ID rather than the title. For item 12
                                    // the condition compares the lookup ID with <Value
                                    // Type='Lookup'>12</Value>.
                                    SPQuery query = new SPQuery
                                    {
                                        Query = "<Where><Eq><FieldRef Name='" + Config.Parentlookup +
                                                "' LookupId='TRUE' /><Value Type='Lookup'>" + info.itemID +
                                                "</Value></Eq></Where>"
                                    };
                                    foreach (SPListItem item in list.GetItems(query))
                                    {
                                        // A provider is created for each child. Create builds the
                                        // card, then the child's own children counts and parent
                                        // data are loaded from the same list.
                                        var itemsProvider = new KanbanItemsProvider(new SwimlaneProvider(Config, Site, ViewType));
                                        var task = itemsProvider.Create(item, true, "");
                                        ListItemExtensions.LoadChildrenCounts(task.children, list, item.ID,
                                            Config.Parentlookup);
                                        // A lookup value reads as "id;#title", so splitting on ';'
                                        // gives "id" and "#title". A null lookup becomes ";" and
                                        // yields two empty parts.
                                        ListItemExtensions.LoadParentFromParts(task.parent, (item[Config.Parentlookup] ?? ";").ToString().Split(';'));
                                        res.Add(task);
                                    }
                                }
                            }
                        }
                    }
                    state.ResultJson = SerializeHelper.JSSerialize(res);
                }

                break;
            // The body names the item and its move. Edit rights on that item are checked before
            // mover.ApplyMove runs. The swimlane parameter is kept on the mover as RowField for
            // ApplyMove.
            case LicenseStep.ItemMove:
            case LicenseStep.Move:
                {
                    var mover = new ItemMover { Context = commandContext };
                    mover.Move = SerializeHelper.JSDeserialize<MoveItem>(state.SettingValue);
                    mover.RowField = GetParameter("swimlane");
                    TraceLog.Append("fSwimlane=" + mover.RowField + ";");
                    BoardExtensions.CheckItemPermissionsAndRun(mover.Move.info, new[] { SPBasePermissions.EditListItems }, Site, TraceLog, mover.ApplyMove);
                }
                break;
            // Delete takes the item from the query parameters rather than the body, and needs
            // DeleteListItems on that item.
            case LicenseStep.DeleteTask:
                {
                    var info = new Info
                    {
                        siteURL = GetParameter("siteURL"),
                        listID = ListId.ToString(),
                        itemID = ItemId
                    };
                    BoardExtensions.CheckItemPermissionsAndRun(info, new[] { SPBasePermissions.DeleteListItems }, Site, TraceLog, DelegateCache.Instance.DeleteListItem);
                }
                break;
            // Adds a new item when itemID is zero or less, otherwise updates that item. Editor is
            // always the current user; Author is set only on creation. Each submitted value is
            // written by its type, actions run, and the item is saved; the response is the item's
            // ID.
            case LicenseStep.AddItem:
            case LicenseStep.SaveRow:
                {
                    var newItem = SerializeHelper.JSDeserialize<NewItem>(state.SettingValue);
                    using (var web = Site.OpenWeb(newItem.siteURL))
                    {
                        if (web.DoesUserHavePermissions(SPBasePermissions.Open))
                        {
                            // Allows this request to write content without SharePoint rejecting it
                            // as an unsafe update. It is set back to false after a successful
                            // save.
                            web.AllowUnsafeUpdates = true;
                            var list = web.Lists.GetList(new Guid(newItem.listID), true, true);
                            // The flags are combined, so the user needs both add and edit rights
                            // on the list, even when only updating an item.
                            if (list.DoesUserHavePermissions(SPBasePermissions.AddListItems | SPBasePermissions.EditListItems))
                            {
                                SPListItem item = newItem.itemID > 0 ? list.GetItemById(Convert.ToInt32(newItem.itemID)) : list.AddItem();
                                item["Editor"] = CurrentUser;
                                if (newItem.itemID <= 0)
                                {
                                    item["Author"] = CurrentUser;
                                }
                                // The field list is taken once; it is used to test editability and
                                // to find Choice or Lookup field objects by name.
                                var fields = item.Fields.Cast<SPField>().ToList();
                                _log.Append("; loop values");
                                // Null entries are skipped. Each name is resolved to an internal
                                // name first, and a value is written only when some field passes
                                // fieldContext.IsEditableField.
                                foreach (var value in newItem.values)
                                {
                                    var fieldContext = new FieldContext();
                                    TraceLog.Append("handle value; ");
                                    if (value != null)
                                    {
                                        fieldContext.FieldName = FieldHelper.ResolveInternalName(item.Fields, value.name);
                                        string name = fieldContext.FieldName;
                                        TraceLog.Append("name=" + name + "; ");
                                        TraceLog.Append($"type={value.type};");

                                        if (fields.Any(fieldContext.IsEditableField))
                                        {
                                            TraceLog.Append("value=" + value.value + ";");
                                            switch (value.type)
                                            {
                                                // Values sent for these types are never written and
                                                // are ignored without error.
                                                case SPFieldType.Invalid:
                                                case SPFieldType.Computed:
                                                case SPFieldType.Calculated:
                                                case SPFieldType.ContentTypeId:
                                                case SPFieldType.WorkflowEventType:
                                                    break;
                                                case SPFieldType.DateTime:
                                                    {
                                                        // Blank text, or "Invalid date" in any letter case,
                                                        // clears the field. Any other text goes through
                                                        // Convert.ToDateTime, which throws when it cannot
                                                        // parse the text.
                                                        item[name] = !string.IsNullOrWhiteSpace(value.value) && value.value.ToLower() != "Invalid date".ToLower() ? (DateTime?)Convert.ToDateTime(value.value) : null;
                                                    }
                                                    break;
                                                case SPFieldType.URL:
                                                    {
                                                        // Expects "address,description": "a,b" sets Url to a
                                                        // and Description to b. Missing or extra commas,
                                                        // including an address that contains a comma itself,
                                                        // clear the field.
                                                        var strArray = (value.value ?? "").Split(',');
                                                        if (strArray.Length == 2)
                                                            item[name] = new SPFieldUrlValue { Url = strArray[0], Description = strArray[1] };
                                                        else item[name] = null;
                                                    }
                                                    break;
                                                case SPFieldType.User:
                                                    {
                                                        // User entries are comma-separated. An empty or null
                                                        // value passes a single empty entry.
                                                        ListItemExtensions.SetUserFieldValue(item, name, (value.value ?? "").Split(','));
                                                    }
                                                    break;
                                                case SPFieldType.Attachments:
                                                    {
                                                        // Attachments values are stored as an item property
                                                        // under the image library name, not as real
                                                        // attachments.
                                                        ListItemExtensions.SetItemProperty(item, BoardExtensions.ImageLibraryName, value.value);
                                                    }
                                                    break;
                                                case SPFieldType.Choice:
                                                case SPFieldType.Lookup:
                                                    {
                                                        var field = fields.FirstOrDefault(fieldContext.HasFieldName);
                                                        if (value.type == SPFieldType.Choice)
                                                        {
                                                            var choiceField = (SPFieldChoice)field;

                                                            // For a fill-in choice field, an unknown value is
                                                            // first added to the field's Choices and the field
                                                            // is updated, so the field's choice set grows with
                                                            // every new value. With fill-in off, the value is
                                                            // written as it is.
                                                            if (choiceField.FillInChoice && !choiceField.Choices.Contains(value.value))
                                                            {
                                                                choiceField.Choices.Add(value.value);
                                                                choiceField.Update();
                                                            }

                                                            item[name] = value.value;
                                                        }
                                                        else if (FieldHelper.IsBusinessData(field))
                                                        {
                                                            // The value is set, then each column of the mapped
                                                            // external row is copied into the matching secondary
                                                            // field, if the item has one. That field's name is
                                                            // built from the field name, a fixed separator and
                                                            // the column name. An error on one column is
                                                            // swallowed so the rest still copy, and
                                                            // ValidateParseAndSetValue then sets the main value.
                                                            var dataField = (SPBusinessDataField)field;
                                                            var mappedItem = FieldHelper.FindMappedItem(dataField, value.value);
                                                            item[name] = value.value;
                                                            for (int i = 0; i < mappedItem.Table.Columns.Count; i++)
                                                            {
                                                                try
                                                                {
                                                                    var dataColumn = mappedItem.Table.Columns[i];
                                                                    string subColumnName = name + "_x003a__x0020_" + dataColumn;
                                                                    if (FieldHelper.GetFieldSafe(item.Fields, subColumnName) != null)
                                                                    {
                                                                        item[subColumnName] = mappedItem.ItemArray[i];
                                                                    }
                                                                }
                                                                catch
                                                                {
                                                                }

                                                            }
                                                            dataField.ValidateParseAndSetValue(item, value.value);
                                                        }
                                                        else
                                                        {
                                                            item[name] = value.value;
                                                        }
                                                    }
                                                    break;
                                                case SPFieldType.Number:
                                                    {
                                                        item[name] = !string.IsNullOrWhiteSpace(value.value)
                                                            ? Convert.ToDouble(value.value.Replace(".",
                                                                CultureInfo.CurrentCulture.NumberFormat
                                                                    .NumberDecimalSeparator))
                                                            : new double?();
                                                    }
                                                    break;
                                                case SPFieldType.Integer:
                                                    {
                                                        // A blank value clears the field. Convert.ToInt32
                                                        // throws a FormatException for text that is not an
                                                        // integer, such as "2.5".
                                                        item[name] = !string.IsNullOrWhiteSpace(value.value)
                                                            ? Convert.ToInt32(value.value)
                                                            : new int?();
                                                    }
                                                    break;
                                                default:
                                                    {
                                                        // Taxonomy values are turned into a collection by
                                                        // TaxonomyUtils against the term field. A
                                                        // multi-value field takes the whole collection; a
                                                        // single-value field takes its first entry, or null
                                                        // when none was found. A blank value clears the
                                                        // field.
                                                        if (value.type == TaxonomyFieldType)
                                                        {
                                                            TaxonomyField taxField = (TaxonomyField)list.Fields.GetFieldByInternalName(name);

                                                            if (!string.IsNullOrWhiteSpace(value.value))
                                                            {
                                                                _log.Append("; is taxonomy field");
                                                                TaxonomyFieldValueCollection taxCollection = TaxonomyUtils.GetTaxonomyCollection(taxField, value.value);

                                                                if (taxField.AllowMultipleValues)
                                                                {
                                                                    item[name] = taxCollection;
                                                                }
                                                                else
                                                                {
                                                                    item[name] = taxCollection.Count > 0 ? taxCollection[0] : (TaxonomyFieldValue)null;
                                                                }
                                                            }
                                                            else
                                                            {
                                                                item[name] = null;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // Any other type is stored as text after
                                                            // StringExtensions.MaskDataImageSources has
                                                            // processed it.
                                                            item[name] = StringExtensions.MaskDataImageSources(value.value);
                                                        }
                                                    }
                                                    break;
                                            }
                                        }
                                        TraceLog.Append("go to next value; ");
                                    }
                                }

                                _log.Append("; Actions");
                                // Runs before Update, so anything it sets on the item is saved in
                                // the same update.
                                ListItemExtensions.ApplyActions(item, Config, false);
                                _log.Append("; finishing");
                                // The web's global configuration decides whether event receivers
                                // fire for this save. Inside DisabledItemEventsScope they are
                                // suppressed for this update only.
                                if (new GlobalConfigProvider(web).GetGlobalConfig().DisableEventReceivers)
                                {
                                    using (new DisabledItemEventsScope())
                                    {
                                        item.Update();
                                    }
                                }
                                else
                                {
                                    item.Update();
                                }
                                // The response is the bare item ID, not a JSON object. For a new
                                // item, Update assigns that ID.
                                state.ResultJson = item.ID.ToString();
                            }
                            else
                            {
                                // Thrown when the user can open the web but lacks the combined add
                                // and edit rights on the list.
                                throw new UnauthorizedAccessException("User does not have Permissions (list)");
                            }
                            web.AllowUnsafeUpdates = false;
                            // Leaves the switch from inside the using block, so the web is
                            // disposed before WriteResponse runs.
                            break;
                        }
                        // Reached only when the user cannot open the web.
                        throw new UnauthorizedAccessException("User does not have Permissions (web)");
                    }
                }
            // Passes the users in the body as watchers of the item named by the query parameters.
            // The service is bound to the web application URL and disposed afterwards.
            case LicenseStep.SetWatchers:
                {
                    var watchersList = SerializeHelper.JSDeserialize<List<UserData>>(state.SettingValue);
                    using (var watcherService = new ItemWatcherService(WebApplicationUrl))
                    {
                        watcherService.UpdateItemWatchers(GetParameter("siteURL"), ListId, new ItemWatchers(ItemId, watchersList));
                    }
                }
                break;
            // The item is known only by its unique ID, so every source list is searched. The last
            // list that holds it supplies the web, list and item ID. Watchers are updated only
            // when a match was found.
            case LicenseStep.SetWatchersMulti:
                {
                    var watchersList = SerializeHelper.JSDeserialize<List<UserData>>(state.SettingValue);
                    using (var watcherService = new ItemWatcherService(WebApplicationUrl))
                    {
                        var webURL = string.Empty;
                        var listId = string.Empty;
                        var itemId = 0;
                        foreach (var list in Config.Source.Lists)
                        {
                            using (var web = Site.OpenWeb(list.URL))
                            {
                                var oList = web.Lists.GetList(new Guid(list.ListID), false);
                                try
                                {
                                    // GetItemByUniqueId throws when the item is not in this list;
                                    // the catch treats that as no match.
                                    var oListItem = oList.GetItemByUniqueId(new Guid(GetParameter("itemUniqId")));
                                    if (oListItem != null)
                                    {
                                        listId = list.ListID;
                                        webURL = list.URL;
                                        itemId = oListItem.ID;
                                    }
                                }
                                catch
                                {
                                    // item is not in current web
                                }
                            }
                        }
                        if (!string.IsNullOrWhiteSpace(webURL)
                            && !string.IsNullOrWhiteSpace(listId)
                            && itemId > 0)
                            watcherService.UpdateItemWatchersByList(webURL, new Guid(listId), new ItemWatchers(itemId, watchersList));
                    }
                };
                break;
            // Runs state.SaveSettingValue with elevated privileges; the response stays "{}".
            case LicenseStep.Refresh:
                Microsoft.SharePoint.SPSecurity.RunWithElevatedPrivileges(state.SaveSettingValue);
                break;
            // Computes the totals for one board cell. The body names a swimlane row and a column
            // index. Each total configured on that column is summed or averaged over matching
            // items from all source lists, and a map from total name to number is returned.
            case LicenseStep.GetTotals:
                {
                    _log.Append("gettotals");
                    commandContext.TotalCounter = SerializeHelper.JSDeserialize<TotalItem>(state.SettingValue);
                    var dict = new Dictionary<string, List<double>>();
                    state.SwimlaneSource = new SwimlaneProvider(Config, Site, ViewType);
                    var row = commandContext.TotalCounter.row;
                    // The column is taken from Config.ColumnDefinitions by index; an index out of
                    // range throws.
                    var column = Config.ColumnDefinitions[commandContext.TotalCounter.columnIndex];

                    // Creates one bucket per total. Total names must be unique, because
                    // Dictionary.Add throws on a repeated key.
                    foreach (var total in column.Totals)
                    {
                        dict.Add(total.Name, new List<double>());
                    }
                    foreach (var list in Config.Source.Lists)
                    {
                        using (var web = Site.OpenWeb(list.URL))
                        {
                            if (web.DoesUserHavePermissions(SPBasePermissions.Open))
                            {
                                var fieldsContext = new ListFieldsContext { Context = commandContext };
                                var timeZoneOffset =
                                    TimeZoneResolver.GetTimeZoneById(web.RegionalSettings.TimeZone.ID)
                                        .GetUtcOffset(DateTime.UtcNow);
                                fieldsContext.List = web.Lists.GetList(new Guid(list.ListID), false);
                                var spList = fieldsContext.List;
                                if (spList.DoesUserHavePermissions(SPBasePermissions.Open))
                                {
                                    // Builds the filter and merges the view the same way row
                                    // loading does, but from the totals request's filter. The
                                    // view's OrderBy and scope are not used here.
                                    string caml = commandContext.TotalCounter.filter.MakeCAML(web, timeZoneOffset, spList, (Config.OperatorUnionFilter ?? "And").ToLower() != "or");
                                    var useFilterViewForLoading = commandContext.TotalCounter.filter.UseFilterView(spList.ID);
                                    var defView = spList.DefaultView;

                                    if (Config.DefaultView != null)
                                    {
                                        var totalsView = new TotalsViewContext { FilterContext = fieldsContext, DefaultViewKey = spList.ID.ToString() };
                                        if (Config.DefaultView.ContainsKey(totalsView.DefaultViewKey))
                                        {
                                            defView = spList.Views.Cast<SPView>().FirstOrDefault(totalsView.IsDefaultView);
                                        }
                                    }

                                    var view = useFilterViewForLoading
                                        ? spList.Views.Cast<SPView>().FirstOrDefault(fieldsContext.IsFilterView)
                                        : defView;
                                    if (view != null)
                                    {
                                        // Unlike row loading, the view's Where is merged whatever
                                        // the view's Type is.
                                        string where = (view.Query ?? "").SubString("Where");
                                        if (!string.IsNullOrEmpty(where))
                                        {
                                            where = where.Replace("<Where>", "").Replace("</Where>", "");
                                            where = where.Replace("\r\n", "");
                                        }
                                        string logicOperator = string.IsNullOrWhiteSpace(where)
                                            ? "" : (useFilterViewForLoading ? "And" : "And");

                                        caml = string.IsNullOrWhiteSpace(caml)
                                            ? where
                                            : (string.IsNullOrWhiteSpace(where))
                                                ? caml
                                                : "<" + logicOperator + ">" + caml + where + "</" +
                                                  logicOperator + "> ";
                                    }

                                    // Restricts results to the requested column: an equality test
                                    // on the column field, typed Choice, against the column's
                                    // value.
                                    var kanbanColumnFilter = CAML.Eq(CAML.FieldValue(Config.ColumnFieldName, "Choice", column.Value, ""));
                                    if (Config.Swimlanes.Field != null)
                                    {
                                        var swimlaneCaml = string.Empty;
                                        SPField fieldP = FieldHelper.GetFieldSafe(spList.Fields, Config.Swimlanes.Field.InternalName);
                                        // An empty row selects items whose swimlane field is
                                        // empty. Otherwise the swimlane configuration builds the
                                        // condition for that row value against this list's field.
                                        if (string.IsNullOrEmpty(row))
                                        {
                                            swimlaneCaml =
                                                CAML.IsNull(CAML.FieldRef(Config.Swimlanes.Field.InternalName));
                                        }
                                        else
                                        {
                                            swimlaneCaml = Config.Swimlanes.BuildValueCaml(fieldP, row);
                                        }
                                        kanbanColumnFilter = CAML.And(kanbanColumnFilter, swimlaneCaml);
                                    }

                                    // The board filter and the cell restriction are ANDed. With no
                                    // board filter, the cell restriction stands alone.
                                    if (!string.IsNullOrEmpty(caml))
                                    {
                                        caml = CAML.And(caml, kanbanColumnFilter);
                                    }
                                    else
                                    {
                                        caml = kanbanColumnFilter;
                                    }

                                    var qCal = new SPQuery
                                    {
                                        Query = CAML.Where(caml)
                                    };
                                    // Only the total fields are requested, by appending one
                                    // FieldRef per total to ViewFields.
                                    foreach (var total in column.Totals)
                                    {
                                        qCal.ViewFields += CAML.FieldRef(total.FieldName);
                                    }
                                    var coll = spList.GetItems(qCal);
                                    foreach (SPListItem item in coll)
                                    {
                                        foreach (var total in column.Totals)
                                        {
                                            // Each value is read as text, and the part after the
                                            // last '#' is parsed. A lookup-style "3;#12.5" gives
                                            // 12.5 and a plain "7" gives 7. A null value becomes
                                            // ";#0" and counts as 0, and unparseable text also
                                            // counts as 0.
                                            var str = (item[total.FieldName] ?? ";#0").ToString().Split('#').Last();
                                            var d = 0.0;
                                            double.TryParse(str, out d);
                                            var field = FieldHelper.GetFieldSafe(item.Fields, total.FieldName) as SPFieldNumber;
                                            // A percentage number field holds fractions, so 0.25
                                            // is multiplied to 25 to match what the field
                                            // displays.
                                            if (field != null && field.ShowAsPercentage)
                                            {
                                                d *= 100.0;
                                            }
                                            dict[total.Name].Add(d);
                                        }
                                    }
                                }
                            }

                        }
                    }
                    // Sum adds all collected values; any other function averages them, so values 2
                    // and 4 give 6 or 3. A total with no items reports 0, which also keeps Average
                    // from throwing on an empty sequence.
                    var res = new Dictionary<string, double>();
                    foreach (var total in column.Totals)
                    {
                        var r = 0.0;
                        if (dict[total.Name].Any())
                        {
                            r = total.Func == Prirador.KanbanTaskManager.Configuration.v3.Enums.TotalFuncEnum.Sum
                                ? dict[total.Name].Sum()
                                : dict[total.Name].Average();
                        }
                        res.Add(total.Name, r);
                    }
                    state.ResultJson = SerializeHelper.JSSerialize(res);
                }
                break;
            // Files come from the multipart form, and the itemInfo form field picks the target. An
            // existing item (itemID above zero) gets them as attachments; otherwise they go into
            // the list's folder. Both need edit rights, and the response lists the created file
            // IDs, empty when nothing was sent.
            case LicenseStep.Upload:
                {
                    var request = HttpContext.Current.Request;
                    commandContext.UploadedFiles = request.Files;
                    commandContext.CreatedFileIds = new List<int>();
                    if (commandContext.UploadedFiles.Count > 0)
                    {
                        var itemInfo = SerializeHelper.JSDeserialize<Info>(request.Form["itemInfo"]);
                        if (itemInfo.itemID > 0)
                        {
                            BoardExtensions.CheckItemPermissionsAndRun(itemInfo, new[] { SPBasePermissions.EditListItems }, Site, TraceLog, commandContext.AddAttachments);
                        }
                        else
                        {
                            BoardExtensions.CheckListPermissionsAndRun(itemInfo, new[] { SPBasePermissions.EditListItems }, Site, TraceLog, commandContext.UploadFilesToFolder);
                        }
                    }
                    state.ResultJson = SerializeHelper.JSSerialize(commandContext.CreatedFileIds);
                    break;
                }
            // Exports the logs, with correlationId stored as the log item suffix. The file is
            // named Logs plus the local time in year.month.day_hour.minute.second form. The export
            // runs elevated, and its ResultFile is serialized as the response.
            case LicenseStep.ZipLog:
                {
                    commandContext.ExportResult = new ResultFile();
                    commandContext.LogItemSuffix = GetParameter("correlationId");
                    commandContext.ExportFileName = string.Format("Logs{0:yyyy.MM.dd_HH.mm.ss}.txt", DateTime.Now);
                    SPSecurity.RunWithElevatedPrivileges(commandContext.ExportLogs);
                    state.ResultJson = SerializeHelper.JSSerialize(commandContext.ExportResult);
                }
                break;
            // Builds an inventory of boards, for site collection administrators only. In every web
            // it searches the Pages library (publishing webs) or the document libraries (other
            // webs) for board web parts. Webs with results are returned sorted by name; other
            // users get only an error message.
            case LicenseStep.GetList:
                {
                    var boardList = new BoardList();
                    if (SPContext.Current.Web.CurrentUser.IsSiteAdmin)
                    {
                        // Each web is described by a tuple: Item1 opens the web, while Item2 and
                        // Item3 are only written to the log.
                        foreach (var webInfo in
                            Site.AllWebs.Select(DelegateCache.Instance.GetWebInfo).ToList())
                        {
                            TraceLog.Append("loop '" + webInfo.Item2 + " (" + webInfo.Item3 + ")'; ");
                            using (var web = Site.OpenWeb(webInfo.Item1))
                            {

                                var webRecord = new WebRecord
                                {
                                    WebName = web.Title ?? "",
                                    WebUrl = web.ServerRelativeUrl ?? "",
                                    WebFullUrl = web.Url ?? ""
                                };
                                var columnList = new List<SPList>();
                                if (PublishingWeb.IsPublishingWeb(web))
                                {
                                    var publishingWeb = PublishingWeb.GetPublishingWeb(web);
                                    columnList.Add(publishingWeb.PagesList);
                                }
                                else
                                {
                                    columnList.AddRange(web.Lists.Cast<SPList>().Where(DelegateCache.Instance.IsDocumentLibrary));
                                }

                                if (columnList.Count() > 0)
                                {
                                    foreach (var itemData in columnList.SelectMany(DelegateCache.Instance.GetListItems).Where(DelegateCache.Instance.IsItemPresent))
                                    {
                                        // The web part manager and the web it holds are both
                                        // disposed after each page.
                                        using (var limitedWebPartManager =
                                            itemData.File.GetLimitedWebPartManager(PersonalizationScope.Shared))
                                        using (limitedWebPartManager.Web)
                                        {
                                        var webparts = new List<WebPartRecord>();
                                        // The web's server-relative URL without its trailing
                                        // slash, plus the item URL: "/w/" and "Pages/p.aspx" give
                                        // "/w/Pages/p.aspx".
                                        var pageUrl = web.ServerRelativeUrl.TrimEnd('/') + "/" + itemData.Url;
                                        foreach (var webPart in limitedWebPartManager.WebParts.Cast<WebPart>()
                                            .Where(DelegateCache.Instance.IsKanbanWebPart))
                                        {
                                            try
                                            {
                                                // Each board's configuration is loaded by web, page
                                                // URL and web part ID. A board with no name is
                                                // listed as "Empty board" with no link. Named boards
                                                // link to the settings page, with the page URL and
                                                // web part ID as query parameters.
                                                var configAccessor = new KanbanConfigAccessor(web, itemData.Url, webPart.ID);
                                                var name = configAccessor.LoadConfig().Configuration.Name;
                                                webparts.Add(new WebPartRecord
                                                {
                                                    Name = String.IsNullOrWhiteSpace(name) ? "Empty board" : name,
                                                    BoardURL =
                                                        String.IsNullOrWhiteSpace(name) ? ""
                                                        : (web.ServerRelativeUrl.TrimEnd('/')
                                                            + "/_layouts/15/Prirador.KanbanTaskManager/Pages/KanbanBoardSettings.aspx?kbSource=" + pageUrl
                                                            + "&webPartId=" + webPart.ID),
                                                    ActionsIsOn = configAccessor.LoadConfig().Configuration.ActionsIsOn,
                                                    ID = webPart.ID
                                                });
                                            }
                                            catch (Exception ex)
                                            {
                                                // A board whose configuration fails to load is still
                                                // listed, with the exception message as its name and
                                                // an empty link.
                                                webparts.Add(new WebPartRecord { Name = ex.Message, BoardURL = "" });
                                            }
                                        }

                                        // Only pages that hold at least one board are recorded for
                                        // the web.
                                        if (webparts.Count() > 0)
                                        {
                                            var pageRecord = new PageRecord
                                            {
                                                Webparts = webparts,
                                                PageUrl = pageUrl,
                                                PageName = itemData.Name ?? ""
                                            };
                                            webRecord.Pages.Add(pageRecord);
                                        }
                                        }
                                    }
                                }
                                // A web is added only when its pages yield at least one entry
                                // through GetWebPartPages.
                                if (webRecord.Pages.SelectMany(DelegateCache.Instance.GetWebPartPages).Count() > 0)
                                {
                                    boardList.Webs.Add(webRecord);
                                }
                            }

                        }
                        // Sorting happens once, after all webs are scanned.
                        boardList.Webs =
                            boardList.Webs.OrderBy(DelegateCache.Instance.GetWebName).ToList();
                    }
                    else
                    {
                        boardList.ErrorMsg = "You are not Site collection administrator!";
                    }
                    state.ResultJson = SerializeHelper.JSSerialize(boardList);
                }
                break;
            // For site collection administrators only: flips ActionsIsOn for one board and saves
            // its configuration. Turning it on discards the existing actions and installs the
            // system actions, seeded from this board's swimlanes and columns. Turning it off keeps
            // the action list, and the response is "Enabled", "Disabled" or an error text.
            case LicenseStep.ActionSwitch:
                {
                    var cR = SerializeHelper.JSDeserialize<ConfigRequest>(state.SettingValue);
                    var res = "";
                    if (SPContext.Current.Web.CurrentUser.IsSiteAdmin)
                    {
                        using (var web = Site.OpenWeb(cR.WebUrl))
                        {
                            var configAccessor = new KanbanConfigAccessor(web, cR.PageURL, cR.WebPartID);
                            var config = configAccessor.LoadConfig().Configuration;
                            config.ActionsIsOn = !config.ActionsIsOn;

                            if (config.ActionsIsOn)
                            {
                                if (config.Actions != null)
                                    config.Actions.Clear();
                                else
                                    config.Actions = new List<ActionDefinition>();

                                foreach (var action in BoardConfig.SystemActions)
                                {
                                    foreach (var actionField in action.Data.SelectMany(DelegateCache.Instance.GetActionFields))
                                    {
                                        switch (actionField.ConditionField)
                                        {
                                            // Swimlane conditions need static swimlanes that have
                                            // a field and at least one lane; otherwise the value
                                            // is blanked.
                                            case "swimlane":
                                                if (config.Swimlanes == null || config.Swimlanes.IsDynamic || config.Swimlanes.Field == null ||
                                                    config.Swimlanes.Lanes == null ||
                                                    config.Swimlanes.Lanes.Count() <= 0)
                                                {
                                                    actionField.StringValue = string.Empty;
                                                    break;
                                                }
                                                // If the first lane is the default one, it is
                                                // skipped. With lanes [default, A, B], the effector
                                                // gets index min(2, 2) = 2 (B) and the condition
                                                // gets min(1, 2) = 1 (A); with only [default, A]
                                                // both get index 1. Without a default lane, both use
                                                // index 0.
                                                if (actionField.IsEffector)
                                                {
                                                    actionField.StringValue = config.Swimlanes.Lanes[
                                                        Math.Min(config.Swimlanes.Lanes[0].IsDefault ? 2 : 0, config.Swimlanes.Lanes.Count() - 1)].Value;
                                                }
                                                else
                                                {
                                                    actionField.StringValue = config.Swimlanes.Lanes[
                                                        Math.Min(config.Swimlanes.Lanes[0].IsDefault ? 1 : 0, config.Swimlanes.Lanes.Count() - 1)]
                                                        .Value;
                                                }
                                                break;
                                            case "column":
                                                // Uses the second column, or the only column when
                                                // there is just one: the index is min(1, count - 1).
                                                actionField.StringValue = config.ColumnDefinitions[
                                                    Math.Min(1, config.ColumnDefinitions.Count() - 1)].Value;
                                                break;
                                        }
                                    }
                                    // The system action is added after its fields are seeded, so
                                    // the seeded values are saved with this board.
                                    config.Actions.Add(action);
                                }
                            }
                            // Saved in both directions; when turning off, only the flag changes.
                            configAccessor.SaveConfig(config.ToJson());
                            res = config.ActionsIsOn ? "Enabled" : "Disabled";
                        }
                    }
                    else
                    {
                        res = "You are not Site collection administrator!";
                    }
                    state.ResultJson = SerializeHelper.JSSerialize(res);
                }
                break;
            // The body names the item and the attachments to remove. Edit rights on the item are
            // checked before DeleteAttachments runs.
            case LicenseStep.DeleteAttachment:
                commandContext.DeleteAttachmentsRequest = SerializeHelper.JSDeserialize<DeleteAttacmentsData>(state.SettingValue);
                BoardExtensions.CheckItemPermissionsAndRun(commandContext.DeleteAttachmentsRequest.itemInfo, new[] { SPBasePermissions.EditListItems }, Site, TraceLog, commandContext.DeleteAttachments);
                break;
            // The body is a single number stored as OrderValue. SetItemOrder then runs on the item
            // from the query parameters, under edit rights. A separate SPSite is opened from the
            // web application URL for this check and disposed afterwards.
            case LicenseStep.GetAttachments:
                commandContext.OrderValue = SerializeHelper.JSDeserialize<double>(state.SettingValue);
                using (var site = new SPSite(WebApplicationUrl))
                {
                    var info = new Info
                    {
                        siteURL = GetParameter("siteURL"),
                        listID = ListId.ToString(),
                        itemID = ItemId
                    };
                    BoardExtensions.CheckItemPermissionsAndRun(info, new[] { SPBasePermissions.EditListItems }, site, TraceLog, commandContext.SetItemOrder);
                }
                break;
            // Looks up users matching the sq query parameter and returns them as JSON.
            case LicenseStep.GetUsers:
                var sq = GetParameter("sq");
                var users = GetUserResults(sq);
                state.ResultJson = SerializeHelper.JSSerialize(users);
                break;
            // The posted configuration is wrapped under a configuration key as raw text, without
            // parsing: a body {"a":1} is saved as {"configuration":{"a":1}}.
            case LicenseStep.SaveConfig:
                {
                    ConfigAccessor.SaveConfig($"{{\"configuration\":{state.SettingValue}}}");
                }
                break;
            // Builds a test notification for one item. commandContext.IsMatchingNotification picks
            // the rule. The recipients gathered for the requested rule type only fill the details
            // text, and the email is built with the current user's address. The response is a
            // fixed message.
            case LicenseStep.SendTestMessage:
                {
                    commandContext.Message = SerializeHelper.JSDeserialize<TestMessage>(state.SettingValue);
                    var testMessage = commandContext.Message;
                    using (var web = Site.OpenWeb((testMessage.siteURL)))
                    {
                        web.AllowUnsafeUpdates = true;
                        // Item taken from the body's list and item ID; GetItemById throws if the
                        // item does not exist.
                        var item = web.Lists.GetList(new Guid(testMessage.listID), true, true)
                            .GetItemById(Convert.ToInt32(testMessage.itemID));
                        var rule = Config.NotificationsDefinition.Rules.FirstOrDefault(commandContext.IsMatchingNotification);
                        // Comment notifications are the default; Custom rules switch to General.
                        var notificationType = NotificationType.Comments;

                        var details = string.Empty;
                        var newCommentsRecipients = new List<string>();
                        string msg = "Please check your email box";
                        switch (testMessage.type)
                        {
                            case NotificationRuleType.Custom:
                                notificationType = NotificationType.General;
                                break;
                            case NotificationRuleType.NewCommentAllCommentators:
                                // Every version with a non-empty comment adds its author's email
                                // once; NameMatcher.Matches skips names already collected.
                                var versions = item.Versions;
                                if (!string.IsNullOrWhiteSpace(Config.CommentsFieldName))
                                {
                                    foreach (SPListItemVersion version in versions)
                                    {
                                        if (version[Config.CommentsFieldName] != null &&
                                            !string.IsNullOrEmpty(version[Config.CommentsFieldName].ToString()))
                                        {
                                            var commentator = new NameMatcher { Name = version.CreatedBy.User.Email };
                                            if (!newCommentsRecipients.Any(commentator.Matches))
                                            {
                                                newCommentsRecipients.Add(commentator.Name);
                                            }
                                        }
                                    }
                                }
                                details = "Recipients: " + string.Join(", ", newCommentsRecipients);
                                break;
                            case NotificationRuleType.NewCommentAssingedTo:
                                // Recipients come from the item's user field, or from its author
                                // in the next case. The value is passed as text to
                                // GetNotifyRecipients.
                                newCommentsRecipients.AddRange(Config.NotificationsDefinition.GetNotifyRecipients(web, null, (item[Config.UserField] ?? "").ToString()));
                                details = "Recipients: " + string.Join(", ", newCommentsRecipients);
                                break;
                            case NotificationRuleType.NewCommentCreatedBy:
                                newCommentsRecipients.AddRange(Config.NotificationsDefinition.GetNotifyRecipients(web, null, (item["Author"] ?? "").ToString()));
                                details = "Recipients: " + string.Join(", ", newCommentsRecipients);
                                break;
                            case NotificationRuleType.NewCommentMention:
                                if (!string.IsNullOrWhiteSpace(Config.CommentsFieldName))
                                {
                                    // Mentioned users are the link titles found in the comment
                                    // text; a null comment counts as empty.
                                    newCommentsRecipients.AddRange(RuleNotificationEmail.ExtractLinkTitles((string)item[Config.CommentsFieldName] ?? ""));
                                }
                                details = "Recipients: " + string.Join(", ", newCommentsRecipients);
                                break;
                        }

                        // Built after the switch so that details reflects the recipients gathered
                        // above.
                        var message = new RuleNotificationEmail(Config, item, notificationType, rule, SPContext.Current.Web.CurrentUser.Email, details);
                        message.BuildEmail(web);
                        state.ResultJson = "{\"msg\":\"" + msg + "\"}";
                        web.AllowUnsafeUpdates = false;
                    }
                }
                break;
            // Collects event receiver data for a list. Any failure is reported inside the debug
            // result as a message and a stack trace, so the request still completes normally.
            case LicenseStep.PostDebug:
                {
                    var debugRequest = SerializeHelper.JSDeserialize<DebugRequest>(state.SettingValue);
                    commandContext.DebugInfo = new DebugData();
                    try
                    {
                        BoardExtensions.CheckListPermissionsAndRun(debugRequest.ToInfo(), new[] { SPBasePermissions.Open }, Site, TraceLog, commandContext.CollectEventReceivers);
                    }
                    catch (Exception ex)
                    {
                        commandContext.DebugInfo.DataEventReceivers.Add(ex.Message);
                        commandContext.DebugInfo.DataEventReceivers.Add(ex.StackTrace);
                    }
                    state.ResultJson = SerializeHelper.JSSerialize(commandContext.DebugInfo);
                }
                break;
            // Links a task to a parent. A missing or zero taskID is rejected with an error
            // message. That error, and any failure in deserializing, checking rights or
            // AssignParent, is returned as an ErrorMsgData object instead of failing the request.
            case LicenseStep.SetParent:
                {
                    try
                    {
                        var joinContext = new JoinTaskContext { Context = commandContext };
                        joinContext.TaskData = SerializeHelper.JSDeserialize<JoinTaskData>(state.SettingValue);
                        if (!joinContext.TaskData.taskID.HasValue || joinContext.TaskData.taskID == 0)
                            throw new Exception("Type Task ID to add it as subtask");
                        BoardExtensions.CheckItemPermissionsAndRun(joinContext.TaskData.ToInfo(), new[] { SPBasePermissions.EditListItems }, Site, TraceLog, joinContext.AssignParent);
                    }
                    catch (Exception ex)
                    {
                        state.ResultJson = SerializeHelper.JSSerialize(new ErrorMsgData { Message = ex.Message });
                    }
                }
                break;
            // Reports whether an item is a subtask. On success state.WriteSubtaskInfo sets the
            // result; on failure the response carries the message, with IsSubtask and ParentID
            // null. Deserialization runs outside the try, so a malformed body still throws.
            case LicenseStep.IsSubtask:
                {
                    var joinTaskData = SerializeHelper.JSDeserialize<JoinTaskData>(state.SettingValue);
                    try
                    {
                        BoardExtensions.CheckItemPermissionsAndRun(joinTaskData.ToInfo(), new[] { SPBasePermissions.EditListItems }, Site, TraceLog, state.WriteSubtaskInfo);
                    }
                    catch (Exception ex)
                    {
                        state.ResultJson = SerializeHelper.JSSerialize(new IsSubtaskResult { Message = ex.Message, IsSubtask = null, ParentID = null });
                    }
                }
                break;
            // Clears the parent link of the item named in the body; needs edit rights, and
            // exceptions propagate to the caller.
            case LicenseStep.RemoveParent:
                BoardExtensions.CheckItemPermissionsAndRun(SerializeHelper.JSDeserialize<JoinTaskData>(state.SettingValue).ToInfo(), new[] { SPBasePermissions.EditListItems }, Site, TraceLog, state.ClearParentLookup);
                break;

            // Previews an action on every source list the user can reach, adding one preview row
            // per list whose web opens and which exists.
            case LicenseStep.ActionPreview:
                {
                    var preview = SerializeHelper.JSDeserialize<ActionPreview>(state.SettingValue);
                    var previewResult = new ActionPreviewResult();

                    foreach (var aSourceListData in preview.lists)
                    {
                        using (var spWeb = Site.OpenWeb(aSourceListData.URL))
                        {
                            if (spWeb.DoesUserHavePermissions(SPBasePermissions.Open))
                            {
                                var spList = spWeb.TryGetList(new Guid(aSourceListData.ListID));
                                if (spList != null)
                                {
                                    previewResult.rows.Add(BoardExtensions.PreviewAction(preview.action, preview.dataIndx, spList, preview.config));
                                }
                            }

                        }
                    }

                    state.ResultJson = SerializeHelper.JSSerialize(previewResult);
                }
                break;

            // Runs an action on each reachable list. runResult is overwritten each time, so only
            // the last list's result is returned, or "Starting" when no list ran.
            case LicenseStep.ActionRun:
                {
                    var preview = SerializeHelper.JSDeserialize<ActionPreview>(state.SettingValue);
                    var runResult = "Starting";

                    foreach (var aSourceListData in preview.lists)
                    {
                        using (var spWeb = Site.OpenWeb(aSourceListData.URL))
                        {
                            if (spWeb.DoesUserHavePermissions(SPBasePermissions.Open))
                            {
                                var spList = spWeb.TryGetList(new Guid(aSourceListData.ListID));
                                if (spList != null)
                                {
                                    runResult = BoardExtensions.ExecuteAction(preview.action, preview.dataIndx, spList, preview.config);
                                }
                            }

                        }
                    }

                    state.ResultJson = SerializeHelper.JSSerialize(runResult);
                }
                break;

            // Runs DelegateCache.Instance.EnableVersioning on each source list, each call needing
            // ManageLists; the source is sent back unchanged.
            case LicenseStep.CheckSources:
                {
                    var source = SerializeHelper.JSDeserialize<DataSource>(state.SettingValue);
                    foreach (var list in source.Lists)
                    {
                        var info = new Info() { siteURL = list.URL, listID = list.ListID };
                        BoardExtensions.CheckListPermissionsAndRun(info, new[] { SPBasePermissions.ManageLists }, Site, TraceLog, DelegateCache.Instance.EnableVersioning);
                    }
                    state.ResultJson = SerializeHelper.JSSerialize(source);
                }
                break;
            case LicenseStep.CreateField:
                {
                    var fieldContext = new AddFieldContext();
                    var addNewField = SerializeHelper.JSDeserialize<AddNewField>(state.SettingValue);
                    // The internal name gets a random ten-character suffix: "Status" becomes
                    // "Status_" plus ten random characters, so repeated requests for the same name
                    // produce different internal names.
                    fieldContext.InternalName = string.Format("{0}_{1}", addNewField.Field.internalName, Encryption.GetRandomString(10));

                    var fieldSchema = new StringBuilder();
                    var guid = Guid.NewGuid();
                    fieldSchema.AppendFormat("<Field ID=\"{{{0}}}\"", guid);
                    // Only the display name is escaped for XML; the type is written from the enum
                    // name, and the internal name is the client's name plus the suffix.
                    fieldSchema.AppendFormat(" Type=\"{0}\" DisplayName=\"{1}\" Name=\"{2}\" InternalName=\"{2}\" StaticName=\"{2}\"", addNewField.Field.type, System.Security.SecurityElement.Escape(addNewField.Field.name), fieldContext.InternalName);

                    if (addNewField.Field.isRequired)
                        fieldSchema.Append(" Required=\"TRUE\"");

                    // DateTime fields get a date-only or date-time format. Note fields become
                    // append-only six-line text, rich with full HTML when requested. MultiChoice
                    // fields start with one choice named Default, and each of these cases closes
                    // the opening tag.
                    switch (addNewField.Field.type)
                    {
                        case SPFieldType.DateTime:
                            fieldSchema.AppendFormat(" Format=\"{0}\"", addNewField.DateOnly ? "DateOnly" : "DateTime");
                            fieldSchema.Append(">");
                            break;
                        case SPFieldType.Note:
                            fieldSchema.Append(" AppendOnly=\"TRUE\" NumLines='6' IsolateStyles='TRUE' Sortable='FALSE'");

                            if (addNewField.IsRich)
                                fieldSchema.Append(" RichText='TRUE' RichTextMode='FullHtml'");

                            fieldSchema.Append(">");
                            break;
                        case SPFieldType.MultiChoice:
                            fieldSchema.Append("><CHOICES><CHOICE>Default</CHOICE></CHOICES>");
                            break;
                    }

                    fieldSchema.Append("</Field>");
                    fieldContext.FieldXml = fieldSchema.ToString();
                    // Reset before the loop. At least one CreateField call must set it, because
                    // CreatedField.InternalName is read after the loop and sent back to the
                    // client.
                    fieldContext.CreatedField = null;
                    foreach (var list in addNewField.Lists)
                    {
                        var info = new Info() { siteURL = list.URL, listID = list.ListID };
                        BoardExtensions.CheckListPermissionsAndRun(info, new[] { SPBasePermissions.ManageLists }, Site, TraceLog, fieldContext.CreateField);
                    }
                    addNewField.Field.internalName = fieldContext.CreatedField.InternalName;
                    state.ResultJson = SerializeHelper.JSSerialize(addNewField.Field);
                }
                break;
            // Returns the fixed string "Done" and does nothing else.
            case LicenseStep.GetSPGroups:
                state.ResultJson = SerializeHelper.JSSerialize("Done");
                break;
            // Creates a list in the current web from the template's name and base template, then
            // imports the board into it under edit rights. The resulting settings are serialized
            // with dictionaries written as plain JSON objects.
            case LicenseStep.CreateBoard:
                {
                    commandContext.BoardTemplateInfo = SerializeHelper.Deserialize<BoardTemplateData>(state.SettingValue, new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
                    commandContext.BoardSettings = new BoardConfig();
                    // Lists.Add returns the new list's GUID, which addresses the list in the
                    // permission check that follows.
                    var listId = Web.Lists.Add(commandContext.BoardTemplateInfo.Data.Name, string.Empty, commandContext.BoardTemplateInfo.Data.BaseTemplate);
                    var info = new Info() { siteURL = Web.ServerRelativeUrl, listID = listId.ToString() };
                    BoardExtensions.CheckListPermissionsAndRun(info, new[] { SPBasePermissions.EditListItems }, Site, TraceLog, commandContext.ImportBoard);
                    state.ResultJson = SerializeHelper.Serialize(commandContext.BoardSettings, new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
                }
                break;
            case LicenseStep.ShowBoardTemplates:
                {
                    var s = SerializeHelper.JSDeserialize<DataSource>(state.SettingValue);
                    commandContext.BoardTemplateSource = new BoardTemplateData();
                    // Only the first list of the body's source is exported, so the body must
                    // contain at least one list.
                    var info = new Info() { siteURL = s.Lists[0].URL, listID = s.Lists[0].ListID };
                    BoardExtensions.CheckListPermissionsAndRun(info, new[] { SPBasePermissions.EditListItems }, Site, TraceLog, commandContext.ExportBoard);
                    state.ResultJson = SerializeHelper.Serialize(commandContext.BoardTemplateSource, new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });

                }
                break;
            // An unknown command throws before any response is written.
            default:
                throw new ArgumentOutOfRangeException("Unknown command");
        }

        // Written once for every command that did not throw. For most commands it is JSON; for
        // AddItem and SaveRow it is the bare item ID.
        WriteResponse(state.ResultJson);
    }
}
