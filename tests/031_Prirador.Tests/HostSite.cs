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

namespace Prirador.SharePoint.Gantt.Tests
{
    /// <summary>
    /// The host's web server, started in this process on a folder of its own (bin\HostSite): the host's pages and
    /// setup folder (14\), this test's bin, an empty seed, and /_controltemplates as a folder
    /// (Page.LoadControl reads the control templates from there, as from SharePoint's virtual directory).
    /// </summary>
    internal static class HostSite
    {
        private static string url;

        public static string Url { get { lock (typeof(HostSite)) return url ?? (url = Start()); } }

        private static string Start()
        {
            var host = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "Host"));
            var root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HostSite");
            if (Directory.Exists(root)) Directory.Delete(root, true);
            foreach (var file in Directory.GetFiles(host, "*.aspx").Concat(new[] { Path.Combine(host, "web.config") }))
                Copy(file, Path.Combine(root, Path.GetFileName(file)));
            Copy(Path.Combine(host, "14"), Path.Combine(root, "14"));
            Copy(Path.Combine(host, "14", "TEMPLATE", "CONTROLTEMPLATES"), Path.Combine(root, "_controltemplates"));
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
                Copy(file, Path.Combine(root, "bin", Path.GetFileName(file)));
            Directory.CreateDirectory(Path.Combine(root, "App_Data"));
            File.WriteAllText(Path.Combine(root, "App_Data", "seed.xml"), "<seed />");
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var address = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The refusing licence server's fixed port may be held by another host on this machine (it refuses as well).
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

        public static string Get(string path) { return new WebClient { Encoding = Encoding.UTF8 }.DownloadString(Url + path); }

        /// <summary>Posts the page's form back with these fields (name, value, ...) set, as a browser does on a button.</summary>
        public static string PostBack(string path, params string[] fields)
        {
            var values = new NameValueCollection();
            foreach (Match hidden in Regex.Matches(Get(path), "name=\"(__\\w+)\"[^>]*value=\"([^\"]*)\""))
                values[hidden.Groups[1].Value] = HttpUtility.HtmlDecode(hidden.Groups[2].Value);
            for (var i = 0; i < fields.Length; i += 2) values[fields[i]] = fields[i + 1];
            return Encoding.UTF8.GetString(new WebClient().UploadValues(Url + path, values));
        }
    }
}
