/*
 * Renders one HTML block per configured location: a clock in the chosen style, the date in the
 * chosen format and, in weather mode, the current condition and a forecast. All settings are
 * personalizable properties, set by the three editor parts returned from CreateEditorParts. After
 * an edit, Refresh rebuilds the output. CreateChildControls checks the licence first and only then
 * builds the markup as a single literal. Weather lookup failures are collected in HasError and
 * ErrorMessage instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using Prirador.ClockAndWeather.ToolParts;
using Prirador.ClockAndWeather.WebPart;

namespace Prirador.ClockAndWeather
{
    /// <summary>
    /// The Clock and Weather web part (defined nowhere in 005 or 006; written from what its editor parts read and set):
    /// per location a clock in the chosen theme and, in weather mode, the weather service's condition and forecast.
    /// </summary>
    public class ClockAndWeatherWebPart : System.Web.UI.WebControls.WebParts.WebPart
    {
        public const string CurrentVersion = "1.0.0.0";

        // The date formats in the order of ClockDateTimeFormat (DateTimeFormat holds the index).
        private static readonly string[] DateTimeFormats = { "d", "D", "f", "F", "g", "G", "t", "T", "dd/MM/yyyy h:mm tt", "MM/dd/yyyy h:mm tt", "ddd, MMM. dd, yyyy h:mm tt" };

        /// <summary>
        /// Personalization stores the list through LocationListConverterConverter; the list starts
        /// empty, so a new part renders only an empty container.
        /// </summary>
        [Personalizable, TypeConverter(typeof(LocationListConverterConverter))]
        public List<ClockAndWeatherItem> LocationList { get; set; } = new List<ClockAndWeatherItem>();
        [Personalizable] public ClockAndWeatherMode Mode { get; set; }
        [Personalizable] public ClockAndWeatherAlign Align { get; set; }
        /// <summary>
        /// Holds an index into DateTimeFormats as text; the default "4" selects "g".
        /// </summary>
        [Personalizable] public string DateTimeFormat { get; set; } = "4";
        [Personalizable] public bool DigitalMode { get; set; }
        [Personalizable] public bool ShowSeconds { get; set; }
        [Personalizable] public bool ShowCountry { get; set; }
        [Personalizable] public bool ShowDebugInformation { get; set; }
        [Personalizable] public bool ThemeOfTheWeek { get; set; }
        [Personalizable] public string ThemeName { get; set; } = "Web 2.0 Blue";
        [Personalizable] public bool CustomTheme { get; set; }
        [Personalizable] public string CustomThemeValue { get; set; }
        /// <summary>
        /// Class names for the container and the hour, minute and second spans of the non-digital
        /// clock; CustomThemeValue can define rules for them.
        /// </summary>
        [Personalizable] public string CssClassContainer { get; set; } = "theme1Container";
        [Personalizable] public string CssClassHours { get; set; } = "theme1Hour";
        [Personalizable] public string CssClassMinutes { get; set; } = "theme1Min";
        [Personalizable] public string CssClassSeconds { get; set; } = "theme1Sec";
        [Personalizable] public string SecArrowColor { get; set; } = "#a8577d";
        [Personalizable] public string MinHourArrow { get; set; } = "#000000";
        /// <summary>
        /// Class names used instead when DigitalMode is on.
        /// </summary>
        [Personalizable] public string CssClassDigitalContainer { get; set; } = "themeDigital1Container";
        [Personalizable] public string CssClassDigitalText { get; set; } = "themeDigital1Text";
        [Personalizable] public string ColorText { get; set; } = "rgb(0, 0, 0)";
        [Personalizable] public string ColorBackground { get; set; } = "rgb(255, 255, 255)";
        /// <summary>
        /// Background of a location block when nonWorking is true for it.
        /// </summary>
        [Personalizable] public string ColorNonWorkingBG { get; set; } = "rgb(192, 192, 192)";
        /// <summary>
        /// "Day5" shows five forecast days, "Day3" shows three, and any other value shows one.
        /// </summary>
        [Personalizable] public string Forecast { get; set; } = "Day1";
        [Personalizable] public int ImageHeight { get; set; } = 64;
        /// <summary>
        /// The working-hours window, 9:00 to 18:00 by default, is checked against each location's
        /// offset only when EnableNonWorking is set.
        /// </summary>
        [Personalizable] public TimeSpan WorkDayStart { get; set; } = new TimeSpan(9, 0, 0);
        [Personalizable] public TimeSpan WorkDayEnd { get; set; } = new TimeSpan(18, 0, 0);
        [Personalizable] public bool EnableNonWorking { get; set; }
        [Personalizable] public bool AddJQuery { get; set; } = true;

        /// <summary>
        /// HasError is set when a weather lookup throws, and each exception message is appended to
        /// ErrorMessage with no separator. Both are shown only with ShowDebugInformation.
        /// </summary>
        public bool HasError { get; set; }
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Formats the date with whatever format string is passed, in the current culture.
        /// </summary>
        public string ToLongDateShortTimeShortLine(DateTime date, string format)
        {
            return date.ToString(format, CultureInfo.CurrentCulture);
        }

        public void Refresh()
        {
            // Clearing ChildControlsCreated makes EnsureChildControls call CreateChildControls
            // again, so settings changed during this request show at once.
            ChildControlsCreated = false;
            EnsureChildControls();
        }

        public override EditorPartCollection CreateEditorParts()
        {
            // Editor part IDs are built from this part's ID, so two parts on one page don't clash.
            return new EditorPartCollection(new EditorPart[]
            {
                new ClockAndWeatherToolPart(ID + "_ClockAndWeather", "Clock and Weather"),
                new AdvancedToolpart(ID + "_Advanced", "Advanced"),
                new DocumentationToolPart(ID + "_Documentation", "Documentation")
            });
        }

        protected override void CreateChildControls()
        {
            // Cleared first because Refresh can build the controls a second time in the same
            // request.
            Controls.Clear();
            if (WebPartHelpers.IsUnlicensed())
            {
                Controls.Add(new LiteralControl("<div style='color:red'>Your license of Prirador Clock and Weather is expired.</div>"));
                // An unlicensed part shows only this message and no clocks.
                return;
            }
            CreateClocks();
        }

        /// <summary>Runs after the licence check: one block per location.</summary>
        private void CreateClocks()
        {
            // Registered under one type and key, so several parts on a page include the script
            // once; skipped when there is no page.
            if (AddJQuery && Page != null)
                Page.ClientScript.RegisterClientScriptInclude(typeof(ClockAndWeatherWebPart), "jquery", "/_layouts/15/Prirador.SharePoint.Clock/jquery.min.js");
            var html = new StringBuilder("<link rel='stylesheet' type='text/css' href='/_layouts/15/Prirador.SharePoint.Clock/ClockAndWeather.css' />");
            // The custom CSS is written into the page as it stands.
            if (CustomTheme) html.AppendFormat("<style type='text/css'>{0}</style>", CustomThemeValue);
            html.AppendFormat("<div class='cawContainer' style='color:{0};background-color:{1}'>", ColorText, ColorBackground);
            int index;
            // Non-numeric text or an index outside 0 to 10 falls back to "g". For example, "8"
            // gives "dd/MM/yyyy h:mm tt" and "12" gives "g".
            var format = int.TryParse(DateTimeFormat, out index) && index >= 0 && index < DateTimeFormats.Length ? DateTimeFormats[index] : "g";
            IClockService clock = new MsnClockService();
            IWeatherService weather = new MsnWeatherService();
            foreach (var item in LocationList)
            {
                WeatherCondition condition = null;
                if (!string.IsNullOrEmpty(item.LocationCode))
                {
                    // Temperatures are requested in Celsius. A failure is recorded, and the
                    // location still renders with its own stored offset.
                    try { condition = weather.GetWeatherCondition(item.LocationCode, "C"); }
                    catch (Exception ex) { HasError = true; ErrorMessage += ex.Message; }
                }
                // A successful lookup's time zone wins over the item's stored TimeZoneOffset.
                double offset = condition != null ? condition.Location.TimeZone : item.TimeZoneOffset;
                var time = clock.GetCurrentTimeFromTimeZone(offset);
                var nonWorking = EnableNonWorking && WebPartHelpers.IsWithinTimeWindow(offset, WorkDayStart, WorkDayEnd);
                // Horizontal alignment sets blocks side by side as inline-block; otherwise they
                // stack as blocks.
                html.AppendFormat("<div class='cawItem' style='display:{0};{1}'>", Align == ClockAndWeatherAlign.Horizontal ? "inline-block" : "block", nonWorking ? "background-color:" + ColorNonWorkingBG : "");
                // The country is added only when ShowCountry is on and the lookup succeeded; the
                // whole name is HTML-encoded.
                html.AppendFormat("<div class='cawName'>{0}</div>", HttpUtility.HtmlEncode(item.LocationName + (ShowCountry && condition != null ? ", " + condition.Location.Area : "")));
                // Clock mode draws either a digital time, with seconds only when ShowSeconds is
                // set, or hour, minute and second spans styled by the theme classes. Weather mode
                // draws no clock.
                if (Mode == ClockAndWeatherMode.Clock && DigitalMode)
                    html.AppendFormat("<div class='{0}'><span class='{1}'>{2}</span></div>", CssClassDigitalContainer, CssClassDigitalText, time.ToString(ShowSeconds ? "HH:mm:ss" : "HH:mm"));
                else if (Mode == ClockAndWeatherMode.Clock)
                    html.AppendFormat("<div class='{0}'><span class='{1}'>{2:HH}</span>:<span class='{3}'>{2:mm}</span>:<span class='{4}'>{2:ss}</span></div>", CssClassContainer, CssClassHours, time, CssClassMinutes, CssClassSeconds);
                // The date line appears in every mode.
                html.AppendFormat("<div class='cawDate'>{0}</div>", HttpUtility.HtmlEncode(ToLongDateShortTimeShortLine(time, format)));
                // Weather appears only when the lookup for this location succeeded.
                if (Mode == ClockAndWeatherMode.Weather && condition != null)
                {
                    html.AppendFormat("<div class='cawWeather'>{0} {1}</div>", Degrees(item, condition.CurrentCondition.Temperature), HttpUtility.HtmlEncode(condition.CurrentCondition.SkyCondition.SkyType));
                    foreach (var day in condition.WeatherForeCast.Take(Forecast == "Day5" ? 5 : Forecast == "Day3" ? 3 : 1))
                        html.AppendFormat("<div class='cawForecast'>{0}: {1} / {2} {3}</div>", HttpUtility.HtmlEncode(day.DayOfWeek), Degrees(item, day.LowTemp), Degrees(item, day.HighTemp), HttpUtility.HtmlEncode(day.SkyCodeText));
                }
                html.Append("</div>");
            }
            // Errors appear once, after all locations, and only in debug mode.
            if (ShowDebugInformation && HasError) html.AppendFormat("<div class='cawError'>{0}</div>", HttpUtility.HtmlEncode(ErrorMessage));
            html.Append("</div>");
            Controls.Add(new LiteralControl(html.ToString()));
        }

        /// <summary>The service answers in Celsius; Fahrenheit where the location asks for it (Celsius when it asks for neither).</summary>
        private static string Degrees(ClockAndWeatherItem item, int celsius)
        {
            // The conversion uses integer arithmetic. For example, 20 °C gives 20*9/5+32 = 68 °F,
            // while -3 °C gives -27/5 = -5 (truncated) and so 27 °F. With both flags set both
            // units show; with neither, only Celsius shows.
            return (item.IsCelsius || !item.IsFahrenheit ? celsius + "&deg;C " : "") + (item.IsFahrenheit ? (celsius * 9 / 5 + 32) + "&deg;F" : "");
        }
    }
}
