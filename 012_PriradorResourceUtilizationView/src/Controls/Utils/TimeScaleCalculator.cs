/*
 * Converts amounts between hour, day, week, month and year scale units, shifts dates by such
 * units, and measures or adds time against an optional WorkTimeSchedule. Without a schedule a day
 * counts as 24 work hours; with one, a day's work time comes from the interval collection that
 * schedule.WorkTimeScheduleProvider returns for it. The private helpers GetWorkHours,
 * GetWorkDayFraction and GetWorkDayStartOffset do the per-day work behind CountWorkUnits,
 * AddWorkUnits and CountWorkUnitsBetween, which split fractional positions into a whole day index
 * and a part of that day. Week helpers read the first day of week from the calling thread's UI
 * culture.
 */
using System;
using System.Globalization;
using System.Linq;
using Prirador.ResourceUtilization.View.Controls.Gantt;
using System.Threading;

namespace Prirador.ResourceUtilization.View.Controls.Utils
{
    /// <summary>
    /// Has no fields, so no call depends on an earlier one; the week helpers do depend on the
    /// calling thread through its current UI culture.
    /// </summary>
    static class TimeScaleCalculator
    {
        #region Properties

        /// <summary>
        /// Counts the current hour as whole and ignores minutes: 13:45 gives 24 - 13 = 11, and
        /// midnight gives 24.
        /// </summary>
        internal static int GetHoursLeftInDay(DateTime date)
        {
            return (24 - date.Hour);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns how far after midnight the day's work intervals begin, for example 8 hours when
        /// they start at 08:00; with no schedule or no interval collection for that day it returns
        /// zero, so the day is treated as starting at midnight. AddWorkUnits adds this offset
        /// before placing a part of a day.
        /// </summary>
        private static TimeSpan GetWorkDayStartOffset(DateTime date, WorkTimeSchedule schedule)
        {
            if (schedule != null)
            {
                TimeIntervalCollection intervals = schedule.WorkTimeScheduleProvider(date.Date);
                if (intervals != null)
                {
                    return (intervals.Start - date.Date);
                }
            }
            return TimeSpan.Zero;
        }

        /// <summary>
        ///     Converts specified value to different unit. 
        /// </summary>
        /// <param name="targetScale">New ScaleType</param>
        /// <param name="sourceScale">Original ScaleType</param>
        /// <param name="value">Number of original units</param>
        /// <returns>Number of new units</returns>
        internal static double ConvertScaleValue(TimeScaleType targetScale, TimeScaleType sourceScale, double value)
        {
            // Uses fixed factors among hours, days and weeks, so 3 weeks to hours is 3 * 24 * 7 =
            // 504 and 36 hours to days is 1.5. A Months or Years target yields 1 whatever the
            // value. A source other than these three, or a target outside the listed cases, leaves
            // the if chain and reaches the exception.
            if (sourceScale == TimeScaleType.Weeks)
                switch (targetScale)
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
            else if (sourceScale == TimeScaleType.Days)
                switch (targetScale)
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
            else if (sourceScale == TimeScaleType.Hours)
                switch (targetScale)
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

            throw new NotSupportedException("Not yet supported 2");
        }

        /// <summary>
        /// Safe way to add time scale units
        /// </summary>
        /// <param name="scaleType">type to add</param>
        /// <param name="start">start</param>
        /// <param name="period">period</param>
        /// <returns>new shifted date-time</returns>
        internal static DateTime AddTimeScaleUnits(TimeScaleType scaleType, DateTime start, int period)
        {
            // Relies on DateTime calendar arithmetic, so months and years follow real calendar
            // lengths and AddMonths clamps to the month's last day (January 31 plus one month
            // lands at the end of February); a week is 7 days. A negative period moves backwards,
            // and a result outside the DateTime range throws from the DateTime method.
            switch (scaleType)
            {
                case TimeScaleType.Hours:
                    return start.AddHours(period);
                case TimeScaleType.Days:
                    return start.AddDays(period);
                case TimeScaleType.Weeks:
                    return start.AddDays(7 * period);
                case TimeScaleType.Months:
                    return start.AddMonths(period);
                case TimeScaleType.Years:
                    return start.AddYears(period);
            }
            throw new Exception(string.Format("Specified tsType:{0} not supported in AddTimeScaleUnit.", scaleType));
        }

        /// <summary>
        /// Gives the work hours in a fraction days of one day by scaling the day's whole work time
        /// linearly: without a schedule 24 * days, with one the total duration of that day's
        /// intervals times days, so 8 work hours and days = 0.5 give 4. A day whose provider
        /// returns no collection yields 0 whatever days is.
        /// </summary>
        private static double GetWorkHours(DateTime date, double days, WorkTimeSchedule schedule)
        {
            if (schedule == null)
            {
                return 24 * days;
            }
            else
            {
                TimeIntervalCollection intervals = schedule.WorkTimeScheduleProvider(date);
                if (intervals != null)
                {
                    return intervals.Duration.TotalHours * days;
                }
            }

            return 0;
        }

        /// <summary>
        /// Returns the share of a day's work time lying between the offsets from and to after
        /// midnight. Without a schedule it is a plain clock share, 06:00 to 18:00 giving 12 / 24 =
        /// 0.5. With one, each interval is intersected with the range and the overlaps summed, so
        /// intervals 09:00-12:00 and 13:00-17:00 with a range from 11:00 to 24:00 give (1 + 4) / 7.
        /// </summary>
        private static double GetWorkDayFraction(DateTime day, TimeSpan from, TimeSpan to, WorkTimeSchedule schedule)
        {
            if (from == to)
                return 0;

            if (schedule == null)
            {
                var span = to - from;
                return span.TotalHours / 24.0;
            }

            // Adding the offsets to the day's midnight lets a to of 24 hours reach the next
            // midnight, so the day's last interval can be covered in full.
            TimeInterval range = new TimeInterval(day + from, day + to);
            TimeSpan workTime = TimeSpan.Zero;
            TimeIntervalCollection localTimeIntervals = schedule.WorkTimeScheduleProvider(day);
            if (localTimeIntervals == null)
            {
                // A day with no interval collection has no work time, so all of it falls at the
                // day's start: only a range that runs to the day's end counts, as one whole unit
                // (the days between are counted whole by the callers).
                return to < TimeSpan.FromHours(24) ? 0 : 1;
            }

            foreach (TimeInterval item in localTimeIntervals)
            {
                var result = item.Intersect(range);
                if (result.HasValue)
                {
                    workTime += result.Value.Duration;
                }
            }

            return workTime.TotalHours / localTimeIntervals.Duration.TotalHours;
        }

        /// <summary>
        /// Shifts date/time by time span using work schedule
        /// </summary>
        /// <param name="date">Date/Time to Shift</param>
        /// <param name="span">Time Span to add</param>
        /// <param name="schedule">Work Time Schedule</param>
        /// <returns>Shifted Date/Time</returns>
        public static DateTime AddWorkTime(DateTime date, TimeSpan span, WorkTimeSchedule schedule)
        {
            // With no schedule the span is plain clock time. Otherwise the sign picks the schedule
            // method, and a negative span is negated so SubtractWorkTimeSpan receives a positive
            // amount; a zero span goes to AddWorkTimeSpan.
            if (schedule == null)
            {
                return (date + span);
            }
            else
            {
                if (span >= TimeSpan.Zero)
                {
                    return schedule.AddWorkTimeSpan(date, span);
                }
                else
                {
                    return schedule.SubtractWorkTimeSpan(date, -span);
                }
            }
        }

        /// <summary>
        /// Returns the days left in the week from the date's hour to the week's end: the weekday
        /// distance from the culture's first day of week is wrapped into 0..6, then the elapsed
        /// hours of the day are taken off. With Monday first, Wednesday 12:30 gives offset 3 - 1 =
        /// 2 and 7 - 2 - 12 / 24 = 4.5, minutes being ignored.
        /// </summary>
        internal static double GetWeekFraction(DateTime date)
        {
            CultureInfo culture = Thread.CurrentThread.CurrentUICulture;

            int offset = (int)date.DayOfWeek - (int)culture.DateTimeFormat.FirstDayOfWeek;
            // DayOfWeek numbers Sunday as 0, so a weekday before the first day in that order gives
            // a negative difference; adding 7 wraps it, Sunday with Monday first giving -1 + 7 =
            // 6.
            if (offset < 0)
                offset = 7 + offset;

            return (7 - offset) - date.Hour / 24.0;
        }

        /// <summary>
        /// Converts specified value to different unit. Exact conversion not always possible.
        /// </summary>
        /// <param name="targetScale">New ScaleType</param>
        /// <param name="sourceScale">Original ScaleType</param>
        /// <param name="value">Number of original units</param>
        /// <returns>Number of new units</returns>
        internal static double ConvertMonthYearScale(TimeScaleType targetScale, TimeScaleType sourceScale, double value)
        {
            // Year and month sources use fixed factors: a year is 365 days, 52 weeks or 12 months,
            // and a month is 30 days when converted to hours, 31 when converted to days and 4
            // weeks; a month source with a Years target yields 1. Any other source goes to
            // ConvertScaleValue, which handles hours, days and weeks and throws for the rest.
            if (sourceScale == TimeScaleType.Years)
                switch (targetScale)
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
            else if (sourceScale == TimeScaleType.Months)
                switch (targetScale)
                {
                    case TimeScaleType.Hours:
                        return value * 30 * 24; // 30 days
                    case TimeScaleType.Days:
                        return value * 31; // 31 days
                    case TimeScaleType.Weeks:
                        return value * 4; // 4 weeks
                    case TimeScaleType.Months:
                        return value;
                    case TimeScaleType.Years:
                        return 1;
                }
            return ConvertScaleValue(targetScale, sourceScale, value);
        }

        /// <summary>
        /// Counts days from the date to the next New Year midnight as the year's last day at
        /// midnight minus the date, plus one: December 30 12:00 gives 0.5 + 1 = 1.5, and January 1
        /// 00:00 gives 365, or 366 in a leap year.
        /// </summary>
        internal static double GetRemainingDaysInYear(DateTime date)
        {
            var yearStart = new DateTime(date.Year, 1, 1);
            var remaining = yearStart.AddYears(1).AddDays(-1) - date;
            return (remaining.TotalDays + 1);
        }

        /// <summary>
        /// Round up to next day
        /// </summary>
        /// <param name="date">date to round up</param>
        /// <returns>rounded up date</returns>
        public static DateTime CeilToDay(DateTime date)
        {
            // A date already at midnight is returned unchanged; any later time of day moves to the
            // next midnight, so 10:00 becomes the following day at 00:00.
            if (date.Date < date)
            {
                return date.Date + TimeSpan.FromDays(1);
            }
            else
            {
                return date;
            }
        }

        /// <summary>
        /// Round up date by one hour
        /// </summary>
        /// <param name="date">date to round up</param>
        /// <returns>rounded up date</returns>
        public static DateTime CeilToHour(DateTime date)
        {
            // Building the hour from its parts drops minutes, seconds and smaller units; the hour
            // is added back only if something was dropped, so 10:00:00.001 becomes 11:00 while
            // 10:00 stays, and 23:30 rolls over to the next day's 00:00.
            DateTime rounded = new DateTime(date.Year, date.Month, date.Day, date.Hour, 0, 0);

            if (rounded < date)
            {
                rounded += TimeSpan.FromHours(1);
            }

            return rounded;
        }

        /// <summary>
        /// Converts TimeSpan to double , taking into account specified base scale
        /// </summary>
        /// <param name="baseScaleType">Base scale</param>
        /// <param name="span">TimeSpan to convert</param>
        /// <returns>Resulting double</returns>
        public static double ConvertTimeSpanToScale(TimeScaleType baseScaleType, TimeSpan span)
        {
            // Months and years use fixed lengths of 30 and 365 days, the same factors as
            // ConvertScaleToTimeSpan, so converting there and back gives the same value apart from
            // rounding; 45 days on the Months scale gives 1.5. A value outside the five cases
            // throws.
            switch (baseScaleType)
            {
                case TimeScaleType.Hours:
                    return span.TotalHours;
                case TimeScaleType.Days:
                    return span.TotalDays;
                case TimeScaleType.Weeks:
                    return span.TotalDays / 7;
                case TimeScaleType.Months:
                    return span.TotalDays / 30;
                case TimeScaleType.Years:
                    return span.TotalDays / 365;
            }

            throw new ArgumentOutOfRangeException("baseScaleType", baseScaleType.ToString());
        }

        /// <summary>
        /// Converts double to TimeSpan
        /// </summary>
        /// <param name="scaleType">Scale type from which to convert</param>
        /// <param name="value">double</param>
        /// <returns>TimeSpan</returns>
        public static TimeSpan ConvertScaleToTimeSpan(TimeScaleType scaleType, double value)
        {
            // Mirrors ConvertTimeSpanToScale, so 1.5 on the Weeks scale gives 10.5 days. A value
            // too large for TimeSpan makes the From methods throw OverflowException.
            switch (scaleType)
            {
                case TimeScaleType.Hours:
                    return TimeSpan.FromHours(value);
                case TimeScaleType.Days:
                    return TimeSpan.FromDays(value);
                case TimeScaleType.Weeks:
                    return TimeSpan.FromDays(value * 7);
                case TimeScaleType.Months:
                    return TimeSpan.FromDays(value * 30);
                case TimeScaleType.Years:
                    return TimeSpan.FromDays(value * 365);
            }

            throw new ArgumentOutOfRangeException("scaleType", scaleType.ToString());
        }

        /// <summary>
        /// Gets number of scale units difference between two dates.
        /// </summary>
        /// <param name="scaleType">ScaleType</param>
        /// <param name="date">Earlier date</param>
        /// <param name="x">X time shift</param>
        /// <param name="y">Y time shift</param>
        /// <param name="schedule">Schedule</param>
        /// <returns>Difference in time scale units</returns>
        public static double CountWorkUnits(TimeScaleType scaleType, DateTime date, double x, double y, WorkTimeSchedule schedule)
        {
            // The result is work hours between scale positions x and y, with date taken as the day
            // of x, and it is negative when y lies before x. Only the Hours and Days scales are
            // handled; any other throws NotSupportedException.
            double result = 0;
            switch (scaleType)
            {
                case TimeScaleType.Hours:
                    // With a schedule the clock span y - x is laid after date and the result is
                    // the hours that the schedule's SubtractWorkTime gives for date and that later
                    // time; without one the positions are clock hours directly.
                    if (schedule != null)
                    {
                        DateTime later = date + TimeSpan.FromHours(y - x);
                        return schedule.SubtractWorkTime(date, later).TotalHours;
                    }
                    else
                    {
                        return y - x;
                    }

                case TimeScaleType.Days:
                    {
                        // The whole part of each position is its day index and the fraction its
                        // place in that day; equal indexes mean both lie in one day, so only the
                        // fraction difference is converted.
                        double xPart = Math.Floor(x);
                        double yPart = Math.Floor(y);
                        if (xPart != yPart)
                        {
                            // Forward: the rest of x's day after its fraction, then each whole day
                            // strictly between, then y's fraction of its own day. Without a
                            // schedule x = 0.25 and y = 2.5 give 24 * 0.75 = 18, middleDays =
                            // floor(2.5 - 0) - 1 = 1 adding 24, and 24 * 0.5 = 12, so 54 = (2.5 -
                            // 0.25) * 24.
                            if (y > x)
                            {
                                DateTime start = date.Date;
                                result = GetWorkHours(start.Date, 1 - (x - xPart), schedule);
                                int middleDays = (int)Math.Floor(y - xPart) - 1;
                                for (int i = 1; i <= middleDays; i++)
                                {
                                    // start moves one calendar day per step, so the schedule is
                                    // asked for each day's own work hours.
                                    start += TimeSpan.FromDays(1);
                                    result += GetWorkHours(start.Date, 1, schedule);
                                }

                                start += TimeSpan.FromDays(1);
                                return result + GetWorkHours(start.Date, y - yPart, schedule);
                            }
                            else
                            {
                                // Backward mirrors it: x's fraction of its day, the whole days
                                // between walking back, then the part of y's day after its
                                // fraction, and the sum is negated. With x = 2.5 and y = 0.25,
                                // middleDays = |floor(0.25 - 2) + 1| = |-2 + 1| = 1, giving -(12 +
                                // 24 + 18) = -54 without a schedule.
                                DateTime start = date.Date;
                                result = GetWorkHours(start.Date, x - xPart, schedule);
                                int middleDays = Math.Abs((int)Math.Floor(y - xPart) + 1);
                                for (int i = 1; i <= middleDays; i++)
                                {
                                    start -= TimeSpan.FromDays(1);
                                    result += GetWorkHours(start.Date, 1, schedule);
                                }

                                start -= TimeSpan.FromDays(1);
                                result += GetWorkHours(start.Date, 1 - (y - yPart), schedule);

                                return -result;
                            }
                        }
                        else
                        {
                            // Same day: the day's work hours scaled by y - x, negative when y is
                            // before x, so 0.25 to 0.75 without a schedule gives 24 * 0.5 = 12.
                            return GetWorkHours(date, y - x, schedule);
                        }
                    }
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Adds time scale units - double to TimeSpan conversion included.
        /// </summary>
        /// <param name="scaleType">ScaleType</param>
        /// <param name="date">Base date</param>
        /// <param name="x">Amount of timeScaleType units</param>
        /// <param name="y">Shift</param>
        /// <param name="schedule">Schedule</param>
        /// <returns>Shifted date time</returns>
        public static DateTime AddWorkUnits(TimeScaleType scaleType, DateTime date, double x, double y, WorkTimeSchedule schedule)
        {
            // Returns the date at position y when date stands for position x. Only the Hours and
            // Days scales are handled; any other throws NotSupportedException.
            switch (scaleType)
            {
                case TimeScaleType.Hours:
                    // The shift itself is y - x clock hours; with a schedule the shifted date is
                    // then passed through the schedule's AlignToWorkTime.
                    if (schedule != null)
                    {
                        DateTime shifted = date + TimeSpan.FromHours(y - x);
                        return schedule.AlignToWorkTime(shifted);
                    }
                    else
                    {

                        return date + TimeSpan.FromHours(y - x);
                    }

                case TimeScaleType.Days:
                    {
                        double xPart = Math.Floor(x);
                        double yPart = Math.Floor(y);
                        // Different day indexes: jump whole days from date's midnight to y's day,
                        // then place y there as the day's work start offset plus y's fraction of
                        // that day's work hours, counted as one continuous span from the offset.
                        if (xPart != yPart)
                        {
                            if (y > x)
                            {
                                DateTime start = date.Date;
                                // Because xPart is whole, floor(y - xPart) is the day distance: x
                                // = 0.3 and y = 2.5 move 2 days and, with intervals from 08:00
                                // totalling 8 hours, land at 08:00 + 0.5 * 8 = 12:00.
                                int wholePart = (int)Math.Floor(y - xPart);
                                start += TimeSpan.FromDays(wholePart);
                                return start + (GetWorkDayStartOffset(start.Date, schedule) + TimeSpan.FromHours(GetWorkHours(start.Date, y - yPart, schedule)));
                            }
                            else
                            {
                                DateTime start = date.Date;
                                // ceil(xPart - y) equals xPart - floor(y), the days back to y's
                                // day: x = 2.5 and y = 0.25 move back 2 days and, without a
                                // schedule, add 24 * 0.25 = 6 hours.
                                int wholePart = (int)Math.Ceiling(xPart - y);
                                start -= TimeSpan.FromDays(wholePart);
                                return start + (GetWorkDayStartOffset(start.Date, schedule) + TimeSpan.FromHours(GetWorkHours(start.Date, y - yPart, schedule)));
                            }
                        }
                        else
                        {
                            // Same day: work hours for y - x are added to date itself, with no
                            // start offset or alignment.
                            return date + TimeSpan.FromHours(GetWorkHours(date, y - x, schedule));
                        }
                    }
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Gets amount of timeScaleType units between dates (t2 - t1).
        /// </summary>
        /// <param name="scaleType">ScaleType</param>
        /// <param name="t1">First date</param>
        /// <param name="t2">Second date</param>
        /// <param name="schedule">Schedule</param>
        /// <returns>Amount of timeScaleType units between dates</returns>
        public static double CountWorkUnitsBetween(TimeScaleType scaleType, DateTime t1, DateTime t2, WorkTimeSchedule schedule)
        {
            // The dates are put in order so each case measures forward, and the sign is restored
            // at the end, so swapping the arguments negates the result.
            bool swapped = false;

            if (t1 > t2)
            {
                DateTime tmp = t2;
                t2 = t1;
                t1 = tmp;
                swapped = true;
            }

            double result = 0;
            // A scale value outside the listed cases falls through with result still 0.
            switch (scaleType)
            {
                case TimeScaleType.Hours:
                    {
                        // Hours ignore the schedule and return clock hours.
                        TimeSpan ts = t2 - t1;
                        result = ts.TotalHours;
                    }
                    break;

                case TimeScaleType.Days:
                    // Different dates: the share of t1's day from its time to midnight, one unit
                    // for each whole day between, and the share of t2's day up to its time.
                    // Without a schedule Monday 18:00 to Wednesday 06:00 gives ts = 2 days 6 hours
                    // and 0.25 + (2 - 1) + 0.25 = 1.5.
                    if (t2.Date != t1.Date)
                    {
                        TimeSpan ts = t2 - t1.Date;
                        // Days between are counted as whole units whatever the schedule holds for
                        // them.
                        double resultFirstDay = GetWorkDayFraction(t1.Date, t1 - t1.Date, TimeSpan.FromHours(24), schedule) + (ts.Days - 1);
                        resultFirstDay += GetWorkDayFraction(t2.Date, TimeSpan.Zero, t2 - t2.Date, schedule);
                        result = resultFirstDay;
                    }
                    else
                    {
                        result = GetWorkDayFraction(t2.Date, t1 - t1.Date, t2 - t2.Date, schedule);
                    }
                    break;

                // Weeks and years rescale the day count by fixed 7 and 365; months throw
                // NotSupportedException.
                case TimeScaleType.Weeks:
                    result = CountWorkUnitsBetween(TimeScaleType.Days, t1, t2, schedule) / 7.0;
                    break;

                case TimeScaleType.Months:
                    throw new NotSupportedException();

                case TimeScaleType.Years:
                    result = CountWorkUnitsBetween(TimeScaleType.Days, t1, t2, schedule) / 365.0;
                    break;
            }

            if (swapped)
            {
                result = -result;
            }

            return result;
        }

        /// <summary>
        /// Finds the first day of week.
        /// </summary>
        /// <param name="date">date in a week</param>
        /// <returns>The first day of week.</returns>
        public static DateTime GetWeekStart(DateTime date)
        {
            // Uses the same wrap as GetWeekFraction; AddDays keeps the time of day, so with Sunday
            // first, Wednesday 15:00 gives the preceding Sunday at 15:00, and a date already on
            // the first day comes back unchanged.
            CultureInfo culture = Thread.CurrentThread.CurrentUICulture;
            int offset = (int)date.DayOfWeek - (int)culture.DateTimeFormat.FirstDayOfWeek;
            if (offset < 0)
                offset = 7 + offset;
            return date.AddDays(-offset);
        }

        /// <summary>
        /// Gets the week in which a specific date occurs.
        /// </summary>
        /// <param name="date">DateTime</param>
        /// <param name="rule">CalendarWeekRule</param>
        /// <param name="firstDayOfWeek">DayOfWeek</param>
        /// <returns>The week of the year that includes the day in the value of time.</returns>
        public static int GetWeekOfYear(DateTime date, CalendarWeekRule rule, DayOfWeek firstDayOfWeek)
        {
            // Takes the calendar from the UI culture but the rule and first day from the caller,
            // not from the culture's own settings.
            return Thread.CurrentThread.CurrentUICulture.Calendar.GetWeekOfYear(date, rule, firstDayOfWeek);
        }

        /// <summary>
        /// Gets month length in days
        /// </summary>
        /// <param name="date">Date containing month to get</param>
        /// <returns>Number of days in month</returns>
        public static int GetDaysInMonth(DateTime date)
        {
            return DateTime.DaysInMonth(date.Year, date.Month);
        }

        /// <summary>
        /// Gets remaining days of the month containing specified date
        /// </summary>
        /// <param name="date">Date</param>
        /// <returns>Remaining days of current month</returns>
        public static double GetRemainingDaysInMonth(DateTime date)
        {
            // Same pattern as GetRemainingDaysInYear, counting to the next month's midnight: April
            // 30 06:00 gives -0.25 + 1 = 0.75, and the month's first day at midnight gives the
            // month's full length.
            var monthStart = new DateTime(date.Year, date.Month, 1);
            var remaining = monthStart.AddMonths(1).AddDays(-1) - date;
            return (remaining.TotalDays + 1);
        }
        #endregion
    }
}
