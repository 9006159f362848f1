/*
 * Converts between calendar times and durations on a Gantt time scale of hours, days, weeks,
 * months or years, optionally following a WorkTimeSchedule. Without a schedule a day counts as 24
 * hours. With one, WorkTimeScheduleProvider returns a per-date entry that gives that day's working
 * span. The public converters GetWorkDuration, ConvertNormalTimeToDuration and
 * ConvertDurationToNormalTime rely on private per-day helpers, which scale a day's working hours
 * or intervals by a fraction of the day. The other members round times up to hour or day ends,
 * count days left in a week, month or year using the current UI culture, and map between units
 * with fixed factors.
 */
using System;
using System.Globalization;
using System.Threading;
using Prirador.SharePoint.GanttView.Controls.Gantt;

namespace Prirador.SharePoint.GanttView.Controls.Utils
{
    /// <summary>
    /// Static class with Date Utilities
    /// </summary>
    static class DateUtil
    {

        #region core

        /// <summary>
        /// Counts whole hours and ignores minutes: 00:45 gives 24, 23:10 gives 1.
        /// </summary>
        internal static int RemainingHoursInDay (DateTime time)
        {

            return 24 - time.Hour;
        }
        /// <summary>
        /// Despite its use as an added offset, this returns how far the day's scheduled entry
        /// starts after midnight, or zero when there is no schedule or no entry for that date.
        /// </summary>
        static TimeSpan InternalRemainingWorkTimeInDay(DateTime time, WorkTimeSchedule schedule)
        {
            if (schedule != null)
            {
                var ds = schedule.WorkTimeScheduleProvider(time.Date);
                if (ds != null)
                {
                    // For an entry starting at 09:00 this is 9 hours, so callers land on the first
                    // working moment of the day.
                    TimeSpan startTime = ds.Start - time.Date;
                    return startTime;
                }
            }
            return TimeSpan.Zero;
        }
        /// <summary>
        /// Scales a value between hour, day and week units using 24 hours per day and 7 days per
        /// week; for example, 48 hours to Days gives 2, and 2 weeks to Hours gives 336.
        /// </summary>
        internal static double InternalConvertBaseTypeImplicit(TimeScaleType targetScaleType, TimeScaleType baseScaleType, double value)
        {
            switch (baseScaleType)
            {
                case TimeScaleType.Hours:
                    switch (targetScaleType)
                    {
                        case TimeScaleType.Hours:
                            return value;
                        case TimeScaleType.Days:
                            return value / 24;
                        case TimeScaleType.Weeks:
                            return value / (24 * 7);
                        case TimeScaleType.Months:
                        case TimeScaleType.Years:
                            return 1;
                    }
                    break;
                case TimeScaleType.Weeks:
                    switch (targetScaleType)
                    {
                        case TimeScaleType.Hours:
                            return value * 24 * 7;
                        case TimeScaleType.Days:
                            return value * 7;
                        case TimeScaleType.Weeks:
                            return value;
                        case TimeScaleType.Months:
                        case TimeScaleType.Years:
                            return 1;
                    }
                    break;
                case TimeScaleType.Days:
                    switch (targetScaleType)
                    {
                        case TimeScaleType.Hours:
                            return value * 24;
                        case TimeScaleType.Days:
                            return value;
                        case TimeScaleType.Weeks:
                            return value / 7;
                        case TimeScaleType.Months:
                        case TimeScaleType.Years:
                            return 1;
                    }
                    break;
            }
            // Reached for Months or Years as the base unit, which InternalConvertMonthYear handles
            // before delegating here.
            throw new NotSupportedException("Not yet supported 2");
        }


