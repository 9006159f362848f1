/*
 * An ASP.NET composite control that hosts five calendar views (multi-day, month, year, task and
 * multi-source) and shows the one chosen by ViewType. CreateChildControls adds all five as
 * children on every build but makes only the selected one visible, copying the date, mode
 * settings, data source and extension onto it. Scalar settings and the data source live in
 * ViewState; the views, the extension and the design-mode flag live in fields. A postback argument
 * OnSelectedViewChange,date,viewType switches view and date, rebuilds the children and then raises
 * SelectedViewChange.
 */
using Microsoft.SharePoint.WebControls;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Prirador.SharePoint.Calendar
{
    /// <summary>
    /// Markup emitted when the control is dragged from the toolbox; {0} is replaced by the page's
    /// tag prefix.
    /// </summary>
    [ToolboxData("<{0}:PriradorSharepointCalendar id=\"CalendarCtrl\" runat=\"server\" >\r\n                  </{0}:PriradorSharepointCalendar>")]
    public class PriradorSharepointCalendar : CompositeControl, IPostBackEventHandler
    {
        /// <summary>
        /// Each view is created up front, so the view properties are non-null unless set to null;
        /// CreateChildControls reuses these same instances and assigns their fixed IDs and
        /// visibility.
        /// </summary>
        private MonthCalendar _monthView = new MonthCalendar();
        private MultiDayCalendar _multiDayView = new MultiDayCalendar();
        private YearCalendar _yearView = new YearCalendar();
        private TaskCalendar _taskView = new TaskCalendar();
        private MultiSourceCalendar _multiSourceView = new MultiSourceCalendar();
        /// <summary>
        /// These two values sit in plain fields rather than ViewState, so the control itself does
        /// not persist them across postbacks.
        /// </summary>
        private object _calendarExtension;
        private bool _calendarDesignMode;
        [Description("Type of calendar view. Default value is MultiDay.")]
        public CalendarViewType ViewType
        {
            get
            {
                if (ViewState["Calendar_ViewType"] != null)
                {
                    return (CalendarViewType)ViewState["Calendar_ViewType"];
                }
                return CalendarViewType.MultiDay;
            }
            set
            {
                ViewState["Calendar_ViewType"] = value;
            }
        }

        [Description("View mode. Used with ViewType=MultiDay only.")]
        public ViewModeType ViewMode
        {
            get
            {
                if (ViewState["Calendar_ViewMode"] != null)
                {
                    return (ViewModeType)ViewState["Calendar_ViewMode"];
                }
                // Until set through this property, the mode is read from the multi-day view
                // itself.
                return MultiDayView.ViewMode;
            }
            set
            {
                // Building the children first means the CreateChildControls pass runs before the
                // new value is written below. For the multi-day type, that pass copies the stored
                // ViewMode into the view, so writing afterwards leaves the view holding the new
                // value.
                EnsureChildControls();
                MultiDayView.ViewMode = value;
                ViewState["Calendar_ViewMode"] = value;
            }
        }

        [Description("Scale type. Used with ViewType=Task only.")]
        public TaskScaleType ScaleType
        {
            get
            {
                if (ViewState["Calendar_ScaleType"] != null)
                {
                    return (TaskScaleType)ViewState["Calendar_ScaleType"];
                }
                return TaskView.ScaleType;
            }
            set
            {
                // Unlike ViewMode, this setter only records the value; TaskView receives it when
                // CreateChildControls runs for the Task view type.
                ViewState["Calendar_ScaleType"] = value;
            }
        }

        /// <summary>
        /// InnerProperty lets each view be configured as a nested element in page markup; a
        /// replaced instance is the one CreateChildControls adds as a child.
        /// </summary>
        [PersistenceMode(PersistenceMode.InnerProperty)]
        [Description("Month view of calendar.")]
        public MonthCalendar MonthView
        {
            get
            {
                return _monthView;
            }
            set
            {
                _monthView = value;
            }
        }

        [Description("MultiDay view.")]
        [PersistenceMode(PersistenceMode.InnerProperty)]
        public MultiDayCalendar MultiDayView
        {
            get
            {
                return _multiDayView;
            }
            set
            {
                _multiDayView = value;
            }
        }

        [PersistenceMode(PersistenceMode.InnerProperty)]
        [Description("Year view.")]
        public YearCalendar YearView
        {
            get
            {
                return _yearView;
            }
            set
            {
                _yearView = value;
            }
        }

        [PersistenceMode(PersistenceMode.InnerProperty)]
        [Description("Task view.")]
        public TaskCalendar TaskView
        {
            get
            {
                return _taskView;
            }
            set
            {
                _taskView = value;
            }
        }

        [PersistenceMode(PersistenceMode.InnerProperty)]
        [Description("Multisource view of calendar.")]
        public MultiSourceCalendar MultiSourceView
        {
            get
            {
                return _multiSourceView;
            }
            set
            {
                _multiSourceView = value;
            }
        }

        [Description("Date currently selected in calendar. Default value is DateTime.Now.")]
        public DateTime SelectedDate
        {
            get
            {
                if (ViewState["Calendar_SelectedDate"] != null)
                {
                    return (DateTime)ViewState["Calendar_SelectedDate"];
                }
                // An unset date yields the current time on every read, so two reads can differ.
                return DateTime.Now;
            }
            set
            {
                // Pushes the date to every view, hidden or not, so a later switch of ViewType
                // keeps the same date.
                MultiDayView.SelectedDate = value;
                MonthView.SelectedDate = value;
                YearView.SelectedDate = value;
                TaskView.SelectedDate = value;
                MultiSourceView.SelectedDate = value;
                ViewState["Calendar_SelectedDate"] = value;
            }
        }

        [Description("Sets drill down. Default value is false.")]
        public bool DrillDownEnabled
        {
            get
            {
                return ViewState["Calendar_DrillDownEnabled"] != null && (bool)ViewState["Calendar_DrillDownEnabled"];
            }
            set
            {
                ViewState["Calendar_DrillDownEnabled"] = value;
            }
        }

        [Description("Gets the client view ID. Should be used for searching client view object.")]
        public string ClientViewId
        {
            get
            {
                // Empty until children exist. Afterwards the ID derives from the visible view's
                // client ID, so it changes when ViewType changes and the children are rebuilt.
                if (Controls != null && Controls.Count > 0)
                {
                    return GetCurrentView().ClientID + "_CalendarView";
                }
                return string.Empty;
            }
        }

        [Description("Gets the client event bar ID. Should be used for searching client event bar object. Used when ViewType==MultiDay only.")]
        public string ClientEventBarId
        {
            get
            {
                // Only the multi-day and multi-source views have an event bar ID; other types get
                // an empty string.
                if (ViewType == CalendarViewType.MultiDay || ViewType == CalendarViewType.MultiSource)
                {
                    if (Controls != null && Controls.Count > 0)
                    {
                        return GetCurrentView().ClientID + "_CalendarEventBarView";
                    }
                }
                return string.Empty;
            }
        }

        [Description("Data source. Default value is null.")]
        [PersistenceMode(PersistenceMode.InnerProperty)]
        public CalendarEventsDataSource DataSource
        {
            get
            {
                if (ViewState["Calendar_DataSource"] != null)
                {
                    return (CalendarEventsDataSource)ViewState["Calendar_DataSource"];
                }
                return null;
            }
            set
            {
                // The data source is stored in ViewState, so it has to be a type that ViewState
                // can persist.
                ViewState["Calendar_DataSource"] = value;
            }
        }

        public DateTime ViewStartDate
        {
            get
            {
                // The helper classes compute the multi-day, month and year ranges from
                // SelectedDate, while the multi-source and task views report their own range. E.g.
                // a Week multi-day view on Wednesday 2024-03-20 with a Sunday start begins on
                // Sunday 03-17 at DayStartHour.
                switch (ViewType)
                {
                    case CalendarViewType.MultiDay:
                        return MultiDayHelper.GetMultiDayViewStart(MultiDayView, SelectedDate);
                    case CalendarViewType.MultiSource:
                        return MultiSourceView.ViewStartDate;
                    case CalendarViewType.Month:
                        return MonthHelper.GetMonthViewStart(MonthView, SelectedDate);
                    case CalendarViewType.Year:
                        return YearHelper.GetYearViewStart(YearView, SelectedDate);
                    case CalendarViewType.Task:
                        return TaskView.ViewStartDate;
                    default:
                        return DateTime.MinValue;
                }
            }
        }

        public DateTime ViewEndDate
        {
            get
            {
                // Mirrors ViewStartDate; helper-based ends fall at 23:59:59 or DayEndHour:59:59 on
                // the last day shown.
                switch (ViewType)
                {
                    case CalendarViewType.MultiDay:
                        return MultiDayHelper.GetMultiDayViewEnd(MultiDayView, SelectedDate);
                    case CalendarViewType.MultiSource:
                        return MultiSourceView.ViewEndDate;
                    case CalendarViewType.Month:
                        return MonthHelper.GetMonthViewEnd(MonthView, SelectedDate);
                    case CalendarViewType.Year:
                        return YearHelper.GetYearViewEnd(YearView, SelectedDate);
                    case CalendarViewType.Task:
                        return TaskView.ViewEndDate;
                    default:
                        return DateTime.MinValue;
                }
            }
        }

        [Description("Calendar extension. Default value is null.")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public object CalendarExtension
        {
            get
            {
                return _calendarExtension;
            }
            set
            {
                _calendarExtension = value;
            }
        }

        public bool CalendarDesignMode
        {
            get
            {
                return _calendarDesignMode;
            }
            set
            {
                // The flag maps to a different setting in each view: print mode, suppressed client
                // scripts, disabled scripts or skipped scroll padding. Only the current ViewType's
                // view is updated here; CreateChildControls copies the flag to whichever view it
                // shows.
                switch (ViewType)
                {
                    case CalendarViewType.MultiDay:
                        MultiDayView.PrintMode = value;
                        break;
                    case CalendarViewType.Month:
                        MonthView.ClientScriptsSuppressed = value;
                        break;
                    case CalendarViewType.Year:
                        YearView.ScriptsDisabled = value;
                        break;
                    case CalendarViewType.Task:
                        TaskView.ScriptsDisabled = value;
                        break;
                    case CalendarViewType.MultiSource:
                        MultiSourceView.SkipScrollPadding = value;
                        break;
                }
                _calendarDesignMode = value;
            }
        }

        protected override void CreateChildControls()
        {
            // Clearing first lets RecreateChildControls and Refresh rebuild from scratch without
            // duplicate children.
            Controls.Clear();
            MultiDayCalendar multiDayView = MultiDayView;
            // Fixed IDs keep each view's client ID stable across builds, which ClientViewId and
            // ClientEventBarId rely on.
            multiDayView.ID = "multiDayPrirador";
            multiDayView.Visible = false;
            MonthCalendar monthView = MonthView;
            monthView.ID = "monthPrirador";
            monthView.Visible = false;
            YearCalendar yearView = YearView;
            yearView.ID = "yearPrirador";
            yearView.Visible = false;
            TaskCalendar taskView = TaskView;
            taskView.ID = "taskPrirador";
            taskView.Visible = false;
            MultiSourceCalendar multiSourceView = MultiSourceView;
            multiSourceView.ID = "multisourcePrirador";
            multiSourceView.Visible = false;
            // Only the view matching ViewType is made visible and configured; if no case matches,
            // every child stays hidden.
            switch (ViewType)
            {
                case CalendarViewType.MultiDay:
                    multiDayView.Visible = true;
                    multiDayView.PrintMode = CalendarDesignMode;
                    multiDayView.SelectedDate = SelectedDate;
                    multiDayView.ViewMode = ViewMode;
                    // A data source or extension already set on the view is kept; the
                    // control-level values only fill in what the view lacks.
                    if (DataSource != null && multiDayView.DataSource == null)
                    {
                        multiDayView.DataSource = DataSource;
                    }
                    if (CalendarExtension != null && multiDayView.CalendarExtension == null)
                    {
                        multiDayView.CalendarExtension = CalendarExtension;
                    }
                    break;
                case CalendarViewType.MultiSource:
                    multiSourceView.Visible = true;
                    multiSourceView.SkipScrollPadding = CalendarDesignMode;
                    multiSourceView.SelectedDate = SelectedDate;
                    if (DataSource != null && multiSourceView.DataSource == null)
                    {
                        multiSourceView.DataSource = DataSource;
                    }
                    if (CalendarExtension != null && multiSourceView.CalendarExtension == null)
                    {
                        multiSourceView.CalendarExtension = CalendarExtension;
                    }
                    break;
                case CalendarViewType.Month:
                    monthView.Visible = true;
                    monthView.ClientScriptsSuppressed = CalendarDesignMode;
                    monthView.SelectedDate = SelectedDate;
                    if (DataSource != null && monthView.DataSource == null)
                    {
                        monthView.DataSource = DataSource;
                    }
                    if (CalendarExtension != null && monthView.CalendarExtension == null)
                    {
                        monthView.CalendarExtension = CalendarExtension;
                    }
                    break;
                case CalendarViewType.Year:
                    yearView.Visible = true;
                    yearView.SelectedDate = SelectedDate;
                    yearView.ScriptsDisabled = CalendarDesignMode;
                    if (DataSource != null && yearView.DataSource == null)
                    {
                        yearView.DataSource = DataSource;
                    }
                    if (CalendarExtension != null && yearView.CalendarExtension == null)
                    {
                        yearView.CalendarExtension = CalendarExtension;
                    }
                    break;
                case CalendarViewType.Task:
                    taskView.Visible = true;
                    taskView.ScriptsDisabled = CalendarDesignMode;
                    taskView.SelectedDate = SelectedDate;
                    taskView.ScaleType = ScaleType;
                    if (DataSource != null && taskView.DataSource == null)
                    {
                        taskView.DataSource = DataSource;
                    }
                    if (CalendarExtension != null && taskView.CalendarExtension == null)
                    {
                        taskView.CalendarExtension = CalendarExtension;
                    }
                    break;
            }
            // All five views are added in a fixed order, hidden ones included; the multi-day view
            // comes first, and GetCurrentView falls back to Controls[0].
            Controls.Add(multiDayView);
            Controls.Add(monthView);
            Controls.Add(yearView);
            Controls.Add(taskView);
            Controls.Add(multiSourceView);
            ChildControlsCreated = true;
        }

        /// <summary>
        /// Returns the first visible child, otherwise the first child, which is the multi-day view
        /// as built by CreateChildControls. Callers check Controls.Count first because Controls[0]
        /// fails on an empty collection.
        /// </summary>
        private Control GetCurrentView()
        {
            foreach (Control control in Controls)
            {
                if (control.Visible)
                {
                    return control;
                }
            }
            return Controls[0];
        }

        public event EventHandler<CalendarViewSelectEventArgs> SelectedViewChange;

        /// <summary>
        /// Invokes the SelectedViewChange subscribers; derived classes can override this to run
        /// code around the event.
        /// </summary>
        protected internal virtual void OnSelectedViewChange(CalendarViewSelectEventArgs e)
        {
            if (SelectedViewChange != null)
            {
                SelectedViewChange(this, e);
            }
        }

        /// <summary>
        /// Called by ASP.NET when a postback targets this control; the result of ProcessEvents is
        /// discarded.
        /// </summary>
        public void RaisePostBackEvent(string eventArgument)
        {
            ProcessEvents(eventArgument);
        }

        /// <summary>
        /// Returns false for null or blank input and true for any other argument, handled or not.
        /// The only recognised form is OnSelectedViewChange,date,viewType, with the date parsed in
        /// the current culture and the view type as an integer. A date containing a comma splits
        /// into extra parts and fails the three-part check; malformed values throw FormatException.
        /// </summary>
        protected bool ProcessEvents(string eventArgs)
        {
            if (eventArgs != null)
            {
                if (eventArgs.Length == 0 || eventArgs.Trim().Length == 0)
                {
                    return false;
                }
                string[] values = eventArgs.Split(',');
                switch (values[0])
                {
                    case "OnSelectedViewChange":
                        if (values.GetLength(0) == 3)
                        {
                            CalendarViewSelectEventArgs viewSelectEvtArgs = new CalendarViewSelectEventArgs(DateTime.Parse(values[1], CultureInfo.CurrentCulture, DateTimeStyles.None), (CalendarViewType)int.Parse(values[2], CultureInfo.InvariantCulture));
                            // Switching into the multi-day view always starts in Day mode.
                            if (viewSelectEvtArgs.NewViewType == CalendarViewType.MultiDay)
                            {
                                ViewMode = ViewModeType.Day;
                            }
                            // The properties are updated before RecreateChildControls so the
                            // rebuild sees the new view type and date; the event is raised last so
                            // handlers find the new view already in place.
                            ViewType = viewSelectEvtArgs.NewViewType;
                            SelectedDate = viewSelectEvtArgs.NewDate;
                            RecreateChildControls();
                            OnSelectedViewChange(viewSelectEvtArgs);
                        }
                        break;
                }
                return true;
            }
            return false;
        }

        public void Refresh()
        {
            // Rebuilds the children so changes made after they were created, such as a new
            // ViewType or SelectedDate, take effect.
            RecreateChildControls();
        }
    }
}
