/*
 * Runs the Gantt View web part, its tool-part templates and its registration feature against a
 * local SharePoint host, and checks their output. The in-process tests start the host with Start,
 * which also points ASP.NET and SharePoint's current contexts at it and gives each test a fresh
 * Tasks list. The remaining tests fetch and post pages through HostSite instead. Private render
 * methods are reached by reflection through Call, because the licence check blocks the public
 * render path. Parallel runs are turned off for the assembly, as the tests share the host and the
 * process-wide contexts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Prirador.Licensing.Registration;
using Prirador.Tests.Common;
using Prirador.SharePoint.ResourceUtilization;
using Prirador.SharePoint.TaskManager.Controls;
using Prirador.SharePoint.TaskManager.Controls.ToolParts.Templates;
using Prirador.SharePoint.TaskManager.Features.GanttView.Reg.Feature;
using SharePointHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Prirador.SharePoint.TaskManager.Tests
{
    /// <summary>
    /// The Gantt View's server jobs, on the host's farm. The licence check refuses here, so the web part's
    /// XAP host is tested behind it, by calling the code that runs after it.
    /// </summary>
    public class GanttTests
    {
        /// <summary>
        /// Four levels up from the test binaries' folder, then into the stubs' Host folder.
        /// </summary>
        private static readonly string HostRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "Host");
        /// <summary>
        /// The '+' in the query decodes to a space, giving the assembly-qualified type name
        /// "…GanttWebPart, Prirador.SharePoint.TaskManager".
        /// </summary>
        private const string WebPartPage = "/WebPartPage.aspx?type=Prirador.SharePoint.TaskManager.Controls.GanttWebPart,+Prirador.SharePoint.TaskManager";

        private static SPList Start()
        {
            HostRuntime.Start(HostRoot, "http://127.0.0.1:8080");
            // The host's web application: "/" served from its folder.
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            // ASP.NET's HttpRuntime reads the application's virtual and physical paths from these
            // AppDomain keys, so these two calls make "/" map onto the host folder.
            AppDomain.CurrentDomain.SetData(".appPath", Path.GetFullPath(HostRoot) + Path.DirectorySeparatorChar);
            var web = HostRuntime.Site.RootWeb;
            SPContext.Current = new SPContext(HostRuntime.Site, web);
            // A bare request and response to the web part page, writing into a discarded
            // StringWriter, so code that reads HttpContext.Current finds one.
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://127.0.0.1:8080/WebPartPage.aspx", ""), new HttpResponse(new StringWriter()));
            // A web holds one list of a title: the seed's is replaced by this test's own.
            web.Lists.TryGetList("Tasks")?.Delete();
            // Lists.Add returns the new list's Guid, and the indexer turns that Guid into the
            // SPList.
            return web.Lists[web.Lists.Add("Tasks", "", SPListTemplateType.Tasks)];
        }

        private static object Call(object target, string method)
        {
            // Invokes a private, parameterless instance method and returns its result; if no such
            // method exists, GetMethod returns null and the call throws NullReferenceException.
            return target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, null);
        }

        [Fact]
        public void WebPartWritesTheXapHostWithTheListsConfigs()
        {
            var list = Start();
            var part = new GanttWebPart { ID = "WebPart1", ListName = list.ID.ToString() };
            part.SetConnectedFilterProvider(new FilterProvider());
            // Adding the part to a Page gives it the page context that rendering needs.
            new Page { AppRelativeVirtualPath = "~/WebPartPage.aspx" }.Controls.Add(part);
            // The script host is rendered before the control, the same order the part itself uses
            // after its licence check.
            Call(part, "RenderSilverlightScriptHost");
            Call(part, "RenderSilverlightControl");

            // The Silverlight markup is read from the last literal control the render calls added
            // to the part.
            var script = part.Controls.OfType<LiteralControl>().Last().Text;
            Assert.Contains("/_layouts/15/Prirador.SharePoint.TaskManager/Prirador.SharePoint.GanttView.xap?", script);
            // Captures the fifth createSL argument, the init params, from a call whose width is
            // '100%' and whose height is '500'.
            var initParams = Regex.Match(script, "createSL\\('[^']*', '100%', '500', '[^']*', '([^']*)'\\)").Groups[1].Value;
            // Each pair is split only at its first '=', so Base64 padding stays in the value:
            // "configs=QUI=" gives the key "configs" and the value "QUI=". A repeated key would
            // make ToDictionary throw.
            var values = initParams.Split(',').Select(p => p.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p[1]);
            Assert.Equal(list.ID.ToString(), values["listid"]);
            // The configs are Base64 of UTF-8 serialized DataSourceConfig text.
            var config = DataSourceConfig.Deserialize(Encoding.UTF8.GetString(Convert.FromBase64String(values["configs"])));
            Assert.Contains(config.Views, v => v.Name == "All Items" && v.ID == list.DefaultView.ID);
            Assert.Equal(7, config.Permissions);
            Assert.Equal(PriradorTaskFields.TaskIndexFieldName, config.TaskIndexFieldName);
            // The provider's Title = Design parameter has to arrive as a CAML Eq clause.
            Assert.Equal("<Eq><FieldRef Name=\"Title\"></FieldRef><Value Type=\"Text\">Design</Value></Eq>", Encoding.UTF8.GetString(Convert.FromBase64String(values["filters"])));
            Assert.Equal("100%", ViewConfig.Deserialize(Encoding.UTF8.GetString(Convert.FromBase64String(values["viewConfigs"]))).Width);
        }

        /// <summary>A connected filter web part sending Title = Design.</summary>
        private class FilterProvider : IWebPartParameters
        {
            public System.ComponentModel.PropertyDescriptorCollection Schema { get; private set; }
            public void SetConsumerSchema(System.ComponentModel.PropertyDescriptorCollection schema) { Schema = schema; }
            /// <summary>
            /// Calls back at once, with a single Title parameter.
            /// </summary>
            public void GetParametersData(ParametersCallback callback) { callback(new System.Collections.Hashtable { { "Title", "Design" } }); }
        }

        [Fact]
        public void UnlicensedWebPartShowsItsBannerOnTheHostPage()
        {
            // Served through the host, where the licence check refuses, so the banner appears and
            // no Silverlight call is written.
            var page = HostSite.Get(WebPartPage);
            Assert.Contains("Your License of Prirador Silverlight Gantt View is expired.", page);
            Assert.DoesNotContain("createSL(", page);
        }

        [Fact]
        public void DataSourceToolPartApplyKeepsTheList()
        {
            // Form is the prefix of the data source template's control names.
            const string Edit = WebPartPage + "&edit=1", Form = "PropertiesTemplate$";
            var page = HostSite.Get(Edit);
            Assert.Contains("Gantt settings", page);
            Assert.Contains("Assembly Version=", page);
            // Selects the value of the library dropdown's Sales option and posts the form back.
            page = HostSite.Post(Edit, page, Form + "ddlLibrary", Form + "ddlLibrary", HostSite.Option(page, Form + "ddlLibrary", "Sales"));
            // Presses Apply on the page that the previous post returned.
            HostSite.Post(Edit, page, null, "Apply", "Apply");
            page = HostSite.Get(Edit);
            // A fresh GET must show Sales's option value as the selected one, so Apply saved the
            // list.
            Assert.Equal(HostSite.Option(page, Form + "ddlLibrary", "Sales"), Regex.Match(page, "<option selected=\"selected\" value=\"([^\"]*)\">Sales<").Groups[1].Value);
        }

        [Fact]
        public void TimescaleTemplateGivesBackTheFormatsItShows()
        {
            var template = new TimescaleSettingsToolPartTemplate();
            // Fills every private Control-typed field with a new instance of its type through that
            // type's parameterless constructor, so EnsureControls can run without the template's
            // normal control creation.
            foreach (var field in typeof(TimescaleSettingsToolPartTemplate).GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Where(f => typeof(Control).IsAssignableFrom(f.FieldType)))
                field.SetValue(template, Activator.CreateInstance(field.FieldType));
            template.LoadProperties(new Dictionary<string, object> { { "TimescaleConfig", new TimescaleConfig { DaysTopTierLabelFormat = "dd MMM" } } });
            template.EnsureControls();
            // The format loaded into the controls has to come back unchanged in Properties.
            Assert.Equal("dd MMM", ((TimescaleConfig)template.Properties["TimescaleConfig"]).DaysTopTierLabelFormat);
        }

        [Fact]
        public void RegistrationFeatureRegistersTheProduct()
        {
            // Start runs only for its side effect of starting the host, which activates its
            // features.
            Start();
            Assert.Contains(HostRuntime.Features, f => f.ReceiverType == typeof(GanttViewRegEventReceiver));
            // The product is looked up by its solution package name.
            Assert.Equal("Prirador Silverlight Gantt View", new ProductRegistration().GetProduct("Prirador.SharePoint.TaskManager.wsp").Name);
        }
    }
}