        /// <summary>
        /// Weeks are added as 7 days each, while months and years use calendar arithmetic, so Jan
        /// 31 plus one month is clamped to the end of February.
        /// </summary>
        internal static DateTime AddTimeScaleUnit(TimeScaleType scaleType, DateTime dt, int numUnit)
        {
            switch (scaleType)
            {
                case TimeScaleType.Hours:
                    return dt.AddHours(numUnit);
                case TimeScaleType.Days:
                    return dt.AddDays(numUnit);
                case TimeScaleType.Weeks:
                    return dt.AddDays(numUnit * 7);
                case TimeScaleType.Months:
                    return dt.AddMonths(numUnit);
                case TimeScaleType.Years:
                    return dt.AddYears(numUnit);
                default:
                    throw new Exception(String.Format("Specified tsType:{0} not supported in AddTimeScaleUnit.", scaleType));
            }
        }

        /// <summary>
        /// Returns hours, not days: the day's working length times the fraction multiplier. With an
        /// 8-hour scheduled day and multiplier 0.5 this gives 4; with no schedule it gives 12; a
        /// date with no entry gives 0.
        /// </summary>
        private static double InternalWorkTimeInDate(DateTime dt, double multiplier, WorkTimeSchedule schedule)
        {
            if (schedule == null)
                return 24d * multiplier;

            var wtds = schedule.WorkTimeScheduleProvider(dt);
            if (wtds != null)
            {
                double hours = wtds.Duration.TotalHours * multiplier;
                return hours;
            }

            return 0;
        }

        /// <summary>
        /// Returns the covered fraction of the day's working time between two offsets from midnight
        /// of begin, not a number of hours.
        /// </summary>
        private static double InternalWorkTimeBetweenDateTimes(DateTime begin, TimeSpan beginTimeInDay, TimeSpan endTimeInDay, WorkTimeSchedule schedule)
        {
            if (beginTimeInDay == endTimeInDay) // Trap for 0-duration times.
                return 0;

            if (schedule == null)
                return (endTimeInDay - beginTimeInDay).TotalHours / 24;

            var interval = new TimeInterval(begin + beginTimeInDay, begin + endTimeInDay);

            TimeSpan workTimeInDay = TimeSpan.Zero;

            var wtds = schedule.WorkTimeScheduleProvider(begin);
            // A date with no schedule entry counts as zero, and as one whole day only for a
            // range that runs to the day's end, as in 042's TimeScaleCalculator.
            if (wtds == null)
            {
                return endTimeInDay < TimeSpan.FromHours(24) ? 0 : 1;
            }

            // Each scheduled work interval of the day is clipped to the requested range, and the
            // overlaps are summed.
            foreach (var item in wtds)
            {
                var time = item.Intersect(interval);
                if (time.HasValue)
                {
                    workTimeInDay += time.Value.Duration;
                }
            }

            // With work 09:00–12:00 and 13:00–17:00 (7 hours) and a range 00:00–15:00, the overlap
            // is 3 + 2 = 5 hours, giving 5/7.
            double result = workTimeInDay.TotalHours / wtds.Duration.TotalHours;

            return result;
        }

        // Convert duration to dates.
        public static DateTime AddTimeSpanToTime(DateTime start, TimeSpan span, WorkTimeSchedule schedule)
        {
            // A schedule walks only through working time; a negative span is passed as its
            // positive magnitude to the backward conversion.
            if (schedule == null)
            {
                return start + span;
            }
            else if (span >= TimeSpan.Zero)
            {
                return schedule.ConvertForward(start, span);
            }
            else
            {
                return schedule.ConvertBackward(start, -span);
            }
        }

        /// <summary>
        /// Day of week index at specific time, based on first day of week in current culture
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        internal static double DaysInWeekBack(DateTime dt)
        {
            CultureInfo ci = Thread.CurrentThread.CurrentUICulture;
            // Shifts DayOfWeek so that the culture's first day is index 0, wrapping negatives into
            // 0..6.
            int dayIndex = (int)dt.DayOfWeek - (int)ci.DateTimeFormat.FirstDayOfWeek;
            if (dayIndex < 0)
            {
                dayIndex = 7 + dayIndex; 
            }
            // Days left in the week including the unused part of today: with Monday first,
            // Wednesday 12:00 has index 2 and gives 7 − 2 − 0.5 = 4.5.
            return 7 - dayIndex - (dt.Hour)/24d;
        }

