/*
 * Renders a year view of a calendar as an ASP.NET web control: an optional header row with the
 * selected date, then a grid of month cells, plus empty containers that client script fills with
 * events and with a pop-up of hidden events. Settings live in ViewState and fall back to defaults
 * when unset, while three lazily created style objects keep their own state, which is saved and
 * restored as a four-slot array next to the control's ViewState. OnPreRender checks the data
 * source and registers the control and its web service with the page's ScriptManager. Render then
 * asks that same manager to emit script descriptors. The descriptors pass three linked client
 * components the view range, layout numbers and templates, and those components are wired together
 * by the element ids that BuildControlTree writes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Globalization;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web.Script.Serialization;
using System.ComponentModel;
using System.Drawing;
using System.Resources;

#pragma warning disable 6002
#pragma warning disable 1591

namespace Prirador.SharePoint.Calendar
{
    /// <summary>
    /// The control implements IScriptControl, so the ScriptManager calls GetScriptDescriptors and
    /// GetScriptReferences on it. Child element ids are built by hand from ClientID with fixed
    /// suffixes, and the client descriptors look elements up by those same suffixes.
    /// </summary>
    [
        ToolboxData("<{0}:YearCalendar id=\"CalendarCtrlYear\" runat=\"server\" >\r\n                  " +
                  "</{0}:YearCalendar>")
    ]
    public class YearCalendar : WebControl, INamingContainer, IScriptControl
    {
        #region member variables
        /// <summary>
        /// Full name of the executing assembly. GetScriptReferences uses it to load the embedded
        /// client scripts from this assembly.
        /// </summary>
        private string assName = Assembly.GetExecutingAssembly().FullName;
        /// <summary>
        /// Set in OnPreRender and used again in Render, so Render depends on OnPreRender having run
        /// first under the same design-mode and ScriptsDisabled conditions; otherwise it is still
        /// null.
        /// </summary>
        private ScriptManager manager = null;

        /// <summary>
        /// Supplies the default EventTemplate when no non-blank template is stored in ViewState.
        /// </summary>
        private ResourceManager itemTemplateResurceManager = new ResourceManager("Prirador.SharePoint.PriradorCalendar.Resources.ItemHtmlTemplates", Assembly.GetExecutingAssembly());
        /// <summary>
        /// Supplies the default EventMapping when no non-blank mapping is stored in ViewState.
        /// </summary>
        private ResourceManager itemMappingResourceManager = new ResourceManager("Prirador.SharePoint.PriradorCalendar.Resources.ItemMappings", Assembly.GetExecutingAssembly());
        /// <summary>
        /// Supplies the messages for the exceptions thrown in OnPreRender when the data source or
        /// the ScriptManager is missing.
        /// </summary>
        private ResourceManager exceptionResourceManager = new ResourceManager("Prirador.SharePoint.PriradorCalendar.Resources.ExceptionMessages", Assembly.GetExecutingAssembly());

        /// <summary>
        /// Held in a plain field rather than ViewState, so it is not carried across postbacks and
        /// must be assigned on every request before the descriptors are built.
        /// </summary>
        private object calendarExtension = null;

        /// <summary>
        /// The three style fields stay null until their property getters create them.
        /// TrackViewState, SaveViewState and LoadViewState each handle them explicitly, because
        /// they are not part of the control's own ViewState bag.
        /// </summary>
        private TableItemStyle headerStyle = null;
        private TableItemStyle gridStyle = null;
        private Style popUpStyle = null;

        /// <summary>
        /// When true, OnPreRender skips the data source check and script registration, and Render
        /// skips descriptor registration, so the control emits plain markup only.
        /// </summary>
        private bool _ScriptsDisabled = false;

        /// <summary>
        /// The setter clamps to the range 1 to 120: 0 is stored as 1 and 200 as 120. Rows are
        /// computed as MonthInYear / MonthInRow with integer division, so 12 and 3 give 4 rows,
        /// while 14 and 3 also give 4 rows and only 12 cells.
        /// </summary>
        [
            Description("Number of months in year. Default value is 12.")
        ]
        public int MonthInYear
        {
            // Returns 12 until a value has been stored.
            get
            {
                if (ViewState["Year_MonthInYear"] != null)
                {
                    return (int)ViewState["Year_MonthInYear"];
                }
                else
                {
                    return 12;
                }
            }
            set
            {
                if (value < 1)
                {
                    ViewState["Year_MonthInYear"] = 1;
                    return;
                }

                if (value > 120)
                {
                    ViewState["Year_MonthInYear"] = 120;
                    return;
                }

                ViewState["Year_MonthInYear"] = value;
            }
        }
        /// <summary>
        /// Clamped to 1 to 120 like MonthInYear. If it exceeds MonthInYear, the integer division
        /// yields 0 rows and no month cells are built.
        /// </summary>
        [
            Description("Number of months in one row. Default value is 3.")
        ]
        public int MonthInRow
        {
            // Returns 3 until a value has been stored, so with the default of 12 months the grid
            // has 4 rows of 3.
            get
            {
                if (ViewState["Year_MonthInRow"] != null)
                {
                    return (int)ViewState["Year_MonthInRow"];
                }
                else
                {
                    return 3;
                }
            }
            set
            {
                if (value < 1)
                {
                    ViewState["Year_MonthInRow"] = 1;
                    return;
                }

                if (value > 120)
                {
                    ViewState["Year_MonthInRow"] = 120;
                    return;
                }

                ViewState["Year_MonthInRow"] = value;
            }
        }
        /// <summary>
        /// Reads as true until it is set to false. It selects the "MMM" month format over "MMMM"
        /// for every month label.
        /// </summary>
        [
            Description("Show abbreviated month names. Default value is true.")
        ]
        public bool AbbreviatedMonthNames
        {
            get
            {
                return ((ViewState["Year_AbbreviatedMonthNames"] == null) || ((bool)ViewState["Year_AbbreviatedMonthNames"]));
            }
            set
            {
                ViewState["Year_AbbreviatedMonthNames"] = value;
            }
        }
        /// <summary>
        /// When nothing is stored, DateTime.Now is read again on every access. The year of this
        /// date picks the header text, the view range from YearHelper and which cells get the
        /// selected-year background.
        /// </summary>
        [
            Description("Gets or sets the selected date of calendar. Default value is DateTime.Now.")
        ]
        public DateTime SelectedDate
        {
            get
            {
                if (ViewState["Year_SelectedDate"] != null)
                {
                    return (DateTime)ViewState["Year_SelectedDate"];
                }
                else
                {
                    return DateTime.Now;
                }
            }
            set
            {
                ViewState["Year_SelectedDate"] = value;
            }
        }
        /// <summary>
        /// True until set to false. When false, BuildControlTree skips RenderYearHeader entirely.
        /// </summary>
        [
            Description("Show header. Default value is true.")
        ]
        public bool ShowHeader
        {
            get
            {
                return ((ViewState["Year_ShowHeader"] == null) || ((bool)ViewState["Year_ShowHeader"]));
            }
            set
            {
                ViewState["Year_ShowHeader"] = value;
            }
        }
        /// <summary>
        /// When true, January cells show the year before the month name, using the "yyyy, MMM" or
        /// "yyyy, MMMM" format.
        /// </summary>
        [
            Description("Show year on first month. Default value is true.")
        ]
        public bool ShowYearOnFirstMonth
        {
            get
            {
                return ((ViewState["Year_ShowYearOnFirstMonth"] == null) || ((bool)ViewState["Year_ShowYearOnFirstMonth"]));
            }
            set
            {
                ViewState["Year_ShowYearOnFirstMonth"] = value;
            }
        }
        /// <summary>
        /// Any value of 1 or less is replaced by 20 rather than clamped, so setting 0 or 1 reads
        /// back as 20. The value goes to the client grid as EventHeight.
        /// </summary>
        [
            Description("Item height in pixels. Default value is 20.")
        ]
        public int EventHeight
        {
            get
            {
                if (ViewState["Year_ItemHeight"] != null)
                {
                    return (int)ViewState["Year_ItemHeight"];
                }
                else
                {
                    return 20;
                }
            }
            set
            {
                if (value <= 1)
                {
                    ViewState["Year_ItemHeight"] = 20;
                    return;
                }

                ViewState["Year_ItemHeight"] = value;
            }
        }
        /// <summary>
        /// Values below 1 are replaced by 2, so a padding of 0 cannot be stored. The value goes to
        /// the client grid as EventPadding.
        /// </summary>
        [
            Description("Padding between items in pixels. Default value is 2.")
        ]
        public int EventsPadding
        {
            get
            {
                if (ViewState["Year_ItemsPadding"] != null)
                {
                    return (int)ViewState["Year_ItemsPadding"];
                }
                else
                {
                    return 2;
                }
            }
            set
            {
                if (value < 1)
                {
                    ViewState["Year_ItemsPadding"] = 2;
                    return;
                }

                ViewState["Year_ItemsPadding"] = value;
            }
        }
        /// <summary>
        /// The default contains HTML non-breaking-space entities. The text is passed unchanged to
        /// the client view as MoreEventsText.
        /// </summary>
        [
            Description("More items text. Default value is \"+&nbsp;more&nbsp;\".")
        ]
        public string MoreEventsText
        {
            get
            {
                if (ViewState["Year_MoreItemsText"] != null)
                {
                    return ViewState["Year_MoreItemsText"].ToString();
                }
                else
                {
                    return "+&nbsp;more&nbsp;";
                }
            }
            set
            {
                ViewState["Year_MoreItemsText"] = value;
            }
        }
        /// <summary>
        /// True until set to false. It is sent to the client view as AddNotRenderedCount.
        /// </summary>
        [
            Description("Add not rendered items count to more items text. Default value is true.")
        ]
        public bool AddNotRenderedEventsCount
        {
            get
            {
                return ((ViewState["Year_AddNotRenderedItemsCount"] == null) || ((bool)ViewState["Year_AddNotRenderedItemsCount"]));
            }
            set
            {
                ViewState["Year_AddNotRenderedItemsCount"] = value;
            }
        }
        /// <summary>
        /// The text is assigned to the close button's InnerHtml, so any markup in it is emitted as
        /// HTML.
        /// </summary>
        [
            Description("Close button text. Default value is \"Close\".")
        ]
        public string CloseButtonText
        {
            get
            {
                if (ViewState["Year_CloseButtonText"] != null)
                {
                    return ViewState["Year_CloseButtonText"].ToString();
                }
                else
                {
                    return "Close";
                }
            }
            set
            {
                ViewState["Year_CloseButtonText"] = value;
            }
        }
        /// <summary>
        /// False until set to true. It is sent to both the events manager and the view under the
        /// property name "OR".
        /// </summary>
        [
            Description("Is calendar read only. Default value is false.")
        ]
        public bool ReadOnly
        {
            get
            {
                return ((ViewState["Year_ReadOnly"] != null) && ((bool)ViewState["Year_ReadOnly"]));
            }
            set
            {
                ViewState["Year_ReadOnly"] = value;
            }
        }
        /// <summary>
        /// This matches the view descriptor ID built in GetScriptDescriptors, which is how client
        /// code can find the view component.
        /// </summary>
        [
            Description("Gets the client view Id. Should be used for searching client view object.")
        ]
        public string ClientViewId
        {
            get
            {
                return this.ClientID + "_CalendarView";
            }
        }

        /// <summary>
        /// True until set to false. It is passed to the client view as AllowEditHiddenEvents.
        /// </summary>
        public bool AllowEditHiddenEvents
        {
            get
            {
                return ((ViewState["Year_AllowEditHiddenItems"] == null) || ((bool)ViewState["Year_AllowEditHiddenItems"]));
            }
            set
            {
                ViewState["Year_AllowEditHiddenItems"] = value;
            }
        }
        /// <summary>
        /// Falls back to the server's local zone. BuildControlTree converts the current time into
        /// this zone to decide which month cell counts as the current month.
        /// </summary>
        public System.TimeZoneInfo SPTimeZone
        {
            get
            {
                if (this.ViewState["Year_TimeZone"] != null)
                    return (System.TimeZoneInfo)this.ViewState["Year_TimeZone"];
                else
                    return System.TimeZoneInfo.Local;
            }
            set
            {
                this.ViewState["Year_TimeZone"] = value;
            }
        }

        /// <summary>
        /// Both bounds come from YearHelper using SelectedDate, the same calls BuildControlTree and
        /// GetScriptDescriptors make, so the public range always matches what is rendered and sent
        /// to the client.
        /// </summary>
        public System.DateTime ViewStartDate { get { return YearHelper.GetYearViewStart(this, SelectedDate); } }
        public System.DateTime ViewEndDate { get { return YearHelper.GetYearViewEnd(this, SelectedDate); } }

        /// <summary>
        /// Hidden from designer serialization. The object is handed to the client events manager as
        /// CalendarExtension without any change.
        /// </summary>
        [
            Description("Calendar extension. Default value is null."),
            DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)
        ]
        public object CalendarExtension
        {
            get { return this.calendarExtension; }
            set { this.calendarExtension = value; }
        }
        /// <summary>
        /// This and the next two flags read as true until set to false. They are sent to the client
        /// events manager as IsDefaultCreateHandler, IsDefaultUpdateHandler and
        /// IsDefaultDeleteHandler.
        /// </summary>
        [
            Description("Use default create handler. Default value is true.")
        ]
        public bool UseDefaultCreateHandler
        {
            get
            {
                return ((ViewState["Year_UseDefaultCreateHandler"] == null) || ((bool)ViewState["Year_UseDefaultCreateHandler"]));
            }
            set
            {
                ViewState["Year_UseDefaultCreateHandler"] = value;
            }
        }
        [
            Description("Use default update handler. Default value is true.")
        ]
        public bool UseDefaultUpdateHandler
        {
            get
            {
                return ((ViewState["Year_UseDefaultUpdateHandler"] == null) || ((bool)ViewState["Year_UseDefaultUpdateHandler"]));
            }
            set
            {
                ViewState["Year_UseDefaultUpdateHandler"] = value;
            }
        }
        [
            Description("Use default delete handler. Default value is true.")
        ]
        public bool UseDefaultDeleteHandler
        {
            get
            {
                return ((ViewState["Year_UseDefaultDeleteHandler"] == null) || ((bool)ViewState["Year_UseDefaultDeleteHandler"]));
            }
            set
            {
                ViewState["Year_UseDefaultDeleteHandler"] = value;
            }
        }
        /// <summary>
        /// The setter stores any value, but the getter ignores stored values of 0 or less: setting
        /// -5 reads back as 300.
        /// </summary>
        [
            Description("Calendar client refresh timeout in milliseconds. Default value is 300.")
        ]
        public int ClientRefreshTimeout
        {
            get
            {
                if (ViewState["Year_ClientRefreshTimeout"] != null)
                {
                    int value = (int)ViewState["Year_ClientRefreshTimeout"];
                    if (value > 0)
                    {
                        return value;
                    }
                }

                return 300;
            }
            set
            {
                ViewState["Year_ClientRefreshTimeout"] = value;
            }
        }
        /// <summary>
        /// These three handler names are passed as plain strings to the client events manager, and
        /// each is an empty string when unset.
        /// </summary>
        [
            Description("The items start loading handler. Must contain java-script function name without arguments list (for instance \"MyStartLoadingHandler\"). The function must be defined in your own code and must have two input parameters \"senderId\" and \"args\". Default value is empty string.")
        ]
        public string EventsStartLoadingHandler
        {
            get
            {
                if (ViewState["Year_ItemsStartLoadingHandler"] != null)
                {
                    return ViewState["Year_ItemsStartLoadingHandler"].ToString();
                }
                else
                {
                    return string.Empty;
                }
            }
            set
            {
                ViewState["Year_ItemsStartLoadingHandler"] = value;
            }
        }
        [
            Description("The items loaded handler. Must contain java-script function name without arguments list (for instance \"MyLoadedHandler\"). The function must be defined in your own code and must have two input parameters \"senderId\" and \"args\". Default value is empty string.")
        ]
        public string EventsLoadedHandler
        {
            get
            {
                if (ViewState["Year_ItemsLoadedHandler"] != null)
                {
                    return ViewState["Year_ItemsLoadedHandler"].ToString();
                }
                else
                {
                    return string.Empty;
                }
            }
            set
            {
                ViewState["Year_ItemsLoadedHandler"] = value;
            }
        }
        [
            Description("The items load failed handler. Must contain java-script function name without arguments list (for instance \"MyLoadFailedHandler\"). The function must be defined in your own code and must have two input parameters \"senderId\" and \"args\". Default value is empty string.")
        ]
        public string EventsLoadFailedHandler
        {
            get
            {
                if (ViewState["Year_ItemsLoadFailedHandler"] != null)
                {
                    return ViewState["Year_ItemsLoadFailedHandler"].ToString();
                }
                else
                {
                    return string.Empty;
                }
            }
            set
            {
                ViewState["Year_ItemsLoadFailedHandler"] = value;
            }
        }
        /// <summary>
        /// False until set to true. It is forwarded to the client events manager as
        /// UseAdjustedEndDate.
        /// </summary>
        [
            Description("Gets or sets a value indicating whether use adjusted end date. Default value is false.")
        ]
        public bool UseAdjustedEndDate
        {
            get
            {
                return ((this.ViewState["Year_UseAdjustedEndDate"] != null) &&
                        ((bool)this.ViewState["Year_UseAdjustedEndDate"]));
            }
            set
            {
                this.ViewState["Year_UseAdjustedEndDate"] = value;
            }
        }

        /// <summary>
        /// This returns the parent only when it is a PriradorSharepointCalendar. Drill-down links
        /// rely on that parent.
        /// </summary>
        internal object ParentCalendar
        {
            get
            {
                if (this.Parent != null && this.Parent is PriradorSharepointCalendar)
                    return this.Parent;
                else
                    return null;
            }
        }

        /// <summary>
        /// Null until assigned. OnPreRender throws when it is null or when either of its web
        /// service names is blank, unless the control is in design mode or scripts are disabled.
        /// </summary>
        [
            PersistenceMode(PersistenceMode.InnerProperty),
            Description("Data source of calendar. Default value is null.")
        ]
        public CalendarEventsDataSource DataSource
        {
            get
            {
                if (ViewState["Year_DataSource"] != null)
                {
                    return (CalendarEventsDataSource)ViewState["Year_DataSource"];
                }
                else
                {
                    return null;
                }
            }
            set
            {
                ViewState["Year_DataSource"] = value;
            }
        }
        /// <summary>
        /// A blank or whitespace-only format makes RenderYearHeader fall back to the bare year
        /// number.
        /// </summary>
        [
            Description("Header date format. Default value is \"yyyy\".")
        ]
        public string HeaderDateFormat
        {
            get
            {
                if (ViewState["Year_DateFormat"] != null)
                {
                    return ViewState["Year_DateFormat"].ToString();
                }
                else
                {
                    return "yyyy";
                }
            }
            set
            {
                ViewState["Year_DateFormat"] = value;
            }
        }
        /// <summary>
        /// When unset, the getter returns Color.Empty. BuildControlTree then adds no selected-year
        /// background to any cell.
        /// </summary>
        [
            Description("Background color of the selected year. Default value is Color.Snow.")
        ]
        public Color SelectedYearBackgroundColor
        {
            get
            {
                if (ViewState["Year_SelectedYearBgColor"] != null)
                {
                    return (Color)ViewState["Year_SelectedYearBgColor"];
                }
                else
                {
                    return Color.Empty;
                }
            }
            set
            {
                ViewState["Year_SelectedYearBgColor"] = value;
            }
        }

        /// <summary>
        /// Created on first access. If ViewState tracking has already started, tracking is switched
        /// on before the defaults are assigned, so those defaults are recorded as changes and saved
        /// with the style's state.
        /// </summary>
        [
        PersistenceMode(PersistenceMode.InnerProperty),
        DesignerSerializationVisibility(DesignerSerializationVisibility.Content),
        NotifyParentProperty(true)
        ]
        public TableItemStyle HeaderStyle
        {
            get
            {
                if (headerStyle == null)
                {
                    headerStyle = new TableItemStyle();
                    if (IsTrackingViewState)
                        ((IStateManager)headerStyle).TrackViewState();

                    headerStyle.Height = Unit.Pixel(20);
                    headerStyle.ForeColor = Color.FromArgb(0, 85, 238);
                    headerStyle.HorizontalAlign = HorizontalAlign.Center;
                }

                return headerStyle;
            }
        }
        /// <summary>
        /// The default height of 400 pixels is used twice: for the grid container's CSS height, and
        /// as the divisor that turns GridRowBorderWidth into a percentage row offset.
        /// </summary>
        [
        PersistenceMode(PersistenceMode.InnerProperty),
        DesignerSerializationVisibility(DesignerSerializationVisibility.Content),
        NotifyParentProperty(true)
        ]
        public TableItemStyle GridStyle
        {
            get
            {
                if (this.gridStyle == null)
                {
                    this.gridStyle = new TableItemStyle();
                    if (IsTrackingViewState)
                        ((IStateManager)this.gridStyle).TrackViewState();

                    this.gridStyle.Height = Unit.Pixel(400);
                }
                return gridStyle;
            }
        }

        /// <summary>
        /// BuildControlTree copies only the back color, border color, border style and border width
        /// of this style onto the hidden events pop-up.
        /// </summary>
        [
        PersistenceMode(PersistenceMode.InnerProperty),
        DesignerSerializationVisibility(DesignerSerializationVisibility.Content),
        NotifyParentProperty(true),
        Description("Style of light pop up \"window\" with all items in month.")
        ]
        public Style PopUpStyle
        {
            get
            {
                if (this.popUpStyle == null)
                {
                    this.popUpStyle = new Style();
                    if (IsTrackingViewState)
                        ((IStateManager)this.popUpStyle).TrackViewState();

                    this.popUpStyle.BackColor = Color.LightSlateGray;
                    this.popUpStyle.BorderColor = Color.Gray;
                    this.popUpStyle.BorderWidth = Unit.Pixel(1);
                    this.popUpStyle.BorderStyle = BorderStyle.Solid;
                }

                return this.popUpStyle;
            }
        }
        /// <summary>
        /// Used in two places: as the pixel offset added to the top of every row after the first,
        /// and as RowBorderWidth for the client grid.
        /// </summary>
        [
            Description("Grid row border color. Default value is Color.Blue.")
        ]
        public Color GridRowBorderColor
        {
            get
            {
                if (ViewState["Year_GridRowBorderColor"] != null)
                {
                    return (Color)ViewState["Year_GridRowBorderColor"];
                }
                else
                {
                    return Color.Blue;
                }
            }
            set
            {
                ViewState["Year_GridRowBorderColor"] = value;
            }
        }
        [
            Description("Grid row border style. Default value is BorderStyle.Solid.")
        ]
        public BorderStyle GridRowBorderStyle
        {
            get
            {
                if (ViewState["Year_GridRowBorderStyle"] != null)
                {
                    return (BorderStyle)ViewState["Year_GridRowBorderStyle"];
                }
                else
                {
                    return BorderStyle.Solid;
                }
            }
            set
            {
                ViewState["Year_GridRowBorderStyle"] = value;
            }
        }
        [
            Description("Grid row border width. Default value is 1.")
        ]
        public int GridRowBorderWidth
        {
            get
            {
                if (ViewState["Year_GridRowBorderWidth"] != null)
                {
                    return (int)ViewState["Year_GridRowBorderWidth"];
                }
                else
                {
                    return 1;
                }
            }
            set
            {
                ViewState["Year_GridRowBorderWidth"] = value;
            }
        }
        /// <summary>
        /// This color and the separator border style are not referenced by the layout code; only
        /// the separator widths are used.
        /// </summary>
        [
            Description("Color of grid column separator. Default value is Color.LightGreen.")
        ]
        public Color GridColumnSeparatorBorderColor
        {
            get
            {
                if (ViewState["Year_GridColumnSeparatorBorderColor"] != null)
                {
                    return (Color)ViewState["Year_GridColumnSeparatorBorderColor"];
                }
                else
                {
                    return Color.LightGreen;
                }
            }
            set
            {
                ViewState["Year_GridColumnSeparatorBorderColor"] = value;
            }
        }
        [
            Description("Style of grid column separator. Default value is BorderStyle.Solid.")
        ]
        public BorderStyle GridColumnSeparatorBorderStyle
        {
            get
            {
                if (ViewState["Year_GridColumnSeparatorBorderStyle"] != null)
                {
                    return (BorderStyle)ViewState["Year_GridColumnSeparatorBorderStyle"];
                }
                else
                {
                    return BorderStyle.Solid;
                }
            }
            set
            {
                ViewState["Year_GridColumnSeparatorBorderStyle"] = value;
            }
        }
        /// <summary>
        /// Used as the cell spacing of the background table, in the month label margin and as
        /// VSepBorderWidth for the client grid.
        /// </summary>
        [
            Description("Width of grid column separator border in pixels. Default value is 1.")
        ]
        public int GridColumnSeparatorBorderWidth
        {
            get
            {
                if (ViewState["Year_GridColumnSeparatorBorderWidth"] != null)
                {
                    return (int)ViewState["Year_GridColumnSeparatorBorderWidth"];
                }
                else
                {
                    return 1;
                }
            }
            set
            {
                ViewState["Year_GridColumnSeparatorBorderWidth"] = value;
            }
        }
        /// <summary>
        /// Added to twice the separator border width to form the month label margin, and also
        /// passed to the client grid as VSepWidth.
        /// </summary>
        [
            Description("Width of grid column separator in pixels. Default value is 1.")
        ]
        public int GridColumnSeparatorWidth
        {
            get
            {
                if (ViewState["Year_GridColumnSeparatorWidth"] != null)
                {
                    return (int)ViewState["Year_GridColumnSeparatorWidth"];
                }
                else
                {
                    return 1;
                }
            }
            set
            {
                ViewState["Year_GridColumnSeparatorWidth"] = value;
            }
        }
        /// <summary>
        /// Applied to the cell of the month containing the current time in SPTimeZone. It is added
        /// after the selected-year color, so it replaces that color for that cell.
        /// </summary>
        [
            Description("Today background color. Default value is Color.LightYellow.")
        ]
        public Color TodayBackgroundColor
        {
            get 
            {
                if (ViewState["Month_TodayBgColor"] != null)
                {
                    return (Color)ViewState["Month_TodayBgColor"];
                }
                else
                {
                    return Color.LightYellow;
                }
            }
            set
            {
                ViewState["Month_TodayBgColor"] = value;
            }
        }
        /// <summary>
        /// Used only for drill-down links, as the link color of the current month; other months'
        /// links use the header's fore color.
        /// </summary>
        [
            Description("Today month color. Default value is Color.White.")
        ]
        public Color TodayMonthColor
        {
            get
            {
                if (ViewState["Month_TodayMonthColor"] != null)
                {
                    return (Color)ViewState["Month_TodayMonthColor"];
                }
                else
                {
                    return Color.White;
                }
            }
            set
            {
                ViewState["Month_TodayMonthColor"] = value;
            }
        }
        /// <summary>
        /// A stored value that is blank or whitespace-only counts as unset, so the resource
        /// template is returned instead.
        /// </summary>
        [
            Description("Html item template.")
        ]
        public string EventTemplate
        {
            get
            {
                if (ViewState["Year_ItemTemplate"] != null)
                {
                    if (ViewState["Year_ItemTemplate"].ToString().Trim().Length > 0)
                    {
                        return ViewState["Year_ItemTemplate"].ToString();
                    }
                }
                return itemTemplateResurceManager.GetString("GoogleWeekEventBarItemTemplate");
            }
            set
            {
                ViewState["Year_ItemTemplate"] = value;
            }
        }
        /// <summary>
        /// Same fallback as EventTemplate: blank stored text yields the mapping from the resources.
        /// </summary>
        [
            Description("Item mapping.")
        ]
        public string EventMapping
        {
            get 
            {
                if (ViewState["Year_ItemMapping"] != null)
                {
                    if (ViewState["Year_ItemMapping"].ToString().Trim().Length > 0)
                    {
                        return ViewState["Year_ItemMapping"].ToString();
                    }
                }
                return itemMappingResourceManager.GetString("GoogleWeekEventBarItemMapping");
            }
            set
            {
                ViewState["Year_ItemMapping"] = value;
            }
        }

        /// <summary>
        /// Internal switch checked by OnPreRender and Render to skip script work.
        /// </summary>
        internal bool ScriptsDisabled { get { return _ScriptsDisabled; } set { this._ScriptsDisabled = value; } }

        #endregion

        /// <summary>
        /// Starts tracking only on styles that already exist. Styles created later begin tracking
        /// in their own getters when IsTrackingViewState is true.
        /// </summary>
        protected override void TrackViewState()
        {
            base.TrackViewState();

            if (this.headerStyle != null)
            {
                ((IStateManager)this.headerStyle).TrackViewState();
            }
            if (this.gridStyle != null)
            {
                ((IStateManager)this.gridStyle).TrackViewState();
            }
            if (this.popUpStyle != null)
            {
                ((IStateManager)this.popUpStyle).TrackViewState();
            }
        }
        /// <summary>
        /// Slot order is base state, header style, grid style, pop-up style. LoadViewState reads
        /// the slots by the same positions, so the two methods must change together.
        /// </summary>
        protected override object SaveViewState()
        {
            object[] result = new object[4] {
                base.SaveViewState(),
                ((this.headerStyle != null) ? ((IStateManager)this.headerStyle).SaveViewState() : null),
                ((this.gridStyle != null) ? ((IStateManager)this.gridStyle).SaveViewState() : null),
                ((this.popUpStyle != null) ? ((IStateManager)this.popUpStyle).SaveViewState() : null)
            };

            // Returns null when all four slots are null, so an untouched control adds nothing to
            // the page's ViewState.
            for (int i = 0; i < 4; i++)
            {
                if (result[i] != null)
                {
                    return result;
                }
            }

            return null;
        }
        /// <summary>
        /// Restores the four-slot array written by SaveViewState.
        /// </summary>
        protected override void LoadViewState(object savedState)
        {
            // A null state still reaches the base class so its own loading runs.
            if (savedState == null)
            {
                base.LoadViewState(null);
                return;
            }

            object[] states = (object[])savedState;
            // An array of any other length is ignored entirely, including the base slot.
            if (states.Length != 4)
            {
                return;
            }

            // The property getters are used below rather than the fields, so each style is
            // created, with its defaults, before its saved state is loaded over it.
            base.LoadViewState(states[0]);

            if (states[1] != null)
            {
                ((IStateManager)HeaderStyle).LoadViewState(states[1]);
            }

            if (states[2] != null)
            {
                ((IStateManager)GridStyle).LoadViewState(states[2]);
            }

            if (states[3] != null)
            {
                ((IStateManager)PopUpStyle).LoadViewState(states[3]);
            }
        }

        /// <summary>
        /// Builds a one-row, one-cell table and renders it straight to the writer instead of adding
        /// it to the control tree.
        /// </summary>
        protected void RenderYearHeader(HtmlTextWriter writer)
        {
            Table headerTbl = new Table();
            headerTbl.Attributes.Add("cellspacing", "0");
            headerTbl.Attributes.Add("border", "0");
            headerTbl.Attributes.Add("cellpadding", "0");
            headerTbl.Attributes.Add("width", "100%");
            headerTbl.Attributes.Add("table-layout", "fixed");
            headerTbl.CssClass = "titles";

            TableRow row = new TableRow();
            row.Attributes.Add("table-layout", "fixed");

            TableCell cell = new TableCell();
            // The HeaderStyle getter always returns an object, so this check always passes and the
            // style is always applied.
            if (HeaderStyle != null)
            {
                cell.ApplyStyle(HeaderStyle);
            }

            cell.Style.Add(HtmlTextWriterStyle.Position, "relative");
            cell.Style.Add(HtmlTextWriterStyle.Width, "auto");

            // With the default "yyyy" format only the year appears. Any other non-blank format is
            // applied to SelectedDate in the current culture.
            if (HeaderDateFormat.Trim().Length > 0)
            {
                cell.Text = SelectedDate.ToString(HeaderDateFormat, CultureInfo.CurrentCulture);
            }
            else
            {
                cell.Text = SelectedDate.Year.ToString(CultureInfo.CurrentCulture);
            }

            row.Controls.Add(cell);

            headerTbl.Controls.Add(row);

            headerTbl.RenderControl(writer);
        }

        /// <summary>
        /// Builds the grid as a throwaway control tree and renders it directly. A background table
        /// fills the container, while each month label is an absolutely positioned div placed by
        /// percentage over it. For 12 months in rows of 3: rowsCount is 4, colWidth is 33.333 and
        /// rowHeight is 25, so the cell in the second row and third column sits at left 66.67% and
        /// top 25%, plus the row border offset.
        /// </summary>
        private void BuildControlTree(HtmlTextWriter writer)
        {
            int monthInRow = this.MonthInRow;
            // Integer division drops any months that do not fill a whole row.
            int rowsCount = (this.MonthInYear) / (this.MonthInRow);
            // Float division keeps fractions such as 33.333 for three columns. The values are
            // rounded only when written to CSS.
            float colWidth = 100 / ((float)monthInRow);
            float rowHeight = 100 / ((float)rowsCount);

            float currentTop = 0;
            float currentLeft = 0;

            // render header
            if (this.ShowHeader)
            {
                // The header is written to the writer before the grid table, so it appears above
                // the grid.
                this.RenderYearHeader(writer);
            }

            // render grid
            Table gridTbl = new Table();
            // Outer single-cell table that carries GridStyle and holds the positioned container.
            gridTbl.Attributes.Add("cellspacing", "0");
            gridTbl.Attributes.Add("border", "0");
            gridTbl.Attributes.Add("cellpadding", "0");
            gridTbl.Attributes.Add("width", "100%");
            gridTbl.Attributes.Add("table-layout", "fixed");

            TableRow gridRow = new TableRow();
            gridRow.Attributes.Add("table-layout", "fixed");

            // The grid cell takes GridStyle, including its default 400 pixel height.
            TableCell gridCell = new TableCell();
            if (this.GridStyle != null)
            {
                gridCell.ApplyStyle(this.GridStyle);
            }

            gridCell.Style.Add(HtmlTextWriterStyle.Position, "relative");
            gridCell.Style.Add(HtmlTextWriterStyle.Width, "auto");

            // The "_Grid" id is passed to the client grid as ContainerId. Relative positioning
            // makes it the reference box for the absolutely positioned month divs and tables
            // inside it.
            HtmlGenericControl gridContainer = new HtmlGenericControl("div");
            gridContainer.Style.Add(HtmlTextWriterStyle.Position, "relative");
            gridContainer.Style.Add(HtmlTextWriterStyle.Width, "100%");
            // The container height is copied from GridStyle so that the percentage tops of the
            // month divs resolve against a fixed height.
            if ((GridStyle != null) && !GridStyle.Height.Equals(Unit.Empty))
            {
                gridContainer.Style.Add(HtmlTextWriterStyle.Height, GridStyle.Height.ToString());
            }
            gridContainer.Style.Add(HtmlTextWriterStyle.ZIndex, "0");
            gridContainer.Style.Add(HtmlTextWriterStyle.Overflow, "hidden");
            gridContainer.Attributes.Add("id", this.ClientID + "_Grid");

            // Background table stretched over the whole container. Its cells carry the
            // selected-year and current-month colors, while the labels live in separate divs with
            // a higher z-index.
            Table gridToolTbl = new Table();
            gridToolTbl.CssClass = "cells month";
            gridToolTbl.Style.Add("table-layout", "fixed");
            gridToolTbl.Style.Add(HtmlTextWriterStyle.Width, "100%");
            gridToolTbl.Style.Add(HtmlTextWriterStyle.Height, "100%");
            gridToolTbl.Style.Add(HtmlTextWriterStyle.Position, "absolute");
            gridToolTbl.Style.Add(HtmlTextWriterStyle.Left, "0px");
            gridToolTbl.Style.Add(HtmlTextWriterStyle.Top, "0px");
            // Cell spacing equals the separator border width, which is why the label margins below
            // are derived from the same value.
            gridToolTbl.CellSpacing = this.GridColumnSeparatorBorderWidth;
            gridToolTbl.CellPadding = 0;
            gridToolTbl.Style.Add(HtmlTextWriterStyle.BorderCollapse, "separate");

            bool firstColumnInRow = false;

            // rendering calendar cells

            DateTime dateTemp = YearHelper.GetYearViewStart(this, SelectedDate);
            // The server's current time, shifted into SPTimeZone when that zone differs, is used
            // to pick the current-month cell.
            DateTime dateNow = DateTime.Now;
            if (this.SPTimeZone != TimeZoneInfo.Local)
                dateNow = TimeZoneInfo.ConvertTime(dateNow, this.SPTimeZone);

            // dateTemp advances one month per cell, so months fill the grid left to right and then
            // top to bottom, starting from the view start.
            for (int i = 0; i < rowsCount; i++)
            {
                // Rows are stacked by percentage: row i starts at i times rowHeight.
                currentTop = i * rowHeight;
                firstColumnInRow = false;

                // Rows after the first are pushed down by the row border as a percentage of the
                // grid height. With a border of 1 and a height of 400 the shift is 1 / 400 × 100 =
                // 0.25, so the second row starts at 25.25%.
                if ((i > 0) && (this.GridStyle != null))
                {
                    if (!this.GridStyle.Height.IsEmpty)
                    {
                        currentTop = currentTop + ((this.GridRowBorderWidth / (float)this.GridStyle.Height.Value) * 100);
                    }
                }

                TableRow gridToolRow = new TableRow();

                for (int j = 0; j < monthInRow; j++)
                {
                    currentLeft = j * colWidth;

                    TableCell gridToolCell = new TableCell();

                    // Only months that fall in the selected year get the selected-year background,
                    // so in a view spanning two years the other year's cells stay plain.
                    if ((dateTemp.Year == SelectedDate.Year)
                        && (this.SelectedYearBackgroundColor != Color.Empty)
                        && (!firstColumnInRow))
                    {
                        gridToolCell.Style.Add(HtmlTextWriterStyle.BackgroundColor, ColorTranslator.ToHtml(this.SelectedYearBackgroundColor));
                    }


                    HtmlGenericControl cellDiv = new HtmlGenericControl("div");
                    HtmlGenericControl monthSpan = new HtmlGenericControl("span");

                    // Left or unset alignment gives the label a left margin. With the defaults it
                    // is 1 × 2 + 1 = 3 pixels.
                    if ((this.GridStyle != null) &&
                        ((this.GridStyle.HorizontalAlign == HorizontalAlign.Left) ||
                        (this.GridStyle.HorizontalAlign == HorizontalAlign.NotSet)))
                    {
                        int marginLeft = (this.GridColumnSeparatorBorderWidth * 2) + this.GridColumnSeparatorWidth;
                        monthSpan.Style.Add(HtmlTextWriterStyle.MarginLeft, marginLeft.ToString(CultureInfo.InvariantCulture) + "px");
                    }

                    // Right or unset alignment gives a right margin of the same size, so unset
                    // alignment gets both margins and centered alignment gets neither.
                    if ((this.GridStyle != null) &&
                        ((this.GridStyle.HorizontalAlign == HorizontalAlign.Right) ||
                        (this.GridStyle.HorizontalAlign == HorizontalAlign.NotSet)))
                    {
                        int marginLeft = (this.GridColumnSeparatorBorderWidth * 2) + this.GridColumnSeparatorWidth;
                        monthSpan.Style.Add(HtmlTextWriterStyle.MarginRight, marginLeft.ToString(CultureInfo.InvariantCulture) + "px");
                    }

                    // Positions and widths are rounded to two decimals and formatted with the
                    // invariant culture so CSS always gets a dot separator, for example 33.33%.
                    cellDiv.Style.Add(HtmlTextWriterStyle.Position, "absolute");
                    cellDiv.Style.Add(HtmlTextWriterStyle.Width, Math.Round(colWidth, 2).ToString(CultureInfo.InvariantCulture) + "%");
                    cellDiv.Style.Add(HtmlTextWriterStyle.Left, Math.Round(currentLeft, 2).ToString(CultureInfo.InvariantCulture) + "%");
                    cellDiv.Style.Add(HtmlTextWriterStyle.Top, Math.Round(currentTop, 2).ToString(CultureInfo.InvariantCulture) + "%");
                    cellDiv.Style.Add(HtmlTextWriterStyle.ZIndex, "25");

                    // Drill-down links are rendered only when the parent is the SharePoint
                    // calendar and drill-down is enabled; otherwise the label is plain text.
                    if ((this.ParentCalendar != null) &&
                        (this.ParentCalendar is PriradorSharepointCalendar) &&
                        (((PriradorSharepointCalendar)this.ParentCalendar).DrillDownEnabled))
                    {

                        // The postback argument is "OnSelectedViewChange", the month's short date
                        // string in the current culture, and the integer value of the Month view
                        // type, separated by commas.
                        string href = "javascript:" +
                            this.Page.ClientScript.GetPostBackEventReference((PriradorSharepointCalendar)this.ParentCalendar,
                            "OnSelectedViewChange," + dateTemp.ToShortDateString() + "," + ((int)CalendarViewType.Month).ToString(CultureInfo.InvariantCulture));

                        // The link text follows the same format rules as the plain-text labels
                        // further down.
                        string linkInnerHtml = "";
                        if (dateTemp.Month == 1 && this.ShowYearOnFirstMonth)
                        {
                            if (this.AbbreviatedMonthNames)
                            {
                                linkInnerHtml = dateTemp.ToString("yyyy, MMM", DateTimeFormatInfo.CurrentInfo);
                            }
                            else
                            {
                                linkInnerHtml = dateTemp.ToString("yyyy, MMMM", DateTimeFormatInfo.CurrentInfo);
                            }
                        }
                        else if (this.AbbreviatedMonthNames)
                        {
                            linkInnerHtml = dateTemp.ToString("MMM", DateTimeFormatInfo.CurrentInfo);
                        }
                        else
                        {
                            linkInnerHtml = dateTemp.ToString("MMMM", DateTimeFormatInfo.CurrentInfo);
                        }

                        // The current month's link takes TodayMonthColor, and every other month
                        // takes the header fore color converted to hex.
                        monthSpan.InnerHtml = string.Format(
                            "<a href=\"{0}\"{2}>{1}</a>",
                            href, linkInnerHtml, (this.HeaderStyle != null && this.HeaderStyle.ForeColor != null ? " style='color:" + (dateTemp.Month == dateNow.Month && dateTemp.Year == dateNow.Year ? ColorTranslator.ToHtml(this.TodayMonthColor) : Utilities.ColorToHex(HeaderStyle.ForeColor.ToArgb())) + ";'" : ""));
                    }
                    else if (dateTemp.Month == 1 && this.ShowYearOnFirstMonth)
                    {
                        if (this.AbbreviatedMonthNames)
                        {
                            monthSpan.InnerHtml = dateTemp.ToString("yyyy, MMM", DateTimeFormatInfo.CurrentInfo);
                        }
                        else
                        {
                            monthSpan.InnerHtml = dateTemp.ToString("yyyy, MMMM", DateTimeFormatInfo.CurrentInfo);
                        }
                    }
                    else if (this.AbbreviatedMonthNames)
                    {
                        monthSpan.InnerHtml = dateTemp.ToString("MMM", DateTimeFormatInfo.CurrentInfo);
                    }
                    else
                    {
                        monthSpan.InnerHtml = dateTemp.ToString("MMMM", DateTimeFormatInfo.CurrentInfo);
                    }

                    // The span is the only child of the cell div.
                    cellDiv.Controls.Add(monthSpan);

                    // The id is the ClientID, the unpadded month number and the four-digit year
                    // joined by underscores, so the third month gets the suffix "_3_" followed by
                    // the year.
                    cellDiv.Attributes.Add("id", this.ClientID + "_" + dateTemp.Month.ToString(CultureInfo.InvariantCulture) + "_" + dateTemp.Year.ToString(CultureInfo.InvariantCulture));
                    // Marks the label as unselectable so dragging over the grid does not select
                    // its text.
                    cellDiv.Attributes.Add("unselectable", "on");

                    // A Color.Empty value switches off the current-month highlight.
                    if ((dateTemp.Year == dateNow.Year) &&
                        (dateTemp.Month == dateNow.Month) &&
                        (this.TodayBackgroundColor != Color.Empty))
                    {
                        gridToolCell.Style.Add(HtmlTextWriterStyle.BackgroundColor, ColorTranslator.ToHtml(this.TodayBackgroundColor));
                    }

                    // Month divs are added to the container before the background table, and they
                    // sit above it through z-index 25 against the container's 0.
                    gridContainer.Controls.Add(cellDiv);

                    // go to next date
                    dateTemp = dateTemp.AddMonths(1);

                    // The background cell is added to the row only after its colors have been
                    // decided.
                    gridToolRow.Cells.Add(gridToolCell);
                }

                // add row to table
                gridToolTbl.Rows.Add(gridToolRow);
            }

            // The background table is appended after all month divs but is placed at the
            // container's top-left corner by absolute positioning.
            gridContainer.Controls.Add(gridToolTbl);


            // rendering events



            HtmlGenericControl eventsContainer = new HtmlGenericControl("div");
            // Empty on the server. Its "_EventOwner" id is sent to the client view as
            // EventOwnerId, so events are drawn into this div.
            eventsContainer.Style.Add(HtmlTextWriterStyle.Position, "relative");
            eventsContainer.Style.Add(HtmlTextWriterStyle.Cursor, "default");
            eventsContainer.Style.Add(HtmlTextWriterStyle.Width, "100%");
            eventsContainer.Style.Add(HtmlTextWriterStyle.Height, "100%");
            eventsContainer.Style.Add(HtmlTextWriterStyle.Overflow, "hidden");
            eventsContainer.Attributes.Add("id", this.ClientID + "_EventOwner");

            // A z-index of 20 is set only when the reported browser name is "ie".
            if (this.Page.Request.Browser.Browser.ToLower().Equals("ie"))
                eventsContainer.Style.Add(HtmlTextWriterStyle.ZIndex, "20");

            gridContainer.Controls.Add(eventsContainer);


            // rendering hidden events
            HtmlGenericControl hiddenEventsContainer = new HtmlGenericControl("div");

            // PopUpStyle is never null after its getter runs. Only properties that differ from
            // their empty values are copied.
            if (this.PopUpStyle != null)
            {
                if (this.PopUpStyle.BackColor != Color.Empty)
                {
                    hiddenEventsContainer.Style.Add(HtmlTextWriterStyle.BackgroundColor, ColorTranslator.ToHtml(this.PopUpStyle.BackColor));
                }
                if (this.PopUpStyle.BorderColor != Color.Empty)
                {
                    hiddenEventsContainer.Style.Add(HtmlTextWriterStyle.BorderColor, ColorTranslator.ToHtml(this.PopUpStyle.BorderColor));
                }
                if (this.PopUpStyle.BorderStyle != BorderStyle.NotSet)
                {
                    hiddenEventsContainer.Style.Add(HtmlTextWriterStyle.BorderStyle, this.PopUpStyle.BorderStyle.ToString());
                }
                if (this.PopUpStyle.BorderWidth.Value > 0)
                {
                    // The border width's numeric value is always written in pixels, whatever unit
                    // the style holds.
                    hiddenEventsContainer.Style.Add(HtmlTextWriterStyle.BorderWidth, this.PopUpStyle.BorderWidth.Value.ToString() + "px");
                }
            }

            // The pop-up starts hidden with zero size at the top-left corner. Its
            // "_HiddenEventsHolder" id is passed to the client view as HiddenEventsHolderId.
            hiddenEventsContainer.Style.Add(HtmlTextWriterStyle.Position, "absolute");
            hiddenEventsContainer.Style.Add(HtmlTextWriterStyle.Cursor, "default");
            hiddenEventsContainer.Style.Add(HtmlTextWriterStyle.Display, "none");
            hiddenEventsContainer.Style.Add(HtmlTextWriterStyle.OverflowX, "hidden");
            hiddenEventsContainer.Style.Add(HtmlTextWriterStyle.OverflowY, "auto");
            hiddenEventsContainer.Attributes.Add("id", this.ClientID + "_HiddenEventsHolder");
            hiddenEventsContainer.Style.Add(HtmlTextWriterStyle.Width, "0px");
            hiddenEventsContainer.Style.Add(HtmlTextWriterStyle.Height, "0px");
            hiddenEventsContainer.Style.Add(HtmlTextWriterStyle.Top, "0px");
            hiddenEventsContainer.Style.Add(HtmlTextWriterStyle.Left, "0px");
            hiddenEventsContainer.Style.Add(HtmlTextWriterStyle.ZIndex, "25");

            // The close button is a div whose id has the suffix "_HiddenEventsHolderCloseButton",
            // pinned to the top of the pop-up with right-aligned text.
            HtmlGenericControl hiddenEventsContainerCloseBtn = new HtmlGenericControl("div");
            hiddenEventsContainerCloseBtn.Style.Add(HtmlTextWriterStyle.Position, "absolute");
            hiddenEventsContainerCloseBtn.Style.Add(HtmlTextWriterStyle.Cursor, "default");
            hiddenEventsContainerCloseBtn.Attributes.Add("id", this.ClientID + "_HiddenEventsHolderCloseButton");
            hiddenEventsContainerCloseBtn.Style.Add(HtmlTextWriterStyle.Width, "100%");
            hiddenEventsContainerCloseBtn.Style.Add(HtmlTextWriterStyle.Top, "0px");
            hiddenEventsContainerCloseBtn.Style.Add(HtmlTextWriterStyle.Left, "0px");
            hiddenEventsContainerCloseBtn.Style.Add(HtmlTextWriterStyle.TextAlign, "right");
            hiddenEventsContainerCloseBtn.InnerHtml = this.CloseButtonText;
            hiddenEventsContainer.Controls.Add(hiddenEventsContainerCloseBtn);

            gridContainer.Controls.Add(hiddenEventsContainer);

            // The finished nesting is table, row, cell, then the grid container, which is rendered
            // as one unit.
            gridCell.Controls.Add(gridContainer);
            gridRow.Controls.Add(gridCell);
            gridTbl.Controls.Add(gridRow);

            gridTbl.RenderControl(writer);
        }

        /// <summary>
        /// WebControl writes the control's own begin and end tags around this output, so the header
        /// and grid end up inside the control's element.
        /// </summary>
        protected override void RenderContents(HtmlTextWriter writer)
        {
            this.BuildControlTree(writer);
        }

        /// <summary>
        /// Runs before Render and does the validation and registration that the client components
        /// need.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            if ((!this.DesignMode) && (!this.ScriptsDisabled))
            {
                // The data source must name both a web service path and a full service name, or an
                // exception is thrown before anything is registered.
                if ((this.DataSource == null) ||
                    ((this.DataSource != null) &&
                     (
                     (this.DataSource.EventsWebServicePath.Trim().Length == 0) ||
                     (this.DataSource.EventsWebServiceFullName.Trim().Length == 0)
                     )))
                {
                    throw new InvalidCalendarDataSourceException(this.exceptionResourceManager.GetString("DataSource_Year"));
                }

                // The registration needs a ScriptManager on the page, and one is required here.
                // Without it, a missing-ScriptManager exception is thrown.
                this.manager = ScriptManager.GetCurrent(this.Page);
                if (this.manager != null)
                {
                    // Registering the control makes the ScriptManager call GetScriptReferences.
                    // Adding the service reference makes a client proxy for the events web service
                    // available to the page.
                    this.manager.RegisterScriptControl<YearCalendar>(this);
                    this.manager.Services.Add(new ServiceReference(this.DataSource.EventsWebServicePath));
                }
                else
                {
                    throw new MissingScriptManagerException(this.exceptionResourceManager.GetString("MissingScriptManager"));
                }
            }
            // The base call runs in every case, including design mode and when scripts are
            // disabled.
            base.OnPreRender(e);
        }
        /// <summary>
        /// Descriptors are registered just before the markup is written, using the manager found in
        /// OnPreRender.
        /// </summary>
        protected override void Render(HtmlTextWriter writer)
        {
            if ((!this.DesignMode) && (!this.ScriptsDisabled))
            {
                this.manager.RegisterScriptDescriptors(this);
            }

            base.Render(writer);
        }

        #region IScriptControl Members
        /// <summary>
        /// Builds three linked client components. The grid and the view point to the events manager
        /// by its ID through AddComponentProperty, and the view also points to the grid.
        /// </summary>
        public IEnumerable<ScriptDescriptor> GetScriptDescriptors()
        {
            DateTime dateStart = YearHelper.GetYearViewStart(this, this.SelectedDate);
            DateTime dateEnd = YearHelper.GetYearViewEnd(this, this.SelectedDate);

            // The events manager starts with the string "[]" as its Events.
            ScriptComponentDescriptor manager = new ScriptComponentDescriptor("PriradorCalendar.EventsManager");
            manager.ID = this.ClientID + "_EventsManager";
            manager.AddProperty("ClientId", this.ClientID + "_EventsManager");
            manager.AddProperty("Events", "[]");
            manager.AddProperty("EventsWSFullName", this.DataSource.EventsWebServiceFullName);
            // The offset comes from the server's local zone, not from SPTimeZone. It is given in
            // minutes, so a server two hours ahead of UTC sends 120.
            manager.AddProperty("ServerUTCOffset", TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).TotalMinutes);
            // Dates use the "yyyy.M.d.H.m.s" pattern with the invariant culture, unpadded and
            // dot-separated, so a start at midnight ends in ".0.0.0".
            manager.AddProperty("ViewStartDate", dateStart.ToString("yyyy.M.d.H.m.s", CultureInfo.InvariantCulture));
            manager.AddProperty("ViewEndDate", dateEnd.ToString("yyyy.M.d.H.m.s", CultureInfo.InvariantCulture));
            manager.AddProperty("RefreshTimeout", this.ClientRefreshTimeout);
            manager.AddProperty("OR", this.ReadOnly);
            manager.AddProperty("CalendarExtension", this.CalendarExtension);
            manager.AddProperty("IsDefaultCreateHandler", this.UseDefaultCreateHandler);
            manager.AddProperty("IsDefaultUpdateHandler", this.UseDefaultUpdateHandler);
            manager.AddProperty("IsDefaultDeleteHandler", this.UseDefaultDeleteHandler);
            manager.AddProperty("EventsStartLoadingHandler", this.EventsStartLoadingHandler);
            manager.AddProperty("EventsLoadedHandler", this.EventsLoadedHandler);
            manager.AddProperty("EventsLoadFailedHandler", this.EventsLoadFailedHandler);
            manager.AddProperty("UseAdjustedEndDate", this.UseAdjustedEndDate);

            // The grid descriptor repeats the layout numbers that BuildControlTree used, so client
            // positioning matches the server markup.
            ScriptComponentDescriptor grid = new ScriptComponentDescriptor("PriradorCalendar.CalendarYearGrid");
            grid.ID = this.ClientID + "_CalendarYearGrid";
            grid.AddComponentProperty("EventsManager", manager.ID);
            grid.AddProperty("ContainerId", this.ClientID + "_Grid");
            // Same integer division as in BuildControlTree, so the client grid sees the same
            // number of rows as the server drew.
            grid.AddProperty("RowsCount", (this.MonthInYear) / (this.MonthInRow));
            grid.AddProperty("RowBorderWidth", this.GridRowBorderWidth);
            grid.AddProperty("ColsCount", this.MonthInRow);
            grid.AddProperty("VSepBorderWidth", this.GridColumnSeparatorBorderWidth);
            grid.AddProperty("VSepWidth", this.GridColumnSeparatorWidth);
            grid.AddProperty("ServerUTCOffset", TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).TotalMinutes);
            grid.AddProperty("GridStartDate", dateStart.ToString("yyyy.M.d.H.m.s", CultureInfo.InvariantCulture));
            grid.AddProperty("GridEndDate", dateEnd.ToString("yyyy.M.d.H.m.s", CultureInfo.InvariantCulture));
            grid.AddProperty("EventHeight", this.EventHeight);
            grid.AddProperty("EventPadding", this.EventsPadding);

            // The view ID equals ClientViewId. EventOwnerId and HiddenEventsHolderId refer to the
            // div ids written by BuildControlTree.
            ScriptComponentDescriptor view = new ScriptComponentDescriptor("PriradorCalendar.CalendarYearView");
            view.ID = this.ClientID + "_CalendarView";
            view.AddComponentProperty("EventsManager", manager.ID);
            view.AddComponentProperty("CalendarGrid", grid.ID);
            view.AddProperty("EventOwnerId", this.ClientID + "_EventOwner");
            view.AddProperty("HiddenEventsHolderId", this.ClientID + "_HiddenEventsHolder");
            view.AddProperty("EventTemplate", this.EventTemplate);
            view.AddProperty("EventMapping", this.EventMapping);
            view.AddProperty("ClientID", this.ClientID);
            view.AddProperty("OR", this.ReadOnly);
            view.AddProperty("AddNotRenderedCount", this.AddNotRenderedEventsCount);
            view.AddProperty("MoreEventsText", this.MoreEventsText);
            view.AddProperty("AllowEditHiddenEvents", this.AllowEditHiddenEvents);

            // The array lists the manager first, then the grid, then the view.
            return new ScriptDescriptor[] { manager, grid, view };
        }
        /// <summary>
        /// Both scripts are embedded resources loaded from this assembly by name. The events
        /// manager script is listed before the year view script.
        /// </summary>
        public IEnumerable<ScriptReference> GetScriptReferences()
        {
            ScriptReference manager = new ScriptReference("Prirador.SharePoint.PriradorCalendar.Resources.Scripts.PriradorCalendar_EventsManager.js", this.assName);
            ScriptReference picker = new ScriptReference("Prirador.SharePoint.PriradorCalendar.Resources.Scripts.PriradorCalendar_Year.js", this.assName);

            return new ScriptReference[] { manager, picker };
        }
        #endregion
    }
}
