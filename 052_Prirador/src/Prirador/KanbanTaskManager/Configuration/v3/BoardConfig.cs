/*
 * Defines the board configuration, which is written to and read from JSON through the data
 * contract serializer. It also supplies defaults for a fresh board, a set of built-in actions, and
 * a builder that derives a complete starting configuration from a SharePoint list. The list-based
 * constructor first chains to the parameterless one so that every collection exists. It then walks
 * the list's fields to pick the column, swimlane, title, user, comment, label, subtask and
 * due-date fields. After that it adds sources, views, actions, due-date filters and notification
 * rules, and finally hands the object to KanbanConfigLoader.ApplyGlobalDefaults. ToJson wraps the
 * serialized object under a "configuration" property, GetRequiredFieldNames gathers every field
 * name the configuration refers to, and SystemActions and SetTotalDecimalPlaces read
 * SPContext.Current, so they need a SharePoint request context.
 */
using Microsoft.SharePoint;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using Prirador.KanbanTaskManager.Entities;
using Prirador.KanbanTaskManager.Helpers;
using Prirador.KanbanTaskManager.Models.Configuration.v3;

namespace Prirador.KanbanTaskManager.Configuration.v3 {
    /// <summary>
    /// Data contract for the whole board: each JSON property name comes from its DataMember Name,
    /// so ViewsNames is written as "viewsNames" while ListUrl keeps its capital letters. The same
    /// fifteen nested types are listed both as KnownType and as ServiceKnownType. KnownType lets
    /// the data contract serializer accept those types where a member is declared with a base type
    /// or object.
    /// </summary>
    [Serializable]
    [ServiceKnownType(typeof(ColumnDefinition))]
    [KnownType(typeof(FormDefinition))]
    [KnownType(typeof(ItemColor))]
    [KnownType(typeof(LookupFieldData))]
    [ServiceKnownType(typeof(CalloutDefinition))]
    [ServiceKnownType(typeof(UserDefinition))]
    [ServiceKnownType(typeof(SwimlaneCollection))]
    [KnownType(typeof(DataSourceExt))]
    [KnownType(typeof(ActionDefinition))]
    [KnownType(typeof(FilterDefinition))]
    [KnownType(typeof(StyleRuleDefinition))]
    [KnownType(typeof(PermissionDefinition))]
    [KnownType(typeof(DataSource))]
    [KnownType(typeof(OverdueDefinition))]
    [KnownType(typeof(NotificationsDefinition))]
    [ServiceKnownType(typeof(FormDefinition))]
    [ServiceKnownType(typeof(DataSource))]
    [ServiceKnownType(typeof(OverdueDefinition))]
    [ServiceKnownType(typeof(NotificationsDefinition))]
    [KnownType(typeof(ColumnDefinition))]
    [DataContract]
    [ServiceKnownType(typeof(LookupFieldData))]
    [ServiceKnownType(typeof(DataSourceExt))]
    [ServiceKnownType(typeof(PermissionDefinition))]
    [KnownType(typeof(SwimlaneCollection))]
    [KnownType(typeof(UserDefinition))]
    [KnownType(typeof(CalloutDefinition))]
    [ServiceKnownType(typeof(ItemColor))]
    [ServiceKnownType(typeof(ActionDefinition))]
    [ServiceKnownType(typeof(FilterDefinition))]
    [ServiceKnownType(typeof(StyleRuleDefinition))]
    public class BoardConfig {

        /// <summary>
        /// Titles of the selected views, kept in step with Views; the list-based constructor adds
        /// the default view's title here.
        /// </summary>
        [DataMember(Name = "viewsNames")]
        public List<string> ViewsNames { get; set; }
        /// <summary>
        /// Maps a list ID string to the IDs of the views chosen for that list; ToJson's simple
        /// dictionary format writes it as a JSON object keyed by list ID.
        /// </summary>
        [DataMember(Name = "views")]
        public Dictionary<string, List<string>> Views { get; set; }
        /// <summary>
        /// Maps a list ID string to the ID of that list's default view. It is marked not required,
        /// so JSON without this key still deserializes, but the property is then null because the
        /// serializer does not run the constructor.
        /// </summary>
        [DataMember(Name = "defaultView", IsRequired = false)]
        public Dictionary<string, string> DefaultView { get; set; }

        /// <summary>
        /// Also optional in JSON; when the key is absent the int stays 0.
        /// </summary>
        [DataMember(Name = "kanbanDefaultType", IsRequired = false)]
        public int kanbanDefaultType { get; set; }