        /// <summary>
        /// Handles Years and Months sources with fixed factors: 365 days, 52 weeks and 12 months
        /// per year; 30×24 hours, 31 days and 4 weeks per month. Other sources fall through to the
        /// hour/day/week converter.
        /// </summary>
        internal static double InternalConvertMonthYear(TimeScaleType toType, TimeScaleType fromType, double value)
        {
            switch (fromType)
            {
                case TimeScaleType.Years:
                    switch (toType)
                    {
                        case TimeScaleType.Hours:
                            return value * 365 * 24;
                        case TimeScaleType.Days:
                            return value * 365;
                        case TimeScaleType.Weeks:
                            return value * 52;
                        case TimeScaleType.Months:
                            return value * 12;
                        case TimeScaleType.Years:
                            return value;
                    }
                    break;
                case TimeScaleType.Months:
                    switch (toType)
                    {
                        case TimeScaleType.Hours:
                            return (value * 30 * 24);
                        case TimeScaleType.Days:
                            return (value * 31);
                        case TimeScaleType.Weeks:
                            return (value * 4);
                        case TimeScaleType.Months:
                            return value;
                        case TimeScaleType.Years:
                            return value / 12;
                    }
                    break;
            }

            return InternalConvertBaseTypeImplicit(toType, fromType, value);
        }

        /// <summary>
        /// Day index of current year
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        internal static double DaysInYearBack(DateTime dt)
        {
            DateTime tmp = new DateTime(dt.Year, 1, 1);
            // Measures up to midnight starting Dec 31, then adds one day for the final day: Dec 31
            // 00:00 gives 1, and Jan 1 00:00 in a 365-day year gives 365.
            TimeSpan ts = tmp.AddYears(1).AddDays(-1) - dt;
            return ts.TotalDays + 1;
        }

        /// <summary>
        /// Rounds now time to end Day if hour not zero
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        public static DateTime GetEndDay(DateTime dt)
        {
            // Any time past midnight moves to the next midnight, so 10:30 becomes 00:00 of the
            // following day, while an exact midnight stays unchanged.
            if (dt.Date < dt)
                return dt.Date + TimeSpan.FromDays(1);
            return dt;
        }

        /// <summary>
        /// Rounds now time to end hour if minute/second not zero
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        public static DateTime GetEndHour(DateTime dt)
        {
            // Truncating also drops milliseconds, so 10:00:00.5 rounds up to 11:00, while 10:00:00
            // stays unchanged.
            var end = new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, 0, 0);
            if (end < dt)
                end += TimeSpan.FromHours(1);
            return end;
        }

        /// <summary>
        /// Convert a TimeSpan to the equivalent time in whole completion units.
        /// </summary>
        /// <param name="taskBaseScaleType"></param>
        /// <param name="span"></param>
        /// <returns></returns>
        public static double ConvertTimeToWhole(TimeScaleType taskBaseScaleType, TimeSpan span)
        {
            switch (taskBaseScaleType)
            {
                case TimeScaleType.Hours:
                    return span.TotalHours;
                case TimeScaleType.Days:
                    return span.TotalDays;
                case TimeScaleType.Weeks:
                    // 365 / 52 is integer division, so the divisor is 7: a span of 14 days gives 2
                    // weeks.
                    return span.TotalDays / (365 / 52);
                case TimeScaleType.Months:
                    // Months and years use fixed 30- and 365-day lengths, matching
                    // ConvertWholeDurationToTimeSpan.
                    return span.TotalDays / 30;
                case TimeScaleType.Years:
                    return span.TotalDays / 365;
                default:
                    throw new ArgumentOutOfRangeException("baseScaleType", taskBaseScaleType.ToString());
            }
        }

