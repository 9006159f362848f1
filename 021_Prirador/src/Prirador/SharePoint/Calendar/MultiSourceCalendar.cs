/*
 * Renders an ASP.NET web control that draws one day as a time grid with one column per event
 * source, and wires it to client-side script components. Almost every setting lives in ViewState
 * under a string key with a fallback default. The four nested styles are created lazily and their
 * state is saved and loaded alongside the base ViewState. OnPreRender validates the time scale and
 * data source, then registers the control and web service with the page's ScriptManager, which
 * Render later reuses. RenderContents draws the header, the optional event bar and the main panel,
 * one after another. GetScriptDescriptors builds the client components, which find their rendered
 * elements through IDs formed from ClientID plus fixed suffixes.
 */
using System;
using System.Globalization;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Collections.Generic;
using System.Drawing;
using System.Resources;
using System.Reflection;
using System.Web.UI.HtmlControls;
using System.ComponentModel;

namespace Prirador.SharePoint.Calendar
{
	/// <summary>
	/// Calendar control showing one day with a column per event source.
	/// </summary>
	[ToolboxData("<{0}:MultiSourceCalendar id=\"CalendarCtrlMultiSource\" runat=\"server\" >\r\n                  </{0}:MultiSourceCalendar>")]
	public class MultiSourceCalendar : WebControl, INamingContainer, IScriptControl
	{
		/// <summary>
		/// Height of grid row.
		/// </summary>
		[Description("The height of grid row.")]
		public int GridRowHeight
		{
			get
			{
				// A missing key yields 20 pixels. The setter also turns zero or negative input
				// into 20, so setting -5 stores 20.
				return (ViewState["MultiDay_RowHeight"] != null) ? (int)ViewState["MultiDay_RowHeight"] : 20;
			}
			set
			{
				if (value <= 0)
					ViewState["MultiDay_RowHeight"] = 20;
				else ViewState["MultiDay_RowHeight"] = value;
			}
		}

		/// <summary>
		/// Number of rows in one hour.
		/// </summary>
		[Description("Number of grid rows per hour. Default value is 2.")]
		public RowsNumberPerHour RowsPerHour
		{
			// The enum's integer value is the number of grid rows per hour. RenderMainPanel and
			// GetScriptDescriptors divide 60 by it to get the minutes each row covers.
			get { return (ViewState["MultiDay_RowsPerHour"] != null) ? (RowsNumberPerHour)ViewState["MultiDay_RowsPerHour"] : RowsNumberPerHour.Two; }
			set { ViewState["MultiDay_RowsPerHour"] = value; }
		}

		/// <summary>
		/// Number of time labels in one hour.
		/// </summary>
		[Description("Number of time labels per hour. Default value is 1.")]
		public TimeLabelsPerHour TimeLabelsPerHour
		{
			// Its integer value must divide the rows-per-hour value evenly; OnPreRender throws
			// otherwise.
			get { return (ViewState["MultiDay_TimeLabelsPerHour"] != null) ? (TimeLabelsPerHour)ViewState["MultiDay_TimeLabelsPerHour"] : TimeLabelsPerHour.One; }
			set { ViewState["MultiDay_TimeLabelsPerHour"] = value; }
		}

		/// <summary>
		/// Hour when work day starts.
		/// </summary>
		[Description("Work day start hour. Default value is 9.")]
		public int DayStartHour
		{
			get { return (ViewState["MultiDay_DayStartHour"] != null) ? (int)ViewState["MultiDay_DayStartHour"] : 9; }
			set
			{
				// Clamps the start hour into 0..22, so -3 is stored as 0 and 23 as 22.
				if (value < 0)
					ViewState["MultiDay_DayStartHour"] = 0;
				else if (value > 22)
					ViewState["MultiDay_DayStartHour"] = 22;
				else ViewState["MultiDay_DayStartHour"] = value;
			}
		}

		/// <summary>
		/// Hour when work day ends.
		/// </summary>
		[Description("Work day end hour. Default value is 17.")]
		public int DayEndHour
		{
			get { return (ViewState["MultiDay_DayEndHour"] != null) ? (int)ViewState["MultiDay_DayEndHour"] : 17; }
			set
			{
				// Clamps the end hour into 1..23, so 0 is stored as 1 and 30 as 23. Because the
				// grid includes the end hour's rows, 23 still ends the grid before midnight.
				if (value < 1)
					ViewState["MultiDay_DayEndHour"] = 1;
				else if (value > 23)
					ViewState["MultiDay_DayEndHour"] = 23;
				else ViewState["MultiDay_DayEndHour"] = value;
			}
		}

		/// <summary>
		/// Start day of week.
		/// </summary>
		[Description("Day when week starts. Default value is Monday.")]
		public CalendarWeekStartDay WeekStartDay
		{
			get { return (ViewState["MultiDay_WeekStartDay"] != null) ? (CalendarWeekStartDay)ViewState["MultiDay_WeekStartDay"] : CalendarWeekStartDay.Monday; }
			set { ViewState["MultiDay_WeekStartDay"] = value; }
		}

		/// <summary>
		/// Date currently selected in calendar.
		/// </summary>
		[Description("Date currently selected in calendar. Default value is DateTime.Now.")]
		public DateTime SelectedDate
		{
			// When nothing is stored, each read returns the current time, so the value can differ
			// between reads. The rendering and descriptor code takes only its Date part.
			get { return (ViewState["MultiDay_SelectedDate"] != null) ? (DateTime)ViewState["MultiDay_SelectedDate"] : DateTime.Now; }
			set { ViewState["MultiDay_SelectedDate"] = value; }
		}

		/// <summary>
		/// View mode of the view.
		/// </summary>
		[Description("View mode of MultiDay view. Default value is Day.")]
		public ViewModeType ViewMode
		{
			get { return ViewModeType.Custom; }
			set { this.ViewState["MultiDay_ViewMode"] = value; }
		}

		/// <summary>
		/// Number of days showing when view mode is Custom.
		/// </summary>
		[Description("Number of days displaying when ViewMode=Custom. Default value is 1.")]
		public int DaysCount
		{
			// The getter reports the number of item sources, or 1 when none are set, the same
			// figure as ColumnCount.
			get { return (ItemSources != null && ItemSources.Length > 0) ? ItemSources.Length : 1; }
			set
			{
				if (value <= 0)
					ViewState["MultiDay_DaysCount"] = 1;
				else ViewState["MultiDay_DaysCount"] = value;
			}
		}

		/// <summary>
		/// Indicates if show grid header or not.
		/// </summary>
		[Description("Show header or not. Default value is true.")]
		public bool ShowHeader
		{
			get { return (this.ViewState["MultiDay_ShowHeader"] != null) ? (bool)ViewState["MultiDay_ShowHeader"] : true; }
			set { ViewState["MultiDay_ShowHeader"] = value; }
		}

		/// <summary>
		/// Indicates if calendar is read only.
		/// </summary>
		[Description("Is calendar read only. Default value is false.")]
		public bool ReadOnly
		{
			get { return (this.ViewState["MultiDay_ReadOnly"] != null) ? (bool)ViewState["MultiDay_ReadOnly"] : false; }
			set { ViewState["MultiDay_ReadOnly"] = value; }
		}

		/// <summary>
		/// Gets the client view ID.
		/// </summary>
		[Description("Gets the client view ID. Should be used for searching client view object.")]
		public string ClientViewId
		{
			// This must equal the ID given to the main view descriptor in GetScriptDescriptors, so
			// client code can find that component with it.
			get { return this.ClientID + "_CalendarView"; }
		}

		/// <summary>
		/// Gets the client event bar Id.
		/// </summary>
		[Description("Gets the client event bar Id. Should be used for searching client event bar object.")]
		public string ClientEventBarId
		{
			// This matches the event bar view descriptor's ID. That component is only created when
			// ShowEventBar is true.
			get { return this.ClientID + "_CalendarEventBarView"; }
		}

		/// <summary>
		/// This time zone is only used to decide which cells count as "today". The rendering code
		/// converts DateTime.Now into it only when it is not the Local instance.
		/// </summary>
		public TimeZoneInfo SPTimeZone
		{
			get { return this.ViewState["MultiSource_TimeZone"] != null ? (TimeZoneInfo)this.ViewState["MultiSource_TimeZone"] : TimeZoneInfo.Local; }
			set { this.ViewState["MultiSource_TimeZone"] = value; }
		}

		#region Internal properties
		/// <summary>
		/// Gets the start date of current view.
		/// </summary>
		public DateTime ViewStartDate
		{
			get
			{
				var start = SelectedDate;
				// This is the selected day at DayStartHour; with the default 9, any time on that
				// day gives that day at 09:00:00.
				return start.Date.AddHours(DayStartHour);
			}
		}

		/// <summary>
		/// Gets the end date of current view.
		/// </summary>
		public DateTime ViewEndDate
		{
			get
			{
				// Correct view end date
				var end = SelectedDate;
				end = end.Date;
				end = end.AddHours(DayEndHour);
				// With DayEndHour 17 this gives 16:59:59 on the selected day. GetScriptDescriptors
				// instead computes its client end date from DayEndHour + 1.
				return end.AddSeconds(-1);
			}
		}

		/// <summary>
		/// Calendar extension item.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Description("Calendar extension. Default value is null.")]
		public object CalendarExtension
		{
			// The value is kept in a plain field rather than ViewState, so it does not survive
			// postbacks and has to be assigned on each request before GetScriptDescriptors runs.
			get { return calendarExtension; }
			set { calendarExtension = value; }
		}

