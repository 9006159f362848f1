/*
 * Reads and writes SharePoint list items for a calendar control, taking the list location and most
 * field names from the DataSourceSetting's DataSourceParams dictionary (SPSiteCollectionId,
 * SPWebId, SPListId, ListStartDateField, ListEndDateField and more). Each entry point opens the
 * web either in the site collection given by SPSiteCollectionId or, when that key is absent or
 * empty, in SPContext.Current.Site. GetCalendarItems combines a date-overlap CAML query, an
 * optional view or CAML filter and a week-by-week or month-by-month expansion of recurring events,
 * then turns each kept item into a CalendarItem through GetCalendarItem and sorts the result by
 * title. Item identifiers are the list item ID, or RecurrenceID for expanded occurrences;
 * GetItemTooltip accepts either, resolving the second through GetRecurrenceItemById, before
 * ConstructTooltip serializes field values and attachments to JSON. Audience-targeting answers are
 * stored in ItemStore.Instance by list ID and by root-web ID.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.Script.Serialization;
using Microsoft.SharePoint;

namespace Prirador.SharePoint.MiniCalendar
{
    /// <summary>
    /// All members are static and act only on the arguments they receive; nothing is kept between
    /// calls except the values placed in ItemStore.Instance.
    /// </summary>
    public class ListDataSourceHelper
    {
        /// <summary>
        /// Deletes item uid from the list named by SPWebId and SPListId. The two branches differ
        /// only in where the site comes from: a new SPSite built from SPSiteCollectionId, which the
        /// using block disposes, or the current context site, of which only the opened web is
        /// disposed here.
        /// </summary>
        public static void DeleteListItem(DataSourceSetting setting, int uid)
        {
            // ContainsKey is tested before the indexer so a missing key is never read; an empty
            // value also falls through to the current-context branch.
            if (setting.DataSourceParams.ContainsKey("SPSiteCollectionId") && !String.IsNullOrEmpty(setting.DataSourceParams["SPSiteCollectionId"]))
            {
                // The string SPSite constructor takes a URL, so SPSiteCollectionId must hold a
                // site collection URL, not a GUID.
                using (SPSite spSite = new SPSite(setting.DataSourceParams["SPSiteCollectionId"]))
                {
                    using (SPWeb spWeb = spSite.OpenWeb(new Guid(setting.DataSourceParams["SPWebId"])))
                    {
                        // AllowUnsafeUpdates lets SharePoint accept the write without form-digest
                        // validation of the request; it is reset to false after the delete on the
                        // normal path.
                        spWeb.AllowUnsafeUpdates = true;
                        SPList list = spWeb.Lists[new Guid(setting.DataSourceParams["SPListId"])];
                        // GetItemById throws when no item has this ID, so Delete is not reached
                        // for an unknown uid.
                        SPListItem item = list.GetItemById(uid);
                        item.Delete();
                        spWeb.AllowUnsafeUpdates = false;
                    }
                }
            }
            else{
                // This branch relies on SPContext.Current, so it can only run inside a SharePoint
                // request.
                using (SPWeb spWeb = SPContext.Current.Site.OpenWeb(new Guid(setting.DataSourceParams["SPWebId"])))
                {
                    spWeb.AllowUnsafeUpdates = true;
                    SPList list = spWeb.Lists[new Guid(setting.DataSourceParams["SPListId"])];
                    SPListItem item = list.GetItemById(uid);
                    item.Delete();
                    spWeb.AllowUnsafeUpdates = false;
                }
            }
        }

        /// <summary>
        /// Writes title, start and end to item uid with the same site-or-context branching as
        /// DeleteListItem; the item's stored fAllDayEvent value, read before the dates are written,
        /// decides whether the dates are converted.
        /// </summary>
        internal static void UpdateEventItem(DataSourceSetting setting, int uid, string title, DateTime startDate, DateTime endDate, string description, bool isAllDay)
        {
            if (setting.DataSourceParams.ContainsKey("SPSiteCollectionId") && !String.IsNullOrEmpty(setting.DataSourceParams["SPSiteCollectionId"]))
            {
                using (SPSite spSite = new SPSite(setting.DataSourceParams["SPSiteCollectionId"]))
                {
                    using (SPWeb spWeb = spSite.OpenWeb(new Guid(setting.DataSourceParams["SPWebId"])))
                    {
                        spWeb.AllowUnsafeUpdates = true;
                        SPList list = spWeb.Lists[new Guid(setting.DataSourceParams["SPListId"])];
                        SPListItem item = list.GetItemById(uid);
                        // The title is written only when the display field exists, is not
                        // read-only and is a single- or multi-line text field; lookup, choice and
                        // other types keep their value.
                        SPField field = item.Fields.GetFieldByInternalName(setting.DataSourceParams["ListDisplayField"]);
                        if (field != null && !field.ReadOnlyField)
                        {

                            if (field.Type == SPFieldType.Text || field.Type == SPFieldType.Note)
                            {
                                item[setting.DataSourceParams["ListDisplayField"]] = title;
                            }
                        }
                        // For an item already flagged all-day, both dates go through
                        // DateTime.ToLocalTime, which treats values of Utc or Unspecified kind as
                        // UTC and shifts them to the server's zone; other items get the dates as
                        // supplied.
                        if (item.Fields.ContainsField("fAllDayEvent") && item["fAllDayEvent"] != null && (bool)item["fAllDayEvent"])
                        {
                            startDate = startDate.ToLocalTime();
                            endDate = endDate.ToLocalTime();
                        }
                        // The start field is always written; the end field only when
                        // ListEndDateField is configured, so lists with a single date column still
                        // work.
                        item[setting.DataSourceParams["ListStartDateField"]] = startDate;
                        if (setting.DataSourceParams.ContainsKey("ListEndDateField") && !String.IsNullOrEmpty(setting.DataSourceParams["ListEndDateField"])) item[setting.DataSourceParams["ListEndDateField"]] = endDate;

                        // Any exception from Update is caught and dropped, so the method returns
                        // normally whether or not the change was saved.
                        try
                        {
                            item.Update();
                        }
                        catch { }

                    }
                }
            }
            else
            {
                // Same sequence as the branch above, against a web of the current site collection.
                using (SPWeb spWeb = SPContext.Current.Site.OpenWeb(new Guid(setting.DataSourceParams["SPWebId"])))
                {
                    spWeb.AllowUnsafeUpdates = true;
                    SPList list = spWeb.Lists[new Guid(setting.DataSourceParams["SPListId"])];
                    SPListItem item = list.GetItemById(uid);
                    SPField field = item.Fields.GetFieldByInternalName(setting.DataSourceParams["ListDisplayField"]);
                    if (field != null && !field.ReadOnlyField)
                    {
                        if (field.Type == SPFieldType.Text || field.Type == SPFieldType.Note)
                        {
                            item[setting.DataSourceParams["ListDisplayField"]] = title;
                        }
                    }
                    if (item.Fields.ContainsField("fAllDayEvent") && item["fAllDayEvent"] != null && (bool)item["fAllDayEvent"])
                    {
                        startDate = startDate.ToLocalTime();
                        endDate = endDate.ToLocalTime();
                    }
                    item[setting.DataSourceParams["ListStartDateField"]] = startDate;
                    if (setting.DataSourceParams.ContainsKey("ListEndDateField") && !String.IsNullOrEmpty(setting.DataSourceParams["ListEndDateField"])) item[setting.DataSourceParams["ListEndDateField"]] = endDate;

                    try
                    {
                        item.Update();
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Adds a new item with title, start and, when configured, end. Unlike UpdateEventItem the
        /// title always goes to the built-in Title column rather than ListDisplayField, and no
        /// time-zone conversion is applied.
        /// </summary>
        internal static void CreateEventItem(DataSourceSetting setting, string title, DateTime startDate, DateTime endDate, string description, bool isAllDay)
        {
            if (setting.DataSourceParams.ContainsKey("SPSiteCollectionId") && !String.IsNullOrEmpty(setting.DataSourceParams["SPSiteCollectionId"]))
            {
                using (SPSite spSite = new SPSite(setting.DataSourceParams["SPSiteCollectionId"]))
                {
                    using (SPWeb spWeb = spSite.OpenWeb(new Guid(setting.DataSourceParams["SPWebId"])))
                    {
                        spWeb.AllowUnsafeUpdates = true;
                        SPList list = spWeb.Lists[new Guid(setting.DataSourceParams["SPListId"])];
                        // Items.Add only creates the item in memory; nothing reaches the list
                        // until Update below runs without error.
                        SPListItem item = list.Items.Add();
                        item["Title"] = title;
                        item[setting.DataSourceParams["ListStartDateField"]] = startDate;
                        if (setting.DataSourceParams.ContainsKey("ListEndDateField") && !String.IsNullOrEmpty(setting.DataSourceParams["ListEndDateField"])) item[setting.DataSourceParams["ListEndDateField"]] = endDate;


                        try
                        {
                            item.Update();
                        }
                        catch { }
                    }
                }
            }
            else
            {
                using (SPWeb spWeb = SPContext.Current.Site.OpenWeb(new Guid(setting.DataSourceParams["SPWebId"])))
                {
                    spWeb.AllowUnsafeUpdates = true;
                    SPList list = spWeb.Lists[new Guid(setting.DataSourceParams["SPListId"])];
                    SPListItem item = list.Items.Add();
                    item["Title"] = title;
                    item[setting.DataSourceParams["ListStartDateField"]] = startDate;
                    if (setting.DataSourceParams.ContainsKey("ListEndDateField") && !String.IsNullOrEmpty(setting.DataSourceParams["ListEndDateField"])) item[setting.DataSourceParams["ListEndDateField"]] = endDate;


                    try
                    {
                        item.Update();
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Returns the CalendarItems of one list that overlap startDateTime..endDateTime. The list
        /// is opened by the webId and listId arguments; the setting supplies field names, filter
        /// options and display options. Order of work: audience setup, filter extraction,
        /// non-recurring items from a date query, expanded occurrences for Events lists, mapping
        /// through GetCalendarItem, then sorting by title.
        /// </summary>
        internal static CalendarItem [] GetCalendarItems(DataSourceSetting setting, Guid webId, Guid listId, 
            DateTime startDateTime, DateTime endDateTime, bool IsMotdListSource, out bool putMinical, 
            System.Web.HttpServerUtility Server, string cacheSuffix)
        {
            // The incoming IsMotdListSource value is replaced by true before it is copied, so
            // putMinical is always returned as true.
            IsMotdListSource = true;
            putMinical = IsMotdListSource;
            List<CalendarItem> resultItems = new List<CalendarItem>();
            SPList list = null;
            // The site is chosen as in the other methods; the web is opened by the webId argument
            // rather than the SPWebId parameter.
            if (setting.DataSourceParams.ContainsKey("SPSiteCollectionId") && !String.IsNullOrEmpty(setting.DataSourceParams["SPSiteCollectionId"]))
            {
                using (SPSite spSite = new SPSite(setting.DataSourceParams["SPSiteCollectionId"]))
                {
                    using (SPWeb spWeb = spSite.OpenWeb(webId))
                    {
                        list = spWeb.Lists[listId];
                    }
                }
            }
            else
            {
                using (SPWeb spWeb = SPContext.Current.Site.OpenWeb(webId))
                {
                    list = spWeb.Lists[listId];
                }
            }

            // isStandard is true only for a non-trial licence that LicensingHelper reports as
            // standard; it is passed on to GetCalendarItem.
            bool isTrial = LicensingHelper.IsTrial();
            bool isStandard = !isTrial && LicensingHelper.IsStandard();

            // Targeting applies only when the AudienceTargeting parameter parses as true
            // (Boolean.Parse accepts only true/false text, in any letter case) and the list
            // qualifies; the && skips the list check when the setting is false.
            bool IsAudienceTargetingEnabled = Boolean.Parse(setting.DataSourceParams["AudienceTargeting"]) && ListDataSourceHelper.IsAudienceTargetingEnabled(list);
            Assembly SSAssembly = null;
            object AudienceLoader = null;
            MethodInfo checkMethod = null;
            // The server assembly is reached by reflection, with no compile-time reference. If any
            // step throws, the catch leaves checkMethod or AudienceLoader null, and the item loop
            // below then keeps every item unfiltered.
            if (IsAudienceTargetingEnabled)
            {
                try
                {
                    string serverAssemblyKey = "ServerAssembly";

                    // The loaded Assembly is stored under ServerAssembly in ItemStore.Instance, so
                    // LoadFile runs only while that entry is absent.
                    object SSAssemblyObj = ItemStore.Instance.Get(serverAssemblyKey);
                    if (SSAssemblyObj != null)
                    {
                        SSAssembly = (Assembly)SSAssemblyObj;
                    }
                    else
                    {
                        // Server.MapPath resolves the application-relative path against the web
                        // application's physical directory.
                        SSAssembly = Assembly.LoadFile(Server.MapPath("~/_vti_bin/Microsoft.Office.Server.dll"));
                        ItemStore.Instance.Set(serverAssemblyKey, SSAssembly);
                    }

                    Type AudienceManager = SSAssembly.GetType("Microsoft.Office.Server.Audience.AudienceManager");
                    Type AudienceLoaderType = SSAssembly.GetType("Microsoft.Office.Server.WebControls.AudienceLoader");
                    // Both methods are looked up by exact signature: a missing parameterless
                    // GetAudienceLoader makes the Invoke below throw into the catch, and a missing
                    // IsCurrentUserInAudienceOf(loader, string, bool) leaves checkMethod null.
                    MethodInfo loadMethod = AudienceLoaderType.GetMethod("GetAudienceLoader", new Type[] { });
                    AudienceLoader = loadMethod.Invoke(null, new object[] { });

                    checkMethod = AudienceManager.GetMethod("IsCurrentUserInAudienceOf", new Type[] { AudienceLoaderType, typeof(string), typeof(bool) });
                }
                catch (Exception)
                {
                }
            }

            string camlWhereClause = string.Empty;
            string orderBy = string.Empty;
            // FilterType 1 takes the Where and OrderBy of a list view, 2 takes CAML text from
            // FilterCAML, any other value (default 0) adds no filter. camlQueryString drives the
            // recurringItems filter query, camlWhereClause is merged into the recurrence expansion
            // query, and orderBy is prefixed to the main date query.
            string filterType = setting.DataSourceParams.ContainsKey("FilterType") ? setting.DataSourceParams["FilterType"] : "0";

            string camlQueryString = string.Empty;
            if (filterType == "1")
            {
                // Using SPView mode
                string viewID = setting.DataSourceParams.ContainsKey("SPListViewId") ? setting.DataSourceParams["SPListViewId"] : "0";
                // A missing, empty or 0 view ID means no view filter.
                if (!String.IsNullOrEmpty(viewID) && viewID != "0")
                {
                    try
                    {
                        // An unknown or malformed view ID throws before anything is assigned; the
                        // catch below then leaves all three strings empty.
                        SPView view = list.Views[new Guid(viewID)];
                        if (view != null && !string.IsNullOrEmpty(view.Query))
                        {
                            camlQueryString = view.Query;

                            // Tag searches run on the lower-cased query, so OrderBy and Where are
                            // found in any letter case; the OrderBy substring runs from the
                            // opening tag through the first closing tag inclusive.
                            if (view.Query.ToLower().Contains("<orderby>") && view.Query.ToLower().Contains("</orderby>"))
                            {
                                orderBy = view.Query.Substring(view.Query.ToLower().IndexOf("<orderby>"));
                                orderBy = orderBy.Substring(0, orderBy.ToLower().IndexOf("</orderby>") + "</orderby>".Length);
                            }

                            // Example: a view Where of
                            // <And><DateRangesOverlap>…</DateRangesOverlap><Eq>…</Eq></And> is cut
                            // to the text between the Where tags, the outer And is unwrapped, and
                            // the overlap element is removed, leaving <Eq>…</Eq>. The queries
                            // below apply their own date condition in its place.
                            if (view.Query.ToLower().Contains("<where>") && view.Query.ToLower().Contains("</where>"))
                            {
                                camlWhereClause = view.Query.Substring(view.Query.ToLower().IndexOf("<where>") + "<where>".Length);
                                camlWhereClause = camlWhereClause.Substring(0, camlWhereClause.ToLower().IndexOf("</where>"));
                                camlWhereClause = camlWhereClause.Trim();
                                // StartsWith is case-sensitive, so only an exact <And> prefix is
                                // unwrapped; the inner end is found with LastIndexOf so nested And
                                // elements stay intact.
                                if (camlWhereClause.StartsWith("<And>"))
                                {
                                    camlWhereClause = camlWhereClause.Substring(camlWhereClause.ToLower().IndexOf("<and>") + "<and>".Length);
                                    camlWhereClause = camlWhereClause.Substring(0, camlWhereClause.ToLower().LastIndexOf("</and>"));
                                    camlWhereClause = camlWhereClause.Trim();
                                }
                                // Removal runs from the first opening to the last closing
                                // DateRangesOverlap tag, so anything between two such elements
                                // goes with them.
                                if (camlWhereClause.Contains("<DateRangesOverlap>"))
                                    camlWhereClause = camlWhereClause.Remove(camlWhereClause.ToLower().IndexOf("<daterangesoverlap>"), camlWhereClause.ToLower().LastIndexOf("</daterangesoverlap>") + "</daterangesoverlap>".Length - camlWhereClause.ToLower().IndexOf("<daterangesoverlap>"));
                            }
                        }
                    }
                    catch { }
                }
            }
            else if (filterType == "2")
            {
                // Using CAML Mode
                string tmpCaml = setting.DataSourceParams.ContainsKey("FilterCAML") ? setting.DataSourceParams["FilterCAML"] : String.Empty;
                if (!String.IsNullOrEmpty(tmpCaml))
                {
                    // Text without a Where tag is taken as the bare condition and wrapped for
                    // camlQueryString. camlWhereClause is filled only when the input itself
                    // carries both Where tags, so bare input filters the recurringItems query but
                    // not the recurrence expansion.
                    if (!tmpCaml.ToLower().Contains("<where>"))
                    {
                        camlQueryString = "<Where>" + tmpCaml + "</Where>";
                    }
                    else
                    {
                        camlQueryString = tmpCaml;
                    }
                    
                    if (tmpCaml.ToLower().Contains("<where>") && tmpCaml.ToLower().Contains("</where>"))
                    {
                        camlWhereClause = tmpCaml.Substring(tmpCaml.ToLower().IndexOf("<where>") + "<where>".Length);
                        camlWhereClause = camlWhereClause.Substring(0, camlWhereClause.ToLower().IndexOf("</where>"));
                    }
                }
            }

            // Construct recurring items collection
            SPListItemCollection recurringItems = null;
            // Runs only when a filter exists. It returns the items that pass the filter with a
            // minimal field set and serves below as a membership list for non-recurring items; it
            // applies no date limit itself.
            if (!string.IsNullOrEmpty(camlQueryString))
            {
                SPQuery recurringQuery = new SPQuery();
                recurringQuery.Query = camlQueryString;
                // Scope=Recursive includes items stored in folders as well as those at the list
                // root.
                recurringQuery.ViewAttributes = "Scope=\"Recursive\"";
                recurringQuery.ExpandRecurrence = false;
                // ListEndDateField is read here without a ContainsKey test, so the key must be
                // present whenever a filter is configured.
                recurringQuery.ViewFields = String.Format(@"<FieldRef Name='ID' /><FieldRef Name=""{0}"" /><FieldRef Name=""{1}"" />", setting.DataSourceParams["ListStartDateField"], setting.DataSourceParams["ListEndDateField"]);
                if (list.BaseTemplate == SPListTemplateType.Events)
                    recurringQuery.ViewFields += @"<FieldRef Name='fRecurrence' />";
                // RowLimit at UInt32.MaxValue lifts the row limit so every matching item comes
                // back in one collection.
                recurringQuery.RowLimit = UInt32.MaxValue;
                recurringQuery.ViewFieldsOnly = true;

                recurringItems = list.GetItems(recurringQuery);
            }

            // Construct data item collection
            SPQuery query = new SPQuery();
            // Placeholders: {0} range start and {1} range end as UTC text, {2} start field, {3}
            // end field, {4} the view's OrderBy. With S and E the range bounds, an item matches if
            // it starts before S and ends on or after S, or starts on or after S and ends on or
            // before E, or starts on or before E and ends after E. Example for range days 1–7: an
            // event on days 0–3 matches the first case, 2–4 the second, 6–9 the third, and 0–9 the
            // first.
            string queryPattern = "{4}"; // OrderBy
            queryPattern += "<Where>" +
                                "<Or>" +
                                    "<Or>" +
                                        "<And>" +
                                            "<Lt>" +
                                                "<FieldRef Name='{2}' />" +
                                                "<Value Type='DateTime'>{0}</Value>" +
                                            "</Lt>" +
                                            "<Geq>" +
                                                "<FieldRef Name='{3}' />" +
                                                "<Value Type='DateTime'>{0}</Value>" +
                                            "</Geq>" +
                                        "</And>" +
                                            "<And>" +
                                                "<Leq>" +
                                                    "<FieldRef Name='{3}' />" +
                                                    "<Value Type='DateTime'>{1}</Value>" +
                                                "</Leq>" +
                                                "<Geq>" +
                                                    "<FieldRef Name='{2}' />" +
                                                    "<Value Type='DateTime'>{0}</Value>" +
                                                "</Geq>" +
                                            "</And>" +
                                    "</Or>" +
                                    "<And>" +
                                        "<Leq>" +
                                            "<FieldRef Name='{2}' />" +
                                            "<Value Type='DateTime'>{1}</Value>" +
                                        "</Leq>" +
                                        "<Gt>" +
                                            "<FieldRef Name='{3}' />" +
                                            "<Value Type='DateTime'>{1}</Value>" +
                                        "</Gt>" +
                                    "</And>" +
                                "</Or>" +
                                "</Where>";
            // ToUniversalTime treats an Unspecified-kind value as local time; the "s" format gives
            // sortable ISO 8601 text without an offset.
            query.Query = String.Format(queryPattern, startDateTime.ToUniversalTime().ToString("s"), endDateTime.ToUniversalTime().ToString("s"),
                setting.DataSourceParams["ListStartDateField"], setting.DataSourceParams.ContainsKey("ListEndDateField") && !String.IsNullOrEmpty(setting.DataSourceParams["ListEndDateField"]) ? setting.DataSourceParams["ListEndDateField"] : setting.DataSourceParams["ListStartDateField"], orderBy); // fill in the where clause; with no end field the start field stands in for it
            query.ViewAttributes = "Scope=\"Recursive\"";
            // With ExpandRecurrence false a recurring series comes back as its master item; the
            // loop below drops those and the occurrences are added by the expansion step.
            query.ExpandRecurrence = false;
            
            List<SPListItem> filteredDataItems = new List<SPListItem>();
            // ht holds RecurrenceID values already added, so an occurrence returned by more than
            // one expansion window is added once.
            Hashtable ht = new Hashtable();
            
            List<SPListItem> recItems = null;
            if (recurringItems != null)
            {
                try
                {
                    // The collection is copied into a List for the per-item ID lookup; if reading
                    // it throws, the error is logged, recItems stays null and every non-recurring
                    // item is then kept without the filter check.
                    recItems = recurringItems.Cast<SPListItem>().ToList();
                }
                catch (Exception e) { TraceLogger.WriteError("VMiniCalendar conditional items exception: " + e.ToString()); }
            }
            SPListItemCollection dataItems = list.GetItems(query);
            foreach (SPListItem item in dataItems)
            {
                // Only non-recurring items are taken from this date query; items of lists without
                // an fRecurrence field always count as non-recurring.
                if (!item.Fields.ContainsField("fRecurrence") || 
                    !((bool) item["fRecurrence"]))
                {
                    if (recItems != null)
                    {
                        // A linear search per item, so the cost grows with the product of the two
                        // result sizes.
                        SPListItem recurringItem =
                            recItems.FirstOrDefault(i => i.ID == item.ID);
                        // An item is kept when it is in the filter result, is not recurring there,
                        // and either that result lacks one of the date fields or its dates lie
                        // within S..E or cross S or E. These comparisons use startDateTime and
                        // endDateTime as passed, without the UTC conversion used in the CAML
                        // query.
                        if (recurringItem != null &&
                            (!recurringItem.Fields.ContainsField("fRecurrence") ||
                             !((bool) recurringItem["fRecurrence"])) &&
                            (!recurringItem.Fields.ContainsField(setting.DataSourceParams["ListStartDateField"]) ||
                             !recurringItem.Fields.ContainsField(setting.DataSourceParams["ListEndDateField"]) ||
                             (DateTime) recurringItem[setting.DataSourceParams["ListStartDateField"]] >= startDateTime &&
                             (DateTime) recurringItem[setting.DataSourceParams["ListEndDateField"]] <= endDateTime ||
                             ((DateTime) recurringItem[setting.DataSourceParams["ListStartDateField"]] < startDateTime &&
                              (DateTime) recurringItem[setting.DataSourceParams["ListEndDateField"]] >= startDateTime ||
                              (DateTime) recurringItem[setting.DataSourceParams["ListEndDateField"]] > endDateTime &&
                              (DateTime) recurringItem[setting.DataSourceParams["ListStartDateField"]] <= endDateTime)))
                        {
                            filteredDataItems.Add(item);
                        }
                    }
                    else
                    {
                        // Without a filter every non-recurring item from the date query is kept.
                        filteredDataItems.Add(item);
                    }
                }
            }

            // Ranges over 90 days are expanded month by month with a <Month/> window, shorter ones
            // week by week with <Week/>. Example: a 35-day range queries at S, S+7, S+14, S+21 and
            // S+28, five queries; a 120-day range queries at S and the next three month steps,
            // four queries.
            bool bView = (endDateTime - startDateTime).TotalDays > 90;
            DateTime currentRecu = startDateTime;

            // Only lists based on the Events template get occurrence expansion; other lists return
            // only the items collected above.
            if (list.BaseTemplate == SPListTemplateType.Events) // recurrent items
            {
                // An exception ends the expansion where it happens; items gathered up to then are
                // kept and the error is logged.
                try
                {
                    while (currentRecu < endDateTime)
                    {
                        query = new SPQuery();
                        query.ExpandRecurrence = true;
                        // CalendarDate anchors the <Week/> or <Month/> value of DateRangesOverlap,
                        // so each pass returns the occurrences in the window around currentRecu.
                        query.CalendarDate = currentRecu;
                        query.ExpandRecurrence = true;
                        // With F as the filter clause, the Where is <And>overlap,
                        // fRecurrence=1</And> when F is empty and <And><And>overlap,
                        // fRecurrence=1</And>F</And> otherwise. Field names here come from the
                        // list's built-in StartDate, EndDate and RecurrenceID fields, not from the
                        // configured date fields.
                        query.Query = String.Format(@"<Where>{2}<And><DateRangesOverlap><FieldRef Name='" + list.Fields[SPBuiltInFieldId.StartDate].InternalName
                                + @"' /><FieldRef Name='" + list.Fields[SPBuiltInFieldId.EndDate].InternalName + @"' /><FieldRef Name='"
                                + list.Fields[SPBuiltInFieldId.RecurrenceID].InternalName + @"' /><Value Type='DateTime'>{0}</Value></DateRangesOverlap><Eq><FieldRef Name='fRecurrence' /><Value Type='Recurrence'>1</Value></Eq></And>{1}{3}</Where>"
                                , bView ? "<Month/>" : "<Week/>", camlWhereClause
                                , !string.IsNullOrEmpty(camlWhereClause) ? "<And>" : "", !string.IsNullOrEmpty(camlWhereClause) ? "</And>" : "");

                        dataItems = list.GetItems(query);
                        foreach (SPListItem item in dataItems)
                        {
                            // Occurrences are keyed by RecurrenceID; one already added by an
                            // earlier window is skipped.
                            if (!ht.ContainsKey(item.RecurrenceID))
                            {
                                filteredDataItems.Add(item);
                                ht.Add(item.RecurrenceID, null);
                            }
                        }
                        if (!bView)
                            currentRecu = currentRecu.AddDays(7);
                        else
                            currentRecu = currentRecu.AddMonths(1);
                    }
                }
                catch (Exception e)
                { TraceLogger.WriteError("VMiniCalendar exception in processing recurring events: " + e.ToString()); }
            }

            // Missing or unparsable attachment flags end up false, because TryParse sets its out
            // value to false on failure.
            string sAttachments = setting.DataSourceParams.ContainsKey("ShowAttachments") ? setting.DataSourceParams["ShowAttachments"] : "false";
            string sAttachmentsOnlyPictures = setting.DataSourceParams.ContainsKey("ShowAttachmentsOnlyPictures") ? setting.DataSourceParams["ShowAttachmentsOnlyPictures"] : "false";
            string sAttachmentsAllowPreview = setting.DataSourceParams.ContainsKey("ShowAttachmentsAllowPreview") ? setting.DataSourceParams["ShowAttachmentsAllowPreview"] : "false";
            bool attachments = false;
            bool.TryParse(sAttachments, out attachments);
            bool attachmentsOnlyPictures = false;
            bool.TryParse(sAttachmentsOnlyPictures, out attachmentsOnlyPictures);
            bool attachmentsAllowPreview = false;
            bool.TryParse(sAttachmentsAllowPreview, out attachmentsAllowPreview);

            bool isReadOnly = false;
            // Edit rights are checked once for the list; non-recurring items are marked read-only
            // when the current user cannot edit it.
            if (!CalendarUtils.CanEditListInSite(list.ParentWeb.Site.Url, list.ParentWeb.ID, list.ID))
            {
                isReadOnly = true;
            }

            foreach (SPListItem item in filteredDataItems)
            {
                // Items with empty Target Audiences text are shown to everyone; otherwise the
                // current user must belong to one of the audiences or the item is skipped. Any
                // failure in the check, including a non-string field value, keeps the item.
                if (IsAudienceTargetingEnabled)
                {
                    try
                    {
                        string targetingString = (string)item["Target Audiences"];
                        if (!String.IsNullOrEmpty(targetingString) && checkMethod != null && AudienceLoader != null)
                        {
                            object result = checkMethod.Invoke(null, new object[] { AudienceLoader, targetingString, false });
                            if (!(bool)result) continue;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // Expanded occurrences are always passed as read-only and recurring, so they get
                // Notmove and IsRec and use RecurrenceID as identifier; other items follow the
                // list's edit right.
                if (item.Fields.ContainsField("fRecurrence") && (bool)item["fRecurrence"])
                {
                    var calendarItem = GetCalendarItem(setting, item, true, attachments, attachmentsOnlyPictures, attachmentsAllowPreview, true, isStandard, cacheSuffix);
                    resultItems.Add(calendarItem);
                }
                else
                {
                    var calendarItem = GetCalendarItem(setting, item, isReadOnly, attachments, attachmentsOnlyPictures, attachmentsAllowPreview, false, isStandard, cacheSuffix);
                    resultItems.Add(calendarItem);
                }

            }

            // When IsMotdListSource is false and the licence is a trial, a one-day, non-movable
            // licence notice item is added for today, or for the range start when today lies
            // outside the range.
            if (!IsMotdListSource && isTrial)
            {
                DataSourceSetting notMovingExt = DataSourceHelper.CreateCalendarItemExtension(setting);
                notMovingExt.DataSourceParams.Add("Notmove", "1");
                DateTime calBegin = DateTime.Today;
                DateTime dtBegin = DateTime.Today;
                DateTime dtEnd = dtBegin.AddDays(1);
                if (!(calBegin >= startDateTime && calBegin <= endDateTime))
                {
                    calBegin = startDateTime;
                    dtEnd = startDateTime.AddDays(1);
                }
                var calendar = new CalendarItem("<b>Buy Prirador Ajax Calendar License!</b>", calBegin.ToString("yyyy.M.d.H.m.s"),
                    dtEnd.ToString("yyyy.M.d.H.m.s"), String.Empty, true, notMovingExt);
                resultItems.Insert(0, calendar);
                putMinical = true;
            }
            // Sorting runs after every addition, so the output order depends only on
            // CompareCalendarItems, not on query order or insert position.
            resultItems.Sort(new Comparison<CalendarItem>(CompareCalendarItems));
            return resultItems.ToArray();
        }

        /// <summary>
        /// Puts nulls first, then orders by Title with String.CompareTo, a culture-sensitive
        /// comparison. List.Sort is not stable, so items with equal titles have no fixed order.
        /// </summary>
        private static int CompareCalendarItems(CalendarItem a, CalendarItem b)
        {
            if (a == null)
            {
                if (b == null)
                {
                    return 0;
                }
                return -1;
            }

            if (b == null)
            {
                return 1;
            }
            return a.Title.CompareTo(b.Title);
        }

        /// <summary>
        /// Maps one list item to a CalendarItem plus an extension dictionary with TimeString,
        /// Notmove, Percent, CalendarColor, ItemLengthIsMin and IsRec entries. Dates are passed as
        /// text in yyyy.M.d.H.m.s form without zero padding, so a time of 9:05:00 ends in .9.5.0.
        /// </summary>
        static CalendarItem GetCalendarItem(DataSourceSetting setting, SPListItem item, bool bMoveReadOnlyItem, 
            bool attachments, bool attachmentsOnlyPictures, bool attachmentsAllowPreview, bool recur, bool standard, string cacheSuffix)
        {
            DateTime itemStartDate = DateTime.Now;
            // A start value read as text is treated as the id;#value form of a lookup and the part
            // after ;# is parsed, so "4;#<date text>" gives "<date text>"; otherwise the value is
            // cast to DateTime. The start field must hold a value.
            if (item[setting.DataSourceParams["ListStartDateField"]].GetType() == typeof(string))
            {
                itemStartDate = DateTime.Parse(item[setting.DataSourceParams["ListStartDateField"]].ToString().Split(new string[] { ";#" }, StringSplitOptions.RemoveEmptyEntries)[1]);
            }
            else
            {
                itemStartDate = (DateTime)item[setting.DataSourceParams["ListStartDateField"]];
            }
            // Without a configured or filled end field the item ends when it starts.
            DateTime itemEndDate = itemStartDate;
            bool isAllDay = false;
            if (setting.DataSourceParams.ContainsKey("ListEndDateField") && !String.IsNullOrEmpty(setting.DataSourceParams["ListEndDateField"]) && item[setting.DataSourceParams["ListEndDateField"]] != null)
            {
                if (item[setting.DataSourceParams["ListEndDateField"]].GetType() == typeof(string))
                {
                    itemEndDate = DateTime.Parse(item[setting.DataSourceParams["ListEndDateField"]].ToString().Split(new string[] { ";#" }, StringSplitOptions.RemoveEmptyEntries)[1]);
                }
                else
                {
                    itemEndDate = (DateTime)item[setting.DataSourceParams["ListEndDateField"]];
                }
            }
            // isAllDay stays false when the list has no fAllDayEvent field or its value cannot be
            // cast to bool.
            try
            {
                isAllDay = (bool)item[SPBuiltInFieldId.fAllDayEvent];

            }
            catch { }

            string itemTitle = String.Empty;
            string fieldName = "Title";
            // ListDisplayField is read with the indexer, so the key must exist; an empty value
            // selects the Title column.
            if (!String.IsNullOrEmpty(setting.DataSourceParams["ListDisplayField"]))
            {
                fieldName = setting.DataSourceParams["ListDisplayField"];
            }

            if (item[fieldName] != null)
            {
                itemTitle = item[fieldName].ToString();
                // Lookup-style text such as "7;#Room A" becomes "Room A"; text containing ;# with
                // fewer than two non-empty parts is kept whole.
                if (itemTitle.Contains(";#"))
                {
                    string[] valueField = itemTitle.Split(new string[] { ";#" }, StringSplitOptions.RemoveEmptyEntries);
                    if (valueField.Length > 1)
                    {
                        itemTitle = valueField[1];
                    }
                }
            }

            // An empty title falls back to item.DisplayName.
            if (String.IsNullOrEmpty(itemTitle))
            {
                itemTitle = item.DisplayName;
            }

            String Identifier = item.ID.ToString();

            // Expanded occurrences are identified by RecurrenceID, which GetItemTooltip later
            // resolves through GetRecurrenceItemById.
            if (recur)
                Identifier = item.RecurrenceID;

            CalendarItem calendarItem = new CalendarItem(Identifier, itemTitle, itemStartDate.ToString("yyyy.M.d.H.m.s"),
                itemEndDate.ToString("yyyy.M.d.H.m.s"), String.Empty, isAllDay, true);

            String itemTimeString = String.Empty;

            bool showTimeString = false;
            if (setting.DataSourceParams.ContainsKey("ShowTimeString"))
            {
                showTimeString = bool.Parse(setting.DataSourceParams["ShowTimeString"]);
            }
            if (showTimeString)
            {
                bool showZeroesOnMultiday = false;
                if (setting.DataSourceParams.ContainsKey("ShowZeroesOnMultiday"))
                {
                    showZeroesOnMultiday = Boolean.Parse(setting.DataSourceParams["ShowZeroesOnMultiday"]);
                }

                // Same-day timed items get a range from CalendarUtils.FormatTimeRange; multi-day
                // timed items show only their start time; all-day items get no time string.
                if (!isAllDay && itemStartDate.Date == itemEndDate.Date)
                {
                    itemTimeString = CalendarUtils.FormatTimeRange(itemStartDate, itemEndDate, showZeroesOnMultiday, cacheSuffix);
                }
                else if (!isAllDay)
                {
                    // For culture names containing "en" the pattern is h:mm t, where t is the
                    // first letter of the AM/PM designator; spaces and "A" are then removed and
                    // the text lower-cased, so "9:30 A" becomes "9:30" and "2:15 P" becomes
                    // "2:15p". Other cultures use their short time pattern with the same clean-up.
                    itemTimeString += CultureInfo.CurrentCulture.Name.ToLower().IndexOf("en") >= 0 ? itemStartDate.ToString("h:mm t", CultureInfo.CurrentCulture) : itemStartDate.ToString("t", CultureInfo.CurrentCulture);
                    itemTimeString = itemTimeString.Replace(" ", "");
                    itemTimeString = itemTimeString.Replace("A", "");
                    itemTimeString = itemTimeString.ToLower();
                }
            }

            DataSourceSetting extension = DataSourceHelper.CreateCalendarItemExtension(setting);
            // TimeString is always present in the extension, possibly empty.
            extension.DataSourceParams.Add("TimeString", itemTimeString);
            // Notmove is set when the caller passes read-only or the whole data source is
            // read-only.
            if (bMoveReadOnlyItem || setting.IsReadOnly)
                extension.DataSourceParams.Add("Notmove", "1");

            String percentString = String.Empty;
            String percentFieldName = String.Empty;
            if (!String.IsNullOrEmpty(setting.DataSourceParams["PercentField"]))
            {
                percentFieldName = setting.DataSourceParams["PercentField"];
            }

            if (!String.IsNullOrEmpty(percentFieldName) && item[percentFieldName] != null)
            {
                percentString = item[percentFieldName].ToString();
                float percent = 0F;
                if (float.TryParse(percentString, out percent))
                {
                    // Values up to 1 are read as fractions and scaled: 0.45 gives 45%, 1 gives
                    // 100%, while 45 stays 45%. Text that does not parse as a float adds no
                    // Percent entry.
                    extension.DataSourceParams.Add("Percent", (percent <= 1f ? percent * 100 : percent).ToString() + "%");
                }
            }

            // CreateCalendarItemExtension may already supply CalendarColor, so the entry is
            // overwritten in that case and added otherwise; the setting must contain
            // CalendarColor.
            if (extension.DataSourceParams.ContainsKey("CalendarColor"))
            {
                extension.DataSourceParams["CalendarColor"] = setting.DataSourceParams["CalendarColor"];
            }
            else
            {
                extension.DataSourceParams.Add("CalendarColor", setting.DataSourceParams["CalendarColor"].ToString());
            }

            String eventColoringValue = String.Empty;
            String eventColoringFieldName = String.Empty;
            if (!String.IsNullOrEmpty(setting.DataSourceParams["EventColoringField"]))
            {
                eventColoringFieldName = setting.DataSourceParams["EventColoringField"];
            }

            if (!String.IsNullOrEmpty(eventColoringFieldName) && item[eventColoringFieldName] != null)
            {
                eventColoringValue = item[eventColoringFieldName].ToString();

                // ChoiceColor deserializes to a map from a field value, or a user's login name, to
                // a colour; only colours starting with # replace the default CalendarColor.
                String eventColoringSetting = setting.DataSourceParams["ChoiceColor"];
                var eventSetting = EventColoringSetting.Deserialize(eventColoringSetting);

                // Any failure while resolving the colour is caught, leaving the default
                // CalendarColor in place.
                try
                {
                    SPField field = item.Fields.GetField(eventColoringFieldName);
                    if (field != null)
                    {
                        // Person fields are parsed with GetFieldValue, and for several users only
                        // the first login name is looked up. Other field types match the raw value
                        // text, so a lookup stored as id;#text must appear in that form in the
                        // map.
                        SPFieldUser fieldUser = field as SPFieldUser;
                        if (fieldUser != null)
                        {
                            var value = fieldUser.GetFieldValue(eventColoringValue);
                            if (value is SPFieldUserValueCollection)
                            {
                                var collection = value as SPFieldUserValueCollection;
                                if (collection.Count > 0 &&
                                    eventSetting.EventColoringParams.ContainsKey(collection[0].User.LoginName))
                                {
                                    var valColor = eventSetting.EventColoringParams[collection[0].User.LoginName];
                                    if (!string.IsNullOrEmpty(valColor) && valColor.StartsWith("#"))
                                    {
                                        extension.DataSourceParams["CalendarColor"] = valColor;
                                    }
                                }
                            }
                            else if (value is SPFieldUserValue &&
                                     eventSetting.EventColoringParams.ContainsKey(((SPFieldUserValue)value).User.LoginName))
                            {
                                var valColor = eventSetting.EventColoringParams[((SPFieldUserValue) value).User.LoginName];
                                if (!string.IsNullOrEmpty(valColor) && valColor.StartsWith("#"))
                                {
                                    extension.DataSourceParams["CalendarColor"] = valColor;
                                }
                            }

                        }
                        else
                        {
                            string val = eventColoringValue;

                            if (eventSetting.EventColoringParams.ContainsKey(val))
                            {
                                string valColor = eventSetting.EventColoringParams[val];

                                if (!string.IsNullOrEmpty(valColor) && valColor.StartsWith("#"))
                                {
                                    extension.DataSourceParams["CalendarColor"] = valColor;
                                }
                            }

                        }
                    }
                }
                catch
                {
                }
            }

            TimeSpan span = itemEndDate - itemStartDate;
            // Duration in whole minutes: 1 day 2 hours 15 minutes gives 1440 + 120 + 15 = 1575;
            // seconds are dropped.
            int minspan = span.Days * 24 * 60 + (itemEndDate - itemStartDate).Hours * 60 + (itemEndDate - itemStartDate).Minutes;
            int minInterval = 30; // default minimum interval between the cells, aka "30 minutes"
            if (extension.DataSourceParams.ContainsKey("MultiDayInterval"))
            {
                int interval = Int32.Parse(extension.DataSourceParams["MultiDayInterval"]);
                // MultiDayInterval counts cells per hour: 2 gives 30 minutes, 3 gives 20, 4 gives
                // 15.
                minInterval = 60 / interval;
            }
            // An item no longer than one cell gets ItemLengthIsMin=1, e.g. 9:00 to 9:20 is 20
            // minutes, within 30. If its time string contains " - ", the part after it is replaced
            // by the title, so the short item shows start time and title together.
            if (minspan <= minInterval)
            {
                extension.DataSourceParams.Add("ItemLengthIsMin", "1");
                if (itemTimeString.IndexOf(" - ") >= 0)
                {
                    itemTimeString = itemTimeString.Substring(0, itemTimeString.IndexOf(" - "));
                    itemTimeString = itemTimeString + " - " + itemTitle;
                    extension.DataSourceParams["TimeString"] = itemTimeString;
                }
            }
            else
            {
                extension.DataSourceParams.Add("ItemLengthIsMin", "0");
            }

            if (recur)
                extension.DataSourceParams.Add("IsRec", "1");

            calendarItem.Extensions = extension;
            return calendarItem;
        }

        /// <summary>
        /// Builds the JSON tooltip for one item: name/value entries for the configured fields,
        /// followed by one entry per shown attachment, serialized by JavaScriptSerializer as an
        /// array of TooltipItemClass.
        /// </summary>
        static String ConstructTooltip(bool attachments, bool attachmentsOnlyPictures, bool attachmentsAllowPreview, SPListItem item, DataSourceSetting setting, bool standard)
        {
            List<String> tooltipFields = new List<string>();
            List<String> fieldNameList = new List<string>();

            if (setting.DataSourceParams.ContainsKey("ListToolTipField") && !String.IsNullOrEmpty(setting.DataSourceParams["ListToolTipField"]))
            {
                string tooltipField = setting.DataSourceParams["ListToolTipField"];
                // ListToolTipField holds static field names separated by ";". A standard licence
                // uses only the first name; other licences use them all.
                string[] tooltipFieldArray = tooltipField.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                if (standard)
                {
                    if (tooltipFieldArray.Length > 0)
                    {
                        tooltipFields.Add(tooltipFieldArray[0]);
                    }
                }
                else
                {
                    tooltipFields.AddRange(tooltipFieldArray);
                }
            }

            foreach (String tooltipField in tooltipFields)
            {
                String fieldName = tooltipField;
                SPFieldCollection fields = item.Fields;

                // Each static name is turned into the field's display title by scanning every
                // field, the last match winning; with no match the static name is kept, and fields
                // that throw on access are skipped.
                for (int i = 0; i < fields.Count; i++)
                {
                    try
                    {
                        object o = fields[i];
                        if (o is SPField)
                        {
                            SPField field = o as SPField;
                            if (field.StaticName == tooltipField)
                            {
                                fieldName = field.Title;
                            }
                        }
                    }
                    catch
                    {

                    }
                }
                fieldNameList.Add(fieldName);
            }
            SPList list = item.ParentList;
            List<TooltipItemClass> tooltipItems = new List<TooltipItemClass>();
            if (fieldNameList.Count > 0)
            {
                foreach (String fieldName in fieldNameList)
                {
                    TooltipItemClass ticObj = new TooltipItemClass();
                    ticObj.HasLocation = false;
                    ticObj.HasPicture = false;
                    ticObj.Name = fieldName;
                    String fieldValue = string.Empty;
                    // A null value still adds an entry, with an empty Value.
                    if (item[fieldName] != null)
                    {
                        try
                        {
                            SPField field = item.Fields.GetField(fieldName);
                            // Plain text by default; multi-line text and URL fields switch to HTML
                            // output.
                            fieldValue = field.GetFieldValueAsText(item[fieldName]);
                            if (field is SPFieldMultiLineText || field is SPFieldUrl)
                                fieldValue = field.GetFieldValueAsHtml(item[fieldName]);
                            if (field is SPFieldDateTime)
                            {
                                SPFieldDateTime dt = field as SPFieldDateTime;
                                // Date values are passed through LocalTimeToUTC of the web's time
                                // zone and then, when the current user has regional settings, of
                                // the user's zone, the second result replacing the first.
                                fieldValue = dt.GetFieldValueAsText(item.ParentList.ParentWeb.RegionalSettings.TimeZone.LocalTimeToUTC((DateTime)item[fieldName]));
                                if (SPContext.Current.Web.CurrentUser != null && SPContext.Current.Web.CurrentUser.RegionalSettings != null)
                                    fieldValue = dt.GetFieldValueAsText(SPContext.Current.Web.CurrentUser.RegionalSettings.TimeZone.LocalTimeToUTC((DateTime)item[fieldName]));
                            }
                            if (field is SPFieldFile)
                            {
                                SPFieldFile file = field as SPFieldFile;
                                // In a document library only the file-name field (FileLeafRef)
                                // becomes a link to the file, built from the web URL and file URL
                                // and attribute-encoded; other file fields there keep their text
                                // value. Outside libraries the field's HTML is used.
                                if (list.BaseType == SPBaseType.DocumentLibrary)
                                {
                                    if (item.File != null && field.InternalName == item.Fields[SPBuiltInFieldId.FileLeafRef].InternalName)
                                        fieldValue = String.Format("<a href='{1}'>{0}</a>", file.GetFieldValueAsHtml(item[fieldName]), HttpUtility.HtmlAttributeEncode(list.ParentWeb.Url + "/" + item.File.Url));
                                }
                                else
                                {
                                    fieldValue = file.GetFieldValueAsHtml(item[fieldName]);
                                }
                            }
                        }
                        catch
                        {
                            // On any failure while formatting, the raw value's ToString is used.
                            fieldValue = item[fieldName].ToString();
                        }
                    }
                    ticObj.Value = fieldValue;
                    tooltipItems.Add(ticObj);
                }
            }

            // Images are listed whenever attachments are enabled, other files only when
            // attachmentsOnlyPictures is false. Images with preview allowed get HasPicture=true;
            // each attachment entry carries its full URL, UrlPrefix plus file name.
            if (attachments && item["Attachments"] != null && (bool)item["Attachments"])
            {
                foreach (string attachmentName in item.Attachments)
                {
                    if (CalendarUtils.IsImageFile(attachmentName) || !attachmentsOnlyPictures)
                    {
                        if (CalendarUtils.IsImageFile(attachmentName) && attachmentsAllowPreview != false)
                        {
                            TooltipItemClass ticObj = new TooltipItemClass();
                            ticObj.HasLocation = true;
                            ticObj.HasPicture = true;
                            ticObj.Name = attachmentName;
                            ticObj.Value = item.Attachments.UrlPrefix + attachmentName;
                            tooltipItems.Add(ticObj);
                        }
                        else
                        {
                            TooltipItemClass ticObj = new TooltipItemClass();
                            ticObj.HasLocation = true;
                            ticObj.HasPicture = false;
                            ticObj.Name = attachmentName;
                            ticObj.Value = item.Attachments.UrlPrefix + attachmentName;
                            tooltipItems.Add(ticObj);
                        }
                    }
                }
            }

            System.Web.Script.Serialization.JavaScriptSerializer jsSerializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            return jsSerializer.Serialize(tooltipItems.ToArray());
        }

        /// <summary>
        /// Reports whether a list supports audience targeting and stores the answer under
        /// IsTargetingFlag_ plus the list ID. It needs LicensingHelper.IsMOSS to pass, a Target
        /// Audiences field on the root web, and a field of that name on the list.
        /// </summary>
        public static bool IsAudienceTargetingEnabled(SPList list)
        {
            string key = "IsTargetingFlag_" + list.ID.ToString();
            object isEnabledObj = ItemStore.Instance.Get(key);
            if (isEnabledObj != null) { return (bool)isEnabledObj; }

            // Without that edition, false is stored for the list so later calls return at the
            // first lookup.
            if (!LicensingHelper.IsMOSS())
            {
                ItemStore.Instance.Set(key, false);
                return false;
            }
            bool isEnabled = false;
            bool isTargetingSite = false;
            string targetingKey = "IsTargetingSite_" + list.ParentWeb.Site.RootWeb.ID.ToString();
            object isTargetingSiteObj = ItemStore.Instance.Get(targetingKey);
            if (isTargetingSiteObj != null) { isTargetingSite = (bool)isTargetingSiteObj; }
            else
            {
                try
                {
                    // The site answer is stored per root web ID. SPFieldCollection's string
                    // indexer throws when no field has the name, which lands in the catch, so a
                    // missing field gives false without storing a site answer.
                    SPField targetingField = list.ParentWeb.Site.RootWeb.Fields["Target Audiences"];
                    isTargetingSite = targetingField == null ? false : true;
                    ItemStore.Instance.Set(targetingKey, isTargetingSite);
                }
                catch { }
            }

            if (isTargetingSite && list.Fields.ContainsField("Target Audiences"))
                isEnabled = true;
            ItemStore.Instance.Set(key, isEnabled);
            return isEnabled;
        }

        /// <summary>
        /// Overload taking string IDs: returns a stored flag if present, otherwise opens the web in
        /// the current site collection and asks the SPList overload, which also stores the answer.
        /// listId and webId must be valid Guid strings.
        /// </summary>
        public static bool IsAudienceTargetingEnabled(string webId, string listId)
        {
            string key = "IsTargetingFlag_" + new System.Guid(listId).ToString();
            object isEnabledObj = ItemStore.Instance.Get(key);
            if (isEnabledObj != null) { return (bool)isEnabledObj; }
            bool isEnabled = false;

            // The elevated delegate runs as the application pool account; a new SPSite is opened
            // inside it because objects taken from SPContext keep the calling user's identity.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                using (SPSite site = new SPSite(SPContext.Current.Site.ID))
                {
                    using (SPWeb web = site.OpenWeb(new Guid(webId)))
                    {
                        SPList list = web.Lists[new Guid(listId)];
                        isEnabled = ListDataSourceHelper.IsAudienceTargetingEnabled(list);
                    }
                }
            });

            return isEnabled;
        }


        /// <summary>
        /// Returns false for an empty listId. A missing site URL, or one equal to the current
        /// site's URL ignoring case, goes through the two-ID overload; any other URL is opened
        /// under elevation after the same stored-flag check.
        /// </summary>
        public static bool IsAudienceTargetingEnabled(string siteCollectionUrl, string webId, string listId)
        {
            bool result = false;
            if (!string.IsNullOrEmpty(listId))
            {
                if (string.IsNullOrEmpty(siteCollectionUrl) ||
                    string.Equals(siteCollectionUrl, SPContext.Current.Site.Url, StringComparison.InvariantCultureIgnoreCase))
                {
                    return IsAudienceTargetingEnabled(webId, listId);
                }
                else
                {
                    string key = "IsTargetingFlag_" + new System.Guid(listId).ToString();
                    object isEnabledObj = ItemStore.Instance.Get(key);
                    if (isEnabledObj != null)
                    {
                        return (bool)isEnabledObj;
                    }

                    SPSecurity.RunWithElevatedPrivileges(delegate()
                    {
                        using (SPSite site = new SPSite(siteCollectionUrl))
                        {
                            using (SPWeb web = site.OpenWeb(new Guid(webId)))
                            {
                                SPList list = web.Lists[new Guid(listId)];
                                result = ListDataSourceHelper.IsAudienceTargetingEnabled(list);
                            }
                        }
                    });
                }
            }
            return result;
        }


        /// <summary>
        /// Resolves itemId to a list item and returns ConstructTooltip's JSON. Numeric IDs go to
        /// GetItemById; text that int.Parse rejects, such as a RecurrenceID, and any failure of
        /// GetItemById go to GetRecurrenceItemById.
        /// </summary>
        internal static string GetItemTooltip(DataSourceSetting setting, string itemId)
        {
            // SPWebId and SPListId must be Guid strings; the Guid constructor throws otherwise.
            Guid webId = new Guid(setting.DataSourceParams["SPWebId"]);
            Guid listId = new Guid(setting.DataSourceParams["SPListId"]);
            SPList list = null;

            if (setting.DataSourceParams.ContainsKey("SPSiteCollectionId") && !String.IsNullOrEmpty(setting.DataSourceParams["SPSiteCollectionId"]))
            {
                using (SPSite spSite = new SPSite(setting.DataSourceParams["SPSiteCollectionId"]))
                {
                    using (SPWeb spWeb = spSite.OpenWeb(webId))
                    {
                        list = spWeb.Lists[listId];
                    }
                }
            }
            else
            {
                using (SPWeb spWeb = SPContext.Current.Site.OpenWeb(webId))
                {
                    list = spWeb.Lists[listId];
                }
            }

            SPListItem item = null;
            try
            {
                int spId = int.Parse(itemId);
                item = list.GetItemById(spId);
            }
            catch
            {
                item = GetRecurrenceItemById(list, itemId);
            }

            // Licence and attachment flags are derived as in GetCalendarItems, so tooltips follow
            // the same settings as the calendar items.
            bool isTrial = LicensingHelper.IsTrial();
            bool standard = !isTrial && LicensingHelper.IsStandard();
            String sAttachments = setting.DataSourceParams.ContainsKey("ShowAttachments") ? setting.DataSourceParams["ShowAttachments"] : "false";
            String sAttachmentsOnlyPictures = setting.DataSourceParams.ContainsKey("ShowAttachmentsOnlyPictures") ? setting.DataSourceParams["ShowAttachmentsOnlyPictures"] : "false";
            String sAttachmentsAllowPreview = setting.DataSourceParams.ContainsKey("ShowAttachmentsAllowPreview") ? setting.DataSourceParams["ShowAttachmentsAllowPreview"] : "false";
            
            bool attachments=false;
            bool.TryParse(sAttachments, out attachments);
            bool attachmentsOnlyPictures=false;
            bool.TryParse(sAttachmentsOnlyPictures, out attachmentsOnlyPictures);
            bool attachmentsAllowPreview = false;
            bool.TryParse(sAttachmentsAllowPreview, out attachmentsAllowPreview);


            return ConstructTooltip(attachments, attachmentsOnlyPictures, attachmentsAllowPreview, item, setting, standard); 
        }

        /// <summary>
        /// Parses an identifier whose part before the first dot is the list item ID and whose part
        /// after the last dot starts with a date followed by T. Without a dot, or when the item's
        /// EventType is not 1, the item itself is returned; otherwise the week around that date is
        /// expanded and the occurrence whose RecurrenceID equals id is returned, or null if none
        /// does.
        /// </summary>
        static SPListItem GetRecurrenceItemById(SPList list, String id)
        {
            int indx = id.IndexOf(".");
            // Example: "12" gives ID 12 and returns that item at once; an id of the form
            // 12.<part>.<date>T<time> gives ID 12 and, for a series, the date part below.
            int spId = int.Parse(id.Substring(0, indx == -1 ? id.Length : indx));
            SPListItem item = list.Items.GetItemById(spId);
            if (indx == -1 || (int) item[SPBuiltInFieldId.EventType] != 1) return item;

            // Placeholders take the internal names of the built-in StartDate, EndDate,
            // RecurrenceID and ID fields plus the numeric ID, so only occurrences of this one
            // series inside the week window come back.
            string query = @"<Where><And><DateRangesOverlap><FieldRef Name=""{0}"" /><FieldRef Name=""{1}"" /><FieldRef Name=""{2}"" /><Value Type=""DateTime""><Week /></Value></DateRangesOverlap><Eq><FieldRef Name=""{3}"" /><Value Type=""Counter"">{4}</Value></Eq></And></Where>";
            SPQuery qq = new SPQuery();
            SPFieldCollection fields = list.Fields;
            qq.Query = String.Format(query, fields[SPBuiltInFieldId.StartDate].InternalName, fields[SPBuiltInFieldId.EndDate].InternalName, fields[SPBuiltInFieldId.RecurrenceID].InternalName, fields[SPBuiltInFieldId.ID].InternalName, spId);
            // RecurrenceRowset together with ExpandRecurrence makes the query return one row per
            // occurrence instead of the master item.
            qq.ViewAttributes = " Type=\"CALENDAR\" RecurrenceRowset=\"TRUE\" ";
            qq.MeetingInstanceId = -2;
            qq.ExpandRecurrence = true;
            // Get dateitem
            string d = id.Substring(id.LastIndexOf(".") + 1);
            // Only the text before the first T is parsed, so the time part is dropped and
            // CalendarDate points at that day; the segment must contain a T.
            d = d.Substring(0, d.IndexOf("T"));
            qq.CalendarDate = DateTime.Parse(d); 

            SPListItemCollection col = list.GetItems(qq);
            foreach (SPListItem spItem in col)
            {
                // The comparison is exact and case-sensitive, so id must arrive unchanged from the
                // RecurrenceID that GetCalendarItem sent out.
                if (spItem.RecurrenceID == id)
                {
                    return spItem;
                }
            }

            return null;
        }
    }
}
