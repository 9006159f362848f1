using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Prirador.Licensing.Registration;
using Prirador.UrlShortener.Admin;
using Prirador.UrlShortener.Pages;
using SharePointHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Prirador.UrlShortener.Tests
{
    /// <summary>
    /// The URL Shortener's jobs on the host's farm: the content web application (8080) and Central Administration (8081),
    /// whose first site collection keeps the hidden list. The licence check refuses here, so the pages' tests begin
    /// behind it, on the controls their markup declares.
    /// </summary>
    public class UrlShortenerTests
    {
        private static readonly string HostRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "Host");
        private const string ContentUrl = "http://127.0.0.1:8080/", AdminUrl = "http://127.0.0.1:8081/";
        private static readonly Guid ModuleFeature = new Guid("70faec47-8212-4f0d-b834-d2779e84d4b7");
        private static StringWriter output;

        private static SPWebApplication Start()
        {
            HostRuntime.Start(HostRoot, ContentUrl.TrimEnd('/'));
            // The host's web application: "/" served from its folder.
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", Path.GetFullPath(HostRoot) + Path.DirectorySeparatorChar);
            if (SPAdministrationWebApplication.Local == null)
                new SPAdministrationWebApplication(new Uri(AdminUrl)).Sites.Add(AdminUrl.TrimEnd('/'), "SHAREPOINT\\system", "");
            // SharePoint's content web service has an empty name (the settings page asks for it so); the stand-in's is named otherwise.
            SPWebService.ContentService.Name = "";
            foreach (var definition in HostRuntime.Features.Where(d => !SPFarm.Local.FeatureDefinitions.Contains(d)))
                SPFarm.Local.FeatureDefinitions.Add(definition);
            return HostRuntime.Site.WebApplication;
        }

        private static HttpContext Request(string url)
        {
            var parts = url.Split(new[] { '?' }, 2);
            output = new StringWriter();
            HttpContext.Current = new HttpContext(new HttpRequest("", parts[0], parts.Length > 1 ? parts[1] : ""), new HttpResponse(output));
            SPContext.Current = new SPContext(HostRuntime.Site, HostRuntime.Site.RootWeb);
            return HttpContext.Current;
        }

        /// <summary>The page at its request, with each control its markup declares (Mono's Page keeps the request in these fields).</summary>
        private static T PageAt<T>(string url) where T : Page, new()
        {
            var context = Request(url);
            var page = new T { AppRelativeVirtualPath = "~" + context.Request.Url.AbsolutePath };
            typeof(Page).GetField("_context", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(page, context);
            typeof(Page).GetField("_request", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(page, context.Request);
            typeof(Page).GetField("_response", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(page, context.Response);
            for (var type = typeof(T); type != typeof(Page); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly).Where(f => typeof(Control).IsAssignableFrom(f.FieldType)))
                {
                    var control = (Control)Activator.CreateInstance(field.FieldType);
                    control.ID = field.Name;
                    field.SetValue(page, control);
                    page.Controls.Add(control);
                }
            return page;
        }

        private static object Call(object target, string method, params object[] args)
        {
            return target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
        }

        private static T Control<T>(Page page, string name) { return (T)page.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(page); }

        private static SPList HiddenList() { return SPAdministrationWebApplication.Local.Sites[0].RootWeb.Lists["Prirador_Url_Shortener"]; }

        /// <summary>GenerateUrlPage past its licence check: the short URL made for the page and saved.</summary>
        private static GenerateUrlPage Generate(string query)
        {
            SPAdministrationWebApplication.Local.Properties["PriradorDefaultShortUrl"] = ContentUrl;
            var page = PageAt<GenerateUrlPage>(ContentUrl + "_layouts/15/Prirador.UrlShortener/GenerateUrlPage.aspx?" + query);
            var forItem = query.StartsWith("List=");
            if (forItem) Call(page, "BindFormsList");
            var url = forItem ? Control<DropDownList>(page, "ddlForms").SelectedValue : page.GetType().GetProperty("SourceUrl", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(page);
            var shortener = Activator.CreateInstance(typeof(GenerateUrlPage).Assembly.GetType("Prirador.UrlShortener.UrlShortenerWithPrivileges"),
                BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { url, page.GetType().GetProperty("RecordId", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(page), SPUrlZone.Default }, null);
            Call(page, "MakeControls", shortener);
            return page;
        }

        [Fact]
        public void HostActivationRegistersTheModuleAndDeactivationRemovesIt()
        {
            var app = Start();
            Assert.DoesNotContain(HostRuntime.Errors, e => e.StartsWith("Prirador Url Shortener"));
            Assert.NotNull(app.WebConfig.SelectSingleNode("configuration/system.web/httpModules/add[@name='PriradorUrlShortenerModule']"));
            Assert.NotNull(app.WebConfig.SelectSingleNode("configuration/system.webServer/modules/add[@name='PriradorUrlShortenerModule']"));
            Assert.Equal("Prirador Url Shortener", new ProductRegistration().GetProduct("Prirador.UrlShortener.wsp").Name);

            app.Features.Remove(ModuleFeature);
            Assert.Null(app.WebConfig.SelectSingleNode("configuration/system.web/httpModules/add[@name='PriradorUrlShortenerModule']"));
            app.Features.Add(ModuleFeature, true);
            HostRuntime.Site.Features.Remove(new Guid("08b62805-b9b1-40e4-83be-314f79215b3d"));
            Assert.Null(app.WebConfig.SelectSingleNode("configuration/system.webServer/modules/add[@name='PriradorUrlShortenerModule']"));
        }

        [Fact]
        public void ModuleRedirectsAShortNameToItsLongUrl()
        {
            var app = Start();
            var name = Control<TextBox>(Generate("PriradorUrl=/SitePages/Home.aspx"), "txbShortUrl").Text;
            var module = (IHttpModule)Activator.CreateInstance(Type.GetType(app.WebConfig.SelectSingleNode("configuration/system.web/httpModules/add[@name='PriradorUrlShortenerModule']/@type").Value, true));

            Request(ContentUrl + name);
            Call(module, "context_BeginRequest", null, EventArgs.Empty);
            Assert.Contains("window.location.href = 'http://127.0.0.1:8080/sitepages/home.aspx'", output.ToString());

            Request(ContentUrl + "nosuchname");
            Call(module, "context_BeginRequest", null, EventArgs.Empty);
            Assert.Equal("", output.ToString());
        }

        [Fact]
        public void GenerateUrlPageKeepsTheEndOfAnAbsoluteUrl()
        {
            Start();
            const string query = "PriradorUrl=http://127.0.0.1:8080/SitePages/Page.html&IsDlg=1";
            var page = PageAt<GenerateUrlPage>(ContentUrl + "_layouts/15/Prirador.UrlShortener/GenerateUrlPage.aspx?" + query);
            // The page reads the raw query from the request's URL, which holds it as in ASP.NET.
            typeof(Page).GetField("_request", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(page, new HttpRequest("", page.Request.Url + "?" + query, query));
            Assert.Equal("http://127.0.0.1:8080/sitepages/page.html", page.GetType().GetProperty("SourceUrl", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(page));
        }

        [Fact]
        public void GenerateUrlPageLinksToTheSettingsWithoutADefault()
        {
            Start();
            var page = PageAt<GenerateUrlPage>(ContentUrl + "_layouts/15/Prirador.UrlShortener/GenerateUrlPage.aspx?PriradorUrl=/SitePages/Home.aspx");
            Call(page, "OnLoad", EventArgs.Empty);
            var message = ((LiteralControl)Control<PlaceHolder>(page, "phContent").Controls[0]).Text;
            Assert.Contains("href = '" + AdminUrl + "_admin/Prirador.UrlShortener/PriradorUrlShortenerSettings.aspx?App=" + HttpUtility.UrlEncode(ContentUrl) + "'", message);
        }

        [Fact]
        public void UnlicensedPagesShowTheBannerAndNoContent()
        {
            Start();
            SPAdministrationWebApplication.Local.Properties["PriradorDefaultShortUrl"] = ContentUrl;
            var page = PageAt<GenerateUrlPage>(ContentUrl + "_layouts/15/Prirador.UrlShortener/GenerateUrlPage.aspx?PriradorUrl=/SitePages/Home.aspx");
            Call(page, "OnLoad", EventArgs.Empty);
            Assert.Empty(Control<PlaceHolder>(page, "phContent").Controls);
            Assert.Contains("Your License of Prirador Url Shortener is expired.", ((System.Web.UI.HtmlControls.HtmlGenericControl)Control<PlaceHolder>(page, "phLicense").Controls[0]).InnerHtml);

            var settings = PageAt<PriradorUrlShortenerSettings>(AdminUrl + "_admin/Prirador.UrlShortener/PriradorUrlShortenerSettings.aspx");
            Call(settings, "OnInit", EventArgs.Empty);
            Assert.Empty(Control<PlaceHolder>(settings, "phContent").Controls);
            Assert.Single(Control<PlaceHolder>(settings, "phLicense").Controls);
            Assert.DoesNotContain(SPAdministrationWebApplication.Local.Sites[0].RootWeb.Lists, l => l.Title == "Prirador_Url_Shortener");
        }

        [Fact]
        public void GenerateUrlPageMakesAndSavesAShortUrl()
        {
            Start();
            var page = Generate("PriradorUrl=/SitePages/Home.aspx");
            var name = Control<TextBox>(page, "txbShortUrl").Text;
            Assert.Equal(ContentUrl + name, Control<Label>(page, "lblShortUrl").Text);
            Assert.Equal(ContentUrl + "sitepages/home.aspx", Control<TextBox>(page, "txbLongUrl").Text);
            var item = HiddenList().Items.Single();
            Assert.Equal(name, item["UrlShort"]);
            Assert.Contains("<RelativeUrl>/sitepages/home.aspx</RelativeUrl>", (string)item["UrlLong"]);
        }

        [Fact]
        public void GenerateUrlPageOffersTheItemForms()
        {
            Start();
            var tasks = HostRuntime.Site.RootWeb.Lists["Tasks"];
            var page = Generate("List=" + tasks.ID + "&ItemId=1");
            var forms = Control<DropDownList>(page, "ddlForms").Items.Cast<ListItem>().Select(i => i.Value).ToList();
            Assert.Equal(new[] { ContentUrl + "Lists/Tasks/DispForm.aspx?ID=1", ContentUrl + "Lists/Tasks/EditForm.aspx?ID=1" }, forms);
            Assert.Equal(forms[0], Control<TextBox>(page, "txbLongUrl").Text);
        }

        [Fact]
        public void OkSavesACustomNameAndRejectsBadInput()
        {
            Start();
            var page = Generate("PriradorUrl=/SitePages/Home.aspx");
            Control<TextBox>(page, "txbShortUrl").Text = "home1";
            Call(page, "btnOk_Click", null, EventArgs.Empty);
            Assert.Equal(ContentUrl + "home1", Control<Label>(page, "lblShortUrl").Text);
            Assert.Equal("home1", HiddenList().Items.Single()["UrlShort"]);

            var other = Generate("PriradorUrl=/Lists/Tasks/AllItems.aspx");
            Control<TextBox>(other, "txbShortUrl").Text = "home1";
            Call(other, "btnOk_Click", null, EventArgs.Empty);
            Assert.True(Control<Label>(other, "lblExisting").Visible);
            Control<TextBox>(other, "txbLongUrl").Text = "not a url";
            Call(other, "btnOk_Click", null, EventArgs.Empty);
            Assert.True(Control<Label>(other, "lblErrorUrl").Visible);
            Assert.Single(HiddenList().Items, i => (string)i["UrlShort"] == "home1");
        }

        [Fact]
        public void SettingsOkStoresTheChoiceAndSwitchesTheModule()
        {
            var content = Start();
            var page = PageAt<PriradorUrlShortenerSettings>(AdminUrl + "_admin/Prirador.UrlShortener/PriradorUrlShortenerSettings.aspx");
            Call(Control<WebApplicationSelector>(page, "webAppSelector"), "OnInit", EventArgs.Empty);
            Call(page, "OnLoadComplete", EventArgs.Empty);
            Control<DropDownList>(page, "ddlWebApp").SelectedValue = ContentUrl;
            Control<DropDownList>(page, "ddlDefaultWebApp").SelectedValue = ContentUrl;
            Call(page, "btnOk_Click", null, EventArgs.Empty);
            Assert.Equal(ContentUrl, content.Properties["PriradorShortUrl"]);
            Assert.Equal(ContentUrl, SPAdministrationWebApplication.Local.Properties["PriradorDefaultShortUrl"]);
            Assert.NotNull(content.Features[ModuleFeature]);

            // Both moved to Central Administration: the module leaves the content web application.
            Control<DropDownList>(page, "ddlWebApp").SelectedValue = AdminUrl;
            Control<DropDownList>(page, "ddlDefaultWebApp").SelectedValue = AdminUrl;
            Call(page, "btnOk_Click", null, EventArgs.Empty);
            Assert.Null(content.Features[ModuleFeature]);
            Assert.NotNull(SPAdministrationWebApplication.Local.Features[ModuleFeature]);
            Assert.Null(content.WebConfig.SelectSingleNode("configuration/system.web/httpModules/add[@name='PriradorUrlShortenerModule']"));

            // "Not selected" for both: the module leaves Central Administration and the stored choices go with it.
            Control<DropDownList>(page, "ddlWebApp").SelectedValue = "";
            Control<DropDownList>(page, "ddlDefaultWebApp").SelectedValue = "";
            Call(page, "btnOk_Click", null, EventArgs.Empty);
            Assert.Null(SPAdministrationWebApplication.Local.Features[ModuleFeature]);
            Assert.False(content.Properties.ContainsKey("PriradorShortUrl"));
            Assert.False(SPAdministrationWebApplication.Local.Properties.ContainsKey("PriradorDefaultShortUrl"));
        }

        [Fact]
        public void SettingsBackReturnsToApplications()
        {
            Start();
            var page = PageAt<PriradorUrlShortenerSettings>(AdminUrl + "_admin/Prirador.UrlShortener/PriradorUrlShortenerSettings.aspx");
            Call(page, "btnCancel_Click", null, EventArgs.Empty);
            Assert.Equal(AdminUrl + "applications.aspx", HttpContext.Current.Response.RedirectLocation);
        }
    }
}
