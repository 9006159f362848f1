using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
 
using System.Drawing;
using System.Xml.Serialization;
using System.Web.Script.Serialization;
using Prirador.SharePoint.Calendar;
using Prirador.SharePoint.Calendar.Templates;

namespace Prirador.SharePoint.Calendar
{
		/// <summary>
		/// Base for the calendar's tool parts that host a user-control template and move settings
		/// between it and the selected CalendarWebPart. Properties builds a string-keyed snapshot
		/// of the web part's settings, and CreateChildControls loads the template named by
		/// TemplateFileName and hands it that snapshot. A derived ApplyChanges writes edited values
		/// back, then calls this ApplyChanges, which rebuilds the snapshot, reloads the template
		/// and flags a refresh for OnPreRender. OnInit ensures a ScriptManager and a localization
		/// exist, and OnPreRender fills in the collapsible section markup around the template.
		/// </summary>
		internal abstract class WebPartToolPartTemplateBase : ToolPart
		{
				/// <summary>
				/// Cached snapshot, built on the first read of Properties and reset to null by
				/// ApplyChanges.
				/// </summary>
				private Dictionary<string, object> _properties;
				/// <summary>
				/// Assigned in CreateChildControls; while it is null, OnPreRender leaves the title
				/// unlocalized.
				/// </summary>
				private CalendarToolPartTemplateBase _template;
				/// <summary>
				/// Set by ApplyChanges so that OnPreRender pushes the reloaded values into the
				/// template's controls.
				/// </summary>
				private bool _propertiesReloaded;
				/// <summary>
				/// Read only in CreateChildControls, so a change made after the child controls
				/// exist has no effect.
				/// </summary>
				private bool _wrapTemplateHtml = true; 

				/// <summary>
				/// The loaded control must derive from CalendarToolPartTemplateBase, or the cast in
				/// CreateChildControls throws.
				/// </summary>
				public abstract string TemplateFileName
				{
						get;
				}

