/*
 * Works out which dates a mini calendar grid shows, how many week rows a month needs, and a week
 * number. The inputs are a VMCWebPartUserControl's selected date, grid size, week start day and
 * weekend setting. Range starts move back to the first day of the week row holding the 1st of a
 * month and are returned at 00:00:00. Range ends move forward to the last shown day of the row
 * holding the month's last day and are returned at 23:59:59. A one-cell grid covers the selected
 * month, while larger grids offset the selected date by months derived from rows times columns.
 * Every method is static and keeps no state.
 */
using System;
using System.Globalization;
using System.Threading;

namespace Prirador.SharePoint.MiniCalendar
{
    internal static class CalendarRangeHelper
    {
        /// <summary>
        /// Returns the first day the grid shows, at midnight; a null control gives
        /// DateTime.MinValue. A one-cell grid starts at the row holding the 1st of the selected
        /// month. A grid of n cells first moves back periodEx months, so together with the n/2
        /// months forward in GetViewEndDate the span covers n months.
        /// </summary>
        internal static DateTime GetViewStartDate(VMCWebPartUserControl vmcwpuc)
        {
            var selectedDate = DateTime.MinValue;
            if (vmcwpuc != null)
            {
                selectedDate = vmcwpuc.SelectedDate;

                // The cell count is used as a number of months when the selected date is offset
                // below.
                var cellsInTable = vmcwpuc.NumberOfRows * vmcwpuc.NumberOfColumns;

                // True for an odd cell count; it only changes how many months the start moves
                // back.
                var behind = cellsInTable % 2 > 0;
                var ncount = cellsInTable;

                if (ncount == 1)
                {
                    // Steps back to the configured week start by comparing WeekStartDate's integer
                    // value with DayOfWeek, where Sunday is 0.
                    while ((int)selectedDate.DayOfWeek != (int)vmcwpuc.WeekStartDate)
                    {
                        selectedDate = selectedDate.AddDays(-1);
                    }

                    // With weekends hidden, a week that starts on Sunday shows Monday first, so
                    // the row start moves one day forward.
                    if (vmcwpuc.WeekStartDate == CalendarWeekStartDay.Sunday && !vmcwpuc.ShowWeekends)
                    {
                        selectedDate = selectedDate.AddDays(1);
                    }

                    // Walks back whole weeks until the row start is the 1st or lies in the
                    // previous month, which is the first row of the month. Example: selected
                    // Wednesday 15 May 2024 with a Monday start gives Monday 13 May, then 6 May,
                    // then 29 April, where the loop stops.
                    while (selectedDate.Day >= 2
                        && selectedDate.Month == vmcwpuc.SelectedDate.Month
                        && selectedDate.Year == vmcwpuc.SelectedDate.Year)
                    {
                        selectedDate = selectedDate.AddDays(-7);
                    }

                    return new DateTime(selectedDate.Year, selectedDate.Month, selectedDate.Day, 00, 00, 00);
                }

                // Integer division gives n/2 - 1 months back for an even n and n/2 for an odd n: 4
                // cells give 1, 3 cells give 1, 2 cells give 0.
                var periodEx = ncount / 2 - 1;
                if (behind)
                {
                    periodEx = ncount / 2;
                }

                // AddMonths keeps the day but clamps it to the target month's length, so 31 March
                // 2024 minus one month is 29 February; only the month matters afterwards.
                selectedDate = selectedDate.AddMonths(periodEx * (-1));

                // Keeps the shifted month, so the backward walk stops at that month's first row
                // rather than the selected month's.
                var FirstWeekDate = selectedDate;
                while ((int)selectedDate.DayOfWeek != (int)vmcwpuc.WeekStartDate)
                {
                    selectedDate = selectedDate.AddDays(-1);
                }

                if (vmcwpuc.WeekStartDate == CalendarWeekStartDay.Sunday && !vmcwpuc.ShowWeekends)
                {
                    selectedDate = selectedDate.AddDays(1);
                }

                while (selectedDate.Day >= 2
                    && selectedDate.Month == FirstWeekDate.Month
                    && selectedDate.Year == FirstWeekDate.Year)
                {
                    selectedDate = selectedDate.AddDays(-7);
                }
            }

            return new DateTime(selectedDate.Year, selectedDate.Month, selectedDate.Day, 00, 00, 00);
        }