        /// <summary>
        /// Internal name of the field whose values define the board's columns; ParseStatusField
        /// sets it from the Status field, and GetRequiredFieldNames always requests it.
        /// </summary>
        [DataMember(Name = "columnFieldName")]
        public String ColumnFieldName { get; set; }
        /// <summary>
        /// One entry per board column, in display order, built from the status choices by
        /// ParseStatusField; SetTotalDecimalPlaces expects every entry's Totals to be non-null.
        /// </summary>
        [DataMember(Name = "columnDefinitions")]
        public List<ColumnDefinition> ColumnDefinitions { get; set; }
        /// <summary>
        /// Swimlane settings; when its Field is set, GetRequiredFieldNames adds that field's
        /// internal name.
        /// </summary>
        [DataMember(Name = "swimlanes")]
        public SwimlaneCollection Swimlanes { get; set; }
        /// <summary>
        /// Lists the board reads from, each given by list ID and parent web URL.
        /// </summary>
        [DataMember(Name = "source")]
        public DataSource Source { get; set; }
        /// <summary>
        /// Fuller description of the same sources, with the web's URL, title and description plus
        /// list data.
        /// </summary>
        [DataMember(Name = "sourceExt")]
        public DataSourceExt SourceExt { get; set; }
        /// <summary>
        /// Title field names; the list-based constructor makes a three-slot array with only slot 0
        /// filled, and GetRequiredFieldNames reads slot 0, so the array must exist and have that
        /// slot.
        /// </summary>
        [DataMember(Name = "titleFieldName")]
        public String[] TitleFieldName { get; set; }
        /// <summary>
        /// Sort field names in priority order; GetFirstSortField returns the first entry, which is
        /// null in the default one-element list.
        /// </summary>
        [DataMember(Name = "sortFieldNames")]
        public List<String> SortFieldNames { get; set; }
        [DataMember(Name = "name")]
        public String Name { get; set; }
        [DataMember(Name = "description")]
        public String Description { get; set; }
        /// <summary>
        /// Fields shown in a card's title, one per slot; slots may be null, and
        /// GetDisplayTitleField returns null for a slot past the end.
        /// </summary>
        [DataMember(Name = "displayTitleFieldName")]
        public String[] DisplayTitleFieldName { get; set; }
        /// <summary>
        /// Internal name of the comments field, set only when the list has a KanbanComments field.
        /// </summary>
        [DataMember(Name = "commentsFieldName")]
        public String CommentsFieldName { get; set; }
        /// <summary>
        /// Whether cards hide fields with empty values; list-built boards leave this false while
        /// setting CalloutFieldsHideEmpty to true.
        /// </summary>
        [DataMember(Name = "cardFieldsHideEmpty")]
        public Boolean CardFieldsHideEmpty { get; set; }
        [DataMember(Name = "calloutFieldsHideEmpty")]
        public Boolean CalloutFieldsHideEmpty { get; set; }
        /// <summary>
        /// Name of the user field; the list-based constructor stores the literal "AssignedTo" here
        /// rather than a field's internal name, and GetRequiredFieldNames adds it as it stands.
        /// </summary>
        [DataMember(Name = "userField")]
        public String UserField { get; set; }
        [DataMember(Name = "avatarUrlFormat")]
        public String AvatarUrlFormat { get; set; }
        /// <summary>
        /// Has no DataMember attribute, so under DataContract rules it is neither written by ToJson
        /// nor read from JSON; it exists only on the in-memory object.
        /// </summary>
        public String GlobalAvatarUrlFormat { get; set; }
        /// <summary>
        /// Card size code: 1 for boards built from a list, and 0 when the object is deserialized
        /// from JSON without this key.
        /// </summary>
        [DataMember(Name = "cardSize")]
        public Int32 CardSize { get; set; }
        [DataMember(Name = "prependIdToTitle")]
        public Boolean PrependIdToTitle { get; set; }
        [DataMember(Name = "userDefinition")]
        public UserDefinition UserDefinition { get; set; }
        [DataMember(Name = "calloutDefinition")]
        public CalloutDefinition CalloutDefinition { get; set; }
        /// <summary>
        /// Internal names of fields shown on cards; the list-based constructor adds the Priority
        /// and KanbanLabels fields when they exist.
        /// </summary>
        [DataMember(Name = "cardFields")]
        public List<String> CardFields { get; set; }
        [DataMember(Name = "formDefinition")]
        public FormDefinition FormDefinition { get; set; }
        /// <summary>
        /// Starts as the shared ItemColor.Default value rather than a new instance.
        /// </summary>
        [DataMember(Name = "itemColor")]
        public ItemColor ItemColor { get; set; }
        /// <summary>
        /// Style rules; GetRequiredFieldNames reads each condition's Field.InternalName, so every
        /// condition needs a non-null Field.
        /// </summary>
        [DataMember(Name = "styles")]
        public List<StyleRuleDefinition> Styles { get; set; }
        [DataMember(Name = "filters")]
        public List<FilterDefinition> Filters { get; set; }
        [DataMember(Name = "actions")]
        public List<ActionDefinition> Actions { get; set; }
        /// <summary>
        /// Switches actions on; it is false for an empty config and true once the list-based
        /// constructor has copied in SystemActions.
        /// </summary>
        [DataMember(Name = "actionsIsOn")]
        public Boolean ActionsIsOn { get; set; }
        [DataMember(Name = "permission")]
        public PermissionDefinition Permission { get; set; }
        /// <summary>
        /// Includes folder items; off in an empty config, on for list-built boards.
        /// </summary>
        [DataMember(Name = "includeFolder")]
        public Boolean IncludeFolder { get; set; }
        [DataMember(Name = "allowCreateNewItem")]
        public Boolean AllowCreateNewItem { get; set; }
        [DataMember(Name = "allowFastCreateNewItem")]
        public Boolean AllowFastCreateNewItem { get; set; }
        /// <summary>
        /// Content type used for quick creation; changing the DataMember Name changes the JSON key
        /// the serializer writes and expects.
        /// </summary>
        [DataMember(Name = "fastCreateNewItemContenType")]
        public String FastCreateNewItemContenType { get; set; }
        [DataMember(Name = "allowEditFromCard")]
        public Boolean AllowEditFromCard { get; set; }
        [DataMember(Name = "useHorizontalScroll")]
        public Boolean UseHorizontalScroll { get; set; }
        /// <summary>
        /// How filters are combined; both constructors set the string "And".
        /// </summary>
        [DataMember(Name = "operatorUnionFilter")]
        public String OperatorUnionFilter { get; set; }

        /// <summary>
        /// First day of the week as an integer; both constructors set 0.
        /// </summary>
        [DataMember(Name = "firstDayOfWeek")]
        public Int32 FirstDayOfWeek { get; set; }
        [DataMember(Name = "sortDesc")]
        public Boolean SortDesc { get; set; }
        [DataMember(Name = "disableFastCreation")]
        public Boolean DisableFastCreation { get; set; }
        [DataMember(Name = "allowSorting")]
        public Boolean AllowSorting { get; set; }
        [DataMember(Name = "allowFilterByUser")]
        public Boolean AllowFilterByUser { get; set; }
        /// <summary>
        /// Notification settings; the list-based constructor switches on AssignNotify and appends
        /// five message rules.
        /// </summary>
        [DataMember(Name = "notificationsDefinition")]
        public NotificationsDefinition NotificationsDefinition { get; set; }
        /// <summary>
        /// Due-date marking; when it is non-null with IsEnable true, GetRequiredFieldNames adds its
        /// FieldName.
        /// </summary>
        [DataMember(Name = "overdueDefinition")]
        public OverdueDefinition OverdueDefinition { get; set; }
        [DataMember(Name = "disableDragDrop")]
        public Boolean DisableDragDrop { get; set; }
        /// <summary>
        /// Turned on by the list-based constructor only when a ParentID field exists, together with
        /// Parentlookup.
        /// </summary>
        [DataMember(Name = "useSubtasks")]
        public Boolean UseSubtasks { get; set; }
        [DataMember(Name = "allowMultiLevelSubtasks")]
        public Boolean AllowMultiLevelSubtasks { get; set; }
        [DataMember(Name = "parentlookup")]
        public String Parentlookup { get; set; }
        [DataMember(Name = "parentlookupIsExternal")]
        public bool ParentlookupIsExternal { get; set; }
        [DataMember(Name = "disableWatchers")]
        public Boolean DisableWatchers { get; set; }
        /// <summary>
        /// The JSON key countForFirstAndLatestColumns differs from the property name.
        /// </summary>
        [DataMember(Name = "countForFirstAndLatestColumns")]
        public Boolean ShowCountForFirstAndLatestColumns { get; set; }
        [DataMember(Name = "labelsFieldName")]
        public String LabelsFieldName { get; set; }
        /// <summary>
        /// Label names with colours; list-built boards start with a single "Default" entry.
        /// </summary>
        [DataMember(Name = "labelsColors")]
        public List<LabelDefinition> LabelsColors { get; set; }
        [DataMember(Name = "labelsColorSuggestedJson")]
        public string LabelsColorSuggestedJson { get; set; }
        [DataMember(Name = "allowAddLabels")]
        public Boolean AllowAddLabels { get; set; }
        [DataMember(Name = "hideNotification")]
        public Boolean HideNotification { get; set; }
        [DataMember(Name = "webPartUrl")]
        public String WebPartUrl { get; set; }
        [DataMember(Name = "wpVersion")]
        public String WPVersion { get; set; }

        [DataMember(Name = "ListUrl")]
        public String ListUrl { get; set; }

        /// <summary>
        /// Configuration format number; the parameterless constructor sets 4, and the list-based
        /// one inherits it by chaining.
        /// </summary>
        [DataMember(Name = "version")]
        public Int32 Version { get; set; }

