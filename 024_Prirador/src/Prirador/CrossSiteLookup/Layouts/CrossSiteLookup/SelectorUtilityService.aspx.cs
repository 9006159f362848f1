/*
 * Serves the option list for a lookup selector as a bare HTML fragment in place of a rendered
 * page. Page_Load reads the list id and field name from the query string and finds the
 * PriradorLookupSelector field, either on the list or on the first of its content types that has
 * it. It then hands the field to DoDo. DoDo gets candidate items through GetItems, or through
 * GetItemsByParentField and CreateFilterQuery when they must be filtered by a parent column's
 * value. It marks the edited item's current values as selected, sorts the options and writes
 * "FieldTitle::<option>...". The query-string properties cache their values in the class fields on
 * first read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using SPExtensions;
using System.Web.UI.WebControls;

namespace Prirador.CrossSiteLookup.Layouts.CrossSiteLookup
{
    public class SelectorUtilityService : LayoutsPageBase
    {
        /// <summary>
        /// Caches for the query-string properties; an empty or default value is read from the
        /// request again on the next access.
        /// </summary>
        Guid sourceListId;
        string currentFieldTitle;
        string parentFieldValue;

        #region props
        /// <summary>
        /// Get Current Field Title
        /// </summary>
        private string CurrentFieldName
        {
            get
            {
                if (string.IsNullOrEmpty(currentFieldTitle))
                {
                    currentFieldTitle = Request.QueryString["FieldName"];
                }
                return currentFieldTitle;
            }
        }

        /// <summary>
        /// Get Source List ID
        /// </summary>
        private Guid SourceListId
        {
            get
            {
                if (sourceListId == Guid.Empty)
                {
                    // A missing ListId leaves Guid.Empty in place, while a malformed one makes the
                    // Guid constructor throw a FormatException.
                    var listId = Request.QueryString["ListId"];
                    if (!string.IsNullOrEmpty(listId))
                    {
                        sourceListId = new Guid(listId);
                    }
                }

                return sourceListId;
            }
        }

        /// <summary>
        /// Get Filter Field's Value
        /// </summary>
        private string FilterFieldValue
        {
            get
            {
                if (string.IsNullOrEmpty(parentFieldValue))
                {
                    parentFieldValue = Request.QueryString["ParentFieldValue"];
                }

                return parentFieldValue;
            }
        }

        /// <summary>
        /// Get Item ID
        /// </summary>
        private int ItemId
        {
            get
            {
                int iParam = -1;
                // TryParse sets iParam to 0 when ItemId is missing or not a number, so such
                // requests skip the selection step in DoDo, which only acts on values above 0.
                Int32.TryParse(Request.QueryString["ItemId"], out iParam);
                return iParam;
            }
        }
        #endregion

        protected void Page_Load(object sender, EventArgs e)
        {
            var web = SPContext.Current.Web;
            SPList list = web.Lists[SourceListId];
            PriradorLookupSelector vclField = null;

            if (list.ContentTypesEnabled == true)
            {
                // Only the first content type containing the field is used, and the field is read
                // from that content type's own field collection.
                var cType = list.ContentTypes
                    .Cast<SPContentType>()
                    .FirstOrDefault(c => c.Fields.ContainsField(CurrentFieldName));

                if (cType != null)
                {
                    vclField = cType.Fields[CurrentFieldName] as PriradorLookupSelector;
                }
            }
            else
            {
                vclField = list.Fields[CurrentFieldName] as PriradorLookupSelector;
            }

            // If the field is absent or is not a PriradorLookupSelector, this handler writes
            // nothing.
            if (vclField != null)
            {
                var lookupListId = new Guid(vclField.LookupList);

                DoDo(vclField);
            }
        }

        protected void DoDo(PriradorLookupSelector field)
        {
            // Filtering by a parent column applies only when enableRelationship parses as true;
            // any other or missing text falls back to the unfiltered list.
            var dependAttribute = bool.TryParse(field.enableRelationship, out var bd) && bd;

            var _items = dependAttribute
                ? GetItemsByParentField(field, FilterFieldValue)
                : GetItems(field);

            if (ItemId > 0)
            {
                // get item by id
                var item = field.ParentList.GetItemByIdSelectedFields(ItemId, field.InternalName);

                if (field.AllowMultipleValues)
                {
                    // For multi-value fields, every option whose value equals one of the stored
                    // LookupIds is selected; for example, stored ids 3 and 7 select the options
                    // with values "3" and "7".
                    var iVal = item[field.Id] as SPFieldLookupValueCollection;

                    if (iVal != null && _items.Count > 0)
                    {
                        var pairs = _items
                            .Join(iVal, x => x.Value, m => m.LookupId.ToString(), (x, m) => x);

                        foreach (var li in pairs)
                        {
                            li.Selected = true;
                        }
                    }
                }

                var iSoloVal = item[field.Id] as SPFieldLookupValue;
                if (iSoloVal != null && _items.Count > 0)
                {
                    // For a single lookup value, the first option whose value matches its LookupId
                    // is selected.
                    var li = _items.FirstOrDefault(l => l.Value.Equals(iSoloVal.LookupId.ToString()));
                    if (li != null)
                    {
                        li.Selected = true;
                    }
                }
            }

            // Sorting by display text comes after selection, so the Selected flags travel with
            // their items.
            _items.Sort((x, y) => x.Text.CompareTo(y.Text));

            // Clearing the response discards any output buffered so far, so the request returns
            // only the fragment built below.
            Response.Clear();
            // Each attribute and the text are HTML-encoded, and the title attribute repeats the
            // option text.
            var converted = _items.Select(x => "<option data-orig='" + System.Web.HttpUtility.HtmlEncode(x.Attributes["data-orig"]) + "' title='" + System.Web.HttpUtility.HtmlEncode(x.Text) + "' value='" + System.Web.HttpUtility.HtmlEncode(x.Value) + "' " + (x.Selected ? " selected='selected' " : "") + ">" + System.Web.HttpUtility.HtmlEncode(x.Text) + "</option>");
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append(field.Title + "::");

            // A "(None)" option with value -1 is offered only for optional single-value fields and
            // is placed ahead of the sorted items.
            if (!field.Required && !field.AllowMultipleValues)
            {
                sb.Append("<option data-orig='(None)' value='-1'>(None)</option>");
            }

            sb.Append(string.Join("", converted.ToArray()));

            Response.Write(sb.ToString());
        }

        /// <summary>
        /// Builds options from the items that the field's configuration selects from the lookup
        /// list, with no parent filter. Each option's text is the non-null values of the lookup
        /// column and any extra columns joined with ", ", and its value is the item ID. Its
        /// data-orig attribute holds the first of those values.
        /// </summary>
        protected List<ListItem> GetItems(PriradorLookupSelector vclField)
        {
            var li = new List<ListItem>();
            SPWeb w = null;
            var dispose = false;
            try
            {
                var webId = vclField.LookupWebId;
                // The context web is reused and must not be disposed; a web opened here by id is
                // flagged so finally disposes it.
                if (webId.Equals(SPContext.Current.Web.ID))
                {
                    w = SPContext.Current.Web;
                }
                else
                {
                    w = SPContext.Current.Site.OpenWeb(vclField.LookupWebId);
                    dispose = true;
                }

                var listId = new Guid(vclField.LookupList);
                var lookupList = w.Lists[listId];
                var viewFields = new List<string>();
                viewFields.Add(vclField.LookupField);
                string[] otherFields = null;
                // showOtherColumns is '#'-separated, so "Code#Region" adds Code and Region after
                // the lookup column; empty segments are dropped.
                if (!string.IsNullOrEmpty(vclField.showOtherColumns))
                {
                    otherFields = vclField.showOtherColumns.Split(new[] { '#' },
                        StringSplitOptions.RemoveEmptyEntries);
                    if (otherFields.Length > 0)
                        viewFields.AddRange(otherFields);
                }
                SPListItemCollection items = null;

                switch (vclField.feType)
                {
                    // ListView starts from the chosen view's query and appends the display columns
                    // to its view fields. Advanced runs the stored CAML with default view fields.
                    // Any other type reads all items with just the display columns.
                    case "ListView":
                        var view = lookupList.Views[new Guid(vclField.feListView)];
                        var query = new SPQuery(view);
                        query.ViewFields += CreateViewFieldsXml(viewFields);
                        items = lookupList.GetItems(query);
                        break;
                    case "Advanced":
                        var q2 = new SPQuery();
                        q2.Query = vclField.feCAML;
                        items = lookupList.GetItems(q2);
                        break;
                    default:
                        items = lookupList.GetItems(viewFields.ToArray());
                        break;
                }

                // prepare fields to query item
                var fieldsArr = viewFields
                    .Where(x => lookupList.Fields.ContainsField(x))
                    .Select(fName => lookupList.Fields.GetFieldByInternalName(fName)).ToArray();

                for (var i = 0; i < items.Count; i++)
                {
                    SPListItem item = items[i];

                    var fvalues = fieldsArr
                        .Where(f => item[f.Id] != null)
                        .Select(f => f.GetFieldValueAsText(item[f.Id]));

                    // For an item with Title "Oslo", Code null and Region "North", the text is
                    // "Oslo, North".
                    var text = string.Join(", ", fvalues.ToArray());
                    // The first non-null shown value becomes data-orig; an item with all shown
                    // fields null gets no data-orig value.
                    var firstValue = fvalues.FirstOrDefault();

                    var ls = new ListItem(text, item.ID.ToString());
                    ls.Attributes.Add("data-orig", firstValue);
                    li.Add(ls);
                }

                // When rmvDplItems parses as true, options with identical text are collapsed so
                // that each text appears once.
                bool.TryParse(vclField.rmvDplItems, out var bb);
                if (bb)
                {
                    li = li.DistinctBy(x => x.Text).ToList();
                }
            }
            catch (Exception ex)
            {
                // On failure the error is logged and the options gathered so far are returned, so
                // DoDo may receive a partial or empty list.
                LogHelper.WriteToLog(ex);
            }
            finally
            {
                if (dispose && w != null) w.Dispose();
            }

            return li;
        }

        /// <summary>
        /// Works like GetItems, but keeps only items whose filterColumn matches filterValue, the
        /// parent column's current value. It returns an empty list when the lookup list is missing
        /// or lacks the lookup column. Its options carry no data-orig attribute.
        /// </summary>
        protected List<ListItem> GetItemsByParentField(PriradorLookupSelector field, string filterValue)
        {
            SPWeb w = null;
            var dispose = false;
            var li = new List<ListItem>();
            try
            {
                if (field.LookupWebId.Equals(SPContext.Current.Web.ID))
                {
                    w = SPContext.Current.Web;
                }
                else
                {
                    w = SPContext.Current.Site.OpenWeb(field.LookupWebId);
                    dispose = true;
                }
                var listId = new Guid(field.LookupList);
                var lfInternalName = field.filterColumn;
                if (w.ListExists(listId))
                {
                    SPList list = w.Lists[listId];

                    if (list.Fields.ContainsField(field.LookupField))
                    {
                        // get {Lookup Filter Column} info
                        var filterField = list.Fields.GetFieldByInternalName(lfInternalName);
                        // By default a lookup filter column is compared by its text, and other
                        // columns use their own field type name as the CAML value type.
                        var fieldRefValueType = (filterField is SPFieldLookup) ? "Text" : filterField.Type.ToString();
                        // get {Source Column}'s info
                        var parentField = field.ParentList.Fields.GetFieldByInternalName(field.parentColumnInternalName) as SPFieldLookup;

                        var filterLookup = filterField as SPFieldLookup;
                        // if both field refers to lookup and refer to same lookup list and field , then use forced type lookup to security
                        if (filterLookup != null && parentField != null)
                        {
                            var filterListId = new Guid(filterLookup.LookupList);
                            var filterLookupField = filterLookup.LookupField;
                            var parentListId = new Guid(parentField.LookupList);
                            var parentLookupField = parentField.LookupField;
                            // Only when both columns point to the same list and the same lookup
                            // column is the comparison switched to lookup ids.
                            if (filterListId.Equals(parentListId) && filterLookupField.Equals(parentLookupField))
                            {
                                fieldRefValueType = SPFieldType.Lookup.ToString();
                            }
                        }

                        // prepare view fields
                        var displayFieldNames = new List<string>();
                        displayFieldNames.Add(field.LookupField);
                        if (!string.IsNullOrEmpty(field.showOtherColumns))
                        {
                            displayFieldNames.AddRange(field.showOtherColumns.Split(new[] { '#' },
                                StringSplitOptions.RemoveEmptyEntries));
                        }
                        // prepare query
                        var query = CreateFilterQuery(field, fieldRefValueType, filterValue, displayFieldNames);

                        SPListItemCollection items = null;
                        switch (field.feType)
                        {
                            case "ListView":
                                var view = list.Views[new Guid(field.feListView)];
                                var q1 = new SPQuery(view);
                                // Newlines are removed because GetSubStrings matches with '.',
                                // which does not cross line breaks.
                                var xQ1 = q1.Query.Replace(Environment.NewLine, "");

                                var viewOrderBy = WebHelper.GetSubStrings(xQ1, "<OrderBy>", "</OrderBy>").FirstOrDefault();
                                var viewWhere = WebHelper.GetSubStrings(xQ1, "<Where>", "</Where>").FirstOrDefault();

                                var whereFilters = query.Query.Replace(Environment.NewLine, "");
                                var parentWhere = WebHelper.GetSubStrings(whereFilters, "<Where>", "</Where>").FirstOrDefault();
                                // The parent filter and the view's Where, if any, are joined under one And;
                                // the view's OrderBy is extracted but not added to the query.
                                var newSameType = string.IsNullOrEmpty(viewWhere)
                                    ? "<Where>" + parentWhere + "</Where>"
                                    : string.Format("<Where><And>{0}{1}</And></Where>",
                                    parentWhere,
                                    viewWhere
                                    );

                                // Only the first Where of each query is used. For example, parent
                                // <Eq>A</Eq> and view <Eq>B</Eq> give
                                // <Where><And><Eq>A</Eq><Eq>B</Eq></And></Where>. View fields and
                                // recursive scope come from the filter query, not from the view.
                                query.Query = newSameType;
                                items = list.GetItems(query);
                                break;
                            case "Advanced":
                                // Braces in the filter CAML are doubled so that string.Format
                                // below fills only {0`}`. That slot receives the stored CAML,
                                // stripped of its Where tags, as the second operand of the And.
                                var where = "<Where><And>"
                                    + query.Query.Replace("<Where>", "").Replace("</Where>", "").Replace("{", "{{").Replace("}", "}}")
                                    + "{0}</And></Where>";
                                var q2 = field.feCAML.Replace("<Where>", "").Replace("</Where>", "");

                                where = string.Format(where, q2);
                                query.Query = where;
                                items = list.GetItems(query);
                                break;
                            default:
                                // Any other type runs the filter query unchanged.
                                items = list.GetItems(query);
                                break;
                        }

                        var viewFieldsArr = displayFieldNames
                       .Where(x => list.Fields.ContainsField(x))
                       .Select(fName => list.Fields.GetFieldByInternalName(fName)).ToArray();

                        for (var i = 0; i < items.Count; i++)
                        {
                            SPListItem item = items[i];

                            var vvalues = viewFieldsArr
                                .Where(f => item[f.Id] != null)
                                .Select(f => f.GetFieldValueAsText(item[f.Id]));

                            // As in GetItems, the text joins the non-null display values with ", "
                            // and the value is the item ID.
                            var text = string.Join(", ", vvalues.ToArray());

                            li.Add(new ListItem(text, item.ID.ToString()));
                        }

                        bool.TryParse(field.rmvDplItems, out var bb);
                        if (bb)
                        {
                            li = li.DistinctBy(x => x.Text).ToList();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged, and whatever was collected before them is returned.
                LogHelper.WriteToLog(ex);
            }
            finally
            {
                if (dispose && w != null) w.Dispose();
            }
            return li;
        }

        /// <summary>
        /// Adds the text p as an item of a list named PriradorQueryLogList in the current web,
        /// first creating that list with a PriradorLog text column when it is missing. The work
        /// runs with elevated privileges, so site and web are opened anew inside the delegate to
        /// carry that identity.
        /// </summary>
        private void WriteQueryToLogList(string p)
        {
            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                using (SPSite site = new SPSite(SPContext.Current.Site.ID))
                {
                    using (SPWeb web = site.OpenWeb(SPContext.Current.Web.ID))
                    {

                        SPList sourceList = web.Lists.TryGetList("PriradorQueryLogList");

                        // Unsafe updates are allowed around the list creation and item write, then
                        // turned off again.
                        web.AllowUnsafeUpdates = true;
                        if (sourceList == null)
                        {
                            var id = web.Lists.Add("PriradorQueryLogList", "", SPListTemplateType.GenericList);
                            sourceList = web.Lists[id];

                            var newField2 = sourceList.Fields.CreateNewField(SPFieldType.Text.ToString(), "PriradorLog");

                            sourceList.Fields.Add(newField2);
                            sourceList.Update();
                        }

                        var itemCreated = sourceList.Items.Add();
                        itemCreated[SPBuiltInFieldId.Title] = "Prirador.SharePoint.Cross-SiteLookupSelector.2010 3.2.1";
                        itemCreated["PriradorLog"] = p;
                        itemCreated.Update();
                        web.AllowUnsafeUpdates = false;

                    }
                }
            });
        }

        /// <summary>
        /// Builds a CAML query that keeps only items whose filterColumn equals one of the parent
        /// values, with view fields for the display columns.
        /// </summary>
        private SPQuery CreateFilterQuery(PriradorLookupSelector field, string fieldRefValueType, string filterValue, List<string> fieldsInternalNames)
        {
            string filterDoc = string.Empty;

            // An empty value, or "-1.," as sent for the "(None)" choice, selects items whose
            // filter column is empty.
            if (string.IsNullOrEmpty(filterValue) || string.Equals(filterValue, "-1.,"))
            {
                filterDoc = "<Where><IsNull><FieldRef Name=\"" + field.filterColumn + "\" /></IsNull></Where>";
            }
            else
            {
                // split by multiple value split "::" then parse
                var all = filterValue.Replace(".,", ";#").Split(new string[] { "::" }, StringSplitOptions.RemoveEmptyEntries);
                // ".," separates id and text within each value, so "5.,Oslo::8.,Bergen" becomes
                // "5;#Oslo" and "8;#Bergen", parsed as LookupId 5 with LookupValue "Oslo", and so
                // on.
                var parsedValueCollection = all.Select(v => new SPFieldLookupValue(v));

                var mainWhereBlock = "<Where>{0}</Where>";
                var filterItemBlocks = new StringBuilder();

                var lid = string.Empty;
                List<string> filterItems = new List<string>();
                // Lookup comparisons use the ids with LookupId="TRUE"; all other types compare the
                // lookup text.
                if (fieldRefValueType == "Lookup")
                {
                    lid = " LookupId=\"TRUE\" ";
                    filterItems = parsedValueCollection.Select(lv => lv.LookupId.ToString()).ToList();
                }
                else
                {
                    filterItems = parsedValueCollection.Select(lv => lv.LookupValue.ToString()).ToList();
                }

                // If every part was empty, filterDoc stays empty and the query has no Where.
                if (filterItems.Count > 0)
                {
                    var el1 = "<Eq><FieldRef Name=\"" + field.filterColumn + "\"" + lid + " /><Value Type=\"" + fieldRefValueType + "\">{0}</Value></Eq>";
                    // The Eq elements nest in binary Or pairs, one Or fewer than the number of
                    // values; three values give <Or>E1<Or>E2E3</Or></Or>.
                    for (var i = 0; i < (filterItems.Count) - 1; i++)
                    {
                        filterItemBlocks.Append("<Or>");
                        // Values are XML-escaped before they go into the Value element.
                        filterItemBlocks.AppendFormat(el1, System.Security.SecurityElement.Escape(filterItems[i]));
                    }

                    filterItemBlocks.AppendFormat(el1, System.Security.SecurityElement.Escape(filterItems[filterItems.Count - 1]));
                    for (var i = 0; i < (filterItems.Count) - 1; i++)
                    {
                        filterItemBlocks.Append("</Or>");
                    }

                    filterDoc = String.Format(mainWhereBlock, filterItemBlocks.ToString());
                }
            }

            // Recursive scope includes items stored inside folders.
            return new SPQuery()
            {
                ViewAttributes = "Scope=\"Recursive\"",
                ViewFields = CreateViewFieldsXml(fieldsInternalNames),
                Query = filterDoc
            };
        }

        /// <summary>
        /// Turns names into FieldRef elements, so ["Title","Code"] gives &lt;FieldRef
        /// Name="Title"/&gt;&lt;FieldRef Name="Code"/&gt;. Null names are skipped, and an empty
        /// list gives an empty string.
        /// </summary>
        private string CreateViewFieldsXml(List<string> fieldsInternalNames)
        {
            StringBuilder viewFields = new StringBuilder();
            for (var i = 0; i < fieldsInternalNames.Count; i++)
            {
                var fn = fieldsInternalNames[i];
                if (fn != null)
                {
                    viewFields.Append("<FieldRef Name=\"" + fn + "\"/>");
                }
            }
            return viewFields.ToString();
        }

        private static void RunWithWeb(Action<SPWeb> runWithinWeb)
        {
            var webId = default(Guid);
            SPWeb web = null;
            var dispose = false;
            try
            {
                if (webId.Equals(SPContext.Current.Web.ID))
                {
                    web = SPContext.Current.Web;
                }
                else
                {
                    // We need to re-open the web to avoide the potential thread locale issues
                    SPContext.Current.Site.OpenWeb(web.ID);
                    dispose = true;
                }

                // Run in the context of this web
                runWithinWeb(web);
            }
            catch (Exception)
            {
            }
            finally
            {
                // Do not call web.Dispose() on the context hosted web!
                if (web != null && dispose)
                {
                    web.Dispose();
                }
            }
        }

    }
}
