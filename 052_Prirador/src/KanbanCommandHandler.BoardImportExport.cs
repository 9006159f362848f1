/*
 * Imports a board template into a SharePoint list and exports a list back into template form; the
 * remaining nested classes hold the state that swimlane loading, filtering and item moves need.
 * Import creates each missing template field from generated field XML, adjusts existing DateTime
 * and Choice fields and adds every field to the default view. It then creates the content items in
 * up to four passes, so that lookups pointing at items not yet created are filled in on later
 * passes. Finally it saves a board config. Export reads every field and item into a dictionary
 * keyed by item ID and gives each item a 1-based running index.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
using Prirador.KanbanTaskManager;
using Prirador.KanbanTaskManager.Configuration.v3;
using Prirador.KanbanTaskManager.Entities;
using Prirador.KanbanTaskManager.EventReceiver;
using Prirador.KanbanTaskManager.Helpers;
using Prirador.KanbanTaskManager.Model.Boards;
using Prirador.KanbanTaskManager.Model.Dto;

internal partial class KanbanCommandHandler : ApiHandlerBase
{
    private sealed partial class CommandContext
    {
        /// <summary>
        /// Formats the value with the invariant culture, then escapes the XML special characters so
        /// that template text cannot break the attribute or element it is placed in.
        /// </summary>
        private static string EscapeFieldXmlValue(object value) {
            return SecurityElement.Escape(Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        internal void ImportBoard(SPWeb web, SPList list) {
            var fields = list.Fields.Cast<SPField>().Select(x => x.InternalName).ToList();

            // Parses each template field entry and keeps only those that the cache's check
            // accepts; both the field loop and the item loop below use this list.
            var continueFileds = BoardTemplateInfo.TemplateFields.Select(DelegateCache.Instance.ParseFieldJson).Where(DelegateCache.Instance.IsCorrectFieldJson).ToList();

            SPView view = list.DefaultView;

            // Versioning is only switched on here, never off, so a list that already has
            // versioning keeps it.
            if (BoardTemplateInfo.Data.Versioned) {
                list.EnableVersioning = true;
            }

            // The fields list starts as the list's existing internal names and grows as fields are
            // added, so later item writes only target fields that really exist.
            foreach (var field in continueFileds) {
                if (!fields.Contains(field.InternalName)) {

                    // The template values are escaped before they go into the XML.
                    string xmlfield = $"<Field ID='{Guid.NewGuid()}' Name='{EscapeFieldXmlValue(field.InternalName)}' InternalName='{EscapeFieldXmlValue(field.InternalName)}' StaticName='{EscapeFieldXmlValue(field.InternalName)}' DisplayName= '{EscapeFieldXmlValue(field.Name)}' Required='{field.IsRequired}' ";

                    if (field.Type == SPFieldType.Number) {
                        var numberfield = field.GetField<NumberFieldData>();
                        // Percentage comes from bool.ToString, so it becomes "True" or "False".
                        xmlfield += $"Type='Number'  Percentage='{numberfield.isPercentage.ToString()}' />";
                    } else if (field.Type == SPFieldType.Integer) {
                        var numberfield = field.GetField<NumberFieldData>();
                        // Integer template fields are also created as Number fields.
                        xmlfield += $"Type='Number'  Percentage='{numberfield.isPercentage.ToString()}' />";
                    } else if (field.Type == SPFieldType.Text) {
                        xmlfield += "Type='Text' />";
                    } else if (field.Type == SPFieldType.Note) {
                        var multilinefield = field.GetField<MultiLineFieldData>();

                        xmlfield +=
                            "Type='Note' " +
                            $"AppendOnly='{multilinefield.appendOnly.ToString().ToUpper()}' " +
                             "NumLines='6' " +
                            "IsolateStyles='TRUE' " +
                            "Sortable='FALSE' ";
                        if (multilinefield.isRich) {
                            xmlfield += "RichText='TRUE' ";
                            xmlfield += "RichTextMode='FullHtml' ";
                        }

                        xmlfield += "/>";
                    } else if (field.Type == SPFieldType.DateTime) {
                        var dt = field.GetField<DateTimeFieldData>();
                        var format = "Format =\"" + (dt.dateOnly ? "DateOnly" : "DateTime") + "\" ";
                        // Format selects DateOnly or DateTime from the template's dateOnly flag.
                        xmlfield += $"Type='DateTime' {format} ></Field>";
                    } else if (field.Type == SPFieldType.Choice ||
                        field.Type == SPFieldType.MultiChoice)
                    {
                        var choicefield = field.GetField<ChoiceFieldData>();
                        // Only the first entry of listChoices supplies the CHOICES, and each value
                        // is escaped before it goes into its CHOICE element.
                        xmlfield +=
                            $"Type='{(choicefield.isMulti ? "MultiChoice" : "Choice")}'>" +
                            $"<CHOICES>{String.Join("", choicefield.listChoices[0].Values.Select(x => $"<CHOICE>{EscapeFieldXmlValue(x)}</CHOICE>"))}</CHOICES>" +
                            $"<Default>{EscapeFieldXmlValue(choicefield.defaultValue)}</Default> </Field>";
                    } else if (field.Type == SPFieldType.User) {
                        var userfeild = field.GetField<UserFieldData>();
                        xmlfield +=
                             $"Type='{(userfeild.isMulti ? "UserMulti" : "User")}'   " +
                             "UserSelectionScope='0' ";
                        // Multi-user fields also get Mult='TRUE', which they need to hold more
                        // than one user.
                        xmlfield += (userfeild.isMulti ? "Mult='TRUE'" : "") + "  SourceID='http://schemas.microsoft.com/sharepoint/v3' " +
                                    "Sealed='TRUE' ";
                        xmlfield +=
                            $"UserSelectionMode='{(userfeild.mode == SPFieldUserSelectionMode.PeopleOnly ? "PeopleOnly" : "PeopleAndGroups")}' /> ";
                    } else if (field.Type == SPFieldType.Lookup) {
                        var lookupField = field.GetField<LookupFieldData>();

                        xmlfield +=
                            $"Type='Lookup' List='{EscapeFieldXmlValue(lookupField.lookupList)}' ShowField = '{EscapeFieldXmlValue(lookupField.titleField)}' Mult='{lookupField.isMulti.ToString().ToUpper()}' /> ";
                    } else if (field.Type == SPFieldType.Boolean) {
                         // A null template default becomes "0", which makes the Boolean field
                         // default to false.
                         xmlfield += "Type='Boolean'>" +
                            $"<Default>{EscapeFieldXmlValue(field.DefaultValue ?? "0")}</Default> " +
                            "</Field>";
                    } else {
                        // Unsupported types are skipped entirely: they are not created, not added
                        // to the view and not recorded in fields, so their values are not
                        // imported.
                        continue;
                    }

                    // The internal-name hint asks SharePoint to keep the given internal name.
                    // Recording the name afterwards lets the item import below write values to the
                    // new field.
                    list.Fields.AddFieldAsXml(xmlfield, false, SPAddFieldOptions.AddFieldInternalNameHint);
                    fields.Add(field.InternalName);

                }
                else {
                    // Of the fields that already exist, only DateTime and Choice fields are
                    // brought in line with the template; other types are left as they are.
                    if (field.Type == SPFieldType.DateTime) {
                        var fl = (list.Fields.GetFieldByInternalName(field.InternalName) as SPFieldDateTime);
                        var dt = field.GetField<DateTimeFieldData>();
                        fl.DisplayFormat = (dt.dateOnly ? SPDateTimeFieldFormatType.DateOnly : SPDateTimeFieldFormatType.DateTime);
                        fl.Update();
                    } else if (field.Type == SPFieldType.Choice ||
                        field.Type == SPFieldType.MultiChoice) {
                        var fl = (list.Fields.GetFieldByInternalName(field.InternalName) as SPFieldChoice);
                        var lookupchoices = field.GetField<ChoiceFieldData>();
                        // The choices are cleared and then refilled from the first choice set, so
                        // the list ends up with exactly the template's values. The field type is
                        // switched between Choice and MultiChoice to match the template.
                        fl.Choices.Clear();
                        lookupchoices.listChoices[0].Values.ForEach(x => fl.Choices.Add(x));
                        fl.Type = lookupchoices.isMulti ? SPFieldType.MultiChoice : SPFieldType.Choice;
                        fl.DefaultValue = lookupchoices.defaultValue;
                        fl.Update();
                    }
                }
                // Every template field that got through the type checks, new or existing, is added
                // to the default view once.
                if (!view.ViewFields.Exists(field.InternalName)) {
                    view.ViewFields.Add(field.InternalName);
                }
            }

            // The view and the list are saved after all field changes, before any item is written.
            view.Update();
            list.Update();

            if (BoardTemplateInfo.Content.Count() > 0) {
                List<int> created = new List<int>();

                List<int> fieldonUdateList = new List<int>();

                // Pass 0 creates every item. Passes 1 to 3 revisit items only while some item
                // still has an unresolved lookup, and the loop stops early as soon as none remain.
                // Example: item 10 looks up item 20. In pass 0, item 10 comes first and is
                // flagged, then item 20 is created. In pass 1 the lookup resolves and the flag
                // clears, so pass 2 breaks.
                foreach (int key in new[] {0,1,2,3}) {
                    if (key > 0 && fieldonUdateList.Count() == 0) {
                        break;
                    }

                    foreach (var item in BoardTemplateInfo.Content) {
                        if (key > 0 && !BoardTemplateInfo.Content.Any(x => fieldonUdateList.Contains(x.Key))) {
                            continue;
                        }
                        // On later passes the item is fetched by the index stored at export time,
                        // which the code uses as the list item ID.
                        var listItem = key == 0 ? list.AddItem() : list.GetItemById(int.Parse(item.Value[Constants.ImportExportItemIndex]));

                        bool exceptionItem = false;
                        foreach (var field in continueFileds) {
                            // Pass 0 writes every imported field; later passes rewrite only lookup
                            // fields.
                            if (fields.Contains(field.InternalName) && (key == 0 || field.Type == SPFieldType.Lookup)) {
                                string val = item.Value[field.InternalName];

                                object newval = null;

                                if (field.Type == SPFieldType.DateTime) {
                                    // Blank dates become a null DateTime. Other dates must match
                                    // the shared import/export format exactly, or ParseExact
                                    // throws.
                                    newval = val == null || string.IsNullOrWhiteSpace(val) ? new DateTime?() : DateTime.ParseExact(val, Constants.ImportExportDateTimeFormat, CultureInfo.InvariantCulture);

                                } else if (field.Type == SPFieldType.Number) {
                                    // Only Number fields are parsed here. Integer and the
                                    // remaining types are passed on as the raw string.
                                    if (!string.IsNullOrWhiteSpace(val))
                                    newval = double.Parse(val, NumberStyles.Any, CultureInfo.InvariantCulture);
                                } else if (field.Type == SPFieldType.Lookup) {
                                    if (field.GetField<LookupFieldData>().isMulti) {
                                        var items = val.Split(new[] { Constants.ImportExportMultiDelimeteer }, StringSplitOptions.RemoveEmptyEntries);
                                        var newLookups = new SPFieldLookupValueCollection();

                                        foreach (var temItem in items) {
                                            var idDel = int.Parse(temItem);
                                            // A lookup stores the template key of its target. It
                                            // is translated to that target's stored index, which
                                            // becomes the LookupId.
                                            var oldId = int.Parse(BoardTemplateInfo.Content.FirstOrDefault(x => x.Key == idDel).Value[Constants.ImportExportItemIndex]);
                                            SPFieldLookupValue fieldLook;

                                            // A target that is neither created yet nor the item
                                            // itself marks this item for another pass, and that
                                            // value is left out of the collection for now.
                                            if (!created.Contains(idDel) && idDel != item.Key) {
                                                exceptionItem = true;
                                                continue;
                                            }

                                            fieldLook = new SPFieldLookupValue() {
                                                LookupId = oldId
                                            };
                                            newLookups.Add(fieldLook);
                                        }
                                        newval = newLookups;
                                    } else if (!string.IsNullOrWhiteSpace(val)) {
                                        int id = int.Parse(val);
                                        var oldId = int.Parse(BoardTemplateInfo.Content.FirstOrDefault(x => x.Key == id).Value[Constants.ImportExportItemIndex]);
                                        if (!created.Contains(id) && id != item.Key) {
                                            exceptionItem = true;
                                            // For a single lookup, continue skips assigning this
                                            // field, so it stays unset until a later pass.
                                            continue;
                                        }
                                        newval = new SPFieldLookupValue() {
                                            LookupId = oldId
                                        };
                                    }
                                } else if (field.Type == SPFieldType.User) {
                                    if (field.GetField<UserFieldData>().isMulti) {
                                        // Multi-user values are separated by "; ". Each name is
                                        // resolved with EnsureUser, and names for which it returns
                                        // null are dropped.
                                        var items = val.Split(new[] { "; " }, StringSplitOptions.RemoveEmptyEntries);
                                        var newLookups = new SPFieldUserValueCollection();

                                        foreach (var temItem in items) {
                                            if (!string.IsNullOrWhiteSpace(temItem)) {
                                                var user = web.EnsureUser(temItem);
                                                if (user != null) {
                                                    newLookups.Add(new SPFieldUserValue() {
                                                        LookupId = user.ID
                                                    });
                                                }
                                            }
                                        }
                                        newval = newLookups;
                                    } else if (!string.IsNullOrWhiteSpace(val)) {
                                        var user = web.EnsureUser(val);
                                        if (user != null) {
                                            newval = user;
                                        }
                                    }
                                } else if (field.Type == SPFieldType.Note) {
                                    newval = val;
                                } else {
                                    newval = val;
                                }
                                listItem[field.InternalName] = newval;
                            }

                        }
                        // An item whose update fails stops the import, and the exception is
                        // passed on to the caller.
                        try {
                            listItem.Update();
                            // The template key is recorded as created even when some lookups are
                            // still pending. The item then joins or leaves the retry set depending
                            // on whether it was flagged in this pass.
                            created.Add(item.Key);
                            if (exceptionItem) {
                                fieldonUdateList.Add(item.Key);
                            } else if (fieldonUdateList.Contains(item.Key)) {
                                fieldonUdateList.Remove(item.Key);
                            }
                        } catch {
                            throw;
                        }

                    }
                }

            }
            // The board config is built from the updated list, and its JSON is saved on a new
            // board registered for the current page and web part.
            BoardSettings = new BoardConfig(list);
            Owner.Owner.CreateBoard(new NewBoardModel {
                Name = BoardSettings.Name,
                Source = Owner.Owner.PageUrl,
                WebPartID = Owner.Owner.WebPartId
            }).SaveConfig(BoardSettings.ToJson());
        }

        internal void ExportBoard(SPWeb web, SPList list)
        {
            // The list context is shared with every FieldValueReader below, so each reader formats
            // values against the same list.
            var listContext = new ExportListContext();
            listContext.List = list;
            var provider = new SPServices(Owner.Owner.Site, web, Owner.Owner.TraceLog, Owner.Owner.Config);
            BoardTemplateSource.Data = new ListData(listContext.List);
            BoardTemplateSource.Data.Fields = provider.GetFieldsData(listContext.List.Fields.Cast<SPField>().ToList());

            // The export is stamped as version 1 and always includes content. ContentLength is
            // taken from the list's item count.
            BoardTemplateSource.Version = 1;

            BoardTemplateSource.ContentLength = BoardTemplateSource.Data.ItemCount;
            BoardTemplateSource.IncludeContent = true;
            var viewFieldNames = CAML.ViewFields(BoardTemplateSource.Data.Fields.Select(x => x.internalName).ToArray());
            // RecursiveAll makes the query return items inside folders as well as items at the top
            // level, and the view fields are limited to the exported fields.
            var viewXml = CAML.ViewQuery(SPViewScope.RecursiveAll, string.Empty, "ID", viewFieldNames, int.MaxValue);

            var items = listContext.List.GetItems(new SPQuery { ViewXml = viewXml });

            BoardTemplateSource.Content = new Dictionary<int, Dictionary<string, string>>();

            var itemindex = 0;

            foreach (SPListItem item in items) {
                var reader = new FieldValueReader();
                reader.ListContext = listContext;
                reader.Item = item;
                // Each item's values are read as text and keyed by field internal name, and the
                // item's ID is the outer key.
                BoardTemplateSource.Content.Add(reader.Item.ID, BoardTemplateSource.Data.Fields.ToDictionary(key => key.internalName, reader.ReadValueAsText));
                // The running index starts at 1, so the first item returned gets "1". Import later
                // uses this value as the item ID.
                BoardTemplateSource.Content[reader.Item.ID].Add(Constants.ImportExportItemIndex, (++itemindex).ToString());
            }
        }
    }

    /// <summary>
    /// Carries the view name and command context into swimlane loading, which opens its own SPSite
    /// from the site ID.
    /// </summary>
    private sealed class ElevatedContext
    {
        public string ViewName;
        public CommandContext Context;

        internal void LoadSwimlanes()
        {
            using (var site = new SPSite(Context.Owner.Owner.SiteId)) {
                // Swimlanes are loaded only when the config names at least one source list.
                // Otherwise the swimlane source, the swimlanes and ResultJson are left unchanged.
                if (Context.Owner.Owner.Config.Source.Lists.Count > 0) {
                    Context.Owner.SwimlaneSource = new SwimlaneProvider(Context.Owner.Owner.Config, site, Context.Owner.Owner.ViewType);
                    Context.Owner.Swimlanes = Context.Owner.SwimlaneSource.GetSwimlanes(ViewName);
                    // The result sent back is only the serialized lanes.
                    Context.Owner.ResultJson = SerializeHelper.Serialize(Context.Owner.Swimlanes.Lanes);
                }
            }
        }
    }

    private sealed class RowsFilterContext
    {
        public RowsFilter Filter;
        public CommandContext Context;
    }

    private sealed class ListContext
    {
        public SPList List;
        public RowsFilterContext Parent;

        internal bool Matches(SPView view)
        {
            // Matches a view when its ID equals the view that the filter stores under this list's
            // ID.
            return view.ID.ToString() == Parent.Filter.filter.views[List.ID.ToString()];
        }
    }

    private sealed class CardFieldFilter
    {
        public bool ShowAll;
        public IEnumerable<string> ExcludedFields;
        public ListContext Parent;

        /// <summary>
        /// A field is kept visible if it is a card field, a required field, part of the display
        /// title or the user field. Any other field is hidden unless ShowAll is set, in which case
        /// only the swimlane field is shown. Example: with ShowAll set, an unrelated field is
        /// hidden and the swimlane field is not.
        /// </summary>
        internal bool IsHidden(string fieldName)
        {
            var board = Parent.Parent.Context.Owner.Owner.Config;
            if (!board.CardFields.Contains(fieldName) && !Constants.RequiredFields.Contains(fieldName) && !board.DisplayTitleFieldName.Contains(fieldName) && fieldName != board.UserField) {
                if (!ShowAll) {
                    return true;
                }
                return fieldName != board.Swimlanes.Field.InternalName;
            }
            return false;
        }

        internal bool IsHidden(SPField field)
        {
            // Returns true for any field with an internal name that is not in ExcludedFields.
            return field.InternalName != null && !ExcludedFields.Contains(field.InternalName);
        }
    }

    private sealed class DefaultViewContext
    {
        public string ViewName;
        public CardFieldFilter Parent;

        internal bool MatchesDefaultView(SPView view)
        {
            // Reaches the board config through three Parent links and compares the view ID with
            // the default view configured under ViewName.
            return view.ID.ToString() == Parent.Parent.Parent.Context.Owner.Owner.Config.DefaultView[ViewName];
        }
    }

    private sealed class ChildItemContext
    {
        public Item Target;

        internal bool IsChildOf(Item item)
        {
            // Compares the candidate's parent ID with the target's ID.
            return item.parent.id == Target.id;
        }
    }

    private sealed class FieldNameValidator
    {
        public SPList List;

        internal bool IsValidField(string fieldName)
        {
            // Blank names are rejected before the list is asked whether it contains the field.
            return !string.IsNullOrWhiteSpace(fieldName) && List.Fields.ContainsField(fieldName);
        }
    }

    private sealed class ItemMover
    {
        public MoveItem Move;
        public string RowField;
        public CommandContext Context;

        /// <summary>
        /// Writes the order, row and column values onto the item and saves it. It then replaces
        /// ResultJson with the serialized board item built from the saved list item.
        /// </summary>
        internal void ApplyMove(SPWeb web, SPList list, SPListItem item)
        {
            var handler = Context.Owner.Owner;
            handler.TraceLog.Append("Set Order; ");
            // An order of zero or less leaves the existing Order value untouched.
            if (Move.order > 0d) {
                item["Order"] = Move.order;
            }
            handler.TraceLog.Append("columnField=" + handler.Config.ColumnFieldName + "; ");
            string columnField = FieldHelper.GetInternalName(item.Fields, handler.Config.ColumnFieldName);
            handler.TraceLog.Append("swimlanesField=" + (handler.Config.Swimlanes.Field == null ? "null" : handler.Config.Swimlanes.Field.InternalName) + "; ");
            // The row field is an explicit RowField if one is given. Otherwise it is the parent
            // lookup in parent-child view, otherwise the swimlane field's internal name, otherwise
            // empty.
            string rowField = !string.IsNullOrWhiteSpace(RowField)
                ? RowField
                : handler.ViewType == Prirador.KanbanTaskManager.Api.ViewType.ParentChild
                    ? handler.Config.Parentlookup
                    : handler.Config.Swimlanes.Field == null
                        ? ""
                        : FieldHelper.GetInternalName(item.Fields, handler.Config.Swimlanes.Field.InternalName);
            handler.TraceLog.Append($"isDynamic={handler.Config.Swimlanes.IsDynamic}; ");
            Context.Owner.HasSubtaskFlag = handler.Config.Swimlanes.IsDynamic;

            if (!string.IsNullOrWhiteSpace(Move.rowValue)) {
                handler.TraceLog.Append("rowValue is't empty; ");
                SPField field = list.Fields.GetFieldByInternalName(rowField);
                if (!FieldHelper.IsTaxonomyField(field) && !FieldHelper.IsUserField(field)) {
                    item[rowField] = Move.rowValue;
                } else if (FieldHelper.IsUserField(field)) {
                    int userId;
                    // A value whose text before the first ';' is a number is stored as given. Any
                    // other value is treated as a login and resolved with EnsureUser, and the
                    // field is cleared when that returns null.
                    if (int.TryParse(Move.rowValue.Split(';')[0], out userId)) {
                        item[rowField] = Move.rowValue;
                    } else {
                        SPUser user = web.EnsureUser(Move.rowValue);
                        if (user != null) {
                            item[rowField] = new SPFieldUserValue(web, user.ID, user.LoginName);
                        } else {
                            item[rowField] = null;
                        }
                    }
                } else {
                    var taxonomyField = (TaxonomyField)field;
                    TaxonomyFieldValueCollection values = TaxonomyUtils.GetTaxonomyCollection(taxonomyField, Move.rowValue);
                    // A multi-value taxonomy field takes the whole collection. A single-value
                    // field takes the first term, or null when none parsed.
                    if (taxonomyField.AllowMultipleValues) {
                        item[rowField] = values;
                    } else {
                        item[rowField] = values.Count > 0 ? values[0] : null;
                    }
                }
            }
            if (!string.IsNullOrWhiteSpace(Move.columnValue)) {
                handler.TraceLog.Append("columnValue isn't empty; ");
                item[columnField] = Move.columnValue;
            }
            // In document libraries, the comments field is cleared on each move.
            if (!string.IsNullOrWhiteSpace(handler.Config.CommentsFieldName) && SharePointListExtensions.IsDocumentLibrary(item.ParentList)) {
                item[handler.Config.CommentsFieldName] = "";
            }
            handler.TraceLog.Append("Actions; ");
            // Configured actions run before the item is saved, so whatever they change is saved
            // with the move.
            ListItemExtensions.ApplyActions(item, handler.Config, false);
            handler.TraceLog.Append("Update; ");
            // When the global config disables event receivers, the update runs inside a scope that
            // suppresses item events.
            if (new GlobalConfigProvider(web).GetGlobalConfig().DisableEventReceivers) {
                using (new DisabledItemEventsScope()) {
                    item.Update();
                }
            } else {
                item.Update();
            }
            // ResultJson briefly holds the item ID, then is overwritten with the full board item
            // below.
            Context.Owner.ResultJson = item.ID.ToString();
            handler.TraceLog.Append("Create kanbanItem; ");
            var provider = new KanbanItemsProvider(new SwimlaneProvider(handler.Config, handler.Site, handler.ViewType), handler.CurrentUser.ID, handler.ViewType);
            Item kanbanItem = provider.Create(item, false, "");
            provider.Clean();
            handler.TraceLog.Append("Return; ");
            Context.Owner.ResultJson = SerializeHelper.JSSerialize(kanbanItem);
        }
    }

    private sealed class FieldContext
    {
        public string FieldName;

        internal bool IsEditableField(SPField field)
        {
            // Matches the named field only when it can be written to.
            return field.InternalName == FieldName && !field.ReadOnlyField;
        }

        internal bool HasFieldName(SPField field)
        {
            // Matches on the internal name alone, whether or not the field is read-only.
            return field.InternalName == FieldName;
        }
    }

    private sealed partial class ListFieldsContext
    {
        /// <summary>
        /// Holds the list and the command context for the field operations run against that list.
        /// </summary>
        public SPList List;
        public CommandContext Context;
    }
}
