/*
 * Reads and writes calendar events stored in a SQL Server table, taking the table and column names
 * from a data source setting's DataSourceParams. GetCalendarItems selects the rows that overlap a
 * date range and turns each into a CalendarItem. Each item gets an extension carrying a time
 * label, tooltip JSON, and a Notmove flag for rows without a key. InsertSqlItem, UpdateSqlItem and
 * DeleteSqlItem each write a single row, and they do nothing unless SqlPKField is set. Every
 * identifier goes through QuoteIdentifier and every value through a parameter, and errors from
 * running a statement are written to TraceLogger rather than thrown.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using Prirador.SharePoint.MiniCalendar;
using System.Web.Script.Serialization;
namespace Prirador.SharePoint.MiniCalendar
{
    public class SqlDataSourceHelper
    {
        /// <summary>
        /// Wraps a name in brackets and doubles any closing bracket inside it, so a]b becomes
        /// [a]]b] and null becomes []. A dotted name such as dbo.Events is quoted as a single
        /// identifier, [dbo.Events].
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Rebuilds a comma-separated ORDER BY list term by term, keeping a trailing ASC or DESC
        /// and quoting the rest as one column name. For example, "Start desc, [Ti]]tle]" gives
        /// "ORDER BY [Start] DESC, [Ti]]tle]". A list with no usable terms returns an empty string.
        /// </summary>
        private static string BuildOrderByClause(string orderBy)
        {
            List<string> terms = new List<string>();
            foreach (string part in orderBy.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string term = part.Trim();
                string direction = string.Empty;
                if (term.EndsWith(" DESC", StringComparison.OrdinalIgnoreCase))
                {
                    direction = " DESC";
                    term = term.Substring(0, term.Length - 5).Trim();
                }
                else if (term.EndsWith(" ASC", StringComparison.OrdinalIgnoreCase))
                {
                    direction = " ASC";
                    term = term.Substring(0, term.Length - 4).Trim();
                }
                // An already bracketed name is unwrapped and unescaped first, so QuoteIdentifier
                // does not quote it twice.
                if (term.Length > 1 && term.StartsWith("[") && term.EndsWith("]"))
                    term = term.Substring(1, term.Length - 2).Replace("]]", "]");
                if (term.Length > 0)
                    terms.Add(QuoteIdentifier(term) + direction);
            }
            return terms.Count > 0 ? "ORDER BY " + string.Join(", ", terms) : string.Empty;
        }
        internal static CalendarItem[] GetCalendarItems(DataSourceSetting setting, DateTime startdate, DateTime enddate, bool requestRegistration, out bool requestIsSended, string timeSeparator)
        {
            requestRegistration = true;
            requestIsSended = requestRegistration;
            List<CalendarItem> itemList = new List<CalendarItem>();

            string connection = CalendarUtils.BuildConnectionString(setting);
            using (SqlConnection sqlConnection = new SqlConnection(connection))
            {
                // getting TooltipExtendedFields
                string ttFields = string.Empty;
                // ListToolTipField is an optional list of extra columns separated by semicolons;
                // empty entries from stray semicolons are dropped.
                string ttParamString = setting.DataSourceParams.ContainsKey("ListToolTipField") ? setting.DataSourceParams["ListToolTipField"] : string.Empty;
                string[] fieldsArray = ttParamString.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                if (fieldsArray.Length > 0)
                {
                    ttFields = string.Join(",", fieldsArray.Select(f => QuoteIdentifier(f)));
                }
                // ListDisplayField, ListStartDateField, ListEndDateField and SqlTableName are read
                // outside the try block, so a missing key throws KeyNotFoundException to the
                // caller. The WHERE clause keeps events that overlap the range. For example, an
                // event from 08:00 to 10:00 matches a 09:00–17:00 window because 08:00 <= 17:00
                // and 10:00 >= 09:00.
                string sql = string.Format("SELECT {0}, {1}, {2} {4} {5} FROM {3} WHERE {1} <= @end AND {2} >= @start {6}",
                        QuoteIdentifier(setting.DataSourceParams["ListDisplayField"]), //0
                        QuoteIdentifier(setting.DataSourceParams["ListStartDateField"]), //1
                        QuoteIdentifier(setting.DataSourceParams["ListEndDateField"]), //2
                        QuoteIdentifier(setting.DataSourceParams["SqlTableName"]), //3
                        !setting.DataSourceParams.ContainsKey("SqlPKField") || string.IsNullOrEmpty(setting.DataSourceParams["SqlPKField"]) ? "" : ", " + QuoteIdentifier(setting.DataSourceParams["SqlPKField"]), //4
                        string.IsNullOrEmpty(ttFields) ? "" : ", " + ttFields, //5
                        setting.DataSourceParams.ContainsKey("SqlOrderBy") && !string.IsNullOrEmpty(setting.DataSourceParams["SqlOrderBy"]) ? BuildOrderByClause(setting.DataSourceParams["SqlOrderBy"]) : "" //6
                    );
                SqlDataAdapter sda = new SqlDataAdapter(sql, sqlConnection);
                // Dates are sent as sortable strings in the yyyy-MM-ddTHH:mm:ss form, and SQL
                // Server converts them to the column type.
                sda.SelectCommand.Parameters.AddWithValue("@start", startdate.ToString("s"));
                sda.SelectCommand.Parameters.AddWithValue("@end", enddate.ToString("s"));
                DataSet data = new DataSet();
                try
                {
                    // Fill opens and closes the connection itself. A failure here, or while
                    // converting any row, is logged by the catch below, and the rows already
                    // converted are still returned.
                    sda.Fill(data);
                    foreach (DataRow dr in data.Tables[0].Rows)
                    {
                        // The start column must hold a non-null datetime; otherwise the cast
                        // throws and the catch ends the loop.
                        DateTime startDateValue = (DateTime)dr[setting.DataSourceParams["ListStartDateField"]];
                        DateTime endDateValue = startDateValue;
                        // A missing, empty or null end value falls back to the start, which makes
                        // a zero-length event.
                        if (setting.DataSourceParams.ContainsKey("ListEndDateField") && !String.IsNullOrEmpty(setting.DataSourceParams["ListEndDateField"]) && dr[setting.DataSourceParams["ListEndDateField"]] != null && !(dr[setting.DataSourceParams["ListEndDateField"]] is DBNull))
                        {
                            endDateValue = (DateTime)dr[setting.DataSourceParams["ListEndDateField"]];
                        }

                        // Adding one minute lets an event ending at 23:59 count as a full day. For
                        // example, 00:00–23:59 becomes 24:00 with Days 1, while 09:00–17:00
                        // becomes 8:01 with Days 0.
                        bool isAllDayEvent = (((endDateValue - startDateValue) + new TimeSpan(0, 1, 0)).Days >= 1) ? true : false;

                        string title = String.Empty;
                        string displayField = "Title";
                        string pkField = String.Empty;
                        string uniqueID = String.Empty;

                        if (!String.IsNullOrEmpty(setting.DataSourceParams["ListDisplayField"]))
                            displayField = setting.DataSourceParams["ListDisplayField"];

                        // A DBNull cell becomes an empty title through ToString.
                        if (dr[displayField] != null)
                            title = dr[displayField].ToString();

                        if (setting.DataSourceParams.ContainsKey("SqlPKField") && !String.IsNullOrEmpty(setting.DataSourceParams["SqlPKField"]))
                            pkField = setting.DataSourceParams["SqlPKField"];

                        if (!String.IsNullOrEmpty(pkField) && dr[pkField] != null)
                            uniqueID = dr[pkField].ToString();


                        // A row without a key gets a new GUID on every load, so its id differs
                        // between requests. The date parts are not zero-padded, so a time of
                        // 09:05:00 ends in 9.5.0.
                        CalendarItem item = new CalendarItem(String.IsNullOrEmpty(uniqueID) ? Guid.NewGuid().ToString() : uniqueID,
                                                                title,
                                                                startDateValue.ToString("yyyy.M.d.H.m.s"),
                                                                endDateValue.ToString("yyyy.M.d.H.m.s"),
                                                                string.Empty, isAllDayEvent, true);


                        string TimeString = String.Empty; bool addzeroes = false;
                        // Both flags are read with Boolean.Parse, so any value other than True or
                        // False (in any case) throws and is caught like a query error.
                        if (setting.DataSourceParams.ContainsKey("ShowZeroesOnMultiday"))
                            addzeroes = Boolean.Parse(setting.DataSourceParams["ShowZeroesOnMultiday"]);
                        bool showtimeString = false;
                        if (setting.DataSourceParams.ContainsKey("ShowTimeString"))
                            showtimeString = Boolean.Parse(setting.DataSourceParams["ShowTimeString"]);
                        if (showtimeString)
                        {
                            // A timed event on a single day gets a start–end range, a timed event
                            // spanning days shows only its start time, and an all-day event gets
                            // no label.
                            if (!isAllDayEvent && startDateValue.Date == endDateValue.Date)
                                TimeString = CalendarUtils.FormatTimeRange(startDateValue, endDateValue, addzeroes, timeSeparator);
                            else if (!isAllDayEvent)
                            {
                                // For culture names containing "en", the start is written as h:mm
                                // followed by the first letter of AM/PM. Spaces are then removed,
                                // an A is dropped, and the rest is lowercased, so 9:05 A becomes
                                // 9:05 and 9:05 P becomes 9:05p.
                                TimeString += System.Globalization.CultureInfo.CurrentCulture.Name.ToLower().IndexOf("en") >= 0 ? startDateValue.ToString("h:mm t", System.Globalization.CultureInfo.CurrentCulture) : startDateValue.ToString("t", System.Globalization.CultureInfo.CurrentCulture);
                                TimeString = TimeString.Replace(" ", "");
                                TimeString = TimeString.Replace("A", "");
                                TimeString = TimeString.ToLower();
                            }
                        }
                        DataSourceSetting newItemsetting = DataSourceHelper.CreateCalendarItemExtension(setting);

                        newItemsetting.DataSourceParams.Add("TimeString", TimeString);
                        // Notmove is set only for rows whose id was generated rather than read
                        // from the key column.
                        if (String.IsNullOrEmpty(uniqueID))
                            newItemsetting.DataSourceParams.Add("Notmove", "1");

                        string tt = string.Empty;
                        List<TooltipItemClass> ttExtFields = new List<TooltipItemClass>();
                        List<string> tooltipFieldsArray = new List<string>();

                        if (setting.DataSourceParams.ContainsKey("ListToolTipField") && !String.IsNullOrEmpty(setting.DataSourceParams["ListToolTipField"]))
                        {
                            string tf = setting.DataSourceParams["ListToolTipField"];
                            string[] tfa = tf.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                            tooltipFieldsArray.AddRange(tfa);
                        }

                        if (tooltipFieldsArray.Count > 0)
                        {
                            foreach (string ttExtFieldName in tooltipFieldsArray)
                            {
                                TooltipItemClass tmpField = new TooltipItemClass();
                                tmpField.HasLocation = false;
                                tmpField.HasPicture = false;
                                tmpField.Name = ttExtFieldName;
                                // In each tooltip value, CRLF line breaks become <br /> tags. The
                                // values are sent as a JSON array of TooltipItemClass objects, or
                                // as an empty string when no tooltip fields are configured.
                                tmpField.Value = dr[ttExtFieldName] != null ? dr[ttExtFieldName].ToString().Replace("\r\n", "<br />") : "";
                                ttExtFields.Add(tmpField);
                            }
                            JavaScriptSerializer jss = new JavaScriptSerializer();
                            tt = jss.Serialize(ttExtFields.ToArray());
                        }
                        newItemsetting.DataSourceParams.Add("TooltipField", tt);



                        item.Extensions = newItemsetting;
                        itemList.Add(item);

                    }
                }
                catch (Exception ex)
                {
                    TraceLogger.WriteError(ex.ToString());
                }

                sqlConnection.Close();
            }

            if (!requestRegistration && LicensingHelper.IsTrial())
            {
                DataSourceSetting newItemsetting = DataSourceHelper.CreateCalendarItemExtension(setting);
                newItemsetting.DataSourceParams.Add("Notmove", "1");

                DateTime start = DateTime.Today;
                DateTime end = DateTime.Today.AddDays(1);
                if (start < startdate || start > enddate)
                {
                    start = startdate;
                    end = startdate.AddDays(1);
                }

                CalendarItem licItem = new CalendarItem("<b>Buy Prirador Ajax Calendar License!</b>",
                                                        start.ToString("yyyy.M.d.H.m.s"),
                                                        end.ToString("yyyy.M.d.H.m.s"),
                                                        string.Empty, true, newItemsetting);

                itemList.Insert(0, licItem);
                requestIsSended = true;
            }
            return itemList.ToArray();

        }

        internal static void InsertSqlItem(DataSourceSetting setting, string title, DateTime startdate, DateTime enddate, string localization, bool requestRegistration)
        {
            // Without a key column configured, the insert is skipped and nothing reports it.
            if (!setting.DataSourceParams.ContainsKey("SqlPKField") || string.IsNullOrEmpty(setting.DataSourceParams["SqlPKField"]))
                return;

            string connection = CalendarUtils.BuildConnectionString(setting);

            using (SqlConnection sqlConnection = new SqlConnection(connection))
            {
                // Only the title, start and end columns are written; the key column is not part of
                // the insert.
                string sql = string.Format("INSERT INTO {0} ({1}, {2}, {3}) VALUES (@title, @start, @end)",
                                    QuoteIdentifier(setting.DataSourceParams["SqlTableName"]),
                                    QuoteIdentifier(setting.DataSourceParams["ListDisplayField"]),
                                    QuoteIdentifier(setting.DataSourceParams["ListStartDateField"]),
                                    QuoteIdentifier(setting.DataSourceParams["ListEndDateField"]));


                using (SqlCommand command = new SqlCommand(sql, sqlConnection))
                {
                    // A null title is sent as DBNull.Value, so the parameter is still supplied and
                    // stored as NULL.
                    command.Parameters.AddWithValue("@title", (object)title ?? DBNull.Value);
                    command.Parameters.AddWithValue("@start", startdate.ToString("s"));
                    command.Parameters.AddWithValue("@end", enddate.ToString("s"));
                    // Open is outside the try, so a connection failure reaches the caller, while a
                    // failing statement is only logged.
                    sqlConnection.Open();
                    try
                    {
                        command.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        TraceLogger.WriteError(ex.ToString());
                    }
                    sqlConnection.Close();
                }
            }
        }
        internal static void UpdateSqlItem(DataSourceSetting setting, string id, string title, DateTime startdate, DateTime enddate, string localization, bool requestRegistration)
        {
            if (!setting.DataSourceParams.ContainsKey("SqlPKField") || string.IsNullOrEmpty(setting.DataSourceParams["SqlPKField"]))
                return;

            string connection = CalendarUtils.BuildConnectionString(setting);

            using (SqlConnection sqlConnection = new SqlConnection(connection))
            {
                // The row is found by its key column; if no row matches, nothing changes and no
                // error is raised.
                string sql = string.Format("UPDATE {0} SET {1} = @title, {2} = @start, {3} = @end WHERE {4} = @id",
                                    QuoteIdentifier(setting.DataSourceParams["SqlTableName"]),
                                    QuoteIdentifier(setting.DataSourceParams["ListDisplayField"]),
                                    QuoteIdentifier(setting.DataSourceParams["ListStartDateField"]),
                                    QuoteIdentifier(setting.DataSourceParams["ListEndDateField"]),
                                    QuoteIdentifier(setting.DataSourceParams["SqlPKField"]));

                using (SqlCommand command = new SqlCommand(sql, sqlConnection))
                {
                    command.Parameters.AddWithValue("@title", (object)title ?? DBNull.Value);
                    command.Parameters.AddWithValue("@start", startdate.ToString("s"));
                    command.Parameters.AddWithValue("@end", enddate.ToString("s"));
                    command.Parameters.AddWithValue("@id", (object)id ?? DBNull.Value);
                    sqlConnection.Open();
                    try
                    {
                        command.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        TraceLogger.WriteError(ex.ToString());
                    }
                    sqlConnection.Close();
                }
            }
        }
        public static void DeleteSqlItem(DataSourceSetting setting, object uid)
        {
            if (!setting.DataSourceParams.ContainsKey("SqlPKField") || string.IsNullOrEmpty(setting.DataSourceParams["SqlPKField"]))
            {
                return;
            }

            string connection = CalendarUtils.BuildConnectionString(setting);

            using (SqlConnection sqlConnection = new SqlConnection(connection))
            {
                string sql = string.Format("DELETE FROM {0} WHERE {1} = @uid",
                                    QuoteIdentifier(setting.DataSourceParams["SqlTableName"]),
                                    QuoteIdentifier(setting.DataSourceParams["SqlPKField"]));

                using (SqlCommand command = new SqlCommand(sql, sqlConnection))
                {
                    // The key is sent in its string form; a null uid throws NullReferenceException
                    // before the connection opens.
                    command.Parameters.AddWithValue("@uid", uid.ToString());
                    sqlConnection.Open();
                    try
                    {
                        command.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        TraceLogger.WriteError(ex.ToString());
                    }
                    sqlConnection.Close();
                }
            }
        }
    }
}
