/*
 * Holds the shared settings of a SharePoint calendar web part and turns them into a loaded
 * calendar template. The properties are stored once for every user of the page and are edited
 * through the tool parts that GetToolParts returns. On each build, CreateChildControls loads the
 * template control, and SetUpTemplate copies every property that matches by name onto it through
 * reflection and attaches JSON and script describing this part and its data sources. A licence
 * check then decides whether the calendar or only a licence banner is visible. Refresh forces that
 * build to run again after settings change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using Prirador.SharePoint.Calendar.Templates;
using ShowTabsParameters = Prirador.SharePoint.MiniCalendar.ShowTabsParameters;

namespace Prirador.SharePoint.Calendar
{
    /// <summary>
    /// The Calendar web part (written from its callers: the tool parts, the services, the handler and the
    /// Exchange form). It keeps the settings, shows them through the calendar template
    /// (CalendarTemplate.ascx, a CalendarTemplateBase holding PriradorSharepointCalendar) and is edited
    /// by the tool parts. Properties of the same name are handed to the template as they are.
    /// </summary>
    public class CalendarWebPart : Microsoft.SharePoint.WebPartPages.WebPart
    {
        /// <summary>
        /// Loaded by CreateChildControls and cast to CalendarTemplateBase, so the control at this
        /// path must derive from that class or the cast throws InvalidCastException.
        /// </summary>
        internal const string TemplatePath = "~/_controltemplates/15/Prirador.Calendar/CalendarTemplate.ascx";
        internal const string EventsServicePath = "/_vti_bin/Prirador.Calendar/DataService.asmx";

        /// <summary>
        /// Shared scope stores one value for all users; the initializer gives each new part its own
        /// empty source list rather than a null config.
        /// </summary>
        [Personalizable(PersonalizationScope.Shared)] public DataSourceConfig DataSourceConfig { get; set; } = new DataSourceConfig { DataSources = new List<DataSourceSetting>() };
        /// <summary>
        /// Has no initializer, so it stays null until a tool part sets it, and SetUpTemplate copies
        /// that null as it is.
        /// </summary>
        [Personalizable(PersonalizationScope.Shared)] public ShowTabsParameters ShowTabsParameters { get; set; }
        [Personalizable(PersonalizationScope.Shared)] public string DefaultCalendarView { get; set; } = "Month";
        [Personalizable(PersonalizationScope.Shared)] public bool DrillDownEnabled { get; set; } = true;
        [Personalizable(PersonalizationScope.Shared)] public bool ShowLegend { get; set; }
        [Personalizable(PersonalizationScope.Shared)] public string ETF { get; set; } = string.Empty;
        [Personalizable(PersonalizationScope.Shared)] public string EDF { get; set; } = string.Empty;
        [Personalizable(PersonalizationScope.Shared)] public int LegendItemWidth { get; set; } = -1;
        [Personalizable(PersonalizationScope.Shared)] public int TooltipWidth { get; set; } = 300;
        [Personalizable(PersonalizationScope.Shared)] public bool SaveLastView { get; set; } = true;
        [Personalizable(PersonalizationScope.Shared)] public string Localization { get; set; } = "1033.English";
        [Personalizable(PersonalizationScope.Shared)] public string WPTheme { get; set; } = "default";
        [Personalizable(PersonalizationScope.Shared)] public bool ShowUserDataSourceFilter { get; set; } = true;
        [Personalizable(PersonalizationScope.Shared)] public string AllowedGroups { get; set; } = string.Empty;
        [Personalizable(PersonalizationScope.Shared)] public string AllowedUsers { get; set; } = string.Empty;
        /// <summary>
        /// The day start and end hours are plain ints and nothing here checks that they fall in
        /// 0–23 or that the start precedes the end.
        /// </summary>
        [Personalizable(PersonalizationScope.Shared)] public int DayStartHour { get; set; } = 9;
        [Personalizable(PersonalizationScope.Shared)] public int DayEndHour { get; set; } = 18;
        [Personalizable(PersonalizationScope.Shared)] public int MultidayFirstDayOfWeek { get; set; }
        [Personalizable(PersonalizationScope.Shared)] public int MultidayRowsPerHour { get; set; } = 2;
        [Personalizable(PersonalizationScope.Shared)] public int MultidayGridRowHeight { get; set; } = 20;
        [Personalizable(PersonalizationScope.Shared)] public int MultidayHeight { get; set; } = 500;
        [Personalizable(PersonalizationScope.Shared)] public int MultidayTimeLabelsPerHour { get; set; } = 1;
        [Personalizable(PersonalizationScope.Shared)] public bool MultiDayShowHeader { get; set; } = true;
        [Personalizable(PersonalizationScope.Shared)] public bool MultiDayShowEventBar { get; set; } = true;
        [Personalizable(PersonalizationScope.Shared)] public bool MultiDayEventBarOnly { get; set; }
        /// <summary>
        /// Colours are kept as packed ARGB ints, so the personalization store saves a number rather
        /// than a Color.
        /// </summary>
        [Personalizable(PersonalizationScope.Shared)] public int MultidayTodayBackgroundColor { get; set; } = Color.LightYellow.ToArgb();
        /// <summary>
        /// FromArgb with three arguments is fully opaque, so this packs to 0xFF88AACC, which is the
        /// int -7820596.
        /// </summary>
        [Personalizable(PersonalizationScope.Shared)] public int MultidayHeaderTodayBackgroundColor { get; set; } = Color.FromArgb(136, 170, 204).ToArgb();
        [Personalizable(PersonalizationScope.Shared)] public bool MultidayShowZeroInTimeString { get; set; }
        [Personalizable(PersonalizationScope.Shared)] public bool MultidayShowTimeString { get; set; } = true;
        [Personalizable(PersonalizationScope.Shared)] public string MultidayHeaderFormat { get; set; } = string.Empty;
        [Personalizable(PersonalizationScope.Shared)] public string MultidayLeftColumnTimeFormat { get; set; } = string.Empty;
        [Personalizable(PersonalizationScope.Shared)] public int MonthFirstDayOfWeek { get; set; }
        [Personalizable(PersonalizationScope.Shared)] public int MonthDisplayMode { get; set; }
        [Personalizable(PersonalizationScope.Shared)] public bool MonthShowHeader { get; set; } = true;
        [Personalizable(PersonalizationScope.Shared)] public bool MonthShowMonthNameOnFirstDay { get; set; } = true;
        [Personalizable(PersonalizationScope.Shared)] public bool MonthShowWeekends { get; set; } = true;
        [Personalizable(PersonalizationScope.Shared)] public bool MonthShowEventTime { get; set; }
        [Personalizable(PersonalizationScope.Shared)] public string MonthMoreItemsText { get; set; } = "+&nbsp;more&nbsp;";
        [Personalizable(PersonalizationScope.Shared)] public int MonthWeeksInMonth { get; set; } = 6;
        [Personalizable(PersonalizationScope.Shared)] public int MonthItemHeight { get; set; } = 18;
        [Personalizable(PersonalizationScope.Shared)] public int MonthHeight { get; set; } = 500;
        [Personalizable(PersonalizationScope.Shared)] public int MonthSelectedMonthBackgroundColor { get; set; } = Color.Snow.ToArgb();
        [Personalizable(PersonalizationScope.Shared)] public int MonthTodayBackgroundColor { get; set; } = Color.LightYellow.ToArgb();
        [Personalizable(PersonalizationScope.Shared)] public bool YearShowHeader { get; set; } = true;
        [Personalizable(PersonalizationScope.Shared)] public bool YearShowDatesRange { get; set; }
        [Personalizable(PersonalizationScope.Shared)] public bool YearShowYearOnFirstMonth { get; set; } = true;
        [Personalizable(PersonalizationScope.Shared)] public int YearMonthInRow { get; set; } = 3;
        [Personalizable(PersonalizationScope.Shared)] public int YearMonthInYear { get; set; } = 12;
        [Personalizable(PersonalizationScope.Shared)] public int YearItemHeight { get; set; } = 18;
        [Personalizable(PersonalizationScope.Shared)] public int YearHeight { get; set; } = 500;
        [Personalizable(PersonalizationScope.Shared)] public string YearMoreItemsText { get; set; } = "+&nbsp;more&nbsp;";
        [Personalizable(PersonalizationScope.Shared)] public int YearSelectedYearBackgroundColor { get; set; } = Color.White.ToArgb();
        [Personalizable(PersonalizationScope.Shared)] public int YearTodayBackgroundColor { get; set; } = Color.LightYellow.ToArgb();
        [Personalizable(PersonalizationScope.Shared)] public bool TaskShowHeader { get; set; } = true;
        [Personalizable(PersonalizationScope.Shared)] public int TaskDaysDaysCount { get; set; } = 14;
        [Personalizable(PersonalizationScope.Shared)] public int TaskHoursDaysCount { get; set; } = 2;
        [Personalizable(PersonalizationScope.Shared)] public int TaskColumnsPerHour { get; set; } = 1;
        [Personalizable(PersonalizationScope.Shared)] public int TaskDayStartHour { get; set; } = 9;
        [Personalizable(PersonalizationScope.Shared)] public int TaskDayEndHour { get; set; } = 18;
        [Personalizable(PersonalizationScope.Shared)] public int TaskFirstDayOfWeek { get; set; }
        [Personalizable(PersonalizationScope.Shared)] public int TaskItemHeight { get; set; } = 18;
        [Personalizable(PersonalizationScope.Shared)] public int TaskItemsPadding { get; set; } = 2;
        [Personalizable(PersonalizationScope.Shared)] public int TaskTodayBackgroundColor { get; set; } = Color.LightYellow.ToArgb();
        [Personalizable(PersonalizationScope.Shared)] public int TaskHeaderTodayBackgroundColor { get; set; } = Color.FromArgb(136, 170, 204).ToArgb();

        public override ToolPart[] GetToolParts()
        {
            // A fresh set of tool parts is built on every call, in the order they appear here.
            return new ToolPart[] { new DataToolPart(), new SettingsToolPart(), new MultiDayToolPart(), new MonthToolPart(),
                new YearToolPart(), new TaskToolPart(), new AboutToolPart() };
        }

        protected override void OnInit(EventArgs e)
        {
            // The base init runs first; ASP.NET allows one ScriptManager per page, so one is added
            // only if none exists and a form exists to hold it.
            base.OnInit(e);
            // Inserting it at index 0 places it ahead of every other control in the form,
            // including this part.
            if (ScriptManager.GetCurrent(Page) == null && Page.Form != null)
                Page.Form.Controls.AddAt(0, new ScriptManager());
        }

        /// <summary>The template with the settings, behind the licence check: unlicensed, the check's banner is all it shows.</summary>
        protected override void CreateChildControls()
        {
            // Needed because Refresh reruns this method; without clearing, a second template with
            // the same ID would be added beside the first.
            Controls.Clear();
            // The localization is applied before the template is loaded and filled.
            CalendarHelpers.SetCurrentLocalization(Localization);
            CalendarTemplateBase template = (CalendarTemplateBase)Page.LoadControl(TemplatePath);
            // A fixed ID keeps the template's naming container, and so its client IDs, the same
            // across postbacks.
            template.ID = "CalendarTemplate";
            // Settings are copied before the licence check, so hidden controls still hold their
            // values.
            SetUpTemplate(template);
            // On a failed check, each direct child of the template is hidden except the one whose
            // ID is divLicense; nested controls are not visited separately.
            if (!LicensingHelper.CheckLicense(template, true))
                foreach (Control control in template.Controls)
                    control.Visible = control.ID == "divLicense";
            Controls.Add(template);
        }

        /// <summary>Hands the settings (same names) and this part's sources to the template.</summary>
        internal void SetUpTemplate(CalendarTemplateBase template)
        {
            // GetProperties also returns properties inherited from the WebPart base classes, so
            // the DeclaringType test limits copying to the settings declared here.
            foreach (var property in typeof(CalendarWebPart).GetProperties())
            {
                // Type.GetProperty throws AmbiguousMatchException if the template exposes more
                // than one property with this name.
                var target = typeof(CalendarTemplateBase).GetProperty(property.Name);
                // A property is copied only when the types match exactly; for example, int
                // MonthHeight reaches the template only if its MonthHeight is a writable int,
                // otherwise it is skipped without error.
                if (property.DeclaringType == typeof(CalendarWebPart) && target != null && target.CanWrite && target.PropertyType == property.PropertyType)
                    target.SetValue(template, property.GetValue(this));
            }
            // Relies on SPContext.Current and HttpContext.Current, so this only works inside a
            // SharePoint page request.
            SPWeb web = SPContext.Current.Web;
            // Builds the client-side parameters as a JSON object; ETF and EDF go out under the
            // keys EventTitleFormat and EventDetailFormat.
            string config = new JavaScriptSerializer().Serialize(new Dictionary<string, object> {
                { "StorageId", StorageKey }, { "WebId", web.ID.ToString() }, { "SiteId", web.Site.ID.ToString() },
                { "PageUrl", HttpContext.Current.Request.Path }, { "Localization", Localization }, { "EventTitleFormat", ETF }, { "EventDetailFormat", EDF } });
            // The same StorageKey is sent as StorageId in the JSON, so the client and server name
            // this part by one key.
            template.WebPartId = StorageKey.ToString();
            template.SiteRoot = web.Url;
            // The server-side parameters come from the stored DataSourceConfig, while the
            // client-side ones below are the JSON built above.
            template.DataSourceParametersServer = DataSourceConfig.Serialize();
            template.DataSourceParameters = config;
            // The data-source script is derived from this part's key, the current request path and
            // the SharePoint context.
            template.DataSourcesJS = CalendarHelpers.GetDataSourcesScript(StorageKey, HttpContext.Current.Request.Path, SPContext.Current);
        }

        public void Refresh()
        {
            // Clearing the flag makes EnsureChildControls call CreateChildControls again,
            // rebuilding the template from the current property values.
            ChildControlsCreated = false;
            EnsureChildControls();
        }

        /// <summary>The SPFx back end's first source: the current web's first calendar list, if any.</summary>
        internal IDictionary<string, string> getInitialSettingSpfx()
        {
            // Enabled holds the string "True"; if the web has no events list, it is the only entry
            // returned.
            var result = new Dictionary<string, string> { { "Enabled", true.ToString() } };
            SPWeb web = SPContext.Current.Web;
            // Lists are scanned in collection order and the first one based on the Events template
            // wins; the break stops the scan, so later calendar lists are ignored.
            foreach (SPList list in web.Lists)
                if (list.BaseTemplate == SPListTemplateType.Events)
                {
                    result["SPSiteUrl"] = web.Site.Url;
                    result["SPWebId"] = web.ID.ToString();
                    result["SPListId"] = list.ID.ToString();
                    break;
                }
            return result;
        }

        /// <summary>The new-item form of a SharePoint list source: its Title field.</summary>
        internal List<NewFormFieldSettings> getSmallEditNewFieldsForm(DataSourceSetting ds)
        {
            // Each call returns a new list holding one required text field whose title and
            // internal name are both Title.
            return new List<NewFormFieldSettings> { new NewFormFieldSettings { FieldTitle = "Title", FieldInternalName = "Title", FieldType = (int)SPFieldType.Text, Required = true } };
        }
    }
}