		/// <summary>
		/// Indicates if to use default create handler.
		/// </summary>
		[Description("Use default create handler. Default value is true.")]
		public bool UseDefaultCreateHandler
		{
			// These three flags go to the events manager descriptor as IsDefaultCreateHandler,
			// IsDefaultUpdateHandler and IsDefaultDeleteHandler.
			get { return (ViewState["MultiDay_UseDefaultCreateHandler"] != null) ? (bool)ViewState["MultiDay_UseDefaultCreateHandler"] : true; }
			set { ViewState["MultiDay_UseDefaultCreateHandler"] = value; }
		}

		/// <summary>
		/// Indicates if to use default update handler.
		/// </summary>
		[Description("Use default update handler. Default value is true.")]
		public bool UseDefaultUpdateHandler
		{
			get { return (ViewState["MultiDay_UseDefaultUpdateHandler"] != null) ? (bool)ViewState["MultiDay_UseDefaultUpdateHandler"] : true; }
			set { ViewState["MultiDay_UseDefaultUpdateHandler"] = value; }
		}

		/// <summary>
		/// Indicates if to use default delete handler.
		/// </summary>
		[Description("Use default delete handler. Default value is true.")]
		public bool UseDefaultDeleteHandler
		{
			get { return (ViewState["MultiDay_UseDefaultDeleteHandler"] != null) ? (bool)ViewState["MultiDay_UseDefaultDeleteHandler"] : true; }
			set { ViewState["MultiDay_UseDefaultDeleteHandler"] = value; }
		}

		/// <summary>
		/// The timeout in milliseconds between sending event load requests to the server.
		/// </summary>
		[Description("Calendar client refresh timeout in milliseconds. Default value is 300.")]
		public int ClientRefreshTimeout
		{
			get
			{
				// A stored value counts only when it is positive. A missing, zero or negative
				// timeout all produce the 300 ms default, so storing 0 still yields 300.
				if (ViewState["MultiDay_ClientRefreshTimeout"] != null)
				{
					var timeout = (int)ViewState["MultiDay_ClientRefreshTimeout"];
					if (timeout > 0)
						return timeout;
				}

				return 300;
			}
			set { ViewState["MultiDay_ClientRefreshTimeout"] = value; }
		}

		/// <summary>
		/// The iterms start loading handler java-script function name.
		/// </summary>
		[Description(
			"The items start loading handler. Must contain java-script function name without arguments list (for instance \"MyStartLoadingHandler\"). The function must be defined in your own code and must have two input parameters \"senderId\" and \"args\". Default value is empty string.")
		]
		public string EventsStartLoadingHandler
		{
			// The stored name goes verbatim into the events manager descriptor. The same holds for
			// the loaded and load-failed handlers below; an unset handler is sent as an empty
			// string.
			get { return this.ViewState["MultiDay_ItemsStartLoadingHandler"] != null ? this.ViewState["MultiDay_ItemsStartLoadingHandler"].ToString() : string.Empty; }
			set { this.ViewState["MultiDay_ItemsStartLoadingHandler"] = value; }
		}

		/// <summary>
		/// The items loaded handler.
		/// </summary>
		[Description("The items loaded handler. Must contain java-script function name without arguments list (for instance \"MyLoadedHandler\"). The function must be defined in your own code and must have two input parameters \"senderId\" and \"args\". Default value is empty string.")]
		public string EventsLoadedHandler
		{
			get { return this.ViewState["MultiDay_ItemsLoadedHandler"] != null ? this.ViewState["MultiDay_ItemsLoadedHandler"].ToString() : string.Empty; }
			set { this.ViewState["MultiDay_ItemsLoadedHandler"] = value; }
		}

		/// <summary>
		/// The iterms load failed handler.
		/// </summary>
		[Description(
			"The items load failed handler. Must contain java-script function name without arguments list (for instance \"MyLoadFailedHandler\"). The function must be defined in your own code and must have two input parameters \"senderId\" and \"args\". Default value is empty string.")
		]
		public string EventsLoadFailedHandler
		{
			get { return this.ViewState["MultiDay_ItemsLoadFailedHandler"] != null ? this.ViewState["MultiDay_ItemsLoadFailedHandler"].ToString() : string.Empty; }
			set { this.ViewState["MultiDay_ItemsLoadFailedHandler"] = value; }
		}

		/// <summary>
		/// Indicates if to use adjusted item end dates.
		/// </summary>
		[Description("Gets or sets a value indicating whether use adjusted end date. Default value is false.")]
		public bool UseAdjustedEndDate
		{
			// The value is only forwarded to the events manager descriptor as UseAdjustedEndDate.
			get { return this.ViewState["MultiDay_UseAdjustedEndDate"] != null ? (bool)this.ViewState["MultiDay_UseAdjustedEndDate"] : false; }
			set { this.ViewState["MultiDay_UseAdjustedEndDate"] = value; }
		}
		#endregion
		#region Appearance

		/// <summary>
		/// Calendar events data source.
		/// </summary>
		[Description("Data source of calendar. Default value is null.")]
		[PersistenceMode(PersistenceMode.InnerProperty)]
		public CalendarEventsDataSource DataSource
		{
			// Outside design mode OnPreRender requires this to be non-null, with both
			// EventsWebServicePath and EventsWebServiceFullName non-blank. The path also becomes a
			// ScriptManager service reference.
			get { return this.ViewState["MultiDay_DataSource"] != null ? (CalendarEventsDataSource)this.ViewState["MultiDay_DataSource"] : null; }
			set { this.ViewState["MultiDay_DataSource"] = value; }
		}

		/// <summary>
		/// Grid column headers date format.
		/// </summary>
		[Description("Format of date in the header. Default value is \"ddd\".")]
		public string HeaderDateFormat
		{
			// RenderHeader formats SelectedDate with this pattern. It falls back to the culture's
			// general format if the pattern throws, and to the short date if the pattern is blank.
			get { return this.ViewState["MultiDay_DateFormat"] != null ? this.ViewState["MultiDay_DateFormat"].ToString() : "ddd"; }
			set { this.ViewState["MultiDay_DateFormat"] = value; }
		}

		/// <summary>
		/// Color of today header.
		/// </summary>
		[Description("The background color of today in the header. Default value is '#88AACC'.")]
		public System.Drawing.Color HeaderTodayBackgroundColor
		{
			// RenderHeader applies this to the title cell only when it is not Color.Empty and the
			// selected date is today in SPTimeZone.
			get { return (this.ViewState["MultiDay_HeaderTodayBgColor"] != null) ? (System.Drawing.Color)this.ViewState["MultiDay_HeaderTodayBgColor"] : System.Drawing.ColorTranslator.FromHtml("#88AACC"); }
			set { this.ViewState["MultiDay_HeaderTodayBgColor"] = value; }
		}

		/// <summary>
		/// Color of text in today header.
		/// </summary>
		[Description("Color of today text in the header. Default value is '#FFFFFF'.")]
		public System.Drawing.Color HeaderTodayTextColor
		{
			// This is applied together with the today background color, so it has no effect when
			// that color is Empty.
			get { return this.ViewState["MultiSource_HeaderTodayTextColor"] != null ? (System.Drawing.Color)this.ViewState["MultiSource_HeaderTodayTextColor"] : System.Drawing.ColorTranslator.FromHtml("#FFFFFF"); }
			set { this.ViewState["MultiSource_HeaderTodayTextColor"] = value; }
		}

		/// <summary>
		/// Indicates if to show event bar.
		/// </summary>
		[Description("Show event bar. Default value is true.")]
		public bool ShowEventBar
		{
			// When false, RenderPanels skips the event bar panel, GetScriptDescriptors omits both
			// event bar components, and the main panel gets no divider.
			get { return (this.ViewState["MultiDay_ShowEventBar"] != null) ? (bool)ViewState["MultiDay_ShowEventBar"] : true; }
			set { ViewState["MultiDay_ShowEventBar"] = value; }
		}

		/// <summary>
		/// Height of event bar item.
		/// </summary>
		[Description("Height of event bar item in pixels. Default value is 20.")]
		public int EventBarEventHeight
		{
			// Zero or negative input is replaced by 20. The value is sent as EventHeight to the
			// event bar grid descriptor.
			get { return (this.ViewState["MultiDay_EventBarItemHeight"] != null) ? (int)this.ViewState["MultiDay_EventBarItemHeight"] : 20; }
			set
			{
				if (value <= 0)
					ViewState["MultiDay_EventBarItemHeight"] = 20;
				else ViewState["MultiDay_EventBarItemHeight"] = value;
			}
		}

		/// <summary>
		/// Padding between event bar items.
		/// </summary>
		[Description("Padding between event bar items in pixels. Default value is 2.")]
		public int EventBarEventsVerticalPadding
		{
			// Zero or negative input is replaced by 2. The value is sent as EventPadding to the
			// event bar grid descriptor.
			get { return (this.ViewState["MultiDay_EventBarItemsVerticalPadding"] != null) ? (int)this.ViewState["MultiDay_EventBarItemsVerticalPadding"] : 2; }
			set
			{
				if (value <= 0)
					ViewState["MultiDay_EventBarItemsVerticalPadding"] = 2;
				else ViewState["MultiDay_EventBarItemsVerticalPadding"] = value;
			}
		}

		/// <summary>
		/// Maximum height of event bar.
		/// </summary>
		[Description("Maximum height of event bar in pixels. Default value is 0.")]
		public int EventBarMaxHeight
		{
			// The value is only forwarded to the event bar view as MaxHeight; the default is 0.
			get { return (this.ViewState["MultiDay_EventBarMaxHeight"] != null) ? (int)this.ViewState["MultiDay_EventBarMaxHeight"] : 0; }
			set { ViewState["MultiDay_EventBarMaxHeight"] = value; }
		}

