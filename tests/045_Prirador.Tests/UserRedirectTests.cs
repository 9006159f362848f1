using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Threading;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Prirador.Licensing.Registration;
using Prirador.SharePoint.UserRedirect;
using Prirador.SharePoint.UserRedirect.Layouts.PriradorUserRedirect;
using Prirador.SharePoint.UserRedirect.Layouts.Prirador.SharePoint.UserRedirect;
using Prirador.Tests.Common;
using SharePointHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Prirador.SharePoint.UserRedirect.Tests
{
    /// <summary>
    /// User Redirect's jobs on the host's farm. The licence check refuses here, so the pages' tests begin behind it,
    /// on the controls their markup declares.
    /// </summary>
    public class UserRedirectTests
    {
        private static readonly string HostRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "Host");
        private const string ContentUrl = "http://127.0.0.1:8080/";
        private static readonly Guid ModuleFeature = new Guid("1d0eaf68-9a2f-40eb-9621-18490f0b8e8f");

        private static void Start()
        {
            HostRuntime.Start(HostRoot, ContentUrl.TrimEnd('/'));
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", Path.GetFullPath(HostRoot) + Path.DirectorySeparatorChar);
        }

        private static HttpContext Request(string url, SPUser user)
        {
            var parts = url.Split(new[] { '?' }, 2);
            HttpContext.Current = new HttpContext(new HttpRequest("", parts[0], parts.Length > 1 ? parts[1] : ""), new HttpResponse(new StringWriter()));
            HostRuntime.Site.RootWeb.CurrentUser = user;
            SPContext.Current = new SPContext(HostRuntime.Site, HostRuntime.Site.RootWeb);
            return HttpContext.Current;
        }

        private static T PageAt<T>(string url) where T : Page, new()
        {
            var context = Request(url, HostRuntime.Site.RootWeb.SiteUsers["SHAREPOINT\\system"]);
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
            try { return target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args); }
            catch (TargetInvocationException ex) when (ex.InnerException is ThreadAbortException) { Thread.ResetAbort(); return null; }
        }

        private static T Control<T>(Page page, string name) { return (T)page.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(page); }

        private static SPList Rules() { return HostRuntime.Site.RootWeb.Lists["PriradorUserRdirectConfig"]; }

        /// <summary>EditSettings past its licence check: Save stores the rule in the hidden list through Util.</summary>
        private static void SaveRule(string source, string destination)
        {
            var page = PageAt<EditSettings>(ContentUrl + "_layouts/15/PriradorUserRedirect/EditSettings.aspx");
            Control<TextBox>(page, "tbSourceUrl").Text = source;
            Control<TextBox>(page, "tbDestinationUrl").Text = destination;
            Control<CheckBox>(page, "cbAnonymousUser").Checked = true;
            Control<CheckBox>(page, "cbRedirectEnabled").Checked = true;
            Call(page, "btnSave_Click", null, EventArgs.Empty);
            Assert.Equal(ContentUrl.TrimEnd('/') + "/_layouts/15/PriradorUserRedirect/URSettings.aspx", HttpContext.Current.Response.RedirectLocation);
        }

        [Fact]
        public void HostServesBothPagesWithTheProductsOwnBanner()
        {
            foreach (var page in new[] { "URSettings.aspx", "EditSettings.aspx?VRuleId=1" })
                Assert.Contains("Your License of Prirador User Redirect is expired", HostSite.Get("/_layouts/15/PriradorUserRedirect/" + page));
        }

        private const string Editor = "/_layouts/15/PriradorUserRedirect/EditSettings.aspx", Settings = "/_layouts/15/PriradorUserRedirect/URSettings.aspx";

        /// <summary>EditSettings' Save as a browser posts it, a rule for the host's current user.</summary>
        private static void SaveRuleAtHost(string source, string destination)
        {
            HostSite.Post(Editor, HostSite.Get(Editor), null, "tbSourceUrl", source, "tbDestinationUrl", destination,
                "peUsersToRedirect", "SHAREPOINT\\system", "cbRedirectEnabled", "on", "btnSave", "Save");
        }

        [Fact]
        public void HostRedirectsTheRulesSourceToItsDestination()
        {
            SaveRuleAtHost("/JobsPage.aspx", "/SitePages/New.aspx");
            var request = (HttpWebRequest)WebRequest.Create(HostSite.Url + "/JobsPage.aspx");
            request.AllowAutoRedirect = false;
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                Assert.Equal(HttpStatusCode.Found, response.StatusCode);
                Assert.Equal("/SitePages/New.aspx", response.Headers[HttpResponseHeader.Location]);
            }
        }

        [Fact]
        public void HostEditorShowsTheRuleItsEditLinkNames()
        {
            SaveRuleAtHost("/SitePages/Edited.aspx", "/SitePages/Target.aspx");
            var rules = HostSite.Get(Settings);
            var edit = Regex.Match(rules, "<td>/SitePages/Edited.aspx</td>.*?__doPostBack\\(&#39;([^&]+)&#39;", RegexOptions.Singleline).Groups[1].Value;
            var editor = Regex.Match(HostSite.Post(Settings, rules, edit), "EditSettings.aspx\\?VRuleId=\\d+").Value;
            var page = HostSite.Get("/_layouts/15/PriradorUserRedirect/" + editor);
            Assert.Contains("value=\"/SitePages/Edited.aspx\" name=\"tbSourceUrl\"", page);
            Assert.Contains("value=\"/SitePages/Target.aspx\" name=\"tbDestinationUrl\"", page);
        }

        [Fact]
        public void HostDeletesTheRuleItsDeleteLinkNamesAndAnswersThePageWithoutIt()
        {
            SaveRuleAtHost("/SitePages/Kept.aspx", "/SitePages/Target.aspx");
            SaveRuleAtHost("/SitePages/Deleted.aspx", "/SitePages/Target.aspx");
            var rules = HostSite.Get(Settings);
            var delete = Regex.Match(rules, "<td>/SitePages/Deleted.aspx</td>.*?__doPostBack\\(&#39;[^&]+&#39;.*?__doPostBack\\(&#39;([^&]+)&#39;", RegexOptions.Singleline).Groups[1].Value;
            HostSite.Post(Settings, rules, delete);
            Assert.EndsWith(Settings, HostSite.Location);
            var page = HostSite.Get(Settings);
            Assert.DoesNotContain("<td>/SitePages/Deleted.aspx</td>", page);
            Assert.Contains("<td>/SitePages/Kept.aspx</td>", page);
        }

        [Fact]
        public void HostActivationRegistersTheModuleAndDeactivationRemovesIt()
        {
            Start();
            var app = HostRuntime.Site.WebApplication;
            Assert.DoesNotContain(HostRuntime.Errors, e => e.StartsWith("Prirador User Redirect"));
            Assert.NotNull(app.WebConfig.SelectSingleNode("configuration/system.web/httpModules/add[@name='PriradorUserRedirectModule']"));
            Assert.NotNull(app.WebConfig.SelectSingleNode("configuration/system.webServer/modules/add[@name='PriradorUserRedirectModule']"));
            Assert.Equal("Prirador User Redirect", new ProductRegistration().GetProduct("Prirador.SharePoint.UserRedirect.wsp").Name);

            app.Features.Remove(ModuleFeature);
            Assert.Null(app.WebConfig.SelectSingleNode("configuration/system.web/httpModules/add[@name='PriradorUserRedirectModule']"));
        }

        [Fact]
        public void ModuleRedirectsASeededRulesUserAndNotAnother()
        {
            Start();
            var web = HostRuntime.Site.RootWeb;
            var alice = web.EnsureUser("i:0#.w|contoso\\alice");
            var bob = web.EnsureUser("i:0#.w|contoso\\bob");
            SaveRule("/SitePages/Old.aspx", "http://127.0.0.1:8080/SitePages/New.aspx");
            // The seeded rule: alice only, enabled as SharePoint's data table gives a Yes/No field ("1"), no window.
            var item = Rules().Items[0];
            item["VUsersToRedirect"] = "[{\"Login\":\"contoso\\\\alice\",\"DisplayName\":\"Alice\",\"UserType\":\"User\"}]";
            item["VRedirectEnabled"] = "1";
            item.Update();
            var module = new PriradorUserRedirectModule();

            Request(ContentUrl + "SitePages/Old.aspx", alice);
            Call(module, "OnLogPreRequest", null, EventArgs.Empty);
            Assert.Equal("http://127.0.0.1:8080/SitePages/New.aspx", HttpContext.Current.Response.RedirectLocation);

            Request(ContentUrl + "SitePages/Old.aspx", bob);
            Call(module, "OnLogPreRequest", null, EventArgs.Empty);
            Assert.Null(HttpContext.Current.Response.RedirectLocation);
        }

        [Fact]
        public void ModuleStopsTwoRulesThatPointAtEachOtherAfterOneRedirect()
        {
            Start();
            // Saving refuses the exact reverse of a rule; one destination written in full passes that check.
            SaveRule("/SitePages/A.aspx", "http://127.0.0.1:8080/SitePages/B.aspx");
            SaveRule("/SitePages/B.aspx", "/SitePages/A.aspx");
            foreach (SPListItem item in Rules().Items) { item["VRedirectEnabled"] = "1"; item.Update(); }
            var module = new PriradorUserRedirectModule();

            Request(ContentUrl + "SitePages/A.aspx", null);
            Call(module, "OnLogPreRequest", null, EventArgs.Empty);
            Assert.Equal("http://127.0.0.1:8080/SitePages/B.aspx", HttpContext.Current.Response.RedirectLocation);
            var cookies = HttpContext.Current.Response.Cookies;

            // The browser follows the redirect with the cookies the response set.
            Request(ContentUrl + "SitePages/B.aspx", null);
            foreach (string name in cookies) HttpContext.Current.Request.Cookies.Add(cookies[name]);
            Call(module, "OnLogPreRequest", null, EventArgs.Empty);
            Assert.Null(HttpContext.Current.Response.RedirectLocation);
        }

        [Fact]
        public void EditSettingsSavesARuleAndCancelReturns()
        {
            Start();
            SaveRule("/SitePages/A.aspx", "/SitePages/B.aspx");
            var item = Rules().Items.Cast<SPListItem>().Single();
            Assert.Equal(HttpUtility.UrlEncode("/SitePages/A.aspx"), item["VSourceUrl"]);
            Assert.Contains("VAnonymousUser", (string)item["VUsersToRedirect"]);

            var page = PageAt<EditSettings>(ContentUrl + "_layouts/15/PriradorUserRedirect/EditSettings.aspx?VRuleId=" + item.ID);
            Call(page, "btnCancel_Click", null, EventArgs.Empty);
            Assert.EndsWith("/_layouts/15/PriradorUserRedirect/URSettings.aspx", HttpContext.Current.Response.RedirectLocation);
        }

        [Fact]
        public void EditSettingsSaveOfARulesReverseFailsAndStoresNothing()
        {
            Start();
            SaveRule("/SitePages/A.aspx", "/SitePages/B.aspx");
            var page = PageAt<EditSettings>(ContentUrl + "_layouts/15/PriradorUserRedirect/EditSettings.aspx");
            Control<TextBox>(page, "tbSourceUrl").Text = "/SitePages/B.aspx";
            Control<TextBox>(page, "tbDestinationUrl").Text = "/SitePages/A.aspx";
            Control<CheckBox>(page, "cbAnonymousUser").Checked = true;
            var error = Assert.Throws<TargetInvocationException>(() => Call(page, "btnSave_Click", null, EventArgs.Empty));
            Assert.IsType<InvalidOperationException>(error.InnerException);
            Assert.Null(HttpContext.Current.Response.RedirectLocation);
            Assert.Single(Rules().Items.Cast<SPListItem>());
        }

        [Fact]
        public void URSettingsListsDeletesRulesAndSavesAllowedUsers()
        {
            Start();
            SaveRule("/SitePages/A.aspx", "/SitePages/B.aspx");
            var page = PageAt<URSettings>(ContentUrl + "_layouts/15/PriradorUserRedirect/URSettings.aspx");
            Call(page, "gvSettings_LoadData");
            var rows = (System.Data.DataView)Control<System.Web.UI.WebControls.GridView>(page, "gvSettings").DataSource;
            Assert.Equal("/SitePages/A.aspx", rows[0]["VSourceUrl"]);
            Assert.Equal("Anonymous User", rows[0]["VUsersToRedirect"]);

            Call(page, "gvSettings_RowCommand", null, new GridViewCommandEventArgs(null, new CommandEventArgs("Delete", Rules().Items[0].ID.ToString())));
            Assert.Equal(0, Rules().Items.Count);

            HostRuntime.Site.RootWeb.CurrentUser.IsSiteAdmin = true;
            Call(page, "btnPermissionsSave_Click", null, EventArgs.Empty);
            Assert.Equal("[]", HostRuntime.Site.RootWeb.Properties["VUserRedirectAllowedUsers"]);
        }
    }
}