        /// <summary>
        /// Sets empty collections and basic defaults for a new in-memory board. The data contract
        /// serializer does not call this constructor when reading JSON. A deserialized BoardConfig
        /// therefore has null collections and zero or false values wherever the JSON lacks a key.
        /// </summary>
        public BoardConfig()
        {
            ViewsNames = new List<string>();
            Views = new Dictionary<string, List<string>>();
            DefaultView = new Dictionary<string, string>();
            ColumnDefinitions = new List<ColumnDefinition>();
            Swimlanes = new SwimlaneCollection();
            Source = new DataSource();
            SourceExt = new DataSourceExt();
            UserDefinition = new UserDefinition();
            CalloutDefinition = new CalloutDefinition();
            CardFields = new List<string>();
            FormDefinition = new FormDefinition();
            ItemColor = ItemColor.Default;
            Styles = new List<StyleRuleDefinition>();
            Filters = new List<FilterDefinition>();
            Actions = new List<ActionDefinition>();
            ActionsIsOn = false;
            Permission = new PermissionDefinition();
            NotificationsDefinition = new NotificationsDefinition();
            OverdueDefinition = new OverdueDefinition();
            // A list holding one null entry, not an empty list; GetFirstSortField passes its Any
            // check and returns that null, so no sort field is chosen.
            SortFieldNames = new List<string> { null };
            AllowEditFromCard = true;
            OperatorUnionFilter = "And";
            FirstDayOfWeek = 0;
            UseHorizontalScroll = false;
            HideNotification = false;
            LabelsColors = new List<LabelDefinition>();
            Version = 4;
        }

        /// <summary>
        /// Builds two built-in action definitions from scratch on each read, so a caller can change
        /// the result without affecting other copies. Both are disabled and flagged isSystem. The
        /// first one's user value is built from SPContext.Current.Web.CurrentUser, so reading this
        /// property needs a SharePoint request context with a current web and user.
        /// </summary>
        public static List<ActionDefinition> SystemActions {
            get {
                List<ActionDefinition> res = new List<ActionDefinition>();
                res.Add(new ActionDefinition() {
                    AddLocale = "add_action_assign",
                    TipLocale = "action_assign_tip",
                    Data = new List<ActionData>()
                    {
                        new ActionData
                        {
                            // Assign action: its one condition is the column equal to "In
                            // Progress". The entry flagged IsEffector has no operator and carries
                            // the current user as its user value. It is the only one of the two
                            // with AvailableAuto set.
                            NameLocale = "action_assign_title",
                            Name = "",
                            IsEnable = false,
                            isSystem = true,
                             AvailableAuto = true,
                            Fields = new ActionField[] {
                                new ActionField(){
                                    ConditionOperator = "Eq",
                                    ConditionField = "column",
                                    StringValue = "In Progress",
                                    UserValue = null,
                                    LookupValue = string.Empty

                                },
                                new ActionField(){
                                    ConditionOperator = null,
                                    ConditionField = "user",
                                    StringValue = null,
                                    IsEffector = true,
                                    UserValue = new UserData[]{
                                        new UserData(SPContext.Current.Web.CurrentUser, "", SPContext.Current.Web)
                                    },
                                    LookupValue = string.Empty
                                }
                            }
                        }
                    }
                });

                res.Add(new ActionDefinition() {
                    AddLocale = "add_bulk_assign",
                    TipLocale = "action_bulk_tip",
                    Data = new List<ActionData>()
                    {
                        new ActionData
                        {
                            // Bulk action: two conditions, column equal to "Not Started" and
                            // swimlane equal to "Internal project", then an IsEffector entry with
                            // no operator holding the swimlane value "External project";
                            // AvailableAuto is false.
                            NameLocale = "action_bulk_title",
                            Name = "",
                            IsEnable = false,
                            isSystem = true,
                            AvailableAuto = false,
                            Fields =
                                new[]
                                {
                                    new ActionField()
                                    {
                                        ConditionOperator = "Eq",
                                        ConditionField = "column",
                                        StringValue = "Not Started",
                                        UserValue = null,
                                        LookupValue = string.Empty
                                    },
                                    new ActionField()
                                    {
                                        ConditionOperator = "Eq",
                                        ConditionField = "swimlane",
                                        StringValue = "Internal project",
                                        UserValue = null,
                                        LookupValue = string.Empty
                                    },
                                    new ActionField()
                                    {
                                        ConditionOperator = null,
                                        ConditionField = "swimlane",
                                        StringValue = "External project",
                                        IsEffector = true,
                                        UserValue = null,
                                        LookupValue = string.Empty
                                    }
                                }
                        }
                    }
                });
                return res;
            }
        }