				/// <summary>
				/// Every value is read from the web part on first access and cached; later changes
				/// to the web part show up only after ApplyChanges clears the cache.
				/// </summary>
				public virtual Dictionary<string, object> Properties
				{
						get
						{
								if (this._properties == null)
								{
										CalendarWebPart calendarWebPart = (CalendarWebPart)base.ParentToolPane.SelectedWebPart;
										this._properties = new Dictionary<string, object>();
										// The configuration objects here are stored as the web
										// part returns them, while value-type settings further
										// down are converted to strings.
										this._properties.Add("DataSourceConfig", calendarWebPart.DataSourceConfig);
										this._properties.Add("ShowTabsParameters", calendarWebPart.ShowTabsParameters);
										this._properties.Add("DefaultCalendarView", calendarWebPart.DefaultCalendarView);
										// Booleans are stored as lowercase "true" or "false",
										// which Boolean.Parse in the derived ApplyChanges methods
										// reads back.
										this._properties.Add("DrillDownEnabled", calendarWebPart.DrillDownEnabled.ToString().ToLower());
										this._properties.Add("ShowLegend", calendarWebPart.ShowLegend.ToString().ToLower());
										this._properties.Add("ETF", calendarWebPart.ETF);
										this._properties.Add("EDF", calendarWebPart.EDF);
										this._properties.Add("LegendItemWidth", calendarWebPart.LegendItemWidth.ToString());
										this._properties.Add("TooltipWidth", calendarWebPart.TooltipWidth.ToString());
										this._properties.Add("SaveLastView", calendarWebPart.SaveLastView.ToString().ToLower());
										this._properties.Add("Localization", calendarWebPart.Localization.ToString());
										this._properties.Add("WPTheme", calendarWebPart.WPTheme.ToString());
										this._properties.Add("ShowUserDataSourceFilter", calendarWebPart.ShowUserDataSourceFilter.ToString().ToLower());
										this._properties.Add("DayStartHour", calendarWebPart.DayStartHour.ToString());
										this._properties.Add("DayEndHour", calendarWebPart.DayEndHour.ToString());
										this._properties.Add("MultidayFirstDayOfWeek", calendarWebPart.MultidayFirstDayOfWeek.ToString());
										this._properties.Add("MultidayRowsPerHour", calendarWebPart.MultidayRowsPerHour.ToString());
										this._properties.Add("MultidayGridRowHeight", calendarWebPart.MultidayGridRowHeight.ToString());
										this._properties.Add("MultidayHeight", calendarWebPart.MultidayHeight.ToString());
										this._properties.Add("MultidayTimeLabelsPerHour", calendarWebPart.MultidayTimeLabelsPerHour.ToString());
										this._properties.Add("MultiDayShowHeader", calendarWebPart.MultiDayShowHeader.ToString().ToLower());
										this._properties.Add("MultiDayShowEventBar", calendarWebPart.MultiDayShowEventBar.ToString().ToLower());
										this._properties.Add("MultiDayEventBarOnly", calendarWebPart.MultiDayEventBarOnly.ToString().ToLower());
										// Colours are kept on the web part as ARGB integers and
										// exposed as "rgb(r,g,b)" with alpha dropped; for example
										// the ARGB value 0xFFFF8000 becomes "rgb(255,128,0)".
										Color color = Color.FromArgb(calendarWebPart.MultidayTodayBackgroundColor);
										this._properties.Add("MultidayTodayBackgroundColor", string.Format("rgb({0},{1},{2})", color.R, color.G, color.B));
										color = Color.FromArgb(calendarWebPart.MultidayHeaderTodayBackgroundColor);
										this._properties.Add("MultidayHeaderTodayBackgroundColor", string.Format("rgb({0},{1},{2})", color.R, color.G, color.B));
										this._properties.Add("MultidayShowZeroInTimeString", calendarWebPart.MultidayShowZeroInTimeString.ToString().ToLower());
										this._properties.Add("MultidayShowTimeString", calendarWebPart.MultidayShowTimeString.ToString().ToLower());
										this._properties.Add("MultidayHeaderFormat", calendarWebPart.MultidayHeaderFormat);
										this._properties.Add("MultidayLeftColumnTimeFormat", calendarWebPart.MultidayLeftColumnTimeFormat);
										this._properties.Add("MonthFirstDayOfWeek", calendarWebPart.MonthFirstDayOfWeek.ToString());
										this._properties.Add("MonthDisplayMode", calendarWebPart.MonthDisplayMode.ToString());
										this._properties.Add("MonthShowHeader", calendarWebPart.MonthShowHeader.ToString().ToLower());
										this._properties.Add("MonthShowMonthNameOnFirstDay", calendarWebPart.MonthShowMonthNameOnFirstDay.ToString().ToLower());
										this._properties.Add("MonthShowWeekends", calendarWebPart.MonthShowWeekends.ToString().ToLower());
										this._properties.Add("MonthShowEventTime", calendarWebPart.MonthShowEventTime.ToString().ToLower());
										this._properties.Add("MonthMoreItemsText", calendarWebPart.MonthMoreItemsText);
										this._properties.Add("MonthWeeksInMonth", calendarWebPart.MonthWeeksInMonth.ToString());
										this._properties.Add("MonthItemHeight", calendarWebPart.MonthItemHeight.ToString());
										this._properties.Add("MonthHeight", calendarWebPart.MonthHeight.ToString());
										color = Color.FromArgb(calendarWebPart.MonthSelectedMonthBackgroundColor);
										this._properties.Add("MonthSelectedMonthBackgroundColor", string.Format("rgb({0},{1},{2})", color.R, color.G, color.B));
										color = Color.FromArgb(calendarWebPart.MonthTodayBackgroundColor);
										this._properties.Add("MonthTodayBackgroundColor", string.Format("rgb({0},{1},{2})", color.R, color.G, color.B));
										this._properties.Add("YearShowHeader", calendarWebPart.YearShowHeader.ToString().ToLower());
										this._properties.Add("YearShowYearOnFirstMonth", calendarWebPart.YearShowYearOnFirstMonth.ToString().ToLower());
										this._properties.Add("YearMonthInRow", calendarWebPart.YearMonthInRow.ToString());
										this._properties.Add("YearMonthInYear", calendarWebPart.YearMonthInYear.ToString());
										this._properties.Add("YearItemHeight", calendarWebPart.YearItemHeight.ToString());
										this._properties.Add("YearHeight", calendarWebPart.YearHeight.ToString());
										this._properties.Add("YearMoreItemsText", calendarWebPart.YearMoreItemsText.ToString());
										color = Color.FromArgb(calendarWebPart.YearSelectedYearBackgroundColor);
										this._properties.Add("YearSelectedYearBackgroundColor", string.Format("rgb({0},{1},{2})", color.R, color.G, color.B));
										color = Color.FromArgb(calendarWebPart.YearTodayBackgroundColor);
										this._properties.Add("YearTodayBackgroundColor", string.Format("rgb({0},{1},{2})", color.R, color.G, color.B));
										this._properties.Add("YearShowDatesRange", calendarWebPart.YearShowDatesRange.ToString().ToLower());
										this._properties.Add("TaskShowHeader", calendarWebPart.TaskShowHeader.ToString().ToLower());
										this._properties.Add("TaskDaysDaysCount", calendarWebPart.TaskDaysDaysCount.ToString());
										this._properties.Add("TaskHoursDaysCount", calendarWebPart.TaskHoursDaysCount.ToString());
										this._properties.Add("TaskColumnsPerHour", calendarWebPart.TaskColumnsPerHour.ToString());
										this._properties.Add("TaskDayStartHour", calendarWebPart.TaskDayStartHour.ToString());
										this._properties.Add("TaskDayEndHour", calendarWebPart.TaskDayEndHour.ToString());
										this._properties.Add("TaskFirstDayOfWeek", calendarWebPart.TaskFirstDayOfWeek.ToString());
										this._properties.Add("TaskItemHeight", calendarWebPart.TaskItemHeight.ToString());
										this._properties.Add("TaskItemsPadding", calendarWebPart.TaskItemsPadding.ToString());
										color = Color.FromArgb(calendarWebPart.TaskTodayBackgroundColor);
										this._properties.Add("TaskTodayBackgroundColor", string.Format("rgb({0},{1},{2})", color.R, color.G, color.B));
										color = Color.FromArgb(calendarWebPart.TaskHeaderTodayBackgroundColor);
										this._properties.Add("TaskHeaderTodayBackgroundColor", string.Format("rgb({0},{1},{2})", color.R, color.G, color.B));
										// Dictionary.Add throws on a repeated key, so each setting
										// must use a key not already added above.
										this._properties.Add("AllowedGroups", calendarWebPart.AllowedGroups);
										this._properties.Add("AllowedUsers", calendarWebPart.AllowedUsers);
								}
								return this._properties;
						}
				}

