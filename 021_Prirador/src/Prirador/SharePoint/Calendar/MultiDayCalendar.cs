/*
 * Renders an ASP.NET AJAX calendar control that shows day columns as an hour grid, with an
 * optional header of day labels and an optional event bar above it, and leaves loading and drawing
 * events to client-side script components. Settings live in ViewState with defaults from the
 * getters, while four style objects are created on demand and saved in their own slots of a
 * five-element state array. OnPreRender validates the settings and registers with the page's
 * ScriptManager, which Render uses to register script descriptors before RenderContents writes the
 * markup. Element IDs written while rendering are the ones GetScriptDescriptors passes to the
 * client components.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Drawing;
using System.Globalization;
using System.Resources;
using System.Reflection;

namespace Prirador.SharePoint.Calendar
{
    /// <summary>
    /// Acts as a naming container and an IScriptControl. The server side emits HTML plus component
    /// descriptors, and the client scripts listed in GetScriptReferences drive the grid through IDs
    /// derived from ClientID.
    /// </summary>
    [ToolboxData("<{0}:MultiDayCalendar id=\"CalendarCtrlMultiDay\" runat=\"server\" >\r\n                  </{0}:MultiDayCalendar>")]
    public class MultiDayCalendar : WebControl, INamingContainer, IScriptControl
    {
        #region Private fields

        /// <summary>
        /// Assigned in OnPreRender and read in Render. Both steps are skipped under the same
        /// condition (design mode or embedded), so whenever Render uses it, OnPreRender has already
        /// set it in the usual page lifecycle order.
        /// </summary>
        private	ScriptManager				_sm;
        /// <summary>
        /// Full name of this assembly, used in GetScriptReferences so the ScriptManager loads the
        /// client scripts from resources embedded here.
        /// </summary>
        private string _assemblyFullName = Assembly.GetExecutingAssembly().FullName;
        /// <summary>
        /// Default HTML templates for events in the main grid and in the event bar, used when the
        /// matching template property is blank.
        /// </summary>
        private ResourceManager _itemTemplatesResMan = new ResourceManager("Prirador.SharePoint.PriradorCalendar.Resources.ItemHtmlTemplates", Assembly.GetExecutingAssembly());
        /// <summary>
        /// Default field mappings that pair with those templates, used in the same way by the
        /// mapping properties.
        /// </summary>
        private ResourceManager _itemMappingsResMan = new ResourceManager("Prirador.SharePoint.PriradorCalendar.Resources.ItemMappings", Assembly.GetExecutingAssembly());
        /// <summary>
        /// Localized texts for the exceptions thrown by OnPreRender.
        /// </summary>
        private ResourceManager _exMessagesResMan = new ResourceManager("Prirador.SharePoint.PriradorCalendar.Resources.ExceptionMessages", Assembly.GetExecutingAssembly());
        /// <summary>
        /// Held in a plain field and not in ViewState, so it has to be set again on each request.
        /// GetScriptDescriptors passes it to the events manager as CalendarExtension.
        /// </summary>
        private object _calExt = null;
        /// <summary>
        /// The four style fields start out null and are created by their property getters.
        /// TrackViewState, SaveViewState and LoadViewState handle them separately from the
        /// ViewState bag.
        /// </summary>
        private TableItemStyle	_headerStyle = null;
        private Style				_eventBarStyle = null;
        private TableItemStyle	_timeColumnStyle = null;
        private Style				_gridStyle = null;

        /// <summary>
        /// Set through PrintMode. When true, OnPreRender skips the data-source and ScriptManager
        /// checks, Render registers no descriptors, and the header drops its 17px right padding, so
        /// the control writes markup only.
        /// </summary>
        private bool embedded = false;

        #endregion

        #region Control attributes
        /// <summary>
        /// The stored value is always positive, because zero or negative input is replaced by 20.
        /// Together with GridRowBorderWidth it sets the pixel height of the main grid.
        /// </summary>
        [Description("The height of grid row.")]
        public	int		GridRowHeight
        {
            get
            {
                if(ViewState["MultiDay_RowHeight"] != null)
                    return (int)ViewState["MultiDay_RowHeight"];
                return 20;
            }
            set
            {
                if(value <= 0)
                    ViewState["MultiDay_RowHeight"] = 20;
                else
                    ViewState["MultiDay_RowHeight"] = value;
            }
        }
        /// <summary>
        /// Wherever it is used it is cast to int, and that number is taken as the count of grid
        /// rows per hour. 60 divided by it gives the minutes per row, e.g. 2 rows give 30 minutes.
        /// OnPreRender requires it to be a multiple of TimeLabelsPerHour.
        /// </summary>
        [Description("Number of grid rows per hour. Default value is 2.")]
        public	RowsNumberPerHour	RowsPerHour
        {
            get
            {
                if(ViewState["MultiDay_RowsPerHour"] != null)
                    return (RowsNumberPerHour)ViewState["MultiDay_RowsPerHour"];
                return RowsNumberPerHour.Two;
            }
            set
            {
                ViewState["MultiDay_RowsPerHour"] = value;
            }
        }
        /// <summary>
        /// Its integer value divides RowsPerHour to give the number of rows between time labels.
        /// For example, 2 rows per hour with 1 label per hour puts a label on every second row,
        /// which is once per hour.
        /// </summary>
        [Description("Number of time labels per hour. Default value is 1.")]
        public	TimeLabelsPerHour	TimeLabelsPerHour
        {
            get
            {
                if(ViewState["MultiDay_TimeLabelsPerHour"] != null)
                    return (TimeLabelsPerHour)ViewState["MultiDay_TimeLabelsPerHour"];
                return TimeLabelsPerHour.One;
            }
            set
            {
                ViewState["MultiDay_TimeLabelsPerHour"] = value;
            }
        }
        /// <summary>
        /// Clamped to 0..22 on set. The grid covers the hours from DayStartHour through DayEndHour
        /// inclusive, so the row count is (DayEndHour - DayStartHour + 1) times the rows per hour.
        /// </summary>
        [Description("Work day start hour. Default value is 9.")]
        public	int		DayStartHour
        {
            get
            {
                if(ViewState["MultiDay_DayStartHour"] != null)
                    return (int)ViewState["MultiDay_DayStartHour"];
                return 9;
            }
            set
            {
                if(value < 0)
                    ViewState["MultiDay_DayStartHour"] = 0;
                else if(value > 22)
                    ViewState["MultiDay_DayStartHour"] = 22;
                else
                    ViewState["MultiDay_DayStartHour"] = value;
            }
        }
        /// <summary>
        /// Clamped to 1..23 on set, and this hour is itself included in the grid. With the defaults
        /// 9 and 17 and 2 rows per hour, the grid has (17 - 9 + 1) * 2 = 18 rows.
        /// </summary>
        [Description("Work day end hour. Default value is 17.")]
        public	int		DayEndHour
        {
            get
            {
                if(ViewState["MultiDay_DayEndHour"] != null)
                    return (int)ViewState["MultiDay_DayEndHour"];
                return 17;
            }
            set
            {
                if(value < 1)
                    ViewState["MultiDay_DayEndHour"] = 1;
                else if(value > 23)
                    ViewState["MultiDay_DayEndHour"] = 23;
                else
                    ViewState["MultiDay_DayEndHour"] = value;
            }
        }
        [Description("Day when week starts. Default value is Monday.")]
        public	CalendarWeekStartDay	WeekStartDay
        {
            get
            {
                if(ViewState["MultiDay_WeekStartDay"] != null)
                    return (CalendarWeekStartDay)ViewState["MultiDay_WeekStartDay"];
                return CalendarWeekStartDay.Monday;
            }
            set
            {
                ViewState["MultiDay_WeekStartDay"] = value;
            }
        }
        /// <summary>
        /// When nothing is stored, each read returns the current DateTime.Now, so two reads can
        /// differ in time of day. The render and descriptor code uses only its date parts or passes
        /// it to MultiDayHelper.
        /// </summary>
        [Description("Date currently selected in calendar. Default value is DateTime.Now.")]
        public	DateTime	SelectedDate
        {
            get
            {
                if(ViewState["MultiDay_SelectedDate"] != null)
                    return (DateTime)ViewState["MultiDay_SelectedDate"];
                return DateTime.Now;
            }
            set
            {
                ViewState["MultiDay_SelectedDate"] = value;
            }
        }
        /// <summary>
        /// Chooses the column count through DayColumnCount: Day gives 1, Week 7, WorkWeek 5 and
        /// Custom DaysCount. It also decides whether the header labels become drill-down links.
        /// </summary>
        [Description("View mode of MultiDay view. Default value is Day.")]
        public	ViewModeType	ViewMode
        {
            get
            {
                if(ViewState["MultiDay_ViewMode"] != null)
                    return (ViewModeType)ViewState["MultiDay_ViewMode"];
                return ViewModeType.Day;
            }
            set
            {
                ViewState["MultiDay_ViewMode"] = value;
            }
        }
        /// <summary>
        /// Read only in Custom view mode. Values of zero or less are stored as 1.
        /// </summary>
        [Description("Number of days displaying when ViewMode=Custom. Default value is 1.")]
        public	int		DaysCount
        {
            get
            {
                if(ViewState["MultiDay_DaysCount"] != null)
                    return (int)ViewState["MultiDay_DaysCount"];
                return 1;
            }
            set
            {
                if(value <= 0)
                    ViewState["MultiDay_DaysCount"] = 1;
                else
                    ViewState["MultiDay_DaysCount"] = value;
            }
        }
        /// <summary>
        /// A null entry in ViewState means the header is shown; only an explicit false hides it.
        /// </summary>
        [Description("Show header or not. Default value is true.")]
        public	bool	ShowHeader
        {
            get
            {
                return	ViewState["MultiDay_ShowHeader"] == null ||
                        (bool)ViewState["MultiDay_ShowHeader"];
            }
            set
            {
                ViewState["MultiDay_ShowHeader"] = value;
            }
        }
        /// <summary>
        /// Sent to the client as the property OR, on the events manager and on both view
        /// components.
        /// </summary>
        [Description("Is calendar read only. Default value is false.")]
        public	bool	ReadOnly
        {
            get
            {
                return	ViewState["MultiDay_ReadOnly"] != null &&
                        (bool)ViewState["MultiDay_ReadOnly"];
            }
            set
            {
                ViewState["MultiDay_ReadOnly"] = value;
            }
        }
        /// <summary>
        /// Equals the ID given to the CalendarView component in GetScriptDescriptors, so client
        /// code can look up that component with it.
        /// </summary>
        [Description("Gets the client view ID. Should be used for searching client view object.")]
        public string ClientViewId
        {
            get
            {
                return ClientID + "_CalendarView";
            }
        }
        /// <summary>
        /// Equals the ID of the CalendarEventBar component, which is created only when ShowEventBar
        /// is true.
        /// </summary>
        [Description("Gets the client event bar Id. Should be used for searching client event bar object.")]
        public string ClientEventBarId
        {
            get
            {
                return ClientID + "_CalendarEventBarView";
            }
        }
        /// <summary>
        /// Time zone used to decide which column is today. The render methods convert DateTime.Now
        /// into it only when it is not TimeZoneInfo.Local. The ServerUTCOffset sent to the client
        /// still comes from the server's local zone.
        /// </summary>
        public TimeZoneInfo SPTimeZone
        {
            get
            {
                if (ViewState["MultiDay_TimeZone"] != null)
                    return (TimeZoneInfo)ViewState["MultiDay_TimeZone"];

                return TimeZoneInfo.Local;
            }
            set
            {
                ViewState["MultiDay_TimeZone"] = value;
            }
        }
        /// <summary>
        /// Recomputed from SelectedDate by MultiDayHelper on every read; the render and descriptor
        /// code calls the helper in the same way.
        /// </summary>
        public DateTime ViewStartDate
        {
            get
            {
                return MultiDayHelper.GetMultiDayViewStart(this, SelectedDate);
            }
        }
        public DateTime ViewEndDate
        {
            get
            {
                return MultiDayHelper.GetMultiDayViewEnd(this, SelectedDate);
            }
        }
        /// <summary>
        /// Hidden from designer serialization, so it can only be set from code.
        /// </summary>
        [Description("Calendar extension. Default value is null.")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public object CalendarExtension
        {
            get
            {
                return _calExt;
            }
            set
            {
                _calExt = value;
            }
        }
        /// <summary>
        /// Null means true, and the same rule holds for the update and delete flags below. Each
        /// flag is passed to the events manager as the matching IsDefault...Handler property.
        /// </summary>
        [Description("Use default create handler. Default value is true.")]
        public bool UseDefaultCreateHandler
        {
            get
            {
                return ViewState["MultiDay_UseDefaultCreateHandler"] == null ||
                    (bool)ViewState["MultiDay_UseDefaultCreateHandler"] == true;
            }
            set
            {
                ViewState["MultiDay_UseDefaultCreateHandler"] = value;
            }
        }
        [Description("Use default update handler. Default value is true.")]
        public bool UseDefaultUpdateHandler
        {
            get
            {
                return ViewState["MultiDay_UseDefaultUpdateHandler"] == null ||
                    (bool)ViewState["MultiDay_UseDefaultUpdateHandler"] == true;
            }
            set
            {
                ViewState["MultiDay_UseDefaultUpdateHandler"] = value;
            }
        }
        [Description("Use default delete handler. Default value is true.")]
        public bool UseDefaultDeleteHandler
        {
            get
            {
                return ViewState["MultiDay_UseDefaultDeleteHandler"] == null ||
                    (bool)ViewState["MultiDay_UseDefaultDeleteHandler"] == true;
            }
            set
            {
                ViewState["MultiDay_UseDefaultDeleteHandler"] = value;
            }
        }
        /// <summary>
        /// Values of zero or less are stored as given but read back as 300, so the client always
        /// receives a positive timeout in milliseconds.
        /// </summary>
        [Description("Calendar client refresh timeout in milliseconds. Default value is 300.")]
        public int ClientRefreshTimeout
        {
            get
            {
                if (ViewState["MultiDay_ClientRefreshTimeout"] != null)
                    if ((int)ViewState["MultiDay_ClientRefreshTimeout"] > 0)
                        return (int)ViewState["MultiDay_ClientRefreshTimeout"];
                return 300;
            }
            set
            {
                ViewState["MultiDay_ClientRefreshTimeout"] = value;
            }
        }
        /// <summary>
        /// The name is passed unchanged to the events manager, and an empty string is sent when
        /// nothing is set. The same applies to the loaded and load-failed handlers below.
        /// </summary>
        [Description("The items start loading handler. " +
            "Must contain java-script function name without arguments list (for instance \"MyStartLoadingHandler\"). " +
            "The function must be defined in your own code and must have two input parameters \"senderId\" and \"args\". " +
            "Default value is empty string.")]
        public string EventsStartLoadingHandler
        {
            get
            {
                if (ViewState["MultiDay_ItemsStartLoadingHandler"] != null)
                    return ViewState["MultiDay_ItemsStartLoadingHandler"].ToString();
                return string.Empty;
            }
            set
            {
                ViewState["MultiDay_ItemsStartLoadingHandler"] = value;
            }
        }
        [Description("The items loaded handler. " +
            "Must contain java-script function name without arguments list (for instance \"MyLoadedHandler\"). " +
            "The function must be defined in your own code and must have two input parameters \"senderId\" and \"args\". " +
            "Default value is empty string.")]
        public string EventsLoadedHandler
        {
            get
            {
                if (ViewState["MultiDay_ItemsLoadedHandler"] != null)
                    return ViewState["MultiDay_ItemsLoadedHandler"].ToString();
                return string.Empty;
            }
            set
            {
                ViewState["MultiDay_ItemsLoadedHandler"] = value;
            }
        }
        [Description("The items load failed handler. " +
            "Must contain java-script function name without arguments list (for instance \"MyLoadFailedHandler\"). " +
            "The function must be defined in your own code and must have two input parameters \"senderId\" and \"args\". " +
            "Default value is empty string.")]
        public string EventsLoadFailedHandler
        {
            get
            {
                if (ViewState["MultiDay_ItemsLoadFailedHandler"] != null)
                    return ViewState["MultiDay_ItemsLoadFailedHandler"].ToString();
                return string.Empty;
            }
            set
            {
                ViewState["MultiDay_ItemsLoadFailedHandler"] = value;
            }
        }
        /// <summary>
        /// Only forwarded to the events manager as UseAdjustedEndDate.
        /// </summary>
        [Description("Gets or sets a value indicating whether use adjusted end date. Default value is false.")]
        public bool UseAdjustedEndDate
        {
            get
            {
                return ViewState["MultiDay_UseAdjustedEndDate"] != null &&
                    (bool)ViewState["MultiDay_UseAdjustedEndDate"] == true;
            }
            set
            {
                ViewState["MultiDay_UseAdjustedEndDate"] = value;
            }
        }

        /// <summary>
        /// Kept in ViewState, so the object has to be serializable for view-state persistence.
        /// OnPreRender requires it to be non-null with a non-blank web service path and a non-blank
        /// full name.
        /// </summary>
        [Description("Data source of calendar. Default value is null.")]
        [PersistenceMode(PersistenceMode.InnerProperty)]
        public	CalendarEventsDataSource	DataSource
        {
            get
            {
                if(ViewState["MultiDay_DataSource"] != null)
                    return (CalendarEventsDataSource)ViewState["MultiDay_DataSource"];
                return null;
            }
            set
            {
                ViewState["MultiDay_DataSource"] = value;
            }
        }
        /// <summary>
        /// Used as a custom DateTime format for the header labels; the default "ddd" gives the
        /// abbreviated day name. A blank value, or one that makes ToString throw, falls back to a
        /// culture default in _RenderHeader.
        /// </summary>
        [Description("Format of date in the header. Default value is \"ddd\".")]
        public string	HeaderDateFormat
        {
            get
            {
                if(ViewState["MultiDay_DateFormat"] != null)
                    return ViewState["MultiDay_DateFormat"].ToString();
                return "ddd";
            }
            set
            {
                ViewState["MultiDay_DateFormat"] = value;
            }
        }
        /// <summary>
        /// Background of the header cell whose date is today. It is skipped when set to
        /// Color.Empty.
        /// </summary>
        [Description("The background color of today in the header. Default value is '#88AACC'.")]
        public	Color	HeaderTodayBackgroundColor
        {
            get
            {
                if(ViewState["MultiDay_HeaderTodayBgColor"] != null)
                    return (Color)ViewState["MultiDay_HeaderTodayBgColor"];
                return ColorTranslator.FromHtml("#88AACC");
            }
            set
            {
                ViewState["MultiDay_HeaderTodayBgColor"] = value;
            }
        }
        /// <summary>
        /// Text color for today's header cell and for its drill-down link.
        /// </summary>
        [Description("Color of today link in the header. Default value is '#FFFFFF'.")]
        public Color HeaderTodayLinkColor
        {
            get
            {
                if (ViewState["MultiDay_HeaderTodayLinkColor"] != null )
                    return (Color)ViewState["MultiDay_HeaderTodayLinkColor"];
                return ColorTranslator.FromHtml("#FFFFFF");
            }
            set
            {
                ViewState["MultiDay_HeaderTodayLinkColor"] = value;
            }
        }
        /// <summary>
        /// Null means shown. It decides whether the event bar is rendered, whether a divider is
        /// written above the main grid, and whether two extra client components are created.
        /// </summary>
        [Description("Show event bar. Default value is true.")]
        public bool ShowEventBar
        {
            get
            {
                return ViewState["MultiDay_ShowEventBar"] == null ||
                       (bool)ViewState["MultiDay_ShowEventBar"] == true;
            }
            set
            {
                ViewState["MultiDay_ShowEventBar"] = value;
            }
        }
        /// <summary>
        /// Input of zero or less is stored as 20. The client event bar grid receives it as
        /// EventHeight.
        /// </summary>
        [Description("Height of event bar item in pixels. Default value is 20.")]
        public  int EventBarEventHeight
        {
            get
            {
                if (ViewState["MultiDay_EventBarItemHeight"] != null)
                    return (int)ViewState["MultiDay_EventBarItemHeight"];
                return 20;
            }
            set
            {
                if (value <= 0)
                    ViewState["MultiDay_EventBarItemHeight"] = 20;
                else
                    ViewState["MultiDay_EventBarItemHeight"] = value;
            }
        }
        /// <summary>
        /// Input of zero or less is stored as 2, so zero padding cannot be set through this
        /// property.
        /// </summary>
        [Description("Padding between event bar items in pixels. Default value is 2.")]
        public int  EventBarEventsVerticalPadding
        {
            get
            {
                if (ViewState["MultiDay_EventBarItemsVerticalPadding"] != null)
                    return (int)ViewState["MultiDay_EventBarItemsVerticalPadding"];
                return 2;
            }
            set
            {
                if (value <= 0)
                    ViewState["MultiDay_EventBarItemsVerticalPadding"] = 2;
                else
                    ViewState["MultiDay_EventBarItemsVerticalPadding"] = value;
            }
        }
        /// <summary>
        /// Sent to the client event bar as MaxHeight, with no clamping here.
        /// </summary>
        [Description("Maximum height of event bar in pixels. Default value is 0.")]
        public int EventBarMaxHeight
        {
            get
            {
                if (ViewState["MultiDay_EventBarMaxHeight"] != null)
                    return (int)ViewState["MultiDay_EventBarMaxHeight"];
                return 0;
            }
            set
            {
                ViewState["MultiDay_EventBarMaxHeight"] = value;
            }
        }
        /// <summary>
        /// Custom format for the time labels. A blank format, or one that throws, falls back to the
        /// standard short time pattern "t".
        /// </summary>
        [Description("Time format in time column. Default value is \"t\".")]
        public string TimeFormat
        {
            get
            {
                if (ViewState["MultiDay_TimeFormat"] != null)
                    return ViewState["MultiDay_TimeFormat"].ToString();
                return "t";
            }
            set
            {
                ViewState["MultiDay_TimeFormat"] = value;
            }
        }
        [Description("Padding between event bar and main view in pixels. Default value is 3.")]
        public int EventBarBottomPadding
        {
            get
            {
                if (ViewState["MultiDay_EventBarBottomPadding"] != null)
                    return (int)ViewState["MultiDay_EventBarBottomPadding"];
                return 3;
            }
            set
            {
                ViewState["MultiDay_EventBarBottomPadding"] = value;
            }
        }
        /// <summary>
        /// Background of both hidden selection divs, the one in the event bar and the one in the
        /// main grid. Color.Empty leaves them without a background color.
        /// </summary>
        [Description("Background color of time interval selection. Default value is #fcfcfc.")]
        public Color SelectionColor
        {
            get
            {
                if (ViewState["MultiDay_SelectionColor"] != null)
                    return (Color)ViewState["MultiDay_SelectionColor"];
                return Color.FromArgb(252, 252, 252);
            }
            set
            {
                ViewState["MultiDay_SelectionColor"] = value;
            }
        }
        /// <summary>
        /// Created on first read with a 20px height, gray text and centered alignment. If view
        /// state is already being tracked, tracking starts before the defaults are set, so those
        /// defaults are marked dirty and saved with the control's state. The same pattern applies
        /// to the three styles below.
        /// </summary>
        [NotifyParentProperty(true)]
        [Description("Style of MultiDay header.")]
        [PersistenceMode(PersistenceMode.InnerProperty)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public TableItemStyle HeaderStyle
        {
            get
            {
                if (_headerStyle == default(TableItemStyle))
                {
                    _headerStyle = new TableItemStyle();
                    if (IsTrackingViewState)
                        ((IStateManager)_headerStyle).TrackViewState();
                    _headerStyle.Height = Unit.Pixel(20);
                    _headerStyle.ForeColor = Color.FromArgb(102,102,102);
                    _headerStyle.HorizontalAlign = HorizontalAlign.Center;
                }
                return _headerStyle;
            }
        }
        /// <summary>
        /// Created on first read with a 100px height. A positive height gives the event bar's
        /// scroller a set height and makes the client treat the bar as StrictGridHeight. Otherwise
        /// the bar sizes to its content and gets 17px right padding.
        /// </summary>
        [NotifyParentProperty(true)]
        [Description("Style of MultiDay event bar.")]
        [PersistenceMode(PersistenceMode.InnerProperty)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public Style EventBarStyle
        {
            get
            {
                if (_eventBarStyle == default(Style))
                {
                    _eventBarStyle = new Style();
                    if (IsTrackingViewState)
                        ((IStateManager)_eventBarStyle).TrackViewState();
                    _eventBarStyle.Height = Unit.Pixel(100);
                }
                return _eventBarStyle;
            }
        }
        /// <summary>
        /// Created on first read with a 40px width. That width is copied to the time cells of the
        /// header, the event bar and the main grid, so the day columns start at the same offset in
        /// all three.
        /// </summary>
        [NotifyParentProperty(true)]
        [Description("Style of time column.")]
        [PersistenceMode(PersistenceMode.InnerProperty)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public TableItemStyle TimeColumnStyle
        {
            get
            {
                if (_timeColumnStyle == default(TableItemStyle))
                {
                    _timeColumnStyle = new TableItemStyle();
                    if (IsTrackingViewState)
                        ((IStateManager)_timeColumnStyle).TrackViewState();
                    _timeColumnStyle.Width = Unit.Pixel(40);
                    _timeColumnStyle.HorizontalAlign = HorizontalAlign.Center;
                }
                return _timeColumnStyle;
            }
        }
        /// <summary>
        /// Created on first read with a 400px height, which caps the height of the main grid's
        /// scroller. A 0px height hides the scroller, and a set BackColor paints the grid area.
        /// </summary>
        [NotifyParentProperty(true)]
        [Description("Style of calendar grid.")]
        [PersistenceMode(PersistenceMode.InnerProperty)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public Style GridStyle
        {
            get
            {
                if (_gridStyle == default(Style))
                {
                    _gridStyle = new Style();
                    if (IsTrackingViewState)
                        ((IStateManager)_gridStyle).TrackViewState();
                    _gridStyle.Height = Unit.Pixel(400);
                }
                return _gridStyle;
            }
        }
        [Description("Grid row border color. Default value is Color.Blue.")]
        public Color GridRowBorderColor
        {
            get
            {
                if (ViewState["MultiDay_GridRowBorderColor"] != null)
                    return (Color)ViewState["MultiDay_GridRowBorderColor"];
                return Color.Blue;
            }
            set
            {
                ViewState["MultiDay_GridRowBorderColor"] = value;
            }
        }
        [Description("Grid row alternative border color. Default value is Color.LightBlue.")]
        public Color GridRowAlternativeBorderColor
        {
            get
            {
                if (ViewState["MultiDay_GridRowAlternativeBorderColor"] != null)
                    return (Color)ViewState["MultiDay_GridRowAlternativeBorderColor"];
                return Color.LightBlue;
            }
            set
            {
                ViewState["MultiDay_GridRowAlternativeBorderColor"] = value;
            }
        }
        [Description("Grid row border style. Default value is BorderStyle.Solid.")]
        public BorderStyle GridRowBorderStyle
        {
            get
            {
                if (ViewState["MultiDay_GridRowBorderStyle"] != null)
                    return (BorderStyle)ViewState["MultiDay_GridRowBorderStyle"];
                return BorderStyle.Solid;
            }
            set
            {
                ViewState["MultiDay_GridRowBorderStyle"] = value;
            }
        }
        [Description("Grid row alternative border style. Default value is BorderStyle.Dashed.")]
        public BorderStyle GridRowAlternativeBorderStyle
        {
            get
            {
                if (ViewState["MultiDay_GridRowAlternativeBorderStyle"] != null)
                    return (BorderStyle)ViewState["MultiDay_GridRowAlternativeBorderStyle"];
                return BorderStyle.Dashed;
            }
            set
            {
                ViewState["MultiDay_GridRowAlternativeBorderStyle"] = value;
            }
        }
        /// <summary>
        /// Used as the cell spacing of the time table and of the main grid, and in the grid height
        /// formula rows * (GridRowHeight + width) - width. For example, 18 rows of 20px with a
        /// width of 1 give 18 * 21 - 1 = 377px.
        /// </summary>
        [Description("Grid row border width. Default value is 1.")]
        public int GridRowBorderWidth
        {
            get
            {
                if (ViewState["MultiDay_GridRowBorderWidth"] != null)
                    return (int)ViewState["MultiDay_GridRowBorderWidth"];
                return 1;
            }
            set
            {
                ViewState["MultiDay_GridRowBorderWidth"] = value;
            }
        }
        [Description("Color of grid column separator. Default value is Color.LightGreen.")]
        public Color GridColumnSeparatorBorderColor
        {
            get
            {
                if (ViewState["MultiDay_GridColumnSeparatorBorderColor"] != null)
                    return (Color)ViewState["MultiDay_GridColumnSeparatorBorderColor"];
                return Color.LightGreen;
            }
            set
            {
                ViewState["MultiDay_GridColumnSeparatorBorderColor"] = value;
            }
        }
        [Description("Style of grid column separator. Default value is BorderStyle.Solid.")]
        public BorderStyle GridColumnSeparatorBorderStyle
        {
            get
            {
                if (ViewState["MultiDay_GridColumnSeparatorBorderStyle"] != null)
                    return (BorderStyle)ViewState["MultiDay_GridColumnSeparatorBorderStyle"];
                return BorderStyle.Solid;
            }
            set
            {
                ViewState["MultiDay_GridColumnSeparatorBorderStyle"] = value;
            }
        }
        /// <summary>
        /// Together with GridColumnSeparatorWidth it sets the cell spacing of the event bar table.
        /// It is sent to both grid components as VSepBorderWidth.
        /// </summary>
        [Description("Width of grid column separator border in pixels. Default value is 1.")]
        public int GridColumnSeparatorBorderWidth
        {
            get
            {
                if (ViewState["MultiDay_GridColumnSeparatorBorderWidth"] != null)
                    return (int)ViewState["MultiDay_GridColumnSeparatorBorderWidth"];
                return 1;
            }
            set
            {
                ViewState["MultiDay_GridColumnSeparatorBorderWidth"] = value;
            }
        }
        /// <summary>
        /// When positive, the event bar cell spacing is this width plus twice the border width,
        /// e.g. 1 + 2 * 1 = 3. At zero or less, only the border width is used.
        /// </summary>
        [Description("Width of grid column separator in pixels. Default value is 1.")]
        public int GridColumnSeparatorWidth
        {
            get
            {
                if (ViewState["MultiDay_GridColumnSeparatorWidth"] != null)
                    return (int)ViewState["MultiDay_GridColumnSeparatorWidth"];
                return 1;
            }
            set
            {
                ViewState["MultiDay_GridColumnSeparatorWidth"] = value;
            }
        }
        /// <summary>
        /// Background for today's column in both the event bar and the main grid.
        /// </summary>
        [Description("Today background color. Default value is Color.LightYellow.")]
        public Color TodayBackgroundColor
        {
            get
            {
                if (ViewState["MultiDay_TodayBgColor"] != null)
                    return (Color)ViewState["MultiDay_TodayBgColor"];
                return Color.LightYellow;
            }
            set
            {
                ViewState["MultiDay_TodayBgColor"] = value;
            }
        }
        /// <summary>
        /// A stored value that is empty or only whitespace counts as unset, and the default then
        /// comes from the embedded resources. The same rule holds for the three template and
        /// mapping properties below.
        /// </summary>
        [Description("Html event template.")]
        public string EventTemplate
        {
            get
            {
                if (ViewState["MultiDay_ItemTemplate"] != null)
                    if (ViewState["MultiDay_ItemTemplate"].ToString().Trim().Length > 0)
                        return ViewState["MultiDay_ItemTemplate"].ToString();
                return _itemTemplatesResMan.GetString("GoogleWeekItemTemplate");
            }
            set
            {
                ViewState["MultiDay_ItemTemplate"] = value;
            }
        }
        [Description("Event mapping.")]
        public string EventMapping
        {
            get
            {
                if (ViewState["MultiDay_ItemMapping"] != null)
                    if (ViewState["MultiDay_ItemMapping"].ToString().Trim().Length > 0)
                        return ViewState["MultiDay_ItemMapping"].ToString();
                return _itemMappingsResMan.GetString("GoogleWeekItemMapping");
            }
            set
            {
                ViewState["MultiDay_ItemMapping"] = value;
            }
        }
        [Description("Html event bar event template.")]
        public string EventBarEventTemplate
        {
            get
            {
                if (ViewState["MultiDay_EventBarItemTemplate"] != null)
                    if (ViewState["MultiDay_EventBarItemTemplate"].ToString().Trim().Length > 0)
                        return ViewState["MultiDay_EventBarItemTemplate"].ToString();
                return _itemTemplatesResMan.GetString("GoogleWeekEventBarItemTemplate");
            }
            set
            {
                ViewState["MultiDay_EventBarItemTemplate"] = value;
            }
        }
        [Description("Event bar event mapping")]
        public string EventBarEventMapping
        {
            get
            {
                if (ViewState["MultiDay_EventBarItemMapping"] != null)
                    if (ViewState["MultiDay_EventBarItemMapping"].ToString().Trim().Length > 0)
                        return ViewState["MultiDay_EventBarItemMapping"].ToString();
                return _itemMappingsResMan.GetString("GoogleWeekEventBarItemMapping");
            }
            set
            {
                ViewState["MultiDay_EventBarItemMapping"] = value;
            }
        }
        #endregion

        #region Internal attributes

        /// <summary>
        /// Number of day columns. Every render method and the descriptors divide by it or loop over
        /// it. An enum value outside the four cases yields 1.
        /// </summary>
        internal int DayColumnCount
        {
            get
            {
                int daysCount = 1;
                switch (ViewMode)
                {
                    case ViewModeType.Day:
                        daysCount = 1;
                        break;
                    case ViewModeType.Week:
                        daysCount = 7;
                        break;
                    case ViewModeType.WorkWeek:
                        daysCount = 5;
                        break;
                    case ViewModeType.Custom:
                        daysCount = DaysCount;
                        break;
                }
                return daysCount;
            }
        }
        /// <summary>
        /// Returns Parent only when it is a PriradorSharepointCalendar and null otherwise. A null
        /// result turns off the drill-down links in the header.
        /// </summary>
        internal object CalendarParent
        {
            get
            {
                if (Parent != null)
                    if (Parent is PriradorSharepointCalendar)
                        return Parent;
                return null;
            }
        }
        /// <summary>
        /// Exposes the embedded flag. Setting it to true renders the control without script
        /// registration or data-source checks.
        /// </summary>
        internal bool PrintMode
        {
            get
            {
                return embedded;
            }
            set
            {
                embedded = value;
            }
        }

        #endregion

        #region Private functions

        /// <summary>
        /// Starts tracking on the base ViewState and on any style already created. Styles created
        /// later start tracking in their getters, so changes made after this point are saved either
        /// way.
        /// </summary>
        protected override void TrackViewState()
        {
            base.TrackViewState();
            if (_headerStyle != null)
                ((IStateManager)_headerStyle).TrackViewState();
            if (_eventBarStyle != null)
                ((IStateManager)_eventBarStyle).TrackViewState();
            if (_timeColumnStyle != null)
                ((IStateManager)_timeColumnStyle).TrackViewState();
            if (_gridStyle != null)
                ((IStateManager)_gridStyle).TrackViewState();
        }
        /// <summary>
        /// Packs the base state and each style's state into five fixed slots: 0 base, 1 header, 2
        /// event bar, 3 time column and 4 grid. LoadViewState reads the same layout.
        /// </summary>
        protected override object SaveViewState()
        {
            object[] state = new object[5];
            state[0] = base.SaveViewState();
            state[1] = (_headerStyle != null) ? ((IStateManager)_headerStyle).SaveViewState() : null;
            state[2] = (_eventBarStyle != null) ? ((IStateManager)_eventBarStyle).SaveViewState() : null;
            state[3] = (_timeColumnStyle != null) ? ((IStateManager)_timeColumnStyle).SaveViewState() : null;
            state[4] = (_gridStyle != null) ? ((IStateManager)_gridStyle).SaveViewState() : null;

            // Returning null when every slot is empty lets the page store nothing for this
            // control.
            for (int i = 0; i < state.Length; i++)
            {
                if (state[i] != null)
                    return state;
            }
            return null;
        }
        /// <summary>
        /// Reverses SaveViewState. A null argument is still passed to the base class, but an array
        /// of any length other than five is ignored entirely, base state included.
        /// </summary>
        protected override void LoadViewState(object savedState)
        {
            if (savedState == null)
            {
                base.LoadViewState(null);
                return;
            }

            object[] state = (object[])savedState;
            if (state.Length != 5) return;
            if (state[0] != null)
                base.LoadViewState(state[0]);
            // Reading the style properties here creates each style first if needed, so saved style
            // state always has an object to load into.
            if (state[1] != null)
                ((IStateManager)HeaderStyle).LoadViewState(state[1]);
            if (state[2] != null)
                ((IStateManager)EventBarStyle).LoadViewState(state[2]);
            if (state[3] != null)
                ((IStateManager)TimeColumnStyle).LoadViewState(state[3]);
            if (state[4] != null)
                ((IStateManager)GridStyle).LoadViewState(state[4]);
        }

        /// <summary>
        /// Writes a one-row table. It holds an empty time-column cell sized like TimeColumnStyle,
        /// then a cell with a nested table that has one label per day column, starting at the view
        /// start given by MultiDayHelper.
        /// </summary>
        private void _RenderHeader(HtmlTextWriter writer)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Cellpadding, "0");
            writer.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "0");
            writer.AddStyleAttribute(HtmlTextWriterStyle.Width, "100%");
            writer.RenderBeginTag(HtmlTextWriterTag.Table);
            writer.RenderBeginTag(HtmlTextWriterTag.Tr);

            if (TimeColumnStyle != null)
                writer.AddStyleAttribute(HtmlTextWriterStyle.Width, TimeColumnStyle.Width.ToString());
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "left_col");
            writer.RenderBeginTag(HtmlTextWriterTag.Td); //cell "TIME"
            writer.RenderEndTag();
            // Outside design mode and when not embedded, the day-label cell gets 17px right
            // padding. The main grid's scroller below always has overflow-y: scroll, and the event
            // bar uses the same 17px padding when its height is not set.
            TableCell firstTd = new TableCell();
            if (!DesignMode && !embedded)
            {
                firstTd.Style.Add(HtmlTextWriterStyle.PaddingRight, "17px");
            }
            Table headerTable = new Table();
            if (HeaderStyle != null)
                headerTable.ApplyStyle(HeaderStyle);
            headerTable.Style.Add(HtmlTextWriterStyle.Width, "100%");
            headerTable.CssClass = "titles";
            float width = 0;
            int daysCount = DayColumnCount;
            // Each column gets an equal share, e.g. 7 columns give 14.2857, written as "14.29%".
            // Invariant culture keeps the decimal separator a dot.
            width = 100f / daysCount;
            DateTime startDate = MultiDayHelper.GetMultiDayViewStart(this, SelectedDate);
            TableRow row = new TableRow();
            // Today is taken in SPTimeZone when that differs from the local zone, so the
            // highlighting follows that zone's date.
            DateTime today = DateTime.Now;
            if (SPTimeZone != TimeZoneInfo.Local)
                today = TimeZoneInfo.ConvertTime(today, SPTimeZone);
            // Each iteration builds one day's cell and then advances startDate by a day, so the
            // columns run on consecutive dates from the view start.
            for (int j = 0; j < daysCount; j++)
            {
                TableCell cell = new TableCell();
                cell.Style.Add(HtmlTextWriterStyle.Width, Math.Round(width, 2).ToString(CultureInfo.InvariantCulture) + "%");
                if (HeaderStyle != null)
                    if (HeaderStyle.ForeColor != Color.Empty)
                        cell.Style.Add(HtmlTextWriterStyle.Color, Utilities.ColorToHex(HeaderStyle.ForeColor.ToArgb()));

                if (startDate.Date == today.Date)
                    if (HeaderTodayBackgroundColor != Color.Empty)
                        cell.Style.Add(HtmlTextWriterStyle.BackgroundColor, System.Drawing.ColorTranslator.ToHtml(HeaderTodayBackgroundColor));
                // Drill-down links are used only under a PriradorSharepointCalendar parent with
                // DrillDownEnabled, and only in Week, WorkWeek or Custom mode. In Day mode the
                // label stays plain text.
                if (CalendarParent != null && CalendarParent is PriradorSharepointCalendar &&
                    ((PriradorSharepointCalendar)CalendarParent).DrillDownEnabled &&
                    (ViewMode == ViewModeType.Week || ViewMode == ViewModeType.WorkWeek ||
                    (ViewMode == ViewModeType.Custom && DaysCount > 0)))
                {
                    // Clicking posts back to the parent calendar with an argument of the form
                    // OnSelectedViewChange,<short date>,<MultiDay view number>. The date uses the
                    // current culture's short date pattern.
                    string command = "javascript:" +
                                     Page.ClientScript.GetPostBackEventReference((PriradorSharepointCalendar)CalendarParent,
                                                                                 "OnSelectedViewChange," + startDate.ToShortDateString() + "," + ((int)CalendarViewType.MultiDay).ToString(CultureInfo.InvariantCulture));
                    string reqDate = "";
                    // A format string that DateTime.ToString rejects throws a FormatException. It
                    // is caught here, and the label falls back to the culture's general date and
                    // time text.
                    if (HeaderDateFormat.Trim().Length > 0)
                        try
                        {
                            reqDate = startDate.ToString(HeaderDateFormat, CultureInfo.CurrentCulture);
                        }
                        catch
                        {
                            reqDate = startDate.ToString(CultureInfo.CurrentCulture);
                        }
                    else
                        reqDate = startDate.ToString(CultureInfo.CurrentCulture);

                    // The anchor gets its own inline color: today's link color on today's column,
                    // otherwise HeaderStyle's fore color.
                    cell.Text = string.Format("<a href=\"{0}\"{2}>{1}</a>", command, reqDate,
                      (startDate.Date == today.Date) ? " style='color:" + Utilities.ColorToHex(HeaderTodayLinkColor.ToArgb()) + ";'" :
                                                       HeaderStyle != null ? " style='color:" + Utilities.ColorToHex(HeaderStyle.ForeColor.ToArgb()) + ";'" : "");
                }
                else
                    if (HeaderDateFormat.Trim().Length > 0)
                        try
                        {
                            cell.Text = startDate.ToString(HeaderDateFormat, DateTimeFormatInfo.CurrentInfo);
                        }
                        catch
                        {
                            cell.Text = startDate.ToString(DateTimeFormatInfo.CurrentInfo.ShortDatePattern, CultureInfo.CurrentCulture);
                        }
                    else
                        cell.Text = startDate.ToString(DateTimeFormatInfo.CurrentInfo.ShortDatePattern, CultureInfo.CurrentCulture);
                if (startDate.Date == today.Date)
                    if (HeaderTodayLinkColor != Color.Empty)
                        cell.Style.Add(HtmlTextWriterStyle.Color, Utilities.ColorToHex(HeaderTodayLinkColor.ToArgb()));
                row.Cells.Add(cell);
                startDate = startDate.AddDays(1);
            }

            // The nested table is rendered through the cell, and then the row and the outer table
            // opened at the top are closed.
            headerTable.Rows.Add(row);
            firstTd.Controls.Add(headerTable);
            firstTd.RenderControl(writer);
            writer.RenderEndTag();
            writer.RenderEndTag();
        }
        /// <summary>
        /// Writes the event bar: a scroller div holding a fixed-layout table with an empty time
        /// cell and a cell whose relative div stacks three layers. The layers are the day-number
        /// grid, a hidden selection div and an absolutely placed owner div for events.
        /// </summary>
        private void _RenderEventBar(HtmlTextWriter writer)
        {

            int daysCount = DayColumnCount;
            float width = 0;
            width = 100f / daysCount;
            // A positive EventBarStyle height gives the scroller that height with a permanent
            // vertical scrollbar. Otherwise the div sizes to its content, scrolls only as needed
            // and has 17px right padding. GetScriptDescriptors sends the same test to the client
            // as StrictGridHeight.
            if ((EventBarStyle != null) && (EventBarStyle.Height != Unit.Empty) && (EventBarStyle.Height.Value > 0))
            {
                writer.AddStyleAttribute(HtmlTextWriterStyle.Height, EventBarStyle.Height.ToString());
                writer.AddStyleAttribute(HtmlTextWriterStyle.OverflowY, "scroll");
            }
            else
            {
                writer.AddStyleAttribute(HtmlTextWriterStyle.PaddingRight, "17px");
                writer.AddStyleAttribute(HtmlTextWriterStyle.OverflowY, "auto");
            }
            writer.AddStyleAttribute(HtmlTextWriterStyle.OverflowX, "hidden");
            writer.AddStyleAttribute(HtmlTextWriterStyle.Position, "relative");
            writer.AddStyleAttribute(HtmlTextWriterStyle.Width, "100%");
            // Must match the ScrollContainerId given to both event bar components in
            // GetScriptDescriptors.
            writer.AddAttribute(HtmlTextWriterAttribute.Id, ClientID + "_EventBarScroller");
            writer.RenderBeginTag(HtmlTextWriterTag.Div);//div for upper grid

            writer.AddAttribute(HtmlTextWriterAttribute.Border, "0");
            writer.AddAttribute(HtmlTextWriterAttribute.Cellpadding, "0");
            writer.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "0");
            writer.AddAttribute(HtmlTextWriterAttribute.Width, "100%");
            writer.AddStyleAttribute("table-layout", "fixed");
            writer.RenderBeginTag(HtmlTextWriterTag.Table);
            writer.RenderBeginTag(HtmlTextWriterTag.Tr);
            if (TimeColumnStyle != null)
                writer.AddStyleAttribute(HtmlTextWriterStyle.Width, TimeColumnStyle.Width.ToString());
            writer.AddStyleAttribute("table-layout", "fixed");
            writer.AddAttribute(HtmlTextWriterAttribute.Class, "left_col");
            writer.RenderBeginTag(HtmlTextWriterTag.Td);
            writer.Write("&nbsp"); // to fix a bug with height column width upper grid
            writer.RenderEndTag();
            // The cell and everything placed in it are built only for rendering and are not added
            // to this control's child controls.
            TableCell leftCell = new TableCell();
            leftCell.Style.Add("table-layout", "fixed");
            leftCell.Style.Add(HtmlTextWriterStyle.Width, "auto");
            // Uses the same padding condition as the scroller above, applied to the cell when the
            // bar height is not set.
            if ((EventBarStyle == null) || ((EventBarStyle.Height == Unit.Empty) || (EventBarStyle.Height.Value <= 0)))
                leftCell.Style.Add(HtmlTextWriterStyle.PaddingRight, "17px");

            HtmlGenericControl div1 = new HtmlGenericControl("DIV");
            div1.Style.Add(HtmlTextWriterStyle.Position, "relative");
            div1.Style.Add("bottom", "0px");
            div1.Style.Add(HtmlTextWriterStyle.ZIndex, "0");
            leftCell.Controls.Add(div1);

            Table grid = new Table();
            grid.Style.Add(HtmlTextWriterStyle.Height, "100%");
            grid.Style.Add(HtmlTextWriterStyle.Width, "100%");
            grid.Style.Add(HtmlTextWriterStyle.ZIndex, "0");
            grid.Attributes.Add("class", "cells month");
            // The cell spacing makes the gaps between day cells. A separator width of 1 with a
            // border width of 1 gives 1 + 2 * 1 = 3px, and with no separator width only the border
            // width is used. The client gets both values as VSepWidth and VSepBorderWidth.
            grid.CellSpacing = (GridColumnSeparatorWidth > 0) ? GridColumnSeparatorWidth + (GridColumnSeparatorBorderWidth * 2) : GridColumnSeparatorBorderWidth;
            // The event bar grid component reads this ID as its ContainerId.
            grid.ID = ClientID + "_EventBarGrid";
            grid.Style.Add(HtmlTextWriterStyle.BorderCollapse, "separate");
            TableRow gridRow = new TableRow();
            // The columns start at the view start given by MultiDayHelper and move forward one day
            // per column, in the same way as the header.
            DateTime gridStartDate = MultiDayHelper.GetMultiDayViewStart(this, SelectedDate);
            DateTime now = DateTime.Now;
            
            if (SPTimeZone != TimeZoneInfo.Local)
                now = TimeZoneInfo.ConvertTime(now, SPTimeZone);
            for (int j = 0; j < daysCount; j++)
            {
                TableCell dayCell = new TableCell();
                dayCell.Style.Add(HtmlTextWriterStyle.Width, Math.Round(width, 2).ToString(CultureInfo.InvariantCulture) + "%");
                dayCell.Style.Add(HtmlTextWriterStyle.VerticalAlign, "bottom");

                // Today's column is marked with TodayBackgroundColor, using the date in
                // SPTimeZone.
                if (gridStartDate.Date == now.Date)
                    dayCell.Style.Add(HtmlTextWriterStyle.BackgroundColor, System.Drawing.ColorTranslator.ToHtml(TodayBackgroundColor));

                HtmlGenericControl dayText = new HtmlGenericControl("DIV");
                dayText.Attributes.Add("class", "holder");
                HtmlGenericControl divdayText = new HtmlGenericControl("DIV");
                divdayText.Attributes.Add("class", "mday");
                // Each cell shows the two-digit day of the month, aligned to the bottom of the
                // cell.
                divdayText.InnerHtml = gridStartDate.ToString("dd");
                dayText.Controls.Add(divdayText);
                dayCell.Controls.Add(dayText);
                gridRow.Cells.Add(dayCell);
                gridStartDate = gridStartDate.AddDays(1);
            }
            grid.Rows.Add(gridRow);
            div1.Controls.Add(grid);

            // Selection layer above the grid cells (z-index 3). It starts hidden with zero width,
            // and nothing on the server shows it.
            HtmlGenericControl selectionDiv = new HtmlGenericControl("div");
            selectionDiv.Style.Add(HtmlTextWriterStyle.Height, "20px");
            selectionDiv.Style.Add(HtmlTextWriterStyle.Position, "absolute");
            selectionDiv.Style.Add(HtmlTextWriterStyle.Left, "0%");
            selectionDiv.Style.Add(HtmlTextWriterStyle.Top, "0px");
            selectionDiv.Style.Add(HtmlTextWriterStyle.Width, "0%");
            selectionDiv.Style.Add(HtmlTextWriterStyle.Display, "none");
            selectionDiv.Style.Add(HtmlTextWriterStyle.ZIndex, "3");
            if (SelectionColor != Color.Empty)
                selectionDiv.Style.Add(HtmlTextWriterStyle.BackgroundColor, System.Drawing.ColorTranslator.ToHtml(SelectionColor));
            // ClientIDSeparator is an underscore in ASP.NET, so this matches the
            // _EventBarSelectionDiv name used in GetScriptDescriptors.
            selectionDiv.ID = ClientID + ClientIDSeparator + "EventBarSelectionDiv";
            div1.Controls.Add(selectionDiv);

            // Full-size top layer (z-index 7) with hidden overflow. Its ID is passed to the client
            // event bar as EventOwnerId.
            HtmlGenericControl eventOwner = new HtmlGenericControl("div");
            eventOwner.Style.Add(HtmlTextWriterStyle.Position, "absolute");
            eventOwner.Style.Add(HtmlTextWriterStyle.Height, "100%");
            eventOwner.Style.Add(HtmlTextWriterStyle.Width, "100%");
            eventOwner.Style.Add(HtmlTextWriterStyle.Left, "0px");
            eventOwner.Style.Add(HtmlTextWriterStyle.Top, "0px");
            eventOwner.Style.Add(HtmlTextWriterStyle.Overflow, "hidden");
            eventOwner.Style.Add(HtmlTextWriterStyle.ZIndex, "7");
            eventOwner.ID = ClientID + "_EventBarEventOwner";
            div1.Controls.Add(eventOwner);

            // Renders the cell with its layers, then closes the row, the table and the scroller
            // div in that order.
            leftCell.RenderControl(writer);
            writer.RenderEndTag();
            writer.RenderEndTag();
            writer.RenderEndTag(); //div for upper grid
        }
        /// <summary>
        /// Writes the main grid: an optional divider, then a scroller div with a fixed-layout
        /// table. The table's first cell holds the time labels, and its second cell holds the
        /// day-by-row grid plus the selection and event-owner layers.
        /// </summary>
        private void _RenderMainPart(HtmlTextWriter writer)
        {
            // The divider appears only when the event bar is shown and the grid has a positive
            // height.
            if (ShowEventBar && GridStyle != null)
                if (GridStyle.Height.Value > 0)
                {
                    HtmlGenericControl divider = new HtmlGenericControl("DIV");
                    divider.Attributes.Add("class", "divider");
                    divider.RenderControl(writer);
                }

            int rowsCount = (DayEndHour - DayStartHour + 1) * (int)RowsPerHour;
            // Full pixel height of all the rows. With the defaults this is 18 rows * (20 + 1) - 1
            // = 377.
            int gridHeight = rowsCount * (GridRowHeight + GridRowBorderWidth) - GridRowBorderWidth;
            if (GridStyle != null)
            {
                // A 0px GridStyle height hides the scroller. Otherwise its height is the smaller
                // of GridStyle.Height and the full grid height, so the defaults give min(400, 377)
                // = 377px. The comparison uses the numeric value regardless of unit.
                if (GridStyle.Height == 0)
                    writer.AddStyleAttribute(HtmlTextWriterStyle.Display, "none");
                else
                    writer.AddStyleAttribute(HtmlTextWriterStyle.Height,
                    ((int)GridStyle.Height.Value < gridHeight) ?
                    GridStyle.Height.ToString(CultureInfo.InvariantCulture) :
                    gridHeight.ToString(CultureInfo.InvariantCulture) + "px");
            }
            writer.AddStyleAttribute(HtmlTextWriterStyle.OverflowY, "scroll");
            writer.AddStyleAttribute(HtmlTextWriterStyle.OverflowX, "hidden");
            writer.AddStyleAttribute(HtmlTextWriterStyle.Position, "relative");
            // ClientIDSeparator is an underscore, which gives the _Scroller ID that both the grid
            // and view components use as ScrollContainerId.
            writer.AddAttribute(HtmlTextWriterAttribute.Id, ClientID + ClientIDSeparator + "Scroller");
            writer.RenderBeginTag(HtmlTextWriterTag.Div);
            int i = 0;
            int daysCount = DayColumnCount;

            // prepare start time
            DateTime startTime = new DateTime(SelectedDate.Year, SelectedDate.Month, SelectedDate.Day, 0, 0, 0);

            writer.AddAttribute(HtmlTextWriterAttribute.Border, "0");
            writer.AddAttribute(HtmlTextWriterAttribute.Cellpadding, "0");
            writer.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "0");
            writer.AddAttribute(HtmlTextWriterAttribute.Width, "100%");
            writer.AddStyleAttribute("table-layout", "fixed");
            writer.RenderBeginTag(HtmlTextWriterTag.Table);
            writer.RenderBeginTag(HtmlTextWriterTag.Tr);
            TableCell timeColumn = new TableCell();
            if (TimeColumnStyle != null)
                timeColumn.Style.Add(HtmlTextWriterStyle.Width, TimeColumnStyle.Width.ToString());
            timeColumn.Style.Add(HtmlTextWriterStyle.VerticalAlign, "top");
            gridHeight = rowsCount * (GridRowHeight + GridRowBorderWidth) - GridRowBorderWidth;
            timeColumn.Style.Add(HtmlTextWriterStyle.Height, gridHeight.ToString(CultureInfo.InvariantCulture) + "px");
            timeColumn.Style.Add("table-layout", "fixed");
            HtmlGenericControl column = new HtmlGenericControl("div");
            column.Style.Add(HtmlTextWriterStyle.Position, "relative");
            column.Style.Add(HtmlTextWriterStyle.Height, gridHeight.ToString(CultureInfo.InvariantCulture) + "px");
            // Minutes each grid row stands for, e.g. 60 / 2 = 30; the label loop adds this step
            // once per row.
            int minutesStep = 60 / (int)RowsPerHour;

            // The labels start at DayStartHour on SelectedDate's date.
            startTime = startTime.AddHours(DayStartHour);
            // Number of rows each label spans. It is at least 1, because OnPreRender rejects
            // settings where labels outnumber rows; a zero here would make the modulo below divide
            // by zero.
            int rowsPerLabel = (int)RowsPerHour / (int)TimeLabelsPerHour;

            Table timeTable = new Table();
            if (TimeColumnStyle != null)
                timeTable.Style.Add(HtmlTextWriterStyle.Width, TimeColumnStyle.Width.ToString());
            timeTable.CellSpacing = GridRowBorderWidth;
            timeTable.Style.Add(HtmlTextWriterStyle.Height, gridHeight.ToString(CultureInfo.InvariantCulture) + "px");
            timeTable.CellPadding = 0;
            // For Firefox only, the time table uses separate borders, as the main grid always
            // does.
            if (this.Page.Request.UserAgent != null && this.Page.Request.UserAgent.ToLower().Contains("firefox"))
                timeTable.Style.Add(HtmlTextWriterStyle.BorderCollapse, "separate");
            TableRow row = null;
            i = 0;
            // Adds one label row every rowsPerLabel grid rows, while startTime advances by one
            // step per grid row. With 30-minute rows and 2 rows per label, the labels fall on each
            // full hour from DayStartHour.
            while (i < rowsCount)
            {
                if (i % rowsPerLabel == 0)
                {
                    row = new TableRow();

                    TableCell cell = new TableCell();
                    string strTime = startTime.ToString("t", CultureInfo.CurrentCulture);
                    if (!string.IsNullOrEmpty(TimeFormat))
                    {
                        try
                        {
                            strTime = startTime.ToString(TimeFormat, CultureInfo.CurrentCulture);
                        }
                        catch
                        {
                            strTime = startTime.ToString("t", CultureInfo.CurrentCulture);
                        }
                    }

                    cell.Text = strTime;
                    // The label height covers its rows plus half a border, using integer division.
                    // With the defaults this is 20 * 2 + 1 / 2 = 40px.
                    cell.Style.Add(HtmlTextWriterStyle.Height,
                    ((GridRowHeight * rowsPerLabel) + GridRowBorderWidth / 2).ToString() + "px");
                    cell.CssClass = "lefttime_col";
                    row.Cells.Add(cell);
                    timeTable.Rows.Add(row);
                }

                startTime = startTime.AddMinutes(minutesStep);
                i++;
            }
            timeColumn.Controls.Add(timeTable);
            timeColumn.RenderControl(writer);

            // The second cell reuses the variable. It takes GridStyle and the full grid height,
            // while the scroller div around the table may be shorter and scrolls.
            timeColumn = new TableCell();
            if (GridStyle != null)
                timeColumn.ApplyStyle(GridStyle);
            timeColumn.Style.Add(HtmlTextWriterStyle.Height, gridHeight.ToString(CultureInfo.InvariantCulture) + "px");
            timeColumn.Style.Add("table-layout", "fixed");
            timeColumn.Style.Add(HtmlTextWriterStyle.Width, "auto");
            timeColumn.Style.Add(HtmlTextWriterStyle.VerticalAlign, "top");
            column = new HtmlGenericControl("div");
            column.Style.Add(HtmlTextWriterStyle.Height, gridHeight.ToString(CultureInfo.InvariantCulture) + "px");
            column.Style.Add(HtmlTextWriterStyle.Position, "relative");
            column.Style.Add(HtmlTextWriterStyle.ZIndex, "0");
            if (GridStyle != null && GridStyle.BackColor != Color.Empty)
                column.Style.Add(HtmlTextWriterStyle.BackgroundColor, System.Drawing.ColorTranslator.ToHtml(GridStyle.BackColor));
            // Raw id attribute made of ClientID, the separator and Grid. The grid component is
            // given this as ContainerId.
            column.Attributes.Add("id", ClientID + ClientIDSeparator + "Grid");

            DateTime gridStartDate = MultiDayHelper.GetMultiDayViewStart(this, SelectedDate);
            DateTime today = DateTime.Now;
            if (SPTimeZone != TimeZoneInfo.Local)
                today = TimeZoneInfo.ConvertTime(today, SPTimeZone);
            Table grid = new Table();
            grid.CellPadding = 0;
            grid.CellSpacing = GridRowBorderWidth;
            grid.CssClass = "cells";
            grid.Style.Add(HtmlTextWriterStyle.Width, "100%");
            grid.Style.Add(HtmlTextWriterStyle.Height, gridHeight.ToString() + "px");
            grid.Style.Add(HtmlTextWriterStyle.BorderWidth, "0px");
            grid.Style.Add("table-layout", "fixed");
            grid.Style.Add(HtmlTextWriterStyle.BorderCollapse, "separate");

            i = 0;
            // Builds rowsCount identical rows of daysCount empty cells, and only today's column
            // gets a background.
            while (i < rowsCount)
            {
                DateTime curTime = gridStartDate.Date;
                TableRow gridRow = new TableRow();
                for (int j = 0; j < daysCount; j++)
                {
                    TableCell gridCell = new TableCell();
                    if (curTime.Date == today.Date)
                        gridCell.Style.Add(HtmlTextWriterStyle.BackgroundColor, System.Drawing.ColorTranslator.ToHtml(TodayBackgroundColor));
                    gridRow.Cells.Add(gridCell);
                    curTime = curTime.AddDays(1);
                }
                grid.Rows.Add(gridRow);
                i++;
            }


            column.Controls.Add(grid);

            HtmlGenericControl div = new HtmlGenericControl("div");
            div = new HtmlGenericControl("div");
            div.Style.Add(HtmlTextWriterStyle.Height, "20px");
            div.Style.Add(HtmlTextWriterStyle.Position, "absolute");
            div.Style.Add(HtmlTextWriterStyle.Left, "0%");
            div.Style.Add(HtmlTextWriterStyle.Top, "0px");
            div.Style.Add(HtmlTextWriterStyle.Width, "0%");
            div.Style.Add(HtmlTextWriterStyle.Display, "none");

            // The main grid's selection layer starts hidden with zero width. Unlike the event bar
            // copy, it has no z-index.
            if (SelectionColor != Color.Empty)
                div.Style.Add(HtmlTextWriterStyle.BackgroundColor, System.Drawing.ColorTranslator.ToHtml(SelectionColor));
            div.Attributes.Add("id", ClientID + ClientIDSeparator + "SelectionDiv");
            column.Controls.Add(div);

            // Event owner covering the whole grid, passed to the client view as EventOwnerId. A
            // z-index is set only when the browser reports itself as IE.
            div = new HtmlGenericControl("div");
            div.Style.Add(HtmlTextWriterStyle.Height, "100%");
            div.Style.Add(HtmlTextWriterStyle.Position, "absolute");
            div.Style.Add(HtmlTextWriterStyle.Left, "0px");
            div.Style.Add(HtmlTextWriterStyle.Top, "0px");
            div.Style.Add(HtmlTextWriterStyle.Width, "100%");
            if (Page.Request.Browser.Browser.ToLower().Equals("ie"))
                div.Style.Add(HtmlTextWriterStyle.ZIndex, "2");

            div.Attributes.Add("id", ClientID + ClientIDSeparator + "EventOwner");
            column.Controls.Add(div);

            timeColumn.Controls.Add(column);
            timeColumn.RenderControl(writer);
            // Closes the row, the table and the scroller div.
            writer.RenderEndTag();
            writer.RenderEndTag();
            writer.RenderEndTag();
        }
        #endregion

        #region Protected functions

        /// <summary>
        /// The order places the header first, then the event bar, then the main grid. The main grid
        /// is always rendered.
        /// </summary>
        protected override void RenderContents(HtmlTextWriter writer)
        {
            if (ShowHeader)
            {
                _RenderHeader(writer);
            }
            if (ShowEventBar)
            {
                _RenderEventBar(writer);
            }
            _RenderMainPart(writer);
        }
        /// <summary>
        /// Time-scale check: labels per hour must divide rows per hour evenly and must not exceed
        /// it. For example, 4 rows with 2 labels passes, while 2 rows with 4 labels fails.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            if ((int)RowsPerHour % (int)TimeLabelsPerHour > 0 || (int)RowsPerHour < (int)TimeLabelsPerHour)
                throw new InvalidMultidayTimeScaleException(_exMessagesResMan.GetString("TimeScaleSettings_MultiDay"));

            // Design mode and embedded rendering skip these checks and the script registration.
            if (!DesignMode && !embedded)
            {
                // A missing data source, or one with a blank service path or full name, is
                // rejected before any script is registered.
                if (DataSource == null || DataSource != null && (DataSource.EventsWebServicePath.Trim().Length == 0 || DataSource.EventsWebServiceFullName.Trim().Length == 0))
                    throw new InvalidCalendarDataSourceException(_exMessagesResMan.GetString("DataSource_MultiDay"));

                // ASP.NET AJAX requires RegisterScriptControl during PreRender before
                // RegisterScriptDescriptors in Render. The service reference makes the
                // ScriptManager emit a client proxy for the events web service.
                _sm = ScriptManager.GetCurrent(Page);
                if (_sm != null)
                {
                    // Register this as an ASP.NET AJAX script control
                    _sm.RegisterScriptControl<MultiDayCalendar>(this);
                    _sm.Services.Add(new ServiceReference(DataSource.EventsWebServicePath));
                }
                else
                    throw new MissingScriptManagerException(_exMessagesResMan.GetString("MissingScriptManager"));
            }
            base.OnPreRender(e);
        }
        protected override void Render(HtmlTextWriter writer)
        {
            // Register this control's client-side counterpart
            if (!DesignMode && !embedded)
            {
                _sm.RegisterScriptDescriptors(this);
            }
            
            // base.Render writes the outer tag and calls RenderContents.
            base.Render(writer);
        }

        #endregion

        #region IScriptControl Members


        /// <summary>
        /// Builds the client components: an events manager, the main grid and the main view, plus
        /// an event bar grid and an event bar view when ShowEventBar is true. The components refer
        /// to each other by ID through AddComponentProperty, and the element IDs use the same
        /// ClientID-based names written while rendering.
        /// </summary>
        public IEnumerable<ScriptDescriptor> GetScriptDescriptors()
        {

            // Script for events manager
            ScriptComponentDescriptor emComponent = new ScriptComponentDescriptor("PriradorCalendar.EventsManager");
            emComponent.ID = ClientID + "_EventsManager";
            emComponent.AddProperty("ClientId", ClientID + "_EventsManager");
            emComponent.AddProperty("Events", "[]");
            // EventsWSFullName is left out when no data source is set.
            if (this.DataSource != null)
                emComponent.AddProperty("EventsWSFullName", this.DataSource.EventsWebServiceFullName);
            // Offset of the server's local zone from UTC at this moment, in minutes, e.g. 120 for
            // a zone two hours ahead. It does not take SPTimeZone into account.
            emComponent.AddProperty("ServerUTCOffset", TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).TotalMinutes);

            DateTime viewStartDate = MultiDayHelper.GetMultiDayViewStart(this, SelectedDate);
            DateTime viewEndDate = MultiDayHelper.GetMultiDayViewEnd(this, SelectedDate);

            // Dates are sent as dot-separated year, month, day, hour, minute and second without
            // leading zeros, in invariant culture.
            emComponent.AddProperty("ViewStartDate", viewStartDate.ToString("yyyy.M.d.H.m.s", CultureInfo.InvariantCulture));
            emComponent.AddProperty("ViewEndDate", viewEndDate.ToString("yyyy.M.d.H.m.s", CultureInfo.InvariantCulture));
            emComponent.AddProperty("RefreshTimeout", ClientRefreshTimeout);
            emComponent.AddProperty("OR", ReadOnly);
            emComponent.AddProperty("CalendarExtension", CalendarExtension);
            emComponent.AddProperty("IsDefaultCreateHandler", UseDefaultCreateHandler);
            emComponent.AddProperty("IsDefaultUpdateHandler", UseDefaultUpdateHandler);
            emComponent.AddProperty("IsDefaultDeleteHandler", UseDefaultDeleteHandler);
            emComponent.AddProperty("EventsStartLoadingHandler", EventsStartLoadingHandler);
            emComponent.AddProperty("EventsLoadedHandler", EventsLoadedHandler);
            emComponent.AddProperty("EventsLoadFailedHandler", EventsLoadFailedHandler);
            emComponent.AddProperty("UseAdjustedEndDate", UseAdjustedEndDate);

            // Script for multidaygrid
            ScriptComponentDescriptor gridDescriptor = new ScriptComponentDescriptor("PriradorCalendar.CalendarWeekGrid");
            // Each ID is ClientID plus a suffix. The view and event bar view IDs are the same
            // strings that ClientViewId and ClientEventBarId return.
            gridDescriptor.ID = ClientID + "_CalendarGrid";
            gridDescriptor.AddComponentProperty("EventsManager", emComponent.ID);
            gridDescriptor.AddProperty("ContainerId", ClientID + "_Grid");
            gridDescriptor.AddProperty("ScrollContainerId", ClientID + "_Scroller");
            // Minutes per row, the same 60 / RowsPerHour step used for the time labels.
            gridDescriptor.AddProperty("EventMoveInterval", 60 / (int)RowsPerHour);
            // Must equal the rowsCount used in _RenderMainPart, so the same formula is used here.
            gridDescriptor.AddProperty("RowsCount", (DayEndHour - DayStartHour + 1) * (int)RowsPerHour);
            gridDescriptor.AddProperty("RowHeight", GridRowHeight);
            gridDescriptor.AddProperty("RowBorderWidth", GridRowBorderWidth);
            gridDescriptor.AddProperty("ColsCount", DayColumnCount);
            gridDescriptor.AddProperty("VSepBorderWidth", GridColumnSeparatorBorderWidth);
            gridDescriptor.AddProperty("VSepWidth", GridColumnSeparatorWidth);
            gridDescriptor.AddProperty("ServerUTCOffset", TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).TotalMinutes);
            gridDescriptor.AddProperty("GridStartDate", viewStartDate.ToString("yyyy.M.d.H.m.s", CultureInfo.InvariantCulture));
            gridDescriptor.AddProperty("GridEndDate", viewEndDate.ToString("yyyy.M.d.H.m.s", CultureInfo.InvariantCulture));

            // Script for multidayview
            ScriptComponentDescriptor viewDescriptor = new ScriptComponentDescriptor("PriradorCalendar.CalendarView");
            viewDescriptor.ID = ClientID + "_CalendarView";
            viewDescriptor.AddComponentProperty("EventsManager", emComponent.ID);
            viewDescriptor.AddComponentProperty("CalendarGrid", gridDescriptor.ID);
            viewDescriptor.AddProperty("EventOwnerId", ClientID + "_EventOwner");
            viewDescriptor.AddProperty("ScrollContainerId", ClientID + "_Scroller");
            viewDescriptor.AddProperty("SelectionDivId", ClientID + "_SelectionDiv");
            viewDescriptor.AddProperty("EventTemplate", EventTemplate);
            viewDescriptor.AddProperty("EventMapping", EventMapping);
            viewDescriptor.AddProperty("OR", ReadOnly);
            viewDescriptor.AddProperty("ClientID", ClientID);


            List<ScriptDescriptor> scriptDescriptors = null;
            if (ShowEventBar)
            {
                // Script for eventbar events grid
                ScriptComponentDescriptor eventBarGridDescriptor = new ScriptComponentDescriptor("PriradorCalendar.CalendarEventBarGrid");
                eventBarGridDescriptor.ID = ClientID + "_EventBarGrid";
                eventBarGridDescriptor.AddProperty("ContainerId", ClientID + "_EventBarGrid");
                eventBarGridDescriptor.AddProperty("ScrollContainerId", ClientID + "_EventBarScroller");
                eventBarGridDescriptor.AddProperty("EventHeight", EventBarEventHeight);
                eventBarGridDescriptor.AddProperty("EventPadding", EventBarEventsVerticalPadding);
                eventBarGridDescriptor.AddProperty("ColsCount", DayColumnCount);
                eventBarGridDescriptor.AddProperty("VSepBorderWidth", GridColumnSeparatorBorderWidth);
                eventBarGridDescriptor.AddProperty("VSepWidth", GridColumnSeparatorWidth);
                eventBarGridDescriptor.AddProperty("ServerUTCOffset", TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).TotalMinutes);
                // The event bar spans whole days, from midnight of the view start day to 23:59:59
                // of the view end day.
                DateTime dt = new DateTime(viewStartDate.Year, viewStartDate.Month, viewStartDate.Day, 0, 0, 0);
                eventBarGridDescriptor.AddProperty("GridStartDate", dt.ToString("yyyy.M.d.H.m.s", CultureInfo.InvariantCulture));
                dt = new DateTime(viewEndDate.Year, viewEndDate.Month, viewEndDate.Day, 23, 59, 59);
                eventBarGridDescriptor.AddProperty("GridEndDate", dt.ToString("yyyy.M.d.H.m.s", CultureInfo.InvariantCulture));
                eventBarGridDescriptor.AddComponentProperty("EventsManager", emComponent.ID);
                eventBarGridDescriptor.AddComponentProperty("MainViewGrid", gridDescriptor.ID);

                // Script for eventbar
                ScriptComponentDescriptor eventBarViewDescriptor = new ScriptComponentDescriptor("PriradorCalendar.CalendarEventBar");
                eventBarViewDescriptor.ID = ClientID + "_CalendarEventBarView";
                eventBarViewDescriptor.AddComponentProperty("EventsManager", emComponent.ID);
                eventBarViewDescriptor.AddComponentProperty("EventBarGrid", eventBarGridDescriptor.ID);
                eventBarViewDescriptor.AddProperty("EventOwnerId", ClientID + "_EventBarEventOwner");
                eventBarViewDescriptor.AddProperty("ScrollContainerId", ClientID + "_EventBarScroller");
                eventBarViewDescriptor.AddProperty("SelectionDivId", ClientID + "_EventBarSelectionDiv");
                eventBarViewDescriptor.AddProperty("EventTemplate", EventBarEventTemplate);
                eventBarViewDescriptor.AddProperty("EventMapping", EventBarEventMapping);
                eventBarViewDescriptor.AddProperty("OR", ReadOnly);
                eventBarViewDescriptor.AddProperty("MaxHeight", EventBarMaxHeight);
                // True only when EventBarStyle has a positive height, the same test that gives the
                // event bar scroller a set height in _RenderEventBar.
                eventBarViewDescriptor.AddProperty("StrictGridHeight",
                    ((EventBarStyle == null) || (EventBarStyle.Height == Unit.Empty) || (EventBarStyle.Height.Value <= 0)) ? false : true);
                eventBarViewDescriptor.AddProperty("ClientID", ClientID);
                // The events manager is listed first, ahead of the components that reference it by
                // ID.
                scriptDescriptors = new List<ScriptDescriptor> { emComponent, gridDescriptor, viewDescriptor, eventBarGridDescriptor, eventBarViewDescriptor };
            }
            else
            {
                scriptDescriptors = new List<ScriptDescriptor> { emComponent, gridDescriptor, viewDescriptor };
            }
            return scriptDescriptors;
        }
        /// <summary>
        /// The three client scripts are embedded resources of this assembly. The events manager
        /// script is returned first, then the event bar script, then the multi-day script.
        /// </summary>
        public IEnumerable<ScriptReference> GetScriptReferences()
        {
            ScriptReference baseClassesScriptReference = new ScriptReference("Prirador.SharePoint.PriradorCalendar.Resources.Scripts.PriradorCalendar_EventsManager.js", _assemblyFullName);
            ScriptReference webPartScriptReference = new ScriptReference("Prirador.SharePoint.PriradorCalendar.Resources.Scripts.PriradorCalendar_MultiDay.js", _assemblyFullName);
            ScriptReference ebScriptReference = new ScriptReference("Prirador.SharePoint.PriradorCalendar.Resources.Scripts.PriradorCalendar_EventBar.js", _assemblyFullName);

            return new ScriptReference[] { baseClassesScriptReference, ebScriptReference, webPartScriptReference };
        }

        #endregion
    }
}
