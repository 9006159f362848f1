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
		/// Copies the year view options edited in the tool part's template back onto the selected
		/// CalendarWebPart, then calls the base ApplyChanges so the template is reloaded from the
		/// saved values. SyncChanges refreshes the web part, and TemplateFileName names the
		/// template the base class loads.
		/// </summary>
		internal class YearToolPart : WebPartToolPartTemplateBase
		{
				public YearToolPart()
				{
						base.UseDefaultStyles = true;
						base.AllowMinimize = true;
						this.ChromeType = PartChromeType.None;
				}

				public override void ApplyChanges()
				{
						CalendarWebPart calendarWebPart = (CalendarWebPart)base.ParentToolPane.SelectedWebPart;
						CalendarToolPartTemplateBase calendarToolPartTemplateBase = this.FindControl("PropertiesTemplate") as CalendarToolPartTemplateBase;

						// These boolean and month-count parses are unguarded, so a missing or
						// malformed value throws and the remaining assignments are skipped.
						calendarWebPart.YearShowHeader = Boolean.Parse(calendarToolPartTemplateBase.Properties["YearShowHeader"].ToString());
						calendarWebPart.YearShowYearOnFirstMonth = Boolean.Parse(calendarToolPartTemplateBase.Properties["YearShowYearOnFirstMonth"].ToString());
						calendarWebPart.YearMonthInRow = Int32.Parse(calendarToolPartTemplateBase.Properties["YearMonthInRow"].ToString());
						calendarWebPart.YearMonthInYear = Int32.Parse(calendarToolPartTemplateBase.Properties["YearMonthInYear"].ToString());
						// Heights and colours are optional: on a parse failure the exception is
						// swallowed and the web part keeps its previous value.
						try
						{
								calendarWebPart.YearItemHeight = Int32.Parse(calendarToolPartTemplateBase.Properties["YearItemHeight"].ToString());
						}
						catch {}
						try
						{
								calendarWebPart.YearHeight = Int32.Parse(calendarToolPartTemplateBase.Properties["YearHeight"].ToString());
						}
						catch {}
						// Copied as text with no parsing; a missing entry still throws at the
						// lookup.
						calendarWebPart.YearMoreItemsText = calendarToolPartTemplateBase.Properties["YearMoreItemsText"].ToString();
						try
						{
								calendarWebPart.YearSelectedYearBackgroundColor = Utilities.ParseRgbToArgb(calendarToolPartTemplateBase.Properties["YearSelectedYearBackgroundColor"].ToString());
						}
						catch {}
						try
						{
								calendarWebPart.YearTodayBackgroundColor = Utilities.ParseRgbToArgb(calendarToolPartTemplateBase.Properties["YearTodayBackgroundColor"].ToString());
						}
						catch {}
						calendarWebPart.YearShowDatesRange = Boolean.Parse(calendarToolPartTemplateBase.Properties["YearShowDatesRange"].ToString());
						// Must come last so the template is reloaded from the values just written.
						base.ApplyChanges();
				}

				public override void SyncChanges()
				{
						((CalendarWebPart)base.ParentToolPane.SelectedWebPart).Refresh();
				}

				public override void CancelChanges()
				{
				}

				public override string TemplateFileName
				{
						get
						{
								return "YearToolPartTemplate.ascx";
						}
				}
		}
}