        /// <summary>
        /// Builds a starting configuration from a SharePoint list. It chains to the parameterless
        /// constructor so every collection exists before the field loop adds to them. It then sets,
        /// in order, the field-based choices, the sources and views, fixed defaults, actions,
        /// filters and notification rules, and applies global defaults last.
        /// </summary>
        internal BoardConfig(SPList List) : this() {
            // Stops with a Guard error when the list is null, before any field or property of it
            // is read.
            Guard.ThrowIfNull(List, "List");
            Guard.ThrowIfNull(List, "TargetList");

            var fields = List.Fields;
            // List-built boards include folders and allow filtering by user, keep watchers on, and
            // keep first and last column counts off.
            IncludeFolder = true;
            AllowFilterByUser = true;
            DisableWatchers = false;
            ShowCountForFirstAndLatestColumns = false;
            // Stays null unless the list has a DueDate or TaskDueDate field; the five due-date
            // filters below are built with whatever it holds at that point.
            FieldInfo targetField = null;
            // Replaced with a fresh list before the loop fills it with the Priority and
            // KanbanLabels fields.
            CardFields = new List<string>();
            // Each field is handled twice: first it may join the form fields, then its StaticName
            // picks a role. Matching uses StaticName, but what gets stored is always the
            // InternalName.
            foreach (SPField f in fields) {
                // Only fields that are editable, visible and not listed in
                // Constants.ExcludedFields go on the form.
                if (!f.ReadOnlyField && !f.Hidden && !Constants.ExcludedFields.Contains(f.InternalName)) {
                    FormDefinition.Fields.Add(f.InternalName);
                }

                switch (f.StaticName) {
                    case "Status":
                        // The Status field's choices become the board columns; see
                        // ParseStatusField for their order and WIP limits.
                        ParseStatusField(f);
                        break;
                    case "KanbanProjects":
                        // KanbanProjects becomes a choice-typed swimlane field. Dragging, the
                        // default dropping dialog, a default lane, dynamic lanes and hiding empty
                        // lanes are all switched on, and the field is also shown in the callout.
                        Swimlanes.Field = new FieldInfo() { InternalName = f.InternalName, Type = "Choice" };
                        Swimlanes.AllowDrag = true;
                        Swimlanes.ShowDefaultDroppingDialog = true;
                        Swimlanes.AddDefault = true;
                        Swimlanes.IsDynamic = true;
                        Swimlanes.HideEmpty = true;
                        CalloutDefinition.Fields.Add(f.InternalName);
                        break;
                    case "Priority":
                        CardFields.Add(f.InternalName);
                        break;
                    case "Title":
                        // Sets three title slots. TitleFieldName keeps only the title in slot 0,
                        // leaving slots 1 and 2 null. DisplayTitleFieldName shows "ID" and then
                        // the title, with slot 2 null, and GetRequiredFieldNames later drops the
                        // null slots.
                        TitleFieldName = new string[3];
                        DisplayTitleFieldName = new string[3];
                        TitleFieldName[0] = f.InternalName;
                        DisplayTitleFieldName[0] = "ID";
                        DisplayTitleFieldName[1] = f.InternalName;
                        DisplayTitleFieldName[2] = null;
                        break;
                    case "AssignedTo":
                        // Replaces the default user definition outright, showing the assigned user
                        // as a circular avatar.
                        UserDefinition = new UserDefinition() { AvatarType = Enums.AvatarType.Circle, FieldName = f.InternalName, ShowAs = Enums.ShowUserAs.Avatar };
                        break;
                    case "Body":
                        CalloutDefinition.Fields.Add(f.InternalName);
                        break;
                    case "KanbanComments":
                        CommentsFieldName = f.InternalName;
                        break;
                    case "KanbanLabels":
                        // The labels field goes onto cards and is added to the form again, even if
                        // the editable check above already added it; GetRequiredFieldNames removes
                        // such duplicates.
                        LabelsFieldName = f.InternalName;
                        CardFields.Add(f.InternalName);
                        this.FormDefinition.Fields.Add(f.InternalName);
                        break;
                    case "ParentID":
                        // A ParentID field turns subtasks on and becomes the parent lookup.
                        UseSubtasks = true;
                        Parentlookup = f.InternalName;
                        break;
                    // Both due-date names share this branch. If a list has both fields, each is
                    // added to the callout, but the one met later in field order decides the
                    // overdue definition and targetField.
                    case "DueDate":
                    case "TaskDueDate":
                        CalloutDefinition.Fields.Add(f.InternalName);
                        // Overdue marking uses this field, with colour #ff0000 and the check
                        // switched on.
                        this.OverdueDefinition = new OverdueDefinition { Color = "#ff0000", FieldName = f.InternalName, IsEnable = true };
                        targetField = new FieldInfo(f);
                        break;
                }
            }


            // An untitled list gives an empty board name instead of null.
            Name = List.Title ?? "";
            // Source and SourceExt both point at this single list and its parent web.
            var source = new DataSource();
            source.Lists = new List<SourceListData>() {
                new SourceListData()
                {
                    ListID = List.ID.ToString(),
                    URL = List.ParentWebUrl
                }
            };

            Source = source;
            SourceExt = new DataSourceExt
            {
                Data = new List<DSData>() {
                    new DSData() {
                        Web = new WebData
                        {
                            Url = List.ParentWebUrl,
                            Name = List.ParentWeb.Title,
                            Description = List.ParentWeb.Description
                        },
                        List = new ListData(List)
                    }
                },
                ShowDefaultDroppingDialog = false,
                ContentType = null
            };
            // Both dictionaries start empty, so Add cannot meet a duplicate key here. The list ID
            // keys both the default view ID and a one-item view list, and ViewsNames gets that
            // view's title.
            DefaultView.Add(List.ID.ToString(), List.DefaultView.ID.ToString());
            Views.Add(List.ID.ToString(), new List<string>() { List.DefaultView.ID.ToString() });
            ViewsNames.Add(List.DefaultView.Title);
            AllowSorting = true;
            SortDesc = false;
            SortFieldNames = new List<string> { null };
            UserField = "AssignedTo";
            AllowAddLabels = true;
            // Each list-built board starts with one label, "Default", coloured #828fd2.
            LabelsColors = new List<LabelDefinition>() { new LabelDefinition() { Name = "Default", Color = "#828fd2" } };
            CardFieldsHideEmpty = false;
            CalloutFieldsHideEmpty = true;
            AvatarUrlFormat = String.Empty;
            CardSize = 1;
            StringExtensions.MoveToEnd(CalloutDefinition.Fields, "Body");
            // Assignment notifications start switched on.
            NotificationsDefinition.AssignNotify = true;
            AllowCreateNewItem = true;
            AllowFastCreateNewItem = true;
            AllowEditFromCard = true;
            UseHorizontalScroll = true;
            FirstDayOfWeek = 0;
            DisableDragDrop = false;
            OperatorUnionFilter = "And";
            // Actions are turned on and the two built-in actions appended; SystemActions builds
            // new objects on each read, so this board shares them with no other.
            ActionsIsOn = true;
            foreach (ActionDefinition action in SystemActions) {
                this.Actions.Add(action);
            }


            // Five due-date filters follow, all disabled and all conditioned on targetField. Each
            // name is chosen by an exact match of KanbanCulture.Culture.Name against "pl", "de"
            // and "ru". Any other value, including a longer one such as "pl-PL", gets the English
            // name. Condition values are strings of count, unit, direction and anchor, such as
            // "1;days;after;today".
            var dueDateInTheNextDayFilter = new FilterDefinition {
                Name = (KanbanCulture.Culture.Name == "pl" ? "Termin następnego dnia"
                   : (KanbanCulture.Culture.Name == "de" ? "Am nächsten Tag fällig"
                   : (KanbanCulture.Culture.Name == "ru" ? "Срок истекает завтра" :
                   "Due in the next day"))),
                IsEnable = false,
                Conditions = new List<CamlCondition>() {
                 new CamlCondition { Field = targetField, Operator = "Eq", Value = "1;days;after;today", Block =1,Group =1}
                }

            };
            this.Filters.Add(dueDateInTheNextDayFilter);

            // Two conditions in block 1 but in separate groups: Leq caps the date at 7 days after
            // today, and Geq holds it at or after today.
            var dueDateInTheNext7DaysFilter = new FilterDefinition {
                Name = (KanbanCulture.Culture.Name == "pl" ? "Termin realizacji w ciągu najbliższych 7 dni"
                   : (KanbanCulture.Culture.Name == "de" ? "In den nächsten 7 Tagen fällig"
                   : (KanbanCulture.Culture.Name == "ru" ? "Срок истекает через 7 дней" :
                   "Due in the next 7 days"))),
                IsEnable = false,
                Conditions = new List<CamlCondition>() {
                 new CamlCondition { Field = targetField, Operator = "Leq", Value = "7;days;after;today", Block =1,Group =1},
                 new CamlCondition { Field = targetField, Operator = "Geq", Value = "0;days;after;today" ,Block =1,Group =2}
                }

            };
            this.Filters.Add(dueDateInTheNext7DaysFilter);

            // Same shape as the 7-day filter, with the upper bound moved to 30 days.
            var dueDateInTheNext30DaysFilter = new FilterDefinition {
                Name = (KanbanCulture.Culture.Name == "pl" ? "Termin płatności to 30 dni"
                   : (KanbanCulture.Culture.Name == "de" ? "In 30 Tagen fällig"
                   : (KanbanCulture.Culture.Name == "ru" ? "Срок истекает через 30 дней" :
                   "Due in 30 days"))),
                IsEnable = false,
                Conditions = new List<CamlCondition>() {
                 new CamlCondition { Field = targetField, Operator = "Leq", Value = "30;days;after;today", Block =1,Group =1},
                 new CamlCondition { Field = targetField, Operator = "Geq", Value = "0;days;after;today" ,Block =1,Group =2}
                }

            };
            this.Filters.Add(dueDateInTheNext30DaysFilter);

            // A single Leq condition at one day before today.
            var dueDateOverdueFilter = new FilterDefinition {
                Name = (KanbanCulture.Culture.Name == "pl" ? "Zaległy"
                   : (KanbanCulture.Culture.Name == "de" ? "Überfällig"
                   : (KanbanCulture.Culture.Name == "ru" ? "Просрочено" :
                   "Overdue"))),
                IsEnable = false,
                Conditions = new List<CamlCondition>() {
                 new CamlCondition { Field = targetField, Operator = "Leq", Value = "1;days;before;today",Block =1,Group =1}
                }
            };
            this.Filters.Add(dueDateOverdueFilter);

            // IsNull with no value; Block and Group are left at their defaults, unlike in the
            // other filters.
            var noDueDateFilter = new FilterDefinition {
                Name = (KanbanCulture.Culture.Name == "pl" ? "Nie ma terminu"
                   : (KanbanCulture.Culture.Name == "de" ? "Hat kein Fälligkeitsdatum"
                   : (KanbanCulture.Culture.Name == "ru" ? "Крайной срок не установлен" :
                   "Has no due date"))),
                IsEnable = false,
                Conditions = new List<CamlCondition>() {
                 new CamlCondition { Field = targetField, Operator = "IsNull",Value=null}
                }
            };
            this.Filters.Add(noDueDateFilter);

            // Localized fragments reused by the five notification messages below, chosen with the
            // same exact culture-name match as the filter names. For "de" several of them stay in
            // English.
            string dear = (KanbanCulture.Culture.Name == "pl" ? "Witaj" :
                KanbanCulture.Culture.Name == "de" ? "Dear" :
                KanbanCulture.Culture.Name == "ru" ? "Уважаемый" :
                "Dear");
            string recipientName = (KanbanCulture.Culture.Name == "pl" ? "Nazwa odbiorcy" :
                KanbanCulture.Culture.Name == "de" ? "Recipient Name" :
                KanbanCulture.Culture.Name == "ru" ? "Имя получателя" :
                "Recipient Name");
            // Label text shown inside the new:Editor placeholder of the comment messages.
            string commentEditor = (KanbanCulture.Culture.Name == "pl" ? "Nowy:Zmodyfikowane przez" :
                KanbanCulture.Culture.Name == "de" ? "New value:Modified By" :
                KanbanCulture.Culture.Name == "ru" ? "Новое:Редактор" :
                "New value:Modified By");
            string commentedOnTask = (KanbanCulture.Culture.Name == "pl" ? "skomentował zadanie" :
                KanbanCulture.Culture.Name == "de" ? "commented on task" :
                KanbanCulture.Culture.Name == "ru" ? "комментировал(а) в задаче" :
                "commented on task");
            string mentionedYouInACommentOnTask = (KanbanCulture.Culture.Name == "pl" ? "skomentował zadanie" :
                KanbanCulture.Culture.Name == "de" ? "mentioned you in a comment on task" :
                KanbanCulture.Culture.Name == "ru" ? "упоминул(а) Вас в комментарии к задаче" :
                "mentioned you in a comment on task");
            string taskLink = (KanbanCulture.Culture.Name == "pl" ? "Link zadania" :
                KanbanCulture.Culture.Name == "de" ? "Task Link" :
                KanbanCulture.Culture.Name == "ru" ? "Ссылка на задачу" :
                "Task Link");
            string atPriradorKanbanBoard = (KanbanCulture.Culture.Name == "pl" ? "na tablicy" :
                KanbanCulture.Culture.Name == "de" ? "at Prirador Kanban Board" :
                KanbanCulture.Culture.Name == "ru" ? "в Prirador Kanban Board" :
                "at Prirador Kanban Board");
            string boardLink = (KanbanCulture.Culture.Name == "pl" ? "Link do tablicy" :
                KanbanCulture.Culture.Name == "de" ? "Board Link" :
                KanbanCulture.Culture.Name == "ru" ? "Ссылка на доску" :
                "Board Link");
            string commentValue = (KanbanCulture.Culture.Name == "pl" ? "Wartość komentarza" :
                KanbanCulture.Culture.Name == "de" ? "Comment Value" :
                KanbanCulture.Culture.Name == "ru" ? "Комментарий" :
                "Comment Value");
            string wasDeleted = (KanbanCulture.Culture.Name == "pl" ? "zostało usunięte" :
                KanbanCulture.Culture.Name == "de" ? "wurde gelöscht" :
                KanbanCulture.Culture.Name == "ru" ? "была удалена" :
                "was deleted");
            // Each message is HTML made of localized words joined with placeholder spans. Every
            // span has contenteditable='false', badge styling that blocks text selection, a tag
            // attribute naming its key (RecipientName, TaskLink, BoardLink, new:Editor or
            // CommentValue), and the localized label as its text. Rule names may contain a
            // [tag:Title] token. This first rule covers a deleted task and has no editor or
            // comment placeholder.
            this.NotificationsDefinition.Rules.Add(new NotificationRule(NotificationRuleType.ItemWasDeteted) {
                Name = (KanbanCulture.Culture.Name == "pl" ? "Zadanie zostało usunięte" :
                    KanbanCulture.Culture.Name == "de" ? "Aufgabe wurde gelöscht" :
                    KanbanCulture.Culture.Name == "ru" ? "Задача была удалена" :
                     "Task was deleted"),
                Message = dear + " " + "<span contenteditable='false' style='background-color:#0078d7;display:inline;padding:.2em .6em .3em;" +
                            "font-size:75%;font-weight:700;line-height:1;color:#fff;text-align:center;white-space:nowrap;" +
                            "vertical-align:baseline;border-radius:.25em;-webkit-touch-callout: none;  -webkit-user-select: none;  -khtml-user-select: none;  -moz-user-select: none;  -ms-user-select: none;  user-select: none; cursor: text;' " +
                            @"tag=" + "'" + @"RecipientName" + "'" + ">" + recipientName + "</span>" + ", " + @"<br/> <br/>" +
                "<span contenteditable='false' style='background-color:#0078d7;display:inline;padding:.2em .6em .3em;" +
                            "font-size:75%;font-weight:700;line-height:1;color:#fff;text-align:center;white-space:nowrap;" +
                            "vertical-align:baseline;border-radius:.25em;-webkit-touch-callout: none;  -webkit-user-select: none;  -khtml-user-select: none;  -moz-user-select: none;  -ms-user-select: none;  user-select: none; cursor: text;' " +
                            @"tag=" + "'" + @"TaskLink" + "'" + ">" + taskLink + "</span>" + " " + atPriradorKanbanBoard + " "
                + "<span contenteditable='false' style='background-color:#0078d7;display:inline;padding:.2em .6em .3em;" +
                            "font-size:75%;font-weight:700;line-height:1;color:#fff;text-align:center;white-space:nowrap;" +
                            "vertical-align:baseline;border-radius:.25em;-webkit-touch-callout: none;  -webkit-user-select: none;  -khtml-user-select: none;  -moz-user-select: none;  -ms-user-select: none;  user-select: none; cursor: text;' " +
                            @"tag=" + "'" + @"BoardLink" + "'" + ">" + boardLink + "</span>"
                + " " + wasDeleted + "<br/><br/>"
            });



            // Mention rule: same greeting and links as the other rules, with the editor
            // placeholder followed by the mention phrase, and a CommentValue placeholder after two
            // line breaks.
            this.NotificationsDefinition.Rules.Add(new NotificationRule(NotificationRuleType.NewCommentMention) {
                Name = (KanbanCulture.Culture.Name == "pl" ? @"Nowy komentarz do zadania '[tag:Title]' (jesteś wspomniany)" :
                    KanbanCulture.Culture.Name == "de" ? @"Neuer Kommentar zu Aufgabe  '[tag:Title]' (Sie werden erwähnt)" :
                    KanbanCulture.Culture.Name == "ru" ? @"Новый комментарий задачи '[tag:Title]' (Вы упомянуты)" :
                     @"New comment to task '[tag:Title]' (you are mentioned)"),
                Message = dear + " " + "<span contenteditable='false' style='background-color:#0078d7;display:inline;padding:.2em .6em .3em;" +
                            "font-size:75%;font-weight:700;line-height:1;color:#fff;text-align:center;white-space:nowrap;" +
                            "vertical-align:baseline;border-radius:.25em;-webkit-touch-callout: none;  -webkit-user-select: none;  -khtml-user-select: none;  -moz-user-select: none;  -ms-user-select: none;  user-select: none; cursor: text;' " +
                            @"tag=" + "'" + @"RecipientName" + "'" + ">" + recipientName + "</span>" + ", " + @"<br/> <br/>" +
                            "<span contenteditable='false' style='background-color:#0078d7;display:inline;padding:.2em .6em .3em;" +
                            "font-size:75%;font-weight:700;line-height:1;color:#fff;text-align:center;white-space:nowrap;" +
                            "vertical-align:baseline;border-radius:.25em;-webkit-touch-callout: none;  -webkit-user-select: none;  -khtml-user-select: none;  -moz-user-select: none;  -ms-user-select: none;  user-select: none; cursor: text;' " +
                            @"tag=" + "'" + @"new:Editor" + "'" + ">"
                            + commentEditor + "</span>" + " " + mentionedYouInACommentOnTask + " "
                + "<span contenteditable='false' style='background-color:#0078d7;display:inline;padding:.2em .6em .3em;" +
                            "font-size:75%;font-weight:700;line-height:1;color:#fff;text-align:center;white-space:nowrap;" +
                            "vertical-align:baseline;border-radius:.25em;-webkit-touch-callout: none;  -webkit-user-select: none;  -khtml-user-select: none;  -moz-user-select: none;  -ms-user-select: none;  user-select: none; cursor: text;' " +
                            @"tag=" + "'" + @"TaskLink" + "'" + ">" + taskLink + "</span>" + " " + atPriradorKanbanBoard + " "
                + "<span contenteditable='false' style='background-color:#0078d7;display:inline;padding:.2em .6em .3em;" +
                            "font-size:75%;font-weight:700;line-height:1;color:#fff;text-align:center;white-space:nowrap;" +
                            "vertical-align:baseline;border-radius:.25em;-webkit-touch-callout: none;  -webkit-user-select: none;  -khtml-user-select: none;  -moz-user-select: none;  -ms-user-select: none;  user-select: none; cursor: text;' " +
                            @"tag=" + "'" + @"BoardLink" + "'" + ">" + boardLink + "</span>" + "<br/>"
                + @"<br/><span contenteditable='false' style='background-color:#0078d7;display:inline;padding:.2em .6em .3em;" +
                            "font-size:75%;font-weight:700;line-height:1;color:#fff;text-align:center;white-space:nowrap;" +
                            "vertical-align:baseline;border-radius:.25em;-webkit-touch-callout: none;  -webkit-user-select: none;  -khtml-user-select: none;  -moz-user-select: none;  -ms-user-select: none;  user-select: none; cursor: text;' " +
                            @"tag=" + "'" + @"CommentValue" + "'" + ">"
                + commentValue + "</span>"
            });


            // The commentator, creator and assignee rules share one message body built from
            // commentedOnTask; only their rule type and localized name differ.
            this.NotificationsDefinition.Rules.Add(new NotificationRule(NotificationRuleType.NewCommentAllCommentators) {
                Name = (KanbanCulture.Culture.Name == "pl" ? @"Nowy komentarz do zadania '[tag:Title]' (skomentowałeś)" :
                    KanbanCulture.Culture.Name == "de" ? @"Neuer Kommentar zu Aufgabe '[tag:Title]' (Sie haben kommentiert)" :
                    KanbanCulture.Culture.Name == "ru" ? @"Новый комментарий к задаче '[tag:Title]' (вы прокомментировали)" :
                     @"New comment to task '[tag:Title]' (you commented)"),
                Message = dear + " " + "<span contenteditable='false' style='background-color:#0078d7;display:inline;padding:.2em .6em .3em;" +
                            "font-size:75%;font-weight:700;line-height:1;color:#fff;text-align:center;white-space:nowrap;" +
                            "vertical-align:baseline;border-radius:.25em;-webkit-touch-callout: none;  -webkit-user-select: none;  -khtml-user-select: none;  -moz-user-select: none;  -ms-user-select: none;  user-select: none; cursor: text;' " +
                            @"tag=" + "'" + @"RecipientName" + "'" + ">" + recipientName + "</span>" + ", " + @"<br/> <br/>" +
                            "<span contenteditable='false' style='background-color:#0078d7;display:inline;padding:.2em .6em .3em;" +
                            "font-size:75%;font-weight:700;line-height:1;color:#fff;text-align:center;white-space:nowrap;" +
                            "vertical-align:baseline;border-radius:.25em;-webkit-touch-callout: none;  -webkit-user-select: none;  -khtml-user-select: none;  -moz-user-select: none;  -ms-user-select: none;  user-select: none; cursor: text;' " +
                            @"tag=" + "'" + @"new:Editor" + "'" + ">"
                            + commentEditor + "</span>" + " " + commentedOnTask + " "
                + "<span contenteditable='false' style='background-color:#0078d7;display:inline;padding:.2em .6em .3em;" +
                            "font-size:75%;font-weight:700;line-height:1;color:#fff;text-align:center;white-space:nowrap;" +
                            "vertical-align:baseline;border-radius:.25em;-webkit-touch-callout: none;  -webkit-user-select: none;  -khtml-user-select: none;  -moz-user-select: none;  -ms-user-select: none;  user-select: none; cursor: text;' " +
                            @"tag=" + "'" + @"TaskLink" + "'" + ">" + taskLink + "</span>" + " " + atPriradorKanbanBoard + " "
                + "<span contenteditable='false' style='background-color:#0078d7;display:inline;padding:.2em .6em .3em;" +
                            "font-size:75%;font-weight:700;line-height:1;color:#fff;text-align:center;white-space:nowrap;" +
                            "vertical-align:baseline;border-radius:.25em;-webkit-touch-callout: none;  -webkit-user-select: none;  -khtml-user-select: none;  -moz-user-select: none;  -ms-user-select: none;  user-select: none; cursor: text;' " +
                            @"tag=" + "'" + @"BoardLink" + "'" + ">" + boardLink + "</span>" + "<br/>"
                + @"<br/><span contenteditable='false' style='background-color:#0078d7;display:inline;padding:.2em .6em .3em;" +
                            "font-size:75%;font-weight:700;line-height:1;color:#fff;text-align:center;white-space:nowrap;" +
                            "vertical-align:baseline;border-radius:.25em;-webkit-touch-callout: none;  -webkit-user-select: none;  -khtml-user-select: none;  -moz-user-select: none;  -ms-user-select: none;  user-select: none; cursor: text;' " +
                            @"tag=" + "'" + @"CommentValue" + "'" + ">"
                + commentValue + "</span>"
            });

            // Rule for comments on tasks the recipient created; its message is identical to the
            // previous rule's.
            this.NotificationsDefinition.Rules.Add(new NotificationRule(NotificationRuleType.NewCommentCreatedBy) {
                Name = (KanbanCulture.Culture.Name == "pl" ? @"Nowy komentarz do zadania '[tag:Title]' (utworzony przez Ciebie)" :
                    KanbanCulture.Culture.Name == "de" ? @"Neuer Kommentar zu Aufgabe '[tag:Title]' (von Ihnen erstellt)" :
                    KanbanCulture.Culture.Name == "ru" ? @"Новый комментарий к задаче '[tag:Title]' (создана Вами)" :
                     @"New comment to task '[tag:Title]' (created by you)"),
                Message = dear + " " + "<span contenteditable='false' style='background-color:#0078d7;display:inline;padding:.2em .6em .3em;" +
                            "font-size:75%;font-weight:700;line-height:1;color:#fff;text-align:center;white-space:nowrap;" +
                            "vertical-align:baseline;border-radius:.25em;-webkit-touch-callout: none;  -webkit-user-select: none;  -khtml-user-select: none;  -moz-user-select: none;  -ms-user-select: none;  user-select: none; cursor: text;' " +
                            @"tag=" + "'" + @"RecipientName" + "'" + ">" + recipientName + "</span>" + ", " + @"<br/> <br/>" +
                            "<span contenteditable='false' style='background-color:#0078d7;display:inline;padding:.2em .6em .3em;" +
                            "font-size:75%;font-weight:700;line-height:1;color:#fff;text-align:center;white-space:nowrap;" +
                            "vertical-align:baseline;border-radius:.25em;-webkit-touch-callout: none;  -webkit-user-select: none;  -khtml-user-select: none;  -moz-user-select: none;  -ms-user-select: none;  user-select: none; cursor: text;' " +
                            @"tag=" + "'" + @"new:Editor" + "'" + ">"
                            + commentEditor + "</span>" + " " + commentedOnTask + " "
                + "<span contenteditable='false' style='background-color:#0078d7;display:inline;padding:.2em .6em .3em;" +
                            "font-size:75%;font-weight:700;line-height:1;color:#fff;text-align:center;white-space:nowrap;" +
                            "vertical-align:baseline;border-radius:.25em;-webkit-touch-callout: none;  -webkit-user-select: none;  -khtml-user-select: none;  -moz-user-select: none;  -ms-user-select: none;  user-select: none; cursor: text;' " +
                            @"tag=" + "'" + @"TaskLink" + "'" + ">" + taskLink + "</span>" + " " + atPriradorKanbanBoard + " "
                + "<span contenteditable='false' style='background-color:#0078d7;display:inline;padding:.2em .6em .3em;" +
                            "font-size:75%;font-weight:700;line-height:1;color:#fff;text-align:center;white-space:nowrap;" +
                            "vertical-align:baseline;border-radius:.25em;-webkit-touch-callout: none;  -webkit-user-select: none;  -khtml-user-select: none;  -moz-user-select: none;  -ms-user-select: none;  user-select: none; cursor: text;' " +
                            @"tag=" + "'" + @"BoardLink" + "'" + ">" + boardLink + "</span>" + "<br/>"
                + @"<br/><span contenteditable='false' style='background-color:#0078d7;display:inline;padding:.2em .6em .3em;" +
                            "font-size:75%;font-weight:700;line-height:1;color:#fff;text-align:center;white-space:nowrap;" +
                            "vertical-align:baseline;border-radius:.25em;-webkit-touch-callout: none;  -webkit-user-select: none;  -khtml-user-select: none;  -moz-user-select: none;  -ms-user-select: none;  user-select: none; cursor: text;' " +
                            @"tag=" + "'" + @"CommentValue" + "'" + ">"
                + commentValue + "</span>"
            });

            // Rule for comments on tasks assigned to the recipient, with the same message again.
            this.NotificationsDefinition.Rules.Add(new NotificationRule(NotificationRuleType.NewCommentAssingedTo) {
                Name = (KanbanCulture.Culture.Name == "pl" ? @"Nowy komentarz do zadania '[tag:Title]' (przypisany do Ciebie)" :
                    KanbanCulture.Culture.Name == "de" ? @"Neuer Kommentar zu Aufgabe '[tag:Title]' (Ihnen zugewiesen)" :
                    KanbanCulture.Culture.Name == "ru" ? @"Новый комментарий к задаче '[tag:Title]' (назначена на Вас)" :
                    @"New comment to task '[tag:Title]' (assigned to you)"),
                Message = dear + " " + "<span contenteditable='false' style='background-color:#0078d7;display:inline;padding:.2em .6em .3em;" +
                            "font-size:75%;font-weight:700;line-height:1;color:#fff;text-align:center;white-space:nowrap;" +
                            "vertical-align:baseline;border-radius:.25em;-webkit-touch-callout: none;  -webkit-user-select: none;  -khtml-user-select: none;  -moz-user-select: none;  -ms-user-select: none;  user-select: none; cursor: text;' " +
                            @"tag=" + "'" + @"RecipientName" + "'" + ">" + recipientName + "</span>" + ", " + @"<br/> <br/>" +
                            "<span contenteditable='false' style='background-color:#0078d7;display:inline;padding:.2em .6em .3em;" +
                            "font-size:75%;font-weight:700;line-height:1;color:#fff;text-align:center;white-space:nowrap;" +
                            "vertical-align:baseline;border-radius:.25em;-webkit-touch-callout: none;  -webkit-user-select: none;  -khtml-user-select: none;  -moz-user-select: none;  -ms-user-select: none;  user-select: none; cursor: text;' " +
                            @"tag=" + "'" + @"new:Editor" + "'" + ">"
                            + commentEditor + "</span>" + " " + commentedOnTask + " "
                + "<span contenteditable='false' style='background-color:#0078d7;display:inline;padding:.2em .6em .3em;" +
                            "font-size:75%;font-weight:700;line-height:1;color:#fff;text-align:center;white-space:nowrap;" +
                            "vertical-align:baseline;border-radius:.25em;-webkit-touch-callout: none;  -webkit-user-select: none;  -khtml-user-select: none;  -moz-user-select: none;  -ms-user-select: none;  user-select: none; cursor: text;' " +
                            @"tag=" + "'" + @"TaskLink" + "'" + ">" + taskLink + "</span>" + " " + atPriradorKanbanBoard + " "
                + "<span contenteditable='false' style='background-color:#0078d7;display:inline;padding:.2em .6em .3em;" +
                            "font-size:75%;font-weight:700;line-height:1;color:#fff;text-align:center;white-space:nowrap;" +
                            "vertical-align:baseline;border-radius:.25em;-webkit-touch-callout: none;  -webkit-user-select: none;  -khtml-user-select: none;  -moz-user-select: none;  -ms-user-select: none;  user-select: none; cursor: text;' " +
                            @"tag=" + "'" + @"BoardLink" + "'" + ">" + boardLink + "</span>" + "<br/>"
                + @"<br/><span contenteditable='false' style='background-color:#0078d7;display:inline;padding:.2em .6em .3em;" +
                            "font-size:75%;font-weight:700;line-height:1;color:#fff;text-align:center;white-space:nowrap;" +
                            "vertical-align:baseline;border-radius:.25em;-webkit-touch-callout: none;  -webkit-user-select: none;  -khtml-user-select: none;  -moz-user-select: none;  -ms-user-select: none;  user-select: none; cursor: text;' " +
                            @"tag=" + @"'" + @"CommentValue" + "'" + ">"
                + commentValue + "</span>"
            });

            // Runs after every value above is in place, so anything it assigns takes precedence
            // over these defaults.
            KanbanConfigLoader.ApplyGlobalDefaults(this, true);
        }