				public bool WrapTemplateHtml
				{
						get
						{
								return this._wrapTemplateHtml;
						}
						set
						{
								this._wrapTemplateHtml = value;
						}
				}

				/// <summary>
				/// A page without a ScriptManager gets one with partial rendering, script
				/// globalization and script localization enabled; inside a WebPartPreview none is
				/// added.
				/// </summary>
				protected override void OnInit(EventArgs e)
				{
						base.OnInit(e);
						ScriptManager scriptManager = ScriptManager.GetCurrent(this.Page);
						bool isPreview = this.Parent is WebPartPreview;
						if (scriptManager == null && !isPreview)
						{
								scriptManager = new ScriptManager
								{
										EnablePartialRendering = true,
										EnableScriptGlobalization = true,
										EnableScriptLocalization = true
								};
								// The startup script records the form's original action in
								// _spOriginalFormAction and sets _spSuppressFormOnSubmitWrapper in
								// the browser.
								ScriptManager.RegisterStartupScript(this, typeof(CalendarWebPart), "UpdatePanelFixup", "\r\n_spOriginalFormAction = document.forms[0].action; \r\n_spSuppressFormOnSubmitWrapper=true;\r\n", true);
								if (this.Page.Form != null)
								{
										string text = this.Page.Form.Attributes["onsubmit"];
										// Dropping the leading return means the wrapper's return
										// value no longer decides whether the form is submitted.
										if (!string.IsNullOrEmpty(text) && text == "return _spFormOnSubmitWrapper();")
										{
												this.Page.Form.Attributes["onsubmit"] = "_spFormOnSubmitWrapper();";
										}
										// Inserted at index 0 so the ScriptManager comes before
										// every other control in the form.
										this.Page.Form.Controls.AddAt(0, scriptManager);
										Utilities.SetCurrentLocalization("1033.English");
								}
						}
						// If no localization has been stored in the request's items by this point,
						// "1033.English" is set as the default.
						if (!HttpContext.Current.Items.Contains("__CurrentCalendarLocalization"))
						{
								Utilities.SetCurrentLocalization("1033.English");
						}
				}

