/*
 * Answers a request with an HTML option list for a cross-site lookup field, writing the field
 * title, a "::" separator and then the options straight into the response. Page_Load uses the
 * ListId and FieldName query string values to find the field. RenderLookupOptions then loads
 * candidate items, either unfiltered through GetItems or, when relationships are enabled, filtered
 * by the ParentFieldValue through GetItemsByParentField, which builds its CAML with GetQuery and
 * GetViewFields. Items already stored on the ItemId item are marked selected before the list is
 * sorted and written. Query string values are read lazily into private backing fields, and any web
 * opened on another site is disposed in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using System.Web.Script.Services;
using System.Web.Script.Serialization;
using SPExtensions;
using Prirador.SharePoint.Cross_SiteLookupSelector;


namespace Prirador.SharePoint.Cross_SiteLookupSelector
{
    public class SelectorUtilityService : System.Web.UI.Page
    {
        /// <summary>
        /// Cached only once non-empty, so a missing FieldName parameter is looked up again on every
        /// access.
        /// </summary>
        private string fieldName
        {
            get
            {
                if (string.IsNullOrEmpty(_fieldName))
                {
                    _fieldName = Request.QueryString["FieldName"];
                }

                return _fieldName;
            }
        }
        /// <summary>
        /// Stays Guid.Empty when ListId is absent, so the lookup is retried on each access; a
        /// malformed value makes the Guid constructor throw a FormatException.
        /// </summary>
        private Guid currentListId
        {
            get
            {
                if (_currentListId == Guid.Empty)
                {
                    string str_clistid = Request.QueryString["ListId"];
                    if (!string.IsNullOrEmpty(str_clistid))
                    {
                        _currentListId = new Guid(str_clistid);
                    }
                }
                return _currentListId;
            }
        }

        private Guid _currentListId;
        private string _fieldName;
        private string _pFieldValue;
        /// <summary>
        /// Raw cascading filter value, passed unchanged to GetQuery, which decodes its ".," and
        /// "::" separators.
        /// </summary>
        private string ParentFieldValue
        {
            get
            {
                if (string.IsNullOrEmpty(_pFieldValue))
                {
                    _pFieldValue = Request.QueryString["ParentFieldValue"];
                }

                return _pFieldValue;
            }
        }
        /// <summary>
        /// TryParse writes 0 on failure, so a missing or non-numeric ItemId gives 0 rather than -1,
        /// and RenderLookupOptions treats both as "no item to edit".
        /// </summary>
        private int editItemId
        {
            get
            {
                int _itemId = -1;
                int.TryParse(Request.QueryString["ItemId"], out _itemId);
                return _itemId;
            }
        }
        protected void Page_Load(object sender, EventArgs e)
        {
            SPWeb cWeb = SPContext.Current.Web;
            SPList cList = cWeb.Lists[currentListId];
            PriradorLookupSelector currentField = null;

            // With content types enabled, the field is taken from the first content type whose
            // fields match FieldName by internal name or by title, so a content-type-level copy of
            // the field is used.
            if (cList.ContentTypesEnabled)
            {
                SPContentType ct = cList.ContentTypes.Cast<SPContentType>().FirstOrDefault(c => c.Fields.Cast<SPField>().Any(f => f.InternalName == fieldName || f.Title == fieldName));
                if (ct != null)
                {
                    currentField = ct.Fields.Cast<SPField>().FirstOrDefault(f => f.InternalName == fieldName || f.Title == fieldName) as PriradorLookupSelector;
                }
            }
            else
            {
                // The string indexer of the list's field collection matches by display name here.
                currentField = cList.Fields[fieldName] as PriradorLookupSelector;
            }
            
            // When the field is missing or is not a PriradorLookupSelector, nothing is written.
            if (currentField != null)
            {
                Guid lList = new Guid(currentField.LookupList);
                RenderLookupOptions(currentField);
            }
        }
        /// <summary>
        /// Builds the option list, marks the current values of the edited item, sorts by text and
        /// writes the response body. The client receives, for example, "City::&lt;option
        /// value='-1'&gt;(None)&lt;/option&gt;&lt;option title='Oslo' value='3'
        /// &gt;Oslo&lt;/option&gt;".
        /// </summary>
        protected void RenderLookupOptions(PriradorLookupSelector field)
        {
            bool enableRelationship = false;
            // Only "true" in any letter case turns cascading on; an empty or other value falls
            // back to the unfiltered GetItems.
            bool.TryParse(field.enableRelationship, out enableRelationship);

            List<ListItem> subItems = enableRelationship ? GetItemsByParentField(field, ParentFieldValue) : GetItems(field);

            // Only the field's own column is loaded for the edited item, which is enough to read
            // its stored lookup ids.
            if (this.editItemId > 0)
            {
                var thisItem = field.ParentList.GetItemByIdSelectedFields(this.editItemId, new[] { field.InternalName });
                if(field.AllowMultipleValues)
                {
                    // For a multi-value field, each option whose Value equals a stored LookupId is
                    // selected; the join compares the option's string Value with the id formatted
                    // as text, so "7" matches LookupId 7.
                    var mvValue = thisItem[field.Id] as SPFieldLookupValueCollection;
                    if (mvValue != null && subItems.Count > 0)
                    {
                        var joinResult = subItems.Join(mvValue, li => li.Value, lvv => lvv.LookupId.ToString(), (li,lvv)=>li);
                        foreach (var li in joinResult)
                            li.Selected = true;
                    }
                }

                // For a single-value field the stored value is one SPFieldLookupValue, and at most
                // one option with the same id is selected.
                var value = thisItem[field.Id] as SPFieldLookupValue;
                if (value != null && subItems.Count > 0)
                {
                    var li = subItems.FirstOrDefault(v => v.Value.Equals(value.LookupId.ToString()));
                    if (li != null)
                        li.Selected = true;
                }
            }

            // Sorting happens after selection, so Selected flags travel with their items;
            // CompareTo orders by the current culture.
            subItems.Sort((x, y) => x.Text.CompareTo(y.Text));
            // Clearing first makes sure the body holds only the "Title::" prefix and the options,
            // which is the format the caller splits on.
            Response.Clear();
            Response.Write(field.Title + "::");

            // The "(None)" option with value -1 appears only for an optional single-value field; a
            // required or multi-value field gets no empty choice.
            if (!field.Required && !field.AllowMultipleValues)
            {
                Response.Write("<option value='-1'>(None)</option>");
            }

            Response.Write(string.Concat(subItems.Select(li => "<option title='" + EncodeOptionText(li.Text) + "' value='" + EncodeOptionText(li.Value) + "' " + (li.Selected ? " selected='selected' " : "") + ">" + EncodeOptionText(li.Text) + "</option>").ToArray()));
        }
        /// <summary>
        /// Attributes are written in single quotes, so apostrophes are turned into &amp;#39; as
        /// well; a null text becomes an empty string.
        /// </summary>
        private static string EncodeOptionText(string text)
        {
            return HttpUtility.HtmlEncode(text ?? string.Empty).Replace("'", "&#39;");
        }
        /// <summary>
        /// Loads every candidate item without a parent filter. The display text is the non-null
        /// values of the lookup column and any extra columns joined with ", ", and the value is the
        /// item ID; for example Title "Oslo" and extra column "Country" set to "Norway" give text
        /// "Oslo, Norway" with value "12". On any exception the error is logged and whatever was
        /// gathered so far, often an empty list, is returned.
        /// </summary>
        protected List<ListItem> GetItems(PriradorLookupSelector vclField)
        {
            List<ListItem> ItemsColl = new List<ListItem>();
            SPWeb curWeb = null;
            bool webOpenedHere = false;
            try
            {
                Guid curWebId = vclField.LookupWebId;
                // The context web is reused when the lookup points at it, and only a web opened
                // here is disposed later, because disposing the context web would break the rest
                // of the request.
                if (curWebId.Equals(SPContext.Current.Web.ID))
                {
                    curWeb = SPContext.Current.Web;
                }
                else
                {
                    curWeb = SPContext.Current.Site.OpenWeb(vclField.LookupWebId);
                    webOpenedHere = true;
                }
                Guid LookupListId = new Guid(vclField.LookupList);
                SPList LookupList = curWeb.Lists[LookupListId];
                List<string> lsInternalFields = new List<string>();

                lsInternalFields.Add(vclField.LookupField);

                string[] otherFields = null;
                if (!string.IsNullOrEmpty(vclField.showOtherColumns))
                {
                    // Extra columns are stored as internal names separated by '#', such as
                    // "Country#Region"; empty parts are dropped.
                    otherFields = vclField.showOtherColumns.Split(new char[] { '#' }, StringSplitOptions.RemoveEmptyEntries);
                    if (otherFields.Length > 0)
                    {
                        lsInternalFields.AddRange(otherFields);
                    }
                }

                SPListItemCollection _items = null;

                // "ListView" runs the chosen view's query with the needed columns appended,
                // "Advanced" runs the stored CAML as is, and any other value fetches the named
                // fields of all items.
                switch (vclField.feType)
                {
                    case "ListView":
                        {
                            SPView cView = LookupList.Views[new Guid(vclField.feListView)];
                            SPQuery cQuery = new SPQuery(cView);
                            cQuery.ViewFields += GetViewFields(lsInternalFields);
                            _items = LookupList.GetItems(cQuery);
                        }
                        break;
                    case "Advanced":
                        {
                            SPQuery cQuery = new SPQuery();
                            cQuery.Query = vclField.feCAML;
                            _items = LookupList.GetItems(cQuery);
                        }
                        break;
                    default:
                        {
                            _items = LookupList.GetItems(lsInternalFields.ToArray());
                        }
                        break;
                }

                // Names that are not fields of the lookup list are silently left out of the
                // display text.
                var subFields = lsInternalFields.Where(t => LookupList.Fields.ContainsField(t)).Select(field => LookupList.Fields.GetFieldByInternalName(field))
                                                .ToArray();

                for (int i = 0, count = _items.Count; i < count; i++)
                {
                    var col = subFields.Where(c => _items[i][c.Id] != null).Select(c => c.GetFieldValueAsText(_items[i][c.Id]));
                    string id = string.Join(", ", col.ToArray());

                    ItemsColl.Add(new ListItem(id, _items[i].ID.ToString()));
                }

                //Removing Duplicate Items from Collection
                bool rmvDplItems;
                // When enabled, only one item per display text is kept, so rows that differ only
                // in ID collapse into one option.
                bool.TryParse(vclField.rmvDplItems, out rmvDplItems);
                if (rmvDplItems)
                {
                    ItemsColl = ItemsColl.DistinctBy(n => n.Text).ToList();
                }

                
            }
            catch (Exception ex)
            {
                ErrorLogger.LogUlsException(ex);
            }
            finally
            {
                if (webOpenedHere && curWeb != null)
                {
                    curWeb.Dispose();
                }
            }

            return ItemsColl;
        }
        /// <summary>
        /// Cascading variant of GetItems: it returns only the lookup items whose filterColumn
        /// matches the parent value, and it does nothing unless the lookup list exists and holds
        /// the lookup column. Text and value are built as in GetItems, and errors are logged with a
        /// partial or empty list returned.
        /// </summary>
        protected List<ListItem> GetItemsByParentField(PriradorLookupSelector field, string filterValue)
        {
            SPWeb curWeb = null;
            bool webOpenedHere = false;
            var ItemsColl = new List<ListItem>();

            try
            {
                // Filtered Cascaded Implementation

                if (field.LookupWebId.Equals(SPContext.Current.Web.ID))
                {
                    curWeb = SPContext.Current.Web;
                }
                else
                {
                    curWeb = SPContext.Current.Site.OpenWeb(field.LookupWebId);
                    webOpenedHere = true;
                }

                Guid LookupListId = new Guid(field.LookupList);
                string LookupColumn = field.filterColumn;

                if (curWeb.ListExists(LookupListId))
                {
                    var LookupList = curWeb.Lists[LookupListId];

                    // Validate that the selected lookup column exists on the target lookup list
                    if (LookupList.Fields.ContainsField(field.LookupField))
                    {
                        // filterColumn is the column on the lookup list that holds the parent
                        // value.
                        var otherField = LookupList.Fields.GetFieldByInternalName(LookupColumn);
                        var foType = otherField.Type;
                        // A lookup filter column defaults to comparing by text; any other column
                        // compares using its own field type name, such as "Text" or "Number".
                        var otherFieldType = otherField as SPFieldLookup != null ? "Text" : foType.ToString();


                        var parentField = field.ParentList.Fields.GetFieldByInternalName(field.parentColumnInternalName) as SPFieldLookup;
                        var thisFieldType = otherField as SPFieldLookup;
                        if (thisFieldType != null && parentField != null)
                        {
                            var thisFieldSource = new Guid(thisFieldType.LookupList);
                            var thisFieldColumn = thisFieldType.LookupField;
                            var cascadedFieldSource = new Guid(parentField.LookupList);
                            var cascadedFieldColumn = parentField.LookupField;
                            // When the filter column and the parent column on the form both point
                            // at the same list and column, the filter switches to "Lookup", so
                            // GetQuery compares lookup ids instead of display text.
                            if (thisFieldSource.Equals(cascadedFieldSource) && thisFieldColumn.Equals(cascadedFieldColumn))
                            {
                                otherFieldType = "Lookup";
                            }
                        }

                        var lsInternalFields = new List<string>();
                        lsInternalFields.Add(field.LookupField);

                        if (!string.IsNullOrEmpty(field.showOtherColumns))
                        {
                            lsInternalFields.AddRange(field.showOtherColumns.Split(new[] { '#' }, StringSplitOptions.RemoveEmptyEntries));
                        }

                        SPQuery camlQuery = GetQuery(field, otherFieldType, filterValue, lsInternalFields);

                        SPListItemCollection _items = null;
                        switch (field.feType)
                        {
                            case "ListView":
                                {
                                    SPView cView = LookupList.Views[new Guid(field.feListView)];
                                    SPQuery cQuery = new SPQuery(cView);
                                    // Newlines are stripped so the Where and OrderBy contents can
                                    // be matched as single strings.
                                    cQuery.Query = cQuery.Query.Replace(System.Environment.NewLine,"");
                                    string GroupOrderBy = CalendarUtils.MatchBetween(cQuery.Query, "<OrderBy>", "</OrderBy>").FirstOrDefault();
                                    string GroupWhereBy = CalendarUtils.MatchBetween(cQuery.Query, "<Where>", "</Where>").FirstOrDefault();

                                    string viewCamlWhere = camlQuery.Query.Replace(System.Environment.NewLine,"");
                                    string filterCamlWhere = CalendarUtils.MatchBetween(viewCamlWhere, "<Where>", "</Where>").FirstOrDefault();

                                    // The parent filter and the view's own Where are combined with
                                    // And, and the view's ordering is kept. The query keeps the
                                    // view fields and recursive scope set by GetQuery rather than
                                    // the view's.
                                    string mainquery = string.IsNullOrEmpty(GroupWhereBy) ? "<Where>" + filterCamlWhere + "</Where>" : string.Format(@"<Where><And>{0}{1}</And></Where>", filterCamlWhere, GroupWhereBy);
                                    mainquery += string.IsNullOrEmpty(GroupOrderBy) ? "" : "<OrderBy>" + GroupOrderBy + "</OrderBy>";
                                    camlQuery.Query = mainquery;
                                    _items = LookupList.GetItems(camlQuery);
                                }
                            break;
                            case "Advanced":
                            {
                                // Braces already in the filter CAML are doubled so string.Format
                                // leaves them alone; its {0} then receives the Advanced CAML
                                // without its Where tags. A filter "<Where><Eq>A</Eq></Where>" and
                                // stored CAML "<Where><Eq>B</Eq></Where>" become
                                // "<Where><And><Eq>A</Eq><Eq>B</Eq></And></Where>".
                                string viewcamlQuery = @"<Where><And>" + camlQuery.Query.Replace("<Where>", "").Replace("</Where>", "").Replace("{", "{{").Replace("}", "}}") + "{0}</And></Where>";
                                string feCAML = field.feCAML.Replace("<Where>", "").Replace("</Where>", "");
                                viewcamlQuery = string.Format(viewcamlQuery, feCAML);
                                camlQuery.Query = viewcamlQuery;
                                _items = LookupList.GetItems(camlQuery);
                            }
                                break;
                            default:
                                _items = LookupList.GetItems(camlQuery);
                                break;
                        }

                        ErrorLogger._Debug("Prirador Query: " + camlQuery.Query);

                        var subFields = lsInternalFields.Where(f => LookupList.Fields.ContainsField(f))
                                                        .Select(f => LookupList.Fields.GetFieldByInternalName(f)).ToArray();

                        for (int i = 0; i < _items.Count; i++)
                        {
                            var col = subFields.Where(c => _items[i][c.Id] != null).Select(c => c.GetFieldValueAsText(_items[i][c.Id]));

                            string cText = string.Join(", ",col.ToArray());
                            ItemsColl.Add(new ListItem(cText, _items[i].ID.ToString()));
                        }

                        //Removing Duplicate Items from Collection
                        bool rmvDplItems;
                        bool.TryParse(field.rmvDplItems, out rmvDplItems);
                        if (rmvDplItems)
                        {
                            ItemsColl = ItemsColl.DistinctBy(n => n.Text).ToList();
                        }

                    }
                }

            }
            catch (Exception ex)
            {
                ErrorLogger.LogUlsException(ex);
            }
            finally
            {
                if (webOpenedHere && curWeb != null)
                {
                    curWeb.Dispose();
                }
            }

            return ItemsColl;
        }
        /// <summary>
        /// Builds the parent-filter query. An empty value or "-1.," (the "(None)" choice) asks for
        /// items whose filter column is empty. Otherwise ".," becomes ";#" and "::" separates
        /// several values, so "3.,Red::5.,Blue" yields lookup values 3;#Red and 5;#Blue, compared
        /// as "3","5" when the type is Lookup and as "Red","Blue" otherwise.
        /// </summary>
        private SPQuery GetQuery(PriradorLookupSelector c, string otherFieldType, string filterValue, List<string> lsInternalFields)
        {
            string camlWhere = string.Empty;
            if (string.IsNullOrEmpty(filterValue) || string.Equals(filterValue,"-1.,"))
            {
                camlWhere = @"<Where><IsNull><FieldRef Name=""" + c.filterColumn + @""" /></IsNull></Where>";

            }
            else
            {
                var fValuesText = filterValue.Replace(".,", ";#").Split(new string[] { "::" }, StringSplitOptions.RemoveEmptyEntries);
                var fValues = fValuesText.Select(s => new SPFieldLookupValue(s));

                string camlWhereText = @"<Where>{0}</Where>";
                var camlQuery = new StringBuilder();

                string lookupIdKeyword = string.Empty;
                var values = new List<string>();
                if (otherFieldType == "Lookup")
                {
                    lookupIdKeyword = @" LookupId=""TRUE"" ";
                    values = fValues.Select(s => s.LookupId.ToString()).ToList();
                }
                else
                {
                    values = fValues.Select(s => s.LookupValue.ToString()).ToList();
                }
                // Multi values by OR
                if (values.Count > 0)
                {
                    var CamlQueryText = @"<Eq><FieldRef Name=""" + c.filterColumn + @"""" + lookupIdKeyword + @" /><Value Type=""" + otherFieldType + @""">{0}</Value></Eq>";
                    // CAML Or takes exactly two children, so the conditions are nested: values a,
                    // b, c become <Or>Eq(a)<Or>Eq(b)Eq(c)</Or></Or>, with one <Or> opened before
                    // each value but the last and all of them closed at the end.
                    for (int j = 0; j < values.Count - 1; j++)
                    {
                        camlQuery.Append("<Or>");
                        // Each value is XML-escaped before it is placed inside the Value element.
                        camlQuery.AppendFormat(CamlQueryText, System.Security.SecurityElement.Escape(values[j]));
                    }
                    camlQuery.AppendFormat(CamlQueryText, System.Security.SecurityElement.Escape(values[values.Count - 1]));
                    for (int j = 0; j < values.Count - 1; j++)
                    {
                        camlQuery.Append("</Or>");
                    }
                    camlWhere = string.Format(camlWhereText, camlQuery.ToString());
                }
            }

            // Recursive scope makes the query return items from folders as well as the list root.
            var cQuery = new SPQuery
            {
                ViewAttributes = "Scope=\"Recursive\"",
                ViewFields = GetViewFields(lsInternalFields),
                Query = camlWhere,
            };
            return cQuery;
        }
        /// <summary>
        /// Turns column names into FieldRef elements; null names are skipped, so a list holding
        /// only nulls gives an empty string.
        /// </summary>
        private string GetViewFields(List<string> fieldNames)
        {
            var ViewFields = new StringBuilder();
            for (int i = 0; i < fieldNames.Count; i++)
            {
                var fieldName = fieldNames[i];
                if (fieldName != null)
                {
                    ViewFields.Append("<FieldRef Name=\"" + fieldName + "\"/>");
                }
            }
            return ViewFields.ToString();
        }
        /// <summary>
        /// Runs the action with a web taken from the current context. Any exception, whether from
        /// resolving the web or from the action itself, is caught and discarded, so the caller gets
        /// no sign of failure.
        /// </summary>
        private static void _TryImpersonated(Action<SPWeb> acao)
        {
            Guid curUserIdI = Guid.Empty;
            SPWeb cWeb = null;
            bool webOpenedHere = false;
            try
            {
                if (curUserIdI.Equals(SPContext.Current.Web.ID))
                {
                    cWeb = SPContext.Current.Web;
                }
                else
                {
                    SPContext.Current.Site.OpenWeb(cWeb.ID);
                    webOpenedHere = true;
                }
                acao.Invoke(cWeb);
            }
            catch (Exception)
            {
            }
            finally
            {
                if (cWeb != null && webOpenedHere)
                {
                    cWeb.Dispose();
                }
            }
        }
    }
}
