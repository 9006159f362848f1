/*
 * Turns an XML file into calendar events. Values in the data source's parameter dictionary supply
 * the file location, an XPath that selects one node per event, and field XPaths that are evaluated
 * relative to each selected node. Optional namespace prefixes are registered on a single
 * XmlNamespaceManager that every XPath query shares. Each node yields a CalendarEvent whose dates
 * are rewritten as dotted strings, together with an extension settings object that carries a
 * display time string and any tooltip fields serialized as JSON. Failures inside a field's own
 * handler fall back to a default or skip the node; any other failure is logged and ends the load
 * with the events gathered so far.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace Prirador.SharePoint.Calendar
{
    internal class CalendarEventLoader
    {
        /// <summary>
        /// Returns one event per node matched by XmlItemsPath, in document order. The string e is
        /// passed on to Utilities.FormatTimeRange when the time range is built.
        /// </summary>
        internal static CalendarEvent[] LoadEventsFromXml(DataSourceSetting a, DateTime c, DateTime d, string e)
        {
            List<CalendarEvent> calendarEvents = new List<CalendarEvent>();

            try
            {
                // Every path setting is optional and a missing key becomes an empty string. For
                // the field paths, an empty string means that field is not read at all. For the
                // file path, the reader cannot open anything, so the failure is logged and no
                // events are returned.
                string xmlFilePath = a.DataSourceParams.ContainsKey("XmlFilePath")
                    ? a.DataSourceParams["XmlFilePath"]
                    : "";
                string xmlItemsPath = a.DataSourceParams.ContainsKey("XmlItemsPath")
                    ? a.DataSourceParams["XmlItemsPath"]
                    : "";
                string xmlTitlePath = a.DataSourceParams.ContainsKey("XmlTitlePath")
                    ? a.DataSourceParams["XmlTitlePath"]
                    : "";
                string xmlStartDatePath = a.DataSourceParams.ContainsKey("XmlStartDatePath")
                    ? a.DataSourceParams["XmlStartDatePath"]
                    : "";
                string xmlEndDatePath = a.DataSourceParams.ContainsKey("XmlEndDatePath")
                    ? a.DataSourceParams["XmlEndDatePath"]
                    : "";
                string xmlIsAllDayPath = a.DataSourceParams.ContainsKey("XmlIsAllDayPath")
                    ? a.DataSourceParams["XmlIsAllDayPath"]
                    : "";

                System.Web.Script.Serialization.JavaScriptSerializer jsSerializer =
                    new System.Web.Script.Serialization.JavaScriptSerializer();

                // XmlTooltipsPath holds a JSON array of XPath strings. A missing value, an empty
                // value or a literal "[]" leaves the array null, so no tooltips are built.
                // Malformed JSON throws to the outer handler and ends the whole load.
                string[] xmlTooltipsPaths = null;
                if (a.DataSourceParams.ContainsKey("XmlTooltipsPath")
                    && !string.IsNullOrEmpty(a.DataSourceParams["XmlTooltipsPath"]))
                {
                    if (a.DataSourceParams["XmlTooltipsPath"] == "[]")
                    {
                        xmlTooltipsPaths = null;
                    }
                    else
                    {
                        xmlTooltipsPaths = jsSerializer.Deserialize<string[]>(a.DataSourceParams["XmlTooltipsPath"]);
                    }
                }

                // Field names are shown in tooltips unless this setting turns them off. bool.Parse
                // accepts True or False in any letter case; any other text throws and aborts the
                // whole load.
                bool showTooltipFieldNames = a.DataSourceParams.ContainsKey("XmlShowTooltipFieldNames")
                    ? bool.Parse(a.DataSourceParams["XmlShowTooltipFieldNames"])
                    : true;

                string xmlNamespaces = a.DataSourceParams.ContainsKey("XmlNamespaces")
                    ? a.DataSourceParams["XmlNamespaces"]
                    : "";

                // XmlNamespaces holds one "prefix uri" pair per CRLF-separated line, split on
                // spaces. A line without exactly two tokens is ignored, and when a prefix repeats,
                // the first line wins.
                Dictionary<string, string> namespaces = new Dictionary<string, string>();
                if (!string.IsNullOrEmpty(xmlNamespaces))
                {
                    string[] namespacesList = xmlNamespaces.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    if (namespacesList != null && namespacesList.Length > 0)
                    {
                        foreach (var ns in namespacesList)
                        {
                            string[] namespaceItem = ns.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            if (namespaceItem != null && namespaceItem.Length == 2 && !namespaces.ContainsKey(namespaceItem[0].Trim()))
                            {
                                namespaces.Add(namespaceItem[0].Trim(), namespaceItem[1].Trim());
                            }
                        }
                    }
                }

                XmlDocument xmlDoc = new XmlDocument();
                XmlReaderSettings readerSettings = new XmlReaderSettings();
                // Ignore skips a DOCTYPE instead of throwing, which is what the default Prohibit
                // setting does, so files that declare a DTD still load.
                readerSettings.DtdProcessing = DtdProcessing.Ignore;
                using (XmlReader xmlReader = XmlReader.Create(xmlFilePath, readerSettings))
                {
                    xmlDoc.Load(xmlReader);
                }

                if (xmlDoc != null)
                {
                    System.Xml.XPath.XPathNavigator xpathNav = xmlDoc.CreateNavigator();
                    // The manager uses the document's name table and is passed to every Select and
                    // SelectSingleNode call, so any prefix used in the item or field paths must be
                    // declared in XmlNamespaces.
                    XmlNamespaceManager nsm = new XmlNamespaceManager(xmlDoc.NameTable);

                    if (namespaces.Count > 0)
                    {
                        foreach (string ns in namespaces.Keys)
                        {
                            nsm.AddNamespace(ns, namespaces[ns]);
                        }
                    }

                    // The field paths below are evaluated with each matched item node as the
                    // context node.
                    System.Xml.XPath.XPathNodeIterator xpathIterator = xpathNav.Select(xmlItemsPath, nsm);

                    while (xpathIterator.MoveNext())
                    {
                        CalendarEvent event1 = new CalendarEvent();
                        System.Xml.XPath.XPathNavigator currentItem = xpathIterator.Current;
                        System.Xml.XPath.XPathNavigator xpathField = null;

                        // When no title node is found, xpathField is null and reading Value
                        // throws; the catch then leaves an empty title. CR and LF are trimmed from
                        // the two ends only.
                        try
                        {
                            if (!string.IsNullOrEmpty(xmlTitlePath))
                            {
                                xpathField = currentItem.SelectSingleNode(xmlTitlePath, nsm);
                                event1.Title = xpathField.Value.Trim(new char[] { '\r', '\n' });
                            }
                        }
                        catch
                        {
                            event1.Title = "";
                        }

                        // Serves as the start when no start-date path is configured; in that case
                        // StartDate itself stays unset.
                        DateTime date1 = DateTime.Now;

                        try
                        {
                            if (!string.IsNullOrEmpty(xmlStartDatePath))
                            {
                                xpathField = currentItem.SelectSingleNode(xmlStartDatePath, nsm);

                                // Three attempts run in order: the current culture, the invariant
                                // culture, then the default parse with every "GMT" removed. A
                                // successful parse writes StartDate as
                                // year.month.day.hour.minute.second without zero padding, so
                                // 9:05:00 on day 3 of month 7 ends in ".7.3.9.5.0".
                                try
                                {
                                    event1.StartDate = DateTime.Parse(xpathField.Value, CultureInfo.CurrentCulture).ToString("yyyy.M.d.H.m.s");
                                    date1 = DateTime.Parse(xpathField.Value, CultureInfo.CurrentCulture);
                                }
                                catch
                                {
                                    try
                                    {
                                        event1.StartDate = DateTime.Parse(xpathField.Value, CultureInfo.InvariantCulture).ToString("yyyy.M.d.H.m.s");
                                        date1 = DateTime.Parse(xpathField.Value, CultureInfo.InvariantCulture);
                                    }
                                    catch
                                    {
                                        event1.StartDate = DateTime.Parse(xpathField.Value.Replace("GMT", "")).ToString("yyyy.M.d.H.m.s");
                                        date1 = DateTime.Parse(xpathField.Value.Replace("GMT", ""));
                                    }
                                }
                            }
                        }
                        catch
                        {
                            // If the start node is missing or all three parses fail, the item is
                            // skipped entirely rather than added without a start.
                            continue;
                        }

                        DateTime date2;

                        try
                        {
                            if (!string.IsNullOrEmpty(xmlEndDatePath))
                            {
                                xpathField = currentItem.SelectSingleNode(xmlEndDatePath, nsm);

                                try
                                {
                                    event1.EndDate = DateTime.Parse(xpathField.Value, CultureInfo.CurrentCulture).ToString("yyyy.M.d.H.m.s");
                                    date2 = DateTime.Parse(xpathField.Value, CultureInfo.CurrentCulture);
                                }
                                catch
                                {
                                    try
                                    {
                                        event1.EndDate = DateTime.Parse(xpathField.Value, CultureInfo.InvariantCulture).ToString("yyyy.M.d.H.m.s");
                                        date2 = DateTime.Parse(xpathField.Value, CultureInfo.InvariantCulture);
                                    }
                                    catch
                                    {
                                        event1.EndDate = DateTime.Parse(xpathField.Value.Replace("GMT", "")).ToString("yyyy.M.d.H.m.s");
                                        date2 = DateTime.Parse(xpathField.Value.Replace("GMT", ""));
                                    }
                                }
                            }
                            else
                            {
                                // Without an end-date path, the event ends at its start.
                                event1.EndDate = event1.StartDate;
                                date2 = date1;
                            }
                        }
                        catch
                        {
                            // A missing or unparsable end node also falls back to the start date,
                            // whereas a bad start date drops the whole item.
                            event1.EndDate = event1.StartDate;
                            date2 = date1;
                        }

                        // A missing node, or a value other than True or False, leaves IsAllDay at
                        // whatever value the new CalendarEvent held.
                        try
                        {
                            if (!string.IsNullOrEmpty(xmlIsAllDayPath))
                            {
                                xpathField = currentItem.SelectSingleNode(xmlIsAllDayPath, nsm);
                                event1.IsAllDay = bool.Parse(xpathField.Value);
                            }
                        }
                        catch { }

                        List<TooltipItemClass> tooltipToShow = new List<TooltipItemClass>();

                        if (xmlTooltipsPaths != null && xmlTooltipsPaths.Length > 0)
                        {
                            foreach (string xmlTooltipPath in xmlTooltipsPaths)
                            {
                                // Each tooltip path is handled on its own, so a path that matches
                                // nothing is skipped without affecting the others.
                                try
                                {
                                    xpathField = currentItem.SelectSingleNode(xmlTooltipPath, nsm);
                                    TooltipItemClass tooltipItem = new TooltipItemClass();
                                    tooltipItem.IsAttachment = false;
                                    tooltipItem.IsPicture = false;

                                    if (showTooltipFieldNames)
                                    {
                                        // DecodeName turns escaped characters in node names back
                                        // into text; for example, Due_x0020_Date becomes "Due
                                        // Date".
                                        tooltipItem.Name = System.Xml.XmlConvert.DecodeName(xpathField.Name);
                                    }
                                    else
                                    {
                                        tooltipItem.Name = "";
                                    }

                                    // CR and LF are trimmed from the ends, and inner CRLF pairs
                                    // become <br/> so multi-line values keep their line breaks in
                                    // HTML. A bare LF is left as it is.
                                    tooltipItem.Value = xpathField.Value.Trim(new char[] { '\r', '\n' }).Replace("\r\n", "<br/>");

                                    tooltipToShow.Add(tooltipItem);
                                }
                                catch { }
                            }
                        }

                        DataSourceSetting extension;
                        string timeString = string.Empty;
                        bool noMove = false;

                        noMove = false;
                        // ShowZeroesOnMultiday is passed through to FormatTimeRange. An unparsable
                        // value throws outside this item's own handlers and ends the whole load.
                        if (a.DataSourceParams.ContainsKey("ShowZeroesOnMultiday"))
                        {
                            noMove = bool.Parse(a.DataSourceParams["ShowZeroesOnMultiday"]);
                        }

                        // Timed events that start and end on the same calendar day get a range
                        // from FormatTimeRange. Timed multi-day events show only their start time,
                        // and all-day events keep an empty string.
                        if (!event1.IsAllDay && date1.Date == date2.Date)
                        {
                            timeString = Utilities.FormatTimeRange(date1, date2, noMove, e);
                        }
                        else if (!event1.IsAllDay)
                        {
                            // Culture names containing "en" use "h:mm t", where t is the first
                            // letter of the designator. After spaces and uppercase A are removed
                            // and the text is lowercased, 9:30 AM gives "9:30" and 2:15 PM gives
                            // "2:15p". Other cultures use their short time pattern, for example
                            // "14:15", with the same stripping applied.
                            timeString = date1.ToString(CultureInfo.CurrentCulture.Name.ToLower().IndexOf("en") >= 0 ? "h:mm t" : "t", CultureInfo.CurrentCulture);
                            timeString = timeString.Replace(" ", "");
                            timeString = timeString.Replace("A", "");
                            timeString = timeString.ToLower();
                        }

                        // Each event gets its own extension object built from the data source
                        // settings, so the values added below stay with this event.
                        extension = DataSourceHelper.CreateCalendarItemExtension(a);
                        extension.DataSourceParams.Add("TimeString", timeString);
                        extension.DataSourceParams.Add("Notmove", "1");

                        if (tooltipToShow.Count > 0)
                        {
                            // Tooltips are stored as a JSON array of TooltipItemClass objects. The
                            // key is omitted when no tooltip path produced a value.
                            extension.DataSourceParams.Add("TooltipField", jsSerializer.Serialize(tooltipToShow));
                        }

                        event1.Extensions = extension;

                        calendarEvents.Add(event1);
                    }
                }
            }
            catch (Exception ex)
            {
                // The full exception text is logged, and the caller still receives the events
                // added before the failure.
                Logger.LogError(ex.ToString());
            }

            return calendarEvents.ToArray();
        }
    }
}