		/// <summary>
		/// Format of hours in column with time scale.
		/// </summary>
		[Description("Time format in time column. Default value is \"t\".")]
		public string TimeFormat
		{
			// Tried first when labelling the time column; a format that throws falls back to the
			// culture's short time pattern "t".
			get { return this.ViewState["MultiDay_TimeFormat"] != null ? this.ViewState["MultiDay_TimeFormat"].ToString() : "t"; }
			set { this.ViewState["MultiDay_TimeFormat"] = value; }
		}

		/// <summary>
		/// Padding between event bar and main view.
		/// </summary>
		[Description("Padding between event bar and main view in pixels. Default value is 3.")]
		public int EventBarBottomPadding
		{
			get { return this.ViewState["MultiDay_EventBarBottomPadding"] != null ? (int)ViewState["MultiDay_EventBarBottomPadding"] : 3; }
			set { this.ViewState["MultiDay_EventBarBottomPadding"] = value; }
		}

		/// <summary>
		/// Color of date selection.
		/// </summary>
		[Description("Background color of time interval selection. Default value is #fcfcfc.")]
		public Color SelectionColor
		{
			// The default is a near-white gray. Color.Empty leaves both selection divs without any
			// background color.
			get { return (ViewState["MultiDay_SelectionColor"] != null) ? (Color)ViewState["MultiDay_SelectionColor"] : Color.FromArgb(252, 252, 252); }
			set { ViewState["MultiDay_SelectionColor"] = value; }
		}

