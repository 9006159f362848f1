using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
 
using System.Xml.Serialization;
using System.Web.Script.Serialization;
using Prirador.SharePoint.Calendar;
using Prirador.SharePoint.Calendar.Templates;

namespace Prirador.SharePoint.Calendar
{
		/// <summary>
		/// Copies the multi-day view options edited in the tool part's template back onto the
		/// selected CalendarWebPart. ApplyChanges reads each value as a string from the template's
		/// Properties dictionary and parses it into the matching web part property. It corrects an
		/// inconsistent rows/labels combination, then calls the base ApplyChanges so the template
		/// is reloaded from the updated web part. SyncChanges refreshes the web part, and the base
		/// class loads the template named by TemplateFileName.
		/// </summary>
		internal class MultiDayToolPart : WebPartToolPartTemplateBase
		{
				public MultiDayToolPart()
				{
						base.UseDefaultStyles = true;
						base.AllowMinimize = true;
						this.ChromeType = PartChromeType.None;
				}

				public override void ApplyChanges()
				{
						CalendarWebPart calendarWebPart = (CalendarWebPart)base.ParentToolPane.SelectedWebPart;
						// The template is found by the ID "PropertiesTemplate" that the base class
						// assigns in CreateChildControls; the unguarded parses below throw if a
						// value is missing or is not a valid number or boolean, and the remaining
						// assignments are then skipped.
						CalendarToolPartTemplateBase calendarToolPartTemplateBase = this.FindControl("PropertiesTemplate") as CalendarToolPartTemplateBase;

						calendarWebPart.DayStartHour = Int32.Parse(calendarToolPartTemplateBase.Properties["DayStartHour"].ToString());
						calendarWebPart.DayEndHour = Int32.Parse(calendarToolPartTemplateBase.Properties["DayEndHour"].ToString());
						calendarWebPart.MultidayFirstDayOfWeek = Int32.Parse(calendarToolPartTemplateBase.Properties["MultidayFirstDayOfWeek"].ToString());
						calendarWebPart.MultidayRowsPerHour = Int32.Parse(calendarToolPartTemplateBase.Properties["MultidayRowsPerHour"].ToString());
						// Heights are optional: if parsing fails the exception is swallowed and
						// the web part keeps its previous height.
						try
						{
								calendarWebPart.MultidayGridRowHeight = Int32.Parse(calendarToolPartTemplateBase.Properties["MultidayGridRowHeight"].ToString());
						}
						catch {}
						try
						{
								calendarWebPart.MultidayHeight = Int32.Parse(calendarToolPartTemplateBase.Properties["MultidayHeight"].ToString());
						}
						catch {}
						// A header or time format that cannot be read, such as a missing entry, is
						// stored as String.Empty.
						try
						{
								calendarWebPart.MultidayHeaderFormat = calendarToolPartTemplateBase.Properties["MultidayHeaderFormat"].ToString();
						}
						catch
						{
								calendarWebPart.MultidayHeaderFormat = String.Empty;
						}
						try
						{
								calendarWebPart.MultidayLeftColumnTimeFormat = calendarToolPartTemplateBase.Properties["MultidayLeftColumnTimeFormat"].ToString();
						}
						catch
						{
								calendarWebPart.MultidayLeftColumnTimeFormat = String.Empty;
						}
						calendarWebPart.MultidayTimeLabelsPerHour = Int32.Parse(calendarToolPartTemplateBase.Properties["MultidayTimeLabelsPerHour"].ToString());

						// The label count must not exceed rows per hour and must divide it evenly;
						// otherwise both revert to 2 rows and 1 label. For example 4 rows with 2
						// labels is kept, while 4 rows with 3 labels (4 % 3 = 1) or 2 rows with 4
						// labels is reset.
						if (calendarWebPart.MultidayTimeLabelsPerHour > calendarWebPart.MultidayRowsPerHour || calendarWebPart.MultidayRowsPerHour % calendarWebPart.MultidayTimeLabelsPerHour > 0 )
						{
								calendarWebPart.MultidayRowsPerHour = 2;
								calendarWebPart.MultidayTimeLabelsPerHour = 1;
						}

						calendarWebPart.MultiDayShowHeader = Boolean.Parse(calendarToolPartTemplateBase.Properties["MultiDayShowHeader"].ToString());
						calendarWebPart.MultiDayShowEventBar = Boolean.Parse(calendarToolPartTemplateBase.Properties["MultiDayShowEventBar"].ToString());
						calendarWebPart.MultiDayEventBarOnly = Boolean.Parse(calendarToolPartTemplateBase.Properties["MultiDayEventBarOnly"].ToString());
						// Colours sit in the template as "rgb(r,g,b)" text, as the base class
						// formats them; if conversion fails the previous colour stays.
						try
						{
								calendarWebPart.MultidayTodayBackgroundColor = Utilities.ParseRgbToArgb(calendarToolPartTemplateBase.Properties["MultidayTodayBackgroundColor"].ToString());
						}
						catch {}
						try
						{
								calendarWebPart.MultidayHeaderTodayBackgroundColor = Utilities.ParseRgbToArgb(calendarToolPartTemplateBase.Properties["MultidayHeaderTodayBackgroundColor"].ToString());
						}
						catch {}
						calendarWebPart.MultidayShowZeroInTimeString = Boolean.Parse(calendarToolPartTemplateBase.Properties["MultidayShowZeroInTimeString"].ToString());
						calendarWebPart.MultidayShowTimeString = Boolean.Parse(calendarToolPartTemplateBase.Properties["MultidayShowTimeString"].ToString());
						// Must run after all assignments: the base clears its cached snapshot and
						// reloads the template from these new web part values, including any reset
						// rows and labels.
						base.ApplyChanges();
				}

				public override void SyncChanges()
				{
						((CalendarWebPart)base.ParentToolPane.SelectedWebPart).Refresh();
				}

				public override void CancelChanges()
				{
				}

				/// <summary>
				/// The base class loads this file from ~/_controltemplates/15/Prirador.Calendar/.
				/// </summary>
				public override string TemplateFileName
				{
						get
						{
								return "MultiDayToolPartTemplate.ascx";
						}
				}
		}
}
