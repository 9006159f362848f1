/*
 * Rewrites a CAML query fragment so that each DateTime value written as a bare integer becomes a
 * concrete ISO 8601 date-time. Resolve wraps the fragment in a Query root and replaces each such
 * value with the date that ConvertInt2datetime maps it to. It then returns the inner XML, or the
 * input unchanged if anything fails.
 */
using System;
using Microsoft.SharePoint.Utilities;
using System.Xml;

namespace Prirador.SharePoint.AlertsReceivers
{
    public class CamlQueryResolver
    {
        public static string Resolve(string caml)
        {
            string resultQuery = caml;
            if (string.IsNullOrEmpty(resultQuery))
            {
                return resultQuery;
            }

            try
            {
                XmlDocument doc = new XmlDocument();
                // The wrapper gives the single root that LoadXml requires, because a fragment may
                // have several top-level elements, such as Where followed by OrderBy.
                doc.LoadXml("<Query>" + caml + "</Query>");
                //Resolve all CAML expressions for DateTime fields
                XmlNodeList list = doc.SelectNodes("//Value[@Type='DateTime']");
                foreach (XmlNode node in list)
                {
                    string innerText = node.InnerText;
                    int fieldValue;
                    // Values that are not integers, such as dates already in ISO form, are left as
                    // they are.
                    if (int.TryParse(innerText, out fieldValue))
                    {
                        var UTCDate = ConvertInt2datetime(fieldValue);
                        node.InnerText = SPUtility.CreateISO8601DateTimeFromSystemDateTime(UTCDate);
                    }
                }
                // Reading InnerXml of the wrapper strips the added Query element again.
                resultQuery = doc.SelectSingleNode("Query").InnerXml;
            }
            catch (Exception)
            {
                // Malformed XML or a failed conversion falls back to the untouched caml string.
                resultQuery = caml;
            }
            return resultQuery;
        }

        /// <summary>
        /// Maps a DateNumber code to a local date relative to today; unknown codes yield the
        /// current time rather than midnight.
        /// </summary>
        private static DateTime ConvertInt2datetime(int val)
        {
            var d = DateTime.Today;

            switch (val)
            {
                case (Int32)DateNumber.Today:
                    d = DateTime.Today;
                    break;
                case (Int32)DateNumber.Yesterday:
                    d = DateTime.Today.AddDays(-1);
                    break;
                case (Int32)DateNumber.Tomorrow:
                    d = DateTime.Today.AddDays(1);
                    break;
                case (Int32)DateNumber.WeekStart:
                    // Weeks start on Sunday, since DayOfWeek counts Sunday as 0: on a Wednesday
                    // (3) this goes back three days.
                    d = DateTime.Today.AddDays(-(Int32)DateTime.Today.DayOfWeek);
                    break;
                case (Int32)DateNumber.WeekEnd:
                    // This is next Sunday at midnight minus one second, so on a Wednesday it gives
                    // Saturday 23:59:59.
                    d = DateTime.Today.AddDays(7 - (Int32)DateTime.Today.DayOfWeek).AddSeconds(-1);
                    break;
                case (Int32)DateNumber.NextWeekStart:
                    var ws = DateTime.Today.AddDays(-(Int32)DateTime.Today.DayOfWeek);
                    d = ws.AddDays(7);
                    break;
                case (Int32)DateNumber.NextWeekEnd:
                    var we = DateTime.Today.AddDays(7 - (Int32)DateTime.Today.DayOfWeek).AddSeconds(-1);
                    d = we.AddDays(7);
                    break;
                case (Int32)DateNumber.MonthStart:
                    d = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1, 0, 0, 0, DateTimeKind.Local);
                    break;
                case (Int32)DateNumber.MonthEnd:
                    d = new DateTime(DateTime.Today.Year, DateTime.Today.Month, DateTime.DaysInMonth(DateTime.Today.Year, DateTime.Today.Month), 23, 59, 59, 0, DateTimeKind.Local);
                    break;
                case (Int32)DateNumber.NextMonthStart:
                    d = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1, 0, 0, 0, DateTimeKind.Local);
                    d = d.AddMonths(1);
                    break;
                case (Int32)DateNumber.NextMonthEnd:
                    d = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1, 23, 59, 59, 0, DateTimeKind.Local);
                    d = d.AddMonths(1);
                    // Starts from the first of next month at 23:59:59 and adds that month's length
                    // minus one day. From January, 1 February plus 27 gives 28 February in a
                    // 28-day year. From December, AddMonths rolls the year, and 1 January plus 30
                    // gives 31 January.
                    d = d.AddDays(DateTime.DaysInMonth(d.Year, d.Month) - 1);
                    break;
                case (Int32)DateNumber.YearStart:
                    d = new DateTime(DateTime.Today.Year, 1, 1, 0, 0, 0, DateTimeKind.Local);
                    break;
                case (Int32)DateNumber.YearEnd:
                    d = new DateTime(DateTime.Today.Year, 12, 31, 23, 59, 59, 0, DateTimeKind.Local);
                    break;
                default:
                    d = DateTime.Now;
                    break;
            }

            return d;
        }
    }
}