        /// <summary>
        /// Returns the start of the first grid row of targetDay's month, using the same steps as
        /// the one-cell case of GetViewStartDate with targetDay in place of the selected date. A
        /// null control gives DateTime.MinValue whatever targetDay is.
        /// </summary>
        internal static DateTime GetWeekStartDate(VMCWebPartUserControl vmcwpuc,
            DateTime targetDay)
        {
            var selectedDate = DateTime.MinValue;
            if (vmcwpuc != null)
            {
                selectedDate = targetDay;

                while ((int)selectedDate.DayOfWeek != (int)vmcwpuc.WeekStartDate)
                {
                    selectedDate = selectedDate.AddDays(-1);
                }

                if (vmcwpuc.WeekStartDate == CalendarWeekStartDay.Sunday && !vmcwpuc.ShowWeekends)
                {
                    selectedDate = selectedDate.AddDays(1);
                }

                while (selectedDate.Day >= 2
                    && selectedDate.Month == targetDay.Month
                    && selectedDate.Year == targetDay.Year)
                {
                    selectedDate = selectedDate.AddDays(-7);
                }
            }

            return new DateTime(selectedDate.Year, selectedDate.Month, selectedDate.Day, 00, 00, 00);
        }

        /// <summary>
        /// Returns the last day the grid shows, at 23:59:59, or DateTime.MinValue with that time
        /// for a null control. A one-cell grid ends at the row holding the last day of the selected
        /// month. An n-cell grid ends at the row holding the last day of the month n/2 months after
        /// it.
        /// </summary>
        internal static DateTime GetViewEndDate(VMCWebPartUserControl vmcwpuc)
        {
            var selectedDate = DateTime.MinValue;
            if (vmcwpuc != null)
            {
                selectedDate = vmcwpuc.SelectedDate;
                var cellsInTable = vmcwpuc.NumberOfRows * vmcwpuc.NumberOfColumns;
                var ncount = cellsInTable;

                if (ncount == 1)
                {
                    while ((int)selectedDate.DayOfWeek != (int)vmcwpuc.WeekStartDate)
                    {
                        selectedDate = selectedDate.AddDays(-1);
                    }

                    // Six days after the week start is the row's last day. Hidden weekends then
                    // drop one day for a Sunday start (Saturday becomes Friday) and two days for
                    // any other start (a Monday start goes from Sunday to Friday).
                    selectedDate = selectedDate.AddDays(6);
                    if (!vmcwpuc.ShowWeekends)
                    {
                        if (vmcwpuc.WeekStartDate == CalendarWeekStartDay.Sunday)
                        {
                            selectedDate = selectedDate.AddDays(-1);
                        }
                        else
                        {
                            selectedDate = selectedDate.AddDays(-2);
                        }
                    }

                    // The day count is taken once, for the selected month.
                    int daysInMonth = DateTime.DaysInMonth(vmcwpuc.SelectedDate.Year, vmcwpuc.SelectedDate.Month);

                    // Walks forward whole weeks while the row end is before the 1st of the month,
                    // or inside the month but before its last day. The first test matters when
                    // dropping weekend days pulls the row end into the previous month. Example:
                    // selected Sunday 1 September 2024 with a Monday start and weekends hidden
                    // gives 26 August plus six minus two, Friday 30 August, which the loop then
                    // moves forward from.
                    while (selectedDate < new DateTime(vmcwpuc.SelectedDate.Year, vmcwpuc.SelectedDate.Month, 1)
                        || (selectedDate.Day < daysInMonth
                        && selectedDate.Month == vmcwpuc.SelectedDate.Month
                        && selectedDate.Year == vmcwpuc.SelectedDate.Year))
                    {
                        selectedDate = selectedDate.AddDays(7);
                    }

                    return new DateTime(selectedDate.Year, selectedDate.Month, selectedDate.Day, 23, 59, 59);
                }

                // Months to move forward are n/2 by integer division: 3 cells give 1 and 4 cells
                // give 2.
                var periodEx = ncount / 2;

                selectedDate = selectedDate.AddMonths(periodEx);


                // Keeps the shifted month, so the forward walk stops at that month's last row.
                var SixthWeekDate = selectedDate;
                while ((int)selectedDate.DayOfWeek != (int)vmcwpuc.WeekStartDate)
                {
                    selectedDate = selectedDate.AddDays(-1);
                }

                selectedDate = selectedDate.AddDays(6);
                if (!vmcwpuc.ShowWeekends)
                {
                    if (vmcwpuc.WeekStartDate == CalendarWeekStartDay.Sunday)
                    {
                        selectedDate = selectedDate.AddDays(-1);
                    }
                    else
                    {
                        selectedDate = selectedDate.AddDays(-2);
                    }
                }

                int daysInMonthEx = DateTime.DaysInMonth(SixthWeekDate.Year, SixthWeekDate.Month);
                while (selectedDate < new DateTime(SixthWeekDate.Year, SixthWeekDate.Month, 1)
                    || (selectedDate.Day < daysInMonthEx
                    && selectedDate.Month == SixthWeekDate.Month
                    && selectedDate.Year == SixthWeekDate.Year))
                {
                    selectedDate = selectedDate.AddDays(7);
                }
            }

            return new DateTime(selectedDate.Year, selectedDate.Month, selectedDate.Day, 23, 59, 59);
        }

