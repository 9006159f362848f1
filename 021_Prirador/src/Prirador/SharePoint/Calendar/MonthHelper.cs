/*
 * Works out the date range a month view shows, and how many week rows a month needs. The start and
 * end methods branch on the display mode: LeadToFirstMonthDay anchors the grid around the first of
 * the month, while FromSelectedDate starts at the week that holds the selected date.
 * GetMonthViewEnd calls GetMonthViewStart to measure the rows already covered. A null month, or a
 * mode other than these two, returns the input date unchanged; otherwise starts come back at
 * midnight and ends at 23:59:59.
 */
using System;

namespace Prirador.SharePoint.Calendar
{
    internal static class MonthHelper
    {
        public static DateTime GetMonthViewStart(MonthCalendar month, DateTime date)
        {
            DateTime res = date;
            if (month != null)
            {
                if (month.DisplayMode == MonthDisplayModeType.LeadToFirstMonthDay)
                {
                    int weeksInMonth = month.WeeksInMonth;
                    // Steps back to the configured week start. This relies on CalendarWeekStartDay
                    // values matching DayOfWeek numbers, or the loop never stops.
                    while ((int)res.DayOfWeek != (int)month.WeekStartDay)
                    {
                        res = res.AddDays(-1);
                    }
                    if (month.WeekStartDay == CalendarWeekStartDay.Sunday && !month.ShowWeekends)
                    {
                        res = res.AddDays(1);
                    }
                    weeksInMonth -= 1;
                    // Moves back whole weeks until the start reaches day 1 or leaves the month,
                    // taking at most WeeksInMonth - 1 steps. E.g. 2024-03-20 with a Monday start
                    // and 6 weeks goes 03-18, 03-11, 03-04, then 02-26, which is in February, so
                    // the loop stops there.
                    while (res.Day >= 2 && res.Month == date.Month && res.Year == date.Year && weeksInMonth > 0)
                    {
                        res = res.AddDays(-7);
                        weeksInMonth--;
                    }
                    res = new DateTime(res.Year, res.Month, res.Day, 0, 0, 0, 0);
                }
                if (month.DisplayMode == MonthDisplayModeType.FromSelectedDate)
                {
                    while ((int)res.DayOfWeek != (int)month.WeekStartDay)
                    {
                        res = res.AddDays(-1);
                    }
                    if (month.WeekStartDay == CalendarWeekStartDay.Sunday && !month.ShowWeekends)
                    {
                        res = res.AddDays(1);
                    }
                    res = new DateTime(res.Year, res.Month, res.Day, 0, 0, 0, 0);
                }
            }
            return res;
        }