		/// <summary>
		/// Header style.
		/// </summary>
		[Description("Style of MultiDay header."),
		PersistenceMode(PersistenceMode.InnerProperty),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Content),
		NotifyParentProperty(true)]
		public TableItemStyle HeaderStyle
		{
			get
			{
				// The style is built on first access. If the control is already tracking
				// ViewState, the style starts tracking first, so the default height, color and
				// alignment assigned afterwards count as changes and are saved with its state.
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
		/// Event bar style.
		/// </summary>
		[Description("Style of MultiDay event bar."),
		NotifyParentProperty(true),
		PersistenceMode(PersistenceMode.InnerProperty),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public Style EventBarStyle
		{
			get
			{
				// The style is created lazily and tracked in the same way as HeaderStyle. Its
				// default height of 100px sends RenderEventBarPanel down its fixed-height,
				// scrolling branch.
				if (eventBarStyle == null)
				{
					eventBarStyle = new Style();
					if (IsTrackingViewState)
						((IStateManager)eventBarStyle).TrackViewState();
					eventBarStyle.Height = Unit.Pixel(100);
				}

				return eventBarStyle;
			}
		}

		/// <summary>
		/// Time columns style.
		/// </summary>
		[Description("Style of time column."),
		PersistenceMode(PersistenceMode.InnerProperty),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Content),
		NotifyParentProperty(true)]
		public TableItemStyle TimeColumnStyle
		{
			get
			{
				// The style is created lazily. Its 40px width is copied into the time column of
				// the header, the event bar and the main panel so the three line up.
				if (timeColumnStyle == null)
				{
					timeColumnStyle = new TableItemStyle();
					if (IsTrackingViewState)
						((IStateManager)timeColumnStyle).TrackViewState();
					timeColumnStyle.Width = Unit.Pixel(40);
					timeColumnStyle.HorizontalAlign = HorizontalAlign.Center;
					timeColumnStyle.Font.Size = FontUnit.Small;
				}

				return timeColumnStyle;
			}
		}

		/// <summary>
		/// Style of calendar grid.
		/// </summary>
		[Description("Style of calendar grid."),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Content),
		PersistenceMode(PersistenceMode.InnerProperty),
		NotifyParentProperty(true)]
		public Style GridStyle
		{
			get
			{
				// The style is created lazily with a 400px height. RenderMainPanel caps the scroll
				// area at the smaller of this height and the full grid height.
				if (gridStyle == null)
				{
					gridStyle = new Style();
					if (IsTrackingViewState)
						((IStateManager)gridStyle).TrackViewState();
					gridStyle.Height = Unit.Pixel(400);
				}

				return gridStyle;
			}
		}

		/// <summary>
		/// Color of grid row.
		/// </summary>
		[Description("Grid row border color. Default value is Color.Blue.")]
		public System.Drawing.Color GridRowBorderColor
		{
			get { return (this.ViewState["MultiDay_GridRowBorderColor"] != null) ? (System.Drawing.Color)this.ViewState["MultiDay_GridRowBorderColor"] : System.Drawing.Color.Blue; }
			set { this.ViewState["MultiDay_GridRowBorderColor"] = value; }
		}

		/// <summary>
		/// Color of grid alternative row.
		/// </summary>
		[Description("Grid row alternative border color. Default value is Color.LightBlue.")]
		public System.Drawing.Color GridRowAlternativeBorderColor
		{
			get { return (this.ViewState["MultiDay_GridRowAlternativeBorderColor"] != null) ? (System.Drawing.Color)this.ViewState["MultiDay_GridRowAlternativeBorderColor"] : System.Drawing.Color.LightBlue; }
			set { this.ViewState["MultiDay_GridRowAlternativeBorderColor"] = value; }
		}

		/// <summary>
		/// Style of border of grid row.
		/// </summary>
		[Description("Grid row border style. Default value is BorderStyle.Solid.")]
		public BorderStyle GridRowBorderStyle
		{
			get { return (this.ViewState["MultiDay_GridRowBorderStyle"] != null) ? (BorderStyle)this.ViewState["MultiDay_GridRowBorderStyle"] : BorderStyle.Solid; }
			set { this.ViewState["MultiDay_GridRowBorderStyle"] = value; }
		}

		/// <summary>
		/// Style of border of alternative grid row.
		/// </summary>
		[Description("Grid row alternative border style. Default value is BorderStyle.Dashed.")]
		public BorderStyle GridRowAlternativeBorderStyle
		{
			get { return (this.ViewState["MultiDay_GridRowAlternativeBorderStyle"] != null) ? (BorderStyle)this.ViewState["MultiDay_GridRowAlternativeBorderStyle"] : BorderStyle.Dashed; }
			set { this.ViewState["MultiDay_GridRowAlternativeBorderStyle"] = value; }
		}

		/// <summary>
		/// Width of border of grid row.
		/// </summary>
		[Description("Grid row border width. Default value is 1.")]
		public int GridRowBorderWidth
		{
			// The width doubles as the cell spacing of the time table and the main table, and
			// enters the area height formula, so it shifts every row's position.
			get { return (this.ViewState["MultiDay_GridRowBorderWidth"] != null) ? (int)this.ViewState["MultiDay_GridRowBorderWidth"] : 1; }
			set { this.ViewState["MultiDay_GridRowBorderWidth"] = value; }
		}

		/// <summary>
		/// Color of grid column separator.
		/// </summary>
		[Description("Color of grid column separator. Default value is Color.LightGreen.")]
		public System.Drawing.Color GridColumnSeparatorBorderColor
		{
			get { return (this.ViewState["MultiDay_GridColumnSeparatorBorderColor"] != null) ? (System.Drawing.Color)this.ViewState["MultiDay_GridColumnSeparatorBorderColor"] : System.Drawing.Color.LightGreen; }
			set { this.ViewState["MultiDay_GridColumnSeparatorBorderColor"] = value; }
		}

		/// <summary>
		/// Style of grid column separator.
		/// </summary>
		[Description("Style of grid column separator. Default value is BorderStyle.Solid.")]
		public BorderStyle GridColumnSeparatorBorderStyle
		{
			get { return (this.ViewState["MultiDay_GridColumnSeparatorBorderStyle"] != null) ? (BorderStyle)this.ViewState["MultiDay_GridColumnSeparatorBorderStyle"] : BorderStyle.Solid; }
			set { this.ViewState["MultiDay_GridColumnSeparatorBorderStyle"] = value; }
		}

		/// <summary>
		/// Width of grid column separator border.
		/// </summary>
		[Description("Width of grid column separator border in pixels. Default value is 1.")]
		public int GridColumnSeparatorBorderWidth
		{
			// Together with GridColumnSeparatorWidth, this sets the event bar table's cell
			// spacing. Both values are also sent to the client grids as VSepBorderWidth and
			// VSepWidth.
			get { return (this.ViewState["MultiDay_GridColumnSeparatorBorderWidth"] != null) ? (int)this.ViewState["MultiDay_GridColumnSeparatorBorderWidth"] : 1; }
			set { this.ViewState["MultiDay_GridColumnSeparatorBorderWidth"] = value; }
		}

		/// <summary>
		/// Width of grid column separator.
		/// </summary>
		[Description("Width of grid column separator in pixels. Default value is 1.")]
		public int GridColumnSeparatorWidth
		{
			get { return (this.ViewState["MultiDay_GridColumnSeparatorWidth"] != null) ? (int)this.ViewState["MultiDay_GridColumnSeparatorWidth"] : 1; }
			set { this.ViewState["MultiDay_GridColumnSeparatorWidth"] = value; }
		}

		/// <summary>
		/// Color of today's cells in grid.
		/// </summary>
		[Description("Today background color. Default value is Color.LightYellow.")]
		public System.Drawing.Color TodayBackgroundColor
		{
			// The color is applied to every grid and event bar cell when the selected date equals
			// today in SPTimeZone.
			get { return (this.ViewState["MultiDay_TodayBgColor"] != null) ? (System.Drawing.Color)this.ViewState["MultiDay_TodayBgColor"] : System.Drawing.Color.LightYellow; }
			set { this.ViewState["MultiDay_TodayBgColor"] = value; }
		}
		#endregion
		#region Content

		/// <summary>
		/// Calendar event item template.
		/// </summary>
		[Description("Html item template.")]
		public string EventTemplate
		{
			get
			{
				// A stored template that is null, empty or whitespace is ignored, and the template
				// is read from the embedded ItemHtmlTemplates resources instead.
				if (this.ViewState["MultiDay_ItemTemplate"] != null && this.ViewState["MultiDay_ItemTemplate"].ToString().Trim().Length > 0)
					return this.ViewState["MultiDay_ItemTemplate"].ToString();
				else
					return htmlTemplates.GetString("GoogleWeekItemTemplate");
			}
			set { this.ViewState["MultiDay_ItemTemplate"] = value; }
		}

		/// <summary>
		/// Calendar event item mapping.
		/// </summary>
		[Description("Item mapping.")]
		public string EventMapping
		{
			get
			{
				// As with the template, a blank stored mapping falls back to the embedded
				// ItemMappings resource.
				if (this.ViewState["MultiDay_ItemMapping"] != null && this.ViewState["MultiDay_ItemMapping"].ToString().Trim().Length > 0)
					return this.ViewState["MultiDay_ItemMapping"].ToString();
				else
					return itemMappings.GetString("GoogleWeekItemMapping");
			}
			set { this.ViewState["MultiDay_ItemMapping"] = value; }
		}

		/// <summary>
		/// Calendar event bar item template.
		/// </summary>
		[Description("Html event bar item template.")]
		public string EventBarEventTemplate
		{
			get
			{
				// The event bar template has the same whitespace-to-resource fallback, using a
				// separate resource key.
				if (this.ViewState["MultiDay_EventBarItemTemplate"] != null && this.ViewState["MultiDay_EventBarItemTemplate"].ToString().Trim().Length > 0)
					return this.ViewState["MultiDay_EventBarItemTemplate"].ToString();
				else
					return htmlTemplates.GetString("GoogleWeekEventBarItemTemplate");
			}
			set { this.ViewState["MultiDay_EventBarItemTemplate"] = value; }
		}

		/// <summary>
		/// Calendar event bar item mapping.
		/// </summary>
		[Description("Event bar item mapping")]
		public string EventBarEventMapping
		{
			get
			{
				// The event bar mapping falls back to its own key in the ItemMappings resources.
				if (this.ViewState["MultiDay_EventBarItemMapping"] != null && this.ViewState["MultiDay_EventBarItemMapping"].ToString().Trim().Length > 0)
					return this.ViewState["MultiDay_EventBarItemMapping"].ToString();
				else
					return itemMappings.GetString("GoogleWeekEventBarItemMapping");
			}
			set { this.ViewState["MultiDay_EventBarItemMapping"] = value; }
		}

		#endregion

		#region Extended properties

		/// <summary>
		/// Gets the calendar sources display params of all rendered calendar sources.
		/// </summary>
		public CalendarEventsSource[] ItemSources
		{
			// Array order fixes the column order of the header, the grid and the event bar. It
			// also fixes the order of SourceUid values sent to the client as EventSources.
			get { return (this.ViewState["MultiSource_ItemSources"] != null) ? (CalendarEventsSource[])this.ViewState["MultiSource_ItemSources"] : null; }
			set { ViewState["MultiSource_ItemSources"] = value; }
		}

		internal int ColumnCount
		{
			get
			{
				// There is always at least one column, so the percentage width computations never
				// divide by zero. An empty or null array gives a single placeholder column.
				var ret = 1;
				if (ItemSources != null && ItemSources.Length > 0)
					ret = ItemSources.Length;
				return ret;
			}
		}

		internal object ParentCalendar
		{
			// Returns the parent only when it is a PriradorSharepointCalendar, and null otherwise.
			get { return this.Parent != null && this.Parent is PriradorSharepointCalendar ? this.Parent : null; }
		}

		internal bool SkipScrollPadding
		{
			// Besides suppressing the 17px right padding, a true value also skips DataSource
			// validation, ScriptManager registration and descriptor registration, the same way
			// DesignMode does.
			get { return _designMode; }
			set { _designMode = value; }
		}

		#endregion

		#region TrackViewState implementation

		/// <summary>
		/// Provides TrackViewState implementation for nested properties.
		/// </summary>
		protected override void TrackViewState()
		{
			// The base state starts tracking first, then each nested style that already exists.
			// Styles created later start tracking inside their own getters.
			base.TrackViewState();

			if (headerStyle != null)
				((IStateManager)headerStyle).TrackViewState();

			if (eventBarStyle != null)
				((IStateManager)eventBarStyle).TrackViewState();

			if (timeColumnStyle != null)
				((IStateManager)timeColumnStyle).TrackViewState();

			if (gridStyle != null)
				((IStateManager)gridStyle).TrackViewState();
		}

		/// <summary>
		/// Provides SaveViewState implementation for nested properties.
		/// </summary>
		protected override object SaveViewState()
		{
			// Five slots in a fixed order: base state, header, event bar, time column, grid.
			// LoadViewState reads the same positions and checks for exactly five entries.
			object[] states = {
									base.SaveViewState(),
									headerStyle != null ? ((IStateManager)headerStyle).SaveViewState() : null,
									eventBarStyle != null ? ((IStateManager)eventBarStyle).SaveViewState() : null,
									timeColumnStyle != null ? ((IStateManager)timeColumnStyle).SaveViewState() : null,
									gridStyle != null ? ((IStateManager)gridStyle).SaveViewState() : null
					};

			// When every slot is null, null is returned so the control adds nothing to the page's
			// view state. The bound of 5 must match the array's length.
			for (int i = 0; i < 5; i++)
			{
				if (states[i] != null)
					return states;
			}

			return null;
		}

		/// <summary>
		/// Provides LoadViewState implementation for nested properties.
		/// </summary>
		protected override void LoadViewState(object savedState)
		{
			// No saved state means nothing to restore for the styles; the base class still
			// receives null.
			if (savedState == null)
			{
				base.LoadViewState(null);
				return;
			}

			object[] states = (object[])savedState;
			// A saved array of any other length is ignored completely, base state included.
			if (states.Length != 5)
				return;

			if (states[0] != null)
				base.LoadViewState(states[0]);

			// These go through the property getters rather than the fields, so each style exists
			// and is tracking before its saved state is loaded.
			if (states[1] != null)
				((IStateManager)HeaderStyle).LoadViewState(states[1]);

			if (states[2] != null)
				((IStateManager)EventBarStyle).LoadViewState(states[2]);

			if (states[3] != null)
				((IStateManager)TimeColumnStyle).LoadViewState(states[3]);

			if (states[4] != null)
				((IStateManager)GridStyle).LoadViewState(states[4]);
		}

		#endregion

		/// <summary>
		/// Writes an outer table with one row. The row has an empty cell as wide as the time
		/// column, then a cell holding a titles table: the first row shows the selected date across
		/// all columns, and the second row has one cell per source.
		/// </summary>
		private void RenderHeader(HtmlTextWriter outputWriter)
		{
			// write calendar grid
			outputWriter.AddAttribute(HtmlTextWriterAttribute.Cellpadding, "0");
			outputWriter.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "0");
			outputWriter.AddStyleAttribute(HtmlTextWriterStyle.Width, "100%");
			// The attributes added above are pending on the writer and attach to this table tag.
			outputWriter.RenderBeginTag(HtmlTextWriterTag.Table);

			outputWriter.RenderBeginTag(HtmlTextWriterTag.Tr);

			// Write grid left column
			if (TimeColumnStyle != null)
			{
				// Giving this empty cell the time column width keeps the source titles aligned
				// with the grid columns rendered below.
				outputWriter.AddStyleAttribute(HtmlTextWriterStyle.Width, TimeColumnStyle.Width.ToString());
			}
			outputWriter.AddAttribute(HtmlTextWriterAttribute.Class, "left_col");
			outputWriter.AddStyleAttribute("table-layout", "fixed");
			outputWriter.RenderBeginTag(HtmlTextWriterTag.Td);
			// Empty left column
			outputWriter.RenderEndTag();

			// Second table cell for title and scrolling panel
			var tableCell = new TableCell();

			// Outside design mode this adds 17px of right padding, the same as the event bar
			// branches that hide overflow, while the main panel below always uses overflow-y
			// scroll.
			if(!DesignMode && !SkipScrollPadding)
				tableCell.Style.Add(HtmlTextWriterStyle.PaddingRight, "17px");


			// Create titles table
			var tblTitles = new Table();
			// Apply titles' style
			if (HeaderStyle != null)
				tblTitles.ApplyStyle(HeaderStyle);
			tblTitles.Style.Add(HtmlTextWriterStyle.Width, "100%");
			tblTitles.CssClass = "titles";

			// Write first row where selected date is shown
			var row = new TableRow();
			var clmMainTitle = new TableCell();
			// The date cell spans every source column only when there is more than one.
			if (ColumnCount > 1)
				clmMainTitle.ColumnSpan = ColumnCount;
			// Write selected date
			if (HeaderDateFormat.Trim().Length > 0)
			{
				try
				{
					// A custom pattern that throws FormatException lands in the catch below, which
					// falls back to the culture's general date and time format.
					clmMainTitle.Text = SelectedDate.ToString(HeaderDateFormat, CultureInfo.CurrentCulture);
				}
				catch
				{
					clmMainTitle.Text = SelectedDate.ToString(CultureInfo.CurrentCulture);
				}
			}
			else clmMainTitle.Text = SelectedDate.ToShortDateString();

			// Today is taken in SPTimeZone. With a server clock at 23:30 local and a zone three
			// hours ahead, for example, today becomes the next calendar day.
			var now = DateTime.Now;
			if (SPTimeZone != TimeZoneInfo.Local)
				now = TimeZoneInfo.ConvertTime(now, SPTimeZone);
			if (HeaderTodayBackgroundColor != Color.Empty								// Today background color is set
			    && now.Date == SelectedDate.Date)													// Selected date is today
			{
				// Apply today background color to header
				clmMainTitle.Style.Add(HtmlTextWriterStyle.BackgroundColor, ColorTranslator.ToHtml(this.HeaderTodayBackgroundColor));
				// Add today text style
				clmMainTitle.Style.Add(HtmlTextWriterStyle.Color, ColorTranslator.ToHtml(this.HeaderTodayTextColor));

			}

			row.Cells.Add(clmMainTitle);

			tblTitles.Rows.Add(row);

			// Calculate column width
			var clmWidth = 0.0F;
			// Each source column gets an equal share; with three sources this is 33.333...,
			// written as "33.33%" once rounded.
			clmWidth = (float)(100.0 / ColumnCount);

			row = new TableRow();
			for (var i = 0; i < ColumnCount; i++)
			{
				// With no sources, the single column uses a placeholder with a fresh GUID id and
				// an HTML-escaped "<no source>" title. With sources, ColumnCount equals the array
				// length, so index i stays in range.
				var itemSource = new CalendarEventsSource(Guid.NewGuid().ToString("N"), "&lt;no source>", Color.Empty);
				if (ItemSources != null && ItemSources.Length > 0)
					itemSource = ItemSources[i];

				var clmSourceColumn = new TableCell();
				clmSourceColumn.Style.Add(HtmlTextWriterStyle.Width, Math.Round(clmWidth, 2).ToString(CultureInfo.InvariantCulture) + "%");

				// A source column is colored only when real sources exist and that source's
				// SourceBgColor is not Color.Empty.
				if (
					// There are sources
				ItemSources != null
				// Source has header background color
				&& itemSource.SourceBgColor != Color.Empty
					)
					clmSourceColumn.Style.Add(HtmlTextWriterStyle.BackgroundColor, ColorTranslator.ToHtml(itemSource.SourceBgColor));

				var header = "";
				header = itemSource.SourceName;
				clmSourceColumn.Text = header;
				row.Cells.Add(clmSourceColumn);
			}
			tblTitles.Rows.Add(row);

			// Insert title table
			tableCell.Controls.Add(tblTitles);
			// Write title row and close
			tableCell.RenderControl(outputWriter);
			// These close the row and then the outer table, in reverse order of the RenderBeginTag
			// calls above.
			outputWriter.RenderEndTag();
			outputWriter.RenderEndTag();
		}