        /// <summary>
        /// Turns the status choice field into board columns and records it as the column field. The
        /// field must be a choice field, since both the as-cast and the Choices access rely on it.
        /// With more than four choices the list is reordered before columns are built; otherwise
        /// the choices keep their order.
        /// </summary>
        private void ParseStatusField(SPField f) {
            this.ColumnFieldName = f.InternalName;
            var statusField = f as SPFieldChoice;
            // Copies the choices into a string array so they can be filtered and swapped without
            // touching the field.
            string[] choices = ((SPFieldMultiChoice)statusField)
                .Choices.Cast<string>()
                .ToArray();
            // With more than four choices, every choice equal to the fourth one is removed, then
            // the new third and fourth entries are swapped. Example: A,B,C,D,E becomes A,B,C,E
            // after removal, then A,B,E,C.
            if (((SPFieldMultiChoice)statusField).Choices.Count > 4) {
                choices = choices.Where(c => c != ((SPFieldMultiChoice)statusField).Choices[3]).ToArray();
                string choice = choices[3];
                choices[3] = choices[2];
                choices[2] = choice;
            }

            // Each choice becomes a column whose Name and Value are the choice text. It counts
            // toward the row total, has ItemCount 20 and MinTasksInColumn 1, and its WIP limit
            // starts inactive.
            for (var i = 0; i < choices.Length; i++) {
                String name = choices[i];
                ColumnDefinition columnDefinition = new ColumnDefinition { IsPartOfRowTotal = true, ItemCount = 20, MinTasksInColumn = 1, Name = name, Value = name, IsActiveWipLimit = false };

                // WIP limit by position: the first column gets 0, middle columns get 1000, and the
                // last gets 0 and is left out of the row total. A single choice takes the first
                // branch, so it stays in the row total. Example: four choices give limits 0, 1000,
                // 1000, 0.
                if (i == 0) columnDefinition.WipLimit = 0;
                else if (i != choices.Length - 1) columnDefinition.WipLimit = 1000;
                else {
                    columnDefinition.WipLimit = 0;
                    columnDefinition.IsPartOfRowTotal = false;
                }


                // Empty rather than null, so SetTotalDecimalPlaces and GetRequiredFieldNames can
                // iterate it.
                columnDefinition.Totals = new List<TotalDefinition>();
                ColumnDefinitions.Add(columnDefinition);
            }
        }

