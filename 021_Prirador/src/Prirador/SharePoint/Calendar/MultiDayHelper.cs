/*
 * Computes the first and last moments a multi-day view shows for a date, from its view mode, week
 * start day and day start and end hours. Starts fall on DayStartHour:00 and ends on
 * DayEndHour:59:59; these hours must be 0 to 23 or the DateTime constructor throws. A null view or
 * an unmatched mode returns the input date unchanged. The work-week end is derived from the start
 * calculation.
 */
using System;

namespace Prirador.SharePoint.Calendar
{
    internal static class MultiDayHelper
    {
        public static DateTime GetMultiDayViewStart(MultiDayCalendar multiDay, DateTime current)
        {
            DateTime res = current;
            if (multiDay != null)
            {
                switch (multiDay.ViewMode)
                {
                    case ViewModeType.Day:
                        res = new DateTime(current.Year, current.Month, current.Day, multiDay.DayStartHour, 0, 0, 0);
                        break;
                    case ViewModeType.Week:
                        // Walks back to the configured week start; CalendarWeekStartDay values
                        // must line up with DayOfWeek numbers for this loop to end.
                        while ((int)res.DayOfWeek != (int)multiDay.WeekStartDay)
                        {
                            res = res.AddDays(-1);
                        }
                        res = new DateTime(res.Year, res.Month, res.Day, multiDay.DayStartHour, 0, 0, 0);
                        break;
                    case ViewModeType.WorkWeek:
                        // Work weeks begin on Monday whatever WeekStartDay is set to.
                        while (res.DayOfWeek != DayOfWeek.Monday)
                        {
                            res = res.AddDays(-1);
                        }
                        res = new DateTime(res.Year, res.Month, res.Day, multiDay.DayStartHour, 0, 0, 0);
                        break;
                    case ViewModeType.Custom:
                        res = new DateTime(current.Year, current.Month, current.Day, multiDay.DayStartHour, 0, 0, 0);
                        break;
                }
            }
            return res;
        }

        public static DateTime GetMultiDayViewEnd(MultiDayCalendar multiDay, DateTime current)
        {
            DateTime res = current;
            if (multiDay != null)
            {
                switch (multiDay.ViewMode)
                {
                    case ViewModeType.Day:
                        res = new DateTime(current.Year, current.Month, current.Day, multiDay.DayEndHour, 59, 59, 0);
                        break;
                    // E.g. Wednesday 2024-03-20 with a Sunday start: +7 gives 03-27, back to
                    // Sunday gives 03-24, and minus one gives Saturday 03-23. Starting a week
                    // ahead keeps this right when the date is itself the week start.
                    case ViewModeType.Week:
                        {
                            res = res.AddDays(7); // go to the next week
                            while ((int)res.DayOfWeek != (int)multiDay.WeekStartDay)
                            {
                                res = res.AddDays(-1);
                            }
                            res = res.AddDays(-1); // go to the prev day, will be the last day of the selected week
                            res = new DateTime(res.Year, res.Month, res.Day, multiDay.DayEndHour, 59, 59, 0);
                            break;
                        }
                    case ViewModeType.WorkWeek:
                        {
                            DateTime start = GetMultiDayViewStart(multiDay, current);
                            // Monday plus four days is Friday, so a work week spans five days.
                            res = start.AddDays(4);
                            res = new DateTime(res.Year, res.Month, res.Day, multiDay.DayEndHour, 59, 59, 0);
                            break;
                        }
                    case ViewModeType.Custom:
                        // Custom ranges span DaysCount days from the selected date; e.g. a
                        // DaysCount of 3 from Wednesday ends on Friday.
                        res = current.AddDays(multiDay.DaysCount - 1);
                        res = new DateTime(res.Year, res.Month, res.Day, multiDay.DayEndHour, 59, 59, 0);
                        break;
                }
            }
            return res;
        }
    }
}