        /// <summary>
        /// Returns, at 23:59:59, the end of the last grid row of targetDay's month, built like the
        /// one-cell case of GetViewEndDate with targetDay in place of the selected date. A null
        /// control gives DateTime.MinValue with that time.
        /// </summary>
        internal static DateTime GetWeekEndDate(VMCWebPartUserControl vmcwpuc,
            DateTime targetDay)
        {
            var selectedDate = DateTime.MinValue;
            if (vmcwpuc != null)
            {
                selectedDate = targetDay;
                
                while ((int)selectedDate.DayOfWeek != (int)vmcwpuc.WeekStartDate)
                {
                    selectedDate = selectedDate.AddDays(-1);
                }

                selectedDate = selectedDate.AddDays(6);
                if (!vmcwpuc.ShowWeekends)
                {
                    if (vmcwpuc.WeekStartDate == CalendarWeekStartDay.Sunday)
                    {
                        selectedDate = selectedDate.AddDays(-1);
                    }
                    else
                    {
                        selectedDate = selectedDate.AddDays(-2);
                    }
                }

                // The month length is taken from the row end's own month. The loop also requires
                // targetDay's month, so it only advances while the row end lies inside that month
                // before its last day.
                int daysInMonth = DateTime.DaysInMonth(selectedDate.Year, selectedDate.Month);
                while (selectedDate.Day < daysInMonth
                    && selectedDate.Month == targetDay.Month
                    && selectedDate.Year == targetDay.Year)
                {
                    selectedDate = selectedDate.AddDays(7);
                }
            }

            return new DateTime(selectedDate.Year, selectedDate.Month, selectedDate.Day, 23, 59, 59);
        }