        public static DateTime GetMonthViewEnd(MonthCalendar month, DateTime date)
        {
            DateTime res = date;
            if (month != null)
            {
                if (month.DisplayMode == MonthDisplayModeType.LeadToFirstMonthDay)
                {
                    int weeksInMonth = month.WeeksInMonth;
                    DateTime startDate = GetMonthViewStart(month, date);
                    if (month.WeekStartDay == CalendarWeekStartDay.Sunday && !month.ShowWeekends)
                    {
                        startDate = startDate.AddDays(-1);
                    }
                    // Jumping a week ahead, walking back to the week start and then stepping back
                    // one more day gives the last day of the selected date's week, even when the
                    // date is itself a week start.
                    res = res.AddDays(7);
                    while ((int)res.DayOfWeek != (int)month.WeekStartDay)
                    {
                        res = res.AddDays(-1);
                    }
                    res = res.AddDays(-1);
                    res = new DateTime(res.Year, res.Month, res.Day, 0, 0, 0, 0);
                    TimeSpan datesDiff = res - startDate;
                    // Subtracts the weeks already spanned. E.g. a start of Feb 26 and a week end
                    // of Mar 24 differ by 27 days, and 27 / 7 = 3, so 6 becomes 3. The loop below
                    // then adds two weeks, ending on Apr 7, six rows in all.
                    weeksInMonth = weeksInMonth - (datesDiff.Days / 7);
                    while (weeksInMonth > 1)
                    {
                        res = res.AddDays(7);
                        weeksInMonth--;
                    }
                    // Trims hidden weekend days off the last row: Saturday for a Sunday-start
                    // week, Saturday and Sunday for a Monday-start week.
                    if (month.WeekStartDay == CalendarWeekStartDay.Sunday && !month.ShowWeekends)
                    {
                        res = res.AddDays(-1);
                    }
                    if (month.WeekStartDay == CalendarWeekStartDay.Monday && !month.ShowWeekends)
                    {
                        res = res.AddDays(-2);
                    }
                    res = new DateTime(res.Year, res.Month, res.Day, 23, 59, 59, 0);
                }
                if (month.DisplayMode == MonthDisplayModeType.FromSelectedDate)
                {
                    while ((int)res.DayOfWeek != (int)month.WeekStartDay)
                    {
                        res = res.AddDays(-1);
                    }
                    // Spans WeeksInMonth full weeks from the week start. E.g. Monday 03-18 with 6
                    // weeks plus 41 days is Sunday Apr 28, trimmed to Friday Apr 26 when weekends
                    // are hidden.
                    res = res.AddDays(7 * month.WeeksInMonth - 1);
                    if (month.WeekStartDay == CalendarWeekStartDay.Sunday && !month.ShowWeekends)
                    {
                        res = res.AddDays(-1);
                    }
                    if (month.WeekStartDay == CalendarWeekStartDay.Monday && !month.ShowWeekends)
                    {
                        res = res.AddDays(-2);
                    }
                    res = new DateTime(res.Year, res.Month, res.Day, 23, 59, 59, 0);
                }
            }
            return res;
        }

        /// <summary>
        /// Returns the leading days from the previous month plus the days in the month, rounded up
        /// to whole weeks. Both weekday numbers map Sunday to 7, so the leading count is 0 to 6.
        /// </summary>
        public static int GetWeekRowCount(DateTime date, CalendarWeekStartDay firstDay)
        {
            int month = date.Month;
            int year = date.Year;
            int daysInMonth = DateTime.DaysInMonth(year, month);
            int res = 6;
            int day = (int)firstDay;
            if (day == 0) // Sunday
                day = 7;
            DateTime firstDayInMonth = new DateTime(year, month, 1);
            int weekDayOfFirstDayInMonth = (int)firstDayInMonth.DayOfWeek;
            if (weekDayOfFirstDayInMonth == 0) // Sunday
                weekDayOfFirstDayInMonth = 7;
            int weekDaysDifferences = 0;
            if (day <= weekDayOfFirstDayInMonth)
            {
                weekDaysDifferences = weekDayOfFirstDayInMonth - day;
            }
            else
            {
                weekDaysDifferences = 7 - Math.Abs(weekDayOfFirstDayInMonth - day);
            }
            // E.g. March 2024 begins on a Friday. With a Monday start there are 4 leading days,
            // and 4 + 31 = 35 fits in 5 rows; with a Sunday start there are 5, and 5 + 31 = 36
            // needs 6.
            switch (weekDaysDifferences)
            {
                case 0:
                    if (daysInMonth == 28)
                    {
                        res = 4;
                    }
                    else
                    {
                        res = 5;
                    }
                    break;
                case 1:
                case 2:
                case 3:
                case 4:
                    res = 5;
                    break;
                case 5:
                    if (daysInMonth > 30)
                    {
                        res = 6;
                    }
                    else
                    {
                        res = 5;
                    }
                    break;
                case 6:
                    if (daysInMonth > 29)
                    {
                        res = 6;
                    }
                    else
                    {
                        res = 5;
                    }
                    break;
                default:
                    res = 6;
                    break;
            }
            return res;
        }
    }
}