		/// <summary>
		/// Renders event bar panel.
		/// </summary>
		/// <param name="writer">Reference to writer control.</param>
		private void RenderEventBarPanel(HtmlTextWriter writer)
		{
			var clmWidth = 0.0F;
			
			// The event bar uses the same percentage per column as the header so their columns
			// line up.
			clmWidth = (float)(100.0 / ColumnCount);

			if (this.EventBarStyle != null
				&& this.EventBarStyle.Height != Unit.Empty)
			{
				// A positive EventBarStyle height fixes the bar's height and adds a vertical
				// scrollbar, matching StrictGridHeight in the descriptors. A zero or negative
				// height, or none at all, hides overflow and uses the 17px padding instead.
				if (this.EventBarStyle.Height.Value > 0)
				{
					writer.AddStyleAttribute(HtmlTextWriterStyle.Height, this.EventBarStyle.Height.ToString());
					writer.AddStyleAttribute(HtmlTextWriterStyle.OverflowY, "scroll");
				}
				else
				{
					if(!DesignMode && !SkipScrollPadding)
						writer.AddStyleAttribute(HtmlTextWriterStyle.PaddingRight, "17px");

					writer.AddStyleAttribute(HtmlTextWriterStyle.OverflowY, "hidden");
				}
			}
			else
			{
				if (!DesignMode && !SkipScrollPadding)
					writer.AddStyleAttribute(HtmlTextWriterStyle.PaddingRight, "17px");

				writer.AddStyleAttribute(HtmlTextWriterStyle.OverflowY, "hidden");
			}

			writer.AddStyleAttribute(HtmlTextWriterStyle.OverflowX, "hidden");
			writer.AddStyleAttribute(HtmlTextWriterStyle.Position, "relative");
            // This id must match the ScrollContainerId that GetScriptDescriptors gives the event
            // bar grid and view.
            writer.AddAttribute(HtmlTextWriterAttribute.Id, this.ClientID + "_EventBarScroller");
			writer.RenderBeginTag(HtmlTextWriterTag.Div);

			writer.AddAttribute(HtmlTextWriterAttribute.Border, "0");
			writer.AddAttribute(HtmlTextWriterAttribute.Cellpadding, "0");
			writer.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "0");
			writer.AddAttribute(HtmlTextWriterAttribute.Width, "100%");
			writer.AddStyleAttribute("table-layout", "fixed");
			writer.RenderBeginTag(HtmlTextWriterTag.Table);
			writer.RenderBeginTag(HtmlTextWriterTag.Tr);

			if (TimeColumnStyle != null)
			{
				writer.AddStyleAttribute(HtmlTextWriterStyle.Width, TimeColumnStyle.Width.ToString());
			}

			writer.AddStyleAttribute("table-layout", "fixed");
			writer.AddAttribute(HtmlTextWriterAttribute.Class, "left_col");
			writer.RenderBeginTag(HtmlTextWriterTag.Td);

			// A spacer so the empty time-column cell keeps its place in the fixed table layout.
			writer.Write("&nbsp");

			writer.RenderEndTag();

			// Second table cell for title and scrolling panel
			var tableCell = new TableCell();
			tableCell.Style.Add("table-layout", "fixed");
			tableCell.Style.Add(HtmlTextWriterStyle.Width, "auto");

			// Outer hidden panel start
			var hiddenDiv = new HtmlGenericControl("DIV");
            hiddenDiv.Style.Add(HtmlTextWriterStyle.Position, "relative");
            hiddenDiv.Style.Add("bottom", "0px");
            hiddenDiv.Style.Add(HtmlTextWriterStyle.ZIndex, "0");
			tableCell.Controls.Add(hiddenDiv);

			// Main scrollable view
			var eventBarTable = new Table();
			eventBarTable.Style.Add(HtmlTextWriterStyle.Height, "100%");
			eventBarTable.Style.Add(HtmlTextWriterStyle.Width, "100%");
			eventBarTable.Style.Add(HtmlTextWriterStyle.ZIndex, "2");
			eventBarTable.Attributes.Add("class", "cells month");
			// With a positive separator width the spacing is width plus both borders: the defaults
			// 1 and 1 give 1 + 1*2 = 3. With a separator width of 0 only the border width is used.
			eventBarTable.CellSpacing = this.GridColumnSeparatorWidth > 0 ? this.GridColumnSeparatorWidth + this.GridColumnSeparatorBorderWidth * 2 : this.GridColumnSeparatorBorderWidth;
			eventBarTable.Style.Add(HtmlTextWriterStyle.BorderCollapse, "separate");

			// The id matches the ContainerId given to the event bar grid descriptor.
			eventBarTable.ID = this.ClientID + "_EventBarGrid";

			var curr_row = new TableRow();
			
			var now = DateTime.Now;
			if (SPTimeZone != TimeZoneInfo.Local)
				now = TimeZoneInfo.ConvertTime(now, SPTimeZone);

			DateTime day;
			// Every column uses the same selected day, so either all columns get the today color
			// or none do.
			day = SelectedDate.Date;
			for (var i = 0; i < ColumnCount; i++)
			{
				var clmDayCell = new TableCell();
				clmDayCell.Style.Add(HtmlTextWriterStyle.Width, Math.Round(clmWidth, 2).ToString(CultureInfo.InvariantCulture) + "%");
				if (day.Date == now.Date)
					clmDayCell.Style.Add(HtmlTextWriterStyle.BackgroundColor, ColorTranslator.ToHtml(TodayBackgroundColor));
				curr_row.Cells.Add(clmDayCell);
			}
			eventBarTable.Rows.Add(curr_row);

			hiddenDiv.Controls.Add(eventBarTable);

			// The selection div starts hidden with zero width. Its z-index of 3 puts it above the
			// event bar table (2) and below the event owner (7).
			var eventBarSelectionDiv = new HtmlGenericControl("div");
			eventBarSelectionDiv.Style.Add(HtmlTextWriterStyle.Height, "20px");
			eventBarSelectionDiv.Style.Add(HtmlTextWriterStyle.Position, "absolute");
			eventBarSelectionDiv.Style.Add(HtmlTextWriterStyle.Left, "0%");
			eventBarSelectionDiv.Style.Add(HtmlTextWriterStyle.Top, "0px");
			eventBarSelectionDiv.Style.Add(HtmlTextWriterStyle.Width, "0%");
			eventBarSelectionDiv.Style.Add(HtmlTextWriterStyle.Display, "none");
			eventBarSelectionDiv.Style.Add(HtmlTextWriterStyle.ZIndex, "3");

			if (this.SelectionColor != Color.Empty)
				eventBarSelectionDiv.Style.Add(HtmlTextWriterStyle.BackgroundColor, ColorTranslator.ToHtml(this.SelectionColor));
			// The id is built with ClientIDSeparator rather than a literal suffix.
			eventBarSelectionDiv.ID = ClientID + ClientIDSeparator + "EventBarSelectionDiv";
			hiddenDiv.Controls.Add(eventBarSelectionDiv);

			// This layer covers the whole event bar with the highest z-index. Its id is the
			// EventOwnerId handed to the event bar view descriptor.
			var eventOwnerDiv = new HtmlGenericControl("div");
			eventOwnerDiv.Style.Add(HtmlTextWriterStyle.Position, "absolute");
			eventOwnerDiv.Style.Add(HtmlTextWriterStyle.Height, "100%");
			eventOwnerDiv.Style.Add(HtmlTextWriterStyle.Width, "100%");
			eventOwnerDiv.Style.Add(HtmlTextWriterStyle.Left, "0px");
			eventOwnerDiv.Style.Add(HtmlTextWriterStyle.Top, "0px");
			eventOwnerDiv.Style.Add(HtmlTextWriterStyle.Overflow, "hidden");
			eventOwnerDiv.Style.Add(HtmlTextWriterStyle.ZIndex, "7");
			eventOwnerDiv.ID = ClientID + "_EventBarEventOwner";
			hiddenDiv.Controls.Add(eventOwnerDiv);