        /// <summary>
        /// Returns 4, 5 or 6, the number of week rows the month of anyDateInYear needs for the
        /// given week start; the year and day only pick the month. It works from the offset between
        /// the week start and the 1st, ignores hidden weekends, and equals ceil((offset + days) /
        /// 7).
        /// </summary>
        internal static int GetWeekRowCount(DateTime anyDateInYear, CalendarWeekStartDay weekStartDayForCalendar)
        {
            int firstDay = anyDateInYear.Month;
            int CurrentYear = anyDateInYear.Year;
            int amountOfDays = DateTime.DaysInMonth(CurrentYear, firstDay);
            int numberOfWeeks = 6;


            // The week start and the weekday of the 1st are both put on a scale where Sunday's 0
            // becomes 7, so Sunday counts after Saturday.
            int checkDayOfWeek = (int)weekStartDayForCalendar;
            if (checkDayOfWeek == 0)
            {
                checkDayOfWeek = 7;
            }


            DateTime date = new DateTime(CurrentYear, firstDay, 1);

            int dayOfWeek = (int)date.DayOfWeek;
            if (dayOfWeek == 0)
            {
                dayOfWeek = 7;
            }
            // The offset is how many days of the first row come before the 1st. Example: May 2024
            // starts on Wednesday (3); with a Monday start (1) the offset is 2.
            int offset = 0;
            if (checkDayOfWeek <= dayOfWeek)
            {
                offset = dayOfWeek - checkDayOfWeek;
            }
            else
            {
                offset = 7 - Math.Abs(dayOfWeek - checkDayOfWeek);
            }

            int rbranch = offset;
            // Each case applies ceil((offset + days) / 7). Offset 0 needs 4 rows only for a 28-day
            // month, offsets 1 to 4 always fit in 5, offset 5 needs 6 for 31 days, and offset 6
            // needs 6 for 30 or 31 days. Example: September 2024 starts on Sunday (7); a Monday
            // start gives offset 6, and its 30 days give 6 rows.
            switch (rbranch)
            {
                case 0 :
                    if (amountOfDays == 28)
                    {
                        numberOfWeeks = 4;
                    }
                    else
                    {
                        numberOfWeeks = 5;    
                    }
                    
                break;
                case 1 :
                    numberOfWeeks = 5;
                break;
                case 2 :
                    numberOfWeeks = 5;
                break;
                case 3 :
                    numberOfWeeks = 5;
                break;
                case 4 :
                    numberOfWeeks = 5;
                break;
                case 5 :
                    if (amountOfDays > 30)
                    {
                        numberOfWeeks = 6;
                    }
                    else
                    {
                        numberOfWeeks = 5;    
                    }
                break;
                case 6 :
                    if (amountOfDays > 29)
                    {
                        numberOfWeeks = 6;
                    }
                    else
                    {
                        numberOfWeeks = 5;    
                    }
                break;
                // Taken only when the offset falls outside 0 to 6.
                default :
                    numberOfWeeks = 6;
                break;
            }

            return numberOfWeeks;
        }

        /// <summary>
        /// Takes the week number from the calendar of the thread's current UI culture rather than
        /// CurrentCulture, so the result can change with the UI language; rule and firstDOW are
        /// passed through unchanged.
        /// </summary>
        internal static int GetWeekOfYear(DateTime inDate, CalendarWeekRule rule, DayOfWeek firstDOW)
        {
            return System.Threading.Thread.CurrentThread.CurrentUICulture.Calendar.GetWeekOfYear(inDate, rule, firstDOW);
        }
    }

    /// <summary>
    /// Holds one legend entry as three strings with no validation; the parameterless constructor
    /// leaves all three null.
    /// </summary>
    [Serializable]
    class LegendItem
    {
        private string titleField;
        private string colorField;
        private string tooltipField;

        public string Title
        {
            get { return titleField; }
            set { titleField = value; }
        }
        public string Color
        {
            get { return colorField; }
            set { colorField = value; }
        }
        public string Tooltip
        {
            get { return tooltipField; }
            set { tooltipField = value; }
        }

        public LegendItem()
        { }

        public LegendItem(string title, string color, string tooltip)
        {
            Title = title;
            Tooltip = tooltip;
            Color = color;
        }
    }
}
