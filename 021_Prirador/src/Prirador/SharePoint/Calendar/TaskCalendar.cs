/*
 * Renders the server-side HTML skeleton of a task (timeline) calendar view and describes the
 * client components that fill it. Settings live in ViewState, except the three lazily created
 * table styles: their state is tracked, saved and loaded by hand as a four-slot array next to the
 * base state. OnPreRender must run before Render. It checks the data source, finds the page's
 * ScriptManager, keeps it in a field, registers the control and adds the web service reference;
 * Render then registers the script descriptors. RenderContents writes an optional header and a
 * grid of absolutely positioned divs. Their element ids, built from ClientID, are the ids
 * GetScriptDescriptors hands to the three client components.
 */
using System;
using System.Web;
using System.Data;
using System.Runtime;
using System.Reflection;
using System.Resources;
using System.Globalization;
using System.Collections;
using System.ComponentModel;
using System.ServiceModel.Description;
using System.Web.UI.WebControls;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Drawing;
using System.Collections.Generic;


namespace Prirador.SharePoint.Calendar
{


	/// <summary>
	/// Represents task view of calendar.
	/// </summary>
	[ToolboxData("<{0}:TaskCalendar id=\"CalendarCtrlTask\" runat=\"server\" >\r\n                  </{0}:TaskCalendar>")]
	public class TaskCalendar : WebControl, IScriptControl
	{
		#region private members

		/// <summary>
		/// ScriptManager found in OnPreRender and used again in Render to register descriptors. It
		/// stays null in design mode or when scripts are disabled, which is why Render checks the
		/// same two flags before touching it.
		/// </summary>
		private System.Web.UI.ScriptManager sm;
		/// <summary>
		/// Held in a plain field, not ViewState, so it is not carried across postbacks and must be
		/// assigned on every request that needs it. GetScriptDescriptors passes it unchanged to the
		/// client events manager.
		/// </summary>
		private object m_CalendarExtension = null;

		/// <summary>
		/// Backing fields for TitleColumnStyle, HeaderStyle and GridStyle. Each is created with its
		/// defaults on first read, and its view state is saved in its own slot of the array built
		/// by SaveViewState.
		/// </summary>
		private TableItemStyle m_TitleColumnStyle = null;
		private TableItemStyle m_HeaderStyle = null;
		private TableItemStyle m_GridStyle = null;

		/// <summary>
		/// Full name of the assembly holding this class. GetScriptReferences passes it so both
		/// client scripts are served as embedded resources of this same assembly.
		/// </summary>
		private string ScriptsAssemblyName = System.Reflection.Assembly.GetExecutingAssembly().FullName;
		/// <summary>
		/// Resources are looked up under the PriradorCalendar namespace, not the namespace of this
		/// class.
		/// </summary>
		private System.Resources.ResourceManager itemHtmlTemplates = new ResourceManager("Prirador.SharePoint.PriradorCalendar.Resources.ItemHtmlTemplates", System.Reflection.Assembly.GetExecutingAssembly());
		/// <summary>
		/// Supplies the default item and title mappings whenever no non-blank mapping is stored in
		/// ViewState.
		/// </summary>
		private System.Resources.ResourceManager itemMappings = new ResourceManager("Prirador.SharePoint.PriradorCalendar.Resources.ItemMappings", System.Reflection.Assembly.GetExecutingAssembly());
		/// <summary>
		/// Supplies the exception texts that OnPreRender throws when the data source or the
		/// ScriptManager is missing.
		/// </summary>
		private System.Resources.ResourceManager exceptionMessages = new ResourceManager("Prirador.SharePoint.PriradorCalendar.Resources.ExceptionMessages", System.Reflection.Assembly.GetExecutingAssembly());

		#endregion private members

		#region public properies


		/// <summary>
		/// Gets or sets the selected date of calendar. Default value is DateTime.Now.
		/// </summary>
		[DescriptionAttribute("Gets or sets the selected date of calendar. Default value is DateTime.Now.")]
		public DateTime SelectedDate
		{
			// With nothing stored, DateTime.Now is read anew on every call, so the default carries
			// the current time of day. ViewStartDate and ViewEndDate drop the time through .Date,
			// and the render loops that start from this value compare only its date and day of
			// week.
			get
			{
				if (ViewState["Task_SelectedDate"] != null)
					return ((DateTime)ViewState["Task_SelectedDate"]);

				return DateTime.Now;
			}
			set
			{
				ViewState["Task_SelectedDate"] = value;
			}
		}


		/// <summary>
		/// The week start day. Default value is Monday.
		/// </summary>
		[DescriptionAttribute("The week start day. Default value is Monday.")]
		public CalendarWeekStartDay WeekStartDay
		{
			// Rendering compares this value with DayOfWeek by casting both to int. That relies on
			// CalendarWeekStartDay numbering Sunday through Saturday the same way DayOfWeek does
			// (Sunday 0, Monday 1, and so on).
			get
			{
				if (ViewState["Task_WeekStartDay"] != null)
					return ((CalendarWeekStartDay)ViewState["Task_WeekStartDay"]);

				return CalendarWeekStartDay.Monday;
			}
			set
			{
				ViewState["Task_WeekStartDay"] = value;
			}
		}


		/// <summary>
		/// Item height in pixels. Default value is 20.
		/// </summary>
		[DescriptionAttribute("Item height in pixels. Default value is 20.")]
		public int EventHeight
		{
			get
			{
				if (ViewState["Task_ItemHeight"] != null)
					return ((int)ViewState["Task_ItemHeight"]);

				return 20;
			}
			set
			{
				// Heights of 1 or less fall back to 20, so 1 becomes 20 while 2 is kept.
				// EventHeight plus EventsPadding is the single-row grid height used when the grid
				// has no fixed height: 22px with both defaults.
				if (value <= 1)
					ViewState["Task_ItemHeight"] = 20;
				else
					ViewState["Task_ItemHeight"] = value;
			}
		}


		/// <summary>
		/// Padding between items in pixels. Default value is 2.
		/// </summary>
		[DescriptionAttribute("Padding between items in pixels. Default value is 2.")]
		public int EventsPadding
		{
			get
			{
				if (ViewState["Task_ItemsPadding"] != null)
					return ((int)ViewState["Task_ItemsPadding"]);

				return 2;
			}
			set
			{
				// Values below 1 fall back to 2, so zero or negative padding is never stored
				// through this setter.
				if (value < 1)
					ViewState["Task_ItemsPadding"] = 2;
				else
					ViewState["Task_ItemsPadding"] = value;
			}
		}


		/// <summary>
		/// Displayed days count. Default value is 14.
		/// </summary>
		[DescriptionAttribute("Displayed days count. Default value is 14.")]
		public int DaysCount
		{
			get
			{
				if (ViewState["Task_DaysCount"] != null)
					return ((int)ViewState["Task_DaysCount"]);

				return 14;
			}
			set
			{
				// Zero or negative counts fall back to 14. This keeps the divisor in the 100 /
				// DaysCount column-width calculations positive whenever the value is set through
				// this property.
				if (value > 0)
					ViewState["Task_DaysCount"] = value;
				else
					ViewState["Task_DaysCount"] = 14;
			}
		}


		/// <summary>
		/// Is calendar read only. Default value is false.
		/// </summary>
		[DescriptionAttribute("Is calendar read only. Default value is false.")]
		public bool ReadOnly
		{
			get
			{
				if (ViewState["Task_ReadOnly"] != null)
					return ((bool)ViewState["Task_ReadOnly"]);

				return false;
			}
			set
			{
				ViewState["Task_ReadOnly"] = value;
			}
		}


		/// <summary>
		/// Gets the client view ID. Should be used for searching client view object.
		/// </summary>
		[DescriptionAttribute("Gets the client view ID. Should be used for searching client view object.")]
		public string ClientViewId
		{
			get
			{
				// Equals the id given to the client TaskView component in GetScriptDescriptors, so
				// client code can look the view up with it.
				return (ClientID + "_CalendarView");
			}
		}


		/// <summary>
		/// Task view scale type. Default value is "Day"
		/// </summary>
		[DescriptionAttribute("Task view scale type. Default value is \"Day\"")]
		public TaskScaleType ScaleType
		{
			get
			{
				if (ViewState["Task_ScaleType"] != null)
					return ((TaskScaleType)ViewState["Task_ScaleType"]);

				return TaskScaleType.Day;
			}
			set
			{
				ViewState["Task_ScaleType"] = value;
			}
		}


		/// <summary>
		/// Work day start hour. Default value is 9. Used only with ScaleType=Hour.
		/// </summary>
		[DescriptionAttribute("Work day start hour. Default value is 9. Used only with ScaleType=Hour.")]
		public int DayStartHour
		{
			get
			{
				if (ViewState["Task_DayStartHour"] != null)
					return ((int)ViewState["Task_DayStartHour"]);

				return 9;
			}
			set
			{
				// Clamped to 0..22, for example -3 becomes 0 and 30 becomes 22, which always
				// leaves hour 23 above it. Each hour setter clamps on its own. Columns per day are
				// then (DayEndHour - DayStartHour + 1) times ColumnsPerHour: 9 hour slots with the
				// defaults 9 and 17.
				if (value < 0)
					ViewState["Task_DayStartHour"] = 0;
				else
					if (value > 22)
					ViewState["Task_DayStartHour"] = 22;
				else
					ViewState["Task_DayStartHour"] = value;
			}
		}


		/// <summary>
		/// Work day end hour. Default value is 17. Used only with ScaleType=Hour.
		/// </summary>
		[DescriptionAttribute("Work day end hour. Default value is 17. Used only with ScaleType=Hour.")]
		public int DayEndHour
		{
			get
			{
				if (ViewState["Task_DayEndHour"] != null)
					return ((int)ViewState["Task_DayEndHour"]);

				return 17;
			}
			set
			{
				// Clamped to 1..23. The end hour is inclusive: the defaults 9 to 17 give nine hour
				// slots, and ViewEndDate runs to 17:59:59.
				if (value < 1)
					ViewState["Task_DayEndHour"] = 1;
				else
					if (value > 23)
					ViewState["Task_DayEndHour"] = 23;
				else
					ViewState["Task_DayEndHour"] = value;
			}
		}


		/// <summary>
		/// Columns per hour. Default value is "One". Used only with ScaleType=Hour.
		/// </summary>
		[DescriptionAttribute("Columns per hour. Default value is \"One\". Used only with ScaleType=Hour.")]
		public TaskColumnsPerHour ColumnsPerHour
		{
			// Its integer value serves two purposes. It is the number of columns per hour, and it
			// divides 60 to give the minutes each column covers, so a value of 2 would mean
			// 30-minute columns.
			get
			{
				if (ViewState["Task_ColumnsPerHour"] != null)
					return ((TaskColumnsPerHour)ViewState["Task_ColumnsPerHour"]);

				return TaskColumnsPerHour.One;
			}
			set
			{
				ViewState["Task_ColumnsPerHour"] = value;
			}
		}


		/// <summary>
		/// Maximum grid height. Default value is 0. Used only when GridStyle.Height=="0px".
		/// </summary>
		[DescriptionAttribute("Maximum grid height. Default value is 0. Used only when GridStyle.Height==\"0px\".")]
		public int MaxGridHeight
		{
			// Only forwarded to the client view as MaxHeight; server-side rendering does not read
			// it.
			get
			{
				if (ViewState["Task_MaxGridHeight"] != null)
					return ((int)ViewState["Task_MaxGridHeight"]);

				return 0;
			}
			set
			{
				ViewState["Task_MaxGridHeight"] = value;
			}
		}


