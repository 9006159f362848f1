/*
 * Runs the Resource Manager's farm and site features, its web part, its route property and its
 * licenses.ashx handler on the host farm, first in-process and once through the host's own web
 * server. Start clears the request, primes the serializers, boots the host and sets SPContext on
 * the root web. Request then builds a new HttpContext for a path and query and keeps that same
 * SPContext current. Api runs the Licenses handler on such a request and returns the body and
 * status code. HostSite copies the host's pages, templates, handler folder and the test binaries
 * into a fresh folder, starts HostServer on a free loopback port and polls until it answers.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Prirador.ResourceManager;
using Prirador.ResourceManager.Api;
using Prirador.ResourceManager.Features.Prirador.Resource_Manager_WebPart;
using Prirador.ResourceManager.Features.Resource_Manager_Reg_Feature;
using SharePointHost;
using Xunit;

namespace Prirador.ResourceManager.Tests
{
    /// <summary>
    /// The Resource Manager's jobs on the host's farm. The licence check refuses (no key, the grace date is past),
    /// so the web part's route is tested behind it, through the property it reads.
    /// </summary>
    public class ResourceManagerTests
    {
        private static readonly string HostRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "Host");
        /// <summary>
        /// Instance members only, public or not, for the protected EnsureChildControls, the private
        /// IsSettings property and HttpRequest's private fields.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        private static void Start()
        {
            // This must come before the priming below, since a context left by an earlier test
            // would make it run inside a request.
            HttpContext.Current = null;
            // The serializers read their configuration once; outside a request it needs no web.config.
            Helpers.SerializeHelper.Serialize(new Model.ResourceText());
            Helpers.SerializeHelper.JSSerialize("");
            HostRuntime.Start(HostRoot, "http://127.0.0.1:8080");
            SPContext.Current = new SPContext(HostRuntime.Site, HostRuntime.Site.RootWeb);
        }

        /// <summary>A request on the current site, as the host's module sets it up.</summary>
        private static StringWriter Request(string path, string query)
        {
            var output = new StringWriter();
            // The site context is taken before HttpContext.Current is replaced and set again
            // after, so the new request sees the same site.
            var site = SPContext.Current;
            var request = new HttpRequest("", "http://127.0.0.1:8080" + path, query);
            // Mono's request reads its body and encoding from the server unless they are set (the handler reads both).
            typeof(HttpRequest).GetField("input_stream", Any).SetValue(request, new MemoryStream());
            typeof(HttpRequest).GetField("encoding", Any).SetValue(request, System.Text.Encoding.UTF8);
            HttpContext.Current = new HttpContext(request, new HttpResponse(output));
            SPContext.Current = site;
            return output;
        }

        private static string Api(string query, out int status)
        {
            // The handler is called synchronously; its status code is read from the response
            // afterwards, and its body is whatever it wrote to the captured writer.
            var output = Request("/_layouts/15/Prirador.ResourceManager/licenses.ashx", query);
            var context = HttpContext.Current;
            new Licenses().ProcessRequest(context);
            status = context.Response.StatusCode;
            return output.ToString();
        }

        [Fact]
        public void HostActivationRegistersTheProductAndDeactivationRemovesIt()
        {
            Start();
            // Single throws unless exactly one feature has this receiver, and the feature must
            // already be active once the host has started.
            var reg = HostRuntime.Features.Single(f => f.ReceiverType == typeof(Resource_Manager_Reg_FeatureEventReceiver));
            Assert.True(HostRuntime.IsActivated(reg));
            // The farm property holds the registered product names; "as string" yields null if the
            // property is absent or not a string, and Contains fails on null.
            Assert.Contains("Prirador.ResourceManager.wsp", SPFarm.Local.Properties["TORBEREL_LICENSED_PRODUCTS"] as string);
            // Removing the feature from the farm's collection runs its deactivation, which takes
            // the product out of the same property.
            SPFarm.Local.Features.Remove(reg.Id);
            Assert.DoesNotContain("Prirador.ResourceManager.wsp", SPFarm.Local.Properties["TORBEREL_LICENSED_PRODUCTS"] as string);
        }

        [Fact]
        public void WebPartFeatureChangesNothing()
        {
            Start();
            var feature = HostRuntime.Features.Single(f => f.ReceiverType == typeof(PriradorEventReceiver));
            Assert.True(HostRuntime.IsActivated(feature));
            var lists = HostRuntime.Site.RootWeb.Lists.Count;
            // Deactivating and activating the site feature again must leave the root web's list
            // count unchanged and log no host error naming the product.
            HostRuntime.Site.Features.Remove(feature.Id);
            HostRuntime.Site.Features.Add(feature);
            Assert.Equal(lists, HostRuntime.Site.RootWeb.Lists.Count);
            Assert.DoesNotContain(HostRuntime.Errors, e => e.StartsWith("Prirador Resource Manager"));
        }

        [Fact]
        public void UnlicensedWebPartShowsOnlyItsExpiredBanner()
        {
            Start();
            var part = new ResourceWebPart();
            typeof(Control).GetMethod("EnsureChildControls", Any).Invoke(part, null);
            // Single checks that the refused licence leaves exactly one child, and divLicense is
            // then found by its ID to hold the banner text.
            Assert.Single(part.Controls.Cast<Control>());
            Assert.Contains("has expired", ((HtmlGenericControl)part.FindControl("divLicense")).InnerHtml);
        }

        private static bool IsSettings(string query, SPControlMode mode)
        {
            // Each case starts the host again, so one case's request and form mode do not carry
            // over to the next.
            Start();
            Request("/WebPartPage.aspx", query);
            SPContext.Current.FormContext.FormMode = mode;
            // IsSettings is private, so it is read by reflection from a new web part under the
            // request and form mode just set.
            return (bool)typeof(ResourceWebPart).GetProperty("IsSettings", Any).GetValue(new ResourceWebPart());
        }

        [Fact]
        public void RouteIsSettingsWhenThePageIsEditedOrTheFormIsNotDisplayElseResourceUtilization()
        {
            Assert.False(IsSettings("", SPControlMode.Invalid));      // "/resourceUtilization"
            Assert.False(IsSettings("", SPControlMode.Display));
            Assert.True(IsSettings("edit=1", SPControlMode.Invalid)); // "/settings"
            Assert.True(IsSettings("", SPControlMode.New));
        }

        [Fact]
        public void ApiAnswersEachGet()
        {
            Start();
            int status;
            // getresourcetext answers the key's value as JSON under "value"; here the value is the
            // resource expression itself.
            Assert.Equal("{\"value\":\"$Resources:Prirador.KanbanTaskManager,Title\"}", Api("c=getresourcetext&key=Title", out status));
            var license = Api("c=checklicense", out status);
            Assert.StartsWith("{\"Status\":false,\"Message\":\"Your License of Prirador Resource Manager web part has expired.", license);
            Assert.Equal("{\"UICulture\":1033,\"cultureName\":\"en\"}", Api("c=getregionalsettings", out status));
            // status is overwritten by each call, so only the last one, getregionalsettings, is
            // checked for 200.
            Assert.Equal(200, status);
        }

        [Fact]
        public void ApiAnswersAFaultWithStatus500()
        {
            Start();
            HostRuntime.Site.RootWeb.Language = 0x7ff0; // no such culture
            int status;
            var fault = Api("c=getregionalsettings", out status);
            Assert.Equal(500, status);
            // The fault is still answered as JSON, with an empty commandSteps and the exception's
            // text, which begins with its type name.
            Assert.StartsWith("{\"commandSteps\":\"\",\"exception\":\"System.Globalization.CultureNotFoundException", fault);
        }

        /// <summary>The jobs once through the host's own web server, on a folder of this test's own.</summary>
        [Fact]
        public void HostServesTheWebPartItsControlAndTheHandler()
        {
            var url = HostSite();
            var client = new WebClient();
            // The page is asked to host the web part named by its assembly-qualified type,
            // URL-encoded into the type parameter.
            var page = client.DownloadString(url + "/WebPartPage.aspx?type=" + HttpUtility.UrlEncode(typeof(ResourceWebPart).AssemblyQualifiedName));
            Assert.Contains("has expired", page);
            // ControlPage loads the user control from its virtual path under _controltemplates,
            // which HostSite maps onto the copied CONTROLTEMPLATES folder.
            var control = client.DownloadString(url + "/ControlPage.aspx?path=" + HttpUtility.UrlEncode("/_controltemplates/15/Prirador.ResourceManagerWebPart/ResourceManagerWebPart/ResourceManagerUserControl.ascx"));
            Assert.Contains("/_layouts/15/Prirador.ResourceManager/styles.css", control);
            Assert.Contains("/_layouts/15/Prirador.ResourceManager/main.js", control);
            // Even with edit=1, which selects the settings route, the unlicensed part shows only
            // its banner.
            Assert.Contains("has expired", client.DownloadString(url + "/WebPartPage.aspx?edit=1&type=" + HttpUtility.UrlEncode(typeof(ResourceWebPart).AssemblyQualifiedName)));
            Assert.Contains("\"Status\":false", client.DownloadString(url + "/_layouts/15/Prirador.ResourceManager/licenses.ashx?c=checklicense"));
        }

        private static string HostSite()
        {
            var host = Path.GetFullPath(HostRoot);
            var root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HostSite");
            // The folder is deleted first so no file from an earlier run remains.
            if (Directory.Exists(root)) Directory.Delete(root, true);
            // The host's .aspx pages and web.config go to the root; the 14 folder is copied whole,
            // CONTROLTEMPLATES again as _controltemplates, and the handler's folder under
            // _layouts/15.
            foreach (var file in Directory.GetFiles(host, "*.aspx").Concat(new[] { Path.Combine(host, "web.config") }))
                Copy(file, Path.Combine(root, Path.GetFileName(file)));
            Copy(Path.Combine(host, "14"), Path.Combine(root, "14"));
            Copy(Path.Combine(host, "14", "TEMPLATE", "CONTROLTEMPLATES"), Path.Combine(root, "_controltemplates"));
            Copy(Path.Combine(host, "14", "TEMPLATE", "LAYOUTS", "15", "Prirador.ResourceManager"), Path.Combine(root, "_layouts", "15", "Prirador.ResourceManager"));
            // Every file in the test output goes into bin, so the served application loads the
            // same assemblies as these tests.
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
                Copy(file, Path.Combine(root, "bin", Path.GetFileName(file)));
            // Port 0 lets the system choose a free port; it is read and the listener stopped, so
            // the server can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var address = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // A SocketException from starting the refusing licence server is swallowed, and the
            // test goes on.
            try { LicenseServer.RefusingLicenseServer.Start(); } catch (SocketException) { }
            // A background thread does not keep the test process alive after the tests end.
            new Thread(() => HostServer.Main(new[] { root, address })) { IsBackground = true }.Start();
            // Polls the root once a second: attempt i = 120 rethrows, so up to 121 attempts with
            // 120 one-second sleeps between them.
            for (var i = 0; ; i++)
                try { new WebClient().DownloadString(address + "/"); return address; }
                catch (WebException) { if (i == 120) throw; Thread.Sleep(1000); }
        }

        private static void Copy(string source, string target)
        {
            // A single file is copied over any existing one, after its target directory is
            // created.
            if (File.Exists(source)) { Directory.CreateDirectory(Path.GetDirectoryName(target)); File.Copy(source, target, true); return; }
            // A directory is copied file by file with its relative paths: source "/h/14" and file
            // "/h/14/TEMPLATE/a.ascx" give "TEMPLATE/a.ascx" under target; trimming a trailing
            // separator keeps the "+ 1" from cutting a character. A path that is neither a file
            // nor a directory makes GetFiles throw DirectoryNotFoundException.
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
                Copy(file, Path.Combine(target, file.Substring(source.TrimEnd(Path.DirectorySeparatorChar).Length + 1)));
        }
    }
}
