/*
 * Drives the gantt web part in-process. Part builds an HTTP context, a SharePoint context in the
 * chosen form mode, and a page with a real header. It then adds the part and runs its OnInit. Each
 * fact calls one non-public step through Call and checks the HTML of the part's children and the
 * page's registered scripts. The last two facts fetch and post pages of the served host through
 * HostSite instead. The assembly attribute runs the facts one at a time, because each one
 * overwrites the process-wide HttpContext.Current, SPContext.Current and app-domain data.
 */
using System;
using System.IO;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Prirador.SharePoint.Gantt.VisualWebPart1;
using Prirador.Tests.Common;
using SharePointHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Prirador.SharePoint.Gantt.Tests
{
    /// <summary>
    /// The gantt web part on the host's farm, on a page with a header as SharePoint's master page gives.
    /// The licence check refuses here, so the job's tests begin behind it (ShowGantt).
    /// </summary>
    public class GanttTests
    {
        /// <summary>
        /// Four levels up from the output folder to the host stub. The same root goes to
        /// HostRuntime and, as the physical path, to the app domain.
        /// </summary>
        private static readonly string HostRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "Host");
        /// <summary>
        /// Include keys the part must register once ShowGantt has run; the second fact checks each
        /// one by key.
        /// </summary>
        private static readonly string[] Scripts = { "jq", "kendo", "angular", "priradorGantt" };

        private static PriradorGantt Part(SPControlMode mode, out Page page)
        {
            // The farm is started before the SharePoint context is built, because that context is
            // made from HostRuntime.Site.
            HostRuntime.Start(HostRoot, "http://127.0.0.1:8080");
            // The host's web application: "/" served from its folder.
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            // Together with .appVPath, this gives the runtime the application's virtual and
            // physical roots. The trailing separator marks the physical path as a folder.
            AppDomain.CurrentDomain.SetData(".appPath", Path.GetFullPath(HostRoot) + Path.DirectorySeparatorChar);
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://127.0.0.1:8080/WebPartPage.aspx", ""), new HttpResponse(new StringWriter()));
            // The form mode picks what the part renders: only the Edit mode adds the links to the
            // setup pages.
            SPContext.Current = new SPContext(HostRuntime.Site, HostRuntime.Site.RootWeb) { FormContext = { FormMode = mode } };
            page = new Page { EnableEventValidation = false };
            var head = new HtmlHead();
            page.Controls.Add(head);
            // Page.Header has no public setter, so SetHeader is invoked by reflection. After that,
            // page.Header is this HtmlHead, which is where the part adds its "vg" control.
            typeof(Page).GetMethod("SetHeader", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(page, new object[] { head });
            // "G1" is the value the facts look for in the rendered hidden field.
            var part = new PriradorGantt { ID = "WebPart1", SelectedGantt = "G1" };
            page.Controls.Add(part);
            // OnInit runs here as the page lifecycle would run it; each fact then calls
            // OnPreRender or ShowGantt itself.
            Call(part, "OnInit", EventArgs.Empty);
            return part;
        }

        private static void Call(object target, string method, params object[] args)
        {
            // Only non-public instance methods of the runtime type are searched. If the method is
            // public or missing, GetMethod returns null; if it is overloaded, GetMethod throws.
            // Either way the call fails.
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);
        }

        /// <summary>The part's content (its own frame is the host's; Mono's WebPart.Direction throws).</summary>
        private static string Html(Control part)
        {
            var text = new StringWriter();
            var writer = new HtmlTextWriter(text);
            foreach (Control control in part.Controls)
                control.RenderControl(writer);
            return text.ToString();
        }

        [Fact]
        public void UnlicensedPartHidesTheGanttAndShowsItsNotice()
        {
            var part = Part(SPControlMode.Display, out var page);
            // In this host the pre-render step leaves the notice in place of the hidden field and
            // the script includes.
            Call(part, "OnPreRender", EventArgs.Empty);
            var html = Html(part);
            Assert.Contains("Your License of Prirador HTML5 Gantt Chart is expired.", html);
            Assert.DoesNotContain("ihSelectedGantt", html);
            Assert.False(page.ClientScript.IsClientScriptIncludeRegistered("priradorGantt"));
        }

        [Fact]
        public void BehindTheCheckThePageHoldsTheSelectedGanttAndTheScripts()
        {
            var part = Part(SPControlMode.Display, out var page);
            // ShowGantt is called directly, so the fact sees what the part renders past the check.
            Call(part, "ShowGantt");
            var html = Html(part);
            // Two alternatives allow either attribute order in the input. The name carries the
            // part's ID "WebPart1", with $ as the naming-container separator.
            Assert.Matches("<input[^>]*name=\"WebPart1\\$ihSelectedGantt\"[^>]*value=\"G1\"|<input[^>]*value=\"G1\"[^>]*ihSelectedGantt", html);
            Assert.All(Scripts, s => Assert.True(page.ClientScript.IsClientScriptIncludeRegistered(s), s));
            Assert.NotNull(page.Header.FindControl("vg"));
            // In display mode the setup links are absent; the edit-mode fact checks that they
            // appear.
            Assert.DoesNotContain("Gantts.aspx", html);
        }

        [Fact]
        public void InEditModeThePartAlsoLinksTheSetupPages()
        {
            var part = Part(SPControlMode.Edit, out var page);
            Call(part, "ShowGantt");
            var html = Html(part);
            Assert.Contains("value=\"G1\"", html);
            Assert.Contains("/_layouts/15/Prirador.SharePoint.Gantt/GanttDataSources.aspx", html);
            Assert.Contains("/_layouts/15/Prirador.SharePoint.Gantt/Gantts.aspx", html);
        }

        [Fact]
        public void FromTheHostTheUnlicensedPartShowsItsNoticeInViewAndEditMode()
        {
            // The type query names the part by its assembly-qualified name, with %2c as the
            // encoded comma.
            const string page = "/WebPartPage.aspx?type=Prirador.SharePoint.Gantt.VisualWebPart1.PriradorGantt%2c+Prirador.SharePoint.Gantt";
            // The same page is fetched plain and with edit=1; both must show the notice and leave
            // out the script.
            foreach (var html in new[] { HostSite.Get(page), HostSite.Get(page + "&edit=1") })
            {
                Assert.Contains("Your License of Prirador HTML5 Gantt Chart is expired.", html);
                Assert.DoesNotContain("PriradorGantt.js", html);
            }
        }

        /// <summary>SelectedGantt is set in SharePoint's standard tool pane (its [WebBrowsable] properties).</summary>
        [Fact]
        public void FromTheHostTheToolPaneSetsTheSelectedGantt()
        {
            const string page = "/WebPartPage.aspx?edit=1&type=Prirador.SharePoint.Gantt.VisualWebPart1.PriradorGantt%2c+Prirador.SharePoint.Gantt";
            // Posts the tool pane's SelectedGantt field with Apply as the posting control. The
            // next Get must then render the stored value in that field.
            HostSite.PostBack(page, "PropertyGrid$SelectedGantt", "G1", "Apply", "Apply");
            Assert.Contains("value=\"G1\" name=\"PropertyGrid$SelectedGantt\"", HostSite.Get(page));
        }
    }
}