			// Rendering the cell writes the relative div with its table, selection div and owner
			// div. The three RenderEndTag calls then close the row, the table and the scroller
			// div.
			tableCell.RenderControl(writer);
			writer.RenderEndTag();
			writer.RenderEndTag();
			writer.RenderEndTag();
		}

		/// <summary>
		/// Renders grid with date items.
		/// </summary>
		/// <param name="writer">Reference to writer control</param>
		private void RenderMainPanel(HtmlTextWriter writer)
		{
			// Add divider for more beauty
			if(this.ShowEventBar && this.GridStyle != null && this.GridStyle.Height.Value > 0)
			{
				// The divider is drawn only when the event bar is shown and the grid has a
				// positive height.
				var cDivider = new HtmlGenericControl("DIV");
                cDivider.Attributes.Add("class", "divider");
				cDivider.RenderControl(writer);
			}

			// Calculate main area height
			var rowsCount = (DayEndHour - DayStartHour + 1) * (int)RowsPerHour;

			// The grid includes the end hour: with hours 9 to 17 and 2 rows per hour, rowsCount is
			// (17 - 9 + 1) * 2 = 18. With 20px rows and 1px borders, the area is 18 * 21 - 1 =
			// 377px.
			var areaHeight = rowsCount * (GridRowHeight + GridRowBorderWidth) - GridRowBorderWidth;
			if (GridStyle != null)
			{
				// A grid height of 0 hides the panel. Otherwise the height is the smaller of the
				// style height and the full area, so the default 400px against 377px gives "377px"
				// and no scrolling is needed.
				if (GridStyle.Height == 0)
					writer.AddStyleAttribute(HtmlTextWriterStyle.Display, "none");
				else writer.AddStyleAttribute(HtmlTextWriterStyle.Height, ((int)GridStyle.Height.Value < areaHeight ? GridStyle.Height.ToString(CultureInfo.InvariantCulture) : areaHeight.ToString(CultureInfo.InvariantCulture) + "px"));
			}
			writer.AddStyleAttribute(HtmlTextWriterStyle.OverflowY, "scroll");
			writer.AddStyleAttribute(HtmlTextWriterStyle.OverflowX, "hidden");
			writer.AddStyleAttribute(HtmlTextWriterStyle.Position, "relative");
            // With the default separator this is ClientID plus "_Scroller", the ScrollContainerId
            // given to the grid and view descriptors.
            writer.AddAttribute(HtmlTextWriterAttribute.Id, this.ClientID + this.ClientIDSeparator + "Scroller");

			writer.RenderBeginTag(HtmlTextWriterTag.Div);

			var tmCurrentView = SelectedDate.Date;
			// The time labels start from midnight of the selected day before DayStartHour is added
			// below.
			tmCurrentView = new DateTime(tmCurrentView.Year, tmCurrentView.Month, tmCurrentView.Day, 0, 0, 0);

			int i;

			{
				// Start new container for items (to allow to set absolute position for HTML items)

				writer.AddAttribute(HtmlTextWriterAttribute.Border, "0");
				writer.AddAttribute(HtmlTextWriterAttribute.Cellpadding, "0");
				writer.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "0");
				writer.AddAttribute(HtmlTextWriterAttribute.Width, "100%");
				writer.AddStyleAttribute("table-layout", "fixed");

				writer.RenderBeginTag(HtmlTextWriterTag.Table);
				writer.RenderBeginTag(HtmlTextWriterTag.Tr);

				// Add time column
				var clmTimeCell = new TableCell();
				if (TimeColumnStyle != null)
				{
					clmTimeCell.Style.Add(HtmlTextWriterStyle.Width, TimeColumnStyle.Width.ToString());
				}
				// The same area height as above. The time column and the date cell both get it so
				// their rows line up.
				areaHeight = rowsCount * (GridRowHeight + GridRowBorderWidth) - GridRowBorderWidth;
				clmTimeCell.Style.Add(HtmlTextWriterStyle.Height, areaHeight.ToString(CultureInfo.InvariantCulture) + "px");
				clmTimeCell.Style.Add("table-layout", "fixed");
				clmTimeCell.Style.Add(HtmlTextWriterStyle.VerticalAlign, "top");

				// Create time table
				var tCells = 60 / (int)RowsPerHour;

				// Labels begin at DayStartHour. Each loop pass below then advances by 60 /
				// rows-per-hour minutes, 30 when there are 2 rows per hour.
				tmCurrentView = tmCurrentView.AddHours(DayStartHour);
				// This is the number of grid rows each label spans; OnPreRender guarantees the
				// division leaves no remainder. With 2 rows and 1 label per hour it is 2, so every
				// second row gets a label.
				var interval = (int)RowsPerHour / (int)this.TimeLabelsPerHour;
				var timeTable = new Table();
				if (TimeColumnStyle != null)
				{
					timeTable.Style.Add(HtmlTextWriterStyle.Width, TimeColumnStyle.Width.ToString());
				}

				// Using the row border width as cell spacing makes the time rows step at the same
				// pitch as the main table rows.
				timeTable.CellSpacing = GridRowBorderWidth;
				timeTable.Style.Add(HtmlTextWriterStyle.Height, areaHeight.ToString(CultureInfo.InvariantCulture) + "px");
				timeTable.CellPadding = 0;

				// Only user agents containing "firefox" get separate border collapsing on the time
				// table.
				if (Page.Request.UserAgent.ToLower().Contains("firefox"))
					timeTable.Style.Add(HtmlTextWriterStyle.BorderCollapse, "separate");

				// Create time cells
				TableRow trTime = null;
				for (i = 0; i < rowsCount; i++)
				{
					// A label row is created only every interval-th grid row. Its height spans
					// that many rows plus half a border, using integer division: 20 * 2 + 1 / 2 =
					// 40px.
					if (i % interval == 0)
					{
						trTime = new TableRow();
						var clmTimeValue = new TableCell();

					    var strHour = tmCurrentView.ToString("t", CultureInfo.CurrentCulture);
						if (!string.IsNullOrEmpty(TimeFormat))
						{
							try
							{
								// A TimeFormat that throws falls back to the short time pattern,
								// as does an empty one.
								strHour = tmCurrentView.ToString(TimeFormat, CultureInfo.CurrentCulture);
							}
							catch
							{
								strHour = tmCurrentView.ToString("t", CultureInfo.CurrentCulture);
							}
						}

						clmTimeValue.Text = strHour;
						clmTimeValue.Style.Add(HtmlTextWriterStyle.Height, (GridRowHeight * interval + GridRowBorderWidth / 2).ToString() + "px");
						clmTimeValue.CssClass = "lefttime_col";
						trTime.Cells.Add(clmTimeValue);
						timeTable.Rows.Add(trTime);
					}

					// The clock advances for every grid row, including rows without a label, so
					// each label shows the time of its first row.
					tmCurrentView = tmCurrentView.AddMinutes(tCells);
				}

				// Insert time table
				clmTimeCell.Controls.Add(timeTable);
				// write time cell table
				clmTimeCell.RenderControl(writer);
				// Create dates cell
				clmTimeCell = new TableCell();
				// GridStyle is applied first, then the explicit area height replaces any height
				// the style carried.
				if (this.GridStyle != null)
					clmTimeCell.ApplyStyle(this.GridStyle);
				clmTimeCell.Style.Add(HtmlTextWriterStyle.Height, areaHeight.ToString(CultureInfo.InvariantCulture) + "px");
				clmTimeCell.Style.Add(HtmlTextWriterStyle.Position, "relative");
				clmTimeCell.Style.Add("table-layout", "fixed");
				clmTimeCell.Style.Add(HtmlTextWriterStyle.Width, "auto");
				clmTimeCell.Style.Add(HtmlTextWriterStyle.VerticalAlign, "top");

				// Insert panel for content positioning
				var contentHolderDiv = new HtmlGenericControl("div");
				contentHolderDiv.Style.Add(HtmlTextWriterStyle.Height, areaHeight.ToString(CultureInfo.InvariantCulture) + "px");
				contentHolderDiv.Style.Add(HtmlTextWriterStyle.Position, "relative");
				// Change color in Gridstyle
				if (this.GridStyle != null && this.GridStyle.BackColor != Color.Empty)
					contentHolderDiv.Style.Add(HtmlTextWriterStyle.BackgroundColor, ColorTranslator.ToHtml(this.GridStyle.BackColor));
				// With the default separator this is ClientID plus "_Grid", the ContainerId of the
				// grid descriptor.
				contentHolderDiv.Attributes.Add("id", this.ClientID + ClientIDSeparator + "Grid");

				// Create main grid
				tmCurrentView = SelectedDate.Date;
				tmCurrentView = tmCurrentView.AddHours(DayStartHour);


				var now = DateTime.Now;
				if (SPTimeZone != TimeZoneInfo.Local)
					now = TimeZoneInfo.ConvertTime(now, SPTimeZone);

				var tblMain = new Table();
				tblMain.CellPadding = 0;
				tblMain.CellSpacing = GridRowBorderWidth;
				tblMain.CssClass = "cells";
				tblMain.Style.Add(HtmlTextWriterStyle.Width, "100%");
				tblMain.Style.Add(HtmlTextWriterStyle.BorderWidth, "0px");
				tblMain.Style.Add("table-layout", "fixed");
				tblMain.Style.Add(HtmlTextWriterStyle.BorderCollapse, "separate");


				// Builds rowsCount rows of ColumnCount empty cells. The today check compares a
				// single fixed day, so the highlight covers the whole grid or nothing.
				var day = tmCurrentView.Date;
				for (i = 0; i < rowsCount; i++)
				{
					var currRow = new TableRow();
					for (var j = 0; j < ColumnCount; j++)
					{
						var clmDayCell = new TableCell();
						if (day.Date == now.Date)
							clmDayCell.Style.Add(HtmlTextWriterStyle.BackgroundColor, ColorTranslator.ToHtml(TodayBackgroundColor));
						currRow.Cells.Add(clmDayCell);
						currRow.Style.Add(HtmlTextWriterStyle.Height, GridRowHeight.ToString() + "px");
					}

					tblMain.Rows.Add(currRow);
				}

				// Insert main table
				contentHolderDiv.Controls.Add(tblMain);
				// Create selection div
				var selectionDiv = new HtmlGenericControl("div");
				// The selection div starts hidden with zero width at the top left, positioned
				// against the relative content holder div.
				selectionDiv = new HtmlGenericControl("div");
				selectionDiv.Style.Add(HtmlTextWriterStyle.Height, "20px");
				selectionDiv.Style.Add(HtmlTextWriterStyle.Position, "absolute");
				selectionDiv.Style.Add(HtmlTextWriterStyle.Left, "0%");
				selectionDiv.Style.Add(HtmlTextWriterStyle.Top, "0px");
				selectionDiv.Style.Add(HtmlTextWriterStyle.Width, "0%");
				selectionDiv.Style.Add(HtmlTextWriterStyle.Display, "none");
				if (SelectionColor != Color.Empty)
					selectionDiv.Style.Add(HtmlTextWriterStyle.BackgroundColor, ColorTranslator.ToHtml(SelectionColor));
				// The view descriptor receives this id as SelectionDivId.
				selectionDiv.Attributes.Add("id", this.ClientID + this.ClientIDSeparator + "SelectionDiv");
				contentHolderDiv.Controls.Add(selectionDiv);

				// Insert divider for items
				// create event owner
				var eventOwnerDiv = new HtmlGenericControl("div");
				eventOwnerDiv.Style.Add(HtmlTextWriterStyle.Height, "100%");
				eventOwnerDiv.Style.Add(HtmlTextWriterStyle.Position, "absolute");
				eventOwnerDiv.Style.Add(HtmlTextWriterStyle.Left, "0px");
				eventOwnerDiv.Style.Add(HtmlTextWriterStyle.Top, "0px");
				eventOwnerDiv.Style.Add(HtmlTextWriterStyle.Width, "100%");
				// Only when the browser name is "ie" does the event owner get a z-index of 2.
				if (this.Page.Request.Browser.Browser.ToLower().Equals("ie"))
					eventOwnerDiv.Style.Add(HtmlTextWriterStyle.ZIndex, "2");
				// The view descriptor receives this id as EventOwnerId.
				eventOwnerDiv.Attributes.Add("id", this.ClientID + this.ClientIDSeparator + "EventOwner");
				contentHolderDiv.Controls.Add(eventOwnerDiv);
				// Insert all to the cell
				clmTimeCell.Controls.Add(contentHolderDiv);
				// Write dates table
				clmTimeCell.RenderControl(writer);
				// This closes the row begun before the time cell; the next two calls close the
				// table and the scroller div.
				writer.RenderEndTag();
				// Write current container
				writer.RenderEndTag();
				// Write calendar grid
				writer.RenderEndTag();
			}
		}

		/// <summary>
		/// Renders main view.
		/// </summary>
		/// <param name="writer">Reference to writer control.</param>
		private void RenderPanels(HtmlTextWriter writer)
		{

			// Header rendering
			if (ShowHeader)
			{
				// Panels are written in a fixed vertical order: header, event bar, main grid. Each
				// one repeats the time-column width so the columns stay aligned.
				RenderHeader(writer);
			}

			// Event range rendering
			if (ShowEventBar)
			{
				RenderEventBarPanel(writer);
			}

			// Main panel rendering
			RenderMainPanel(writer);
		}

		#region Override Rendering
		/// <summary>
		/// Render contrls.
		/// </summary>
		/// <param name="writer">Reference to writer control.</param>
		protected override void RenderContents(HtmlTextWriter writer)
		{
			// WebControl.Render calls this between the control's own begin and end tags.
			RenderPanels(writer);
		}
		#endregion

		#region Overrides implementation

		/// <summary>
		/// On pre render.
		/// </summary>
		/// <param name="e"></param>
		protected override void OnPreRender(EventArgs e)
		{
			// The label count must divide the row count exactly. For instance, integer values 4
			// and 2 give a whole interval of 2, while 2 and 4 fail both tests.
			if ((int)RowsPerHour % (int)TimeLabelsPerHour > 0 || (int)RowsPerHour < (int)TimeLabelsPerHour)
				throw new InvalidMultidayTimeScaleException(exceptionManager.GetString("TimeScaleSettings_MultiDay"));

			if (!DesignMode && !SkipScrollPadding)
			{
				// Outside design mode a usable DataSource is required before any script
				// registration happens.
				if (DataSource == null || DataSource != null && (DataSource.EventsWebServicePath.Trim().Length == 0 || DataSource.EventsWebServiceFullName.Trim().Length == 0))
					throw new InvalidCalendarDataSourceException(exceptionManager.GetString("DataSource_MultiDay"));

				scriptManager = ScriptManager.GetCurrent(this.Page);

				if (scriptManager != null)
				{
					// Registration must happen during PreRender so the ScriptManager includes this
					// control's scripts and the web service proxy. Without a ScriptManager on the
					// page, rendering stops with an exception.
					scriptManager.RegisterScriptControl(this);
					scriptManager.Services.Add(new ServiceReference(DataSource.EventsWebServicePath));
				}
				else
					throw new MissingScriptManagerException(exceptionManager.GetString("MissingScriptManager"));
			}

			base.OnPreRender(e);

		}

		/// <summary>
		/// Render
		/// </summary>
		/// <param name="writer">Reference to writer control.</param>
		protected override void Render(HtmlTextWriter writer)
		{
			// This uses the scriptManager field assigned in OnPreRender, so that method must have
			// run with the same mode checks first.
			if (!DesignMode && !SkipScrollPadding)
				this.scriptManager.RegisterScriptDescriptors(this);

			base.Render(writer);
		}
		#endregion

		#region IScriptControl Members
		/// <summary>
		/// Get script descriptors.
		/// </summary>
		/// <returns></returns>
		public IEnumerable<ScriptDescriptor> GetScriptDescriptors()
		{
			// Add events manager
			var eventManagerDescriptor = new ScriptComponentDescriptor("PriradorCalendar.EventsManager");
			// The other descriptors link to the events manager through this ID using
			// AddComponentProperty.
			eventManagerDescriptor.ID = this.ClientID + "_EventsManager";
			eventManagerDescriptor.AddProperty("ClientId", this.ClientID + "_EventsManager");
			eventManagerDescriptor.AddProperty("Events", "[]");
			if (DataSource != null)
				eventManagerDescriptor.AddProperty("EventsWSFullName", DataSource.EventsWebServiceFullName);
			// The offset comes from the server's local zone at the current moment, in minutes, not
			// from SPTimeZone. The grids receive the same value.
			eventManagerDescriptor.AddProperty("ServerUTCOffset", TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).TotalMinutes);

			// Calculate start date
			var startDate = SelectedDate;
			startDate = startDate.Date;
			// The client range starts at DayStartHour on the selected day, the same as
			// ViewStartDate.
			startDate = startDate.AddHours(this.DayStartHour);

			// Calculate end date
			var endDate = SelectedDate;
			endDate = endDate.Date;
			endDate = endDate.AddHours(this.DayEndHour + 1);
			// The range ends one second before the hour after DayEndHour: with 17 it is 17:59:59,
			// the end of the last grid row.
			endDate = endDate.AddSeconds(-1);

			// The invariant pattern writes numbers without padding in 24-hour time, so 09:05:00
			// becomes "9.5.0" in the time part.
			eventManagerDescriptor.AddProperty("ViewStartDate", startDate.ToString(@"yyyy.M.d.H.m.s", CultureInfo.InvariantCulture));
			eventManagerDescriptor.AddProperty("ViewEndDate", endDate.ToString(@"yyyy.M.d.H.m.s", CultureInfo.InvariantCulture));
			eventManagerDescriptor.AddProperty("RefreshTimeout", ClientRefreshTimeout);
			// "OR" carries the ReadOnly flag. The view descriptors send it under the same name.
			eventManagerDescriptor.AddProperty("OR", this.ReadOnly);
			eventManagerDescriptor.AddProperty("CalendarExtension", CalendarExtension);
			eventManagerDescriptor.AddProperty("IsDefaultCreateHandler", this.UseDefaultCreateHandler);
			eventManagerDescriptor.AddProperty("IsDefaultUpdateHandler", this.UseDefaultUpdateHandler);
			eventManagerDescriptor.AddProperty("IsDefaultDeleteHandler", this.UseDefaultDeleteHandler);
			eventManagerDescriptor.AddProperty("EventsStartLoadingHandler", this.EventsStartLoadingHandler);
			eventManagerDescriptor.AddProperty("EventsLoadedHandler", this.EventsLoadedHandler);
			eventManagerDescriptor.AddProperty("EventsLoadFailedHandler", this.EventsLoadFailedHandler);
			eventManagerDescriptor.AddProperty("UseAdjustedEndDate", this.UseAdjustedEndDate);

			// Create calendar grid descriptor
			var calendarGridDescriptor = new ScriptComponentDescriptor("PriradorCalendar.CalendarMSWeekGrid");
			calendarGridDescriptor.ID = this.ClientID + "_CalendarGrid";
			calendarGridDescriptor.AddComponentProperty("EventsManager", eventManagerDescriptor.ID);
			calendarGridDescriptor.AddProperty("ContainerId", this.ClientID + "_Grid");
			calendarGridDescriptor.AddProperty("ScrollContainerId", this.ClientID + "_Scroller");
			// This is the number of minutes per grid row, for example 30 with two rows per hour.
			calendarGridDescriptor.AddProperty("EventMoveInterval", 60 / (int)this.RowsPerHour);
			// Uses the same formula as rowsCount in RenderMainPanel; the two must stay equal for
			// client positions to match the rendered rows.
			calendarGridDescriptor.AddProperty("RowsCount", (DayEndHour - DayStartHour + 1) * (int)RowsPerHour);						// All grid rows count
			calendarGridDescriptor.AddProperty("RowHeight", this.GridRowHeight);														// Grid row height
			calendarGridDescriptor.AddProperty("RowBorderWidth", this.GridRowBorderWidth);									// Row border width
			calendarGridDescriptor.AddProperty("ColsCount", ColumnCount);																// Columns count
			calendarGridDescriptor.AddProperty("VSepBorderWidth", this.GridColumnSeparatorBorderWidth);			// Border width of vertical separator
			calendarGridDescriptor.AddProperty("VSepWidth", this.GridColumnSeparatorWidth);									// Width of vertical separator
			calendarGridDescriptor.AddProperty("ServerUTCOffset", TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).TotalMinutes);
			calendarGridDescriptor.AddProperty("GridStartDate", startDate.ToString(@"yyyy.M.d.H.m.s", CultureInfo.InvariantCulture));
			calendarGridDescriptor.AddProperty("GridEndDate", endDate.ToString(@"yyyy.M.d.H.m.s", CultureInfo.InvariantCulture));
			// Source ids are collected in column order. With no sources the list is empty, even
			// though the grid still renders one placeholder column.
			var eventSources = new List<string>();
			if (ItemSources != null)
			{
				foreach (var itemSource in ItemSources)
				{
					eventSources.Add(itemSource.SourceUid);
				}
			}

			calendarGridDescriptor.AddProperty("EventSources", eventSources.ToArray());

			// Create main view descriptor
			var gridviewDescriptor = new ScriptComponentDescriptor("PriradorCalendar.MultiSourceView");
			gridviewDescriptor.ID = this.ClientID + "_CalendarView";
			gridviewDescriptor.AddComponentProperty("EventsManager", eventManagerDescriptor.ID);
			gridviewDescriptor.AddComponentProperty("CalendarGrid", calendarGridDescriptor.ID);
			gridviewDescriptor.AddProperty("EventOwnerId", this.ClientID + "_EventOwner");
			gridviewDescriptor.AddProperty("ScrollContainerId", this.ClientID + "_Scroller");
			gridviewDescriptor.AddProperty("SelectionDivId", this.ClientID + "_SelectionDiv");
			gridviewDescriptor.AddProperty("EventTemplate", EventTemplate);
			gridviewDescriptor.AddProperty("EventMapping", EventMapping);
			gridviewDescriptor.AddProperty("OR", this.ReadOnly);
			gridviewDescriptor.AddProperty("ClientID", this.ClientID);

			// Create event bar descriptor if event bar is visible
			if (ShowEventBar)
			{
				// Create event bar grid descriptor

				var eventBarGridDescriptor = new ScriptComponentDescriptor("PriradorCalendar.MultiSourceEventBarGrid");
				eventBarGridDescriptor.ID = this.ClientID + "_EventBarGrid";
				eventBarGridDescriptor.AddProperty("ContainerId", this.ClientID + "_EventBarGrid");
				eventBarGridDescriptor.AddProperty("ScrollContainerId", this.ClientID + "_EventBarScroller");
				eventBarGridDescriptor.AddProperty("EventHeight", this.EventBarEventHeight);														// Event height in event bar.
				eventBarGridDescriptor.AddProperty("EventPadding", this.EventBarEventsVerticalPadding);									// Horizontal margin in pixels
				eventBarGridDescriptor.AddProperty("ColsCount", ColumnCount);																// Columns count
				eventBarGridDescriptor.AddProperty("VSepBorderWidth", this.GridColumnSeparatorBorderWidth);			// Border width of vertical separator
				eventBarGridDescriptor.AddProperty("VSepWidth", this.GridColumnSeparatorWidth);									// Width of vertical separator
				eventBarGridDescriptor.AddProperty("ServerUTCOffset", TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).TotalMinutes);

				eventBarGridDescriptor.AddProperty("EventSources", eventSources.ToArray());

				// The event bar always spans the whole selected day, from 00:00:00 to 23:59:59,
				// not just the working hours.
				var startOfDay = new DateTime(startDate.Year, startDate.Month, startDate.Day, 0, 0, 0);
				eventBarGridDescriptor.AddProperty("GridStartDate", startOfDay.ToString(@"yyyy.M.d.H.m.s", CultureInfo.InvariantCulture));
				var endOfDay = new DateTime(endDate.Year, endDate.Month, endDate.Day, 23, 59, 59);
				eventBarGridDescriptor.AddProperty("GridEndDate", endOfDay.ToString(@"yyyy.M.d.H.m.s", CultureInfo.InvariantCulture));
				eventBarGridDescriptor.AddComponentProperty("EventsManager", eventManagerDescriptor.ID);
				eventBarGridDescriptor.AddComponentProperty("MainViewGrid", calendarGridDescriptor.ID);

				// Create event bar view
				var eventBarViewDescriptor = new ScriptComponentDescriptor("PriradorCalendar.MultiSourceEventBar");
				eventBarViewDescriptor.ID = this.ClientID + "_CalendarEventBarView";
				eventBarViewDescriptor.AddComponentProperty("EventsManager", eventManagerDescriptor.ID);
				eventBarViewDescriptor.AddComponentProperty("EventBarGrid", eventBarGridDescriptor.ID);
				eventBarViewDescriptor.AddProperty("EventOwnerId", this.ClientID + "_EventBarEventOwner");
				eventBarViewDescriptor.AddProperty("ScrollContainerId", this.ClientID + "_EventBarScroller");
				eventBarViewDescriptor.AddProperty("SelectionDivId", this.ClientID + "_EventBarSelectionDiv");
				eventBarViewDescriptor.AddProperty("EventTemplate", EventBarEventTemplate);
				eventBarViewDescriptor.AddProperty("EventMapping", EventBarEventMapping);
				eventBarViewDescriptor.AddProperty("OR", this.ReadOnly);
				eventBarViewDescriptor.AddProperty("MaxHeight", EventBarMaxHeight);
				// True only for a positive EventBarStyle height, the same test that makes
				// RenderEventBarPanel use a fixed, scrolling height.
				eventBarViewDescriptor.AddProperty("StrictGridHeight",
					EventBarStyle != null && EventBarStyle.Height.Value > 0);
				eventBarViewDescriptor.AddProperty("ClientID", this.ClientID);

				// The events manager comes first, ahead of every component that references its ID.
				return new ScriptDescriptor[] { eventManagerDescriptor, calendarGridDescriptor, gridviewDescriptor, eventBarGridDescriptor, eventBarViewDescriptor };
			}

			return new ScriptDescriptor[] { eventManagerDescriptor, calendarGridDescriptor, gridviewDescriptor };
		}

		/// <summary>
		/// Get script references.
		/// </summary>
		/// <returns></returns>
		public IEnumerable<ScriptReference> GetScriptReferences()
		{
			// The scripts are embedded resources of the assembly named in thisAssembly.
			var refEventsManagerMultiDay = new ScriptReference("Prirador.SharePoint.PriradorCalendar.Resources.Scripts.PriradorCalendar_EventsManagerMultiSource.js", thisAssembly);
			var refMultiSource = new ScriptReference("Prirador.SharePoint.PriradorCalendar.Resources.Scripts.PriradorCalendar_MultiSource.js", thisAssembly);
			var refEventBarMultiIDay = new ScriptReference("Prirador.SharePoint.PriradorCalendar.Resources.Scripts.PriradorCalendar_EventBarMultiSource.js", thisAssembly);

			// Files are listed in the order events manager, event bar, multi-source view.
			return new ScriptReference[] { refEventsManagerMultiDay, refEventBarMultiIDay, refMultiSource };
		}

		#endregion

		#region Private fields
		/// <summary>
		/// The CalendarExtension value is not persisted; see the property above.
		/// </summary>
		private object calendarExtension;

		/// <summary>
		/// The full assembly name is what ScriptReference needs to locate the embedded script
		/// resources.
		/// </summary>
		private string thisAssembly = Assembly.GetExecutingAssembly().FullName;

		/// <summary>
		/// Each control instance creates its own resource managers, for HTML templates, item
		/// mappings and exception messages.
		/// </summary>
		ResourceManager htmlTemplates = new ResourceManager("Prirador.SharePoint.PriradorCalendar.Resources.ItemHtmlTemplates", Assembly.GetExecutingAssembly());
		ResourceManager itemMappings = new ResourceManager("Prirador.SharePoint.PriradorCalendar.Resources.ItemMappings", Assembly.GetExecutingAssembly());
		ResourceManager exceptionManager = new ResourceManager("Prirador.SharePoint.PriradorCalendar.Resources.ExceptionMessages", Assembly.GetExecutingAssembly());
		
		/// <summary>
		/// Assigned in OnPreRender and read in Render; it stays null in design mode or when
		/// SkipScrollPadding is set.
		/// </summary>
		private ScriptManager scriptManager;
		
		private TableItemStyle timeColumnStyle;
		private Style gridStyle;
		private TableItemStyle headerStyle;
		private Style eventBarStyle;
		/// <summary>
		/// This backs SkipScrollPadding.
		/// </summary>
		private bool _designMode;
		#endregion
	}
}