				protected override void OnPreRender(EventArgs e)
				{
						// After ApplyChanges has reloaded the template's values, its controls are
						// refreshed here so the page shows them.
						if (this._propertiesReloaded)
						{
								CalendarToolPartTemplateBase calendarToolPartTemplateBase = (CalendarToolPartTemplateBase)this.FindControl("PropertiesTemplate");
								if (calendarToolPartTemplateBase != null)
								{
										calendarToolPartTemplateBase.RefreshControls();
								}
						}
						// litBeginHtml exists only when WrapTemplateHtml was true during
						// CreateChildControls.
						Literal literal = (Literal)this.FindControl("litBeginHtml");
						if (literal != null)
						{
								literal.Text = "\r\n\t<div>\r\n\t<table cellspacing=\"0\" cellpadding=\"0\" border=\"0\" style=\"width:0px; width:100%;border-Expand:Expand;\">\r\n\t <tr>\r\n\t  <td>\r\n\t\t\t\t<div class=\"UserSectionTitle\"><a id=\"{0}_DataSourceCategory_IMAGEANCHOR\" TabIndex=\"0\" onkeydown='MSOMenu_KeyboardClick(this, 13, 32);' \r\n\t\t\t\t\tstyle='cursor:hand' \r\n\t\t\t\t\tonclick=\"javascript:MSOTlPn_ToggleDisplay('{0}_DataSourceCategory', '{0}_DataSourceCategory_IMAGE', '{0}_DataSourceCategory_ANCHOR', 'Expand category: {{0}}', 'Expand category: {{0}}','{0}_DataSourceCategory_IMAGEANCHOR');\" \r\n\t\t\t\t\ttitle=\"Expand category: {{0}}\">&nbsp;<img id=\"{0}_DataSourceCategory_IMAGE\" alt=\"Expand category: {{0}}\" border=\"0\" src=\"/_layouts/15/images/TPMax2.gif\" /> \r\n\t\t\t\t\t</a>\r\n\t\t\t\t\t<a TabIndex=\"-1\" \r\n\t\t\t\t\t\tonkeydown='MSOMenu_KeyboardClick(this, 13, 32);' \r\n\t\t\t\t\t\tid=\"{0}_DataSourceCategory_ANCHOR\" \r\n\t\t\t\t\t\tstyle='cursor:hand' \r\n\t\t\t\t\t\tonclick=\"javascript:MSOTlPn_ToggleDisplay('{0}_DataSourceCategory', '{0}_DataSourceCategory_IMAGE', '{0}_DataSourceCategory_ANCHOR', 'Expand category: {{0}}', 'Expand category: {{0}}','{0}_DataSourceCategory_IMAGEANCHOR');\" \r\n\t\t\t\t\t\ttitle=\"Expand category: {{0}}\">&nbsp;&nbsp;{{0}}</a>\r\n\t\t\t\t</div>\r\n\t\t\t</td>\r\n\t\t</tr>\r\n\t</table>\r\n\t<div id=\"{0}_DataSourceCategory\" style=\"display:none;\">\r\n\t\t<table cellspacing=\"0\" border=\"0\" style=\"border-width:0px;width:100%;border-Expand:Expand;\">";
								// Formatting runs twice: the first pass puts ClientID into each
								// {0} and turns each {{0}} into {0}, and the second puts the title
								// there. With ClientID "tp1" and title "Month", ids become
								// "tp1_DataSourceCategory" and tooltips read "Expand category:
								// Month".
								literal.Text = string.Format(literal.Text, this.ClientID);
								string title = string.Empty;
								// The title stays empty, leaving a blank heading, when Title is
								// empty or no template was loaded.
								if (!string.IsNullOrEmpty(this.Title) && this._template != null)
								{
										title = Utilities.GetLocalizedString(this.Title);
								}
								literal.Text = string.Format(literal.Text, title);
						}
						else if (!string.IsNullOrEmpty(this.Title) && this._template != null)
						{
								// Without the wrapper markup, the Title itself is replaced by its
								// localized text.
								this.Title = Utilities.GetLocalizedString(this.Title);
						}
						base.OnPreRender(e);
				}

				/// <summary>
				/// Controls are added in this order: opening markup, template, closing markup. The
				/// closing literal ends the table and category div that litBeginHtml's text opens,
				/// so the two literals are added together or not at all.
				/// </summary>
				protected override void CreateChildControls()
				{
						base.CreateChildControls();
						Literal literal = new Literal();
						// Its text is filled in OnPreRender, once ClientID and the localized title
						// are known.
						literal.ID = "litBeginHtml";
						Literal literal2 = new Literal();
						literal2.Text = "\r\n    </table>\r\n</div>";
						if (this.WrapTemplateHtml)
						{
								this.Controls.Add(literal);
						}
						this._template = (CalendarToolPartTemplateBase)this.Page.LoadControl(string.Format("~/_controltemplates/15/Prirador.Calendar/{0}", this.TemplateFileName));
						// The derived ApplyChanges methods and OnPreRender locate the template by
						// this ID.
						this._template.ID = "PropertiesTemplate";
						// Reading Properties here builds the snapshot if it is not cached yet.
						this._template.LoadProperties(this.Properties);
						this.Controls.Add(this._template);
						if (this.WrapTemplateHtml)
						{
								this.Controls.Add(literal2);
						}
				}

				/// <summary>
				/// Derived classes call this after writing their values to the web part, so the
				/// rebuilt snapshot shows normalised values such as the reset rows per hour. If the
				/// template is not found, nothing is reloaded and no refresh is flagged.
				/// </summary>
				public override void ApplyChanges()
				{
						CalendarToolPartTemplateBase calendarToolPartTemplateBase = this.FindControl("PropertiesTemplate") as CalendarToolPartTemplateBase;
						if (calendarToolPartTemplateBase != null)
						{
								this._properties = null;
								calendarToolPartTemplateBase.LoadProperties(this.Properties);
								this._propertiesReloaded = true;
						}
						base.ApplyChanges();
				}
		}
}
