/*
 * Draws one or more calendar months as HTML tables on the server and turns clicks on days or
 * arrows into postbacks. At render time GetEventDays asks PriradorMiniCalendarWS for the items in
 * the view range and groups their titles by day. Render lays the months out in a grid around
 * SelectedDate, and RenderMonth marks each day from that map. RaisePostBackEvent decodes the "d:"
 * and "m:" arguments the links carry, stores the new date in view state and raises
 * SelectedDateChange, so the next render starts from that date.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.UI;

namespace Prirador.SharePoint.MiniCalendar
{
    /// <summary>
    /// The calendar control the web part loads (VMCWebPartUserControl.ascx), written in its plainest form from
    /// the web part's setters, CalendarRangeHelper and SelectedDateChange: the months are drawn on the server,
    /// the days that hold events (the web service's LoadItems over the view's range) are marked, and a clicked
    /// day or month arrow is posted back.
    /// </summary>
    [CLSCompliant(false)]
    public class VMCWebPartUserControl : UserControl, IPostBackEventHandler
    {
        public int NumberOfRows { get; set; } = 1;
        public int NumberOfColumns { get; set; } = 1;
        public int CellWidth { get; set; } = 30;
        public int CellHeight { get; set; } = 30;
        public bool ShowWeekNumbers { get; set; }
        public bool ShowLegend { get; set; }
        public bool DisplayEventStartTimeInLightPopup { get; set; }
        public bool DisplayEventEndTime { get; set; }
        public bool HideOrdinalEventIndex { get; set; }
        public bool ExpandEventsForSelectedDate { get; set; }
        public bool ExpandEventsOnClick { get; set; }
        public bool NoLinksOnCalendarDates { get; set; }
        public NavigationButtonsMode NavigationButtons { get; set; }
        public string CalendarTheme { get; set; }
        public string DataSources { get; set; }
        public string EventDateFormat { get; set; }
        public string EventTimeFormat { get; set; }
        public string LegendJson { get; set; }
        public string CalendarExtension { get; set; }
        public CalendarWeekStartDay WeekStartDate { get; set; }
        public bool ShowWeekends { get; set; } = true;

        /// <summary>The picked day, kept across postbacks; today until one is picked.</summary>
        public DateTime SelectedDate
        {
            get { return ViewState["SelectedDate"] == null ? DateTime.Today : (DateTime)ViewState["SelectedDate"]; }
            set { ViewState["SelectedDate"] = value; }
        }

        public event EventHandler<CalendarDateChangedEventArgs> SelectedDateChange;

        /// <summary>"d:yyyy-M-d" picks that day; "m:n" moves the selected date n months.</summary>
        public void RaisePostBackEvent(string eventArgument)
        {
            // AddMonths clamps to the month's end: with 31 March selected, "m:-1" gives the last
            // day of February. Any argument without the "m:" prefix is read as a day after its
            // first two characters are dropped, so "d:2024-3-5" gives 5 March 2024. A malformed
            // number or date throws FormatException.
            DateTime date = eventArgument.StartsWith("m:") ? SelectedDate.AddMonths(int.Parse(eventArgument.Substring(2)))
                : DateTime.ParseExact(eventArgument.Substring(2), "yyyy-M-d", CultureInfo.InvariantCulture);
            // The date is stored before the event fires, so handlers that read SelectedDate
            // already see the new value.
            SelectedDate = date;
            if (SelectedDateChange != null) SelectedDateChange(this, new CalendarDateChangedEventArgs(date));
        }

        /// <summary>The days of the view that hold an event, each with the titles of its events (as text: the sources give them as HTML).</summary>
        public Dictionary<DateTime, List<string>> GetEventDays()
        {
            var days = new Dictionary<DateTime, List<string>>();
            DateTime start = CalendarRangeHelper.GetViewStartDate(this), end = CalendarRangeHelper.GetViewEndDate(this);
            // Each item adds its title to every day from its first day to its last, cut off at the
            // view's end but not at its start. An item from 2024.3.30 to 2024.4.2 is listed under
            // 30 and 31 March and 1 and 2 April.
            foreach (CalendarItem item in new PriradorMiniCalendarWS().LoadItems(start.ToString("yyyy.M.d"), end.ToString("yyyy.M.d"), CalendarExtension))
                for (DateTime day = DayOf(item.StartDate); day <= DayOf(item.EndDate) && day <= end; day = day.AddDays(1))
                {
                    if (!days.ContainsKey(day)) days[day] = new List<string>();
                    // Decoding here lets RenderMonth encode each title exactly once, so "&amp;"
                    // becomes "&" and is written back as "&amp;", not "&amp;amp;".
                    days[day].Add(HttpUtility.HtmlDecode(item.Title));
                }
            return days;
        }

        private static DateTime DayOf(string date)
        {
            // The text must be three dot-separated integers, such as "2024.3.5", or parsing
            // throws. The result is at midnight, and the day lookups in RenderMonth depend on
            // that.
            string[] p = date.Split('.');
            return new DateTime(int.Parse(p[0]), int.Parse(p[1]), int.Parse(p[2]));
        }

        protected override void Render(HtmlTextWriter writer)
        {
            Dictionary<DateTime, List<string>> events = GetEventDays();
            int months = NumberOfRows * NumberOfColumns;
            // This moves the first month back so that the selected month sits in the middle. With
            // six months and May selected, (6 - 1) / 2 = 2, which gives March to August.
            DateTime first = new DateTime(SelectedDate.Year, SelectedDate.Month, 1).AddMonths(-((months - 1) / 2));
            writer.Write("<link rel='stylesheet' type='text/css' href='/_layouts/15/PriradorMiniCalendar/Styles/{0}.css' /><table class='{0}'>", HttpUtility.HtmlAttributeEncode(CalendarTheme));
            for (int row = 0; row < NumberOfRows; row++)
            {
                writer.Write("<tr>");
                for (int col = 0; col < NumberOfColumns; col++)
                {
                    int index = row * NumberOfColumns + col;
                    writer.Write("<td style='vertical-align:top'>");
                    // In any mode but Normal, only the first month gets the back arrow and only
                    // the last month gets the forward arrow. A single month gets both.
                    RenderMonth(writer, first.AddMonths(index), events, index == 0 || NavigationButtons == NavigationButtonsMode.Normal, index == months - 1 || NavigationButtons == NavigationButtonsMode.Normal);
                    writer.Write("</td>");
                }
                writer.Write("</tr>");
            }
            writer.Write("</table>");
            // LegendJson must be a JSON array of objects with Color and Tooltip; malformed JSON
            // throws during rendering.
            if (ShowLegend && !string.IsNullOrEmpty(LegendJson))
                foreach (LegendItem item in new JavaScriptSerializer().Deserialize<List<LegendItem>>(LegendJson))
                    writer.Write("<span class='vmc-legend' style='border-left:10px solid {0};padding:0 4px'>{1}</span>", HttpUtility.HtmlAttributeEncode(item.Color), HttpUtility.HtmlEncode(item.Tooltip));
        }

        private void RenderMonth(HtmlTextWriter writer, DateTime month, Dictionary<DateTime, List<string>> events, bool back, bool forward)
        {
            writer.Write("<table class='vmc-month' cellspacing='0'><tr><th colspan='{0}'>", ShowWeekNumbers ? 8 : 7);
            if (back) writer.Write("<a href=\"{0}\">&lt;</a> ", Page.ClientScript.GetPostBackClientHyperlink(this, "m:-1"));
            writer.Write(HttpUtility.HtmlEncode(month.ToString("MMMM yyyy")));
            if (forward) writer.Write(" <a href=\"{0}\">&gt;</a>", Page.ClientScript.GetPostBackClientHyperlink(this, "m:1"));
            writer.Write("</th></tr>");
            // The day variable runs on unbroken across rows, so after seven cells it is already at
            // the first day of the next week.
            DateTime day = CalendarRangeHelper.GetWeekStartDate(this, month);
            for (int week = 0; week < CalendarRangeHelper.GetWeekRowCount(month, WeekStartDate); week++)
            {
                writer.Write("<tr>");
                if (ShowWeekNumbers)
                    writer.Write("<td class='vmc-week'>{0}</td>", CalendarRangeHelper.GetWeekOfYear(day, CalendarWeekRule.FirstDay, (DayOfWeek)WeekStartDate));
                for (int i = 0; i < 7; i++, day = day.AddDays(1))
                {
                    bool marked = events.ContainsKey(day);
                    // The classes add up and the trailing space is trimmed. A selected day with
                    // events gives "vmc-event vmc-selected".
                    string css = (marked ? "vmc-event " : "") + (day == SelectedDate.Date ? "vmc-selected " : "") + (day.Month != month.Month ? "vmc-other" : "");
                    writer.Write("<td class='{0}' style='width:{1}px;height:{2}px;text-align:center'{3}>", css.Trim(), CellWidth, CellHeight,
                        marked ? " title='" + HttpUtility.HtmlAttributeEncode(string.Join("; ", events[day].ToArray())) + "'" : "");
                    // Days with events stay clickable even when NoLinksOnCalendarDates is set. The
                    // "d:" argument uses the same invariant yyyy-M-d pattern that
                    // RaisePostBackEvent parses, so the two must change together.
                    if (marked || !NoLinksOnCalendarDates)
                        writer.Write("<a href=\"{0}\">{1}</a>", Page.ClientScript.GetPostBackClientHyperlink(this, "d:" + day.ToString("yyyy-M-d", CultureInfo.InvariantCulture)), day.Day);
                    else
                        writer.Write(day.Day);
                    writer.Write("</td>");
                }
                writer.Write("</tr>");
            }
            writer.Write("</table>");
        }
    }
}
