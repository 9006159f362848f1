using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using SharePointHost;
using Xunit;

namespace Prirador.SharePoint.BulkCheckIn.Tests
{
    /// <summary>
    /// The host's web server, started in this process on a folder of its own (bin\HostSite) as the host's start does:
    /// its pages, setup folder (14\) with /_layouts and /_controltemplates, this test's bin and the host's seed. The
    /// pages and controls are compiled from their markup here; unlicensed, the product shows its expired notice.
    /// </summary>
    public class HostSiteTests
    {
        private static string url;

        private static string Url { get { lock (typeof(HostSiteTests)) return url ?? (url = Start()); } }

        private static string Start()
        {
            var host = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "Host"));
            var root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HostSite");
            if (Directory.Exists(root)) Directory.Delete(root, true);
            foreach (var file in Directory.GetFiles(host, "*.aspx").Concat(new[] { Path.Combine(host, "web.config"), Path.Combine(host, "App_Data", "seed.xml") }))
                Copy(file, Path.Combine(root, file.Substring(host.Length + 1)));
            Copy(Path.Combine(host, "14"), Path.Combine(root, "14"));
            Copy(Path.Combine(host, "14", "TEMPLATE", "CONTROLTEMPLATES"), Path.Combine(root, "_controltemplates"));
            Copy(Path.Combine(host, "14", "TEMPLATE", "LAYOUTS"), Path.Combine(root, "_layouts"));
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
                Copy(file, Path.Combine(root, "bin", Path.GetFileName(file)));
            // The lists' ids, which the pages take from their query (the host runs in an application domain of its own).
            File.WriteAllText(Path.Combine(root, "ListIds.aspx"), "<%@ Page Language=\"C#\" %><% foreach (Microsoft.SharePoint.SPList l in Microsoft.SharePoint.SPContext.Current.Web.Lists) Response.Write(l.Title + \"=\" + l.ID + \";\"); %>");
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var address = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            try { LicenseServer.RefusingLicenseServer.Start(); } catch (SocketException) { }
            new Thread(() => HostServer.Main(new[] { root, address })) { IsBackground = true }.Start();
            for (var i = 0; ; i++)
                try { new WebClient().DownloadString(address + "/"); return address; }
                catch (WebException) { if (i == 120) throw; Thread.Sleep(1000); }
        }

        private static void Copy(string source, string target)
        {
            if (File.Exists(source)) { Directory.CreateDirectory(Path.GetDirectoryName(target)); File.Copy(source, target, true); return; }
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
                Copy(file, Path.Combine(target, file.Substring(source.TrimEnd(Path.DirectorySeparatorChar).Length + 1)));
        }

        private static string Get(string path) { return new WebClient { Encoding = Encoding.UTF8 }.DownloadString(Url + path); }

        [Fact]
        public void ThePagesShowTheExpiredNoticeAndTheControlsRender()
        {
            var documents = Regex.Match(Get("/ListIds.aspx"), "Documents=([^;]+)").Groups[1].Value;
            var source = HttpUtility.UrlEncode("http://127.0.0.1:8080/Documents/Forms/AllItems.aspx");
            foreach (var page in new[] { "BulkCheckIn", "BulkApprove" })
            {
                var html = Get("/_layouts/Prirador.SharePoint.BulkCheckIn/" + page + ".aspx?List=" + documents + "&Source=" + source);
                Assert.Contains("Your License of Prirador Bulk Check In is expired.", html);
                Assert.Contains("href=\"http://127.0.0.1:8080/Documents\">Documents</a>", html);
            }
            Assert.Contains("expired", Get("/_layouts/Prirador.SharePoint.BulkCheckIn/BulkCheckInConfigPage.aspx?listId=" + documents));
            Assert.Contains("expired", Get("/WebPartPage.aspx?type=" + HttpUtility.UrlEncode(typeof(UI.WebControls.WebParts.BulkCheckInWebPart).AssemblyQualifiedName)));
            foreach (var control in new[] { "PriradorTree", "PriradorApproveControl", "FieldsPicker", "FastSearchControl" })
                Assert.Contains("<title>Control</title>", Get("/ControlPage.aspx?path=" + HttpUtility.UrlEncode("/_controltemplates/Prirador.SharePoint.BulkCheckIn/" + control + ".ascx")));
        }
    }
}