        /// <summary>
        /// Serializes with simple dictionary format, so Views and DefaultView become JSON objects
        /// keyed by list ID instead of arrays of Key/Value pairs. The result is wrapped as
        /// {"configuration": ...}. The method is virtual, so a subclass can change the output.
        /// </summary>
        internal virtual string ToJson() {
            DataContractJsonSerializerSettings settings = new DataContractJsonSerializerSettings();
            settings.UseSimpleDictionaryFormat = true;
            String json = SerializeHelper.Serialize(this, settings);
            return "{\"configuration\":" + json + "}";
        }

        /// <summary>
        /// Collects every field name the configuration refers to: ID, title, column field,
        /// display-title slots, user field, total and style fields, swimlane, Order when sorting is
        /// on, the overdue field, callout, card and form fields, and four system fields. Nulls are
        /// dropped and duplicates removed at the end. TitleFieldName needs a slot 0, and
        /// DisplayTitleFieldName, Styles, CalloutDefinition, CardFields and FormDefinition must be
        /// non-null.
        /// </summary>
        internal List<String> GetRequiredFieldNames() {
            List<string> result = new List<string>();
            result.AddRange(new[] { "ID", this.TitleFieldName[0], this.ColumnFieldName });
            result.AddRange(this.DisplayTitleFieldName);
            result.Add(this.UserField);
            // Columns whose Totals is null are skipped here.
            List<String> columnFields = this.ColumnDefinitions
                .Where(c => c.Totals != null)
                .SelectMany(c => c.Totals.Select(t => t.FieldName))
                .ToList();
            result.AddRange(columnFields.Distinct());
            IEnumerable<string> styleFields = this.Styles.SelectMany(s => s.Conditions.Select(c => c.Field.InternalName));
            result.AddRange(styleFields.Distinct());

            if (Swimlanes.Field != null)
                result.Add(Swimlanes.Field.InternalName);
            // Order is requested whenever sorting is allowed, whatever SortFieldNames holds.
            if (this.AllowSorting)
                result.Add("Order");
            if (this.OverdueDefinition != null && this.OverdueDefinition.IsEnable) result.Add(this.OverdueDefinition.FieldName);

            result.AddRange(this.CalloutDefinition.Fields);
            result.AddRange(this.CardFields);
            result.AddRange(this.FormDefinition.Fields);

            result.AddRange(new[] { "Author", "Editor", "Created", "Modified" });
            // Example: with UserField "AssignedTo" and the same name in FormDefinition.Fields, the
            // result holds it once, and the null title slots vanish.
            return result.Where(s => s != null).Distinct().ToList();
        }