		/// <summary>
		/// Time zone setting for SharePoint app
		/// </summary>
		public TimeZoneInfo SPTimeZone
		{
			// Kept in ViewState, so the TimeZoneInfo travels with the page state; when unset, the
			// server's local zone is used. Rendering converts DateTime.Now into this zone only to
			// decide which column is today.
			get
			{
				if (ViewState["Task_TimeZone"] != null)
					return (TimeZoneInfo)ViewState["Task_TimeZone"];

				return TimeZoneInfo.Local;
            }
			set
			{
				ViewState["Task_TimeZone"] = value;
			}
		}


		/// <summary>
		/// Gets the view start date.
		/// </summary>
		public DateTime ViewStartDate
		{
			get
			{
				// Day scale starts at midnight of the selected day. Hour scale starts at
				// DayStartHour on that day, for example 09:00 with the defaults.
				if (ScaleType == TaskScaleType.Day)
				{
					return SelectedDate.Date;
				}
				else
				{
					return SelectedDate.Date.AddHours(DayStartHour);
				}
			}
		}


		/// <summary>
		/// Gets the view end date.
		/// </summary>
		public DateTime ViewEndDate
		{
			get
			{
				// The end is inclusive: one second before the next boundary. Day scale with 14
				// days gives midnight fourteen days after the selected day minus one second, which
				// is 23:59:59 on the fourteenth shown day. Hour scale with 14 days and DayEndHour
				// 17 goes 13 days ahead, adds 18 hours and subtracts one second, giving 17:59:59,
				// so the whole 17:00 hour is inside the range.
				if (ScaleType == TaskScaleType.Day)
				{
					return SelectedDate.Date.AddDays(DaysCount).AddSeconds(-1);
				}
				else
				{
					return SelectedDate.Date.AddDays(DaysCount - 1).AddHours(DayEndHour + 1).AddSeconds(-1);
				}
			}
		}


		/// <summary>
		/// Calendar extension. Default value is null.
		/// </summary>
		[DescriptionAttribute("Calendar extension. Default value is null.")]
		[DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Hidden)]
		public object CalendarExtension
		{
			get
			{
				return m_CalendarExtension;
			}
			set
			{
				m_CalendarExtension = value;
			}
		}


		/// <summary>
		/// Use default create handler. Default value is true.
		/// </summary>
		[DescriptionAttribute("Use default create handler. Default value is true.")]
		public bool UseDefaultCreateHandler
		{
			get
			{
				if (ViewState["Task_UseDefaultCreateHandler"] != null)
					return ((bool)ViewState["Task_UseDefaultCreateHandler"]);

				return true;
			}
			set
			{
				ViewState["Task_UseDefaultCreateHandler"] = value;
			}
		}


		/// <summary>
		/// Use default update handler. Default value is true.
		/// </summary>
		[DescriptionAttribute("Use default update handler. Default value is true.")]
		public bool UseDefaultUpdateHandler
		{
			get
			{
				if (ViewState["Task_UseDefaultUpdateHandler"] != null)
					return ((bool)ViewState["Task_UseDefaultUpdateHandler"]);

				return true;
			}
			set
			{
				ViewState["Task_UseDefaultUpdateHandler"] = value;
			}
		}


		/// <summary>
		/// Use default delete handler. Default value is true.
		/// </summary>
		[DescriptionAttribute("Use default delete handler. Default value is true.")]
		public bool UseDefaultDeleteHandler
		{
			get
			{
				if (ViewState["Task_UseDefaultDeleteHandler"] != null)
					return ((bool)ViewState["Task_UseDefaultDeleteHandler"]);

				return true;
			}
			set
			{
				ViewState["Task_UseDefaultDeleteHandler"] = value;
			}
		}


		/// <summary>
		/// Calendar client refresh timeout in milliseconds. Default value is 300.
		/// </summary>
		[DescriptionAttribute("Calendar client refresh timeout in milliseconds. Default value is 300.")]
		public int ClientRefreshTimeout
		{
			get
			{
				// The setter stores any value, but a stored zero or negative value reads back as
				// 300. The client therefore never receives a non-positive timeout.
				if (ViewState["Task_ClientRefreshTimeout"] != null)
				{
					int timeout = (int)ViewState["Task_ClientRefreshTimeout"];

					if (timeout > 0)
						return timeout;
				}

				return 300;
			}
			set
			{
				ViewState["Task_ClientRefreshTimeout"] = value;
			}
		}


		/// <summary>
		/// The items start loading handler. Must contain java-script function name without arguments list (for instance "MyStartLoadingHandler"). The function must be defined in your own code and must have two input parameters "senderId" and "args". Default value is empty string.
		/// </summary>
		[DescriptionAttribute("The items start loading handler. Must contain java-script function name without arguments list (for instance \"MyStartLoadingHandler\"). The function must be defined in your own code and must have two input parameters \"senderId\" and \"args\". Default value is empty string.")]
		public string EventsStartLoadingHandler
		{
			// Sent to the client events manager as stored; an unset handler goes out as an empty
			// string.
			get
			{
				if (ViewState["Task_ItemsStartLoadingHandler"] != null)
					return (ViewState["Task_ItemsStartLoadingHandler"].ToString());

				return (string.Empty);
			}
			set
			{
				ViewState["Task_ItemsStartLoadingHandler"] = value;
			}
		}


		/// <summary>
		/// The items loaded handler. Must contain java-script function name without arguments list (for instance "MyLoadedHandler"). The function must be defined in your own code and must have two input parameters "senderId" and "args". Default value is empty string.
		/// </summary>
		[DescriptionAttribute("The items loaded handler. Must contain java-script function name without arguments list (for instance \"MyLoadedHandler\"). The function must be defined in your own code and must have two input parameters \"senderId\" and \"args\". Default value is empty string.")]
		public string EventsLoadedHandler
		{
			get
			{
				if (ViewState["Task_ItemsLoadedHandler"] != null)
					return (ViewState["Task_ItemsLoadedHandler"].ToString());

				return (string.Empty);
			}
			set
			{
				ViewState["Task_ItemsLoadedHandler"] = value;
			}
		}


		/// <summary>
		/// The items load failed handler. Must contain java-script function name without arguments list (for instance "MyLoadFailedHandler"). The function must be defined in your own code and must have two input parameters "senderId" and "args". Default value is empty string.
		/// </summary>
		[DescriptionAttribute("The items load failed handler. Must contain java-script function name without arguments list (for instance \"MyLoadFailedHandler\"). The function must be defined in your own code and must have two input parameters \"senderId\" and \"args\". Default value is empty string.")]
		public string EventsLoadFailedHandler
		{
			get
			{
				if (ViewState["Task_ItemsLoadFailedHandler"] != null)
					return (ViewState["Task_ItemsLoadFailedHandler"].ToString());

				return (string.Empty);
			}
			set
			{
				ViewState["Task_ItemsLoadFailedHandler"] = value;
			}
		}


		/// <summary>
		/// Gets or sets a value indicating whether use adjusted end date. Default value is false.
		/// </summary>
		[DescriptionAttribute("Gets or sets a value indicating whether use adjusted end date. Default value is false.")]
		public bool UseAdjustedEndDate
		{
			// Only forwarded to the client events manager; server rendering does not read it.
			get
			{
				if (ViewState["Task_UseAdjustedEndDate"] != null)
					return ((bool)ViewState["Task_UseAdjustedEndDate"]);

				return false;
			}
			set
			{
				ViewState["Task_UseAdjustedEndDate"] = value;
			}
		}


		/// <summary>
		/// Data source of calendar. Default value is null.
		/// </summary>
		[DescriptionAttribute("Data source of calendar. Default value is null.")]
		[PersistenceModeAttribute(PersistenceMode.InnerProperty)]
		public CalendarEventsDataSource DataSource
		{
			// Stored in ViewState, so the data source object goes into the page state. Outside
			// design mode and with scripts enabled, OnPreRender requires it with a non-blank
			// EventsWebServicePath and EventsWebServiceFullName.
			get
			{
				if (ViewState["Task_DataSource"] != null)
					return (CalendarEventsDataSource)ViewState["Task_DataSource"];

				return null;
			}
			set
			{
				ViewState["Task_DataSource"] = value;
			}
		}


		/// <summary>
		/// Header date format. Default value is "dd, MMMM".
		/// </summary>
		[DescriptionAttribute("Header date format. Default value is \"dd, MMMM\".")]
		public string HeaderWeekFormat
		{
			// Formats the first header row in day scale, one label per week span, using the
			// current culture.
			get
			{
				if (ViewState["Task_DateFormat"] != null)
					return (ViewState["Task_DateFormat"].ToString());

				return ("dd, MMMM");
			}
			set
			{
				ViewState["Task_DateFormat"] = value;
			}
		}


		/// <summary>
		/// Header day format. Default value is "dd".
		/// </summary>
		[DescriptionAttribute("Header day format. Default value is \"dd\".")]
		public string HeaderDayFormat
		{
			// Formats each day label and each drill-down link text in both scale types, using the
			// current culture.
			get
			{
				if (ViewState["Task_HeaderDayFormat"] != null)
					return (ViewState["Task_HeaderDayFormat"].ToString());

				return ("dd");
			}
			set
			{
				ViewState["Task_HeaderDayFormat"] = value;
			}
		}


		/// <summary>
		/// Show header. Default value is true.
		/// </summary>
		[DescriptionAttribute("Show header. Default value is true.")]
		public bool ShowHeader
		{
			get
			{
				if (ViewState["Task_ShowHeader"] != null)
					return ((bool)ViewState["Task_ShowHeader"]);

				return true;
			}
			set
			{
				ViewState["Task_ShowHeader"] = value;
			}
		}


		/// <summary>
		/// Time format in header. Default value is "HH:mm". Used only with ScaleType=Hour.
		/// </summary>
		[DescriptionAttribute("Time format in header. Default value is \"HH:mm\". Used only with ScaleType=Hour.")]
		public string HeaderTimeFormat
		{
			// Formats the hour-scale time labels with the invariant culture rather than the
			// current one, so the default gives labels such as 09:00 in any locale.
			get
			{
				if (ViewState["Task_TimeFormat"] != null)
					return (ViewState["Task_TimeFormat"].ToString());

				return ("HH:mm");
			}
			set
			{
				ViewState["Task_TimeFormat"] = value;
			}
		}


		/// <summary>
		/// Color of today date in header. Default value is Color.White.
		/// </summary>
		[DescriptionAttribute("Color of today date in header. Default value is Color.White.")]
		public System.Drawing.Color HeaderTodayDateColor
		{
			// Used only for the text color of today's drill-down link; plain-text day labels do
			// not read it.
			get
			{
				if (ViewState["Task_HeaderTodayDateColor"] != null)
					return ((System.Drawing.Color)ViewState["Task_HeaderTodayDateColor"]);

				return System.Drawing.Color.White;
			}
			set
			{
				ViewState["Task_HeaderTodayDateColor"] = value;
			}
		}


