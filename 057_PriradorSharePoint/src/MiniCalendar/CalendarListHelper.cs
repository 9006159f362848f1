/*
 * Reads calendar entries from a SharePoint list through the Lists SOAP web service and turns each
 * returned row into a CalendarItem carrying display, timing and tooltip data. The same service
 * also supplies the option sets a configuration step needs: the site's visible lists, a list's
 * date fields, its other selectable fields and its views. A list is identified by
 * "ID^#^ServerTemplate", the key format that GetLists builds and that the other methods split
 * apart again. Field settings are JSON objects with "Name", "DisplayName", "Type" and "Percentage"
 * keys, the shape GetSelectableFields and GetDateFields produce. Every request goes through
 * CreateListsClient, which picks the binding and credentials from the connection settings.
 */
using System;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Collections.Generic;
using Microsoft.SharePoint;
using System.Web.Script.Serialization;
using System.Net;
using System.Globalization;
using System.Security.Principal;
using System.ServiceModel;

using Prirador.SharePoint.MiniCalendar.Services.Lists;

namespace Prirador.SharePoint.MiniCalendar
{
    /// <summary>
    /// Utility class used to process List calendars
    /// </summary>
    internal class CalendarListHelper
    {
        /// <summary>
        /// Collects the items between startDate and endDate in up to two passes. The first pass is
        /// one GetListItems request that returns non-recurring rows whose configured dates fall in
        /// the range. The second pass runs only for template 106: it sends one request per week of
        /// the range and asks the server to expand recurring rows. Both passes add to one list,
        /// which is returned even after a failure, so the caller can get a partial or empty array
        /// but never an exception.
        /// </summary>
        internal static CalendarItem[] GetCalendarItems(
      DataSourceSetting setting,
      DateTime startDate,
      DateTime endDate,
      string timeFormat)
        {
            // Shared by both passes and returned as an array at the end, whatever the outcome.
            List<CalendarItem> items = new List<CalendarItem>();
            // The current CatchAccessDeniedException value is saved here and restored just before
            // returning.
            bool catchAccessDeniedException = SPSecurity.CatchAccessDeniedException;
            // With the flag off, an access-denied condition inside this method raises an exception
            // that the catch below logs, rather than being handled by SharePoint's own
            // access-denied processing.
            SPSecurity.CatchAccessDeniedException = false;
            try
            {
                // The site URL, trust flag, login, password and authentication type are read with
                // the indexer, so each key must be present; a missing key throws and the method
                // returns an empty array.
                ListsSoapClient listsSoapClient = CalendarListHelper.CreateListsClient(setting.DataSourceParams["SPWSSiteUrl"], bool.Parse(setting.DataSourceParams["SPWSTrustedConnection"]), setting.DataSourceParams["SPWSLogin"], setting.DataSourceParams["SPWSPassword"], setting.DataSourceParams["SPWSAuthenticationType"]);
                string viewId = null;
                // A missing or empty view id, or the value "0", leaves viewId null, so the request
                // does not name a view.
                if (setting.DataSourceParams.ContainsKey("SPListViewId") && !string.IsNullOrEmpty(setting.DataSourceParams["SPListViewId"]) && setting.DataSourceParams["SPListViewId"] != "0")
                    viewId = setting.DataSourceParams["SPListViewId"];
                string listId = string.Empty;
                int listTemplate = 0;
                // The list setting holds "ID^#^Template", as built by GetLists; e.g. "X^#^100"
                // gives listId "X" and template 100. Empty pieces are dropped before the count is
                // checked.
                string[] listIdParts = setting.DataSourceParams["SPListId"].Split(new string[1]
                {
          "^#^"
                }, StringSplitOptions.RemoveEmptyEntries);
                // Any other number of pieces leaves listId empty and the template at 0, so nothing
                // is queried and an empty array is returned. A second piece that is not an integer
                // makes int.Parse throw, which the outer catch logs.
                if (listIdParts != null && listIdParts.Length == 2)
                {
                    listId = listIdParts[0];
                    listTemplate = int.Parse(listIdParts[1]);
                }
                // No request is sent unless both an id and a positive template number were found.
                if (!string.IsNullOrEmpty(listId) && listTemplate > 0)
                {
                    // Starts with the display, start, end and tooltip field names; fRecurrence is
                    // appended below.
                    List<string> fields = CalendarListHelper.GetRequiredFieldNames(setting);
                    // A placeholder that is always replaced in the branch below before it is sent.
                    XElement elQuery = new XElement("Query");
                    XElement elQueryOptions = null;
                    JavaScriptSerializer javaScriptSerializer = new JavaScriptSerializer();
                    // The start field setting must exist and be valid JSON; only its "Name" entry
                    // is used. Without "Name" the start field name stays empty.
                    Dictionary<string, string> dictionary = javaScriptSerializer.Deserialize<Dictionary<string, string>>(setting.DataSourceParams["ListStartDateField"]);
                    string startFieldName = string.Empty;
                    if (dictionary.ContainsKey("Name"))
                        startFieldName = dictionary["Name"];
                    // Stays empty when no end field is configured. Every later step that tests it
                    // then treats the item as having no separate end.
                    string endFieldName = string.Empty;
                    // The enclosing check already requires a positive template, so this branch
                    // always runs and elQuery and elQueryOptions are always set before the first
                    // request.
                    if (listTemplate != 0)
                    {
                        // With an end field, the query selects rows whose start is on or before
                        // endDate and whose end is on or after startDate, which matches any item
                        // that overlaps the range, not only those wholly inside it.
                        if (setting.DataSourceParams.ContainsKey("ListEndDateField") && !string.IsNullOrEmpty(setting.DataSourceParams["ListEndDateField"]))
                        {
                            dictionary.Clear();
                            dictionary = javaScriptSerializer.Deserialize<Dictionary<string, string>>(setting.DataSourceParams["ListEndDateField"]);
                            if (dictionary.ContainsKey("Name"))
                                endFieldName = dictionary["Name"];
                            // Both bounds are sent in UTC in the sortable "s" pattern, e.g. 2:05
                            // pm UTC becomes "…T14:05:00". Field names are XML-escaped before
                            // being placed in the Name attributes, so a quote or ampersand in a
                            // name cannot break the markup.
                            elQuery = XElement.Parse(string.Format("<Query><Where><And><Leq>\r\n\t\t\t\t\t\t<FieldRef Name='{2}' />\r\n\t\t\t\t\t\t<Value Type='DateTime'>{1}</Value>\r\n\t\t\t\t\t </Leq>\r\n\t\t\t\t\t <Geq>\r\n\t\t\t\t\t\t<FieldRef Name='{3}' />\r\n\t\t\t\t\t\t<Value Type='DateTime'>{0}</Value>\r\n\t\t\t\t\t </Geq></And></Where></Query>", new object[4]
            {
              startDate.ToUniversalTime().ToString("s"),
              endDate.ToUniversalTime().ToString("s"),
              System.Security.SecurityElement.Escape(startFieldName),
              System.Security.SecurityElement.Escape(endFieldName)
            }));
                        }
                        else
                            elQuery = XElement.Parse(string.Format("<Query><Where><And><Leq>\r\n\t\t\t\t\t\t<FieldRef Name='{2}' />\r\n\t\t\t\t\t\t<Value Type='DateTime'>{1}</Value>\r\n\t\t\t\t\t </Leq>\r\n\t\t\t\t\t <Geq>\r\n\t\t\t\t\t\t<FieldRef Name='{2}' />\r\n\t\t\t\t\t\t<Value Type='DateTime'>{0}</Value>\r\n\t\t\t\t\t </Geq></And></Where></Query>", startDate.ToUniversalTime().ToString("s"), endDate.ToUniversalTime().ToString("s"), System.Security.SecurityElement.Escape(startFieldName)));
                        // The same three options are used by the recurrence pass, which then adds
                        // three more of its own.
                        XName queryOptionsName = "QueryOptions";
                        // Mandatory columns are left out of the response, dates are asked for in
                        // local rather than UTC form, and the RecursiveAll scope also returns
                        // items stored in folders.
                        XElement[] queryOptionsContent = new XElement[3]
                        {
              XElement.Parse("<IncludeMandatoryColumns>FALSE</IncludeMandatoryColumns>"),
              XElement.Parse("<DateInUtc>FALSE</DateInUtc>"),
              XElement.Parse("<ViewAttributes Scope='RecursiveAll' ModerationType='Moderator' />")
                        };
                        elQueryOptions = new XElement(queryOptionsName, queryOptionsContent);
                    }
                    // The row loop below reads ows_fRecurrence to skip recurring rows, so the
                    // column has to be requested.
                    fields.Add("fRecurrence");
                    ListsSoapClient ws = listsSoapClient;
                    string listName = listId;
                    string viewName = viewId;
                    XElement query = elQuery;
                    // The maximum Int32 value is passed as the row limit, in its decimal string
                    // form, so the server applies no smaller cap of its own.
                    int rowLimit = int.MaxValue;
                    // Each requested name becomes a FieldRef inside ViewFields, which limits the
                    // columns that come back.
                    XElement viewFields = new XElement("ViewFields", (object[])CalendarListHelper.BuildFieldRefs(fields));
                    string length = rowLimit.ToString();
                    XElement queryOptions = elQueryOptions;
                    // The final argument passes null for the web id.
                    XElement listItems = ws.GetListItems(listName, viewName, query, viewFields, length, queryOptions, null);
                    // A null response skips item building. The recurrence pass below still runs
                    // for template 106 either way.
                    if (listItems != null)
                    {
                        // The "z" prefix is what lets the XPath "//z:row" find the result rows;
                        // "s" and "rs" are registered alongside it.
                        XmlNamespaceManager nsManager = new XmlNamespaceManager(new NameTable());
                        nsManager.AddNamespace("s", "http://schemas.microsoft.com/sharepoint/soap/");
                        nsManager.AddNamespace("rs", "urn:schemas-microsoft-com:rowset");
                        nsManager.AddNamespace("z", "#RowsetSchema");
                        string empty = string.Empty;
                        dictionary.Clear();
                        // The display field setting is read with the indexer, so it must exist.
                        // Without a "Name" entry, titles are read from the bare attribute "ows_".
                        Dictionary<string, string> source = javaScriptSerializer.Deserialize<Dictionary<string, string>>(setting.DataSourceParams["ListDisplayField"]);
                        string displayFieldName = source.ContainsKey("Name") ? source["Name"] : empty;
                        try
                        {
                            // Every column of a row is an attribute named "ows_" followed by the
                            // field's internal name.
                            foreach( XElement element in listItems.XPathSelectElements( "//z:row", nsManager ) )
							{
                                // Skip recurrent items
                                if (XmlAttributeReader.GetIntAttributeOrDefault(element, "ows_fRecurrence", -1) == 1) continue;

                                CalendarItem calendarItem = new CalendarItem();
                                calendarItem.Uid = XmlAttributeReader.GetStringAttribute(element, string.Format( "ows_{0}", "ID"));
                                calendarItem.Title = XmlAttributeReader.GetStringAttribute(element, string.Format( "ows_{0}",displayFieldName)) ;
                                // The start attribute is parsed by XmlAttributeReader, and the end
                                // defaults to the same instant so that, without an end field, the
                                // duration is zero and the time string covers a single moment.
                                DateTime itemStart = XmlAttributeReader.GetDateAttribute(element, string.Format( "ows_{0}",startFieldName));
                                DateTime itemEnd = itemStart;
                                // The pattern has no zero padding, so a start at 14:05:09 ends in
                                // "14.5.9".
                                calendarItem.StartDate = itemStart.ToString("yyyy.M.d.H.m.s");
                                if (!string.IsNullOrEmpty(endFieldName))
                                {
                                    itemEnd = XmlAttributeReader.GetDateAttribute(element, string.Format( "ows_{0}",endFieldName));
                                    calendarItem.EndDate = itemEnd.ToString("yyyy.M.d.H.m.s");
                                }
                                else
                                    calendarItem.EndDate = calendarItem.StartDate;
                                // A row without the all-day flag counts as a timed item.
                                calendarItem.IsAllDay = XmlAttributeReader.GetBoolAttribute(element, string.Format( "ows_{0}","fAllDayEvent"), false);
                                string timeString = string.Empty;
                                bool showZeroesOnMultiday = false;
                                // Both display flags are read from the calling setting and parsed
                                // on every row. A value other than "True" or "False" in any case
                                // makes bool.Parse throw, which stops this pass's row loop at the
                                // catch below.
                                if (setting.DataSourceParams.ContainsKey("ShowZeroesOnMultiday"))
                                    showZeroesOnMultiday = bool.Parse(setting.DataSourceParams["ShowZeroesOnMultiday"]);
                                bool showTimeString = false;
                                if (setting.DataSourceParams.ContainsKey("ShowTimeString"))
                                    showTimeString = bool.Parse(setting.DataSourceParams["ShowTimeString"]);
                                // The time string stays empty if ShowTimeString is absent or
                                // false, and also for all-day items.
                                if (showTimeString)
                                {
                                    // A timed item that starts and ends on the same calendar day
                                    // gets a full range from CalendarUtils.FormatTimeRange.
                                    if (!calendarItem.IsAllDay && itemStart.Date == itemEnd.Date)
                                    {
                                        timeString = CalendarUtils.FormatTimeRange(itemStart, itemEnd, showZeroesOnMultiday, timeFormat);
                                    }
                                    else if (!calendarItem.IsAllDay)
                                    {
                                        // A timed item spanning several days shows only its start
                                        // time. Cultures whose name contains "en" use "h:mm t",
                                        // where "t" is the first letter of the AM/PM marker; all
                                        // others use the culture's short time pattern.
                                        timeString += (CultureInfo.CurrentCulture.Name.ToLower().IndexOf("en") >= 0 ? itemStart.ToString("h:mm t", CultureInfo.CurrentCulture) : itemStart.ToString("t", CultureInfo.CurrentCulture));
                                        // Spaces and the letter "A" are removed and the rest is
                                        // lowercased, so "9:05 A" becomes "9:05" and "9:05 P"
                                        // becomes "9:05p". The "A" removal applies to every
                                        // character of the string, including text from the short
                                        // time pattern.
                                        timeString = timeString.Replace(" ", "");
                                        timeString = timeString.Replace("A", "");
                                        timeString = timeString.ToLower();
                                    }
                                }
                                // Each item gets its own extension setting from the calling
                                // setting. TimeString, ItemLengthIsMin and TooltipField are then
                                // added with Add, which throws if the extension already has those
                                // keys.
                                DataSourceSetting dataSourceSetting = DataSourceHelper.CreateCalendarItemExtension(setting);
                                dataSourceSetting.DataSourceParams.Add("TimeString", timeString);
                                // The duration is counted in whole minutes, and seconds are
                                // dropped: 1 day, 2 hours and 15 minutes gives 1440 + 120 + 15 =
                                // 1575. If the end comes before the start, the result is negative.
                                int durationMinutes = (itemEnd - itemStart).Days * 24 * 60 + (itemEnd - itemStart).Hours * 60 + (itemEnd - itemStart).Minutes;
                                int minLengthMinutes = 30;
                                // The minimum length is 30 minutes unless the extension carries
                                // MultiDayInterval, in which case it is 60 divided by the
                                // interval, using integer division: 2 gives 30 and 4 gives 15. An
                                // interval of 0 throws and ends this pass's row loop.
                                if (dataSourceSetting.DataSourceParams.ContainsKey("MultiDayInterval"))
                                {
                                    int interval = int.Parse(dataSourceSetting.DataSourceParams["MultiDayInterval"]);
                                    minLengthMinutes = 60 / interval;
                                }
                                // An item no longer than the minimum, including any item without
                                // an end field, is flagged "1" and may get a shorter label.
                                if (durationMinutes <= minLengthMinutes)
                                {
                                    dataSourceSetting.DataSourceParams.Add("ItemLengthIsMin", "1");
                                    // When the time string holds " - ", only the part before the
                                    // first one is kept and the title is appended, so "x - y"
                                    // becomes "x - Title". This replaces the TimeString value
                                    // added above.
                                    if (timeString.IndexOf(" - ") >= 0)
                                    {
                                        timeString = timeString.Substring(0, timeString.IndexOf(" - "));
                                        string shortTimeString = timeString + " - " + calendarItem.Title;
                                        dataSourceSetting.DataSourceParams["TimeString"] = shortTimeString;
                                    }
                                }
                                else
                                    dataSourceSetting.DataSourceParams.Add("ItemLengthIsMin", "0");
                                // Notmove is only added when the extension does not already
                                // provide one, so an existing value is kept.
                                if (!dataSourceSetting.DataSourceParams.ContainsKey("Notmove"))
                                    dataSourceSetting.DataSourceParams.Add("Notmove", "1");
                                string tooltipJson = string.Empty;
                                List<TooltipItemClass> tooltipItems = new List<TooltipItemClass>();
                                List<string> tooltipDefinitions = new List<string>();
                                // Tooltip definitions are separate JSON objects joined by ";".
                                // Because empty pieces are dropped, doubled or trailing separators
                                // are ignored.
                                if (setting.DataSourceParams.ContainsKey("ListToolTipField") && !string.IsNullOrEmpty(setting.DataSourceParams["ListToolTipField"]))
                                {
                                    string[] tooltipParts = setting.DataSourceParams["ListToolTipField"].Split(new string[1]
                                    {
                    ";"
                                    }, StringSplitOptions.RemoveEmptyEntries);
                                    tooltipDefinitions.AddRange(tooltipParts);
                                }
                                // Without definitions, TooltipField is still added, holding an
                                // empty string rather than a JSON array.
                                if (tooltipDefinitions.Count > 0)
                                {
                                    for (int i = 0; i < tooltipDefinitions.Count; ++i)
                                    {
                                        dictionary.Clear();
                                        // Each definition is read with the indexer for
                                        // DisplayName, Type and Percentage, and for Name on most
                                        // paths, so a definition missing any of these throws and
                                        // ends this pass's row loop.
                                        dictionary = javaScriptSerializer.Deserialize<Dictionary<string, string>>(tooltipDefinitions[i]);
                                        TooltipItemClass tooltipItemClass = new TooltipItemClass();
                                        tooltipItemClass.HasLocation = false;
                                        tooltipItemClass.HasPicture = false;
                                        tooltipItemClass.Name = dictionary["DisplayName"];
                                        // Calculated values are split on ";#", and the part after
                                        // the first separator is used; e.g. "a;#0.5" gives "0.5".
                                        // A value with no separator is shown unchanged.
                                        if (dictionary["Type"] == "Calculated")
                                        {
                                            string fieldValue = XmlAttributeReader.GetStringAttribute(element, string.Format("ows_{0}",dictionary["Name"]));
                                            string[] valueParts = fieldValue.Split(new string[1]
                                            {
                        ";#"
                                            }, StringSplitOptions.RemoveEmptyEntries);
                                            if (valueParts != null && valueParts.Length > 1)
                                            {
                                                // The Percentage flag is compared case-insensitively
                                                // with "true".
                                                if (!string.IsNullOrEmpty(dictionary["Percentage"]) && dictionary["Percentage"].ToLower() == "true")
                                                {
                                                    double percent = -1.0;
                                                    // A parsed fraction is rounded to two places and
                                                    // then scaled by 100, so 0.5 becomes "50 %". Text
                                                    // that does not parse is shown as it is.
                                                    if (double.TryParse(valueParts[1], out percent))
                                                        tooltipItemClass.Value = (Math.Round(percent, 2) * 100.0).ToString() + " %";
                                                    else
                                                        tooltipItemClass.Value = valueParts[1];
                                                }
                                                else
                                                    tooltipItemClass.Value = valueParts[1];
                                            }
                                            else
                                                tooltipItemClass.Value = fieldValue;
                                        }
                                        else if (dictionary["Type"] == "User")
                                        {
                                            // For user fields, the part after the first ";#" is
                                            // shown; e.g. "7;#Display" gives "Display".
                                            string fieldValue = XmlAttributeReader.GetStringAttribute(element, string.Format("ows_{0}", dictionary["Name"]));
                                            string[] valueParts = fieldValue.Split(new string[1]
                                            {
                        ";#"
                                            }, StringSplitOptions.RemoveEmptyEntries);
                                            if (valueParts != null && valueParts.Length > 1)
                                                tooltipItemClass.Value = valueParts[1];
                                            else
                                                tooltipItemClass.Value = fieldValue;
                                        }
                                        else if (!string.IsNullOrEmpty(dictionary["Percentage"]) && dictionary["Percentage"].ToLower() == "true")
                                        {
                                            double percent = -1.0;
                                            // Plain fields marked as a percentage are formatted
                                            // the same way, and fall back to the raw attribute
                                            // text when it does not parse.
                                            if (double.TryParse(XmlAttributeReader.GetStringAttribute(element, string.Format("ows_{0}",dictionary["Name"])), out percent))
                                                tooltipItemClass.Value = (Math.Round(percent, 2) * 100.0).ToString() + " %";
                                            else
                                                tooltipItemClass.Value = XmlAttributeReader.GetStringAttribute(element, string.Format("ows_{0}",dictionary["Name"]));
                                        }
                                        else
                                            tooltipItemClass.Value = XmlAttributeReader.GetStringAttribute(element, string.Format("ows_{0}", dictionary["Name"]));
                                        // Tooltip entries keep the order of their definitions.
                                        tooltipItems.Add(tooltipItemClass);
                                    }
                                    // The tooltip list is serialized to JSON once per item, after
                                    // all definitions have been processed.
                                    tooltipJson = javaScriptSerializer.Serialize(tooltipItems.ToArray());
                                }
                                dataSourceSetting.DataSourceParams.Add("TooltipField", tooltipJson);
                                calendarItem.Extensions = dataSourceSetting;
                                // An item is only added after all its settings succeed, so a row
                                // that throws part way through contributes nothing.
                                items.Add(calendarItem);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure here drops this row and every later row of this response,
                            // while items already added are kept and the recurrence pass still
                            // runs.
                            TraceLogger.WriteError(ex.ToString());
                        }
                    }
                    // Only lists whose template number is 106 get the expanded recurrence pass.
                    if (listTemplate == 106)
                    {
                        DateTime weekDate;
                        // Shared by every week of this pass, so each ID is added at most once per
                        // call, even if later weeks return it again.
                        List<string> processedIds = new List<string>();
                        // One request is made per seven-day step from startDate while the step is
                        // still before endDate; a 20-day range queries at offsets 0, 7 and 14, for
                        // three requests. If startDate is not before endDate, no requests are
                        // made.
                        for (weekDate = startDate; DateTime.Compare(weekDate, endDate) < 0; weekDate = weekDate.AddDays(7.0))
                        {
                            // The field list is rebuilt on every week because the previous list
                            // already had extra names appended to it.
                            fields = CalendarListHelper.GetRequiredFieldNames(setting);
                            // Only recurring rows are requested, and DateRangesOverlap with a Week
                            // value selects occurrences in the week around CalendarDate. This
                            // filter names EventDate, EndDate and RecurrenceID directly, while the
                            // rows are still read through the configured start and end field
                            // names.
                            elQuery = XElement.Parse("<Query><Where>\r\n                        <And>\r\n                        <DateRangesOverlap>\r\n                            <FieldRef Name='EventDate' />\r\n                            <FieldRef Name='EndDate' />\r\n                            <FieldRef Name='RecurrenceID' />\r\n                            <Value Type='DateTime'><Week/></Value>\r\n                        </DateRangesOverlap>\r\n                        <Eq>\r\n                            <FieldRef Name='fRecurrence' />\r\n                            <Value Type='Recurrence'>1</Value>\r\n                        </Eq>\r\n                        </And>\r\n                        </Where></Query>");
                            XName queryOptionsName = "QueryOptions";
                            XElement[] queryOptionsContent = new XElement[6]
                            {
                XElement.Parse("<IncludeMandatoryColumns>FALSE</IncludeMandatoryColumns>"),
                XElement.Parse("<DateInUtc>FALSE</DateInUtc>"),
                XElement.Parse("<ViewAttributes Scope='RecursiveAll' ModerationType='Moderator' />"),
                XElement.Parse("<ExpandRecurrence>TRUE</ExpandRecurrence>"),
                XElement.Parse("<RecurrencePatternXMLVersion>v3</RecurrencePatternXMLVersion>"),
                XElement.Parse("<CalendarDate>" + weekDate.ToUniversalTime().ToString("s") + "Z</CalendarDate>")
                            };
                            // The options extend the first pass's three with recurrence expansion,
                            // the v3 recurrence pattern format and a CalendarDate set to this
                            // week's step, sent in UTC with a "Z" suffix.
                            elQueryOptions = new XElement(queryOptionsName, queryOptionsContent);
                            // RecurrenceID and fRecurrence are requested in addition to the
                            // configured fields.
                            fields.Add("RecurrenceID");
                            fields.Add("fRecurrence");
                            ws = listsSoapClient;
                            listName = listId;
                            viewName = viewId;
                            query = elQuery;
                            rowLimit = int.MaxValue;
                            viewFields = new XElement("ViewFields", (object[])CalendarListHelper.BuildFieldRefs(fields));
                            length = rowLimit.ToString();
                            queryOptions = elQueryOptions;
                            // An exception from this request, unlike one raised while reading
                            // rows, is caught by the outer handler and ends every remaining week.
                            listItems = ws.GetListItems(listName, viewName, query, viewFields, length, queryOptions, null);
                            if (listItems != null)
                            {
                                XmlNamespaceManager nsManager = new XmlNamespaceManager(new NameTable());
                                nsManager.AddNamespace("s", "http://schemas.microsoft.com/sharepoint/soap/");
                                nsManager.AddNamespace("rs", "urn:schemas-microsoft-com:rowset");
                                nsManager.AddNamespace("z", "#RowsetSchema");
                                string empty = string.Empty;
                                dictionary.Clear();
                                Dictionary<string, string> source = javaScriptSerializer.Deserialize<Dictionary<string, string>>(setting.DataSourceParams["ListDisplayField"]);
                                string displayFieldName = source.ContainsKey("Name") ? source["Name"] : empty;
                                try
                                {
                                    // Each expanded row is turned into an item with the same rules
                                    // as the first pass, except that no fRecurrence check is made
                                    // and rows are deduplicated by ID.
                                    foreach (XElement element in listItems.XPathSelectElements("//z:row", nsManager))
                                    {
                                        CalendarItem calendarItem = new CalendarItem();
                                        calendarItem.Uid = XmlAttributeReader.GetStringAttribute(element, string.Format("ows_{0}", "ID"));
                                        // A row whose ID was already seen, in this week or an
                                        // earlier one, is skipped entirely.
                                        if (!processedIds.Contains(calendarItem.Uid))
                                        {
                                            // The ID is recorded before the item is built, so a
                                            // row that later throws still blocks that ID in later
                                            // weeks.
                                            processedIds.Add(calendarItem.Uid);
                                            calendarItem.Title = XmlAttributeReader.GetStringAttribute(element, string.Format("ows_{0}", displayFieldName));
                                            DateTime itemStart = XmlAttributeReader.GetDateAttribute(element, string.Format("ows_{0}", startFieldName));
                                            DateTime itemEnd = itemStart;
                                            calendarItem.StartDate = itemStart.ToString("yyyy.M.d.H.m.s");
                                            if (!string.IsNullOrEmpty(endFieldName))
                                            {
                                                itemEnd = XmlAttributeReader.GetDateAttribute(element, string.Format("ows_{0}", endFieldName));
                                                calendarItem.EndDate = itemEnd.ToString("yyyy.M.d.H.m.s");
                                            }
                                            else
                                                calendarItem.EndDate = calendarItem.StartDate;
                                            calendarItem.IsAllDay = XmlAttributeReader.GetBoolAttribute(element, string.Format("ows_{0}", "fAllDayEvent"), false);
                                            string timeString = string.Empty;
                                            bool showZeroesOnMultiday = false;
                                            if (setting.DataSourceParams.ContainsKey("ShowZeroesOnMultiday"))
                                                showZeroesOnMultiday = bool.Parse(setting.DataSourceParams["ShowZeroesOnMultiday"]);
                                            bool showTimeString = false;
                                            if (setting.DataSourceParams.ContainsKey("ShowTimeString"))
                                                showTimeString = bool.Parse(setting.DataSourceParams["ShowTimeString"]);
                                            if (showTimeString)
                                            {
                                                if (!calendarItem.IsAllDay && itemStart.Date == itemEnd.Date)
                                                {
                                                    timeString = CalendarUtils.FormatTimeRange(itemStart, itemEnd, showZeroesOnMultiday, timeFormat);
                                                }
                                                else if (!calendarItem.IsAllDay)
                                                {
                                                    timeString += (CultureInfo.CurrentCulture.Name.ToLower().IndexOf("en") >= 0 ? itemStart.ToString("h:mm t", CultureInfo.CurrentCulture) : itemStart.ToString("t", CultureInfo.CurrentCulture));
                                                    timeString = timeString.Replace(" ", "");
                                                    timeString = timeString.Replace("A", "");
                                                    timeString = timeString.ToLower();
                                                }
                                            }
                                            DataSourceSetting dataSourceSetting = DataSourceHelper.CreateCalendarItemExtension(setting);
                                            dataSourceSetting.DataSourceParams.Add("TimeString", timeString);
                                            // The duration, minimum length and ItemLengthIsMin
                                            // flag follow the first pass's rules exactly.
                                            int durationMinutes = (itemEnd - itemStart).Days * 24 * 60 + (itemEnd - itemStart).Hours * 60 + (itemEnd - itemStart).Minutes;
                                            int minLengthMinutes = 30;
                                            if (dataSourceSetting.DataSourceParams.ContainsKey("MultiDayInterval"))
                                            {
                                                int interval = int.Parse(dataSourceSetting.DataSourceParams["MultiDayInterval"]);
                                                minLengthMinutes = 60 / interval;
                                            }
                                            if (durationMinutes <= minLengthMinutes)
                                            {
                                                dataSourceSetting.DataSourceParams.Add("ItemLengthIsMin", "1");
                                                if (timeString.IndexOf(" - ") >= 0)
                                                {
                                                    timeString = timeString.Substring(0, timeString.IndexOf(" - "));
                                                    string shortTimeString = timeString + " - " + calendarItem.Title;
                                                    dataSourceSetting.DataSourceParams["TimeString"] = shortTimeString;
                                                }
                                            }
                                            else
                                                dataSourceSetting.DataSourceParams.Add("ItemLengthIsMin", "0");
                                            if (!dataSourceSetting.DataSourceParams.ContainsKey("Notmove"))
                                                dataSourceSetting.DataSourceParams.Add("Notmove", "1");
                                            // Tooltips are built from the same ";"-separated JSON
                                            // definitions and follow the same Calculated, User and
                                            // Percentage rules.
                                            string tooltipJson = string.Empty;
                                            List<TooltipItemClass> tooltipItems = new List<TooltipItemClass>();
                                            List<string> tooltipDefinitions = new List<string>();
                                            if (setting.DataSourceParams.ContainsKey("ListToolTipField") && !string.IsNullOrEmpty(setting.DataSourceParams["ListToolTipField"]))
                                            {
                                                string[] tooltipParts = setting.DataSourceParams["ListToolTipField"].Split(new string[1]
                                                {
                          ";"
                                                }, StringSplitOptions.RemoveEmptyEntries);
                                                tooltipDefinitions.AddRange(tooltipParts);
                                            }
                                            if (tooltipDefinitions.Count > 0)
                                            {
                                                for (int i = 0; i < tooltipDefinitions.Count; ++i)
                                                {
                                                    dictionary.Clear();
                                                    dictionary = javaScriptSerializer.Deserialize<Dictionary<string, string>>(tooltipDefinitions[i]);
                                                    TooltipItemClass tooltipItemClass = new TooltipItemClass();
                                                    tooltipItemClass.HasLocation = false;
                                                    tooltipItemClass.HasPicture = false;
                                                    tooltipItemClass.Name = dictionary["DisplayName"];
                                                    if (dictionary["Type"] == "Calculated")
                                                    {
                                                        string fieldValue = XmlAttributeReader.GetStringAttribute(element, string.Format("ows_{0}", dictionary["Name"]));
                                                        string[] valueParts = fieldValue.Split(new string[1]
                                                        {
                              ";#"
                                                        }, StringSplitOptions.RemoveEmptyEntries);
                                                        if (valueParts != null && valueParts.Length > 1)
                                                        {
                                                            if (!string.IsNullOrEmpty(dictionary["Percentage"]) && dictionary["Percentage"].ToLower() == "true")
                                                            {
                                                                double percent = -1.0;
                                                                if (double.TryParse(valueParts[1], out percent))
                                                                    tooltipItemClass.Value = (Math.Round(percent, 2) * 100.0).ToString() + " %";
                                                                else
                                                                    tooltipItemClass.Value = valueParts[1];
                                                            }
                                                            else
                                                                tooltipItemClass.Value = valueParts[1];
                                                        }
                                                        else
                                                            tooltipItemClass.Value = fieldValue;
                                                    }
                                                    else if (dictionary["Type"] == "User")
                                                    {
                                                        string fieldValue = XmlAttributeReader.GetStringAttribute(element, string.Format("ows_{0}", dictionary["Name"]));
                                                        string[] valueParts = fieldValue.Split(new string[1]
                                                        {
                              ";#"
                                                        }, StringSplitOptions.RemoveEmptyEntries);
                                                        if (valueParts != null && valueParts.Length > 1)
                                                            tooltipItemClass.Value = valueParts[1];
                                                        else
                                                            tooltipItemClass.Value = fieldValue;
                                                    }
                                                    else if (!string.IsNullOrEmpty(dictionary["Percentage"]) && dictionary["Percentage"].ToLower() == "true")
                                                    {
                                                        double percent = -1.0;
                                                        if (double.TryParse(XmlAttributeReader.GetStringAttribute(element, string.Format("ows_{0}", dictionary["Name"])), out percent))
                                                            tooltipItemClass.Value = (Math.Round(percent, 2) * 100.0).ToString() + " %";
                                                        else
                                                            tooltipItemClass.Value = XmlAttributeReader.GetStringAttribute(element, string.Format("ows_{0}", dictionary["Name"]));
                                                    }
                                                    else
                                                        tooltipItemClass.Value = XmlAttributeReader.GetStringAttribute(element, string.Format("ows_{0}", dictionary["Name"]));
                                                    tooltipItems.Add(tooltipItemClass);
                                                }
                                                tooltipJson = javaScriptSerializer.Serialize(tooltipItems.ToArray());
                                            }
                                            dataSourceSetting.DataSourceParams.Add("TooltipField", tooltipJson);
                                            calendarItem.Extensions = dataSourceSetting;
                                            // Within this pass, items are appended in the order
                                            // the weeks and rows are returned.
                                            items.Add(calendarItem);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A failure while reading rows drops the rest of this week's
                                    // rows only; the loop then moves to the next week.
                                    TraceLogger.WriteError(ex.ToString());
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure not caught closer to the rows lands here, and the items collected so
                // far are still returned.
                TraceLogger.WriteError(ex.ToString());
            }
            // Because every exception in the try is caught and logged, this line runs after both
            // success and failure, putting the saved flag back.
            SPSecurity.CatchAccessDeniedException = catchAccessDeniedException;
            // The result is empty, never null, when nothing was collected.
            return items.ToArray();
        }
        /// <summary>
        /// Lists the site's visible lists, keyed by "ID^#^ServerTemplate" and mapped to the title,
        /// for use as the list setting that GetCalendarItems splits apart.
        /// </summary>
        internal static Dictionary<string, string> GetLists(
			string siteUrl,
			bool trustedConnection,
			string login,
			string password,
			string authenticationType,
			out string errorMessage )
        {
            // Stays null if the client cannot be created or the request fails before any list is
            // read.
            Dictionary<string, string> dictionary = null;
            errorMessage = string.Empty;
            try
            {
                ListsSoapClient listsSoapClient = CalendarListHelper.CreateListsClient(siteUrl, trustedConnection, login, password, authenticationType);
                // GetListCollection returns one List element per list in the site, read below
                // through the "s" namespace.
                XElement listCollection = listsSoapClient.GetListCollection();

                if (listCollection != null)
                {
                    dictionary = new Dictionary<string, string>();
                    XmlNamespaceManager nsManager = new XmlNamespaceManager(new NameTable());
                    nsManager.AddNamespace("s", "http://schemas.microsoft.com/sharepoint/soap/");

                    foreach (var el in listCollection.XPathSelectElements("//s:List", nsManager))
                    {
                        // Skip hidden lists
                        if (XmlAttributeReader.GetBoolAttribute(el, "Hidden", true)) continue;
                        // Two lists giving the same key make Add throw. The catch then reports the
                        // error while returning the lists collected up to that point.
                        dictionary.Add(XmlAttributeReader.GetStringAttribute(el, "ID") + "^#^" + XmlAttributeReader.GetStringAttribute(el, "ServerTemplate"), XmlAttributeReader.GetStringAttribute(el, "Title"));
                    }
                }
            }
            catch (Exception ex)
            {
                // Unlike the field and view lookups, this method also passes the exception message
                // back to the caller.
                TraceLogger.WriteError(ex.ToString());
                errorMessage = ex.Message;
            }
            // Null means no list collection was read. An empty dictionary means the collection was
            // read but none of its lists were offered.
            return dictionary;
        }
        /// <summary>
        /// Returns the list's visible fields whose type is in a fixed set, each keyed by a JSON
        /// object of its attributes and mapped to its display name. The keys carry the Name,
        /// DisplayName, Type and Percentage entries that GetCalendarItems and GetRequiredFieldNames
        /// read from display and tooltip settings.
        /// </summary>
        internal static Dictionary<string, string> GetSelectableFields(
		  string siteUrl,
		  string listId,
		  bool trustedConnection,
		  string login,
		  string password,
		  string authenticationType,
		  out string errorMessage)
        {
            Dictionary<string, string> dictionary = null;
            // Errors are logged and show up only as a null or partly filled result; errorMessage
            // stays empty in this method.
            errorMessage = string.Empty;
            try
            {
                ListsSoapClient listsSoapClient = CalendarListHelper.CreateListsClient(siteUrl, trustedConnection, login, password, authenticationType);
                // Only the ID part of "ID^#^Template" is sent. A value that does not split into
                // exactly two pieces returns null without a request.
                string[] listIdParts = listId.Split(new string[1]
                {
          "^#^"
                }, StringSplitOptions.RemoveEmptyEntries);
                if (listIdParts != null && listIdParts.Length == 2)
                {
                    // The empty second argument passes no view name.
                    var listAndView = listsSoapClient.GetListAndView(listIdParts[0], string.Empty);
                    if (listAndView != null)
                    {
                        dictionary = new Dictionary<string, string>();
                        XmlNamespaceManager nsManager = new XmlNamespaceManager(new NameTable());
                        nsManager.AddNamespace("s", "http://schemas.microsoft.com/sharepoint/soap/");
                        // Every Field element in the response is examined; fields without a Hidden
                        // attribute count as visible here.
                        foreach (XElement element in listAndView.XPathSelectElements("//s:Field", nsManager))
                        {
                            if (!XmlAttributeReader.GetBoolAttribute(element, "Hidden", false))
                            {
                                string fieldType = XmlAttributeReader.GetStringAttribute(element, "Type");
                                
                                bool flag = false;
                                // Fourteen field types are accepted; any other type, or a missing
                                // Type attribute, is left out.
                                if (fieldType == "Counter" ||
                                    fieldType == "DateTime" ||
                                    fieldType == "Text" ||
                                    fieldType == "URL" ||
                                    fieldType == "User" ||
                                    fieldType == "Note" ||
                                    fieldType == "AllDayEvent" ||
                                    fieldType == "Calculated" ||
                                    fieldType == "Number" ||
                                    fieldType == "MultiChoice" ||
                                    fieldType == "Choice" ||
                                    fieldType == "Lookup" ||
                                    fieldType == "File" ||
                                    fieldType == "Currency")
                                    flag = true;
                                // A field must also have both a non-empty internal name and a
                                // non-empty display name.
                                if (!string.IsNullOrEmpty(XmlAttributeReader.GetStringAttribute(element, "Name")) && !string.IsNullOrEmpty(XmlAttributeReader.GetStringAttribute(element, "DisplayName")) && flag)
                                {
                                    Dictionary<string, string> source = new Dictionary<string, string>();
                                    source.Add("ID", XmlAttributeReader.GetStringAttribute(element, "ID"));
                                    source.Add("Name", XmlAttributeReader.GetStringAttribute(element, "Name"));
                                    source.Add("DisplayName", XmlAttributeReader.GetStringAttribute(element, "DisplayName"));
                                    source.Add("Type", XmlAttributeReader.GetStringAttribute(element, "Type"));
                                    source.Add("Format", XmlAttributeReader.GetStringAttribute(element, "Format"));
                                    source.Add("ResultType", XmlAttributeReader.GetStringAttribute(element, "ResultType"));
                                    source.Add("Percentage", XmlAttributeReader.GetStringAttribute(element, "Percentage"));
                                    // Attributes that are absent in the element are still written
                                    // into the JSON, with whatever GetStringAttribute returns for
                                    // them.
                                    string json = new JavaScriptSerializer().Serialize(source);
                                    // Two fields with identical attribute JSON would make Add
                                    // throw, ending the loop while the entries added so far are
                                    // still returned.
                                    dictionary.Add(json, XmlAttributeReader.GetStringAttribute(element, "DisplayName"));
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TraceLogger.WriteError(ex.ToString());
            }
            return dictionary;
        }
        /// <summary>
        /// Returns the visible fields usable as start or end dates, in the same JSON-key form as
        /// GetSelectableFields but without the Percentage entry.
        /// </summary>
        internal static Dictionary<string, string> GetDateFields(
		  string siteUrl,
		  string listId,
		  bool trustedConnection,
		  string login,
		  string password,
		  string authenticationType,
		  out string errorMessage)
        {
            Dictionary<string, string> dictionary = null;
            errorMessage = string.Empty;
            try
            {
                ListsSoapClient listsSoapClient = CalendarListHelper.CreateListsClient(siteUrl, trustedConnection, login, password, authenticationType);
                string[] listIdParts = listId.Split(new string[1]
                {
          "^#^"
                }, StringSplitOptions.RemoveEmptyEntries);
                if (listIdParts != null && listIdParts.Length == 2)
                {
                    // The list is looked up by the ID part alone, as in the other lookups.
                    var listAndView = listsSoapClient.GetListAndView(listIdParts[0], string.Empty);
                    if (listAndView != null)
                    {
                        dictionary = new Dictionary<string, string>();
                        XmlNamespaceManager nsManager = new XmlNamespaceManager(new NameTable());
                        nsManager.AddNamespace("s", "http://schemas.microsoft.com/sharepoint/soap/");
                        foreach (XElement element in listAndView.XPathSelectElements("//s:Field", nsManager))
                        {
                            if (!XmlAttributeReader.GetBoolAttribute(element, "Hidden", false))
                            {
                                string fieldType = XmlAttributeReader.GetStringAttribute(element, "Type");
                                string resultType = XmlAttributeReader.GetStringAttribute(element, "ResultType");
                                bool flag = false;
                                // A field qualifies if it is a DateTime field or a Calculated
                                // field whose result type is DateTime; && binds tighter than ||,
                                // so the result type is only checked for Calculated fields.
                                if (fieldType == "DateTime" || fieldType == "Calculated" && resultType == "DateTime")
                                    flag = true;

                                // As in GetSelectableFields, both the internal and display names
                                // must be non-empty.
                                if (!string.IsNullOrEmpty(XmlAttributeReader.GetStringAttribute(element, "Name")) && !string.IsNullOrEmpty(XmlAttributeReader.GetStringAttribute(element, "DisplayName")) && flag)
                                {
                                    Dictionary<string, string> source = new Dictionary<string, string>();
                                    source.Add("ID", XmlAttributeReader.GetStringAttribute(element, "ID"));
                                    source.Add("Name", XmlAttributeReader.GetStringAttribute(element, "Name"));
                                    source.Add("DisplayName", XmlAttributeReader.GetStringAttribute(element, "DisplayName"));
                                    source.Add("Type", XmlAttributeReader.GetStringAttribute(element, "Type"));
                                    source.Add("Format", XmlAttributeReader.GetStringAttribute(element, "Format"));
                                    source.Add("ResultType", XmlAttributeReader.GetStringAttribute(element, "ResultType"));
                                    // The JSON has no "Percentage" entry, so a date field reused
                                    // as a tooltip definition would fail where GetCalendarItems
                                    // reads that key with the indexer.
                                    string json = new JavaScriptSerializer().Serialize(source);
                                    dictionary.Add(json, XmlAttributeReader.GetStringAttribute(element, "DisplayName"));
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged; errorMessage stays empty and the result is null or
                // partly filled.
                TraceLogger.WriteError(ex.ToString());
            }
            return dictionary;
        }
        /// <summary>
        /// Returns the list's views, mapping each view's Name to its display name; the returned
        /// name is what GetCalendarItems reads from the SPListViewId setting.
        /// </summary>
        internal static Dictionary<string, string> GetViews(
			string siteUrl,
			string listId,
			bool trustedConnection,
			string login,
			string password,
			string authenticationType,
			out string errorMessage)
        {
            Dictionary<string, string> dictionary = null;
            errorMessage = string.Empty;
            try
            {
                ListsSoapClient listsSoapClient = CalendarListHelper.CreateListsClient(siteUrl, trustedConnection, login, password, authenticationType);
                string[] listIdParts = listId.Split(new string[1]
                {
          "^#^"
                }, StringSplitOptions.RemoveEmptyEntries);
                if (listIdParts != null && listIdParts.Length == 2)
                {
                    // Views come from the same GetListAndView response used for fields, here read
                    // through its View elements.
                    var listAndView = listsSoapClient.GetListAndView(listIdParts[0], string.Empty);
                    if (listAndView != null)
                    {
                        dictionary = new Dictionary<string, string>();
                        XmlNamespaceManager nsManager = new XmlNamespaceManager(new NameTable());
                        nsManager.AddNamespace("s", "http://schemas.microsoft.com/sharepoint/soap/");
                        foreach (XElement element in listAndView.XPathSelectElements("//s:View", nsManager))
                        {
                            // A view is kept only when both its name and display name are
                            // non-empty. A repeated name makes Add throw and ends the loop.
                            if (!string.IsNullOrEmpty(XmlAttributeReader.GetStringAttribute(element, "Name")) && !string.IsNullOrEmpty(XmlAttributeReader.GetStringAttribute(element, "DisplayName")))
                                dictionary.Add(XmlAttributeReader.GetStringAttribute(element, "Name"), XmlAttributeReader.GetStringAttribute(element, "DisplayName"));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // As in the field lookups, the error is only logged and errorMessage stays empty.
                TraceLogger.WriteError(ex.ToString());
            }
            return dictionary;
        }
        internal static bool IsHttps(string url)
        {
            return !string.IsNullOrEmpty(url) && url.StartsWith("https", StringComparison.InvariantCultureIgnoreCase);
        }
        /// <summary>
        /// Builds a Lists client for the site. The binding depends on the authentication type and
        /// URL scheme, and the credentials depend on the trust flag. Each public method above
        /// creates its own client through this method.
        /// </summary>
        internal static ListsSoapClient CreateListsClient(string siteUrl, bool trustedConnection, string login, string password, string authenticationType)
        {
            var binding = CreateBasicHttpBinding(authenticationType);
            // For https the security mode is switched from credentials-only to full transport
            // security, while the client credential type chosen by the binding is kept.
            if (IsHttps(siteUrl))
            {
                binding.Security.Mode = BasicHttpSecurityMode.Transport;
            }
            // The service path is appended to the site URL as given.
            var endpoint = new EndpointAddress(siteUrl + "/_vti_bin/Lists.asmx");
            ListsSoapClient client = new ListsSoapClient(binding, endpoint);

            // A trusted connection supplies an empty NetworkCredential, so the login and password
            // arguments are not used.
            if (trustedConnection)
            {
                client.ClientCredentials.Windows.ClientCredential = new NetworkCredential();
            }
            else
            {
                client.ClientCredentials.Windows.ClientCredential = new NetworkCredential(login, password);
            }

            // Allowing Impersonation lets the service act as the calling Windows identity on the
            // server.
            client.ClientCredentials.Windows.AllowedImpersonationLevel = TokenImpersonationLevel.Impersonation;

            return client;
        }
        
        /// <summary>
        /// Starts from credentials-only transport security, which sends credentials over plain
        /// http; CreateListsClient upgrades it for https addresses.
        /// </summary>
        internal static BasicHttpBinding CreateBasicHttpBinding(string authenticationType)
        {
            var binding = new BasicHttpBinding(BasicHttpSecurityMode.TransportCredentialOnly);
            // The match is exact and case-sensitive, so "ntlm", null or any unknown value falls to
            // the default.
            switch (authenticationType)
            {
                case "Ntlm":
                    binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Ntlm;
                    break;
                case "Kerberos":
                    // "Kerberos" maps to the Windows credential type rather than a
                    // Kerberos-specific one.
                    binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Windows;
                    break;
                case "Basic":
                    binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;
                    break;
                // Anything not matched above uses NTLM.
                default:
                    binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Ntlm;
                    break;
            }
			// Every reader quota and the maximum received message size are raised to the same
			// large limit, so big list responses are not rejected by WCF's much smaller defaults.
			binding.ReaderQuotas.MaxStringContentLength = 999999999;
			binding.ReaderQuotas.MaxNameTableCharCount = 999999999;
            binding.ReaderQuotas.MaxDepth = 999999999;
            binding.ReaderQuotas.MaxBytesPerRead = 999999999;
            binding.ReaderQuotas.MaxArrayLength = 999999999;
            binding.MaxReceivedMessageSize = 999999999;
            return binding;
        }
        /// <summary>
        /// Create XElement array expected in SharePoint for the fields parameters
        /// </summary>
        internal static XElement[] BuildFieldRefs(List<string> fieldNames)
        {
            // A null list gives an empty array, which still produces an empty ViewFields element.
            if (fieldNames == null) 
                return new XElement[0];

            List<XElement> fieldRefs = new List<XElement>();
			foreach (string fieldName in fieldNames)
                fieldRefs.Add(new XElement("FieldRef", new XAttribute("Name", fieldName ?? string.Empty), new XAttribute("Nullable", "TRUE")));
            return fieldRefs.ToArray();
        }
        /// <summary>
        /// Gets the View fields needed for List calendars
        /// </summary>
        internal static List<string> GetRequiredFieldNames(DataSourceSetting setting)
        {
            // Names are added in the order display, start, end and then tooltips. Settings that
            // are absent or empty are skipped, as are JSON objects without "Name", and duplicates
            // are not removed. Each call returns a new list, which callers extend with their own
            // extra columns.
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            JavaScriptSerializer javaScriptSerializer = new JavaScriptSerializer();
            List<string> fieldNames = new List<string>();
            if (setting.DataSourceParams.ContainsKey("ListDisplayField") && !string.IsNullOrEmpty(setting.DataSourceParams["ListDisplayField"]))
            {
                // A setting that holds text but is not valid JSON makes the deserializer throw,
                // and the exception passes to the caller.
                dictionary = javaScriptSerializer.Deserialize<Dictionary<string, string>>(setting.DataSourceParams["ListDisplayField"]);
                if (dictionary.ContainsKey("Name"))
                    fieldNames.Add(dictionary["Name"]);
            }
            if (setting.DataSourceParams.ContainsKey("ListStartDateField") && !string.IsNullOrEmpty(setting.DataSourceParams["ListStartDateField"]))
            {
                dictionary.Clear();
                dictionary = javaScriptSerializer.Deserialize<Dictionary<string, string>>(setting.DataSourceParams["ListStartDateField"]);
                if (dictionary.ContainsKey("Name"))
                    fieldNames.Add(dictionary["Name"]);
            }
            if (setting.DataSourceParams.ContainsKey("ListEndDateField") && !string.IsNullOrEmpty(setting.DataSourceParams["ListEndDateField"]))
            {
                dictionary.Clear();
                dictionary = javaScriptSerializer.Deserialize<Dictionary<string, string>>(setting.DataSourceParams["ListEndDateField"]);
                if (dictionary.ContainsKey("Name"))
                    fieldNames.Add(dictionary["Name"]);
            }
            if (setting.DataSourceParams.ContainsKey("ListToolTipField") && !string.IsNullOrEmpty(setting.DataSourceParams["ListToolTipField"]))
            {
                // Tooltip definitions use the same ";" separator as in GetCalendarItems, so each
                // requested tooltip column matches one definition there.
                string[] tooltipFields = setting.DataSourceParams["ListToolTipField"].Split(new string[1]
                {
          ";"
                }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string json in tooltipFields)
                {
                    dictionary.Clear();
                    dictionary = javaScriptSerializer.Deserialize<Dictionary<string, string>>(json);
                    if (dictionary.ContainsKey("Name"))
                        fieldNames.Add(dictionary["Name"]);
                }
            }
            return fieldNames;
        }
    }
}
