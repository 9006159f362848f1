/*
 * Turns the items of a SharePoint list, picked through a data source setting, into chart points,
 * each an object array of x value, y value and an optional label. BuildChartSeries finds the
 * setting by ID and reads the web, list, view, axis and grouping parameters from its string
 * dictionary. It opens the list, or one of its views, under the current site and collects one raw
 * point per readable item, or one per user when the x field is a user field. It then passes those
 * points through, aggregates them per distinct x value, or, for date axes with a date unit, per
 * truncated date bucket, using sum, average, count or percentage of count. TryGetNumericValue
 * turns a field value into a double according to the field type, and hands calculated values to
 * TryParseLookupValue, which parses the number after the ';#' separator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Globalization;

using Microsoft.SharePoint;

namespace Prirador.SharePoint.Chart
{
    /// <summary>
    /// Static helper with no fields; each call works only on its arguments and on
    /// SPContext.Current, so calls do not depend on each other or on call order.
    /// </summary>
    static class ChartSeriesBuilder
    {
        /// <summary>
        /// Returns null when the setting, its type, its required IDs or the list cannot be
        /// resolved, and an empty list when the list opens but yields no plottable point or the
        /// user may not read it. Each returned row is an object array: x (double, int, string or
        /// formatted date text), then a double y, then, when a label field is configured, a label
        /// string. When chartType is "Pie", rows whose y is zero or less are left out.
        /// </summary>
        internal static List<object[]> BuildChartSeries(DataSourceConfig config, Guid dataSourceId, string chartType)
        {
            // Stays null through every early exit; it is only replaced by a list once the target
            // list has actually been found.
            List<object[]> result = null;
            if (config != null)
            {
                // An empty ID can never match a configured source, so the search is skipped and
                // null is returned.
                if (dataSourceId != Guid.Empty)
                {
                    DataSourceSetting setting = null;
                    // The loop has no break, so if several settings share the same ID, the last
                    // one in the collection is the one used.
                    foreach (DataSourceSetting dataSource in config.DataSources)
                    {
                        if (dataSource.ID == dataSourceId)
                        {
                            setting = dataSource;

                        }
                    }
                    // Only SharePoint list sources are handled, compared by the enum member's name
                    // as a string; a setting of any other type, or no match at all, leaves the
                    // result null.
                    if (setting != null && setting.DataSourceType == DataSourceType.SharePointList.ToString())
                    {
                        // Each ID parameter is optional in the dictionary and defaults to
                        // Guid.Empty. A present value that is not a valid GUID makes new Guid
                        // throw, and nothing in this method catches that, so the exception reaches
                        // the caller.
                        Guid listId = Guid.Empty;
                        if (setting.DataSourceParams.ContainsKey("ListId"))
                        {
                            listId = new Guid(setting.DataSourceParams["ListId"]);
                        }
                        Guid webId = Guid.Empty;
                        if (setting.DataSourceParams.ContainsKey("WebId"))
                        {
                            webId = new Guid(setting.DataSourceParams["WebId"]);
                        }
                        Guid xFieldId = Guid.Empty;
                        if (setting.DataSourceParams.ContainsKey("XAxisFieldId"))
                        {
                            xFieldId = new Guid(setting.DataSourceParams["XAxisFieldId"]);
                        }
                        // The label field is optional. When it stays Guid.Empty, every point has
                        // two elements; otherwise points carry a third label element, and the
                        // output branches below pick their row shape from this same test.
                        Guid labelFieldId = Guid.Empty;
                        if (setting.DataSourceParams.ContainsKey("XAxisLabelsField"))
                        {
                            // The text "0" marks "no label field" and leaves labelFieldId empty
                            // instead of being parsed as a GUID.
                            if (setting.DataSourceParams["XAxisLabelsField"] != "0")
                            {
                                labelFieldId = new Guid(setting.DataSourceParams["XAxisLabelsField"]);
                            }
                        }
                        Guid yFieldId = Guid.Empty;
                        if (setting.DataSourceParams.ContainsKey("YAxisFieldId"))
                        {
                            yFieldId = new Guid(setting.DataSourceParams["YAxisFieldId"]);
                        }
                        // The values acted on below are "none", "sum", "average", "amount" and
                        // "percent"; any other text passes the checks but matches no case, so the
                        // result comes back as an empty list.
                        string grouping = "none";
                        if (setting.DataSourceParams.ContainsKey("YAxisGrouping"))
                        {
                            grouping = setting.DataSourceParams["YAxisGrouping"];
                        }
                        // The units handled below are "year", "month", "day", "hour" and "minute";
                        // any other unit with a date axis leaves the bucket list null and the
                        // result empty.
                        string dateUnit = "none";
                        if (setting.DataSourceParams.ContainsKey("XAxisDateAggregationUnit"))
                        {
                            dateUnit = setting.DataSourceParams["XAxisDateAggregationUnit"];
                        }
                        // Date buckets need an aggregation to fold their points into one value, so
                        // with grouping "none" the unit is dropped and raw points are emitted.
                        // This also guarantees that the bucket branch further down is only entered
                        // with a grouping other than "none".
                        if (dateUnit != "none" && grouping == "none")
                        {
                            dateUnit = "none";
                        }
                        // Three paths follow: "number", "datetime", and a third taken for any
                        // other value, including the empty default; the third collects points the
                        // same way as "number" but formats its output like a category axis.
                        string xAxisType = "";
                        if (setting.DataSourceParams.ContainsKey("XAxisType"))
                        {
                            xAxisType = setting.DataSourceParams["XAxisType"];
                        }
                        // The web, list, x field and y field are all required; if any one is
                        // missing, the list is never opened and null is returned.
                        if (listId != Guid.Empty && webId != Guid.Empty && xFieldId != Guid.Empty && yFieldId != Guid.Empty)
                        {
                            // A fresh SPSite is built from the current request's site ID and the
                            // web is opened by ID inside it, and both are disposed by the using
                            // blocks when collection ends. This requires a SharePoint request
                            // context, since SPContext.Current is read here and again in the date
                            // parsing below.
                            using (SPSite site = new SPSite(SPContext.Current.Site.ID))
                            {
                                using (SPWeb web = site.OpenWeb(webId))
                                {
                                    SPList list = null;
                                    try
                                    {
                                        // The list indexer throws when no list has this ID; the
                                        // exception is swallowed so list stays null and the method
                                        // returns null rather than an error.
                                        list = web.Lists[listId];
                                    }
                                    catch { }
                                    if (list != null)
                                    {
                                        // From here on the caller always receives a list, even if
                                        // it ends up empty because of permissions, missing values
                                        // or parse failures.
                                        result = new List<object[]>();
                                        // Without a usable view, every item of the list is read.
                                        SPListItemCollection items = list.Items;
                                        if (setting.DataSourceParams.ContainsKey("ListViewId"))
                                        {
                                            if (setting.DataSourceParams["ListViewId"] != "0")
                                            {
                                                // A configured view narrows and orders the items
                                                // through its own query. RowLimit is raised to the
                                                // maximum so the view's paging size does not cut the
                                                // chart data short. Any failure, such as a malformed
                                                // view ID or a view that no longer exists, is
                                                // swallowed and the full item collection is kept.
                                                try
                                                {
                                                    SPView view = list.Views[new Guid(setting.DataSourceParams["ListViewId"])];
                                                    SPQuery query = new SPQuery(view);
                                                    query.RowLimit = uint.MaxValue;
                                                    items = list.GetItems(query);
                                                }
                                                catch { }
                                            }
                                        }
                                        // Without read rights on the list, no item is examined and
                                        // the result stays an empty list.
                                        if (list.DoesUserHavePermissions(SPBasePermissions.ViewListItems))
                                        {
                                            // Holds the raw points before any grouping: [x, y] or
                                            // [x, y, label]. The x type depends on the path:
                                            // double for numbers and, in most cases, user IDs, int
                                            // for user IDs on the labelled category path, and
                                            // DateTime on the date path.
                                            List<object[]> endY = new List<object[]>();

                                            SPListItem item;
                                            for (int itemIndex = 0; itemIndex < items.Count; itemIndex++)
                                            {
                                                item = items[itemIndex];

                                                // Items can carry their own permissions, so each one
                                                // is checked again and unreadable items are skipped
                                                // without error.
                                                if (item.DoesUserHavePermissions(SPBasePermissions.ViewListItems))
                                                {
                                                    // Any exception while reading one item is swallowed
                                                    // and ends the work for that item only. Points
                                                    // already added for it, such as earlier users of a
                                                    // multi-user field, stay in endY.
                                                    try
                                                    {
                                                        // Items with an empty x or y are dropped here. This
                                                        // check also protects the Number branch of
                                                        // TryGetNumericValue, which calls ToString on the
                                                        // raw value without its own null check.
                                                        if (item[xFieldId] == null || item[yFieldId] == null)
                                                        {
                                                            continue;
                                                        }
                                                        if (xAxisType == "number")
                                                        {
                                                            // Without a label field, points keep the two-element
                                                            // [x, y] shape.
                                                            if (labelFieldId == Guid.Empty)
                                                            {
                                                                // For a user field the x value is the user's numeric
                                                                // ID, so people are plotted by ID rather than by
                                                                // name.
                                                                if (list.Fields[xFieldId].Type == SPFieldType.User)
                                                                {
                                                                    object rawValue = item[xFieldId];
                                                                    if (rawValue != null)
                                                                    {
                                                                        // A single-user value and a multi-user collection
                                                                        // are told apart by the raw value's runtime type;
                                                                        // both are rebuilt from their text form against the
                                                                        // opened web.
                                                                        if (rawValue is SPFieldUserValue)
                                                                        {
                                                                            SPFieldUserValue userValue = new SPFieldUserValue(web, rawValue.ToString());
                                                                            bool hasY = false;
                                                                            double yValue = 0;
                                                                            hasY = TryGetNumericValue(yFieldId, list, item, out yValue);
                                                                            if (hasY)
                                                                            {
                                                                                // The ID is stored as a double so the later (double)
                                                                                // casts on number-axis points succeed for user rows
                                                                                // as well.
                                                                                endY.Add(new object[] { (double)userValue.User.ID, yValue });
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            // Each user in the collection gets its own point
                                                                            // with the item's y value. For example, an item with
                                                                            // three users and y = 5 adds three points, (id1, 5),
                                                                            // (id2, 5) and (id3, 5), so the item counts three
                                                                            // times in later sums and counts.
                                                                            SPFieldUserValueCollection userValues = new SPFieldUserValueCollection(web, rawValue.ToString());
                                                                            foreach (SPFieldUserValue userValue in userValues)
                                                                            {
                                                                                bool hasY = false;
                                                                                double yValue = 0;
                                                                                hasY = TryGetNumericValue(yFieldId, list, item, out yValue);
                                                                                if (hasY)
                                                                                {
                                                                                    endY.Add(new object[] { (double)userValue.User.ID, yValue });
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    // Both axes go through TryGetNumericValue, and a
                                                                    // point is kept only when both parse. For example, a
                                                                    // Number x of 12 and a Currency y of 3.5 add [12.0,
                                                                    // 3.5], while an x text of "abc" drops the item.
                                                                    bool hasX = false;
                                                                    double xValue = 0;
                                                                    bool hasY = false;
                                                                    double yValue = 0;
                                                                    hasX = TryGetNumericValue(xFieldId, list, item, out xValue);
                                                                    hasY = TryGetNumericValue(yFieldId, list, item, out yValue);
                                                                    if (hasX)
                                                                    {
                                                                        if (hasY)
                                                                        {
                                                                            endY.Add(new object[] { xValue, yValue });
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                            else
                                                            {
                                                                // Same collection as the unlabelled case, but each
                                                                // point also carries a label as its third element.
                                                                if (list.Fields[xFieldId].Type == SPFieldType.User)
                                                                {
                                                                    object rawValue = item[xFieldId];
                                                                    if (rawValue != null)
                                                                    {
                                                                        if (rawValue is SPFieldUserValue)
                                                                        {
                                                                            SPFieldUserValue userValue = new SPFieldUserValue(web, rawValue.ToString());
                                                                            bool hasY = false;
                                                                            double yValue = 0;
                                                                            hasY = TryGetNumericValue(yFieldId, list, item, out yValue);
                                                                            if (hasY)
                                                                            {
                                                                                // When the label field is the x user field itself,
                                                                                // the label is the user's name; otherwise it is the
                                                                                // display text of the label field for this item, so
                                                                                // every user of one item shares the same label.
                                                                                endY.Add(new object[] { (double)userValue.User.ID, yValue, (xFieldId == labelFieldId) ? userValue.User.Name : item.Fields[labelFieldId].GetFieldValueAsText(item[labelFieldId]) });
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            SPFieldUserValueCollection userValues = new SPFieldUserValueCollection(web, rawValue.ToString());
                                                                            foreach (SPFieldUserValue userValue in userValues)
                                                                            {
                                                                                bool hasY = false;
                                                                                double yValue = 0;
                                                                                hasY = TryGetNumericValue(yFieldId, list, item, out yValue);
                                                                                if (hasY)
                                                                                {
                                                                                    endY.Add(new object[] { (double)userValue.User.ID, yValue, (xFieldId == labelFieldId) ? userValue.User.Name : item.Fields[labelFieldId].GetFieldValueAsText(item[labelFieldId]) });
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    bool hasX = false;
                                                                    double xValue = 0;
                                                                    bool hasY = false;
                                                                    double yValue = 0;
                                                                    hasX = TryGetNumericValue(xFieldId, list, item, out xValue);
                                                                    hasY = TryGetNumericValue(yFieldId, list, item, out yValue);
                                                                    if (hasX)
                                                                    {
                                                                        if (hasY)
                                                                        {
                                                                            // The label is the display text of the label field,
                                                                            // so numbers, dates and lookups appear as SharePoint
                                                                            // renders them rather than as raw stored values.
                                                                            endY.Add(new object[] { xValue, yValue, item.Fields[labelFieldId].GetFieldValueAsText(item[labelFieldId]) });
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                        else if (xAxisType == "datetime")
                                                        {
                                                            // The date path never adds a label, so its points
                                                            // always have exactly two elements, whatever
                                                            // labelFieldId holds.
                                                            string dateText = string.Empty;
                                                            // A raw value whose text is empty is treated like a
                                                            // missing one and the item is skipped.
                                                            if (item[xFieldId] != null && !string.IsNullOrEmpty(item[xFieldId].ToString()))
                                                            {
                                                                // The display text is kept as parse input for values
                                                                // that are not already DateTime objects.
                                                                dateText = item.Fields[xFieldId].GetFieldValueAsText(item[xFieldId]);
                                                            }
                                                            else
                                                            {
                                                                continue;
                                                            }
                                                            try
                                                            {
                                                                bool hasY = false;
                                                                double yValue = 0;
                                                                hasY = TryGetNumericValue(yFieldId, list, item, out yValue);
                                                                if (hasY)
                                                                {
                                                                    // A raw DateTime is boxed as DateTime, which passes
                                                                    // the nullable type test, so it is stored without
                                                                    // any parsing. Otherwise the display text, or the
                                                                    // raw text when that is empty, is parsed with the
                                                                    // thread's current culture.
                                                                    if (item[xFieldId] is DateTime?)
                                                                    {
                                                                        endY.Add(new object[] { item[xFieldId] as DateTime?, yValue });
                                                                    }
                                                                    else
                                                                    {
                                                                        endY.Add(new object[] { DateTime.Parse(!string.IsNullOrEmpty(dateText) ? dateText : item[xFieldId].ToString()), yValue });
                                                                    }
                                                                }
                                                            }
                                                            catch
                                                            {
                                                                // First fallback: the same text is parsed with the
                                                                // web's regional settings, built from its locale ID,
                                                                // for text that follows the site's format rather
                                                                // than the thread's.
                                                                try
                                                                {
                                                                    bool hasY = false;
                                                                    double yValue = 0;
                                                                    hasY = TryGetNumericValue(yFieldId, list, item, out yValue);
                                                                    if (hasY)
                                                                    {
                                                                        endY.Add(new object[] { DateTime.Parse(!string.IsNullOrEmpty(dateText) ? dateText : item[xFieldId].ToString(), new CultureInfo(SPContext.Current.Web.Locale.LCID)), yValue });
                                                                    }
                                                                }
                                                                catch
                                                                {
                                                                    // Last fallback, parsing with the invariant culture.
                                                                    // If this parse throws too, the exception reaches
                                                                    // the per-item catch and the item is dropped.
                                                                    bool hasY = false;
                                                                    double yValue = 0;
                                                                    hasY = TryGetNumericValue(yFieldId, list, item, out yValue);
                                                                    if (hasY)
                                                                    {
                                                                        endY.Add(new object[] { DateTime.Parse(!string.IsNullOrEmpty(dateText) ? dateText : item[xFieldId].ToString(), CultureInfo.InvariantCulture), yValue });
                                                                    }
                                                                }
                                                            }

                                                        }
                                                        else
                                                        {
                                                            // Any axis type other than "number" and "datetime"
                                                            // lands here. Collection follows the number path,
                                                            // except that the labelled user points below store
                                                            // an int ID; the output code then formats these
                                                            // points as category values.
                                                            if (labelFieldId == Guid.Empty)
                                                            {
                                                                if (list.Fields[xFieldId].Type == SPFieldType.User)
                                                                {
                                                                    object rawValue = item[xFieldId];
                                                                    if (rawValue != null)
                                                                    {
                                                                        if (rawValue is SPFieldUserValue)
                                                                        {
                                                                            SPFieldUserValue userValue = new SPFieldUserValue(web, rawValue.ToString());
                                                                            bool hasY = false;
                                                                            double yValue = 0;
                                                                            hasY = TryGetNumericValue(yFieldId, list, item, out yValue);
                                                                            if (hasY)
                                                                            {
                                                                                // In this unlabelled case the ID is stored as a
                                                                                // double, just as on the number path.
                                                                                endY.Add(new object[] { (double)userValue.User.ID, yValue });
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            SPFieldUserValueCollection userValues = new SPFieldUserValueCollection(web, rawValue.ToString());
                                                                            foreach (SPFieldUserValue userValue in userValues)
                                                                            {
                                                                                bool hasY = false;
                                                                                double yValue = 0;
                                                                                hasY = TryGetNumericValue(yFieldId, list, item, out yValue);
                                                                                if (hasY)
                                                                                {
                                                                                    endY.Add(new object[] { (double)userValue.User.ID, yValue });
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    bool hasX = false;
                                                                    double xValue = 0;
                                                                    bool hasY = false;
                                                                    double yValue = 0;
                                                                    hasX = TryGetNumericValue(xFieldId, list, item, out xValue);
                                                                    hasY = TryGetNumericValue(yFieldId, list, item, out yValue);
                                                                    if (hasX)
                                                                    {
                                                                        if (hasY)
                                                                        {
                                                                            endY.Add(new object[] { xValue, yValue });
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                            else
                                                            {
                                                                if (list.Fields[xFieldId].Type == SPFieldType.User)
                                                                {
                                                                    object rawValue = item[xFieldId];
                                                                    if (rawValue != null)
                                                                    {
                                                                        if (rawValue is SPFieldUserValue)
                                                                        {
                                                                            SPFieldUserValue userValue = new SPFieldUserValue(web, rawValue.ToString());
                                                                            bool hasY = false;
                                                                            double yValue = 0;
                                                                            hasY = TryGetNumericValue(yFieldId, list, item, out yValue);
                                                                            if (hasY)
                                                                            {
                                                                                // Here the ID is stored as an int rather than a
                                                                                // double. The output branches for non-number axes
                                                                                // pass x through without a cast, so these points
                                                                                // reach the chart with an int x.
                                                                                endY.Add(new object[] { userValue.User.ID, yValue, (xFieldId == labelFieldId) ? userValue.User.Name : item.Fields[labelFieldId].GetFieldValueAsText(item[labelFieldId]) });
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            SPFieldUserValueCollection userValues = new SPFieldUserValueCollection(web, rawValue.ToString());
                                                                            foreach (SPFieldUserValue userValue in userValues)
                                                                            {
                                                                                bool hasY = false;
                                                                                double yValue = 0;
                                                                                hasY = TryGetNumericValue(yFieldId, list, item, out yValue);
                                                                                if (hasY)
                                                                                {
                                                                                    endY.Add(new object[] { userValue.User.ID, yValue, (xFieldId == labelFieldId) ? userValue.User.Name : item.Fields[labelFieldId].GetFieldValueAsText(item[labelFieldId]) });
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    bool hasX = false;
                                                                    double xValue = 0;
                                                                    bool hasY = false;
                                                                    double yValue = 0;
                                                                    hasX = TryGetNumericValue(xFieldId, list, item, out xValue);
                                                                    hasY = TryGetNumericValue(yFieldId, list, item, out yValue);
                                                                    if (hasX)
                                                                    {
                                                                        if (hasY)
                                                                        {
                                                                            // Non-user x values on this path are numbers parsed
                                                                            // by TryGetNumericValue, so category charts built
                                                                            // from number fields still get doubles as x.
                                                                            endY.Add(new object[] { xValue, yValue, item.Fields[labelFieldId].GetFieldValueAsText(item[labelFieldId]) });
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                    catch { }
                                                }
                                            }
                                            // Distinct compares with object.Equals, so boxed
                                            // values match by value (2.0 with 2.0, equal DateTimes
                                            // with each other), but an int 2 never matches a
                                            // double 2.0. The sequence is lazy, so every Count()
                                            // and ElementAt() below runs the projection and
                                            // Distinct again over endY.
                                            IEnumerable<object> distinctValues = endY.Select(row => row.ElementAt(0)).Distinct();
                                            // With no collected points, the result stays an empty
                                            // list.
                                            if (distinctValues != null && distinctValues.Count() > 0)
                                            {
                                                List<DateTime> uniqueValues = null;
                                                // Holds the aggregate of the bucket or x value
                                                // currently being written; each loop pass below
                                                // overwrites it before use.
                                                double endY1 = 0;

                                                // Date bucketing only happens when both a date unit
                                                // and a date axis are set; because the unit was
                                                // cleared for grouping "none", this branch always
                                                // has a real aggregation. A unit on any other axis
                                                // type is ignored and the else branch groups by
                                                // exact x.
                                                if (dateUnit != "none" && xAxisType == "datetime")
                                                {
                                                    // Output format for each bucket's x label. In a
                                                    // custom date format the digits are copied
                                                    // literally, so a year bucket for 2023 prints as
                                                    // "2023-01-01 00:00", and the month format prints
                                                    // March 2023 as "2023-03-01 00:00".
                                                    string endY2 = "yyyy-01-01 00:00";
                                                    switch (dateUnit)
                                                    {
                                                        case "year":
                                                            // Each date is cut down to the start of its unit,
                                                            // and duplicates are removed to give one bucket per
                                                            // unit. The casts work because points on the date
                                                            // path hold boxed DateTime values. For example,
                                                            // 2023-03-05 and 2023-07-19 both become 2023-01-01
                                                            // 00:00, giving one year bucket.
                                                            uniqueValues = endY.Select(row => new DateTime(((DateTime)row.ElementAt(0)).Year, 1, 1, 0, 0, 0)).Distinct().ToList();
                                                            endY2 = "yyyy-01-01 00:00";
                                                            break;
                                                        case "month":
                                                            // Month buckets keep year and month only: 2023-03-20
                                                            // 08:45 becomes 2023-03-01 00:00, and 2024-03-02
                                                            // forms a separate bucket.
                                                            uniqueValues = endY.Select(row => new DateTime(((DateTime)row.ElementAt(0)).Year, ((DateTime)row.ElementAt(0)).Month, 1, 0, 0, 0)).Distinct().ToList();
                                                            endY2 = "yyyy-MM-01 00:00";
                                                            break;
                                                        case "day":
                                                            // Day buckets drop the time of day: 2023-03-20 08:45
                                                            // and 2023-03-20 17:10 fall into 2023-03-20 00:00.
                                                            uniqueValues = endY.Select(row => new DateTime(((DateTime)row.ElementAt(0)).Year, ((DateTime)row.ElementAt(0)).Month, ((DateTime)row.ElementAt(0)).Day, 0, 0, 0)).Distinct().ToList();
                                                            endY2 = "yyyy-MM-dd 00:00";
                                                            break;
                                                        case "hour":
                                                            // Hour buckets drop minutes and seconds: 08:45 and
                                                            // 08:05 on the same day share the 08:00 bucket.
                                                            uniqueValues = endY.Select(row => new DateTime(((DateTime)row.ElementAt(0)).Year, ((DateTime)row.ElementAt(0)).Month, ((DateTime)row.ElementAt(0)).Day, ((DateTime)row.ElementAt(0)).Hour, 0, 0)).Distinct().ToList();
                                                            endY2 = "yyyy-MM-dd HH:00";
                                                            break;
                                                        case "minute":
                                                            // Minute buckets drop only the seconds, so the
                                                            // printed label "yyyy-MM-dd HH:mm" shows the full
                                                            // bucket start.
                                                            uniqueValues = endY.Select(row => new DateTime(((DateTime)row.ElementAt(0)).Year, ((DateTime)row.ElementAt(0)).Month, ((DateTime)row.ElementAt(0)).Day, ((DateTime)row.ElementAt(0)).Hour, ((DateTime)row.ElementAt(0)).Minute, 0)).Distinct().ToList();
                                                            endY2 = "yyyy-MM-dd HH:mm";
                                                            break;
                                                    }
                                                    // Stays null for an unknown unit, and then no points
                                                    // are written.
                                                    if (uniqueValues != null && uniqueValues.Count > 0)
                                                    {
                                                        // The buckets are written in the order Distinct
                                                        // yields them; nothing sorts them by date here.
                                                        switch (grouping)
                                                        {
                                                            // Each bucket's y values are added up. For example,
                                                            // with month buckets and points (2023-03-05, 4),
                                                            // (2023-03-20, 6) and (2023-04-01, 5), the rows
                                                            // become ["2023-03-01 00:00", 10] and ["2023-04-01
                                                            // 00:00", 5].
                                                            case "sum":
                                                                for (int valueIndex = 0; valueIndex < uniqueValues.Count(); valueIndex++)
                                                                {
                                                                    switch (dateUnit)
                                                                    {
                                                                        case "year":
                                                                            // Points are matched to the bucket by comparing date
                                                                            // parts down to the unit, which gives the same
                                                                            // grouping as the truncation that built the bucket.
                                                                            endY1 = endY.Where(dataset => ((DateTime)dataset.ElementAt(0)).Year == uniqueValues.ElementAt(valueIndex).Year).Select(dataset => (double)dataset.ElementAt(1)).Sum();
                                                                            break;
                                                                        case "month":
                                                                            endY1 = endY.Where(dataset => ((DateTime)dataset.ElementAt(0)).Year == uniqueValues.ElementAt(valueIndex).Year && ((DateTime)dataset.ElementAt(0)).Month == uniqueValues.ElementAt(valueIndex).Month).Select(dataset => (double)dataset.ElementAt(1)).Sum();
                                                                            break;
                                                                        case "day":
                                                                            endY1 = endY.Where(dataset => ((DateTime)dataset.ElementAt(0)).Year == uniqueValues.ElementAt(valueIndex).Year && ((DateTime)dataset.ElementAt(0)).Month == uniqueValues.ElementAt(valueIndex).Month && ((DateTime)dataset.ElementAt(0)).Day == uniqueValues.ElementAt(valueIndex).Day).Select(dataset => (double)dataset.ElementAt(1)).Sum();
                                                                            break;
                                                                        case "hour":
                                                                            endY1 = endY.Where(dataset => ((DateTime)dataset.ElementAt(0)).Year == uniqueValues.ElementAt(valueIndex).Year && ((DateTime)dataset.ElementAt(0)).Month == uniqueValues.ElementAt(valueIndex).Month && ((DateTime)dataset.ElementAt(0)).Day == uniqueValues.ElementAt(valueIndex).Day && ((DateTime)dataset.ElementAt(0)).Hour == uniqueValues.ElementAt(valueIndex).Hour).Select(dataset => (double)dataset.ElementAt(1)).Sum();
                                                                            break;
                                                                        case "minute":
                                                                            endY1 = endY.Where(dataset => ((DateTime)dataset.ElementAt(0)).Year == uniqueValues.ElementAt(valueIndex).Year && ((DateTime)dataset.ElementAt(0)).Month == uniqueValues.ElementAt(valueIndex).Month && ((DateTime)dataset.ElementAt(0)).Day == uniqueValues.ElementAt(valueIndex).Day && ((DateTime)dataset.ElementAt(0)).Hour == uniqueValues.ElementAt(valueIndex).Hour && ((DateTime)dataset.ElementAt(0)).Minute == uniqueValues.ElementAt(valueIndex).Minute).Select(dataset => (double)dataset.ElementAt(1)).Sum();
                                                                            break;
                                                                    }
                                                                    // For Pie charts, buckets with a total of zero or
                                                                    // less are left out; other chart types keep every
                                                                    // bucket, including negative ones.
                                                                    if (chartType != "Pie" || endY1 > 0)
                                                                    {
                                                                        result.Add(new object[] { uniqueValues.ElementAt(valueIndex).ToString(endY2), endY1 });
                                                                    }
                                                                }
                                                                break;
                                                            // Each bucket's y values are averaged. A bucket
                                                            // always holds at least one point, since the buckets
                                                            // were made from endY, so Average never runs on an
                                                            // empty sequence. For example, y values 4 and 6 in
                                                            // March give 5.
                                                            case "average":
                                                                for (int valueIndex = 0; valueIndex < uniqueValues.Count(); valueIndex++)
                                                                {
                                                                    switch (dateUnit)
                                                                    {
                                                                        case "year":
                                                                            endY1 = endY.Where(dataset => ((DateTime)dataset.ElementAt(0)).Year == uniqueValues.ElementAt(valueIndex).Year).Select(dataset => (double)dataset.ElementAt(1)).Average();
                                                                            break;
                                                                        case "month":
                                                                            endY1 = endY.Where(dataset => ((DateTime)dataset.ElementAt(0)).Year == uniqueValues.ElementAt(valueIndex).Year && ((DateTime)dataset.ElementAt(0)).Month == uniqueValues.ElementAt(valueIndex).Month).Select(dataset => (double)dataset.ElementAt(1)).Average();
                                                                            break;
                                                                        case "day":
                                                                            endY1 = endY.Where(dataset => ((DateTime)dataset.ElementAt(0)).Year == uniqueValues.ElementAt(valueIndex).Year && ((DateTime)dataset.ElementAt(0)).Month == uniqueValues.ElementAt(valueIndex).Month && ((DateTime)dataset.ElementAt(0)).Day == uniqueValues.ElementAt(valueIndex).Day).Select(dataset => (double)dataset.ElementAt(1)).Average();
                                                                            break;
                                                                        case "hour":
                                                                            endY1 = endY.Where(dataset => ((DateTime)dataset.ElementAt(0)).Year == uniqueValues.ElementAt(valueIndex).Year && ((DateTime)dataset.ElementAt(0)).Month == uniqueValues.ElementAt(valueIndex).Month && ((DateTime)dataset.ElementAt(0)).Day == uniqueValues.ElementAt(valueIndex).Day && ((DateTime)dataset.ElementAt(0)).Hour == uniqueValues.ElementAt(valueIndex).Hour).Select(dataset => (double)dataset.ElementAt(1)).Average();
                                                                            break;
                                                                        case "minute":
                                                                            endY1 = endY.Where(dataset => ((DateTime)dataset.ElementAt(0)).Year == uniqueValues.ElementAt(valueIndex).Year && ((DateTime)dataset.ElementAt(0)).Month == uniqueValues.ElementAt(valueIndex).Month && ((DateTime)dataset.ElementAt(0)).Day == uniqueValues.ElementAt(valueIndex).Day && ((DateTime)dataset.ElementAt(0)).Hour == uniqueValues.ElementAt(valueIndex).Hour && ((DateTime)dataset.ElementAt(0)).Minute == uniqueValues.ElementAt(valueIndex).Minute).Select(dataset => (double)dataset.ElementAt(1)).Average();
                                                                            break;
                                                                    }
                                                                    if (chartType != "Pie" || endY1 > 0)
                                                                    {
                                                                        result.Add(new object[] { uniqueValues.ElementAt(valueIndex).ToString(endY2), endY1 });
                                                                    }
                                                                }
                                                                break;
                                                            // Counts the points in each bucket regardless of
                                                            // their y values; the y projection does not change
                                                            // the count. For example, three items dated in March
                                                            // 2023 give ["2023-03-01 00:00", 3].
                                                            case "amount":
                                                                for (int valueIndex = 0; valueIndex < uniqueValues.Count(); valueIndex++)
                                                                {
                                                                    switch (dateUnit)
                                                                    {
                                                                        case "year":
                                                                            endY1 = endY.Where(dataset => ((DateTime)dataset.ElementAt(0)).Year == uniqueValues.ElementAt(valueIndex).Year).Select(dataset => (double)dataset.ElementAt(1)).Count();
                                                                            break;
                                                                        case "month":
                                                                            endY1 = endY.Where(dataset => ((DateTime)dataset.ElementAt(0)).Year == uniqueValues.ElementAt(valueIndex).Year && ((DateTime)dataset.ElementAt(0)).Month == uniqueValues.ElementAt(valueIndex).Month).Select(dataset => (double)dataset.ElementAt(1)).Count();
                                                                            break;
                                                                        case "day":
                                                                            endY1 = endY.Where(dataset => ((DateTime)dataset.ElementAt(0)).Year == uniqueValues.ElementAt(valueIndex).Year && ((DateTime)dataset.ElementAt(0)).Month == uniqueValues.ElementAt(valueIndex).Month && ((DateTime)dataset.ElementAt(0)).Day == uniqueValues.ElementAt(valueIndex).Day).Select(dataset => (double)dataset.ElementAt(1)).Count();
                                                                            break;
                                                                        case "hour":
                                                                            endY1 = endY.Where(dataset => ((DateTime)dataset.ElementAt(0)).Year == uniqueValues.ElementAt(valueIndex).Year && ((DateTime)dataset.ElementAt(0)).Month == uniqueValues.ElementAt(valueIndex).Month && ((DateTime)dataset.ElementAt(0)).Day == uniqueValues.ElementAt(valueIndex).Day && ((DateTime)dataset.ElementAt(0)).Hour == uniqueValues.ElementAt(valueIndex).Hour).Select(dataset => (double)dataset.ElementAt(1)).Count();
                                                                            break;
                                                                        case "minute":
                                                                            endY1 = endY.Where(dataset => ((DateTime)dataset.ElementAt(0)).Year == uniqueValues.ElementAt(valueIndex).Year && ((DateTime)dataset.ElementAt(0)).Month == uniqueValues.ElementAt(valueIndex).Month && ((DateTime)dataset.ElementAt(0)).Day == uniqueValues.ElementAt(valueIndex).Day && ((DateTime)dataset.ElementAt(0)).Hour == uniqueValues.ElementAt(valueIndex).Hour && ((DateTime)dataset.ElementAt(0)).Minute == uniqueValues.ElementAt(valueIndex).Minute).Select(dataset => (double)dataset.ElementAt(1)).Count();
                                                                            break;
                                                                    }
                                                                    if (chartType != "Pie" || endY1 > 0)
                                                                    {
                                                                        result.Add(new object[] { uniqueValues.ElementAt(valueIndex).ToString(endY2), endY1 });
                                                                    }
                                                                }
                                                                break;
                                                            // Each bucket's share of all collected points, in
                                                            // percent. The (double) cast applies to the bucket
                                                            // count before dividing by the total, so the
                                                            // division is floating point: 2 of 3 points gives
                                                            // 66.666…, not 0.
                                                            case "percent":
                                                                for (int valueIndex = 0; valueIndex < uniqueValues.Count(); valueIndex++)
                                                                {
                                                                    switch (dateUnit)
                                                                    {
                                                                        case "year":
                                                                            endY1 = (double)endY.Where(dataset => ((DateTime)dataset.ElementAt(0)).Year == uniqueValues.ElementAt(valueIndex).Year).Select(dataset => (double)dataset.ElementAt(1)).Count() / endY.Count * 100;
                                                                            break;
                                                                        case "month":
                                                                            endY1 = (double)endY.Where(dataset => ((DateTime)dataset.ElementAt(0)).Year == uniqueValues.ElementAt(valueIndex).Year && ((DateTime)dataset.ElementAt(0)).Month == uniqueValues.ElementAt(valueIndex).Month).Select(dataset => (double)dataset.ElementAt(1)).Count() / endY.Count * 100;
                                                                            break;
                                                                        case "day":
                                                                            endY1 = (double)endY.Where(dataset => ((DateTime)dataset.ElementAt(0)).Year == uniqueValues.ElementAt(valueIndex).Year && ((DateTime)dataset.ElementAt(0)).Month == uniqueValues.ElementAt(valueIndex).Month && ((DateTime)dataset.ElementAt(0)).Day == uniqueValues.ElementAt(valueIndex).Day).Select(dataset => (double)dataset.ElementAt(1)).Count() / endY.Count * 100;
                                                                            break;
                                                                        case "hour":
                                                                            endY1 = (double)endY.Where(dataset => ((DateTime)dataset.ElementAt(0)).Year == uniqueValues.ElementAt(valueIndex).Year && ((DateTime)dataset.ElementAt(0)).Month == uniqueValues.ElementAt(valueIndex).Month && ((DateTime)dataset.ElementAt(0)).Day == uniqueValues.ElementAt(valueIndex).Day && ((DateTime)dataset.ElementAt(0)).Hour == uniqueValues.ElementAt(valueIndex).Hour).Select(dataset => (double)dataset.ElementAt(1)).Count() / endY.Count * 100;
                                                                            break;
                                                                        case "minute":
                                                                            endY1 = (double)endY.Where(dataset => ((DateTime)dataset.ElementAt(0)).Year == uniqueValues.ElementAt(valueIndex).Year && ((DateTime)dataset.ElementAt(0)).Month == uniqueValues.ElementAt(valueIndex).Month && ((DateTime)dataset.ElementAt(0)).Day == uniqueValues.ElementAt(valueIndex).Day && ((DateTime)dataset.ElementAt(0)).Hour == uniqueValues.ElementAt(valueIndex).Hour && ((DateTime)dataset.ElementAt(0)).Minute == uniqueValues.ElementAt(valueIndex).Minute).Select(dataset => (double)dataset.ElementAt(1)).Count() / endY.Count * 100;
                                                                            break;
                                                                    }
                                                                    if (chartType != "Pie" || endY1 > 0)
                                                                    {
                                                                        result.Add(new object[] { uniqueValues.ElementAt(valueIndex).ToString(endY2), endY1 });
                                                                    }
                                                                }
                                                                break;
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    // Reached when there is no date unit or the axis is
                                                    // not a date axis; grouping, if any, uses the exact
                                                    // x value.
                                                    switch (grouping)
                                                    {
                                                        // Writes one output row per raw point, in collection
                                                        // order, with no aggregation.
                                                        case "none":
                                                            for (int valueIndex = 0; valueIndex < endY.Count; valueIndex++)
                                                            {
                                                                // For Pie charts, a point whose y is zero or less is
                                                                // skipped; the y of every point is a boxed double,
                                                                // so the cast holds.
                                                                if (chartType != "Pie" || (double)endY[valueIndex][1] > 0)
                                                                {
                                                                    if (xAxisType == "number")
                                                                    {
                                                                        if (labelFieldId == Guid.Empty)
                                                                        {
                                                                            // Number-axis points hold double x values, including
                                                                            // user IDs on that path, so both casts succeed.
                                                                            result.Add(new object[] { (double)endY[valueIndex][0], (double)endY[valueIndex][1] });
                                                                        }
                                                                        else
                                                                        {
                                                                            // The label is cast to string, since labelled points
                                                                            // on the number path carry a user name or a display
                                                                            // text in the third slot.
                                                                            result.Add(new object[] { (double)endY[valueIndex][0], (double)endY[valueIndex][1], (string)endY[valueIndex][2] });
                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        if (labelFieldId == Guid.Empty)
                                                                        {
                                                                            // Date x values are written as "yyyy-MM-dd HH:mm",
                                                                            // so seconds are not shown; numbers and user IDs on
                                                                            // a category axis pass through unchanged.
                                                                            result.Add(new object[] { endY[valueIndex][0] is DateTime ? ((DateTime)endY[valueIndex][0]).ToString("yyyy-MM-dd HH:mm") : endY[valueIndex][0], (double)endY[valueIndex][1] });
                                                                        }
                                                                        else
                                                                        {
                                                                            result.Add(new object[] { endY[valueIndex][0] is DateTime ? ((DateTime)endY[valueIndex][0]).ToString("yyyy-MM-dd HH:mm") : endY[valueIndex][0], (double)endY[valueIndex][1], endY[valueIndex][2] });
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                            break;
                                                        // Sums y per distinct x value. For example, points
                                                        // (1.0, 3), (1.0, 5) and (2.0, 4) give [1.0, 8] and
                                                        // [2.0, 4]. Only values that are equal by
                                                        // object.Equals are grouped together.
                                                        case "sum":
                                                            for (int valueIndex = 0; valueIndex < distinctValues.Count(); valueIndex++)
                                                            {
                                                                endY1 = endY.Where(dataset => dataset.ElementAt(0).Equals(distinctValues.ElementAt(valueIndex))).Select(dataset => (double)dataset.ElementAt(1)).Sum();
                                                                // The label is empty unless a label field is
                                                                // configured and the first point with this x carries
                                                                // a third element.
                                                                string label = string.Empty;
                                                                if (labelFieldId != Guid.Empty)
                                                                {
                                                                    try
                                                                    {
                                                                        // The label comes from the first point with this x,
                                                                        // so other items sharing the same x with different
                                                                        // labels are not shown. Points without a third
                                                                        // element, such as date points, make ElementAt
                                                                        // throw, and the catch leaves the label empty.
                                                                        label = endY.Where(dataset => dataset.ElementAt(0).Equals(distinctValues.ElementAt(valueIndex))).Select(dataset => dataset.ElementAt(2)).FirstOrDefault().ToString();
                                                                    }
                                                                    catch { }
                                                                }
                                                                if (chartType != "Pie" || endY1 > 0)
                                                                {
                                                                    if (xAxisType == "number")
                                                                    {
                                                                        if (labelFieldId == Guid.Empty)
                                                                        {
                                                                            // Number-axis x values are doubles, so the cast back
                                                                            // from the distinct object holds.
                                                                            result.Add(new object[] { (double)distinctValues.ElementAt(valueIndex), endY1 });
                                                                        }
                                                                        else
                                                                        {
                                                                            result.Add(new object[] { (double)distinctValues.ElementAt(valueIndex), endY1, label });
                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        if (labelFieldId == Guid.Empty)
                                                                        {
                                                                            // Date groups are printed as "yyyy-MM-dd HH:mm"; all
                                                                            // other x values are written as they were collected.
                                                                            result.Add(new object[] { distinctValues.ElementAt(valueIndex) is DateTime ? ((DateTime)distinctValues.ElementAt(valueIndex)).ToString("yyyy-MM-dd HH:mm") : distinctValues.ElementAt(valueIndex), endY1 });
                                                                        }
                                                                        else
                                                                        {
                                                                            result.Add(new object[] { distinctValues.ElementAt(valueIndex) is DateTime ? ((DateTime)distinctValues.ElementAt(valueIndex)).ToString("yyyy-MM-dd HH:mm") : distinctValues.ElementAt(valueIndex), endY1, label });
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                            break;
                                                        // Averages y per distinct x value; for example,
                                                        // (1.0, 3) and (1.0, 5) give [1.0, 4].
                                                        case "average":
                                                            for (int valueIndex = 0; valueIndex < distinctValues.Count(); valueIndex++)
                                                            {
                                                                // Every distinct x comes from endY, so at least one
                                                                // point matches and Average never sees an empty
                                                                // sequence.
                                                                endY1 = endY.Where(dataset => dataset.ElementAt(0).Equals(distinctValues.ElementAt(valueIndex))).Select(dataset => (double)dataset.ElementAt(1)).Average();
                                                                if (chartType != "Pie" || endY1 > 0)
                                                                {
                                                                    // The label is built only for rows that pass the Pie
                                                                    // filter; the same first-point rule and empty
                                                                    // fallback apply as in the sum case.
                                                                    string label = string.Empty;
                                                                    if (labelFieldId != Guid.Empty)
                                                                    {
                                                                        try
                                                                        {
                                                                            label = endY.Where(dataset => dataset.ElementAt(0).Equals(distinctValues.ElementAt(valueIndex))).Select(dataset => dataset.ElementAt(2)).FirstOrDefault().ToString();
                                                                        }
                                                                        catch { }
                                                                    }
                                                                    if (chartType != "Pie" || endY1 > 0)
                                                                    {
                                                                        if (xAxisType == "number")
                                                                        {
                                                                            if (labelFieldId == Guid.Empty)
                                                                            {
                                                                                result.Add(new object[] { (double)distinctValues.ElementAt(valueIndex), endY1 });
                                                                            }
                                                                            else
                                                                            {
                                                                                result.Add(new object[] { (double)distinctValues.ElementAt(valueIndex), endY1, label });
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            if (labelFieldId == Guid.Empty)
                                                                            {
                                                                                result.Add(new object[] { distinctValues.ElementAt(valueIndex) is DateTime ? ((DateTime)distinctValues.ElementAt(valueIndex)).ToString("yyyy-MM-dd HH:mm") : distinctValues.ElementAt(valueIndex), endY1 });
                                                                            }
                                                                            else
                                                                            {
                                                                                result.Add(new object[] { distinctValues.ElementAt(valueIndex) is DateTime ? ((DateTime)distinctValues.ElementAt(valueIndex)).ToString("yyyy-MM-dd HH:mm") : distinctValues.ElementAt(valueIndex), endY1, label });
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                            break;
                                                        // Counts the points per distinct x value, ignoring
                                                        // y. For example, three points with x = 2.0 give
                                                        // [2.0, 3]; since a count is at least one, the Pie
                                                        // filter never removes a row here.
                                                        case "amount":
                                                            for (int valueIndex = 0; valueIndex < distinctValues.Count(); valueIndex++)
                                                            {
                                                                endY1 = endY.Where(dataset => dataset.ElementAt(0).Equals(distinctValues.ElementAt(valueIndex))).Select(dataset => (double)dataset.ElementAt(1)).Count();
                                                                if (chartType != "Pie" || endY1 > 0)
                                                                {
                                                                    string label = string.Empty;
                                                                    if (labelFieldId != Guid.Empty)
                                                                    {
                                                                        try
                                                                        {
                                                                            // Same label lookup as above: the first point with
                                                                            // this x supplies it, and a missing third element
                                                                            // leaves it empty.
                                                                            label = endY.Where(dataset => dataset.ElementAt(0).Equals(distinctValues.ElementAt(valueIndex))).Select(dataset => dataset.ElementAt(2)).FirstOrDefault().ToString();
                                                                        }
                                                                        catch { }
                                                                    }
                                                                    if (chartType != "Pie" || endY1 > 0)
                                                                    {
                                                                        if (xAxisType == "number")
                                                                        {
                                                                            if (labelFieldId == Guid.Empty)
                                                                            {
                                                                                result.Add(new object[] { (double)distinctValues.ElementAt(valueIndex), endY1 });
                                                                            }
                                                                            else
                                                                            {
                                                                                result.Add(new object[] { (double)distinctValues.ElementAt(valueIndex), endY1, label });
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            if (labelFieldId == Guid.Empty)
                                                                            {
                                                                                result.Add(new object[] { distinctValues.ElementAt(valueIndex) is DateTime ? ((DateTime)distinctValues.ElementAt(valueIndex)).ToString("yyyy-MM-dd HH:mm") : distinctValues.ElementAt(valueIndex), endY1 });
                                                                            }
                                                                            else
                                                                            {
                                                                                result.Add(new object[] { distinctValues.ElementAt(valueIndex) is DateTime ? ((DateTime)distinctValues.ElementAt(valueIndex)).ToString("yyyy-MM-dd HH:mm") : distinctValues.ElementAt(valueIndex), endY1, label });
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                            break;
                                                        // Each x value's share of all collected points, in
                                                        // percent. The count is cast to double before
                                                        // dividing, so with 4 points of which 1 has x = 5.0,
                                                        // the row is [5.0, 25].
                                                        case "percent":
                                                            for (int valueIndex = 0; valueIndex < distinctValues.Count(); valueIndex++)
                                                            {
                                                                endY1 = (double)endY.Where(dataset => dataset.ElementAt(0).Equals(distinctValues.ElementAt(valueIndex))).Select(dataset => (double)dataset.ElementAt(1)).Count() / endY.Count * 100;
                                                                if (chartType != "Pie" || endY1 > 0)
                                                                {
                                                                    string label = string.Empty;
                                                                    if (labelFieldId != Guid.Empty)
                                                                    {
                                                                        try
                                                                        {
                                                                            // Same label lookup as the other grouped cases:
                                                                            // first matching point, or an empty string if that
                                                                            // point has no label.
                                                                            label = endY.Where(dataset => dataset.ElementAt(0).Equals(distinctValues.ElementAt(valueIndex))).Select(dataset => dataset.ElementAt(2)).FirstOrDefault().ToString();
                                                                        }
                                                                        catch { }
                                                                    }
                                                                    if (chartType != "Pie" || endY1 > 0)
                                                                    {
                                                                        if (xAxisType == "number")
                                                                        {
                                                                            if (labelFieldId == Guid.Empty)
                                                                            {
                                                                                result.Add(new object[] { (double)distinctValues.ElementAt(valueIndex), endY1 });
                                                                            }
                                                                            else
                                                                            {
                                                                                result.Add(new object[] { (double)distinctValues.ElementAt(valueIndex), endY1, label });
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            if (labelFieldId == Guid.Empty)
                                                                            {
                                                                                result.Add(new object[] { distinctValues.ElementAt(valueIndex) is DateTime ? ((DateTime)distinctValues.ElementAt(valueIndex)).ToString("yyyy-MM-dd HH:mm") : distinctValues.ElementAt(valueIndex), endY1 });
                                                                            }
                                                                            else
                                                                            {
                                                                                result.Add(new object[] { distinctValues.ElementAt(valueIndex) is DateTime ? ((DateTime)distinctValues.ElementAt(valueIndex)).ToString("yyyy-MM-dd HH:mm") : distinctValues.ElementAt(valueIndex), endY1, label });
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                            break;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Null when the setting or list could not be resolved; otherwise the list of rows,
            // possibly empty.
            return result;
        }
        /// <summary>
        /// Turns one field value of an item into a double and reports whether that worked. Whenever
        /// it returns false, value is 0. Currency, calculated and Number fields get type-specific
        /// handling; every other type is read through its display text. Percentage-formatted
        /// numbers are scaled by 100 so the chart shows the same figure the list shows.
        /// </summary>
        internal static bool TryGetNumericValue(Guid fieldId, SPList list, SPListItem item, out double value)
        {
            bool success = false;
            value = 0;
            // Currency fields and calculated fields that output Currency or Number go through the
            // branch-specific code below; plain Number fields and every other type are handled
            // further down.
            if (list.Fields[fieldId].Type == SPFieldType.Currency || (list.Fields[fieldId].Type == SPFieldType.Calculated && (((SPFieldCalculated)list.Fields[fieldId]).OutputType == SPFieldType.Currency || ((SPFieldCalculated)list.Fields[fieldId]).OutputType == SPFieldType.Number)))
            {
                // A Currency value is expected as a boxed double; anything else makes the unboxing
                // cast throw, which is caught and reported as failure with value left at 0.
                if (list.Fields[fieldId].Type == SPFieldType.Currency)
                {
                    try
                    {
                        value = (double)item[fieldId];
                        success = true;
                    }
                    catch
                    {
                        success = false;
                    }
                }
                // A calculated value is read as text and the number is taken from after its ';#'
                // separator. A null value skips parsing, so success stays false.
                if (list.Fields[fieldId].Type == SPFieldType.Calculated && ((SPFieldCalculated)list.Fields[fieldId]).OutputType == SPFieldType.Currency && item[fieldId] != null)
                {
                    success = TryParseLookupValue(item[fieldId].ToString(), out value);
                }
                if (list.Fields[fieldId].Type == SPFieldType.Calculated && ((SPFieldCalculated)list.Fields[fieldId]).OutputType == SPFieldType.Number && item[fieldId] != null)
                {
                    success = TryParseLookupValue(item[fieldId].ToString(), out value);
                    // A calculated number shown as a percentage holds the fraction, so 0.25
                    // becomes 25 to match the displayed "25 %".
                    if (success && ((SPFieldCalculated)list.Fields[fieldId]).ShowAsPercentage)
                    {
                        value = value * 100;
                    }
                }
            }
            else if (list.Fields[fieldId].Type == SPFieldType.Number)
            {
                // The raw value is turned into text and parsed with the current culture, the same
                // culture ToString used, so a stored 1234.5 parses back as 1234.5. The raw value
                // must not be null here; BuildChartSeries checks that before calling.
                success = double.TryParse(item[fieldId].ToString(), out value);
                // A Number field shown as a percentage holds the fraction, so 0.4 becomes 40; a
                // failed parse stays at 0 and is not scaled.
                if (((SPFieldNumber)list.Fields[fieldId]).ShowAsPercentage)
                {
                    if (success)
                    {
                        value = value * 100;
                    }
                }
            }
            else
            {
                // Any other field type is parsed from its display text with the current culture.
                // For example, a text field holding "42" gives 42, while "abc" or an empty text
                // gives false and 0.
                success = double.TryParse(item.Fields[fieldId].GetFieldValueAsText(item[fieldId]), out value);
            }
            return success;

        }
        /// <summary>
        /// Parses text of the form "prefix;#number". It succeeds only when the text splits into
        /// exactly two non-empty parts and the second part is a valid number; otherwise it returns
        /// false with value 0.
        /// </summary>
        internal static bool TryParseLookupValue(string text, out double value)
        {
            bool success = false;
            value = 0;
            // Null or empty text fails at once, leaving value at 0.
            if (!string.IsNullOrEmpty(text))
            {
                // Empty pieces are removed, so text like ";#12.5" leaves a single part and fails,
                // and "a;#b;#c" leaves three parts and fails too; only "float;#12.5" style input
                // with exactly two parts gets parsed.
                string[] parts = text.Split(new[] { ";#" }, StringSplitOptions.RemoveEmptyEntries);
                if (parts != null && parts.Length == 2)
                {
                    // The second part is parsed with the invariant culture, using '.' as the
                    // decimal point and ',' as a group separator: "12.5" gives 12.5, "1,234.5"
                    // gives 1234.5, and "12,5" gives 125. Float also allows a sign, surrounding
                    // spaces and an exponent such as "1E3".
                    success = double.TryParse(parts[1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value);
                }
            }
            // True only when the two-part split and the number parse both succeeded.
            return success;
        }
    }
}
