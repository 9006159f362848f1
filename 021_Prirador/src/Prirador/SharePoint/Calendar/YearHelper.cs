using System;

namespace Prirador.SharePoint.Calendar
{
    /// <summary>
    /// Works out the range of a year view covering MonthInYear months.
    /// </summary>
    internal static class YearHelper
    {
        public static DateTime GetYearViewStart(YearCalendar year, DateTime date)
        {
            DateTime res = date;
            if (year != null)
            {
                int monthsInYear = year.MonthInYear;
                // Goes back as many as MonthInYear - 1 months but never past January, so the range
                // stays in the selected year whenever possible.
                while (res.Month > 1 && monthsInYear > 1)
                {
                    res = res.AddMonths(-1);
                    monthsInYear--;
                }
                res = new DateTime(res.Year, res.Month, 1, 0, 0, 0);
            }
            return res;
        }

        public static DateTime GetYearViewEnd(YearCalendar year, DateTime date)
        {
            DateTime res = date;
            if (year != null)
            {
                res = GetYearViewStart(year, date);
                // Start plus MonthInYear months, minus one second, gives the last second of the
                // final month.
                res = res.AddMonths(year.MonthInYear);
                res = res.AddSeconds(-1);
            }
            return res;
        }
    }
}
