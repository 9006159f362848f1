/*
 * Binds a set of stored display settings to a calendar control and picks the view and date it
 * opens on. The setting properties hold defaults, and SetCalendarControlParameters copies them
 * into the control's multi-day, month, year, task and multi-source views. Colors are kept as ARGB
 * integers and enum-like options as integers that are parsed into enums. LoadParameters restores
 * the user's last tab and date from the ASP.NET Cache, then lets the VCalCurDate and VCalCurView
 * request values override them on a first request. OnLoad runs this setup once per view state
 * around base.OnLoad, and Refresh reruns it in the same order. OnLoad, Refresh and the view-change
 * handler each rebuild the multi-source column list from the JSON in DataSourceParametersServer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Web;
using System.Web.Caching;
using System.Web.Script.Serialization;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;

namespace Prirador.SharePoint.Calendar.Templates
{
    public class CalendarTemplateBase : LicenseControlBase
    {
        /// <summary>
        /// Calendar control that every setting here is pushed into. OnLoad, OnPreRender, Refresh
        /// and the DataSourceParameters property all dereference it, so it must be assigned before
        /// any of them runs.
        /// </summary>
        protected PriradorSharepointCalendar CalendarCtrl;

        /// <summary>
        /// DateTime.MinValue means "no date chosen". OnPreRender copies the value into the control
        /// only when it differs from MinValue, so leaving it unset keeps whatever date
        /// LoadParameters or the control itself selected.
        /// </summary>
        private DateTime _SelectedDate = DateTime.MinValue;
        public DateTime SelectedDate
        {
            get { return _SelectedDate; }
            set { _SelectedDate = value; }
        }

        string _WebPartId = String.Empty;
        public string WebPartId
        {
            get { return _WebPartId; }
            set { _WebPartId = value; }
        }

        string _DataSourcesJS = String.Empty;
        public string DataSourcesJS
        {
            get { return _DataSourcesJS; }
            set { _DataSourcesJS = value; }
        }

        /// <summary>
        /// The getter reads the extension from the main control. The setter writes it to the main
        /// control and also to the sub-view that matches the current ViewType. MultiSource has no
        /// branch, so for that view only the main control receives the value. The value of ViewType
        /// when the setter runs decides which sub-view is updated, so setting this before or after
        /// LoadParameters changes the view can give different results.
        /// </summary>
        public string DataSourceParameters
        {
            get { return this.CalendarCtrl.CalendarExtension.ToString(); }
            set
            {
                this.CalendarCtrl.CalendarExtension = value;
                if (this.CalendarCtrl.ViewType == CalendarViewType.MultiDay)
                {
                    this.CalendarCtrl.MultiDayView.CalendarExtension = value;
                }
                else if (this.CalendarCtrl.ViewType == CalendarViewType.Month)
                {
                    this.CalendarCtrl.MonthView.CalendarExtension = value;
                }
                else if (this.CalendarCtrl.ViewType == CalendarViewType.Task)
                {
                    this.CalendarCtrl.TaskView.CalendarExtension = value;
                }
                else if (this.CalendarCtrl.ViewType == CalendarViewType.Year)
                {
                    this.CalendarCtrl.YearView.CalendarExtension = value;
                }
            }
        }

        private String _DataSourceParametersServer;

        /// <summary>
        /// JSON text that is deserialized into a DataSourceConfig whenever the multi-source view is
        /// built. It must hold a DataSources list whose entries carry Name, ID and a
        /// DataSourceParams entry keyed "Enabled".
        /// </summary>
        public String DataSourceParametersServer
        {
            get { return _DataSourceParametersServer; }
            set { _DataSourceParametersServer = value; }
        }

        ShowTabsParameters _ShowTabsParameters;
        public ShowTabsParameters ShowTabsParameters
        {
            get { return _ShowTabsParameters; }
            set { _ShowTabsParameters = value; }
        }

        private string _SiteRoot = String.Empty;
        public string SiteRoot
        {
            get { return _SiteRoot; }
            set { _SiteRoot = value; }
        }
        private string _DefaultCalendarView;
        public string DefaultCalendarView
        {
            get { return _DefaultCalendarView; }
            set { _DefaultCalendarView = value; }
        }

        private bool _ShowLegend = false;
        public bool ShowLegend
        {
            get { return _ShowLegend; }
            set { _ShowLegend = value; }
        }

        private string _ETF = String.Empty;
        public string ETF
        {
            get { return _ETF; }
            set { _ETF = value; }
        }

        private string _EDF = String.Empty;
        public string EDF
        {
            get { return _EDF; }
            set { _EDF = value; }
        }

        private int _LegendItemWidth = -1;
        public int LegendItemWidth
        {
            get { return _LegendItemWidth; }
            set { _LegendItemWidth = value; }
        }

        private int _TooltipWidth = 300;
        public int TooltipWidth
        {
            get { return _TooltipWidth; }
            set { _TooltipWidth = value; }
        }


        private bool _ShowUserDataSourceFilter = true;
        public bool ShowUserDataSourceFilter
        {
            get { return _ShowUserDataSourceFilter; }
            set { _ShowUserDataSourceFilter = value; }
        }

        private bool _SaveLastView = true;
        public bool SaveLastView
        {
            get { return _SaveLastView; }
            set { _SaveLastView = value; }
        }

        /// <summary>
        /// Theme name, with "default" as the starting value.
        /// </summary>
        private string _WPTheme = "default";

        public string WPTheme
        {
            get { return _WPTheme; }
            set { _WPTheme = value; }
        }

        private int _DayStartHour = 9;
        /// <summary>
        /// Shared with the multi-source view. SetCalendarControlParameters and the view-change
        /// handler copy this start hour, and DayEndHour, into both the multi-day and multi-source
        /// views.
        /// </summary>
        public int DayStartHour
        {
            get { return _DayStartHour; }
            set { _DayStartHour = value; }
        }

        private int _DayEndHour = 18;
        public int DayEndHour
        {
            get { return _DayEndHour; }
            set { _DayEndHour = value; }
        }

        private int _MultidayFirstDayOfWeek = 0;
        /// <summary>
        /// Numeric value of a CalendarWeekStartDay member, for example 0 gives the enum's zero
        /// value. Enum.Parse accepts the number as a string, so numbers that are not defined
        /// members are passed through without an error. The multi-source view uses this value as
        /// well.
        /// </summary>
        public int MultidayFirstDayOfWeek
        {
            get { return _MultidayFirstDayOfWeek; }
            set { _MultidayFirstDayOfWeek = value; }
        }

        private int _MonthFirstDayOfWeek = 0;

        public int MonthFirstDayOfWeek
        {
            get { return _MonthFirstDayOfWeek; }
            set { _MonthFirstDayOfWeek = value; }
        }

        private bool _DrillDownEnabled = true;
        public bool DrillDownEnabled
        {
            get { return _DrillDownEnabled; }
            set { _DrillDownEnabled = value; }
        }

        private int _MultidayRowsPerHour = 2;
        /// <summary>
        /// Numeric value of a RowsNumberPerHour member, parsed through its string form in the same
        /// way as the week-start settings. The multi-source view shares it.
        /// </summary>
        public int MultidayRowsPerHour
        {
            get { return _MultidayRowsPerHour; }
            set { _MultidayRowsPerHour = value; }
        }

        private int _MultidayGridRowHeight = 20;
        public int MultidayGridRowHeight
        {
            get { return _MultidayGridRowHeight; }
            set { _MultidayGridRowHeight = value; }
        }

        /// <summary>
        /// Grid height for the multi-day view, which is also applied to the multi-source grid.
        /// </summary>
        private int _MultidayHeight = 500;
        public int MultidayHeight
        {
            get { return _MultidayHeight; }
            set { _MultidayHeight = value; }
        }

        /// <summary>
        /// Numeric value of a TimeLabelsPerHour member, shared by the multi-day and multi-source
        /// views.
        /// </summary>
        private int _MultidayTimeLabelsPerHour = 1;
        public int MultidayTimeLabelsPerHour
        {
            get { return _MultidayTimeLabelsPerHour; }
            set { _MultidayTimeLabelsPerHour = value; }
        }

        private bool _MultiDayShowHeader = true;
        public bool MultiDayShowHeader
        {
            get { return _MultiDayShowHeader; }
            set { _MultiDayShowHeader = value; }
        }

        private bool _MultiDayShowEventBar = true;
        public bool MultiDayShowEventBar
        {
            get { return _MultiDayShowEventBar; }
            set { _MultiDayShowEventBar = value; }
        }

        private bool _MultiDayEventBarOnly = false;
        public bool MultiDayEventBarOnly
        {
            get { return _MultiDayEventBarOnly; }
            set { _MultiDayEventBarOnly = value; }
        }

        /// <summary>
        /// Colors are stored as packed ARGB integers and turned back into Color with
        /// Color.FromArgb(int) when applied. Color.LightYellow.ToArgb() gives an opaque value, with
        /// alpha 255 in the top byte.
        /// </summary>
        private int _MultidayTodayBackgroundColor = Color.LightYellow.ToArgb();
        public int MultidayTodayBackgroundColor
        {
            get { return _MultidayTodayBackgroundColor; }
            set { _MultidayTodayBackgroundColor = value; }
        }

        /// <summary>
        /// Color.FromArgb(136, 170, 204) has alpha 255, so the packed value is opaque. Rebuilding
        /// it with Color.FromArgb(int) gives back the same RGB and a full alpha.
        /// </summary>
        private int _MultidayHeaderTodayBackgroundColor = Color.FromArgb(136, 170, 204).ToArgb();
        public int MultidayHeaderTodayBackgroundColor
        {
            get { return _MultidayHeaderTodayBackgroundColor; }
            set { _MultidayHeaderTodayBackgroundColor = value; }
        }

        private bool _MultidayShowZeroInTimeString = false;
        public bool MultidayShowZeroInTimeString
        {
            get { return _MultidayShowZeroInTimeString; }
            set { _MultidayShowZeroInTimeString = value; }
        }

        private bool _MultidayShowTimeString = true;
        public bool MultidayShowTimeString
        {
            get { return _MultidayShowTimeString; }
            set { _MultidayShowTimeString = value; }
        }

        /// <summary>
        /// An empty string leaves the control's own header format in place. A non-empty value is
        /// written to both the multi-day and multi-source views.
        /// </summary>
        private string _MultidayHeaderFormat = String.Empty;
        public string MultidayHeaderFormat
        {
            get { return _MultidayHeaderFormat; }
            set { _MultidayHeaderFormat = value; }
        }

        /// <summary>
        /// An empty string keeps the control's time format. A non-empty value replaces the time
        /// format of both the multi-day and multi-source views.
        /// </summary>
        private string _MultidayLeftColumnTimeFormat = String.Empty;
        public string MultidayLeftColumnTimeFormat
        {
            get { return _MultidayLeftColumnTimeFormat; }
            set { _MultidayLeftColumnTimeFormat = value; }
        }

        private int _MonthDisplayMode = 0;
        /// <summary>
        /// Numeric value of a MonthDisplayModeType member, parsed through its string form.
        /// </summary>
        public int MonthDisplayMode
        {
            get { return _MonthDisplayMode; }
            set { _MonthDisplayMode = value; }
        }

        private bool _MonthShowHeader = true;
        public bool MonthShowHeader
        {
            get { return _MonthShowHeader; }
            set { _MonthShowHeader = value; }
        }

        private bool _MonthShowMonthNameOnFirstDay = true;
        public bool MonthShowMonthNameOnFirstDay
        {
            get { return _MonthShowMonthNameOnFirstDay; }
            set { _MonthShowMonthNameOnFirstDay = value; }
        }

        private bool _MonthShowWeekends = true;
        public bool MonthShowWeekends
        {
            get { return _MonthShowWeekends; }
            set { _MonthShowWeekends = value; }
        }

        private bool _MonthShowEventTime = false;
        public bool MonthShowEventTime
        {
            get { return _MonthShowEventTime; }
            set { _MonthShowEventTime = value; }
        }

        /// <summary>
        /// Text shown for days that have more events than fit. It holds HTML entities, so it is
        /// treated as markup rather than plain text.
        /// </summary>
        private string _MonthMoreItemsText = "+&nbsp;more&nbsp;";
        public string MonthMoreItemsText
        {
            get { return _MonthMoreItemsText; }
            set { _MonthMoreItemsText = value; }
        }

        private int _MonthWeeksInMonth = 6;
        /// <summary>
        /// Number of week rows in the month grid, with 6 as the default.
        /// </summary>
        public int MonthWeeksInMonth
        {
            get { return _MonthWeeksInMonth; }
            set { _MonthWeeksInMonth = value; }
        }

        private int _MonthItemHeight = 18;
        public int MonthItemHeight
        {
            get { return _MonthItemHeight; }
            set { _MonthItemHeight = value; }
        }

        private int _MonthHeight = 500;
        public int MonthHeight
        {
            get { return _MonthHeight; }
            set { _MonthHeight = value; }
        }

        private int _MonthSelectedMonthBackgroundColor = Color.Snow.ToArgb();
        public int MonthSelectedMonthBackgroundColor
        {
            get { return _MonthSelectedMonthBackgroundColor; }
            set { _MonthSelectedMonthBackgroundColor = value; }
        }

        private int _MonthTodayBackgroundColor = Color.LightYellow.ToArgb();
        public int MonthTodayBackgroundColor
        {
            get { return _MonthTodayBackgroundColor; }
            set { _MonthTodayBackgroundColor = value; }
        }

        private bool _YearShowHeader = true;
        public bool YearShowHeader
        {
            get { return _YearShowHeader; }
            set { _YearShowHeader = value; }
        }

        private bool _YearShowDatesRange = false;
        public bool YearShowDatesRange
        {
            get { return _YearShowDatesRange; }
            set { _YearShowDatesRange = value; }
        }

        private bool _YearShowYearOnFirstMonth = true;
        public bool YearShowYearOnFirstMonth
        {
            get { return _YearShowYearOnFirstMonth; }
            set { _YearShowYearOnFirstMonth = value; }
        }

        private int _YearMonthInRow = 3;
        /// <summary>
        /// Months placed on each row of the year grid. With the defaults, 12 months at 3 per row
        /// give 4 rows.
        /// </summary>
        public int YearMonthInRow
        {
            get { return _YearMonthInRow; }
            set { _YearMonthInRow = value; }
        }

        private int _YearMonthInYear = 12;
        public int YearMonthInYear
        {
            get { return _YearMonthInYear; }
            set { _YearMonthInYear = value; }
        }

        private int _YearItemHeight = 18;
        public int YearItemHeight
        {
            get { return _YearItemHeight; }
            set { _YearItemHeight = value; }
        }

        private int _YearHeight = 500;
        public int YearHeight
        {
            get { return _YearHeight; }
            set { _YearHeight = value; }
        }

        private string _YearMoreItemsText = "+&nbsp;more&nbsp;";
        public string YearMoreItemsText
        {
            get { return _YearMoreItemsText; }
            set { _YearMoreItemsText = value; }
        }

        private int _YearSelectedYearBackgroundColor = Color.White.ToArgb();
        public int YearSelectedYearBackgroundColor
        {
            get { return _YearSelectedYearBackgroundColor; }
            set { _YearSelectedYearBackgroundColor = value; }
        }

        private int _YearTodayBackgroundColor = Color.LightYellow.ToArgb();
        public int YearTodayBackgroundColor
        {
            get { return _YearTodayBackgroundColor; }
            set { _YearTodayBackgroundColor = value; }
        }

        private bool _TaskShowHeader = true;
        public bool TaskShowHeader
        {
            get { return _TaskShowHeader; }
            set { _TaskShowHeader = value; }
        }

        /// <summary>
        /// Day count used when the task view's scale is Day. SetCalendarControlParameters reads the
        /// scale that is already set on the view, so this value and TaskHoursDaysCount never apply
        /// together.
        /// </summary>
        private int _TaskDaysDaysCount = 14;
        public int TaskDaysDaysCount
        {
            get { return _TaskDaysDaysCount; }
            set { _TaskDaysDaysCount = value; }
        }

        /// <summary>
        /// Day count used when the task view's scale is anything other than Day, such as the Hour
        /// scale that the "TaskHours" view selects.
        /// </summary>
        private int _TaskHoursDaysCount = 2;
        public int TaskHoursDaysCount
        {
            get { return _TaskHoursDaysCount; }
            set { _TaskHoursDaysCount = value; }
        }

        private int _TaskColumnsPerHour = 1;
        /// <summary>
        /// Numeric value of a TaskColumnsPerHour member, parsed through its string form.
        /// </summary>
        public int TaskColumnsPerHour
        {
            get { return _TaskColumnsPerHour; }
            set { _TaskColumnsPerHour = value; }
        }

        private int _TaskDayStartHour = 9;
        public int TaskDayStartHour
        {
            get { return _TaskDayStartHour; }
            set { _TaskDayStartHour = value; }
        }

        private int _TaskDayEndHour = 18;
        public int TaskDayEndHour
        {
            get { return _TaskDayEndHour; }
            set { _TaskDayEndHour = value; }
        }

        private int _TaskFirstDayOfWeek = 0;
        /// <summary>
        /// Numeric value of a CalendarWeekStartDay member for the task view. It is separate from
        /// the multi-day and month week starts.
        /// </summary>
        public int TaskFirstDayOfWeek
        {
            get { return _TaskFirstDayOfWeek; }
            set { _TaskFirstDayOfWeek = value; }
        }

        private int _TaskItemHeight = 30;
        public int TaskItemHeight
        {
            get { return _TaskItemHeight; }
            set { _TaskItemHeight = value; }
        }

        private int _TaskItemsPadding = 2;
        public int TaskItemsPadding
        {
            get { return _TaskItemsPadding; }
            set { _TaskItemsPadding = value; }
        }

        private int _TaskTodayBackgroundColor = Color.LightYellow.ToArgb();
        public int TaskTodayBackgroundColor
        {
            get { return _TaskTodayBackgroundColor; }
            set { _TaskTodayBackgroundColor = value; }
        }

        private int _TaskHeaderTodayBackgroundColor = Color.FromArgb(136, 170, 204).ToArgb();
        public int TaskHeaderTodayBackgroundColor
        {
            get { return _TaskHeaderTodayBackgroundColor; }
            set { _TaskHeaderTodayBackgroundColor = value; }
        }

        private string _DefaultUrl = String.Empty;
        public string DefaultUrl
        {
            get { return _DefaultUrl; }
            set { _DefaultUrl = value; }
        }

        /// <summary>
        /// Hook that Refresh and the first-load path of OnLoad call before LoadParameters. The base
        /// version does nothing, so a derived template can prepare tab settings before the view is
        /// chosen.
        /// </summary>
        public virtual void SetShowTabs()
        {
        }

        /// <summary>
        /// Applies the whole setup again on demand: the tab hook, then the view and date restore,
        /// then the copy of settings into the views. This order matters because
        /// SetCalendarControlParameters picks the task day count from the ScaleType that
        /// LoadParameters may just have set. Unlike OnLoad, this path has no view-state guard, so
        /// it runs every time it is called.
        /// </summary>
        public void Refresh()
        {
            SetShowTabs();
            LoadParameters();
            SetCalendarControlParameters();
            // Only the multi-source view needs a list of event sources. Other view types keep
            // whatever ItemSources the control already had.
            if (this.CalendarCtrl.ViewType == CalendarViewType.MultiSource)
            {
                String jsonString = this.DataSourceParametersServer;
                JavaScriptSerializer jss = new JavaScriptSerializer();
                // The JavaScriptSerializer throws on malformed JSON, so invalid
                // DataSourceParametersServer text stops the refresh here.
                DataSourceConfig conf = jss.Deserialize<DataSourceConfig>(jsonString);
                List<CalendarEventsSource> dsList = new List<CalendarEventsSource>();
                // The list is walked from last to first and then reversed, so the result keeps the
                // configuration order without the disabled entries. For example, A enabled, B
                // disabled and C enabled collect as C, A, which reverses to A, C.
                for (int i = conf.DataSources.Count - 1; i >= 0; i--)
                {
                    DataSourceSetting cds = conf.DataSources[i];
                    // false.ToString() is "False", so only an entry whose "Enabled" value is
                    // exactly "False" is skipped. A missing-case variant such as "false", or any
                    // other text, counts as enabled.
                    if (cds.DataSourceParams["Enabled"] != false.ToString())
                    {
                        CalendarEventsSource ds = new CalendarEventsSource();
                        // Color.Empty gives the source no background color of its own.
                        ds.SourceBgColor = Color.Empty;
                        ds.SourceName = cds.Name;
                        // The source is identified by the string form of its configured ID.
                        ds.SourceUid = cds.ID.ToString();
                        dsList.Add(ds);
                    }
                }
                dsList.Reverse();
                this.CalendarCtrl.MultiSourceView.ItemSources = dsList.ToArray();
            }
            // The control is refreshed only after its views and sources have been updated, so the
            // refresh draws the new settings.
            this.CalendarCtrl.Refresh();
        }
        /// <summary>
        /// Copies every view setting from this template's properties into the control's sub-views.
        /// It does not depend on which view is active, so switching views later finds each view
        /// already configured. The enum settings go through Enum.Parse on the integer's string
        /// form, which throws only if the number cannot be parsed at all.
        /// </summary>
        private void SetCalendarControlParameters()
        {
            //multi day view
            this.CalendarCtrl.DrillDownEnabled = this.DrillDownEnabled;
            // The multi-day and multi-source views both take the shared DayStartHour, DayEndHour,
            // week start, row and height settings. Changing a Multiday property therefore also
            // changes the multi-source grid.
            this.CalendarCtrl.MultiDayView.DayStartHour = this.DayStartHour;
            this.CalendarCtrl.MultiDayView.DayEndHour = this.DayEndHour;
            this.CalendarCtrl.MultiDayView.WeekStartDay = (CalendarWeekStartDay)Enum.Parse(typeof(CalendarWeekStartDay), this.MultidayFirstDayOfWeek.ToString());
            this.CalendarCtrl.MultiDayView.RowsPerHour = (RowsNumberPerHour)Enum.Parse(typeof(RowsNumberPerHour), this.MultidayRowsPerHour.ToString());
            this.CalendarCtrl.MultiDayView.GridRowHeight = this.MultidayGridRowHeight;
            this.CalendarCtrl.MultiDayView.GridStyle.Height = this.MultidayHeight;
            this.CalendarCtrl.MultiDayView.TimeLabelsPerHour = (TimeLabelsPerHour)Enum.Parse(typeof(TimeLabelsPerHour), this.MultidayTimeLabelsPerHour.ToString());
            this.CalendarCtrl.MultiDayView.ShowHeader = this.MultiDayShowHeader;
            this.CalendarCtrl.MultiDayView.ShowEventBar = this.MultiDayShowEventBar;
            this.CalendarCtrl.MultiDayView.TodayBackgroundColor = Color.FromArgb(this.MultidayTodayBackgroundColor);
            this.CalendarCtrl.MultiDayView.HeaderTodayBackgroundColor = Color.FromArgb(this.MultidayHeaderTodayBackgroundColor);
            if (!String.IsNullOrEmpty(this.MultidayHeaderFormat))
            {
                // The chained assignment gives one header format to both views. It runs only for a
                // non-empty value, so each view keeps its own default otherwise.
                this.CalendarCtrl.MultiDayView.HeaderDateFormat = this.CalendarCtrl.MultiSourceView.HeaderDateFormat = this.MultidayHeaderFormat;
            }
            if (!String.IsNullOrEmpty(this.MultidayLeftColumnTimeFormat))
            {
                this.CalendarCtrl.MultiDayView.TimeFormat = this.CalendarCtrl.MultiSourceView.TimeFormat = this.MultidayLeftColumnTimeFormat;
            }
            //month view
            this.CalendarCtrl.MonthView.WeekStartDay = (CalendarWeekStartDay)Enum.Parse(typeof(CalendarWeekStartDay), this.MonthFirstDayOfWeek.ToString());
            // The month view has its own week-start setting, separate from the multi-day one.
            this.CalendarCtrl.MonthView.DisplayMode = (MonthDisplayModeType)Enum.Parse(typeof(MonthDisplayModeType), this.MonthDisplayMode.ToString());
            this.CalendarCtrl.MonthView.ShowHeader = this.MonthShowHeader;
            this.CalendarCtrl.MonthView.ShowMonthNameOnFirstDay = this.MonthShowMonthNameOnFirstDay;
            this.CalendarCtrl.MonthView.ShowWeekends = this.MonthShowWeekends;
            this.CalendarCtrl.MonthView.MoreEventsText = this.MonthMoreItemsText;
            this.CalendarCtrl.MonthView.WeeksInMonth = this.MonthWeeksInMonth;
            this.CalendarCtrl.MonthView.EventHeight = this.MonthItemHeight;
            this.CalendarCtrl.MonthView.GridStyle.Height = this.MonthHeight;
            this.CalendarCtrl.MonthView.SelectedMonthBackgroundColor = Color.FromArgb(this.MonthSelectedMonthBackgroundColor);
            this.CalendarCtrl.MonthView.TodayBackgroundColor = Color.FromArgb(this.MonthTodayBackgroundColor);
            //year view
            this.CalendarCtrl.YearView.ShowHeader = this.YearShowHeader;
            this.CalendarCtrl.YearView.ShowYearOnFirstMonth = this.YearShowYearOnFirstMonth;
            this.CalendarCtrl.YearView.MonthInRow = this.YearMonthInRow;
            this.CalendarCtrl.YearView.MonthInYear = this.YearMonthInYear;
            this.CalendarCtrl.YearView.EventHeight = this.YearItemHeight;
            this.CalendarCtrl.YearView.GridStyle.Height = this.YearHeight;
            this.CalendarCtrl.YearView.MoreEventsText = this.YearMoreItemsText;
            this.CalendarCtrl.YearView.SelectedYearBackgroundColor = Color.FromArgb(this.YearSelectedYearBackgroundColor);
            this.CalendarCtrl.YearView.TodayBackgroundColor = Color.FromArgb(this.YearTodayBackgroundColor);
            //task view
            this.CalendarCtrl.TaskView.ShowHeader = this.TaskShowHeader;
            // The day count is chosen from the ScaleType already on the task view. A scale of Day
            // takes TaskDaysDaysCount (14 by default), and any other scale takes
            // TaskHoursDaysCount (2 by default).
            if (this.CalendarCtrl.TaskView.ScaleType == TaskScaleType.Day)
            {
                this.CalendarCtrl.TaskView.DaysCount = this.TaskDaysDaysCount;
            }
            else
            {
                this.CalendarCtrl.TaskView.DaysCount = this.TaskHoursDaysCount;
            }
            this.CalendarCtrl.TaskView.ColumnsPerHour = (TaskColumnsPerHour)Enum.Parse(typeof(TaskColumnsPerHour), this.TaskColumnsPerHour.ToString());
            this.CalendarCtrl.TaskView.DayStartHour = this.TaskDayStartHour;
            this.CalendarCtrl.TaskView.DayEndHour = this.TaskDayEndHour;
            this.CalendarCtrl.TaskView.WeekStartDay = (CalendarWeekStartDay)Enum.Parse(typeof(CalendarWeekStartDay), this.TaskFirstDayOfWeek.ToString());
            this.CalendarCtrl.TaskView.EventHeight = this.TaskItemHeight;
            this.CalendarCtrl.TaskView.EventsPadding = this.TaskItemsPadding;
            this.CalendarCtrl.TaskView.HeaderTodayBackgroundColor = Color.FromArgb(this.TaskHeaderTodayBackgroundColor);
            this.CalendarCtrl.TaskView.TodayBackgroundColor = Color.FromArgb(this.TaskTodayBackgroundColor);

            //multi source view
            this.CalendarCtrl.MultiSourceView.DayStartHour = this.DayStartHour;
            this.CalendarCtrl.MultiSourceView.DayEndHour = this.DayEndHour;
            this.CalendarCtrl.MultiSourceView.WeekStartDay = (CalendarWeekStartDay)Enum.Parse(typeof(CalendarWeekStartDay), this.MultidayFirstDayOfWeek.ToString());
            this.CalendarCtrl.MultiSourceView.RowsPerHour = (RowsNumberPerHour)Enum.Parse(typeof(RowsNumberPerHour), this.MultidayRowsPerHour.ToString());
            this.CalendarCtrl.MultiSourceView.GridRowHeight = this.MultidayGridRowHeight;
            this.CalendarCtrl.MultiSourceView.GridStyle.Height = this.MultidayHeight;
            this.CalendarCtrl.MultiSourceView.TimeLabelsPerHour = (TimeLabelsPerHour)Enum.Parse(typeof(TimeLabelsPerHour), this.MultidayTimeLabelsPerHour.ToString());
            this.CalendarCtrl.MultiSourceView.ShowHeader = this.MultiDayShowHeader;
            this.CalendarCtrl.MultiSourceView.ShowEventBar = this.MultiDayShowEventBar;
            this.CalendarCtrl.MultiSourceView.TodayBackgroundColor = Color.FromArgb(this.MultidayTodayBackgroundColor);
            this.CalendarCtrl.MultiSourceView.HeaderTodayBackgroundColor = Color.FromArgb(this.MultidayHeaderTodayBackgroundColor);
        }
        /// <summary>
        /// Chooses the starting view and date. The order is the user's cached last date and tab
        /// first, then DefaultCalendarView when no tab is cached, then the request's VCalCurDate
        /// and VCalCurView, but only on a non-postback request. The cache is written back before
        /// the request values are applied, so a view or date from the query string is not stored by
        /// this call.
        /// </summary>
        private void LoadParameters()
        {
            // Prefix for the per-user cache keys. With a signed-in user whose ID is 7 and a
            // control ClientID of X, the date key becomes "vc_7_X__LastSelectedDate". With no
            // current user the prefix stays "vc_", and the comparisons below use that value to
            // detect the anonymous case.
            string userIdString = "vc_";
            if (SPContext.Current.Web != null && SPContext.Current.Web.CurrentUser != null)
            {
                userIdString += SPContext.Current.Web.CurrentUser.ID.ToString();
            }

            // The saved date is read only for an identified user. A failed parse is swallowed and
            // leaves the control's date as it was.
            if ((userIdString != "vc_") && (this.Cache[userIdString + "_" + this.ClientID + "__LastSelectedDate"] != null))
            {
                try
                {
                    // The date was stored with invariant formatting, so it is parsed back with the
                    // same culture to round-trip correctly.
                    DateTime selectedDate = DateTime.Parse(((String)this.Cache[userIdString + "_" + this.ClientID + "__LastSelectedDate"]), DateTimeFormatInfo.InvariantInfo);
                    this.CalendarCtrl.SelectedDate = selectedDate;
                }
                catch { }
            }
            string newDefaultCalendarView = this.DefaultCalendarView;
            // With SaveLastView on, a cached tab replaces DefaultCalendarView. The tab key has no
            // user check, so without a current user it becomes "vc__" plus the ClientID, which all
            // such requests share.
            if (this.SaveLastView && (this.Cache[userIdString + "_" + this.ClientID + "__LastTab"] != null))
            {
                newDefaultCalendarView = (String)this.Cache[userIdString + "_" + this.ClientID + "__LastTab"];
            }
            if (!String.IsNullOrEmpty(newDefaultCalendarView))
            {
                // Names are matched exactly and are case-sensitive. An unknown name leaves
                // ViewType unchanged. Day, Week and WorkWeek all map to the multi-day view and
                // differ only in ViewMode. TaskDays and TaskHours map to the task view and differ
                // only in ScaleType.
                switch (newDefaultCalendarView)
                {
                    case "Month":
                        this.CalendarCtrl.ViewType = CalendarViewType.Month;
                        break;
                    case "Year":
                        this.CalendarCtrl.ViewType = CalendarViewType.Year;
                        break;
                    case "Day":
                        this.CalendarCtrl.ViewType = CalendarViewType.MultiDay;
                        this.CalendarCtrl.ViewMode = ViewModeType.Day;
                        break;
                    case "Week":
                        this.CalendarCtrl.ViewType = CalendarViewType.MultiDay;
                        this.CalendarCtrl.ViewMode = ViewModeType.Week;
                        break;
                    case "WorkWeek":
                        this.CalendarCtrl.ViewType = CalendarViewType.MultiDay;
                        this.CalendarCtrl.ViewMode = ViewModeType.WorkWeek;
                        break;
                    case "TaskDays":
                        this.CalendarCtrl.ViewType = CalendarViewType.Task;
                        this.CalendarCtrl.TaskView.ScaleType = TaskScaleType.Day;
                        break;
                    case "TaskHours":
                        this.CalendarCtrl.ViewType = CalendarViewType.Task;
                        this.CalendarCtrl.TaskView.ScaleType = TaskScaleType.Hour;
                        break;
                    case "MultiSource":
                        this.CalendarCtrl.ViewType = CalendarViewType.MultiSource;
                        break;

                }
            }
            if (this.SaveLastView)
            {
                // The tab written here is the cached or default one. A VCalCurView value applied
                // further down is not stored by this call.
                this.Cache[userIdString + "_" + this.ClientID + "__LastTab"] = newDefaultCalendarView;
            }
            if (userIdString != "vc_")
            {
                // The date stored is the control's selected date at this point, which is the
                // cached date or the control's own. It is written with invariant formatting to
                // match the parse above.
                this.Cache[userIdString + "_" + this.ClientID + "__LastSelectedDate"] = this.CalendarCtrl.SelectedDate.ToString(DateTimeFormatInfo.InvariantInfo);
            }
            // Request values are read only on a first request, so on a postback the view and date
            // come from the cache and from the control's own state.
            if (!this.Page.IsPostBack)
            {
                DateTime tempDate = DateTime.MinValue;
                string selectedDateFromParams = this.Request["VCalCurDate"];
                if (!String.IsNullOrEmpty(selectedDateFromParams))
                {
                    try
                    {
                        // Up to three parses are tried in turn, and each later one runs only while
                        // the result is still MinValue. A FormatException from any attempt is
                        // caught, and if none succeeds the selected date is left unchanged.
                        tempDate = DateTime.Parse(selectedDateFromParams);
                    }
                    catch { }
                    if (tempDate == DateTime.MinValue)
                    {
                        try
                        {
                            tempDate = DateTime.Parse(selectedDateFromParams, DateTimeFormatInfo.CurrentInfo);
                        }
                        catch { }
                    }
                    if (tempDate == DateTime.MinValue)
                    {
                        try
                        {
                            tempDate = DateTime.Parse(selectedDateFromParams, DateTimeFormatInfo.InvariantInfo);
                        }
                        catch { }
                    }
                    if (tempDate != DateTime.MinValue)
                    {
                        this.CalendarCtrl.SelectedDate = tempDate;
                    }
                }
                // Unlike the cached tab, the request view is lowercased first, so "Month", "MONTH"
                // and "month" all select the month view. An unmatched value is ignored.
                string newView = this.Request["VCalCurView"];
                if (!String.IsNullOrEmpty(newView))
                {
                    switch (newView.ToLower())
                    {
                        case "month":
                            this.CalendarCtrl.ViewType = CalendarViewType.Month;
                            break;
                        case "year":
                            this.CalendarCtrl.ViewType = CalendarViewType.Year;
                            break;
                        case "day":
                            this.CalendarCtrl.ViewType = CalendarViewType.MultiDay;
                            this.CalendarCtrl.ViewMode = ViewModeType.Day;
                            break;
                        case "week":
                            this.CalendarCtrl.ViewType = CalendarViewType.MultiDay;
                            this.CalendarCtrl.ViewMode = ViewModeType.Week;
                            break;
                        case "workweek":
                            this.CalendarCtrl.ViewType = CalendarViewType.MultiDay;
                            this.CalendarCtrl.ViewMode = ViewModeType.WorkWeek;
                            break;
                        case "taskdays":
                            this.CalendarCtrl.ViewType = CalendarViewType.Task;
                            this.CalendarCtrl.TaskView.ScaleType = TaskScaleType.Day;
                            break;
                        case "taskhours":
                            this.CalendarCtrl.ViewType = CalendarViewType.Task;
                            this.CalendarCtrl.TaskView.ScaleType = TaskScaleType.Hour;
                            break;
                        case "multisource":
                            this.CalendarCtrl.ViewType = CalendarViewType.MultiSource;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// On the first load the tab hook and LoadParameters run before base.OnLoad, and the view
        /// settings are copied after it. The "Prirador_SetLoad" view-state flag then stops all
        /// three from running again on postbacks, so the control keeps the state that it restored
        /// itself.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            if (this.ViewState["Prirador_SetLoad"] == null)
            {
                SetShowTabs();
                LoadParameters();
            }
            // Event handlers do not persist between requests, so the view-change handler is
            // attached on every load, postbacks included.
            this.CalendarCtrl.SelectedViewChange += this.CalendarCtrl_SelectedViewChange;

            base.OnLoad(e); //here server events of control are being called, so we need to make sure that its load happened after setting up all initial values

            // Copying the settings after base.OnLoad means they take effect on top of whatever the
            // control did during its own load.
            if (this.ViewState["Prirador_SetLoad"] == null)
            {
                SetCalendarControlParameters();
            }
            this.ViewState["Prirador_SetLoad"] = true;

            // The source list is rebuilt on every load, postbacks included, using the same
            // enabled-filter and order-keeping walk as Refresh.
            if (this.CalendarCtrl.ViewType == CalendarViewType.MultiSource)
            {
                String jsonString = this.DataSourceParametersServer;
                JavaScriptSerializer jss = new JavaScriptSerializer();
                DataSourceConfig conf = jss.Deserialize<DataSourceConfig>(jsonString);
                List<CalendarEventsSource> dsList = new List<CalendarEventsSource>();
                for (int i = conf.DataSources.Count - 1; i >= 0; i--)
                {
                    DataSourceSetting cds = conf.DataSources[i];
                    if (cds.DataSourceParams["Enabled"] != false.ToString())
                    {
                        CalendarEventsSource ds = new CalendarEventsSource();
                        ds.SourceBgColor = Color.Empty;
                        ds.SourceName = cds.Name;
                        ds.SourceUid = cds.ID.ToString();
                        dsList.Add(ds);
                    }
                }
                dsList.Reverse();
                this.CalendarCtrl.MultiSourceView.ItemSources = dsList.ToArray();
            }
        }

        /// <summary>
        /// An explicit SelectedDate is applied last, after base.OnPreRender, so it wins over the
        /// cached date, the request date and any date the control chose while handling events.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            if (this.SelectedDate != DateTime.MinValue)
            {
                this.CalendarCtrl.SelectedDate = this.SelectedDate;
            }
        }

        /// <summary>
        /// Runs when the user switches views on the control. A switch into the multi-day view
        /// always lands in Day mode, whatever mode was active before. The day start and end hours
        /// are copied again into the multi-day and multi-source views, because the first-load copy
        /// in OnLoad does not repeat on postbacks.
        /// </summary>
        void CalendarCtrl_SelectedViewChange(object sender, CalendarViewSelectEventArgs e)
        {
            if (this.CalendarCtrl.ViewType == CalendarViewType.MultiDay)
            {
                this.CalendarCtrl.ViewMode = ViewModeType.Day;
            }
            this.CalendarCtrl.MultiDayView.DayStartHour = this.DayStartHour;
            this.CalendarCtrl.MultiDayView.DayEndHour = this.DayEndHour;
            this.CalendarCtrl.MultiSourceView.DayStartHour = this.DayStartHour;
            this.CalendarCtrl.MultiSourceView.DayEndHour = this.DayEndHour;

            // Switching into the multi-source view builds its source list again from
            // DataSourceParametersServer, so a view that was not active at load still gets its
            // columns.
            if (this.CalendarCtrl.ViewType == CalendarViewType.MultiSource)
            {
                String jsonString = this.DataSourceParametersServer;
                JavaScriptSerializer jss = new JavaScriptSerializer();
                DataSourceConfig conf = jss.Deserialize<DataSourceConfig>(jsonString);
                List<CalendarEventsSource> dsList = new List<CalendarEventsSource>();
                for (int i = conf.DataSources.Count - 1; i >= 0; i--)
                {
                    DataSourceSetting cds = conf.DataSources[i];
                    // As in Refresh, only an "Enabled" value of exactly "False" drops a source.
                    // The reverse walk followed by Reverse keeps the remaining sources in
                    // configuration order.
                    if (cds.DataSourceParams["Enabled"] != false.ToString())
                    {
                        CalendarEventsSource ds = new CalendarEventsSource();
                        ds.SourceBgColor = Color.Empty;
                        ds.SourceName = cds.Name;
                        ds.SourceUid = cds.ID.ToString();
                        dsList.Add(ds);
                    }
                }
                dsList.Reverse();
                this.CalendarCtrl.MultiSourceView.ItemSources = dsList.ToArray();
            }
        }
    }
}