        /// <summary>
        /// Convert from delta time to timespan.
        /// </summary>
        /// <param name="scaleType"></param>
        /// <param name="durationWhole"></param>
        /// <returns></returns>
        public static TimeSpan ConvertWholeDurationToTimeSpan(TimeScaleType scaleType, double durationWhole)
        {
            switch (scaleType)
            {
                case TimeScaleType.Hours:
                    return TimeSpan.FromHours(durationWhole);
                case TimeScaleType.Days:
                    return TimeSpan.FromDays(durationWhole);
                case TimeScaleType.Weeks:
                    return TimeSpan.FromDays(durationWhole * 7);
                case TimeScaleType.Months:
                    return TimeSpan.FromDays(durationWhole * 30);  // We can't convert month/days for all cases. this is the approximation.
                case TimeScaleType.Years:
                    return TimeSpan.FromDays(durationWhole * 365);
                default:
                    throw new ArgumentOutOfRangeException("scaleType", scaleType.ToString());
            }

        }
        /// <summary>
        /// Converts a time difference in canonical units (hours) to delta units.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="normTime"></param>
        /// <param name="normOffset"></param>
        /// <param name="deltaOffset"></param>
        /// <param name="cal"></param>
        /// <returns></returns>
        public static double ConvertNormalTimeToDuration(
            TimeScaleType type,
            DateTime normTime,
            double normOffset,
            double deltaOffset,
            WorkTimeSchedule cal)
        {
            // Offsets are positions on the scale in the unit given by type; the returned value is
            // a span in work hours, negative when deltaOffset lies before normOffset.
            double result = 0;

            switch (type)
            {
                // This one is easy because it is in the native unit.
                case TimeScaleType.Hours:
                    if (cal != null)
                    {
                        // With a calendar, only working hours between normTime and the shifted
                        // time are counted.
                        var dest = normTime + TimeSpan.FromHours(deltaOffset - normOffset);
                        return cal.GetWorkTimeBetween(normTime, dest).TotalHours;
                    }
                    else
                    {
                        return (deltaOffset - normOffset);
                    }


                case TimeScaleType.Days:
                    // The integer part of an offset is a day index; the fractional part is the
                    // position within that day.
                    double normalStart = Math.Floor(normOffset);
                    double normalFinish = Math.Floor(deltaOffset);
                    if (normalStart != normalFinish)
                    {
                        if (deltaOffset > normOffset)
                        {
                            var dt = normTime.Date;
                            // Counts the rest of the start day from its fractional position. Trace
                            // without a calendar, normOffset 0.5 and deltaOffset 2.25: 0.5 × 24 =
                            // 12 hours.
                            result = InternalWorkTimeInDate(dt.Date, 1 - (normOffset - normalStart), cal);
                            // Start at the next day after the base day, and
                            // count up to, but not including, the finish time.
                            int finHours = (int)Math.Floor(deltaOffset - normalStart);
                            // finHours is the number of days crossed; the days strictly between
                            // contribute full working days. In the trace, finHours = 2, so day 1
                            // adds 24 hours.
                            for (int i = 1; i <= finHours - 1; i++)
                            {
                                dt = dt + TimeSpan.FromDays(1);
                                result = result + InternalWorkTimeInDate(dt.Date, 1, cal);
                            }
                            // Add any remainder from the last full day.
                            dt = dt + TimeSpan.FromDays(1);
                            // In the trace, the final day adds 0.25 × 24 = 6, for a total of 42
                            // hours, which equals 1.75 days.
                            return result + InternalWorkTimeInDate(dt.Date, deltaOffset - normalFinish, cal);
                        }
                        else
                        {
                            var dt = normTime.Date;
                            // Going backwards, the part of the start day before normOffset is
                            // counted first. Trace, normOffset 2.5 and deltaOffset 0.25: 0.5 × 24
                            // = 12 hours.
                            result = InternalWorkTimeInDate(dt.Date, normOffset - normalStart, cal);
                            // In the trace, diff = |floor(0.25 − 2) + 1| = 1, so one full day (24
                            // hours) is added, and the finish day adds (1 − 0.25) × 24 = 18.
                            int diff = Math.Abs((int)Math.Floor(deltaOffset - normalStart) + 1);
                            for (int i = 1; i <= diff; i++)
                            {
                                dt = dt - TimeSpan.FromDays(1);
                                result = result + InternalWorkTimeInDate(dt.Date, 1, cal);
                            }
                            dt = dt - TimeSpan.FromDays(1);
                            result = result + InternalWorkTimeInDate(dt.Date, 1 - (deltaOffset - normalFinish), cal);
                            // The trace gives −54 hours, the sign showing the backward direction.
                            return -result;
                        }
                    }
                    else
                    {
                        // Under 24 hours, just return the interval.
                        return InternalWorkTimeInDate(normTime, deltaOffset - normOffset, cal);
                    }

                // Only Hours and Days are supported; each of the larger units throws.
                case TimeScaleType.Weeks: throw new NotSupportedException();
                case TimeScaleType.Months: throw new NotSupportedException();
                case TimeScaleType.Years: throw new NotSupportedException();
            }
            throw new NotSupportedException();

        }

