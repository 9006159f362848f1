/*
 * Builds calendar items from an XML file described by the setting's DataSourceParams. The file is
 * loaded, item nodes are chosen with one XPath expression, and each node's title, start, end,
 * all-day flag and tooltip fields are read with further XPath expressions relative to that node.
 * Namespace prefixes from the parameters are registered once and shared by every query. Each item
 * also gets an extension setting that carries a display time string and serialized tooltips.
 * Failures are absorbed at several levels, so the caller receives an array rather than an
 * exception.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Xml;
using System.Xml.XPath;

using System.Globalization;
using System.Web.Script.Serialization;

namespace Prirador.SharePoint.MiniCalendar
{
    internal class XmlCalendarSource
    {
        internal static CalendarItem[] GetCalendarItems(DataSourceSetting setting, DateTime start, DateTime end, string langabbr)
        {
            List<CalendarItem> items = new List<CalendarItem>();
            // Any exception not handled by an inner catch ends processing and returns the items
            // collected so far. Examples are an unreadable file, an invalid XPath, or a flag
            // parameter that bool.Parse rejects.
            try
            {
                //Load parameters
                string xmlFilePath = setting.DataSourceParams.ContainsKey("XmlFilePath") ? setting.DataSourceParams["XmlFilePath"] : "";
                // Missing keys yield empty strings, and an empty title, start, end or all-day path
                // means that field is not read.
                string xmlItemsPath = setting.DataSourceParams.ContainsKey("XmlItemsPath") ? setting.DataSourceParams["XmlItemsPath"] : "";
                string xmlTitlePath = setting.DataSourceParams.ContainsKey("XmlTitlePath") ? setting.DataSourceParams["XmlTitlePath"] : "";
                string xmlStartDatePath = setting.DataSourceParams.ContainsKey("XmlStartDatePath") ? setting.DataSourceParams["XmlStartDatePath"] : "";
                string xmlEndDatePath = setting.DataSourceParams.ContainsKey("XmlEndDatePath") ? setting.DataSourceParams["XmlEndDatePath"] : "";
                string xmlIsAllDayPath = setting.DataSourceParams.ContainsKey("XmlIsAllDayPath") ? setting.DataSourceParams["XmlIsAllDayPath"] : "";

                JavaScriptSerializer sr = new JavaScriptSerializer();
                string[] xmlTooltipsPath = null;
                // XmlTooltipsPath holds a JSON array of XPath strings, for example
                // ["Location","Description"]. A missing or empty value, or the literal [], leaves
                // the array null, so no tooltips are built.
                if (setting.DataSourceParams.ContainsKey("XmlTooltipsPath") && !string.IsNullOrEmpty(setting.DataSourceParams["XmlTooltipsPath"]))
                {
                    if (setting.DataSourceParams["XmlTooltipsPath"] != "[]")
                    {
                        xmlTooltipsPath = sr.Deserialize<string[]>(setting.DataSourceParams["XmlTooltipsPath"]);
                    }
                    else
                    {
                        xmlTooltipsPath = null;
                    }
                }
                // Defaults to true when absent. A value that bool.Parse rejects throws into the
                // outer catch and yields an empty result.
                bool xmlShowTooltipFieldNames = setting.DataSourceParams.ContainsKey("XmlShowTooltipFieldNames") ? bool.Parse(setting.DataSourceParams["XmlShowTooltipFieldNames"]) : true;

                string xmlNamespaces = setting.DataSourceParams.ContainsKey("XmlNamespaces") ? setting.DataSourceParams["XmlNamespaces"] : "";
                Dictionary<string, string> nsdict = new Dictionary<string, string>();
                if (!string.IsNullOrEmpty(xmlNamespaces))
                {
                    // Each CRLF-separated line is expected to read "prefix uri". Lines that do not
                    // split into exactly two space-separated words are ignored, and the first
                    // mapping for a prefix wins over later duplicates.
                    string[] lines = xmlNamespaces.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    if (lines != null && lines.Length > 0)
                    {
                        foreach (string line in lines)
                        {
                            string[] words = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            if (words != null && words.Length == 2 && !nsdict.ContainsKey(words[0].Trim()))
                            {
                                nsdict.Add(words[0].Trim(), words[1].Trim());
                            }
                        }
                    }
                }
                XmlDocument xd = new XmlDocument();
                // With no resolver, external DTDs and entities referenced by the file are not
                // fetched.
                xd.XmlResolver = null;
                // Load accepts a file path or URL, and a location that cannot be read throws into
                // the outer catch.
                xd.Load(xmlFilePath);
                if (xd != null)
                {
                    XPathNavigator eight = xd.CreateNavigator();
                    // The manager is bound to the document's name table and passed to every Select
                    // call below, so the configured prefixes work in all item-relative paths.
                    XmlNamespaceManager nm = new XmlNamespaceManager(xd.NameTable);
                    if (nsdict.Count > 0)
                    {
                        foreach (string nkey in nsdict.Keys)
                        {
                            nm.AddNamespace(nkey, nsdict[nkey]);
                        }
                    }
                    XPathNodeIterator xni = eight.Select(xmlItemsPath, nm);

                    //Get events
                    while (xni.MoveNext())
                    {
                        CalendarItem item = new CalendarItem();
                        XPathNavigator xpNode = xni.Current; // Select Item
                        XPathNavigator subnode = null;

                        //Get title
                        try
                        {
                            // If the title node is missing, SelectSingleNode returns null and the
                            // resulting exception sets the title to empty. Only leading and
                            // trailing CR/LF are trimmed, not spaces.
                            if (!string.IsNullOrEmpty(xmlTitlePath))
                            {
                                subnode = xpNode.SelectSingleNode(xmlTitlePath, nm);
                                item.Title = subnode.Value.Trim(new char[] { '\r', '\n' });
                            }
                        }
                        catch
                        {
                            item.Title = "";
                        }

                        // The current time is kept only when no start path is configured, and in
                        // that case StartDate is never assigned.
                        DateTime tempStart = DateTime.Now;
                        //Get start-date
                        try
                        {
                            if (!string.IsNullOrEmpty(xmlStartDatePath))
                            {
                                subnode = xpNode.SelectSingleNode(xmlStartDatePath, nm);
                                // Parsing tries the current culture, then the invariant culture,
                                // then the current culture again after "GMT" is removed. The
                                // stored string uses unpadded fields, so a time of 9:05:03 ends in
                                // ".9.5.3".
                                try
                                {
                                    item.StartDate = DateTime.Parse(subnode.Value, CultureInfo.CurrentCulture).ToString("yyyy.M.d.H.m.s");
                                    tempStart = DateTime.Parse(subnode.Value, CultureInfo.CurrentCulture);
                                }
                                catch
                                {
                                    try
                                    {
                                        item.StartDate = DateTime.Parse(subnode.Value, CultureInfo.InvariantCulture).ToString("yyyy.M.d.H.m.s");
                                        tempStart = DateTime.Parse(subnode.Value, CultureInfo.InvariantCulture);
                                    }
                                    catch
                                    {
                                        item.StartDate = DateTime.Parse(subnode.Value.Replace("GMT", "")).ToString("yyyy.M.d.H.m.s");
                                        tempStart = DateTime.Parse(subnode.Value.Replace("GMT", ""));
                                    }
                                }
                            }
                        }
                        catch
                        {
                            // A missing start node, or a value that no attempt can parse, skips
                            // this item entirely.
                            continue;
                        }

                        //Get end-date
                        DateTime tempEnd;
                        // Every path through this block assigns tempEnd. When there is no end
                        // path, or the end node is missing or unparsable, the end copies the
                        // start.
                        try
                        {
                            if (!string.IsNullOrEmpty(xmlEndDatePath))
                            {
                                subnode = xpNode.SelectSingleNode(xmlEndDatePath, nm);
                                try
                                {
                                    item.EndDate = DateTime.Parse(subnode.Value, CultureInfo.CurrentCulture).ToString("yyyy.M.d.H.m.s");
                                    tempEnd = DateTime.Parse(subnode.Value, CultureInfo.CurrentCulture);
                                }
                                catch
                                {
                                    try
                                    {
                                        item.EndDate = DateTime.Parse(subnode.Value, CultureInfo.InvariantCulture).ToString("yyyy.M.d.H.m.s");
                                        tempEnd = DateTime.Parse(subnode.Value, CultureInfo.InvariantCulture);
                                    }
                                    catch
                                    {
                                        item.EndDate = DateTime.Parse(subnode.Value.Replace("GMT", "")).ToString("yyyy.M.d.H.m.s");
                                        tempEnd = DateTime.Parse(subnode.Value.Replace("GMT", ""));
                                    }
                                }
                            }
                            else
                            {
                                item.EndDate = item.StartDate;
                                tempEnd = tempStart;
                            }
                        }
                        catch
                        {
                            item.EndDate = item.StartDate;
                            tempEnd = tempStart;

                        }

                        //Get is All Day event
                        try
                        {
                            // bool.Parse accepts only true or false, ignoring case. Any other text
                            // or a missing node leaves IsAllDay unchanged.
                            if (!string.IsNullOrEmpty(xmlIsAllDayPath))
                            {
                                subnode = xpNode.SelectSingleNode(xmlIsAllDayPath, nm);
                                item.IsAllDay = bool.Parse(subnode.Value);
                            }
                        }
                        catch { }

                        List<TooltipItemClass> tooltipList = new List<TooltipItemClass>();
                        if (xmlTooltipsPath != null && xmlTooltipsPath.Length > 0)
                        {
                            //Get tooltiplist
                            foreach (string xt in xmlTooltipsPath)
                            {
                                // Each tooltip path is handled separately, so a missing node drops
                                // only that entry.
                                try
                                {
                                    subnode = xpNode.SelectSingleNode(xt, nm);
                                    TooltipItemClass ti = new TooltipItemClass();
                                    ti.HasLocation = false;
                                    ti.HasPicture = false;
                                    if (xmlShowTooltipFieldNames)
                                    {
                                        // DecodeName turns escape sequences such as _x0020_ in the
                                        // element name back into their characters.
                                        ti.Name = System.Xml.XmlConvert.DecodeName(subnode.Name);
                                    }
                                    else
                                    {
                                        ti.Name = "";
                                    }
                                    // Outer CR/LF is trimmed, and inner CRLF pairs become HTML
                                    // line breaks.
                                    ti.Value = subnode.Value.Trim(new char[] { '\r', '\n' }).Replace("\r\n","<br/>");
                                    tooltipList.Add(ti);
                                }
                                catch { }
                            }
                        }

                        //Get TimeString
                        string timestring = string.Empty;
                        // These two flags are read again for every item. A non-boolean value
                        // aborts through the outer catch and keeps only the earlier items.
                        bool szom = false;
                        if (setting.DataSourceParams.ContainsKey("ShowZeroesOnMultiday"))
                        {
                            szom = bool.Parse(setting.DataSourceParams["ShowZeroesOnMultiday"]);
                        }
                        bool sts = false;
                        if (setting.DataSourceParams.ContainsKey("ShowTimeString"))
                        {
                            sts = bool.Parse(setting.DataSourceParams["ShowTimeString"]);
                        }
                        if (sts)
                        {
                            // Same-day timed items get a formatted range, and timed items spanning
                            // days show only their start time. All-day items keep an empty string.
                            if (!item.IsAllDay && tempStart.Date == tempEnd.Date)
                            {
                                timestring = CalendarUtils.FormatTimeRange(tempStart, tempEnd, szom, langabbr);
                            }
                            else if (!item.IsAllDay)
                            {
                                // Cultures whose lowercased name contains "en" use h:mm followed
                                // by the first letter of the AM/PM designator. Other cultures use
                                // their short time pattern.
                                timestring +=
                                    CultureInfo.CurrentCulture.Name.ToLower().IndexOf("en") >= 0 ?
                                    tempStart.ToString("h:mm t", CultureInfo.CurrentCulture) :
                                    tempStart.ToString("t", CultureInfo.CurrentCulture);

                                // For example, "2:30 P" becomes "2:30p" and "9:05 A" becomes
                                // "9:05", because spaces and the capital A are removed before
                                // lowercasing.
                                timestring = timestring.Replace(" ", "");
                                timestring = timestring.Replace("A", "");
                                timestring = timestring.ToLower();
                            }
                        }

                        // A new extension is created for each item from the source setting.
                        // TimeString and Notmove are always added, and TooltipField only when at
                        // least one tooltip was read, as a JSON array.
                        DataSourceSetting dstmp = DataSourceHelper.CreateCalendarItemExtension(setting);
                        dstmp.DataSourceParams.Add("TimeString", timestring);
                        dstmp.DataSourceParams.Add("Notmove", "1");
                        if (tooltipList.Count > 0)
                        {
                            dstmp.DataSourceParams.Add("TooltipField", sr.Serialize(tooltipList));
                        }
                        item.Extensions = dstmp;

                        //Add to the list
                        items.Add(item);
                    }
                }
            }
            catch (Exception)
            {
            }
            return items.ToArray();
        }
    }
}
