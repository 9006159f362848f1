/*
 * Tests the tabs web part, its tool parts and its web service on the same host farm, either
 * directly or over HTTP through HostSite. Start boots HostRuntime, maps the app domain to the host
 * folder and sets HttpContext and SPContext before any direct call. The descriptor test builds the
 * user control by hand, fills its Properties as the part would after the licence check, then reads
 * the client script its descriptor renders. Tests run one at a time because the host and both
 * contexts are process-wide.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Prirador.Tests.Common;
using SharePointHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Prirador.SharePoint.Tabs.Tests
{
    /// <summary>
    /// The jQuery Tabs jobs on the host. The licence check refuses here, so the web part's test begins behind it,
    /// with the user control its markup gives (the declared panel) and the properties the web part hands it.
    /// </summary>
    public class TabsTests
    {
        /// <summary>
        /// Four folders up from the test output directory to the host's files.
        /// </summary>
        private static readonly string HostRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "Host");
        private const string WebPartPage = "/WebPartPage.aspx?type=Prirador.SharePoint.Tabs.TabsWebPart%2c+Prirador.SharePoint.Tabs";

        private static void Start()
        {
            HostRuntime.Start(HostRoot, "http://127.0.0.1:8080");
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", Path.GetFullPath(HostRoot) + Path.DirectorySeparatorChar);
            // The request carries type=tabs, like the web part page the host serves.
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://127.0.0.1:8080/WebPartPage.aspx", "type=tabs"), new HttpResponse(new StringWriter()));
            SPContext.Current = new SPContext(HostRuntime.Site, HostRuntime.Site.RootWeb);
        }

        /// <summary>The user control with the panel its markup (TabsUserControl.ascx) declares.</summary>
        private class TabsControl : Prirador.SharePoint.Tabs.TabsUserControl
        {
            /// <summary>
            /// The panel is the one declared control the descriptor needs; the path lets ~/ URLs
            /// resolve under the control template folder.
            /// </summary>
            public TabsControl() { AppRelativeVirtualPath = "~/_controltemplates/PriradorTabs/TabsUserControl.ascx"; pnTabs = new Panel { ID = "pnTabs" }; }
        }

        [Fact]
        public void FeatureActivatorRunsWithoutError()
        {
            Start();
            Assert.Empty(HostRuntime.Errors);
            // Called with null properties, so activation must not read its argument for this test
            // to pass.
            new FeatureActivator().FeatureActivated(null);
        }

        [Fact]
        public void UnlicensedWebPartShowsItsBannerOnTheHostPage()
        {
            var page = HostSite.Get(WebPartPage);
            Assert.Contains("Your License of Prirador jQuery Tabs is expired.", page);
            Assert.DoesNotContain("Prirador.SharePoint.TabsScriptLoader", page);
        }

        [Fact]
        public void DescriptorHoldsBothTabsAndTheStorageKey()
        {
            Start();
            // Two tabs ordered 0 and 1; HideSplashScreen is set so a non-default value reaches the
            // HSS entry.
            var part = new TabsWebPart { ID = "WebPart1", TabsOptions = new List<TabSettings> { new TabSettings("t1", "First", 0), new TabSettings("t2", "Second", 1) }, HideSplashScreen = true };
            var control = new TabsControl { ID = "VTbsUserControl", TabOptions = part.TabsOptions };
            // As TabsWebPart.CreateChildControls hands them on after the licence check.
            control.Properties = new Dictionary<string, object> { { "WPId", part.StorageKey.ToString() }, { "TWPF", part.TakeWebPartsFrom }, { "TabsTheme", part.TabsTheme }, { "HSS", part.HideSplashScreen } };
            // Exactly one descriptor of the tabs client type must be given.
            var tabs = control.GetScriptDescriptors().Cast<ScriptComponentDescriptor>().Single(d => d.Type == "Prirador.SharePoint.Tabs");
            // GetScript is non-public on ScriptComponentDescriptor, so it is taken from that type
            // instead of through the runtime type.
            var script = (string)typeof(ScriptComponentDescriptor).GetMethod("GetScript", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(tabs, null);
            // Tab titles appear as JSON string literals, and the storage key ties the client
            // script to this part.
            Assert.Contains("\"First\"", script);
            Assert.Contains("\"Second\"", script);
            Assert.Contains(part.StorageKey.ToString(), script);
        }

        [Fact]
        public void ToolPartApplyGivesTheWebPartTheTabAndTheme()
        {
            const string Edit = WebPartPage + "&edit=1";
            // One plain submit sends the tab text, the theme and Apply together.
            HostSite.Post(Edit, HostSite.Get(Edit), null, "txtTabs", "Overview", "txtTheme", "Smoothness", "Apply", "Apply");
            var page = HostSite.Get(Edit);
            // A new edit page reads them back from the web part.
            Assert.Contains("Overview</textarea>", page);
            Assert.Contains("value=\"Smoothness\"", page);
        }

        [Fact]
        public void AboutToolPartShowsUnlicensed()
        {
            Assert.Contains("<div style='color:red;padding:7px;'>License not found.</div>", HostSite.Get(WebPartPage + "&edit=1"));
        }

        [Fact]
        public void ServiceNewGuidGivesATabId()
        {
            Guid id;
            // Calls the ASMX NewGuid method over HTTP with an empty POST body; the answer is XML
            // whose root text must parse as a GUID.
            var answer = new System.Net.WebClient().UploadString(HostSite.Url + "/_vti_bin/PriradorTabs/TabsService.asmx/NewGuid", "");
            Assert.True(Guid.TryParse(System.Xml.Linq.XElement.Parse(answer).Value, out id));
            // GenerateTabs with an empty tab array must still return true.
            Assert.True(new TabsService().GenerateTabs("/", "wp", new TabSettings[0]));
        }
    }
}