        public static DateTime ConvertDurationToNormalTime(
            TimeScaleType type,
            DateTime normTime,
            double normOffset,
            double deltaOffset,
            WorkTimeSchedule cal)
        {

            TimeSpan interval;

            switch (type)
            {
                // This one is easy because it is in the native unit.
                case TimeScaleType.Hours:
                    if (cal != null)
                    {
                        interval = TimeSpan.FromHours(deltaOffset - normOffset);
                        DateTime dest = normTime + interval;
                        // The calendar maps the raw shifted time onto a working time.
                        DateTime result = cal.GetActiveDate(dest);
                        return result;
                    }
                    else
                    {
                        return normTime + TimeSpan.FromHours(deltaOffset - normOffset);
                    }


                case TimeScaleType.Days:
                    {
                        double normalStart = Math.Floor(normOffset);
                        double normalFinish = Math.Floor(deltaOffset);
                        if (normalStart != normalFinish)
                        {
                            if (deltaOffset > normOffset)
                            {
                                var time = normTime.Date;
                                // dif is how many whole days the target lies after the start day.
                                // Without a calendar, normOffset 0.5 and deltaOffset 2.25 give dif
                                // = 2.
                                int dif = (int)Math.Floor(deltaOffset - normalStart);

                                time = time + TimeSpan.FromDays(dif);

                                // Adds the day's first-work offset plus the fractional part of
                                // deltaOffset times the day's working hours; in the trace this is
                                // 0 + 0.25 × 24, giving 06:00 two days later.
                                return time + (InternalRemainingWorkTimeInDay(time.Date, cal) + TimeSpan.FromHours(InternalWorkTimeInDate(time.Date, deltaOffset - normalFinish, cal)));
                            }
                            else
                            {

                                var time = normTime.Date;
                                // For normOffset 2.5 and deltaOffset 0.25, diff = ceil(1.75) = 2,
                                // giving 06:00 two days earlier.
                                int diff = (int)Math.Ceiling(normalStart - deltaOffset);
                                time = time - TimeSpan.FromDays(diff);
                                return time + InternalRemainingWorkTimeInDay(time.Date, cal) + TimeSpan.FromHours(InternalWorkTimeInDate(time.Date, deltaOffset - normalFinish, cal));
                            }
                        }
                        else
                        {
                            // Under 24 hours, just return deltaTime
                            return normTime + TimeSpan.FromHours(InternalWorkTimeInDate(normTime, deltaOffset - normOffset, cal));
                        }
                    }

                case TimeScaleType.Weeks: throw new NotSupportedException();
                case TimeScaleType.Months: throw new NotSupportedException();
                case TimeScaleType.Years: throw new NotSupportedException();
            }

            throw new NotSupportedException();
        }

