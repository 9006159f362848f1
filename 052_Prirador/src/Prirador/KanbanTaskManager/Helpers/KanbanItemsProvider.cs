/*
 * Turns SharePoint list items into the Kanban board DTO: one row per swimlane, with one column per
 * configured column definition, and a card Item for each placed item. Generate drives the flow.
 * CreateLanesAndColumns must run first because GetRow and GetColumn search KanbanTasks.rows. Then,
 * for each item, GetRow picks a lane from the swimlane field (or the parent lookup field),
 * GetColumn matches the normalized column field, and Create fills the card; watchers come from an
 * ItemWatcherService and are cached per web. The second Create overload builds a single card
 * without a board, deriving raw row and column values itself. Every method records its progress in
 * an exInfo string that prefixes the message of the exception it rethrows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using Prirador.KanbanTaskManager.Api;
using Prirador.KanbanTaskManager.Configuration.v3;
using Prirador.KanbanTaskManager.Entities;
using Prirador.KanbanTaskManager.Model.Dto;
using Microsoft.SharePoint.Taxonomy;

namespace Prirador.KanbanTaskManager.Helpers {
    using Column = Prirador.KanbanTaskManager.Model.Dto.Column;
    /// <summary>
    /// Holds the swimlane provider, user id and view type for one request; KanbanTasks is rebuilt
    /// on each Generate call, so an instance only keeps the last board it built.
    /// </summary>
    public class KanbanItemsProvider {
        /// <summary>
        /// DTO object of the Kanban Board 
        /// Will be filled with lanes, columns and items
        /// </summary>
        private KanbanTasks KanbanTasks { get; set; }

        /// <summary>
        /// The configuration of the board
        /// </summary>
        private BoardConfig Config => SwimlaneProvider.Config;

        /// <summary>
        /// Source of the board configuration (Config reads through it), the site URL and the lane
        /// definitions.
        /// </summary>
        private SwimlaneProvider SwimlaneProvider { get; set; }
        /// <summary>
        /// Used by the own-tasks permission checks in Create; the second constructor leaves it at
        /// 0.
        /// </summary>
        private Int32 UserId { get; set; }
        /// <summary>
        /// Created per instance from the site URL and released by Clean.
        /// </summary>
        private ItemWatcherService _watcherService;

        /// <summary>
        /// ParentChild switches lane detection and row values from the swimlane field to the parent
        /// lookup field.
        /// </summary>
        public ViewType RequestViewType { get; private set; }

        /// <summary>
        /// Constructor for board requests, where card permissions depend on the given user id and
        /// lanes depend on the view type.
        /// </summary>
        public KanbanItemsProvider(SwimlaneProvider swimlaneProvider, int userId, ViewType viewType) {
            SwimlaneProvider = swimlaneProvider;
            UserId = userId;
            _watcherService = new ItemWatcherService(SwimlaneProvider.Site.Url);
            RequestViewType = viewType;
        }
        /// <summary>
        /// Leaves UserId at 0 and RequestViewType at its default enum value, so own-task checks in
        /// Create run against user id 0.
        /// </summary>
        public KanbanItemsProvider(SwimlaneProvider swimlaneProvider) {
            SwimlaneProvider = swimlaneProvider;
            _watcherService = new ItemWatcherService(SwimlaneProvider.Site.Url);
        }

        /// <summary>
        /// Generation of swimlanes and columns for the DTO
        /// </summary>
        private void CreateLanesAndColumns() {
            // A fresh DTO replaces any earlier board, so repeated Generate calls don't accumulate
            // rows.
            KanbanTasks = new KanbanTasks();
            // Each lane becomes a Row that keeps the lane's Value and IsDefault flag; GetRow later
            // matches items against these values.
            foreach (var l in SwimlaneProvider.GetSwimlanes(null).Lanes) {
                var row = new Row() { Value = l.Value, IsDefault = l.IsDefault };
                foreach (var c in SwimlaneProvider.Config.ColumnDefinitions) {
                    // Column keys are trimmed and lowercased so GetColumn, which normalizes the
                    // item's text the same way, can compare with ==; for example " In Progress"
                    // becomes "in progress".
                    row.columns.Add(new Column() { Value = c.Value.Trim().ToLower() });
                }

                // Each row gets its own Column objects, so the same column in two lanes holds
                // separate item lists.
                KanbanTasks.rows.Add(row);
            }
        }
        /// <summary>
        /// Clean the cache
        /// </summary>
        public void Clean() {
            // Releases the watcher service created in the constructor; call it once the provider
            // has finished producing items.
            _watcherService.Dispose();
        }

        /// <summary>
        /// Builds a smart table with data received from the provider
        /// </summary>
        /// <param name="items">Sharepoint list items</param>
        public KanbanTasks Generate(List<SPListItem> items) {
            // Reset at each item and extended at each step, so a failure message names the item
            // and the last step reached.
            string exInfo = string.Empty;
            try {
                // Counts the items placed on the board; it only appears in the progress text.
                int taskNum = default(int);
                //prepeare board for data: create lanes and columns
                CreateLanesAndColumns();
                //init listWatcher
                Dictionary<string, Dictionary<int, List<UserData>>> listWatchers = new Dictionary<string, Dictionary<int, List<UserData>>>();
                exInfo = string.Format("Generate task {0}", taskNum);
                // Items whose lane or column can't be found are skipped and produce no card.
                foreach (var item in items) {
                    exInfo = string.Format("Detect row task {0} (id={1}); ", taskNum, item.ID);

                    //get necessary lane 
                    var row = GetRow(item);
                    if (row != null) {
                        exInfo += "Detect col; ";

                        //get necessary column
                        var col = GetColumn(row, item);

                        if (col != null) {
                            //get relative URL of Web where stored Task
                            string listUrl = item.ParentList.ParentWeb.ServerRelativeUrl; 
                            //List id
                            Guid listId = item.ParentList.ID;

                            exInfo += "Check listWatchers; ";
                            // Watchers are fetched once per web and reused for later items; the
                            // cache key is the web URL alone, so the list id sent is that of the
                            // first item seen from that web.
                            if (!listWatchers.ContainsKey(listUrl)) {
                                listWatchers.Add(listUrl, _watcherService.GetListWatchers(listUrl, listId));
                            }

                            exInfo += "Get watchers; ";
                            //this part will help to send notification about item updates
                            Dictionary<int, List<UserData>> currentListWatchers = listWatchers[listUrl];

                            exInfo += "Create Kanban task; ";
                            // The card takes the matched row's and column's values rather than the
                            // item's raw text, so its rowValue and columnValue equal the board
                            // keys.
                            var ki = this.Create(row.Value, col.Value, item);

                            exInfo += "Get task watcher; ";
                            // Add watchers for item if exist
                            if (currentListWatchers.ContainsKey(item.ID)) {
                                ki.watchers = currentListWatchers[item.ID];
                            }

                            exInfo += "Add task to col; ";                            
                            col.items.Add(ki);
                            taskNum++;
                            Console.WriteLine(col);
                        }
                    }
                }

                KanbanTasks.TaskTemplate = "1234";

                return KanbanTasks;
            }
            catch (Exception ex) {
                // Failures surface as a new Exception whose message is "Function Generate: ", the
                // progress text, "<br/>" and the inner message; the original exception is not
                // attached.
                throw new Exception("Function Generate: " + exInfo + "<br/>" + ex.Message);
            }
        }

        /// <summary>
        /// Find the most suitable lane for an item
        /// </summary>
        /// <param name="item">Task</param>
        /// <returns>Suitable lane</returns>
        private Row GetRow(SPListItem item) {
            string exInfo = string.Empty;
            try {
                Row row = null;

                exInfo = "Get field; ";
                // In parent-child view lanes are keyed by the parent lookup field, otherwise by
                // the swimlane field's internal name.
                var field = FieldHelper.GetField(item.Fields, RequestViewType == ViewType.ParentChild ? SwimlaneProvider.Config.Parentlookup : SwimlaneProvider.Swimlanes.GetFieldInternalName());
                
                if (field != null) {
                    exInfo += "Get field value; ";
                    // Raw value as text; lookup and user values arrive in the "id;#text" form.
                    var value = (item[field.InternalName] ?? "").ToString();
                    string altUser = string.Empty;

                    if (field.IsTaxonomyField()) {
                        exInfo += "IsTaxonomyField; ";
                        LookupValue taxonomyLookupData = TaxonomyUtils.GetTaxonomyLookup(item, field as TaxonomyField);
                        // Taxonomy lanes are matched by the term's lookup id, not by its label.
                        value = taxonomyLookupData.id;
                    }
                    else if (field.IsUserField()) {
                        exInfo += "IsUserField; ";
                        object fValue = field.GetFieldValue(value);

                        //if this user field or item has a mask is single value user field
                        if (fValue is SPFieldUserValue) {
                            var suvUser = (SPFieldUserValue)fValue;
                            if (suvUser != null && suvUser.User != null) {
                                value = suvUser.User.LoginName;
                                altUser = string.Format("{0};#{1}", suvUser.User.ID, suvUser.User.Name);
                            }
                        }
                        else { // multi-value user fields
                            // For multi-user values the first entry with a resolved User decides
                            // the lane, so such items appear only once.
                            var muvUsers = (SPFieldUserValueCollection)fValue;
                            if (muvUsers != null && muvUsers.Count() > 0) {
                                var suvUser = muvUsers.FirstOrDefault(l => l.User != null);
                                if (suvUser != null) {
                                    value = suvUser.User.LoginName;
                                    altUser = string.Format("{0};#{1}", suvUser.User.ID, suvUser.User.Name);
                                }
                            }
                        }
                    }

                    exInfo += "Get row; ";
                    // Three modes: for the labels field a lane matches when the multi-value text
                    // contains ";#lane;#" (";#Urgent;#Later;#" matches lane "Urgent"); in
                    // parent-child view the lane value must start with the parent id plus ";#"
                    // ("12;#Design" matches a lane starting "12;#"); otherwise the value must
                    // equal the lane exactly. The first match wins.
                    row = KanbanTasks.rows.FirstOrDefault(l =>
                        l != null && field.InternalName == SwimlaneProvider.Config.LabelsFieldName
                            ? (value ?? "").Contains(";#" + l.Value + ";#")
                            : RequestViewType == ViewType.ParentChild
                                ? (l.Value ?? "").StartsWith(value.Split(';')[0] + ";#")
                                : l.Value == value
                    );

                    if (row != null) {
                        return row;
                    }
                    //failsafe for users if standard lane is missed
                    //Safeguard against user presenting in the RowValue - they might be deleted or something
                    if (!string.IsNullOrWhiteSpace(altUser)) {
                        exInfo += "Get alt; ";
                        row = KanbanTasks.rows.FirstOrDefault(l =>
                            l != null && (
                                (l.Value ?? "").StartsWith((altUser ?? "").Split(';')[0] + ";#")));
                        if (row != null) {
                            return row;
                        }
                    }
                }

                //if we came this far not found so return default lane
                exInfo += "Returns default lane; ";
                // Used when the field is missing or nothing matched; if no lane is default this is
                // null and Generate skips the item.
                row =  KanbanTasks.rows.FirstOrDefault(l => l.IsDefault);
                return row;
            }
            catch (Exception ex) {
                throw new Exception("Function GetRow: " + exInfo + "<br/>" + ex.Message);
            }
        }

        /// <summary>
        /// Search for the right column for item
        /// </summary>
        /// <param name="row">Vertical lane, to which the column belongs</param>
        /// <param name="item">Sharepoint list item</param>
        /// <returns>Suitable column</returns>
        private Column GetColumn(Row row, SPListItem item) {
            string exInfo = string.Empty;
            try {
                Column column = null;

                exInfo = "Get field; ";
                // No column field on the item, or no matching key, gives null and the item is not
                // placed.
                var field = FieldHelper.GetField(item.Fields, SwimlaneProvider.Config.ColumnFieldName);
                if (field != null) {
                    exInfo += "Get columnVal; ";
                    // Normalized like the column keys, so "Done " matches the key "done".
                    var columnVal = (item[field.InternalName] ?? "").ToString().Trim().ToLower();

                    exInfo += "Get col; ";
                    column = row.columns.FirstOrDefault(l => l.Value == columnVal);                    
                }
                return column;
            }
            catch (Exception ex) {
                throw new Exception("Function GetColumn: " + exInfo + "<br/>" + ex.Message);
            }
        }
        /// <summary>
        /// Creation of the structure to send information about one item
        /// </summary>
        /// <param name="row">The value of the lane item</param>
        /// <param name="col">The value of the column item</param>
        /// <param name="item">Task</param>
        /// <param name="rowName">Lane item name</param>
        /// <param name="addTitles">Adding the title of the column</param>
        public Item Create(string row, string col, SPListItem item, string rowName = null, bool addTitles = false) {
            string exInfo = string.Empty;
            try {
                exInfo = "Start; ";

                Item ret = new Item();
                ret.uniqId = item.UniqueId.ToString();
                ret.id = item.ID;
                // A parent is read only when subtasks are enabled, a parent lookup name is
                // configured and the item's fields contain it.
                var parentField = SwimlaneProvider.Config.UseSubtasks && !string.IsNullOrWhiteSpace(SwimlaneProvider.Config.Parentlookup) && item.Fields.ContainsFieldWithStaticName(SwimlaneProvider.Config.Parentlookup) ? FieldHelper.GetField(item.Fields, SwimlaneProvider.Config.Parentlookup) : null;

                exInfo = "parent; ";
                // "0;#" stands for no parent and yields id 0 and an empty title.
                var parent = parentField != null ? (item[SwimlaneProvider.Config.Parentlookup] ?? "0;#").ToString() : "0;#";
                exInfo = $"parentLU = '{parent}' ; ";

                int parentId = 0;
                // The id is the text before the first ';'; TryParse leaves 0 on a non-number, and
                // "15;#Setup" gives 15.
                int.TryParse(parent.Split(';').First(), out parentId);
                // In parent-child view the parent id is negated (15 becomes -15); the title is the
                // text after the last '#', and a parent counts as external when there is no parent
                // field or its lookup targets another list.
                ret.parent = new ParentItem() {
                    id = (RequestViewType == ViewType.ParentChild ? -1 : 1) * parentId,
                    title = parent.Split('#').Last(),
                    isExternal = parentField != null ? !(parentField as SPFieldLookup).IsLookupToCurrentList() : true
                };
                ret.children = new ChildrenItem();

                string nameCompleteField = "PercentComplete";

                exInfo = "isComplited; ";
                // PercentComplete may arrive as percent text or as a fraction: "100%" or 1 mark
                // the card complete, while "0.5" does not; without the field isComplited keeps its
                // default.
                if (item.Fields.ContainsFieldWithStaticName(nameCompleteField)) {
                    var percentComplete = ((item[nameCompleteField] ?? (object)0).ToString());
                    exInfo = $"isComplited={percentComplete}; ";
                    ret.isComplited = percentComplete.Contains("%") ? percentComplete == "100%" : Convert.ToDouble(percentComplete) == 1;
                }
                else {
                    exInfo = "isComplited doesn't exist; ";
                }

                ret.listID = item.ParentList.ID.ToString();
                ret.isEmpty = false;

                exInfo = "info; ";
                //Others
                ret.info = new Info() {
                    itemID = ret.id,
                    itemUniqID = ret.uniqId,
                    listID = ret.listID,
                    siteURL = item.ParentList.ParentWeb.ServerRelativeUrl
                };
                ret.isHidden = false;
                // Mention events are on when any enabled system rule is of the NewCommentMention
                // type.
                ret.useMentionEvent = this.SwimlaneProvider.Config.NotificationsDefinition.Rules.Any(nr => nr.IsSystem && !nr.IsDisabled && nr.NotificationType == NotificationRuleType.NewCommentMention);
                exInfo += "Set rowValue; ";
                ret.rowValue = row;
                // An empty rowName leaves the Item's own default in place.
                if (!string.IsNullOrEmpty(rowName)) {
                    ret.rowName = rowName;
                }

                exInfo += "Set columnValue; ";
                ret.columnValue = col;
                exInfo += "Set authorID; ";
                ret.authorID = item.GetUserFieldId("Author");
                exInfo += "Set calloutData; ";

                // Callout fields are read only when the SharePoint form is used; otherwise an
                // empty dictionary is sent.
                ret.calloutData = this.SwimlaneProvider.Config.FormDefinition.UseSPForm ? item.GetItemFieldValues(this.SwimlaneProvider.Config.CalloutDefinition.Fields) : new Dictionary<string, string>();

                // Card fields leave out the labels field, which goes to labelValues; with
                // addTitles, ID and the display title fields are added and repeated names removed.
                exInfo += "Set cardData; ";

                // If the list of prioritized columns duplicates the field headers, remove all duplicates
                ret.cardData = addTitles ? item.GetItemFieldValues(SwimlaneProvider.Config.CardFields.Where(f => f != SwimlaneProvider.Config.LabelsFieldName).ToList().Union(new List<string> { "ID" }).Union(this.SwimlaneProvider.Config.DisplayTitleFieldName).Distinct().ToList()) : item.GetItemFieldValues(SwimlaneProvider.Config.CardFields.Where(f => f != SwimlaneProvider.Config.LabelsFieldName).ToList());

                exInfo += "Set color; ";
                // The overdue border color applies only when no OverDue style rule exists, the
                // overdue field is configured, set and enabled, and its date falls before today; a
                // due date of yesterday gets the overdue color, while today keeps the normal
                // border.
                ret.color = new ItemColor() {
                    bodyColor = this.SwimlaneProvider.Config.ItemColor.bodyColor,
                    borderColor = !this.SwimlaneProvider.Config.Styles.Any(style => (style.StyleType == StyleRuleType.OverDue)) &&
                                    this.SwimlaneProvider.Config.OverdueDefinition.FieldName != null &&
                                    item[this.SwimlaneProvider.Config.OverdueDefinition.FieldName] != null &&
                                    this.SwimlaneProvider.Config.OverdueDefinition.IsEnable &&
                                    ((DateTime)item[this.SwimlaneProvider.Config.OverdueDefinition.FieldName]).Date < DateTime.Now.Date ? this.SwimlaneProvider.Config.OverdueDefinition.Color : this.SwimlaneProvider.Config.ItemColor.borderColor,
                    fontColor = this.SwimlaneProvider.Config.ItemColor.fontColor
                };

                exInfo += "Set created; ";
                ret.created = item.GetDateText("Created", true);
                ret.createdSort = item.GetIsoDateText("Created");

                exInfo += "Set displayName; ";
                // Three display title slots, each holding the display text of the configured field
                // at that index.
                ret.displayName[0] = item.GetFieldDisplayText(this.SwimlaneProvider.Config.GetDisplayTitleField(0));
                ret.displayName[1] = item.GetFieldDisplayText(this.SwimlaneProvider.Config.GetDisplayTitleField(1));
                ret.displayName[2] = item.GetFieldDisplayText(this.SwimlaneProvider.Config.GetDisplayTitleField(2));

                ret.displayNameField[0] = this.SwimlaneProvider.Config.GetDisplayTitleField(0);
                ret.displayNameField[1] = this.SwimlaneProvider.Config.GetDisplayTitleField(1);
                ret.displayNameField[2] = this.SwimlaneProvider.Config.GetDisplayTitleField(2);

                exInfo += "Set dueDate; ";
                ret.dueDate = item.GetIsoDateText(this.SwimlaneProvider.Config.OverdueDefinition.FieldName);
                ret.dueDateStr = item.GetDateText(this.SwimlaneProvider.Config.OverdueDefinition.FieldName, false);
                // Counts item versions where the comments field has a value; -1 when no comments
                // field is configured.
                ret.commentsCount = !string.IsNullOrWhiteSpace(this.SwimlaneProvider.Config.CommentsFieldName) ? item.Versions.Cast<SPListItemVersion>().Count(a => a[this.SwimlaneProvider.Config.CommentsFieldName] != null) : -1;

                ret.dueDateField = this.SwimlaneProvider.Config.OverdueDefinition.FieldName;
                ret.editorID = item.GetUserFieldId("Editor");

                // Users are read from the configured user field twice, once for IDs and once for
                // login names, in the same order.
                ret.usersIds = item.GetUserFieldUsers(this.SwimlaneProvider.Config.UserField).Select(u => u.ID).ToList();
                ret.usersLogins = item.GetUserFieldUsers(this.SwimlaneProvider.Config.UserField).Select(u => u.LoginName).ToList();
                ret.isReadOnly = !item.DoesUserHavePermissions(SPBasePermissions.EditListItems);
                // Editing needs edit permission; in own-tasks mode the user must also own the task
                // or be in a permitted group, and when the group check returns null authorship
                // decides instead.
                ret.isEnable = !ret.isReadOnly && (!SwimlaneProvider.Config.Permission.IsOwnTasksMode || item.IsTaskOwner(SwimlaneProvider.Config, UserId) || (item.IsUserInGroups(SwimlaneProvider.Config, UserId, ret.usersIds) ?? item.IsAuthoredBy(SwimlaneProvider.Config, UserId)));
                ret.modified = item.GetDateText("Modified", true);
                ret.modifiedSort = item.GetIsoDateText("Modified");

                // Raw text of the first sort field, or empty when none is configured.
                ret.sortFieldValue = string.IsNullOrEmpty(SwimlaneProvider.Config.GetFirstSortField()) ? "" : (item[SwimlaneProvider.Config.GetFirstSortField()] ?? "").ToString();
                ret.name = item.Title;

                exInfo += "Set order; ";
                // -1 marks the card as unordered when sorting is disabled.
                ret.order = SwimlaneProvider.Config.AllowSorting ? item.GetOrderValue() : -1;
                // Callers replace this with real watchers: Generate from its cache, the other
                // overload from the service.
                ret.watchers = new List<UserData>();

                // Users may unwatch when any enabled system rule lets them unsubscribe.
                ret.canUnwatch = this.SwimlaneProvider.Config.NotificationsDefinition.Rules.Count(rule => rule.IsSystem && !rule.IsDisabled && rule.UsersCanUnsubscribe) > 0;
                ret.defaultSortValue = item.GetRawValueText(SwimlaneProvider.Config.GetFirstSortField());

                ret.labelValues = item.SplitMultiValue(SwimlaneProvider.Config.LabelsFieldName);

                exInfo += "Set StyleRule; ";
                // Enabled styles are reversed, then ordered with system styles first and by
                // StyleType descending; the sort is stable, so ties keep the reversed config
                // order.
                var activeStyles = this.SwimlaneProvider.Config.Styles?.Where(s => !s.IsDisabled).Reverse().OrderByDescending(s => s.IsSystem).ThenByDescending(a => a.StyleType);
                // MatchesItem is evaluated lazily as the loop below runs.
                var suitableStyles = activeStyles?.Where(a => a.MatchesItem(item.ParentList.ParentWeb, item));

                if (suitableStyles != null)
                    foreach (var styleColor in suitableStyles) {
                        // Styles apply in sequence, so later ones, non-system styles among them,
                        // overwrite colors set by earlier ones.
                        ApplyColor(styleColor.ItemColor, ret);
                    }
                return ret;
            }
            catch (Exception ex) {
                throw new Exception("Function Create: " + exInfo + "<br/>" + ex.Message);
            }
        }
        /// <summary>
        /// Builds a new ItemColor where empty style parts keep the card's current value; a style
        /// with only fontColor set changes only the font.
        /// </summary>
        internal static void ApplyColor(ItemColor StyleColor, Item extendedKanbanItem) {
            extendedKanbanItem.color = new ItemColor() {
                bodyColor = string.IsNullOrEmpty(StyleColor.bodyColor) ? extendedKanbanItem.color.bodyColor : StyleColor.bodyColor,
                borderColor = string.IsNullOrEmpty(StyleColor.borderColor) ? extendedKanbanItem.color.borderColor : StyleColor.borderColor,
                fontColor = string.IsNullOrEmpty(StyleColor.fontColor) ? extendedKanbanItem.color.fontColor : StyleColor.fontColor
            };
        }
        /// <summary>
        /// Creation of the structure to send information about one item
        /// </summary>
        /// <param name="item">Task</param>
        /// <param name="addTitles">Adding the title of the column</param>
        /// <param name="swimlaneInternalName">Internal name of swimlane field</param>
        public Item Create(SPListItem item, bool addTitles = false, string swimlaneInternalName = "") {
            // Builds a card for one item without a board; row and column come straight from the
            // item's fields.
            string row = "";
            string col = "";
            string rowName = "";

            SPField fieldColumn = FieldHelper.GetField(item.Fields, this.SwimlaneProvider.Config.ColumnFieldName);
            if (fieldColumn != null)
                col = (item[fieldColumn.InternalName] ?? "").ToString();

            // An explicit swimlane field name wins; otherwise the parent lookup in parent-child
            // view, else the swimlane field.
            string fieldViewInternalName = !string.IsNullOrWhiteSpace(swimlaneInternalName) ? swimlaneInternalName : RequestViewType == ViewType.ParentChild ? this.SwimlaneProvider.Config.Parentlookup : this.SwimlaneProvider.Swimlanes.GetFieldInternalName();

            SPField fieldView = FieldHelper.GetField(item.Fields, fieldViewInternalName);
            if (fieldView != null) {
                row = (item[fieldView.InternalName] ?? "").ToString();

                // Display text of the lane field; for taxonomy fields the term name replaces it
                // below.
                rowName = item.GetFieldDisplayText(fieldView.InternalName);

                if (fieldView.IsTaxonomyField()) {
                    LookupValue taxonomyLookupData = TaxonomyUtils.GetTaxonomyLookup(item, fieldView as TaxonomyField);
                    row = taxonomyLookupData.id;
                    rowName = taxonomyLookupData.name;
                }
                else if (fieldView.IsUserField()) {
                    // Only single-value user fields are handled here; the lane key becomes the
                    // login name, in line with GetRow. A multi-user value keeps its raw text.
                    SPFieldUserValue suvUser = fieldView.GetFieldValue(row) as SPFieldUserValue;
                    if (suvUser != null && suvUser.User != null) {
                        row = suvUser.User.LoginName;
                    }
                }
            }

            var kanbanItem = Create(row, col, item, rowName, addTitles);
            kanbanItem.useMentionEvent = this.SwimlaneProvider.Config.NotificationsDefinition.Rules.Any(nr => nr.IsSystem && !nr.IsDisabled && nr.NotificationType == NotificationRuleType.NewCommentMention);
            // Watchers are fetched per item from the service instead of a per-web cache.
            kanbanItem.watchers = _watcherService.GetWatchers(item);

            // In parent-child view a card with parent id 0 takes its row title from the lookup's
            // target field, which requires the lane field to be a lookup.
            if (RequestViewType == ViewType.ParentChild && kanbanItem.parent.id == 0 && fieldView != null) {
                kanbanItem.parentChildRowTitle = ((item[((SPFieldLookup)fieldView).LookupField] ?? "").ToString());
            }

            return kanbanItem;
        }
    }
}
