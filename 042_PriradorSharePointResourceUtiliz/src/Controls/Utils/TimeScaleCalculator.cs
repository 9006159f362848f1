/*
 * Converts between time-scale units (hours, days, weeks, months, years), dates and TimeSpans, and
 * measures or adds working time against an optional WorkTimeSchedule. A week is always 7 days;
 * ToScaleUnits and ToTimeSpan also fix a month at 30 days and a year at 365. With a null schedule
 * every hour counts as work. Otherwise the private helpers ask WorkTimeScheduleProvider for each
 * day's intervals, and the public work-time methods walk day by day over them. Week logic follows
 * the current UI culture's first day of week.
 */
namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Utils
{
    using System;
    using System.Globalization;
    using System.Linq;
    using System.Threading;
    using Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt;

    internal static class TimeScaleCalculator
    {
        internal static int GetHoursRemainingInDay(DateTime date)
        {
            // Looks only at the hour, so 13:45 gives 11 and midnight gives 24.
            return (24 - date.Hour);
        }

        /// <summary>
        /// Returns the time from midnight to the start of the day's work intervals, for example 8
        /// hours when they start at 08:00. It returns zero when there is no schedule or the
        /// provider returns null.
        /// </summary>
        private static TimeSpan GetWorkDayStartOffset(DateTime day, WorkTimeSchedule schedule)
        {
            if (schedule != null)
            {
                TimeIntervalCollection intervals = schedule.WorkTimeScheduleProvider(day.Date);
                if (intervals != null)
                {
                    return (intervals.Start - day.Date);
                }
            }
            return TimeSpan.Zero;
        }

        /// <summary>
        /// Converts only from weeks, days or hours, using 7 days per week and 24 hours per day: 2
        /// weeks give 336 hours and 36 hours give 1.5 days. A Months or Years target returns 1.0
        /// whatever the value, and a Months or Years source throws NotSupportedException.
        /// </summary>
        internal static double ConvertScaleUnits(TimeScaleType targetScale, TimeScaleType sourceScale, double value)
        {
            if (sourceScale == TimeScaleType.Weeks)
            {
                switch (targetScale)
                {
                    case TimeScaleType.Hours:
                        return ((value * 24.0) * 7.0);

                    case TimeScaleType.Days:
                        return (value * 7.0);

                    case TimeScaleType.Weeks:
                        return value;

                    case TimeScaleType.Months:
                    case TimeScaleType.Years:
                        return 1.0;
                }
            }
            else if (sourceScale == TimeScaleType.Days)
            {
                switch (targetScale)
                {
                    case TimeScaleType.Hours:
                        return (value * 24.0);

                    case TimeScaleType.Days:
                        return value;

                    case TimeScaleType.Weeks:
                        return (value / 7.0);

                    case TimeScaleType.Months:
                    case TimeScaleType.Years:
                        return 1.0;
                }
            }
            else if (sourceScale == TimeScaleType.Hours)
            {
                switch (targetScale)
                {
                    case TimeScaleType.Hours:
                        return value;

                    case TimeScaleType.Days:
                        return (value / 24.0);

                    case TimeScaleType.Weeks:
                        return (value / 168.0);

                    case TimeScaleType.Months:
                    case TimeScaleType.Years:
                        return 1.0;
                }
            }
            throw new NotSupportedException("Not yet supported 2");
        }

        /// <summary>
        /// Uses calendar arithmetic rather than fixed lengths. AddMonths puts January 31 plus one
        /// month on the last day of February. Any other enum value throws.
        /// </summary>
        internal static DateTime AddTimeScaleUnits(TimeScaleType scaleType, DateTime date, int count)
        {
            switch (scaleType)
            {
                case TimeScaleType.Hours:
                    return date.AddHours((double)count);

                case TimeScaleType.Days:
                    return date.AddDays((double)count);

                case TimeScaleType.Weeks:
                    return date.AddDays((double)(7 * count));

                case TimeScaleType.Months:
                    return date.AddMonths(count);

                case TimeScaleType.Years:
                    return date.AddYears(count);
            }
            throw new Exception(string.Format("Specified tsType:{0} not supported in AddTimeScaleUnit.", scaleType));
        }

        /// <summary>
        /// Returns the day's work hours times dayFraction: 24 × fraction without a schedule,
        /// otherwise the total length of that day's intervals × fraction. So 8 scheduled hours and
        /// 0.5 give 4. Where in the day the share falls is not considered, and a day the provider
        /// returns null for gives 0.
        /// </summary>
        private static double GetWorkHours(DateTime day, double dayFraction, WorkTimeSchedule schedule)
        {
            if (schedule == null)
            {
                return (24.0 * dayFraction);
            }
            TimeIntervalCollection intervals = schedule.WorkTimeScheduleProvider(day);
            if (intervals != null)
            {
                return (intervals.Duration.TotalHours * dayFraction);
            }
            return 0.0;
        }

        /// <summary>
        /// Share of the day's working time that falls between the from and to offsets. With a
        /// schedule of 8 working hours, 4 of them inside the range gives 0.5. Equal offsets give 0
        /// before any schedule lookup. A day without intervals has its work at its start: only a range
        /// that runs to the day's end counts, as 1.0.
        /// </summary>
        private static double GetWorkDayFraction(DateTime day, TimeSpan from, TimeSpan to, WorkTimeSchedule schedule)
        {
            if (from == to)
            {
                return 0.0;
            }
            if (schedule == null)
            {
                // The share is taken of the full 24 hours, so 06:00 to 18:00 gives 0.5.
                TimeSpan span = to - from;
                return (span.TotalHours / 24.0);
            }
            TimeInterval range = new TimeInterval(day + from, day + to);
            TimeSpan worked = TimeSpan.Zero;
            TimeIntervalCollection intervals = schedule.WorkTimeScheduleProvider(day);
            if (intervals != null)
            {
                foreach (TimeInterval interval in intervals)
                {
                    TimeInterval? intersection = interval.Intersect(range);
                    if (intersection.HasValue)
                    {
                        worked += intersection.Value.Duration;
                    }
                }
                // The divisor is the day's whole scheduled time, so the result is a share of that
                // day's work rather than of the range.
                return (worked.TotalHours / intervals.Duration.TotalHours);
            }
            return to < TimeSpan.FromHours(24.0) ? 0.0 : 1.0;
        }

        /// <summary>
        /// Moves start by an amount of working time. Without a schedule this is plain addition.
        /// Otherwise it goes forward through FinishTimeForWorkTime, or, for a negative duration,
        /// backward through StartTimeForWorkTime with the duration made positive.
        /// </summary>
        public static DateTime AddWorkTime(DateTime start, TimeSpan duration, WorkTimeSchedule schedule)
        {
            if (schedule == null)
            {
                return (start + duration);
            }
            if (duration >= TimeSpan.Zero)
            {
                return schedule.FinishTimeForWorkTime(start, duration);
            }
            return schedule.StartTimeForWorkTime(start, -duration);
        }

        /// <summary>
        /// Returns the days left in the week counting today, less today's elapsed hours. With
        /// Monday first, Wednesday 06:00 gives 7 - 2 - 0.25 = 4.75. Minutes are ignored.
        /// </summary>
        internal static double GetRemainingWeekFraction(DateTime date)
        {
            CultureInfo currentUICulture = Thread.CurrentThread.CurrentUICulture;
            int val = ((int)date.DayOfWeek) - ((int)currentUICulture.DateTimeFormat.FirstDayOfWeek);
            // DayOfWeek numbers Sunday as 0, so a Sunday in a Monday-first culture gives -1 here,
            // which becomes 6.
            if (val < 0)
            {
                val = 7 + val;
            }
            return (((7 - val) - (((double)date.Hour) / 24.0)));
        }

        /// <summary>
        /// Year and month sources use fixed factors: 365 days, 52 weeks and 12 months per year. A
        /// month is 30 days when converting to hours but 31 when converting to days. All other
        /// sources fall through to ConvertScaleUnits.
        /// </summary>
        internal static double ConvertYearMonthScaleUnits(TimeScaleType targetScale, TimeScaleType sourceScale, double value)
        {
            if (sourceScale == TimeScaleType.Years)
            {
                switch (targetScale)
                {
                    case TimeScaleType.Hours:
                        return ((((value * 365.0) * 24.0)));

                    case TimeScaleType.Days:
                        return (value * 365.0);

                    case TimeScaleType.Weeks:
                        return (value * 52.0);

                    case TimeScaleType.Months:
                        return (value * 12.0);

                    case TimeScaleType.Years:
                        return value;
                }
            }
            else if (sourceScale == TimeScaleType.Months)
            {
                switch (targetScale)
                {
                    case TimeScaleType.Hours:
                        return (((value * 30.0) * 24.0));

                    case TimeScaleType.Days:
                        return (value * 31.0);

                    case TimeScaleType.Weeks:
                        // A month counts as exactly 4 weeks, so 3 months give 12 weeks.
                        return (value * 4.0);

                    case TimeScaleType.Months:
                        return value;

                    case TimeScaleType.Years:
                        return (value / 12.0);
                }
            }
            // Weeks, days and hours sources therefore also return 1.0 for a Months or Years
            // target.
            return ConvertScaleUnits(targetScale, sourceScale, value);
        }

        /// <summary>
        /// Counts today as a whole day minus its elapsed part. In a 365-day year, January 1 00:00
        /// gives 365, December 31 00:00 gives 1 and December 31 12:00 gives 0.5.
        /// </summary>
        internal static double GetRemainingDaysInYear(DateTime date)
        {
            DateTime time = new DateTime(date.Year, 1, 1);
            TimeSpan span = time.AddYears(1).AddDays(-1.0) - date;
            return (span.TotalDays + 1.0);
        }

        /// <summary>
        /// Midnight stays as it is; any later time moves to the next midnight, so 10:00 becomes
        /// 00:00 the next day.
        /// </summary>
        public static DateTime RoundUpToNextDay(DateTime date)
        {
            if (date.Date < date)
            {
                return (date.Date + TimeSpan.FromDays(1.0));
            }
            return date;
        }

        /// <summary>
        /// Drops everything below the hour, then adds an hour if anything was dropped: 14:00:00
        /// stays as it is and 14:00:01 becomes 15:00.
        /// </summary>
        public static DateTime RoundUpToNextHour(DateTime date)
        {
            DateTime time = new DateTime(date.Year, date.Month, date.Day, date.Hour, 0, 0);
            if (time < date)
            {
                time += TimeSpan.FromHours(1.0);
            }
            return time;
        }

        /// <summary>
        /// Fixed-length counterpart of ToTimeSpan: 45 days give 1.5 months and 14 days give 2
        /// weeks. An unknown scale throws ArgumentOutOfRangeException.
        /// </summary>
        public static double ToScaleUnits(TimeScaleType baseScaleType, TimeSpan span)
        {
            switch (baseScaleType)
            {
                case TimeScaleType.Hours:
                    return span.TotalHours;

                case TimeScaleType.Days:
                    return span.TotalDays;

                case TimeScaleType.Weeks:
                    return (span.TotalDays / 7.0);

                case TimeScaleType.Months:
                    return (span.TotalDays / 30.0);

                case TimeScaleType.Years:
                    return (span.TotalDays / 365.0);
            }
            throw new ArgumentOutOfRangeException("baseScaleType", baseScaleType.ToString());
        }

        public static TimeSpan ToTimeSpan(TimeScaleType scaleType, double units)
        {
            switch (scaleType)
            {
                case TimeScaleType.Hours:
                    return TimeSpan.FromHours(units);

                case TimeScaleType.Days:
                    return TimeSpan.FromDays(units);

                case TimeScaleType.Weeks:
                    return TimeSpan.FromDays(units * 7.0);

                case TimeScaleType.Months:
                    return TimeSpan.FromDays(units * 30.0);

                case TimeScaleType.Years:
                    return TimeSpan.FromDays(units * 365.0);
            }
            throw new ArgumentOutOfRangeException("scaleType", scaleType.ToString());
        }

        /// <summary>
        /// Returns the working hours between positions fromUnit and toUnit, counted in scaleType
        /// units. The result is negative when toUnit lies before fromUnit. Only Hours and Days are
        /// handled; other scales throw NotSupportedException.
        /// </summary>
        public static double CountWorkUnits(TimeScaleType scaleType, DateTime start, double fromUnit, double toUnit, WorkTimeSchedule schedule)
        {
            double total = 0.0;
            DateTime day;
            double fromFloor;
            double toFloor;
            DateTime current;
            switch (scaleType)
            {
                case TimeScaleType.Hours:
                    {
                        if (schedule != null)
                        {
                            // For Hours, the schedule's Between measures work from start over
                            // toUnit - fromUnit hours. Without a schedule the difference itself is
                            // returned.
                            day = start + TimeSpan.FromHours(toUnit - fromUnit);
                            return schedule.Between(start, day).TotalHours;
                        }
                        return (toUnit - fromUnit);
                    }
                case TimeScaleType.Days:
                    fromFloor = Math.Floor(fromUnit);
                    toFloor = Math.Floor(toUnit);
                    if (fromFloor == toFloor)
                    {
                        return GetWorkHours(start, toUnit - fromUnit, schedule);
                    }
                    // Walks forward, treating start's date as the day holding fromUnit: first the
                    // rest of that day, then whole days, then the last day up to toUnit. With no
                    // schedule, 0.5 to 2.25 gives 12 + 24 + 6 = 42 hours.
                    if (toUnit > fromUnit)
                    {
                        current = start.Date;
                        total = GetWorkHours(current.Date, 1.0 - (fromUnit - fromFloor), schedule);
                        for (int i = ((int)Math.Floor(toUnit - fromFloor)) - 1; i >= 1; i--)
                        {
                            current += TimeSpan.FromDays(1.0);
                            total += GetWorkHours(current.Date, 1.0, schedule);
                        }
                        current += TimeSpan.FromDays(1.0);
                        return (total + GetWorkHours(current.Date, toUnit - toFloor, schedule));
                    }
                    // Walks backward in the mirrored way: the part of start's day before fromUnit,
                    // then whole days, then the last day from toUnit to its end, with the total
                    // negated. With no schedule, 2.5 to 0.25 gives 12 + 24 + 18 = 54, returned as
                    // -54.
                    day = start.Date;
                    total = GetWorkHours(day.Date, fromUnit - fromFloor, schedule);
                    for (int j = Math.Abs((int)Math.Floor(toUnit - fromFloor) + 1); j >= 1; j--)
                    {
                        day -= TimeSpan.FromDays(1.0);
                        total += GetWorkHours(day.Date, 1.0, schedule);
                    }
                    day -= TimeSpan.FromDays(1.0);
                    total += GetWorkHours(day.Date, 1.0 - (toUnit - toFloor), schedule);
                    return -total;
            }
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns the date reached by moving start by toUnit - fromUnit scale units of work. Only
        /// Hours and Days are handled; other scales throw NotSupportedException.
        /// </summary>
        public static DateTime AddWorkUnits(TimeScaleType scaleType, DateTime start, double fromUnit, double toUnit, WorkTimeSchedule schedule)
        {
            TimeSpan span;
            DateTime time;
            double fromFloor;
            double toFloor;
            DateTime day;
            switch (scaleType)
            {
                case TimeScaleType.Hours:
                    {
                        if (schedule != null)
                        {
                            span = TimeSpan.FromHours(toUnit - fromUnit);
                            time = start + span;
                            // With a schedule, the plain sum is handed to the schedule's
                            // GetNextStartOfWorking.
                            return schedule.GetNextStartOfWorking(time);
                        }
                        return (start + TimeSpan.FromHours(toUnit - fromUnit));
                    }
                case TimeScaleType.Days:
                    fromFloor = Math.Floor(fromUnit);
                    toFloor = Math.Floor(toUnit);
                    // When the positions fall on different days, the target day is counted from
                    // start's date. Its time is rebuilt as the day's work start plus its share of
                    // work hours, so start's own time of day is lost.
                    if (fromFloor != toFloor)
                    {
                        if (toUnit > fromUnit)
                        {
                            day = start.Date;
                            int daysForward = (int)Math.Floor(toUnit - fromFloor);
                            day += TimeSpan.FromDays((double)daysForward);
                            // For example, 0.3 to 2.5 lands two days after start's date. With no
                            // schedule the time is 12:00; with intervals from 08:00 totalling 8
                            // hours it is 08:00 + 4 h = 12:00.
                            return (day + (GetWorkDayStartOffset(day.Date, schedule) + TimeSpan.FromHours(GetWorkHours(day.Date, toUnit - toFloor, schedule))));
                        }
                        day = start.Date;
                        // Goes back ceil(fromFloor - toUnit) days, so 2.5 to 0.25 goes back 2
                        // days.
                        int daysBack = (int)Math.Ceiling(fromFloor - toUnit);
                        day -= TimeSpan.FromDays((double)daysBack);
                        return (day + (GetWorkDayStartOffset(day.Date, schedule) + TimeSpan.FromHours(GetWorkHours(day.Date, toUnit - toFloor, schedule))));
                    }
                    return (start + TimeSpan.FromHours(GetWorkHours(start, toUnit - fromUnit, schedule)));
            }
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns the work time between two dates in scaleType units. Out-of-order dates are
        /// swapped and the result is negated at the end. Hours ignore the schedule. Weeks and Years
        /// divide the Days result by 7 and 365, Months throws NotSupportedException, and a value
        /// outside the enum leaves the result at 0.
        /// </summary>
        public static double CountWorkUnitsBetween(TimeScaleType scaleType, DateTime start, DateTime end, WorkTimeSchedule schedule)
        {
            bool reversed = start > end;
            double result = 0.0;
            DateTime swap;
            if (reversed)
            {
                swap = end;
                end = start;
                start = swap;
            }
            switch (scaleType)
            {
                case TimeScaleType.Hours:
                    {
                        TimeSpan span = end - start;
                        result = span.TotalHours;
                        break;
                    }
                case TimeScaleType.Days:
                    if (end.Date != start.Date)
                    {
                        TimeSpan daySpan = end - start.Date;
                        // The total is the first day's share from start to midnight, plus each day
                        // in between as a full 1.0 whatever the schedule, plus the last day's
                        // share up to end. With no schedule, Monday 18:00 to Wednesday 06:00 gives
                        // 0.25 + 1 + 0.25 = 1.5.
                        result = (GetWorkDayFraction(start.Date, start - start.Date, TimeSpan.FromHours(24.0), schedule) + (daySpan.Days - 1.0));
                        result += GetWorkDayFraction(end.Date, TimeSpan.Zero, end - end.Date, schedule);
                        break;
                    }
                    result = GetWorkDayFraction(end.Date, start - start.Date, end - end.Date, schedule);
                    break;

                case TimeScaleType.Weeks:
                    result = (CountWorkUnitsBetween(TimeScaleType.Days, start, end, schedule) / 7.0);
                    break;

                case TimeScaleType.Months:
                    throw new NotSupportedException();

                case TimeScaleType.Years:
                    result = (CountWorkUnitsBetween(TimeScaleType.Days, start, end, schedule) / 365.0);
                    break;
            }
            if (reversed)
            {
                result = -result;
            }
            return result;
        }

        /// <summary>
        /// Steps back to the culture's first day of the week, keeping the time of day. With Monday
        /// first, Thursday 15:00 gives Monday 15:00.
        /// </summary>
        public static DateTime GetWeekStart(DateTime date)
        {
            CultureInfo currentUICulture = Thread.CurrentThread.CurrentUICulture;
            int days = ((int)date.DayOfWeek) - ((int)currentUICulture.DateTimeFormat.FirstDayOfWeek);
            if (days < 0)
            {
                days += 7;
            }
            return date.AddDays((double)-days);
        }

        public static int GetWeekNumber(DateTime date, CalendarWeekRule rule, DayOfWeek firstDayOfWeek)
        {
            return Thread.CurrentThread.CurrentUICulture.Calendar.GetWeekOfYear(date, rule, firstDayOfWeek);
        }

        public static int GetDaysInMonth(DateTime date)
        {
            return DateTime.DaysInMonth(date.Year, date.Month);
        }

        /// <summary>
        /// Works like GetRemainingDaysInYear for the month: April 30 00:00 gives 1 and April 1
        /// 12:00 gives 29.5.
        /// </summary>
        public static double GetRemainingDaysInMonth(DateTime date)
        {
            DateTime time = new DateTime(date.Year, date.Month, 1);
            TimeSpan span = time.AddMonths(1).AddDays(-1.0) - date;
            return (span.TotalDays + 1.0);
        }
    }
}