        public static double GetWorkDuration(TimeScaleType type, DateTime start, DateTime finish, WorkTimeSchedule cal)
        {
            // The endpoints are swapped into order so that each case computes a non-negative
            // value, which is negated at the end for a reversed range.
            bool isReverse = start > finish;
            double duration = 0;
            DateTime temp;
            if (isReverse)
            {
                temp = finish;
                finish = start;
                start = temp;
            }
            TimeSpan span, nDays;
            double completionSpan;
            switch (type)
            {
                case TimeScaleType.Hours:
                    // Hours ignore the calendar and return the raw elapsed time.
                    span = finish - start;
                    duration = span.TotalHours;
                    break;
                case TimeScaleType.Days:
                    if (finish.Date != start.Date)
                    {
                        // nDays.Days counts the midnights between the two dates, so the days
                        // strictly between them are counted as (nDays.Days − 1) whole days
                        // regardless of the schedule.
                        nDays = finish - start.Date;
                        completionSpan = InternalWorkTimeBetweenDateTimes(
                            start.Date,
                            start - start.Date,
                            TimeSpan.FromHours(24),
                          cal) + (nDays.Days - 1);
                        // Example without a calendar, Mon 18:00 to Wed 06:00: 6/24 + 1 + 6/24 =
                        // 1.5 days.
                        completionSpan += InternalWorkTimeBetweenDateTimes(
                            finish.Date,
                            TimeSpan.Zero,
                            finish - finish.Date,
                          cal);
                        duration = completionSpan;
                    }
                    else
                    {
                        duration = InternalWorkTimeBetweenDateTimes(
                          finish.Date,
                          start - start.Date,
                          finish - finish.Date,
                          cal);
                    }
                    break;
                case TimeScaleType.Weeks:
                    // Weeks and years are derived from the day count, using 7 and 365 days.
                    duration =       GetWorkDuration(TimeScaleType.Days, start, finish, cal) / 7;
                    break;
                case TimeScaleType.Months:
                    throw new NotSupportedException();             
                case TimeScaleType.Years:
                    duration = GetWorkDuration(TimeScaleType.Days, start, finish, cal) / 365;
                    break;
            }

            if (isReverse)
                duration = -duration;

            return duration;
        }
        /// <summary>
        /// Returns the first day of the current week, based on current culture.FirstDayOfWeek  
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        public static DateTime FirstDayOfWeek(DateTime dt)
        {
            CultureInfo ci = Thread.CurrentThread.CurrentUICulture;
            int dayIndex = (int)dt.DayOfWeek - (int)ci.DateTimeFormat.FirstDayOfWeek;
            if (dayIndex < 0)
            {
                dayIndex = 7 + dayIndex;
            }
            // Subtracts whole days only, so the time of day is kept: with Monday first, Thursday
            // 15:00 gives Monday 15:00.
            return dt.AddDays(-dayIndex);
        }

        public static int GetWeek(DateTime time, CalendarWeekRule rule, DayOfWeek firstDayOfWeek)
        {
            CultureInfo ci = Thread.CurrentThread.CurrentUICulture;
            // Only the calendar comes from the UI culture; the week rule and first day come from
            // the arguments.
            return ci.Calendar.GetWeekOfYear(time, rule, firstDayOfWeek);
        }

        /// <summary>
        /// Returns the count of days in the current month
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        public static int DaysInMonth(DateTime dt)
        {
            return DateTime.DaysInMonth(dt.Year, dt.Month);
        }

        /// <summary>
        /// Day index of current month
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        public static double DaysInMonthBack(DateTime dt)
        {
            var tmp = new DateTime(dt.Year, dt.Month, 1);
            // Measures up to midnight starting the month's last day, plus one: Jan 30 12:00 gives
            // 0.5 + 1 = 1.5.
            TimeSpan ts = tmp.AddMonths(1).AddDays(-1) - dt;
            return ts.TotalDays + 1;
        }
        #endregion
    }
}