        /// <summary>
        /// Sets each column total's DecimalPlaces from the matching number field of the list with
        /// this ID in the current SharePoint web. It needs a non-empty ID that parses as a Guid and
        /// non-null Totals on every column.
        /// </summary>
        internal void SetTotalDecimalPlaces(string ListID) {
            Guard.ThrowIfNullOrEmpty(ListID, "ListID");
            SPList list = SPContext.Current.Web.Lists[new Guid(ListID)];
            foreach (ColumnDefinition columnDefinition in this.ColumnDefinitions) {
                foreach (TotalDefinition totalDefinition in columnDefinition.Totals) {
                    // Reset to 0 first, so a total whose field is not a number field, or uses
                    // automatic formatting, ends with 0 rather than an earlier value.
                    totalDefinition.DecimalPlaces = 0;
                    SPFieldNumber fieldNumber = list.Fields.GetFieldByInternalName(totalDefinition.FieldName) as SPFieldNumber;
                    // For a fixed display format, the enum's integer value is taken as the decimal
                    // count, so a two-decimal format gives 2.
                    if (fieldNumber != null && fieldNumber.DisplayFormat != SPNumberFormatTypes.Automatic)
                        totalDefinition.DecimalPlaces = (Int32)fieldNumber.DisplayFormat;

                }
            }
        }

        /// <summary>
        /// Returns the first sort field, or null when the list is null or empty; the default list
        /// holds one null, which also yields null.
        /// </summary>
        internal String GetFirstSortField() {
            if (this.SortFieldNames != null && this.SortFieldNames.Any())
                return this.SortFieldNames.FirstOrDefault();

            return null;
        }

        /// <summary>
        /// Returns the display-title slot at index, or null when the array is null or too short;
        /// the slot itself may be null, as slot 2 is for list-built boards.
        /// </summary>
        internal String GetDisplayTitleField(Int32 index) {
            if (this.DisplayTitleFieldName != null && this.DisplayTitleFieldName.Length > index)
                return this.DisplayTitleFieldName[index];

            return null;
        }
    }

}
