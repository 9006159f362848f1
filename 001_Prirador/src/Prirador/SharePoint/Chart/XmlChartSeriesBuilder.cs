/*
 * Reads chart points from an XML file described by one data-source entry and returns them as rows
 * for a chart series. BuildChartSeries finds the entry by its ID and reads its string parameters.
 * It then loads the XML, selects record nodes with one XPath, and pulls an X value, a Y value and
 * an optional label from each record with relative XPaths. The parsed points take one of two
 * paths: bucketing by a calendar unit when X holds dates and both a unit and a grouping function
 * are set, or grouping by exact X value otherwise. Each path applies the configured sum, average,
 * amount or percent function, and a Pie chart drops rows whose value is zero or negative.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using System.Linq;
using System.Web.UI;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Administration;
using System.Collections.Generic;
using System.Data;
using Microsoft.SharePoint.Utilities;

namespace Prirador.SharePoint.Chart
{
    /// <summary>
    /// Has no fields; all working values are locals of BuildChartSeries.
    /// </summary>
    static class XmlChartSeriesBuilder
    {
        /// <summary>
        /// Each returned row is an object[] with X first (a double, or a formatted date string for
        /// date axes), Y second as a double, and sometimes a label string third. The result is null
        /// when the config or ID is missing, no Xml entry matches, loading or parsing fails before
        /// output starts, or no record yields a point. func matters only when it equals "Pie".
        /// </summary>
        internal static List<object[]> BuildChartSeries(DataSourceConfig config, Guid guid, string func)
        {
            // Stays null unless at least one record is parsed, so callers must treat null as no
            // series at all.
            List<object[]> data = null;
            // An empty Guid counts as no source chosen, so nothing is looked up.
            if (config != null && guid != Guid.Empty)
            {
                DataSourceSetting dsSetting = null;
                // The loop does not stop at the first hit, so if two entries share the ID the last
                // one wins.
                foreach (var item in config.DataSources)
                {
                    if (item.ID == guid)
                    {
                        dsSetting = item;
                    }
                }
                // Only entries whose type string equals the enum name for Xml are handled; any
                // other type falls through and null is returned.
                if (dsSetting != null && dsSetting.DataSourceType == DataSourceType.Xml.ToString())
                {

                    // The X and Y field IDs are XPath expressions evaluated relative to each
                    // record node. Both must be non-empty or no record yields a point.
                    string xaxisfieldid = string.Empty;
                    if (dsSetting.DataSourceParams.ContainsKey("XAxisFieldId"))
                        xaxisfieldid = dsSetting.DataSourceParams["XAxisFieldId"];
                    string labelfieldid = string.Empty;
                    // A stored value of "0" means no label field was chosen, and it is treated the
                    // same as a missing key.
                    if (dsSetting.DataSourceParams.ContainsKey("XAxisLabelsField") && dsSetting.DataSourceParams["XAxisLabelsField"] != "0")
                        labelfieldid = dsSetting.DataSourceParams["XAxisLabelsField"];
                    string yaxisfieldid = string.Empty;
                    if (dsSetting.DataSourceParams.ContainsKey("YAxisFieldId"))
                        yaxisfieldid = dsSetting.DataSourceParams["YAxisFieldId"];
                    // Grouping is matched below against "none", "sum", "average", "amount" and
                    // "percent". Any other value matches no case and leaves the returned list
                    // empty.
                    string YAxisGrouping = "none";
                    if (dsSetting.DataSourceParams.ContainsKey("YAxisGrouping"))
                        YAxisGrouping = dsSetting.DataSourceParams["YAxisGrouping"];
                    // The unit is matched below against "year", "month", "day", "hour" and
                    // "minute"; "none" turns bucketing off.
                    string dateAggregationunit = "none";
                    if (dsSetting.DataSourceParams.ContainsKey("XAxisDateAggregationUnit"))
                        dateAggregationunit = dsSetting.DataSourceParams["XAxisDateAggregationUnit"];
                    // A bucket needs a function to combine its points. With grouping "none" the
                    // unit is reset, so each record is output on its own instead of being merged.
                    if (dateAggregationunit != "none" && YAxisGrouping == "none")
                        dateAggregationunit = "none";
                    // Only the exact, case-sensitive value "datetime" makes X a date; an empty or
                    // any other value parses X as a number.
                    string XAxisType = "";
                    if (dsSetting.DataSourceParams.ContainsKey("XAxisType"))
                        XAxisType = dsSetting.DataSourceParams["XAxisType"];
                    // The path goes straight to XmlDocument.Load. An empty path makes Load throw,
                    // the catch at the end logs it, and the result stays null.
                    string xmlfilepath = dsSetting.DataSourceParams.ContainsKey("XmlFilePath") ? dsSetting.DataSourceParams["XmlFilePath"] : "";
                    // Holds namespace declarations, one per line, each a prefix and a URI
                    // separated by spaces, so the XPath expressions in the other parameters can
                    // use prefixes.
                    string xmlnamespaces = dsSetting.DataSourceParams.ContainsKey("XmlNamespaces") ? dsSetting.DataSourceParams["XmlNamespaces"] : "";
                    // XPath that selects the record nodes; each selected node becomes at most one
                    // parsed point.
                    string xmldatarecordspath = dsSetting.DataSourceParams.ContainsKey("XmlDataRecordsPath") ? dsSetting.DataSourceParams["XmlDataRecordsPath"] : "";

                    // Maps each prefix to its namespace URI; it is filled before the document
                    // loads so the manager below can register the pairs.
                    Dictionary<string, string> ns = new Dictionary<string, string>();
                    if (!string.IsNullOrEmpty(xmlnamespaces))
                    {
                        // Lines are split on the server's Environment.NewLine, so text with a
                        // different line ending is read as one line. Two declarations run together
                        // that way give more than two tokens and are skipped.
                        string[] xmlnsStrKVList = xmlnamespaces.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                        if (xmlnsStrKVList != null && xmlnsStrKVList.Length > 0)
                        {
                            foreach (string xmlnsStrKV in xmlnsStrKVList)
                            {
                                // Splitting only on spaces with empty entries dropped lets several
                                // spaces separate prefix and URI; a tab is not a separator.
                                string[] nspace = xmlnsStrKV.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                                // A line must have exactly two tokens. A repeated prefix keeps its
                                // first URI, and this check stops Add from throwing on the
                                // duplicate.
                                if (nspace != null && nspace.Length == 2 && !ns.ContainsKey(nspace[0].Trim()))
                                {
                                    ns.Add(nspace[0].Trim(), nspace[1].Trim());
                                }
                            }
                        }
                    }

                    // Any exception from here on ends the whole method through the catch at the
                    // bottom. This includes a bad path, malformed XML, an invalid XPath or a Y
                    // text that double.Parse rejects.
                    try
                    {
                        XmlDocument xml = new XmlDocument();
                        // With no resolver, the document does not fetch external resources such as
                        // a DTD that the file references.
                        xml.XmlResolver = null;
                        xml.Load(xmlfilepath);
                        // Raw parsed points: X as DateTime or double, Y as double, and a trimmed
                        // label as a third element only when a label node was found for that
                        // record.
                        List<object[]> records = new List<object[]>();
                        if (xml != null)
                        {
                            XPathNavigator nav = xml.CreateNavigator();
                            // XPath expressions must use the prefixes registered here. These need
                            // not match the prefixes written in the XML itself; only the namespace
                            // URIs must match.
                            XmlNamespaceManager nsmgr = new XmlNamespaceManager(xml.NameTable);
                            if (ns.Count > 0)
                            {
                                foreach (string s in ns.Keys)
                                {
                                    // A reserved prefix such as xmlns makes AddNamespace throw,
                                    // which ends the method through the outer catch.
                                    nsmgr.AddNamespace(s, ns[s]);
                                }
                            }

                            // Select throws if the path is empty, is not valid XPath, or uses an
                            // unregistered prefix. That exception reaches the outer catch, and
                            // null is returned.
                            var xrecords = nav.Select(xmldatarecordspath, nsmgr);
                            // Records are visited in the order the navigator yields them, and that
                            // order carries into the points list.
                            while (xrecords.MoveNext())
                            {
                                XPathNavigator xrecord = xrecords.Current;
                                // The field nodes are reset for each record, so a field missing
                                // from one record never reuses the node found in the record
                                // before.
                                XPathNavigator xaxisfield = null, yaxisfield = null, labelfield = null;
                                // Without both an X and a Y expression, no record is read, records
                                // stays empty and the method returns null.
                                if (!string.IsNullOrEmpty(xaxisfieldid) && !string.IsNullOrEmpty(yaxisfieldid))
                                {
                                    // The empty catch turns an expression that SelectSingleNode
                                    // rejects into a missing node, so the record is skipped
                                    // instead of the whole load failing.
                                    try
                                    {
                                        xaxisfield = xrecord.SelectSingleNode(xaxisfieldid, nsmgr);
                                    }
                                    catch { }
                                    try
                                    {
                                        yaxisfield = xrecord.SelectSingleNode(yaxisfieldid, nsmgr);

                                    }
                                    catch { }
                                    // The label is optional. If its expression fails or matches
                                    // nothing, the record still counts and is stored with two
                                    // elements.
                                    if (!string.IsNullOrEmpty(labelfieldid))
                                    {
                                        try
                                        {
                                            labelfield = xrecord.SelectSingleNode(labelfieldid, nsmgr);
                                        }
                                        catch { }
                                    }

                                    // A record that lacks either the X node or the Y node is
                                    // skipped without any log entry.
                                    if (xaxisfield != null && yaxisfield != null)
                                    {
                                        if (XAxisType == "datetime")
                                        {
                                            // MinValue serves as the "not parsed" marker that is
                                            // checked below.
                                            DateTime xdata = DateTime.MinValue;
                                            try
                                            {
                                                // The server's current culture is tried first, then
                                                // the invariant culture, then the text with every
                                                // "GMT" removed. If the last attempt also throws,
                                                // the exception leaves through the outer catch.
                                                xdata = DateTime.Parse(xaxisfield.Value, System.Globalization.CultureInfo.CurrentCulture);
                                            }
                                            catch
                                            {
                                                try
                                                {
                                                    xdata = DateTime.Parse(xaxisfield.Value, System.Globalization.CultureInfo.InvariantCulture);
                                                }
                                                catch
                                                {
                                                    // This parse passes no culture, so it uses the
                                                    // current culture again; only the removal of "GMT"
                                                    // differs from the first attempt.
                                                    xdata = DateTime.Parse(xaxisfield.Value.Replace("GMT", ""));
                                                }
                                            }

                                            // A value that parses to exactly DateTime.MinValue is
                                            // dropped, just like the marker case.
                                            if (xdata != DateTime.MinValue)
                                            {
                                                // Without a label node the record has two elements,
                                                // which is why later readers check Length > 2 before
                                                // taking a label.
                                                if (labelfield == null)
                                                {
                                                    // double.Parse uses the invariant culture, so a Y value
                                                    // like "1.5" reads the same on every server.
                                                    records.Add(new object[] { xdata, double.Parse(yaxisfield.Value.Trim(), System.Globalization.CultureInfo.InvariantCulture) });
                                                }
                                                else
                                                {
                                                    // Stores the label's text trimmed as the third
                                                    // element; Y goes through the same invariant parse
                                                    // as in the unlabelled case.
                                                    records.Add(new object[] { xdata, double.Parse(yaxisfield.Value.Trim(), System.Globalization.CultureInfo.InvariantCulture), labelfield.Value.Trim() });
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // A numeric X uses the same invariant-culture parse as
                                            // Y, so both axes read "." as the decimal point on any
                                            // server.
                                            if (labelfield == null)
                                            {
                                                records.Add(new object[] { double.Parse(xaxisfield.Value.Trim(), System.Globalization.CultureInfo.InvariantCulture), double.Parse(yaxisfield.Value.Trim(), System.Globalization.CultureInfo.InvariantCulture) });
                                            }
                                            else
                                            {
                                                records.Add(new object[] { double.Parse(xaxisfield.Value.Trim(), System.Globalization.CultureInfo.InvariantCulture), double.Parse(yaxisfield.Value.Trim(), System.Globalization.CultureInfo.InvariantCulture), labelfield.Value.Trim() });
                                            }
                                        }
                                    }
                                }
                            }

                            #region this is period

                            // Holds the distinct X values, compared with Equals on the boxed
                            // values, so DateTimes match only when equal to the tick and doubles
                            // only when exactly equal. The query is lazy and is evaluated again
                            // over records each time it is counted or indexed.
                            var distinctPeriods = records.Select(c => c.ElementAt(0)).Distinct();
                            // No records means no periods, so data stays null instead of becoming
                            // an empty list.
                            if (distinctPeriods != null && distinctPeriods.Count() > 0)
                            {
                                // From here on a list is returned, possibly empty. Rows added
                                // before a later exception stay in the list the method returns.
                                data = new List<object[]>();

                                // Date bucketing applies only to date X values. With a numeric X,
                                // a set unit is ignored and the exact-value grouping below runs.
                                if (dateAggregationunit != "none" && XAxisType == "datetime")
                                {
                                    // Holds one start time per distinct truncated X; nothing here
                                    // sorts the buckets.
                                    List<DateTime> bucketStarts = null;
                                    // Digits in these patterns are literal text, so the fields
                                    // below the unit always print as fixed zeros or ones in the
                                    // label.
                                    string dtFormat = "yyyy-01-01 00:00";
                                    switch (dateAggregationunit)
                                    {
                                        case "year":
                                            // Each X is truncated to midnight on the first day of
                                            // its year.
                                            bucketStarts = records.Select(c => new DateTime(((DateTime)c.ElementAt(0)).Year, 1, 1, 0, 0, 0)).Distinct().ToList();
                                            dtFormat = "yyyy-01-01 00:00";
                                            break;
                                        case "month":
                                            // Example: an X at 14:30 on the 17th of a month
                                            // truncates to the 1st of that month at 00:00, and
                                            // every other X in that month and year lands in the
                                            // same bucket.
                                            bucketStarts = records.Select(c =>
                                            {
                                                DateTime dt = (DateTime)c.ElementAt(0);
                                                return new DateTime(dt.Year, ((DateTime)c.ElementAt(0)).Month, 1, 0, 0, 0);
                                            }).Distinct().ToList();
                                            dtFormat = "yyyy-MM-01 00:00";
                                            break;
                                        case "day":
                                            bucketStarts = records.Select(c =>
                                            {
                                                DateTime dt = (DateTime)c.ElementAt(0);
                                                return new DateTime(dt.Year, ((DateTime)c.ElementAt(0)).Month, ((DateTime)c.ElementAt(0)).Day, 0, 0, 0);
                                            }).Distinct().ToList();
                                            dtFormat = "yyyy-MM-dd 00:00";
                                            break;
                                        // Minutes and seconds are cut, so an X at 23:59:59 falls
                                        // in the 23:00 bucket of its day.
                                        case "hour":
                                            bucketStarts = records.Select(c =>
                                            {
                                                DateTime dt = (DateTime)c.ElementAt(0);
                                                return new DateTime(dt.Year, ((DateTime)c.ElementAt(0)).Month, ((DateTime)c.ElementAt(0)).Day, ((DateTime)c.ElementAt(0)).Hour, 0, 0);
                                            }).Distinct().ToList();
                                            dtFormat = "yyyy-MM-dd HH:00";
                                            break;
                                        // Only seconds are cut, so an X at 10:05:59 joins the
                                        // 10:05 bucket.
                                        case "minute":
                                            bucketStarts = records.Select(c =>
                                            {
                                                DateTime dt = (DateTime)c.ElementAt(0);
                                                return new DateTime(dt.Year, ((DateTime)c.ElementAt(0)).Month, ((DateTime)c.ElementAt(0)).Day, ((DateTime)c.ElementAt(0)).Hour, ((DateTime)c.ElementAt(0)).Minute, 0);
                                            }).Distinct().ToList();
                                            dtFormat = "yyyy-MM-dd HH:mm";
                                            break;
                                        // An unknown unit leaves bucketStarts null, so nothing is added
                                        // and an empty list is returned.
                                        default:
                                            break;
                                    }

                                    // pvalue carries over between iterations. It is assigned in
                                    // every known unit case, because bucketStarts is only filled for
                                    // those units.
                                    double pvalue = 0;
                                    // Every bucket in bucketStarts comes from at least one record, so
                                    // Sum, Average and Count below never run on an empty set.
                                    if (bucketStarts != null && bucketStarts.Count > 0)
                                    {
                                        // Grouping cannot be "none" here because the unit was
                                        // reset in that case; an unrecognised grouping adds no
                                        // rows.
                                        switch (YAxisGrouping)
                                        {
                                            // Adds up the Y values of all records in the bucket; Y
                                            // values 2, 3 and 5 in one month give 10.
                                            case "sum":
                                                for (int i = 0; i < bucketStarts.Count; i++)
                                                {
                                                    DateTime bucketStart = bucketStarts.ElementAt<DateTime>(i);
                                                    // Matching compares every field down to the unit,
                                                    // mirroring how bucketStarts was truncated. For "hour",
                                                    // 10:05 and 10:55 on the same day fall in one
                                                    // bucket, while 10:05 on the next day does not.
                                                    switch (dateAggregationunit)
                                                    {
                                                        case "year":
                                                            pvalue = records.Where(c => ((DateTime)c.ElementAt(0)).Year == bucketStart.Year).Select(c => (double)c.ElementAt(1)).Sum();
                                                            break;
                                                        case "month":
                                                            pvalue = records.Where(c => ((DateTime)c.ElementAt(0)).Year == bucketStart.Year && ((DateTime)c.ElementAt(0)).Month == bucketStart.Month).Select(c => (double)c.ElementAt(1)).Sum();
                                                            break;
                                                        case "day":
                                                            pvalue = records.Where(c => ((DateTime)c.ElementAt(0)).Year == bucketStart.Year && ((DateTime)c.ElementAt(0)).Month == bucketStart.Month && ((DateTime)c.ElementAt(0)).Day == bucketStart.Day).Select(c => (double)c.ElementAt(1)).Sum();
                                                            break;
                                                        case "hour":
                                                            pvalue = records.Where(c => ((DateTime)c.ElementAt(0)).Year == bucketStart.Year && ((DateTime)c.ElementAt(0)).Month == bucketStart.Month && ((DateTime)c.ElementAt(0)).Day == bucketStart.Day && ((DateTime)c.ElementAt(0)).Hour == bucketStart.Hour).Select(c => (double)c.ElementAt(1)).Sum();
                                                            break;
                                                        case "minute":
                                                            pvalue = records.Where(c => ((DateTime)c.ElementAt(0)).Year == bucketStart.Year && ((DateTime)c.ElementAt(0)).Month == bucketStart.Month && ((DateTime)c.ElementAt(0)).Day == bucketStart.Day && ((DateTime)c.ElementAt(0)).Hour == bucketStart.Hour && ((DateTime)c.ElementAt(0)).Minute == bucketStart.Minute).Select(c => (double)c.ElementAt(1)).Sum();
                                                            break;
                                                        default:
                                                            break;
                                                    }
                                                    // For a Pie chart, a bucket whose value is zero or
                                                    // negative is left out, so it has no row at all.
                                                    if (func == "Pie" && pvalue <= 0) continue;
                                                    // The label is the bucket's start time written in
                                                    // the unit's format, so X in aggregated output is a
                                                    // string, not a DateTime.
                                                    data.Add(new object[] { bucketStart.ToString(dtFormat), pvalue });
                                                }
                                                break;
                                            // Takes the mean of the Y values in the bucket; Y
                                            // values 2, 3 and 7 give 4.
                                            case "average":
                                                for (int i = 0; i < bucketStarts.Count; i++)
                                                {
                                                    DateTime bucketStart = bucketStarts.ElementAt(i);
                                                    switch (dateAggregationunit)
                                                    {
                                                        case "year":
                                                            pvalue = records.Where(c => ((DateTime)c.ElementAt(0)).Year == bucketStart.Year).Select(c => (double)c.ElementAt(1)).Average();
                                                            break;
                                                        case "month":
                                                            pvalue = records.Where(c => ((DateTime)c.ElementAt(0)).Year == bucketStart.Year && ((DateTime)c.ElementAt(0)).Month == bucketStart.Month).Select(c => (double)c.ElementAt(1)).Average();
                                                            break;
                                                        case "day":
                                                            pvalue = records.Where(c => ((DateTime)c.ElementAt(0)).Year == bucketStart.Year && ((DateTime)c.ElementAt(0)).Month == bucketStart.Month && ((DateTime)c.ElementAt(0)).Day == bucketStart.Day).Select(c => (double)c.ElementAt(1)).Average();
                                                            break;
                                                        case "hour":
                                                            pvalue = records.Where(c => ((DateTime)c.ElementAt(0)).Year == bucketStart.Year && ((DateTime)c.ElementAt(0)).Month == bucketStart.Month && ((DateTime)c.ElementAt(0)).Day == bucketStart.Day && ((DateTime)c.ElementAt(0)).Hour == bucketStart.Hour).Select(c => (double)c.ElementAt(1)).Average();
                                                            break;
                                                        case "minute":
                                                            pvalue = records.Where(c => ((DateTime)c.ElementAt(0)).Year == bucketStart.Year && ((DateTime)c.ElementAt(0)).Month == bucketStart.Month && ((DateTime)c.ElementAt(0)).Day == bucketStart.Day && ((DateTime)c.ElementAt(0)).Hour == bucketStart.Hour && ((DateTime)c.ElementAt(0)).Minute == bucketStart.Minute).Select(c => (double)c.ElementAt(1)).Average();
                                                            break;
                                                        default:
                                                            break;
                                                    }
                                                    if (func == "Pie" && pvalue <= 0) continue;
                                                    data.Add(new object[] { bucketStart.ToString(dtFormat), pvalue });
                                                }
                                                break;
                                            // Counts the records in the bucket and ignores their Y
                                            // values; three records in one hour give 3.
                                            case "amount":
                                                for (int i = 0; i < bucketStarts.Count; i++)
                                                {
                                                    DateTime bucketStart = bucketStarts.ElementAt(i);
                                                    switch (dateAggregationunit)
                                                    {
                                                        case "year":
                                                            pvalue = records.Where(c => ((DateTime)c.ElementAt(0)).Year == bucketStart.Year).Select(c => (double)c.ElementAt(1)).Count();
                                                            break;
                                                        case "month":
                                                            pvalue = records.Where(c => ((DateTime)c.ElementAt(0)).Year == bucketStart.Year && ((DateTime)c.ElementAt(0)).Month == bucketStart.Month).Select(c => (double)c.ElementAt(1)).Count();
                                                            break;
                                                        case "day":
                                                            pvalue = records.Where(c => ((DateTime)c.ElementAt(0)).Year == bucketStart.Year && ((DateTime)c.ElementAt(0)).Month == bucketStart.Month && ((DateTime)c.ElementAt(0)).Day == bucketStart.Day).Select(c => (double)c.ElementAt(1)).Count();
                                                            break;
                                                        case "hour":
                                                            pvalue = records.Where(c => ((DateTime)c.ElementAt(0)).Year == bucketStart.Year && ((DateTime)c.ElementAt(0)).Month == bucketStart.Month && ((DateTime)c.ElementAt(0)).Day == bucketStart.Day && ((DateTime)c.ElementAt(0)).Hour == bucketStart.Hour).Select(c => (double)c.ElementAt(1)).Count();
                                                            break;
                                                        case "minute":
                                                            pvalue = records.Where(c => ((DateTime)c.ElementAt(0)).Year == bucketStart.Year && ((DateTime)c.ElementAt(0)).Month == bucketStart.Month && ((DateTime)c.ElementAt(0)).Day == bucketStart.Day && ((DateTime)c.ElementAt(0)).Hour == bucketStart.Hour && ((DateTime)c.ElementAt(0)).Minute == bucketStart.Minute).Select(c => (double)c.ElementAt(1)).Count();
                                                            break;
                                                        default:
                                                            break;
                                                    }
                                                    if (func == "Pie" && pvalue <= 0) continue;
                                                    data.Add(new object[] { bucketStart.ToString(dtFormat), pvalue });
                                                }
                                                break;
                                            // Gives the bucket's share of all parsed records as a
                                            // percentage: 3 of 12 records give 3 / 12 * 100 = 25.
                                            case "percent":
                                                for (int i = 0; i < bucketStarts.Count; i++)
                                                {
                                                    DateTime bucketStart = bucketStarts.ElementAt(i);
                                                    switch (dateAggregationunit)
                                                    {
                                                        case "year":
                                                            // The cast to double comes before the division, so
                                                            // the fraction survives; with integer division 3 /
                                                            // 12 would give 0.
                                                            pvalue = (double)records.Where(c => ((DateTime)c.ElementAt(0)).Year == bucketStart.Year).Select(c => (double)c.ElementAt(1)).Count() / records.Count * 100;
                                                            break;
                                                        case "month":
                                                            pvalue = (double)records.Where(c => ((DateTime)c.ElementAt(0)).Year == bucketStart.Year && ((DateTime)c.ElementAt(0)).Month == bucketStart.Month).Select(c => (double)c.ElementAt(1)).Count() / records.Count * 100;
                                                            break;
                                                        case "day":
                                                            pvalue = (double)records.Where(c => ((DateTime)c.ElementAt(0)).Year == bucketStart.Year && ((DateTime)c.ElementAt(0)).Month == bucketStart.Month && ((DateTime)c.ElementAt(0)).Day == bucketStart.Day).Select(c => (double)c.ElementAt(1)).Count() / records.Count * 100;
                                                            break;
                                                        case "hour":
                                                            pvalue = (double)records.Where(c => ((DateTime)c.ElementAt(0)).Year == bucketStart.Year && ((DateTime)c.ElementAt(0)).Month == bucketStart.Month && ((DateTime)c.ElementAt(0)).Day == bucketStart.Day && ((DateTime)c.ElementAt(0)).Hour == bucketStart.Hour).Select(c => (double)c.ElementAt(1)).Count() / records.Count * 100;
                                                            break;
                                                        case "minute":
                                                            pvalue = (double)records.Where(c => ((DateTime)c.ElementAt(0)).Year == bucketStart.Year && ((DateTime)c.ElementAt(0)).Month == bucketStart.Month && ((DateTime)c.ElementAt(0)).Day == bucketStart.Day && ((DateTime)c.ElementAt(0)).Hour == bucketStart.Hour && ((DateTime)c.ElementAt(0)).Minute == bucketStart.Minute).Select(c => (double)c.ElementAt(1)).Count() / records.Count * 100;
                                                            break;
                                                        default:
                                                            break;
                                                    }
                                                    if (func == "Pie" && pvalue <= 0) continue;
                                                    data.Add(new object[] { bucketStart.ToString(dtFormat), pvalue });
                                                }
                                                break;
                                            default:
                                                break;
                                        }
                                    }
                                }
                                else
                                {
                                    // Groups by exact X value. For dates that means equal to the
                                    // tick, so two points one second apart stay separate even
                                    // though the label below shows only minutes.
                                    double pvalue = 0;
                                    switch (YAxisGrouping)
                                    {
                                        // Passes every record through one to one; this is also the
                                        // path taken when the date unit was reset above.
                                        case "none":
                                            foreach (var item in records)
                                            {
                                                // Y is checked before any formatting, so a Pie chart
                                                // drops non-positive points here too.
                                                if (func == "Pie" && (double)item[1] <= 0) continue;
                                                // Any value other than "datetime" keeps X numeric,
                                                // matching how the records were parsed.
                                                if (XAxisType != "datetime")
                                                {
                                                    // Tests the configured label expression, not the
                                                    // record itself, so a record with no label node
                                                    // still gets a three-element row with an empty
                                                    // label.
                                                    if (string.IsNullOrEmpty(labelfieldid))
                                                    {
                                                        data.Add(new object[] { (double)item[0], (double)item[1] });
                                                    }
                                                    else
                                                    {
                                                        // The Length check covers records whose label node
                                                        // was missing; they were stored with only two
                                                        // elements.
                                                        data.Add(new object[] { (double)item[0], (double)item[1], item.Length > 2 ? (string)item[2] : string.Empty });
                                                    }
                                                }
                                                else
                                                {
                                                    if (string.IsNullOrEmpty(labelfieldid))
                                                    {
                                                        // A date X is written as text to the minute; seconds
                                                        // do not appear in the label.
                                                        data.Add(new object[] { ((DateTime)item[0]).ToString("yyyy-MM-dd HH:mm"), (double)item[1] });
                                                    }
                                                    else
                                                    {
                                                        data.Add(new object[] { ((DateTime)item[0]).ToString("yyyy-MM-dd HH:mm"), (double)item[1], item.Length > 2 ? (string)item[2] : string.Empty });
                                                    }
                                                }
                                            }
                                            break;
                                        case "sum":
                                            // Produces one row per distinct X. Count() and
                                            // ElementAt run the Distinct query over records again
                                            // on each pass.
                                            for (int i = 0; i < distinctPeriods.Count(); i++)
                                            {
                                                // period is the boxed X, a double or a DateTime
                                                // depending on XAxisType.
                                                object period = distinctPeriods.ElementAt(i);
                                                // Example: records (2, 3) and (2, 5) share X 2, so
                                                // sd holds both and their sum is 8.
                                                var sd = records.Where(c => c.ElementAt(0).Equals(period));
                                                pvalue = sd.Select(c => (double)c.ElementAt(1)).Sum();
                                                string label = string.Empty;
                                                if (!string.IsNullOrEmpty(labelfieldid))
                                                {
                                                    try
                                                    {
                                                        // Takes the label of the first record with this X.
                                                        // If that record has no third element, ElementAt
                                                        // throws and the empty catch leaves the label empty.
                                                        label = records.Where(c => c.ElementAt(0).Equals(period)).Select(c => c.ElementAt(2)).FirstOrDefault().ToString();
                                                    }
                                                    catch { }
                                                }
                                                // The Pie filter runs after the label lookup, so a
                                                // skipped period still costs the lookup but adds no
                                                // row.
                                                if (func == "Pie" && pvalue <= 0) continue;
                                                // Casting period back to double below works because
                                                // records were parsed as numbers under this same
                                                // XAxisType test.
                                                if (XAxisType != "datetime")
                                                {
                                                    if (string.IsNullOrEmpty(labelfieldid))
                                                    {
                                                        data.Add(new object[] { (double)period, pvalue });
                                                    }
                                                    else
                                                    {
                                                        data.Add(new object[] { (double)period, pvalue, label });
                                                    }
                                                }
                                                else
                                                {
                                                    if (string.IsNullOrEmpty(labelfieldid))
                                                    {
                                                        // Date periods are written to the minute, so two
                                                        // periods that differ only in seconds give two rows
                                                        // with the same label.
                                                        data.Add(new object[] { ((DateTime)period).ToString("yyyy-MM-dd HH:mm"), pvalue });
                                                    }
                                                    else { data.Add(new object[] { ((DateTime)period).ToString("yyyy-MM-dd HH:mm"), pvalue, label }); }
                                                }
                                            }
                                            break;
                                        case "average":
                                            for (int i = 0; i < distinctPeriods.Count(); i++)
                                            {
                                                object period = distinctPeriods.ElementAt(i);
                                                // Averages the Y values that share this X, so the
                                                // pair (2, 3) and (2, 5) gives 4. The set is never
                                                // empty, because each period came from records.
                                                pvalue = records.Where(c => c.ElementAt(0).Equals(period)).Select(c => (double)c.ElementAt(1)).Average();
                                                string label = string.Empty;
                                                if (!string.IsNullOrEmpty(labelfieldid))
                                                {
                                                    try
                                                    {
                                                        label = records.Where(c => c.ElementAt(0).Equals(period)).Select(c => c.ElementAt(2)).FirstOrDefault().ToString();
                                                    }
                                                    catch { }
                                                }
                                                if (func == "Pie" && pvalue <= 0) continue;
                                                if (XAxisType != "datetime")
                                                {
                                                    if (string.IsNullOrEmpty(labelfieldid))
                                                    {
                                                        data.Add(new object[] { (double)period, pvalue });
                                                    }
                                                    else
                                                    {
                                                        data.Add(new object[] { (double)period, pvalue, label });
                                                    }
                                                }
                                                else
                                                {
                                                    if (string.IsNullOrEmpty(labelfieldid))
                                                    {
                                                        data.Add(new object[] { ((DateTime)period).ToString("yyyy-MM-dd HH:mm"), pvalue });
                                                    }
                                                    else
                                                    {
                                                        data.Add(new object[] { ((DateTime)period).ToString("yyyy-MM-dd HH:mm"), pvalue, label });
                                                    }
                                                }
                                            }
                                            break;
                                        case "amount":
                                            for (int i = 0; i < distinctPeriods.Count(); i++)
                                            {
                                                object period = distinctPeriods.ElementAt(i);
                                                // Counts the records with this X regardless of Y, so
                                                // the pair above gives 2.
                                                pvalue = records.Where(c => c.ElementAt(0).Equals(period)).Select(c => (double)c.ElementAt(1)).Count();
                                                string label = string.Empty;
                                                if (!string.IsNullOrEmpty(labelfieldid))
                                                {
                                                    try
                                                    {
                                                        label = records.Where(c => c.ElementAt(0).Equals(period)).Select(c => c.ElementAt(2)).FirstOrDefault().ToString();
                                                    }
                                                    catch { }
                                                }
                                                if (func == "Pie" && pvalue <= 0) continue;
                                                if (XAxisType != "datetime")
                                                {
                                                    if (string.IsNullOrEmpty(labelfieldid))
                                                    {
                                                        data.Add(new object[] { (double)period, pvalue });
                                                    }
                                                    else
                                                    {
                                                        data.Add(new object[] { (double)period, pvalue, label });
                                                    }
                                                }
                                                else
                                                {
                                                    if (string.IsNullOrEmpty(labelfieldid))
                                                    {
                                                        data.Add(new object[] { ((DateTime)period).ToString("yyyy-MM-dd HH:mm"), pvalue });
                                                    }
                                                    else
                                                    {
                                                        data.Add(new object[] { ((DateTime)period).ToString("yyyy-MM-dd HH:mm"), pvalue, label });
                                                    }
                                                }
                                            }
                                            break;
                                        case "percent":
                                            for (int i = 0; i < distinctPeriods.Count(); i++)
                                            {
                                                object period = distinctPeriods.ElementAt(i);
                                                // Gives the share of all records that have this X,
                                                // as a percentage: 2 of 8 records give 25.
                                                pvalue = (double)records.Where(c => c.ElementAt(0).Equals(period)).Select(c => (double)c.ElementAt(1)).Count() / records.Count * 100;
                                                string label = string.Empty;
                                                if (!string.IsNullOrEmpty(labelfieldid))
                                                {
                                                    try
                                                    {
                                                        label = records.Where(c => c.ElementAt(0).Equals(period)).Select(c => c.ElementAt(2)).FirstOrDefault().ToString();
                                                    }
                                                    catch { }
                                                }
                                                if (func == "Pie" && pvalue <= 0) continue;
                                                if (XAxisType != "datetime")
                                                {
                                                    if (string.IsNullOrEmpty(labelfieldid))
                                                    {
                                                        data.Add(new object[] { (double)period, pvalue });
                                                    }
                                                    else
                                                    {
                                                        data.Add(new object[] { (double)period, pvalue, label });
                                                    }
                                                }
                                                else
                                                {
                                                    if (string.IsNullOrEmpty(labelfieldid))
                                                    {
                                                        data.Add(new object[] { ((DateTime)period).ToString("yyyy-MM-dd HH:mm"), pvalue });
                                                    }
                                                    else
                                                    {
                                                        data.Add(new object[] { ((DateTime)period).ToString("yyyy-MM-dd HH:mm"), pvalue, label });
                                                    }
                                                }
                                            }
                                            break;
                                        // An unrecognised grouping adds nothing, so an empty but
                                        // non-null list is returned.
                                        default:
                                            break;
                                    }
                                }
                            }
                            #endregion
                        }
                    }
                    catch (Exception e)
                    {
                        // The full exception text goes to the logger and is not rethrown. The
                        // caller sees data as it stood, which is null if the failure came before
                        // the output list was created.
                        TraceLogger.LogWebPartError(e.ToString());
                    }
                }
            }
            // Returns null or a list, following the cases described on the method.
            return data;
        }
    }
}
