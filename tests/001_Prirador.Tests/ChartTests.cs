using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Prirador.Tests.Common;
using SharePointHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Prirador.SharePoint.Chart.Tests
{
    /// <summary>
    /// The chart's jobs on the host's farm. The licence check refuses here, so the web part's and the
    /// service's tests begin behind it, with the controls the part's markup declares.
    /// </summary>
    public class ChartTests
    {
        private static readonly string HostRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "Host");
        private const string PageUrl = "/WebPartPage.aspx";
        private const string WebPartPage = PageUrl + "?type=Prirador.SharePoint.Chart.ChartWebPart%2c+Prirador.SharePoint.Chart";

        /// <summary>Starts the farm and a request for the web part page, as the host gives one.</summary>
        private static SPWeb Start()
        {
            HostRuntime.Start(HostRoot, "http://127.0.0.1:8080");
            // The host's web application: "/" served from its folder.
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", Path.GetFullPath(HostRoot) + Path.DirectorySeparatorChar);
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://127.0.0.1:8080" + PageUrl, "type=chart"), new HttpResponse(new StringWriter()));
            SPContext.Current = new SPContext(HostRuntime.Site, HostRuntime.Site.RootWeb);
            return HostRuntime.Site.RootWeb;
        }

        /// <summary>A list of three sales, one a month.</summary>
        private static SPList Sales(SPWeb web)
        {
            var list = web.Lists[web.Lists.Add("Sales", "", SPListTemplateType.GenericList)];
            list.Fields.AddFieldAsXml("<Field Name='Month' Type='Integer' />");
            list.Fields.AddFieldAsXml("<Field Name='Amount' Type='Integer' />");
            foreach (var sale in new[] { 10, 25, 15 })
            {
                var item = list.AddItem();
                item["Month"] = list.ItemCount + 1;
                item["Amount"] = sale;
                item.Update();
            }
            return list;
        }

        /// <summary>The chart web part with one list source, as the tool part's Apply leaves it.</summary>
        private static ChartWebPart Chart(SPList list)
        {
            return Chart(DataSourceType.SharePointList, "WebId", list.ParentWeb.ID.ToString(), "ListId", list.ID.ToString(),
                "XAxisFieldId", list.Fields["Month"].Id.ToString(), "YAxisFieldId", list.Fields["Amount"].Id.ToString());
        }

        private static ChartWebPart Chart(DataSourceType type, params string[] parameters)
        {
            var source = new DataSourceSetting { Name = "Sales", DataSourceType = type.ToString() };
            for (var i = 0; i < parameters.Length; i += 2) source.DataSourceParams[parameters[i]] = parameters[i + 1];
            source.DataSourceParams["DataSourceShowOnChart"] = "True";
            source.DataSourceParams["DataSourceColor"] = "rgb(0, 0, 255)";
            return new ChartWebPart { ID = "WebPart1", DSConfig = new DataSourceConfig { DataSources = new List<DataSourceSetting> { source } } };
        }

        /// <summary>The service's answer for the part, put on the web part page.</summary>
        private static ClientChartData Load(SPWeb web, ChartWebPart part)
        {
            web.GetLimitedWebPartManager(PageUrl, PersonalizationScope.Shared).AddWebPart(part, "", 0);
            var config = new ClientDataSourceConfig { WebId = web.ID.ToString(), PageUrl = PageUrl, StorageId = part.StorageKey };
            return new PriradorChartWS().LoadChartData(new JavaScriptSerializer().Serialize(config));
        }

        /// <summary>The service's answer on a server whose culture writes decimals with a comma.</summary>
        private static ClientChartData LoadOnCommaCulture(SPWeb web, ChartWebPart part)
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try { return Load(web, part); }
            finally { Thread.CurrentThread.CurrentCulture = culture; }
        }

        /// <summary>The chart control with the controls its markup (ChartWebPartUserControl.ascx) declares.</summary>
        private class ChartControl : ChartWebPartUserControl
        {
            public ChartControl()
            {
                AppRelativeVirtualPath = "~/_controltemplates/PriradorChart/ChartWebPartUserControl.ascx";
                lbMessage = new Label();
                pnContent = new Panel { ID = "pnContent" };
                pnHCContent = new Panel { ID = "pnHCContent" };
                LoaderImage = new HtmlImage { ID = "LoaderImage" };
            }
        }

        private static object Call(object target, string method, params object[] args)
        {
            return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, args);
        }

        [Fact]
        public void HostActivatesTheFeature()
        {
            Start();
            Assert.Empty(HostRuntime.Errors);
            var feature = HostRuntime.Features.Single(f => f.ReceiverType == typeof(FeatureActivator));
            Assert.NotNull(HostRuntime.Site.Features[feature.Id]);
        }

        [Fact]
        public void UnlicensedWebPartShowsItsBannerOnTheHostPage()
        {
            var page = HostSite.Get(WebPartPage);
            Assert.Contains("Your License of Prirador jQuery Charts is expired.", page);
            Assert.DoesNotContain("Prirador.SharePoint.ChartScriptLoader", page);
        }

        [Fact]
        public void WebPartGivesTheChartDescriptorWithWebPageAndStorageKey()
        {
            var web = Start();
            var part = Chart(Sales(web));
            part.userControl = new ChartControl { ID = "VChUserControl" };
            Call(part, "BindUserControl");
            var chart = part.userControl.GetScriptDescriptors().Cast<ScriptComponentDescriptor>().Single(d => d.Type == "Prirador.SharePoint.Chart");
            var script = (string)Call(chart, "GetScript");
            var config = new JavaScriptSerializer().Deserialize<ClientDataSourceConfig>(part.userControl.CDSConfig);
            Assert.Equal(web.ID.ToString(), config.WebId);
            Assert.Equal(PageUrl + "?type=chart", config.PageUrl);
            Assert.Equal(part.StorageKey, config.StorageId);
            Assert.Contains(HttpUtility.JavaScriptStringEncode(part.userControl.CDSConfig), script);
        }

        [Fact]
        public void ServiceGivesAPointPerListItem()
        {
            var web = Start();
            var data = Load(web, Chart(Sales(web)));
            var points = data.ChartData.Single();
            Assert.Equal(new[] { 1.0, 2.0, 3.0 }, points.Select(p => (double)p[0]));
            Assert.Equal(new[] { 10.0, 25.0, 15.0 }, points.Select(p => (double)p[1]));
            Assert.Equal("Sales", data.CSS.Single().SeriesLabel);
        }

        [Fact]
        public void ServiceReadsAnXmlSourceByXPath()
        {
            var web = Start();
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "<sales><sale month='1' amount='10' /><sale month='2' amount='25' /></sales>");
            var data = Load(web, Chart(DataSourceType.Xml, "XmlFilePath", file, "XmlDataRecordsPath", "/sales/sale", "XAxisFieldId", "@month", "YAxisFieldId", "@amount", "XAxisType", "number"));
            Assert.Equal(new[] { 10.0, 25.0 }, data.ChartData.Single().Select(p => (double)p[1]));
        }

        [Fact]
        public void ServiceReadsACalculatedNumberOnACommaCultureServer()
        {
            var web = Start();
            var list = Sales(web);
            var price = (SPFieldCalculated)list.Fields[list.Fields.AddFieldAsXml("<Field Name='Price' Type='Calculated' />")];
            price.OutputType = SPFieldType.Number;
            foreach (SPListItem item in list.Items) { item["Price"] = "float;#12.5"; item.Update(); }
            var part = Chart(DataSourceType.SharePointList, "WebId", web.ID.ToString(), "ListId", list.ID.ToString(),
                "XAxisFieldId", list.Fields["Month"].Id.ToString(), "YAxisFieldId", price.Id.ToString());
            Assert.Equal(new[] { 12.5, 12.5, 12.5 }, LoadOnCommaCulture(web, part).ChartData.Single().Select(p => (double)p[1]));
        }

        [Fact]
        public void ServiceReadsAnXmlSourceWithoutAxisTypeOnACommaCultureServer()
        {
            var web = Start();
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "<sales><sale month='1' amount='10.5' name='Jan' /><sale month='2' amount='25' /></sales>");
            var data = LoadOnCommaCulture(web, Chart(DataSourceType.Xml, "XmlFilePath", file, "XmlDataRecordsPath", "/sales/sale", "XAxisFieldId", "@month", "YAxisFieldId", "@amount", "XAxisLabelsField", "@name"));
            Assert.Equal(new[] { "1|10.5|Jan", "2|25|" }, data.ChartData.Single().Select(p => string.Join("|", p.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture)))));
        }

        [Fact]
        public void ToolPartApplyWritesTheNewListSourceToTheWebPart()
        {
            const string Edit = WebPartPage + "&edit=1", Form = "PropertiesControl$";
            var page = HostSite.Post(Edit, HostSite.Get(Edit), Form + "lbCreateNewDS");
            page = HostSite.Post(Edit, page, Form + "ddlSelectList", Form + "ddlSelectList", HostSite.Option(page, Form + "ddlSelectList", "Sales"));
            page = HostSite.Post(Edit, page, null, Form + "tbDataSourceName", "Sales by month", Form + "btnSave", "Save",
                Form + "ddlSelectXAxis", HostSite.Option(page, Form + "ddlSelectXAxis", "Month"), Form + "ddlSelectYAxis", HostSite.Option(page, Form + "ddlSelectYAxis", "Amount"));
            HostSite.Post(Edit, page, null, "Apply", "Apply");
            // A new edit page reads the sources back from the web part's DSConfig.
            Assert.Contains("Sales by month", HostSite.Get(Edit));
        }

        /// <summary>A SQL password with a semicolon, as the tool part's form and the chart service put it in the connection.</summary>
        [Fact]
        public void SqlConnectionStringsKeepAPasswordWithASemicolon()
        {
            var source = new DataSourceSetting();
            source.DataSourceParams = new Dictionary<string, string> { { "SQLServer", "db1" }, { "SQLDatabaseName", "Sales" }, { "SQLUseTrustedConnection", "False" }, { "SQLUserName", "chart" }, { "SQLPassword", "p;w" } };
            var service = (string)typeof(DataSourceTTemplate).Assembly.GetType("Prirador.SharePoint.Chart.ChartHelper").GetMethod("BuildConnectionString", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { source });
            var form = new DataSourceTTemplate();
            foreach (var field in new[] { "tbSQLServerName", "tbSQLUserName", "tbSQLPassword", "cbSQLUseTrustedConnection", "ddlSQLDbName" })
                typeof(DataSourceTTemplate).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, field.StartsWith("tb") ? new TextBox() : field.StartsWith("cb") ? (Control)new CheckBox() : new DropDownList());
            ((TextBox)typeof(DataSourceTTemplate).GetField("tbSQLPassword", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form)).Text = "p;w";
            foreach (var connection in new[] { service, (string)Call(form, "_GetLocalConnectionString", "Sales") })
                Assert.Equal("p;w", new System.Data.SqlClient.SqlConnectionStringBuilder(connection).Password);
        }

        /// <summary>The tool part's form, holding the stored sources, the controls its markup declares and its own view state tracked (as in a page).</summary>
        private static DataSourceTTemplate SqlForm(DataSourceConfig stored)
        {
            var form = new DataSourceTTemplate();
            foreach (var field in typeof(DataSourceTTemplate).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Where(f => typeof(Control).IsAssignableFrom(f.FieldType)))
                field.SetValue(form, Activator.CreateInstance(field.FieldType));
            form.Properties["DataSources"] = stored;
            Call(form, "TrackViewState");
            return form;
        }

        private static StateBag ViewStateOf(Control control)
        {
            return (StateBag)typeof(Control).GetProperty("ViewState", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(control);
        }

        /// <summary>
        /// A stored SQL source's password and the one typed in the form go through a postback: the view state the page gets holds
        /// neither, and the next postback has both back (the stored one also when the server's cache has lost them); browsing
        /// again with the password box empty, as the browser sends it, keeps the typed one.
        /// </summary>
        [Fact]
        public void ToolPartKeepsSqlPasswordsOutOfTheViewState()
        {
            var source = new DataSourceSetting { Name = "Orders", DataSourceType = DataSourceType.SQLList.ToString() };
            source.DataSourceParams["SQLPassword"] = "Stored42";
            var stored = new DataSourceConfig { DataSources = new List<DataSourceSetting> { source } };
            var form = SqlForm(stored);
            Call(form, "_FillDataSources", false);
            ViewStateOf(form)["__SqlPassword"] = "Typed42";
            var saved = Call(form, "SaveViewState");
            var page = new StringWriter();
            new LosFormatter().Serialize(page, saved);
            var sent = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(page.ToString()));
            Assert.DoesNotContain("Stored42", sent);
            Assert.DoesNotContain("Typed42", sent);
            foreach (var cacheLost in new[] { false, true })
            {
                if (cacheLost) HttpRuntime.Cache.Remove((string)ViewStateOf(form)["__SqlPasswords"]);
                var next = SqlForm(stored);
                Call(next, "LoadViewState", saved);
                var table = (System.Data.DataTable)typeof(DataSourceTTemplate).GetProperty("DataSourceTable", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(next);
                Assert.Contains("Stored42", (string)table.Rows[0]["Params"]);
                Assert.Equal(cacheLost ? null : "Typed42", ViewStateOf(next)["__SqlPassword"]);
            }
            ViewStateOf(form)["__SqlServer"] = ViewStateOf(form)["__SqlUser"] = "";
            ViewStateOf(form)["__SqlPassword"] = "Typed42";
            Call(form, "OnBrowseClick", null, EventArgs.Empty);
            Assert.Equal("Typed42", ViewStateOf(form)["__SqlPassword"]);
        }

        [Fact]
        public void AboutToolPartShowsTheProductUnlicensed()
        {
            Assert.Contains("<div style='color:red;padding:7px;'>License not found</div>", HostSite.Get(WebPartPage + "&edit=1"));
        }
    }
}
