/*
 * Renders a month grid of day cells from ViewStartDate to ViewEndDate, which MonthHelper computes
 * from SelectedDate, and wires up the client-side month view and its events manager. Settings live
 * in ViewState under keys prefixed "Month_". GridStyle keeps its own view state, paired with the
 * control's own. In PreRender the control checks the data source, registers with the page's
 * ScriptManager and adds the events web service. Render then registers the script descriptors with
 * that same manager, so PreRender must have run under the same DesignMode and
 * ClientScriptsSuppressed conditions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Reflection;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Prirador.SharePoint.Calendar
{
    /// <summary>
    /// Month view of the calendar (written from its callers: PriradorSharepointCalendar, MonthHelper and
    /// CalendarTemplateBase), after YearCalendar: a grid of WeeksInMonth week rows whose day cells the client
    /// view fills with the events that the events manager loads from the data source's web service.
    /// </summary>
    [ToolboxData("<{0}:MonthCalendar id=\"CalendarCtrlMonth\" runat=\"server\" ></{0}:MonthCalendar>")]
    public class MonthCalendar : WebControl, INamingContainer, IScriptControl
    {
        /// <summary>
        /// Full name of this assembly, used to find the embedded client scripts.
        /// </summary>
        private readonly string assName = Assembly.GetExecutingAssembly().FullName;
        /// <summary>
        /// Set only in OnPreRender; Render relies on it when client scripts are active.
        /// </summary>
        private ScriptManager manager;
        private TableItemStyle gridStyle;

        /// <summary>
        /// A key that has never been set returns the default. A stored value of another type makes
        /// the cast throw.
        /// </summary>
        private T Get<T>(string key, T defaultValue) { return ViewState["Month_" + key] != null ? (T)ViewState["Month_" + key] : defaultValue; }
        private void Set(string key, object value) { ViewState["Month_" + key] = value; }

        /// <summary>
        /// When no date has been stored, the current date and time are used.
        /// </summary>
        public DateTime SelectedDate { get { return Get("SelectedDate", DateTime.Now); } set { Set("SelectedDate", value); } }
        public CalendarWeekStartDay WeekStartDay { get { return Get("WeekStartDay", CalendarWeekStartDay.Monday); } set { Set("WeekStartDay", value); } }
        public MonthDisplayModeType DisplayMode { get { return Get("DisplayMode", MonthDisplayModeType.LeadToFirstMonthDay); } set { Set("DisplayMode", value); } }
        public bool ShowHeader { get { return Get("ShowHeader", true); } set { Set("ShowHeader", value); } }
        public bool ShowMonthNameOnFirstDay { get { return Get("ShowMonthNameOnFirstDay", true); } set { Set("ShowMonthNameOnFirstDay", value); } }
        public bool ShowWeekends { get { return Get("ShowWeekends", true); } set { Set("ShowWeekends", value); } }
        public string MoreEventsText { get { return Get("MoreEventsText", "more..."); } set { Set("MoreEventsText", value); } }
        /// <summary>
        /// Values below 1 are stored as 1: setting 0 or -3 keeps a single week row.
        /// </summary>
        public int WeeksInMonth { get { return Get("WeeksInMonth", 5); } set { Set("WeeksInMonth", Math.Max(1, value)); } }
        public int EventHeight { get { return Get("EventHeight", 16); } set { Set("EventHeight", value); } }
        public Color SelectedMonthBackgroundColor { get { return Get("SelectedMonthBackgroundColor", Color.Empty); } set { Set("SelectedMonthBackgroundColor", value); } }
        public Color TodayBackgroundColor { get { return Get("TodayBackgroundColor", Color.Empty); } set { Set("TodayBackgroundColor", value); } }
        public CalendarEventsDataSource DataSource { get { return Get<CalendarEventsDataSource>("DataSource", null); } set { Set("DataSource", value); } }
        /// <summary>
        /// Not kept in ViewState, so it must be set again on every request before the descriptors
        /// are built.
        /// </summary>
        public object CalendarExtension { get; set; }
        /// <summary>
        /// The client view component is registered under this id in GetScriptDescriptors.
        /// </summary>
        public string ClientViewId { get { return ClientID + "_CalendarView"; } }
        public DateTime ViewStartDate { get { return MonthHelper.GetMonthViewStart(this, SelectedDate); } }
        public DateTime ViewEndDate { get { return MonthHelper.GetMonthViewEnd(this, SelectedDate); } }
        /// <summary>
        /// When true, PreRender skips data source checks and script registration, and Render skips
        /// the descriptors.
        /// </summary>
        internal bool ClientScriptsSuppressed { get; set; }

        public TableItemStyle GridStyle
        {
            get
            {
                // Created on first access. If view state tracking has already begun, the new style
                // starts tracking at once so later changes to it get saved.
                if (gridStyle == null)
                {
                    gridStyle = new TableItemStyle();
                    if (IsTrackingViewState) ((IStateManager)gridStyle).TrackViewState();
                }
                return gridStyle;
            }
        }

        /// <summary>
        /// Carries tracking over to a grid style created before tracking started.
        /// </summary>
        protected override void TrackViewState()
        {
            base.TrackViewState();
            if (gridStyle != null) ((IStateManager)gridStyle).TrackViewState();
        }

        protected override object SaveViewState()
        {
            // The grid style is saved apart from the control's own state, and the two are packed
            // into a Pair. When both are null, null is saved.
            object grid = gridStyle != null ? ((IStateManager)gridStyle).SaveViewState() : null;
            object own = base.SaveViewState();
            return own == null && grid == null ? null : new Pair(own, grid);
        }

        protected override void LoadViewState(object savedState)
        {
            Pair pair = savedState as Pair;
            // Unpacks the Pair that SaveViewState produced. Any other state object leaves base
            // state empty.
            base.LoadViewState(pair != null ? pair.First : null);
            // Reading GridStyle here creates the style if needed, so saved grid state is never
            // lost.
            if (pair != null && pair.Second != null) ((IStateManager)GridStyle).LoadViewState(pair.Second);
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            // Both ends of the range are inclusive because the loop below runs while day <= end.
            // today has no time part so it can match the grid dates exactly.
            DateTime day = ViewStartDate, end = ViewEndDate, today = DateTime.Today;
            if (ShowHeader)
                writer.Write("<div class='titles'>" + SelectedDate.ToString("MMMM yyyy", CultureInfo.CurrentCulture) + "</div>");
            Table grid = new Table { CssClass = "cells month", CellSpacing = 0, CellPadding = 0, Width = Unit.Percentage(100) };
            grid.ApplyStyle(GridStyle);
            grid.Attributes["id"] = ClientID + "_Grid";
            TableRow row = null;
            // One cell per day. A new row starts once the current row holds 7 cells, or 5 when
            // weekends are hidden. With weekends hidden and a range starting Monday, Monday to
            // Friday fill one row and the next Monday opens a new one.
            for (; day <= end; day = day.AddDays(1))
            {
                if (!ShowWeekends && (day.DayOfWeek == DayOfWeek.Saturday || day.DayOfWeek == DayOfWeek.Sunday)) continue;
                if (row == null || row.Cells.Count == (ShowWeekends ? 7 : 5)) grid.Rows.Add(row = new TableRow());
                TableCell cell = new TableCell { VerticalAlign = VerticalAlign.Top };
                // The id holds day, month and year without padding, for example
                // ClientID_3_7_<year>, so each cell can be addressed by its date.
                cell.Attributes["id"] = ClientID + "_" + day.Day + "_" + day.Month + "_" + day.Year;
                if (day.Month == SelectedDate.Month && SelectedMonthBackgroundColor != Color.Empty) cell.BackColor = SelectedMonthBackgroundColor;
                // Applied after the selected-month color, so today's color wins on a day that
                // matches both.
                if (day == today && TodayBackgroundColor != Color.Empty) cell.BackColor = TodayBackgroundColor;
                // The first day of a month shows the abbreviated month name and day number. Every
                // other cell shows only the day number.
                cell.Text = "<span>" + (day.Day == 1 && ShowMonthNameOnFirstDay ? day.ToString("MMM d", CultureInfo.CurrentCulture) : day.Day.ToString(CultureInfo.CurrentCulture)) + "</span>";
                row.Cells.Add(cell);
            }
            grid.RenderControl(writer);
            // Empty container whose id goes to the client view as EventOwnerId.
            writer.Write("<div id='" + ClientID + "_EventOwner'></div>");
        }

        protected override void OnPreRender(EventArgs e)
        {
            if (!DesignMode && !ClientScriptsSuppressed)
            {
                // Without a data source and both web service values, the month view fails fast
                // with a calendar exception instead of rendering a grid that can never load
                // events.
                if (DataSource == null || DataSource.EventsWebServicePath.Trim().Length == 0 || DataSource.EventsWebServiceFullName.Trim().Length == 0)
                    throw new InvalidCalendarDataSourceException("The month view needs a data source with an events web service.");
                manager = ScriptManager.GetCurrent(Page);
                if (manager == null) throw new MissingScriptManagerException("The month view needs a ScriptManager on the page.");
                // Registration here is what lets Render later call RegisterScriptDescriptors on
                // the same manager.
                manager.RegisterScriptControl(this);
                // Adds a client proxy reference to the events web service path from the data
                // source.
                manager.Services.Add(new ServiceReference(DataSource.EventsWebServicePath));
            }
            base.OnPreRender(e);
        }

        protected override void Render(HtmlTextWriter writer)
        {
            // Uses the manager stored in OnPreRender, under the same conditions that guarded it
            // there.
            if (!DesignMode && !ClientScriptsSuppressed) manager.RegisterScriptDescriptors(this);
            base.Render(writer);
        }

        public IEnumerable<ScriptDescriptor> GetScriptDescriptors()
        {
            // The events manager is described first, and the view points to it by id through a
            // component property.
            ScriptComponentDescriptor events = new ScriptComponentDescriptor("PriradorCalendar.EventsManager");
            events.ID = ClientID + "_EventsManager";
            events.AddProperty("EventsWSFullName", DataSource.EventsWebServiceFullName);
            // The dates use the invariant pattern yyyy.M.d.H.m.s with no padding: 9:05:00 on day 1
            // of month 4 becomes "<year>.4.1.9.5.0".
            events.AddProperty("ViewStartDate", ViewStartDate.ToString("yyyy.M.d.H.m.s", CultureInfo.InvariantCulture));
            events.AddProperty("ViewEndDate", ViewEndDate.ToString("yyyy.M.d.H.m.s", CultureInfo.InvariantCulture));
            events.AddProperty("CalendarExtension", CalendarExtension);
            ScriptComponentDescriptor view = new ScriptComponentDescriptor("PriradorCalendar.CalendarMonthView");
            view.ID = ClientViewId;
            view.AddComponentProperty("EventsManager", events.ID);
            // Lets the client view find the grid and cells, whose ids all start with this
            // ClientID.
            view.AddProperty("ClientID", ClientID);
            view.AddProperty("EventOwnerId", ClientID + "_EventOwner");
            view.AddProperty("MoreEventsText", MoreEventsText);
            return new ScriptDescriptor[] { events, view };
        }

        /// <summary>
        /// Both scripts load as resources embedded in this assembly, the events manager before the
        /// month view.
        /// </summary>
        public IEnumerable<ScriptReference> GetScriptReferences()
        {
            return new ScriptReference[] {
                new ScriptReference("Prirador.SharePoint.PriradorCalendar.Resources.Scripts.PriradorCalendar_EventsManager.js", assName),
                new ScriptReference("Prirador.SharePoint.PriradorCalendar.Resources.Scripts.PriradorCalendar_Month.js", assName) };
        }
    }
}