		/// <summary>
		/// Background color of days interval selection. Default value is #cccccc.
		/// </summary>
		[DescriptionAttribute("Background color of days interval selection. Default value is #fcfcfc.")]
		public System.Drawing.Color SelectionColor
		{
			// Fills the hidden selection divs in the header and the grid; a Color.Empty value
			// leaves them without a background.
			get
			{
				if (ViewState["Task_SelectionColor"] != null)
					return ((System.Drawing.Color)ViewState["Task_SelectionColor"]);

				return System.Drawing.Color.FromArgb(0xCC, 0xCC, 0xCC);
			}
			set
			{
				ViewState["Task_SelectionColor"] = value;
			}
		}


		/// <summary>
		/// Style of title column.
		/// </summary>
		[DescriptionAttribute("Style of title column.")]
		[NotifyParentProperty(true)]
		[DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Content)]
		[PersistenceModeAttribute(PersistenceMode.InnerProperty)]
		public TableItemStyle TitleColumnStyle
		{
			get
			{
				// Created on first read with a 100px width and left alignment. If view state
				// tracking has already begun, the new style starts tracking at once, so later
				// changes to it are saved by SaveViewState.
				if (m_TitleColumnStyle == null)
				{
					m_TitleColumnStyle = new TableItemStyle();

					if (IsTrackingViewState)
					{
						((IStateManager)m_TitleColumnStyle).TrackViewState();
					}

					m_TitleColumnStyle.Width = Unit.Pixel(100);
					m_TitleColumnStyle.HorizontalAlign = HorizontalAlign.Left;
				}

				return m_TitleColumnStyle;
			}
		}


		/// <summary>
		/// Style of Task view header.
		/// </summary>
		[DescriptionAttribute("Style of Task view header.")]
		[NotifyParentProperty(true)]
		[DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Content)]
		[PersistenceModeAttribute(PersistenceMode.InnerProperty)]
		public TableItemStyle HeaderStyle
		{
			get
			{
				// Defaults to a 40px height, blue text and centered content. A non-pixel height is
				// replaced by 40px on the header cell. In hour scale, half of a pixel height
				// becomes the height of each of the two label bands. ForeColor colors the
				// drill-down links of days other than today.
				if (m_HeaderStyle == null)
				{
					m_HeaderStyle = new TableItemStyle();

					if (IsTrackingViewState)
					{
						((IStateManager)m_HeaderStyle).TrackViewState();
					}

					m_HeaderStyle.Height = Unit.Pixel(40);
					m_HeaderStyle.ForeColor = Color.FromArgb(0x00, 0x55, 0xEE);
					m_HeaderStyle.HorizontalAlign = HorizontalAlign.Center;
				}

				return m_HeaderStyle;
			}
		}


		/// <summary>
		/// Style of calendar grid.
		/// </summary>
		[DescriptionAttribute("Style of calendar grid.")]
		[NotifyParentProperty(true)]
		[DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Content)]
		[PersistenceModeAttribute(PersistenceMode.InnerProperty)]
		public TableItemStyle GridStyle
		{
			get
			{
				// Defaults to a 400px height. A positive height gives the grid a fixed, vertically
				// scrolling box and sends StrictGridHeight true to the client. A zero height
				// shrinks the grid and the title column to one item row and sends it false.
				if (m_GridStyle == null)
				{
					m_GridStyle = new TableItemStyle();

					if (IsTrackingViewState)
					{
						((IStateManager)m_GridStyle).TrackViewState();
					}

					m_GridStyle.Height = Unit.Pixel(400);
				}

				return m_GridStyle;
			}
		}


		/// <summary>
		/// Grid row border width. Default value is 1.
		/// </summary>
		[DescriptionAttribute("Grid row border width. Default value is 1.")]
		public int GridRowBorderWidth
		{
			// The three row-border settings are only sent to the client view, and only when the
			// width is positive, the style is set and the color is not Empty.
			get
			{
				if (ViewState["Task_GridRowBorderWidth"] != null)
					return ((int)ViewState["Task_GridRowBorderWidth"]);

				return 1;
			}
			set
			{
				ViewState["Task_GridRowBorderWidth"] = value;
			}
		}


		/// <summary>
		/// Grid row border style. Default value is BorderStyle.Solid.
		/// </summary>
		[DescriptionAttribute("Grid row border style. Default value is BorderStyle.Solid.")]
		public BorderStyle GridRowBorderStyle
		{
			get
			{
				if (ViewState["Task_GridRowBorderStyle"] != null)
					return ((BorderStyle)ViewState["Task_GridRowBorderStyle"]);

				return BorderStyle.Solid;
			}
			set
			{
				ViewState["Task_GridRowBorderStyle"] = value;
			}
		}


		/// <summary>
		/// Grid row border color. Default value is Color.Black.
		/// </summary>
		[DescriptionAttribute("Grid row border color. Default value is Color.Black.")]
		public System.Drawing.Color GridRowBorderColor
		{
			get
			{
				if (ViewState["Task_GridRowBorderColor"] != null)
					return ((System.Drawing.Color)ViewState["Task_GridRowBorderColor"]);

				return System.Drawing.Color.Black;
			}
			set
			{
				ViewState["Task_GridRowBorderColor"] = value;
			}
		}


		/// <summary>
		/// Grid column border color. Default value is Color.Blue.
		/// </summary>
		[DescriptionAttribute("Grid column border color. Default value is Color.Blue.")]
		public System.Drawing.Color GridColumnSeparatorBorderColor
		{
			// The main separator draws day boundaries in hour scale, week-start lines in day
			// scale, and the borders of the hour-scale day labels. It is drawn only when its style
			// is set, its width is positive and its color is not Empty.
			get
			{
				if (ViewState["Task_GridColumnSeparatorBorderColor"] != null)
					return ((System.Drawing.Color)ViewState["Task_GridColumnSeparatorBorderColor"]);

				return System.Drawing.Color.Blue;
			}
			set
			{
				ViewState["Task_GridColumnSeparatorBorderColor"] = value;
			}
		}


		/// <summary>
		/// Grid column border style. Default value is BorderStyle.Solid.
		/// </summary>
		[DescriptionAttribute("Grid column border style. Default value is BorderStyle.Solid.")]
		public BorderStyle GridColumnSeparatorBorderStyle
		{
			get
			{
				if (ViewState["Task_GridColumnSeparatorBorderStyle"] != null)
					return ((BorderStyle)ViewState["Task_GridColumnSeparatorBorderStyle"]);

				return BorderStyle.Solid;
			}
			set
			{
				ViewState["Task_GridColumnSeparatorBorderStyle"] = value;
			}
		}


		/// <summary>
		/// Grid column border width. Default value is 1.
		/// </summary>
		[DescriptionAttribute("Grid column border width. Default value is 1.")]
		public int GridColumnSeparatorBorderWidth
		{
			get
			{
				if (ViewState["Task_GridColumnSeparatorBorderWidth"] != null)
					return ((int)ViewState["Task_GridColumnSeparatorBorderWidth"]);

				return 1;
			}
			set
			{
				ViewState["Task_GridColumnSeparatorBorderWidth"] = value;
			}
		}


		/// <summary>
		/// Grid column alternative border color. Default value is Color.Blue.
		/// </summary>
		[DescriptionAttribute("Grid column alternative border color. Default value is Color.LightBlue.")]
		public System.Drawing.Color GridColumnSeparatorAlternativeBorderColor
		{
			// Used for every other separator line. Its width comes from
			// GridColumnSeparatorBorderWidth, as there is no separate alternative width.
			get
			{
				if (ViewState["Task_GridColumnSeparatorAlternativeBorderColor"] != null)
					return ((System.Drawing.Color)ViewState["Task_GridColumnSeparatorAlternativeBorderColor"]);

				return System.Drawing.Color.Blue;
			}
			set
			{
				ViewState["Task_GridColumnSeparatorAlternativeBorderColor"] = value;
			}
		}


		/// <summary>
		/// Grid column alternative border style. Default value is BorderStyle.Dashed.
		/// </summary>
		[DescriptionAttribute("Grid column alternative border style. Default value is BorderStyle.Dashed.")]
		public BorderStyle GridColumnSeparatorAlternativeBorderStyle
		{
			get
			{
				if (ViewState["Task_GridColumnSeparatorAlternativeBorderStyle"] != null)
					return ((BorderStyle)ViewState["Task_GridColumnSeparatorAlternativeBorderStyle"]);

				return BorderStyle.Dashed;
			}
			set
			{
				ViewState["Task_GridColumnSeparatorAlternativeBorderStyle"] = value;
			}
		}


		/// <summary>
		/// Header today background color. Default value is "#88AACC".
		/// </summary>
		[DescriptionAttribute("Header today background color. Default value is \"#88AACC\".")]
		public System.Drawing.Color HeaderTodayBackgroundColor
		{
			// Background of today's header cell or day label; it is painted only when the color is
			// not Color.Empty.
			get
			{
				if (ViewState["Task_HeaderTodayBgColor"] != null)
					return ((System.Drawing.Color)ViewState["Task_HeaderTodayBgColor"]);

				return System.Drawing.Color.FromArgb(0x88, 0xAA, 0xCC);
			}
			set
			{
				ViewState["Task_HeaderTodayBgColor"] = value;
			}
		}


		/// <summary>
		/// Today background color. Default value is Color.LightYellow.
		/// </summary>
		[DescriptionAttribute("Today background color. Default value is Color.LightYellow.")]
		public System.Drawing.Color TodayBackgroundColor
		{
			// Fills a full-height div across today's column in the grid and in the hour-scale
			// header.
			get
			{
				if (ViewState["Task_TodayBgColor"] != null)
					return ((System.Drawing.Color)ViewState["Task_TodayBgColor"]);

				return System.Drawing.Color.LightYellow;
			}
			set
			{
				ViewState["Task_TodayBgColor"] = value;
			}
		}


		/// <summary>
		/// Html item template.
		/// </summary>
		[DescriptionAttribute("Html item template.")]
		public string EventTemplate
		{
			get
			{
				// A stored template counts only if it has non-whitespace text. Null, empty or
				// blank values fall back to the embedded resource, so assigning an empty string
				// restores the default.
				if ((ViewState["Task_ItemTemplate"] != null) && (ViewState["Task_ItemTemplate"].ToString().Trim().Length > 0))
				{
					return (ViewState["Task_ItemTemplate"].ToString());
				}
				else
				{
					return (this.itemHtmlTemplates.GetString("GoogleTaskItemTemplate"));
				}
			}
			set
			{
				ViewState["Task_ItemTemplate"] = value;
			}
		}


		/// <summary>
		/// Item mapping.
		/// </summary>
		[DescriptionAttribute("Item mapping.")]
		public string EventMapping
		{
			get
			{
				if ((ViewState["Task_ItemMapping"] != null) && (ViewState["Task_ItemMapping"].ToString().Trim().Length > 0))
				{
					return (ViewState["Task_ItemMapping"].ToString());
				}
				else
				{
					return (this.itemMappings.GetString("GoogleTaskItemMapping"));
				}
			}
			set
			{
				ViewState["Task_ItemMapping"] = value;
			}
		}


		/// <summary>
		/// Html title item template.
		/// </summary>
		[DescriptionAttribute("Html title item template.")]
		public string TitleEventTemplate
		{
			get
			{
				if ((ViewState["Task_TitleItemTemplate"] != null) && (ViewState["Task_TitleItemTemplate"].ToString().Trim().Length > 0))
				{
					return (ViewState["Task_TitleItemTemplate"].ToString());
				}
				else
				{
					return (this.itemHtmlTemplates.GetString("GoogleTaskTitleItemTemplate"));
				}
			}
			set
			{
				ViewState["Task_TitleItemTemplate"] = value;
			}
		}


		/// <summary>
		/// Title item mapping.
		/// </summary>
		[DescriptionAttribute("Title item mapping.")]
		public string TitleEventMapping
		{
			get
			{
				if ((ViewState["Task_TitleItemMapping"] != null) && (ViewState["Task_TitleItemMapping"].ToString().Trim().Length > 0))
				{
					return (ViewState["Task_TitleItemMapping"].ToString());
				}
				else
				{
					return (this.itemMappings.GetString("GoogleTaskTitleItemMapping"));
				}
			}
			set
			{
				ViewState["Task_TitleItemMapping"] = value;
			}
		}

		#endregion public properies


		#region internal properies

		/// <summary>
		/// This is null unless the parent is a PriradorSharepointCalendar. Drill-down links depend
		/// on it.
		/// </summary>
		internal object OwnerCalendar
		{
			// Only the direct Parent is checked; a PriradorSharepointCalendar further up the
			// control tree is not found.
			get { if (Parent != null && Parent is PriradorSharepointCalendar) return Parent; else return null; }
		}

		/// <summary>
		/// When true, the control renders markup only. OnPreRender skips the data source and
		/// ScriptManager checks, Render skips descriptor registration, and the hour header omits
		/// its 1px right padding. Design mode has the same effect.
		/// </summary>
		internal bool ScriptsDisabled { get; set; } = false;

		#endregion internal properies


		#region overrides

		/// <summary>
		/// Starts tracking on the styles that already exist. Styles created later start tracking in
		/// their own getters, so every style modified after this point has its changes recorded for
		/// SaveViewState.
		/// </summary>
		protected override void TrackViewState()
		{
			base.TrackViewState();

			if (m_HeaderStyle != null)
			{
				((IStateManager)m_HeaderStyle).TrackViewState();
			}

			if (m_TitleColumnStyle != null)
			{
				((IStateManager)m_TitleColumnStyle).TrackViewState();
			}

			if (m_GridStyle != null)
			{
				((IStateManager)m_GridStyle).TrackViewState();
			}
		}


		protected override object SaveViewState()
		{
			object baseState = base.SaveViewState();
			object headerStyleState = (m_HeaderStyle != null) ? ((IStateManager)m_HeaderStyle).SaveViewState() : null;
			object titleColumnStyleState = (m_TitleColumnStyle != null) ? ((IStateManager)m_TitleColumnStyle).SaveViewState() : null;
			object gridStyleState = (m_GridStyle != null) ? ((IStateManager)m_GridStyle).SaveViewState() : null;

			// The slot order is base, header style, title column style, grid style, and
			// LoadViewState reads the same order.
			object[] allStates = new object[4];
			allStates[0] = baseState;
			allStates[1] = headerStyleState;
			allStates[2] = titleColumnStyleState;
			allStates[3] = gridStyleState;

			// Any non-null slot keeps the whole array. When all four are null, null is returned
			// and no state is written for the control.
			for (int i = 0; i < 4; i++)
			{
				if (allStates[i] != null)
				{
					return allStates;
				}
			}

			return null;
		}


		protected override void LoadViewState(object savedState)
		{
			// A null state still reaches base.LoadViewState so the base class handles the empty
			// case itself.
			if (savedState == null)
			{
				base.LoadViewState(null);
			}
			else
			{
				object[] myState = (object[])savedState;
				// An array of any length other than 4 is ignored completely, base state included.
				if (myState.Length != 4)
				{
					return;
				}
				if (myState[0] != null)
				{
					base.LoadViewState(myState[0]);
				}
				// Reading each style property creates that style with its defaults first, and the
				// saved values are then applied over those defaults.
				if (myState[1] != null)
				{
					((IStateManager)(this.HeaderStyle)).LoadViewState(myState[1]);
				}
				if (myState[2] != null)
				{
					((IStateManager)(this.TitleColumnStyle)).LoadViewState(myState[2]);
				}
				if (myState[3] != null)
				{
					((IStateManager)(this.GridStyle)).LoadViewState(myState[3]);
				}
			}
		}

		#endregion overrides


		#region private methods

		/// <summary>
		/// Renders calendar header.
		/// </summary>
		/// <param name="output">The output.</param>
		private void RenderHeader(HtmlTextWriter output)
		{
			//render for day view header
			if (ScaleType == TaskScaleType.Day)
			{
				// Each day column takes an equal share of the width in percent: 14 days gives
				// 7.142857, written as 7.14% after rounding to two places.
				float padding = 100.0F / this.DaysCount;

				// Outer table: a spacer cell as wide as the title column, then one cell holding a
				// nested two-row table. The first row holds the week labels and the second row
				// holds one cell per day.
				output.AddAttribute(HtmlTextWriterAttribute.Border, "0");
				output.AddAttribute(HtmlTextWriterAttribute.Cellpadding, "0");
				output.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "0");
				output.AddAttribute(HtmlTextWriterAttribute.Width, "100%");
				output.AddAttribute(HtmlTextWriterAttribute.Class, "titles");
				output.AddStyleAttribute("table-layout", "fixed");

				output.RenderBeginTag(HtmlTextWriterTag.Table);
				output.RenderBeginTag(HtmlTextWriterTag.Tr);

				output.AddStyleAttribute("table-layout", "fixed");
				output.AddAttribute(HtmlTextWriterAttribute.Class, "left_col");
				if (this.TitleColumnStyle != null)
				{
					if (this.TitleColumnStyle.Width != null)
					{
						output.AddStyleAttribute(HtmlTextWriterStyle.Width, this.TitleColumnStyle.Width.ToString());
					}
				}
				output.RenderBeginTag(HtmlTextWriterTag.Td);
				output.Write("&nbsp;");
				output.RenderEndTag();

				TableCell headerContainer = new TableCell();
				if (this.HeaderStyle != null)
				{
					headerContainer.ApplyStyle(this.HeaderStyle);
				}
				// A header height in any unit other than pixels is overridden with 40px on the
				// container cell.
				if (this.HeaderStyle.Height != null)
				{
					if (this.HeaderStyle.Height.Type != UnitType.Pixel)
					{
						headerContainer.Style.Add(HtmlTextWriterStyle.Height, "40px");
					}
				}
				headerContainer.Style.Add(HtmlTextWriterStyle.Width, "auto");
				headerContainer.Style.Add("table-layout", "fixed");
				headerContainer.Attributes.Add("id", this.ClientID + "_HeaderContainer");

				Table headerContainerTable = new Table();
				headerContainerTable.Style.Add(HtmlTextWriterStyle.Width, "100%");
				// The inner table height uses the numeric part of HeaderStyle.Height followed by
				// px.
				headerContainerTable.Style.Add(HtmlTextWriterStyle.Height, HeaderStyle.Height.Value.ToString() + "px");
				headerContainerTable.CellPadding = 0;
				headerContainerTable.CellSpacing = 0;

				TableRow firstRow = new TableRow();
				TableRow secondRow = new TableRow();

				//get current SP site datetime
				DateTime currentDateTime = DateTime.Now;
				// DateTime.Now is server local time. Converting it into SPTimeZone gives the
				// site's current date, used only to highlight today's column.
				if (SPTimeZone != TimeZoneInfo.Local)
				{
					currentDateTime = TimeZoneInfo.ConvertTime(currentDateTime, SPTimeZone);
				}

				DateTime validDate = this.SelectedDate;
				for (int i = 0; i < this.DaysCount; i++)
				{
					TableCell cellDate = new TableCell();
					TableCell cell = new TableCell();

					// On a week-start day the first row gets a label spanning that week: 7
					// columns, or fewer when the view ends first. Example: 14 days starting on a
					// Wednesday with Monday as week start put Mondays at indexes 5 and 12. Index 5
					// spans 7 columns, and index 12 spans (13 - 12) + 1 = 2.
					if ((int)validDate.DayOfWeek == (int)this.WeekStartDay)
					{
						if (validDate.AddDays(6).Date <= this.ViewEndDate.Date)
						{
							cellDate.ColumnSpan = 7;
						}
						else
						{
							TimeSpan ts = this.ViewEndDate.Date - validDate.Date;
							cellDate.ColumnSpan = ts.Days + 1;
						}
						cellDate.Text = validDate.ToString(HeaderWeekFormat, System.Globalization.CultureInfo.CurrentCulture);
						firstRow.Cells.Add(cellDate);
						string headerDate = string.Empty;

						if (this.OwnerCalendar != null && this.OwnerCalendar is PriradorSharepointCalendar && ((PriradorSharepointCalendar)this.OwnerCalendar).DrillDownEnabled)
						{
							// The link posts back to the owner calendar with an argument made of
							// OnSelectedViewChange, the day's short date and the hash code of
							// CalendarViewType.MultiDay in invariant digits. Today's link text
							// takes HeaderTodayDateColor, and other days take the header
							// ForeColor.
							string viewLink = "javascript:" + this.Page.ClientScript.GetPostBackEventReference((PriradorSharepointCalendar)this.OwnerCalendar, "OnSelectedViewChange," + validDate.ToShortDateString() + "," + CalendarViewType.MultiDay.GetHashCode().ToString(CultureInfo.InvariantCulture));
							string title = validDate.ToString(HeaderDayFormat, System.Globalization.CultureInfo.CurrentCulture);
							headerDate = string.Format("<a href=\"{0}\"{2}>{1}</a>", viewLink, title,
								(this.HeaderStyle != null && this.HeaderStyle.ForeColor != null) ? (" style='color:" +
								((validDate.Date == currentDateTime.Date) ? ColorTranslator.ToHtml(this.HeaderTodayDateColor) :
								Utilities.ColorToHex(this.HeaderStyle.ForeColor.ToArgb())) + ";" + "'") : (""));
						}
						else
						{
							headerDate = validDate.ToString(HeaderDayFormat, System.Globalization.CultureInfo.CurrentCulture);
						}

						if ((validDate.Date == currentDateTime.Date) && (this.HeaderTodayBackgroundColor != System.Drawing.Color.Empty))
						{
							cell.Style.Add(HtmlTextWriterStyle.BackgroundColor, ColorTranslator.ToHtml(this.HeaderTodayBackgroundColor));
						}
						cell.Text = headerDate;
						cell.Style.Add(HtmlTextWriterStyle.Width, Math.Round(padding, 2).ToString(CultureInfo.InvariantCulture) + "%");
						secondRow.Cells.Add(cell);
					}
					else
					{
						// Only the first day, when it is not a week start, adds a leading week
						// label covering the days up to the next week start. In the Wednesday
						// example the loop counts 5 steps to Monday, so the label spans 5 columns
						// and shows the view start date; 5 + 7 + 2 = 14 columns in all.
						if (i == 0)
						{
							int daysBeforeStartDay = 0;

							while ((int)ViewStartDate.AddDays(daysBeforeStartDay).DayOfWeek != (int)this.WeekStartDay)
							{
								daysBeforeStartDay++;
							}
														
							cellDate = new TableCell();
							cellDate.ColumnSpan = daysBeforeStartDay;
							cellDate.Text = ViewStartDate.ToString(HeaderWeekFormat, System.Globalization.CultureInfo.CurrentCulture);
							firstRow.Cells.Add(cellDate);
						}

						string headerDate = string.Empty;
						cell = new TableCell();

						// The day cell content is built the same way as on week-start days; only
						// the first-row handling differs.
						if (this.OwnerCalendar != null && this.OwnerCalendar is PriradorSharepointCalendar && ((PriradorSharepointCalendar)this.OwnerCalendar).DrillDownEnabled)
						{
							string viewLink = "javascript:" + this.Page.ClientScript.GetPostBackEventReference((PriradorSharepointCalendar)this.OwnerCalendar, "OnSelectedViewChange," + validDate.ToShortDateString() + "," + CalendarViewType.MultiDay.GetHashCode().ToString(CultureInfo.InvariantCulture));
							string title = validDate.ToString(HeaderDayFormat, System.Globalization.CultureInfo.CurrentCulture);
							headerDate = string.Format("<a href=\"{0}\"{2}>{1}</a>", viewLink, title,
								(this.HeaderStyle != null && this.HeaderStyle.ForeColor != null) ? (" style='color:" +
								((validDate.Date == currentDateTime.Date) ? ColorTranslator.ToHtml(this.HeaderTodayDateColor) :
								Utilities.ColorToHex(this.HeaderStyle.ForeColor.ToArgb())) + ";" + "'") : (""));
						}
						else
						{
							headerDate = validDate.ToString(HeaderDayFormat, System.Globalization.CultureInfo.CurrentCulture);
						}

						if ((validDate.Date == currentDateTime.Date) && (this.HeaderTodayBackgroundColor != System.Drawing.Color.Empty))
						{
							cell.Style.Add(HtmlTextWriterStyle.BackgroundColor, ColorTranslator.ToHtml(this.HeaderTodayBackgroundColor));
						}
						cell.Text = headerDate;

						cell.Style.Add(HtmlTextWriterStyle.Width, Math.Round(padding, 2).ToString(CultureInfo.InvariantCulture) + "%");
						secondRow.Cells.Add(cell);
					}
					validDate = validDate.AddDays(1);
				}

				headerContainerTable.Rows.Add(firstRow);
				headerContainerTable.Rows.Add(secondRow);
				headerContainer.Controls.Add(headerContainerTable);
				// The container cell renders its nested table itself, and the two closing calls
				// then end the outer row and table opened above.
				headerContainer.RenderControl(output);

				output.RenderEndTag();
				output.RenderEndTag();
			}


			//render for hour view header
			if (ScaleType == TaskScaleType.Hour)
			{
				// Day width in percent, as in day scale; padding2 holds the same value and sizes
				// and places the day labels.
				float padding = (100.0F / this.DaysCount);
				// Holds the minutes one column covers, 60 divided by the ColumnsPerHour value, for
				// example 60 for one column per hour. It advances columnTime after each column.
				int columnsPerDay = (60 / (int)this.ColumnsPerHour);
				float padding2 = (100.0F / this.DaysCount);

				output.AddAttribute(HtmlTextWriterAttribute.Border, "0");
				output.AddAttribute(HtmlTextWriterAttribute.Cellpadding, "0");
				output.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "0");
				output.AddAttribute(HtmlTextWriterAttribute.Width, "100%");
				output.AddAttribute(HtmlTextWriterAttribute.Class, "titles");
				output.AddStyleAttribute("table-layout", "fixed");

				output.RenderBeginTag(HtmlTextWriterTag.Table);
				output.RenderBeginTag(HtmlTextWriterTag.Tr);

				output.AddStyleAttribute("table-layout", "fixed");
				if (this.TitleColumnStyle != null)
				{
					if (this.TitleColumnStyle.Width != null)
					{
						output.AddStyleAttribute(HtmlTextWriterStyle.Width, this.TitleColumnStyle.Width.ToString());
					}
				}
				output.AddAttribute("class", "left_col");
				output.RenderBeginTag(HtmlTextWriterTag.Td);
				output.Write("&nbsp;");
				output.RenderEndTag();

				int currHeight = 0;
				TableCell titlesControl = new TableCell();
				if (this.HeaderStyle != null)
				{
					titlesControl.ApplyStyle(this.HeaderStyle);
				}
				if (this.HeaderStyle.Height != null)
				{
					if (this.HeaderStyle.Height.Type != UnitType.Pixel)
					{
						titlesControl.Style.Add(HtmlTextWriterStyle.Height, "40px");
						currHeight = 20;
					}
					else
					{
						// Half the header height goes to the day label band and half to the time
						// label band below it. The default 40px gives 20px bands, and a non-pixel
						// height is forced to 40px with 20px bands.
						currHeight = (int)this.HeaderStyle.Height.Value / 2;
					}
				}
				titlesControl.Style.Add(HtmlTextWriterStyle.Width, "auto");
				titlesControl.Style.Add("table-layout", "fixed");
				titlesControl.Attributes.Add("id", this.ClientID + "_HeaderContainer");
				// The 1px right padding is added only when client scripts run.
				if (!this.DesignMode && !this.ScriptsDisabled)
				{
					titlesControl.Style.Add(HtmlTextWriterStyle.PaddingRight, "1px;");
				}

				//create div that covers whole calendar grid area
				HtmlGenericControl mainarea = new HtmlGenericControl("div");
				// A relative container, so every label, separator and background inside can be
				// placed absolutely in percent of the header width.
				mainarea.Style.Add(HtmlTextWriterStyle.Position, "relative");
				if (this.GridStyle != null && GridStyle.BackColor != System.Drawing.Color.Empty)
				{
					mainarea.Style.Add(HtmlTextWriterStyle.BackgroundColor, ColorTranslator.ToHtml(this.GridStyle.BackColor));
				}
				mainarea.Style.Add(HtmlTextWriterStyle.Width, "100%");
				mainarea.Style.Add(HtmlTextWriterStyle.Height, "100%");
				mainarea.Style.Add(HtmlTextWriterStyle.Left, "0px");
				mainarea.Style.Add(HtmlTextWriterStyle.Top, "0px");
				mainarea.Style.Add(HtmlTextWriterStyle.ZIndex, "0");
				mainarea.Attributes.Add("id", this.ClientID + this.ClientIDSeparator + "header");

				//create div for render selection bar
				HtmlGenericControl verticaltodaybar = new HtmlGenericControl("div");
				// Header selection bar with an id ending in SelectionDiv1. It starts hidden with
				// zero width, and its z-index 1 keeps it below the labels.
				verticaltodaybar.Style.Add(HtmlTextWriterStyle.Height, "20px");
				verticaltodaybar.Style.Add(HtmlTextWriterStyle.Position, "absolute");
				verticaltodaybar.Style.Add(HtmlTextWriterStyle.Left, "0%");
				verticaltodaybar.Style.Add(HtmlTextWriterStyle.Top, "0px");
				verticaltodaybar.Style.Add(HtmlTextWriterStyle.Width, "0%");
				verticaltodaybar.Style.Add(HtmlTextWriterStyle.Display, "none");
				verticaltodaybar.Style.Add(HtmlTextWriterStyle.ZIndex, "1");
				if (this.SelectionColor != System.Drawing.Color.Empty)
				{
					verticaltodaybar.Style.Add(HtmlTextWriterStyle.BackgroundColor, ColorTranslator.ToHtml(this.SelectionColor));
				}
				verticaltodaybar.Attributes.Add("id", this.ClientID + this.ClientIDSeparator + "SelectionDiv1");
				mainarea.Controls.Add(verticaltodaybar);

				DateTime validDate = this.SelectedDate;

				//get current SP site datetime
				DateTime currentDateTime = DateTime.Now;
				if (SPTimeZone != TimeZoneInfo.Local)
				{
					currentDateTime = TimeZoneInfo.ConvertTime(currentDateTime, SPTimeZone);
				}

				// Columns in one day: (17 - 9 + 1) * ColumnsPerHour with the defaults, which is 9
				// for one column per hour. padd3 is one column's width in percent of the whole
				// header: 100 / (14 * 9) ≈ 0.79% for 14 days.
				int columnWidth = ((this.DayEndHour - this.DayStartHour) + 1) * (int)this.ColumnsPerHour;
				float padd3 = (100.0F / (this.DaysCount * ((this.DayEndHour - this.DayStartHour) + 1) * (int)this.ColumnsPerHour));

				//renders calendar in header
				int counter = 0;
				for (int i = 0; i < this.DaysCount; i++)
				{
					// Time of the day's first column. It starts at DayStartHour on that day and
					// moves forward one column at a time.
					DateTime columnTime = validDate.Date.AddHours(this.DayStartHour);

					//render today background
					if ((validDate.Date == currentDateTime.Date) && (this.TodayBackgroundColor != System.Drawing.Color.Empty))
					{
						HtmlGenericControl today = new HtmlGenericControl("div");
						today.Style.Add(HtmlTextWriterStyle.Position, "absolute");
						today.Style.Add(HtmlTextWriterStyle.Height, "100%");
						today.Style.Add(HtmlTextWriterStyle.Top, "0px");
						today.Style.Add(HtmlTextWriterStyle.Width, Math.Round(padding, 2).ToString(CultureInfo.InvariantCulture) + "%");
						today.Style.Add(HtmlTextWriterStyle.Left, Math.Round((padding * i), 2).ToString(CultureInfo.InvariantCulture) + "%");
						today.Style.Add(HtmlTextWriterStyle.BackgroundColor, ColorTranslator.ToHtml(this.TodayBackgroundColor));
						mainarea.Controls.Add(today);
					}

					//render day of week of one of header columns: day header
					HtmlGenericControl headerDataDay = new HtmlGenericControl("div");
					// Day label in the top band, one day wide, kept above the time labels by its
					// high z-index. Separator borders draw its left edge and its bottom line.
					headerDataDay.Style.Add(HtmlTextWriterStyle.Position, "absolute");
					headerDataDay.Style.Add(HtmlTextWriterStyle.Height, currHeight.ToString() + "px");
					headerDataDay.Style.Add(HtmlTextWriterStyle.Top, "0px");
					headerDataDay.Style.Add(HtmlTextWriterStyle.Width, padding2.ToString(CultureInfo.InvariantCulture) + "%");
					headerDataDay.Style.Add(HtmlTextWriterStyle.ZIndex, "10000");
					headerDataDay.Style.Add(HtmlTextWriterStyle.Left, Math.Round((float)(i * padding2), 2).ToString(CultureInfo.InvariantCulture) + "%");
					if ((this.GridColumnSeparatorBorderStyle != System.Web.UI.WebControls.BorderStyle.NotSet) &&
						(this.GridColumnSeparatorBorderWidth > 0) &&
						(this.GridColumnSeparatorBorderColor != System.Drawing.Color.Empty))
					{
						headerDataDay.Style.Add("border-left", this.GridColumnSeparatorBorderStyle.ToString() + " " + this.GridColumnSeparatorBorderWidth.ToString(CultureInfo.InvariantCulture) + "px " + System.Drawing.ColorTranslator.ToHtml(this.GridColumnSeparatorBorderColor));
						headerDataDay.Style.Add("border-bottom", this.GridColumnSeparatorBorderStyle.ToString() + " " + this.GridColumnSeparatorBorderWidth.ToString(CultureInfo.InvariantCulture) + "px " + System.Drawing.ColorTranslator.ToHtml(this.GridColumnSeparatorBorderColor));
					}

					string headerDate = string.Empty;
					if (this.OwnerCalendar != null && this.OwnerCalendar is PriradorSharepointCalendar && ((PriradorSharepointCalendar)this.OwnerCalendar).DrillDownEnabled)
					{
						string viewLink = "javascript:" + this.Page.ClientScript.GetPostBackEventReference((PriradorSharepointCalendar)this.OwnerCalendar, "OnSelectedViewChange," + validDate.ToShortDateString() + "," + CalendarViewType.MultiDay.GetHashCode().ToString(CultureInfo.InvariantCulture));
						string title = validDate.ToString(HeaderDayFormat, System.Globalization.CultureInfo.CurrentCulture);
						headerDate = string.Format("<a href=\"{0}\"{2}>{1}</a>", viewLink, title,
							(this.HeaderStyle != null && this.HeaderStyle.ForeColor != null) ? (" style='color:" +
							((validDate.Date == currentDateTime.Date) ? ColorTranslator.ToHtml(this.HeaderTodayDateColor) :
							Utilities.ColorToHex(this.HeaderStyle.ForeColor.ToArgb())) + ";" + "'") : (""));
					}
					else
					{
						headerDate = validDate.ToString(HeaderDayFormat, System.Globalization.CultureInfo.CurrentCulture);
					}

					if ((validDate.Date == currentDateTime.Date) && (this.HeaderTodayBackgroundColor != System.Drawing.Color.Empty))
					{
						headerDataDay.Style.Add(HtmlTextWriterStyle.BackgroundColor, ColorTranslator.ToHtml(this.HeaderTodayBackgroundColor));
					}

					headerDataDay.InnerHtml = headerDate;
					mainarea.Controls.Add(headerDataDay);

					// Thins the time labels. counter counts columns across all days, a label is
					// written only when counter is 1, and counter resets after passing j. With
					// more than 30 columns in all, j is 2, so counts run 1, 2, 3 and then reset,
					// labelling every third column. Otherwise j is 1 and every second column is
					// labelled. 14 days of 9 columns give 126, which is above 30, so every third
					// column.
					int j = ((this.DaysCount * columnWidth) > 30) ? 2 :
						((this.DaysCount * columnWidth) > 60) ? 4 : 1;

					//render header column time lables
					for (int k = 0; k < columnWidth; k++)
					{
						counter += 1;

						// A day's first column gets the main separator and the others get the
						// alternative style, giving solid day boundaries and dashed hour lines
						// with the defaults.
						if (k == 0)
						{
							HtmlGenericControl headerDataTime = new HtmlGenericControl("div");
							headerDataTime.Style.Add(HtmlTextWriterStyle.Position, "absolute");
							headerDataTime.Style.Add(HtmlTextWriterStyle.Height, currHeight.ToString() + "px");
							headerDataTime.Style.Add(HtmlTextWriterStyle.Top, currHeight.ToString() + "px");
							headerDataTime.Style.Add(HtmlTextWriterStyle.Width, "1px");
							// Left is the day's offset plus k column widths. For day 1, column 3
							// with 14 days of 9 columns: 7.142857 + 3 * 0.793651 ≈ 9.52%.
							headerDataTime.Style.Add(HtmlTextWriterStyle.Left, Math.Round((float)((i * padding) + (k * padd3)), 2).ToString(CultureInfo.InvariantCulture) + "%");

							if ((this.GridColumnSeparatorBorderStyle != System.Web.UI.WebControls.BorderStyle.NotSet) &&
								(this.GridColumnSeparatorBorderWidth > 0) &&
								(this.GridColumnSeparatorBorderColor != System.Drawing.Color.Empty))
							{
								headerDataTime.Style.Add("border-left", this.GridColumnSeparatorBorderStyle.ToString() + " " + this.GridColumnSeparatorBorderWidth.ToString(CultureInfo.InvariantCulture) + "px " + System.Drawing.ColorTranslator.ToHtml(this.GridColumnSeparatorBorderColor));
							}

							//add z-index style for correct displaing time lables
							headerDataTime.Style.Add(HtmlTextWriterStyle.ZIndex, (this.DaysCount * columnWidth) - (i * columnWidth) - k + "");
							// The z-index set just above falls from the total column count down to
							// 1 from left to right, for example 126 for the first of 126 columns.
							// A label's text overflowing its 1px div therefore lies above the
							// later columns' divs. Only columns where counter is 1 get text.
							if (counter == 1)
							{
								headerDataTime.InnerText = columnTime.ToString(HeaderTimeFormat, System.Globalization.CultureInfo.InvariantCulture);
							}
							mainarea.Controls.Add(headerDataTime);
						}
						else
						{
							HtmlGenericControl headerDataTime = new HtmlGenericControl("div");
							headerDataTime.Style.Add(HtmlTextWriterStyle.Position, "absolute");
							headerDataTime.Style.Add(HtmlTextWriterStyle.Height, currHeight.ToString() + "px");
							headerDataTime.Style.Add(HtmlTextWriterStyle.Top, currHeight.ToString() + "px");
							headerDataTime.Style.Add(HtmlTextWriterStyle.Width, "1px");
							headerDataTime.Style.Add(HtmlTextWriterStyle.Left, Math.Round((float)((i * padding) + (k * padd3)), 2).ToString(CultureInfo.InvariantCulture) + "%");

							if ((this.GridColumnSeparatorAlternativeBorderStyle != System.Web.UI.WebControls.BorderStyle.NotSet) &&
								(this.GridColumnSeparatorBorderWidth > 0) &&
								(this.GridColumnSeparatorAlternativeBorderColor != System.Drawing.Color.Empty))
							{
								headerDataTime.Style.Add("border-left", this.GridColumnSeparatorAlternativeBorderStyle.ToString() + " " + this.GridColumnSeparatorBorderWidth.ToString(CultureInfo.InvariantCulture) + "px " + System.Drawing.ColorTranslator.ToHtml(this.GridColumnSeparatorAlternativeBorderColor));
							}

							//add z-index style for correct displaing time lables
							headerDataTime.Style.Add(HtmlTextWriterStyle.ZIndex, (this.DaysCount * columnWidth) - (i * columnWidth) - k + "");
							if (counter == 1)
							{
								headerDataTime.InnerText = columnTime.ToString(HeaderTimeFormat, System.Globalization.CultureInfo.InvariantCulture);
							}
							mainarea.Controls.Add(headerDataTime);
						}

						// Advances by the minutes per column, for example 60, so the next label
						// shows the next slot's time.
						columnTime = columnTime.AddMinutes(columnsPerDay);

						if (counter > j)
						{
							counter = 0;
						}
					}
					validDate = validDate.AddDays(1);
				}

				//create div that holds the header events
				verticaltodaybar = new HtmlGenericControl("div");
				// Top layer (z-index 3) spanning the header, with an id ending in EventOwner1 and
				// the main separator as its bottom border; the grid has its own EventOwner layer.
				verticaltodaybar.Style.Add(HtmlTextWriterStyle.Height, "100%");
				verticaltodaybar.Style.Add(HtmlTextWriterStyle.Position, "absolute");
				verticaltodaybar.Style.Add(HtmlTextWriterStyle.Left, "0px");
				verticaltodaybar.Style.Add(HtmlTextWriterStyle.Top, "0px");
				verticaltodaybar.Style.Add(HtmlTextWriterStyle.Width, "100%");
				verticaltodaybar.Style.Add(HtmlTextWriterStyle.ZIndex, "3");
				verticaltodaybar.Style.Add("border-bottom", this.GridColumnSeparatorBorderStyle.ToString() + " " + this.GridColumnSeparatorBorderWidth.ToString(CultureInfo.InvariantCulture) + "px " + System.Drawing.ColorTranslator.ToHtml(this.GridColumnSeparatorBorderColor));
				verticaltodaybar.Attributes.Add("id", this.ClientID + this.ClientIDSeparator + "EventOwner1");
				mainarea.Controls.Add(verticaltodaybar);

				titlesControl.Controls.Add(mainarea);
				titlesControl.RenderControl(output);

				output.RenderEndTag();
				output.RenderEndTag();
			}
		}


		/// <summary>
		/// Renders calendar grid.
		/// </summary>
		/// <param name="output">The output.</param>
		private void RenderGridWithItemContainer(HtmlTextWriter output)
		{
			// Day width in percent, used for the today backgrounds and the column lines.
			float padding = 100.0F / this.DaysCount;

			// Scroller box height: a positive GridStyle height fixes it and adds a vertical
			// scrollbar. A zero or empty height shows a single item row (EventHeight +
			// EventsPadding, 22px by default) with overflow hidden.
			if ((this.GridStyle != null) && (this.GridStyle.Height != Unit.Empty))
			{
				if (this.GridStyle.Height.Value > 0.0)
				{
					output.AddStyleAttribute(HtmlTextWriterStyle.Height, this.GridStyle.Height.ToString(System.Globalization.CultureInfo.InvariantCulture));
					output.AddStyleAttribute(HtmlTextWriterStyle.OverflowY, "scroll");
				}
				else
				{
					output.AddStyleAttribute(HtmlTextWriterStyle.OverflowY, "hidden");
					output.AddStyleAttribute(HtmlTextWriterStyle.Height, (this.EventHeight + this.EventsPadding).ToString(CultureInfo.InvariantCulture) + "px");
				}
			}
			else
			{
				output.AddStyleAttribute(HtmlTextWriterStyle.OverflowY, "hidden");
				output.AddStyleAttribute(HtmlTextWriterStyle.Height, (this.EventHeight + this.EventsPadding).ToString(CultureInfo.InvariantCulture) + "px");
			}

			output.AddStyleAttribute(HtmlTextWriterStyle.OverflowX, "hidden");

			output.AddStyleAttribute(HtmlTextWriterStyle.Position, "relative");
			output.AddStyleAttribute(HtmlTextWriterStyle.MarginTop, "1px");
			// The Scroller id is passed to both the task grid and the view as ScrollContainerId.
			output.AddAttribute(HtmlTextWriterAttribute.Id, this.ClientID + this.ClientIDSeparator + "Scroller");
			output.RenderBeginTag(HtmlTextWriterTag.Div);

			output.AddAttribute(HtmlTextWriterAttribute.Border, "0");
			output.AddAttribute(HtmlTextWriterAttribute.Cellpadding, "0");
			output.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "0");
			output.AddAttribute(HtmlTextWriterAttribute.Width, "100%");
			output.AddStyleAttribute("table-layout", "fixed");
			output.AddStyleAttribute("height", "100%");
			output.RenderBeginTag(HtmlTextWriterTag.Table);
			output.RenderBeginTag(HtmlTextWriterTag.Tr);

			TableCell titlesGridColumnContainer = new TableCell();
			if (this.TitleColumnStyle != null)
			{
				titlesGridColumnContainer.ApplyStyle(this.TitleColumnStyle);
			}
			titlesGridColumnContainer.Style.Add("table-layout", "fixed");
			titlesGridColumnContainer.CssClass = "lefttitle_col";
			titlesGridColumnContainer.Style.Add(HtmlTextWriterStyle.Position, "relative");
			titlesGridColumnContainer.Style.Add(HtmlTextWriterStyle.VerticalAlign, "top");
			// With a zero grid height the title column is also one item row tall, matching the
			// scroller.
			if (this.GridStyle.Height.Value == 0)
			{
				titlesGridColumnContainer.Style.Add(HtmlTextWriterStyle.Height, (this.EventsPadding + this.EventHeight).ToString(CultureInfo.InvariantCulture) + "px");
			}

			HtmlGenericControl titlesGridColumn = new HtmlGenericControl("div");
			titlesGridColumn.Style.Add(HtmlTextWriterStyle.Position, "relative");
			titlesGridColumn.Style.Add(HtmlTextWriterStyle.Width, "100%");
			titlesGridColumn.Style.Add(HtmlTextWriterStyle.Height, "100%");
			// This id reaches the client view as TitleContainerId.
			titlesGridColumn.Attributes.Add("id", this.ClientID + "_TitleContainer");
			titlesGridColumnContainer.Controls.Add(titlesGridColumn);
			titlesGridColumnContainer.RenderControl(output);

			TableCell headerContainer = new TableCell();
			if (this.GridStyle != null)
			{
				headerContainer.ApplyStyle(this.GridStyle);
			}

			if (this.GridStyle.Height.Value == 0)
			{
				headerContainer.Style.Add(HtmlTextWriterStyle.Height, (this.EventsPadding + this.EventHeight).ToString(CultureInfo.InvariantCulture) + "px");
			}

			headerContainer.Style.Add(HtmlTextWriterStyle.Position, "relative");
			headerContainer.Style.Add("table-layout", "fixed");
			headerContainer.Style.Add(HtmlTextWriterStyle.Width, "auto");
			headerContainer.Style.Add(HtmlTextWriterStyle.VerticalAlign, "top");

			HtmlGenericControl mainarea = new HtmlGenericControl("div");
			mainarea.Style.Add(HtmlTextWriterStyle.Position, "relative");
			if ((this.GridStyle != null) && (this.GridStyle.BackColor != System.Drawing.Color.Empty))
			{
				mainarea.Style.Add(HtmlTextWriterStyle.BackgroundColor, ColorTranslator.ToHtml(this.GridStyle.BackColor));
			}
			mainarea.Style.Add(HtmlTextWriterStyle.Width, "100%");
			mainarea.Style.Add(HtmlTextWriterStyle.Height, "100%");
			mainarea.Style.Add(HtmlTextWriterStyle.Left, "0px");
			mainarea.Style.Add(HtmlTextWriterStyle.Top, "0px");
			mainarea.Style.Add(HtmlTextWriterStyle.ZIndex, "0");
			// The Grid id is the task grid's ContainerId; the lines and overlays below are
			// positioned in percent inside it.
			mainarea.Attributes.Add("id", this.ClientID + this.ClientIDSeparator + "Grid");

			HtmlGenericControl verticaltodaybar = new HtmlGenericControl("div");

			// The selection bar starts hidden and zero-wide, and its id ending in SelectionDiv
			// becomes the view's SelectionDivId. Z-index 1 keeps it under the column lines (2) and
			// the item layer (3).
			verticaltodaybar.Style.Add(HtmlTextWriterStyle.Height, "20px");
			verticaltodaybar.Style.Add(HtmlTextWriterStyle.Position, "absolute");
			verticaltodaybar.Style.Add(HtmlTextWriterStyle.Left, "0%");
			verticaltodaybar.Style.Add(HtmlTextWriterStyle.Top, "0px");
			verticaltodaybar.Style.Add(HtmlTextWriterStyle.Width, "0%");
			verticaltodaybar.Style.Add(HtmlTextWriterStyle.Display, "none");
			verticaltodaybar.Style.Add(HtmlTextWriterStyle.ZIndex, "1");
			if (this.SelectionColor != System.Drawing.Color.Empty)
			{
				verticaltodaybar.Style.Add(HtmlTextWriterStyle.BackgroundColor, ColorTranslator.ToHtml(this.SelectionColor));
			}

			verticaltodaybar.Attributes.Add("id", this.ClientID + this.ClientIDSeparator + "SelectionDiv");
			mainarea.Controls.Add(verticaltodaybar);

			DateTime validDate = this.SelectedDate;

			//get current SP site datetime
			DateTime currentDateTime = DateTime.Now;
			// Same site-today calculation as in the header, so the grid highlight and the header
			// highlight pick the same day.
			if (SPTimeZone != TimeZoneInfo.Local)
			{
				currentDateTime = TimeZoneInfo.ConvertTime(currentDateTime, SPTimeZone);
			}

			// One column's width in percent of the grid, used only by the hour-scale lines below.
			float padd3 = (100.0F / (this.DaysCount * ((this.DayEndHour - this.DayStartHour) + 1) * (int)this.ColumnsPerHour));
			for (int i = 0; i < this.DaysCount; i++)
			{
				if ((validDate.Date == currentDateTime.Date) && (this.TodayBackgroundColor != System.Drawing.Color.Empty))
				{
					HtmlGenericControl today = new HtmlGenericControl("div");
					today.Style.Add(HtmlTextWriterStyle.Position, "absolute");
					today.Style.Add(HtmlTextWriterStyle.Height, "100%");
					today.Style.Add(HtmlTextWriterStyle.Top, "0px");
					today.Style.Add(HtmlTextWriterStyle.Width, Math.Round(padding, 2).ToString(CultureInfo.InvariantCulture) + "%");
					today.Style.Add(HtmlTextWriterStyle.Left, Math.Round((padding * i), 2).ToString(CultureInfo.InvariantCulture) + "%");
					today.Style.Add(HtmlTextWriterStyle.BackgroundColor, ColorTranslator.ToHtml(this.TodayBackgroundColor));
					mainarea.Controls.Add(today);
				}

				// Day scale draws one 1px line at the left of each day: the main separator on
				// week-start days and the alternative one otherwise.
				if (this.ScaleType == TaskScaleType.Day)
				{
					if ((int)validDate.DayOfWeek == (int)this.WeekStartDay)
					{
						HtmlGenericControl column = new HtmlGenericControl("div");
						column.Style.Add(HtmlTextWriterStyle.Position, "absolute");
						column.Style.Add(HtmlTextWriterStyle.Height, "100%");
						column.Style.Add(HtmlTextWriterStyle.Top, "0px");
						column.Style.Add(HtmlTextWriterStyle.Width, "1px");
						column.Style.Add(HtmlTextWriterStyle.Left, Math.Round((padding * i), 2).ToString(CultureInfo.InvariantCulture) + "%");
						if ((this.GridColumnSeparatorBorderStyle != System.Web.UI.WebControls.BorderStyle.NotSet) &&
							(this.GridColumnSeparatorBorderWidth > 0) &&
							(this.GridColumnSeparatorBorderColor != System.Drawing.Color.Empty))
						{
							column.Style.Add("border-left", this.GridColumnSeparatorBorderStyle.ToString() + " " + this.GridColumnSeparatorBorderWidth.ToString(CultureInfo.InvariantCulture) + "px " + System.Drawing.ColorTranslator.ToHtml(this.GridColumnSeparatorBorderColor));
						}
						column.Style.Add(HtmlTextWriterStyle.ZIndex, "2");
						mainarea.Controls.Add(column);
					}
					else
					{
						HtmlGenericControl column = new HtmlGenericControl("div");
						column.Style.Add(HtmlTextWriterStyle.Position, "absolute");
						column.Style.Add(HtmlTextWriterStyle.Height, "100%");
						column.Style.Add(HtmlTextWriterStyle.Top, "0px");
						column.Style.Add(HtmlTextWriterStyle.Width, "1px");
						column.Style.Add(HtmlTextWriterStyle.Left, Math.Round((padding * i), 2).ToString(CultureInfo.InvariantCulture) + "%");
						if ((this.GridColumnSeparatorAlternativeBorderStyle != System.Web.UI.WebControls.BorderStyle.NotSet) &&
							(this.GridColumnSeparatorBorderWidth > 0) &&
							(this.GridColumnSeparatorAlternativeBorderColor != System.Drawing.Color.Empty))
						{
							column.Style.Add("border-left", this.GridColumnSeparatorAlternativeBorderStyle.ToString() + " " + this.GridColumnSeparatorBorderWidth.ToString(CultureInfo.InvariantCulture) + "px " + System.Drawing.ColorTranslator.ToHtml(this.GridColumnSeparatorAlternativeBorderColor));
						}
						column.Style.Add(HtmlTextWriterStyle.ZIndex, "2");
						mainarea.Controls.Add(column);
					}
				}

				if (this.ScaleType == TaskScaleType.Hour)
				{
					// Hour scale draws one line per column, columns-per-day lines for each day.
					// The first line of each day uses the main separator, and its left is the day
					// offset plus j column widths, as in the header.
					int columnWidth = ((this.DayEndHour - this.DayStartHour) + 1) * (int)this.ColumnsPerHour;
					for (int j = 0; j < columnWidth; j++)
					{
						if (j == 0)
						{
							HtmlGenericControl column = new HtmlGenericControl("div");
							column.Style.Add(HtmlTextWriterStyle.Position, "absolute");
							column.Style.Add(HtmlTextWriterStyle.Height, "100%");
							column.Style.Add(HtmlTextWriterStyle.Top, "0px");
							column.Style.Add(HtmlTextWriterStyle.Width, "1px");

							column.Style.Add(HtmlTextWriterStyle.Left, Math.Round((float)((padding * i) + (j * padd3)), 2).ToString(CultureInfo.InvariantCulture) + "%");
							if ((this.GridColumnSeparatorBorderStyle != System.Web.UI.WebControls.BorderStyle.NotSet) &&
								(this.GridColumnSeparatorBorderWidth > 0) &&
								(this.GridColumnSeparatorBorderColor != System.Drawing.Color.Empty))
							{
								column.Style.Add("border-left", this.GridColumnSeparatorBorderStyle.ToString() + " " +
										this.GridColumnSeparatorBorderWidth.ToString(CultureInfo.InvariantCulture) + "px " + System.Drawing.ColorTranslator.ToHtml(this.GridColumnSeparatorBorderColor));
							}
							column.Style.Add(HtmlTextWriterStyle.ZIndex, "2");
							mainarea.Controls.Add(column);
						}
						else
						{
							HtmlGenericControl column = new HtmlGenericControl("div");
							column.Style.Add(HtmlTextWriterStyle.Position, "absolute");
							column.Style.Add(HtmlTextWriterStyle.Height, "100%");
							column.Style.Add(HtmlTextWriterStyle.Top, "0px");
							column.Style.Add(HtmlTextWriterStyle.Width, "1px");

							column.Style.Add(HtmlTextWriterStyle.Left, Math.Round((float)((padding * i) + (j * padd3)), 2).ToString(CultureInfo.InvariantCulture) + "%");
							if ((this.GridColumnSeparatorAlternativeBorderStyle != System.Web.UI.WebControls.BorderStyle.NotSet) &&
								(this.GridColumnSeparatorBorderWidth > 0) &&
								(this.GridColumnSeparatorAlternativeBorderColor != System.Drawing.Color.Empty))
							{
								column.Style.Add("border-left", this.GridColumnSeparatorAlternativeBorderStyle.ToString() + " " +
										this.GridColumnSeparatorBorderWidth.ToString(CultureInfo.InvariantCulture) + "px " + System.Drawing.ColorTranslator.ToHtml(this.GridColumnSeparatorAlternativeBorderColor));
							}
							column.Style.Add(HtmlTextWriterStyle.ZIndex, "2");
							mainarea.Controls.Add(column);
						}
					}
				}

				validDate = validDate.AddDays(1);
			}

			// Item layer over the whole grid with z-index 3, above the lines and the selection
			// bar. Its id ending in EventOwner is the view's EventOwnerId.
			verticaltodaybar = new HtmlGenericControl("div");
			verticaltodaybar.Style.Add(HtmlTextWriterStyle.Height, "100%");
			verticaltodaybar.Style.Add(HtmlTextWriterStyle.Position, "absolute");
			verticaltodaybar.Style.Add(HtmlTextWriterStyle.Left, "0px");
			verticaltodaybar.Style.Add(HtmlTextWriterStyle.Top, "0px");
			verticaltodaybar.Style.Add(HtmlTextWriterStyle.Width, "100%");
			verticaltodaybar.Style.Add(HtmlTextWriterStyle.ZIndex, "3");
			verticaltodaybar.Attributes.Add("id", this.ClientID + this.ClientIDSeparator + "EventOwner");
			mainarea.Controls.Add(verticaltodaybar);

			headerContainer.Controls.Add(mainarea);
			headerContainer.RenderControl(output);
			// Closes the outer row, the table and the Scroller div, in that order.
			output.RenderEndTag();
			output.RenderEndTag();
			output.RenderEndTag();
		}


		/// <summary>
		/// Renders calendar's items.
		/// </summary>
		/// <param name="output">The output.</param>
		private void RenderContent(HtmlTextWriter output)
		{
			// The header is skipped when ShowHeader is false; the client view then receives an
			// empty HeaderContainerId.
			if (ShowHeader == true)
			{
				RenderHeader(output);
			}
			RenderGridWithItemContainer(output);
		}

		#endregion private methods


		#region overriden methods

		/// <summary>
		/// Used by ASP.NET to render the control to the specified HTML writer object.
		/// </summary>
		/// <param name="writer"></param>
		protected override void RenderContents(HtmlTextWriter writer)
		{
			RenderContent(writer);
		}


		protected override void OnPreRender(EventArgs e)
		{
			if (!this.DesignMode && !this.ScriptsDisabled)
			{
				//DataSource
				if ((this.DataSource == null) || ((this.DataSource != null) && (this.DataSource.EventsWebServicePath.Trim().Length == 0 || this.DataSource.EventsWebServiceFullName.Trim().Length == 0)))
				{
					// A missing data source, or one with a blank service path or full name, stops
					// the page with InvalidCalendarDataSourceException.
					throw new InvalidCalendarDataSourceException(this.exceptionMessages.GetString("DataSource_Task"));
				}

				//Check ScriptManager
				sm = ScriptManager.GetCurrent(this.Page);

				//ScriptManager Check
				if (sm != null)
				{
					// Registering here is required before Render calls RegisterScriptDescriptors.
					// The service reference makes the ScriptManager include a client proxy for the
					// events web service.
					sm.RegisterScriptControl(this);
					sm.Services.Add(new ServiceReference(this.DataSource.EventsWebServicePath));
				}
				else
				{
					// Without a ScriptManager on the page the client components cannot be emitted,
					// so the control throws instead of rendering half-working markup.
					throw new MissingScriptManagerException(this.exceptionMessages.GetString("MissingScriptManager"));
				}
			}

			base.OnPreRender(e);
		}


		protected override void Render(HtmlTextWriter writer)
		{
			if (!this.DesignMode && !this.ScriptsDisabled)
			{
				// Uses the ScriptManager stored in OnPreRender. The same two flags guard both
				// methods, so in script mode OnPreRender must have run first.
				sm.RegisterScriptDescriptors(this);
			}

			base.Render(writer);
		}


		public IEnumerable<ScriptDescriptor> GetScriptDescriptors()
		{
			// The first of three component descriptors tied together by ids: the grid and the view
			// each reference this events manager, and the view also references the grid.
			ScriptComponentDescriptor sc = new ScriptComponentDescriptor("PriradorCalendar.EventsManager");
			sc.ID = this.ClientID + "_EventsManager";

			sc.AddProperty("ClientId", this.ClientID + "_EventsManager");
			// Starts with an empty item list, sent as the string [].
			sc.AddProperty("Events", "[]");

			if (this.DataSource != null)
			{
				// The service full name is added only when a data source exists; in script mode
				// OnPreRender has already required one.
				sc.AddProperty("EventsWSFullName", this.DataSource.EventsWebServiceFullName);
			}

			DateTime validViewStartDate = this.ViewStartDate;
			DateTime validViewEndDate = this.ViewEndDate;

			// Dates go out as unpadded invariant numbers separated by dots, in the order year,
			// month, day, hour, minute, second, so a time of 09:05:00 ends in .9.5.0.
			sc.AddProperty("ViewStartDate", validViewStartDate.ToString("yyyy.M.d.H.m.s", System.Globalization.CultureInfo.InvariantCulture));
			sc.AddProperty("ViewEndDate", validViewEndDate.ToString("yyyy.M.d.H.m.s", System.Globalization.CultureInfo.InvariantCulture));

			sc.AddProperty("RefreshTimeout", this.ClientRefreshTimeout);
			// ReadOnly is sent under the key OR, both here and to the view.
			sc.AddProperty("OR", this.ReadOnly);
			sc.AddProperty("CalendarExtension", this.CalendarExtension);

			sc.AddProperty("IsDefaultCreateHandler", this.UseDefaultCreateHandler);
			sc.AddProperty("IsDefaultUpdateHandler", this.UseDefaultUpdateHandler);
			sc.AddProperty("IsDefaultDeleteHandler", this.UseDefaultDeleteHandler);

			sc.AddProperty("EventsStartLoadingHandler", this.EventsStartLoadingHandler);
			sc.AddProperty("EventsLoadedHandler", this.EventsLoadedHandler);
			sc.AddProperty("EventsLoadFailedHandler", this.EventsLoadFailedHandler);
			sc.AddProperty("UseAdjustedEndDate", this.UseAdjustedEndDate);

			//Task grid
			ScriptComponentDescriptor sg = new ScriptComponentDescriptor("PriradorCalendar.CalendarTaskGrid");
			sg.ID = this.ClientID + "_TaskGrid";

			sg.AddProperty("ContainerId", this.ClientID + "_Grid");
			sg.AddProperty("ScrollContainerId", this.ClientID + "_Scroller");
			sg.AddProperty("EventHeight", this.EventHeight);
			sg.AddProperty("EventPadding", this.EventsPadding);

			int columnsCount = this.DaysCount;
			if (this.ScaleType == TaskScaleType.Hour)
			{
				// Hour scale multiplies days by columns per day, 14 * 9 * 1 = 126 with the
				// defaults, matching the lines drawn in the grid. Day scale sends DaysCount.
				columnsCount = columnsCount * ((this.DayEndHour - this.DayStartHour) + 1) * (int)this.ColumnsPerHour;
			}
			sg.AddProperty("ColsCount", columnsCount);
			sg.AddProperty("ScaleType", this.ScaleType.ToString());
			sg.AddProperty("DayStartHour", this.DayStartHour);
			sg.AddProperty("DayEndHour", this.DayEndHour);
			sg.AddProperty("ColumnsPerDay", ((this.DayEndHour - this.DayStartHour) + 1) * (int)this.ColumnsPerHour);
			sg.AddProperty("VSepBorderWidth", this.GridColumnSeparatorBorderWidth);
			sg.AddProperty("GridStartDate", ViewStartDate.ToString("yyyy.M.d.H.m.s", System.Globalization.CultureInfo.InvariantCulture));
			sg.AddProperty("GridEndDate", ViewEndDate.ToString("yyyy.M.d.H.m.s", System.Globalization.CultureInfo.InvariantCulture));

			//ComponentProperty
			sg.AddComponentProperty("EventsManager", sc.ID);

			//Task
			ScriptComponentDescriptor sd = new ScriptComponentDescriptor("PriradorCalendar.TaskView");
			// The view id matches ClientViewId, and the view references both components above by
			// their ids.
			sd.ID = this.ClientID + "_CalendarView";

			sd.AddComponentProperty("EventsManager", sc.ID);
			sd.AddComponentProperty("TaskGrid", sg.ID);
			sd.AddProperty("EventOwnerId", this.ClientID + "_EventOwner");
			sd.AddProperty("ScrollContainerId", this.ClientID + "_Scroller");
			sd.AddProperty("SelectionDivId", this.ClientID + "_SelectionDiv");
			sd.AddProperty("TitleContainerId", this.ClientID + "_TitleContainer");

			sd.AddProperty("EventTemplate", this.EventTemplate);
			sd.AddProperty("EventMapping", this.EventMapping);
			sd.AddProperty("TitleEventTemplate", this.TitleEventTemplate);
			sd.AddProperty("TitleEventMapping", this.TitleEventMapping);
			sd.AddProperty("OR", this.ReadOnly);
			sd.AddProperty("MaxHeight", this.MaxGridHeight);

			// An empty string tells the view there is no header container when ShowHeader is
			// false.
			sd.AddProperty("HeaderContainerId", (this.ShowHeader == true) ? this.ClientID + "_HeaderContainer" : "");
			// True only for a positive grid height, the case where the scroller box has a fixed
			// height.
			sd.AddProperty("StrictGridHeight", ((this.GridStyle != null) && (this.GridStyle.Height.Value > 0)) ? true : false);

			// Row border settings are sent only as a complete set, which applies when the width is
			// positive, the style is set and the color is not Empty.
			if ((this.GridRowBorderWidth > 0) &&
				(this.GridRowBorderStyle != System.Web.UI.WebControls.BorderStyle.NotSet) &&
				(this.GridRowBorderColor != System.Drawing.Color.Empty))
			{
				sd.AddProperty("GridRowBorderWidth", this.GridRowBorderWidth);
				sd.AddProperty("GridRowBorderStyle", this.GridRowBorderStyle.ToString());
				sd.AddProperty("GridRowBorderColor", System.Drawing.ColorTranslator.ToHtml(this.GridRowBorderColor));
			}

			sd.AddProperty("ClientID", this.ClientID);

			// Descriptors are returned in the order events manager, grid, view.
			return new ScriptDescriptor[] { sc, sg, sd };
		}


		public IEnumerable<ScriptReference> GetScriptReferences()
		{
			// Both scripts are embedded resources of this assembly, named by their full resource
			// paths; the events manager script is listed first.
			ScriptReference reference1 = new ScriptReference(
				"Prirador.SharePoint.PriradorCalendar.Resources.Scripts.PriradorCalendar_EventsManager.js",
				this.ScriptsAssemblyName);

			ScriptReference reference2 = new ScriptReference(
				"Prirador.SharePoint.PriradorCalendar.Resources.Scripts.PriradorCalendar_Task.js",
				this.ScriptsAssemblyName);

			return new ScriptReference[] { reference1, reference2 };
		}

		#endregion
	}
}
