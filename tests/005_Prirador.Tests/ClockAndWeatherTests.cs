using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Prirador.ClockAndWeather.CONTROLTEMPLATES;
using Prirador.ClockAndWeather.ToolParts;
using Prirador.Tests.Common;
using SharePointHost;
using WeatherServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Prirador.ClockAndWeather.Tests
{
    /// <summary>
    /// Clock and Weather's jobs. The licence check refuses here: from the host the web part shows its banner, and the
    /// tests of what it shows begin behind the check. The weather and look-up services are the stand-in (stubs/WeatherServer).
    /// </summary>
    public class ClockAndWeatherTests
    {
        private static readonly string HostRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "Host");
        private const string WebPartPage = "/WebPartPage.aspx?type=Prirador.ClockAndWeather.ClockAndWeatherWebPart,+Prirador.ClockAndWeather";
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private static void Start()
        {
            WeatherServices.Start();
            HostRuntime.Start(HostRoot, "http://127.0.0.1:8080");
            // The host's web application: "/" served from its folder (the settings are read from its web.config).
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", Path.GetFullPath(HostRoot) + Path.DirectorySeparatorChar);
            SPContext.Current = new SPContext(HostRuntime.Site, HostRuntime.Site.RootWeb);
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://127.0.0.1:8080/WebPartPage.aspx", ""), new HttpResponse(new StringWriter()));
        }

        private static object Call(object target, string method, params object[] args)
        {
            return target.GetType().GetMethod(method, Members).Invoke(target, args);
        }

        private static T Field<T>(object target, string name)
        {
            var type = target.GetType();
            while (type.GetField(name, Members | BindingFlags.DeclaredOnly) == null) type = type.BaseType;
            return (T)type.GetField(name, Members | BindingFlags.DeclaredOnly).GetValue(target);
        }

        /// <summary>Mono's WebPart has no CreateEditorParts: the part's own method is called, as the host does.</summary>
        private static EditorPartCollection Editors(ClockAndWeatherWebPart part)
        {
            return (EditorPartCollection)part.GetType().GetMethod("CreateEditorParts").Invoke(part, null);
        }

        /// <summary>What the web part shows behind the licence check.</summary>
        private static string Show(ClockAndWeatherWebPart part)
        {
            Call(part, "CreateClocks");
            return string.Concat(part.Controls.OfType<LiteralControl>().Select(c => c.Text));
        }

        [Fact]
        public void ClockShowsTheTimeAtTheLocationsOffset()
        {
            Start();
            var part = new ClockAndWeatherWebPart { ID = "WebPart1", DigitalMode = true };
            part.LocationList.Add(new ClockAndWeatherItem("Plus three", "", 3));
            var before = DateTime.UtcNow.AddHours(3);
            var shown = Show(part);
            var after = DateTime.UtcNow.AddHours(3);
            Assert.Contains("Plus three", shown);
            Assert.True(shown.Contains(">" + before.ToString("HH:mm") + "<") || shown.Contains(">" + after.ToString("HH:mm") + "<"), shown);

            // Working hours all day long, at a location whose date is not the server's: its hours are working hours.
            var across = new ClockAndWeatherWebPart { ID = "WebPart2", DigitalMode = true, EnableNonWorking = true, WorkDayStart = TimeSpan.Zero, WorkDayEnd = new TimeSpan(23, 59, 0) };
            across.LocationList.Add(new ClockAndWeatherItem("Across the date line", "", DateTime.UtcNow.Hour >= 11 ? 13 : -12));
            Assert.DoesNotContain("background-color:" + across.ColorNonWorkingBG, Show(across));
        }

        [Fact]
        public void WeatherModeShowsTheServicesTemperatureAndForecast()
        {
            Start();
            var part = new ClockAndWeatherWebPart { ID = "WebPart1", Mode = ClockAndWeatherMode.Weather, Forecast = "Day3" };
            part.LocationList.Add(new ClockAndWeatherItem("Athens", "wc:GRXX0004", false) { IsFahrenheit = true });
            var shown = Show(part);
            Assert.Contains("75&deg;F", shown);
            Assert.Equal(3, shown.Split(new[] { "cawForecast" }, StringSplitOptions.None).Length - 1);
        }

        [Fact]
        public void UnlicensedWebPartShowsItsBannerAndNoClocks()
        {
            Start();
            var part = new ClockAndWeatherWebPart { ID = "WebPart1" };
            part.LocationList.Add(new ClockAndWeatherItem("Plus three", "", 3));
            Call(part, "CreateChildControls");
            var shown = string.Concat(part.Controls.OfType<LiteralControl>().Select(c => c.Text));
            Assert.Contains("expired", shown);
            Assert.DoesNotContain("Plus three", shown);
        }

        [Fact]
        public void ToolPartSearchAddApplyPutsTheLocationInTheList()
        {
            Start();
            var part = new ClockAndWeatherWebPart { ID = "WebPart1" };
            var editor = (ClockAndWeatherToolPart)Editors(part)[0];
            HostEditing.Bind(editor, part);
            Call(editor, "OnInit", EventArgs.Empty);
            Call(editor, "EnsureChildControls");
            Field<TextBox>(editor, "tbSearch").Text = "Athens";
            Call(editor, "btnSearch_Click", null, EventArgs.Empty);
            var results = Field<DropDownList>(editor, "ddResult");
            results.SelectedValue = "wc:GRXX0004";
            Call(editor, "btnAdd_Click", null, EventArgs.Empty);
            Assert.True(editor.ApplyChanges());
            var item = Assert.Single(part.LocationList);
            Assert.Equal("wc:GRXX0004", item.LocationCode);
            Assert.Equal("Athens, Greece", item.LocationName);
            Assert.False(part.HasError, part.ErrorMessage);
        }

        [Fact]
        public void AdvancedToolpartAppliesTheWorkingDayStart()
        {
            Start();
            var part = new ClockAndWeatherWebPart { ID = "WebPart1", WorkDayStart = new TimeSpan(8, 0, 0) };
            var control = new AdvancedToolpartControl { ClockWebPart = part };
            // The controls its markup declares (AdvancedToolpartControl.ascx).
            foreach (var field in typeof(AdvancedToolpartControl).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Where(f => typeof(Control).IsAssignableFrom(f.FieldType)))
            {
                var child = field.FieldType == typeof(UserControl) ? new ColorPicker() : (Control)Activator.CreateInstance(field.FieldType);
                foreach (var inner in child.GetType().GetFields(Members | BindingFlags.DeclaredOnly).Where(f => typeof(Control).IsAssignableFrom(f.FieldType)))
                    inner.SetValue(child, Activator.CreateInstance(inner.FieldType));
                child.ID = field.Name;
                field.SetValue(control, child);
            }
            new Page().Controls.Add(control);
            Call(control, "OnLoad", EventArgs.Empty);
            Assert.Equal("8", Field<TextBox>(control, "tbPickerStartHour").Text);
            Field<TextBox>(control, "tbPickerStartHour").Text = "9";
            Field<TextBox>(control, "tbPickerStartMin").Text = "00";
            var editor = (AdvancedToolpart)Editors(part)[1];
            HostEditing.Bind(editor, part);
            typeof(AdvancedToolpart).GetField("_control", Members).SetValue(editor, control);
            Assert.True(editor.ApplyChanges());
            Assert.Equal(new TimeSpan(9, 0, 0), part.WorkDayStart);
        }

        [Fact]
        public void DocumentationToolPartSaysLatestWhenTheVersionMatches()
        {
            Start();
            var part = new ClockAndWeatherWebPart { ID = "WebPart1" };
            var editor = Editors(part)[2];
            Call(editor, "EnsureChildControls");
            Assert.Equal("1.0.0.0", ClockAndWeatherWebPart.CurrentVersion);
            Assert.Equal("You have the latest version installed.", Field<System.Web.UI.HtmlControls.HtmlGenericControl>(editor, "newVersion").InnerHtml);
        }

        [Fact]
        public void HostShowsTheBannerAndTheEditorParts()
        {
            WeatherServices.Start();
            var page = HostSite.Get(WebPartPage + "&edit=1");
            Assert.Contains("Your license of Prirador Clock and Weather is expired.", page);
            Assert.Contains("Search weather location:", page);
            Assert.Contains("Add jQuery", page);
            Assert.Contains("You have the latest version installed.", page);
        }

        [Fact]
        public void HostToolPaneSearchAddApplyKeepsTheLocation()
        {
            WeatherServices.Start();
            var edit = WebPartPage + "&edit=1";
            var page = HostSite.Post(edit, HostSite.Get(edit), null, "tbSearch", "Athens", "btnSearch", "Search");
            page = HostSite.Post(edit, page, null, "ddResult", "wc:GRXX0004", "btnAdd", "Add");
            HostSite.Post(edit, page, null, "Apply", "Apply");
            Assert.Contains("value=\"Athens, Greece\"", HostSite.Get(edit));
        }
    }
}
