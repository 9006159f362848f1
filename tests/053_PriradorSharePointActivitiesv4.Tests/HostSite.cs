using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using SharePointHost;

namespace Prirador.SharePoint.Activities.v4.Tests
{
    /// <summary>
    /// The host's web server, started in this process on a folder of its own (bin\HostSite): the host's pages and
    /// setup folder (14\, with this part's ISAPI), this test's bin, an empty seed, and /_vti_bin as a folder
    /// (as 021's helper does).
    /// </summary>
    internal static class HostSite
    {
        private static string url;

        public static string Url { get { lock (typeof(HostSite)) return url ?? (url = Start()); } }

        private static string Start()
        {
            var host = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "Host"));
            var part = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "053_PriradorSharePointActivitiesv4"));
            var root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HostSite");
            if (Directory.Exists(root)) Directory.Delete(root, true);
            foreach (var file in Directory.GetFiles(host, "*.aspx").Concat(new[] { Path.Combine(host, "web.config") }))
                Copy(file, Path.Combine(root, Path.GetFileName(file)));
            Copy(Path.Combine(host, "14"), Path.Combine(root, "14"));
            Copy(Path.Combine(part, "ISAPI"), Path.Combine(root, "14", "ISAPI"));
            Copy(Path.Combine(root, "14", "ISAPI"), Path.Combine(root, "_vti_bin"));
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
                Copy(file, Path.Combine(root, "bin", Path.GetFileName(file)));
            Directory.CreateDirectory(Path.Combine(root, "App_Data"));
            File.WriteAllText(Path.Combine(root, "App_Data", "seed.xml"), "<seed />");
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

        public static string Get(string path) { try { return new WebClient { Encoding = Encoding.UTF8 }.DownloadString(Url + path); } catch (WebException ex) when (ex.Response != null) { throw new Exception(new StreamReader(ex.Response.GetResponseStream()).ReadToEnd(), ex); } }

        public static string PostJson(string path, string json)
        {
            var client = new WebClient { Encoding = Encoding.UTF8 };
            client.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
            try { return client.UploadString(Url + path, json); }
            catch (WebException ex) when (ex.Response != null) { return new StreamReader(ex.Response.GetResponseStream()).ReadToEnd(); }
        }
    }
}
