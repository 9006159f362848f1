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

namespace Prirador.SharePoint.Calendar.Tests
{
    /// <summary>
    /// The host's web server, started in this process on a folder of its own (bin\HostSite): the host's pages and
    /// setup folder (14\, with this part's TEMPLATE and ISAPI), this test's bin, a seed with an Events list and an Exchange mailbox, and /_controltemplates
    /// as a folder (Page.LoadControl reads the control templates from there).
    /// </summary>
    internal static class HostSite
    {
        private static string url;

        public static string Url { get { lock (typeof(HostSite)) return url ?? (url = Start()); } }

        private static string Start()
        {
            var host = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "Host"));
            var part = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "021_Prirador"));
            var root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HostSite");
            if (Directory.Exists(root)) Directory.Delete(root, true);
            foreach (var file in Directory.GetFiles(host, "*.aspx").Concat(new[] { Path.Combine(host, "web.config") }))
                Copy(file, Path.Combine(root, Path.GetFileName(file)));
            Copy(Path.Combine(host, "14"), Path.Combine(root, "14"));
            Copy(Path.Combine(part, "TEMPLATE"), Path.Combine(root, "14", "TEMPLATE"));
            Copy(Path.Combine(part, "ISAPI"), Path.Combine(root, "14", "ISAPI"));
            Copy(Path.Combine(root, "14", "TEMPLATE", "CONTROLTEMPLATES"), Path.Combine(root, "_controltemplates"));
            Copy(Path.Combine(root, "14", "TEMPLATE", "LAYOUTS"), Path.Combine(root, "_layouts"));
            Copy(Path.Combine(root, "14", "ISAPI"), Path.Combine(root, "_vti_bin"));
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
                Copy(file, Path.Combine(root, "bin", Path.GetFileName(file)));
            Directory.CreateDirectory(Path.Combine(root, "App_Data"));
            File.WriteAllText(Path.Combine(root, "App_Data", "seed.xml"), "<seed><list title='Events' template='Events'><Field Name='EventDate' DisplayName='Start Time' Type='DateTime' />"
                + "<Field Name='EndDate' DisplayName='End Time' Type='DateTime' /></list></seed>");
            File.WriteAllText(Path.Combine(root, "App_Data", "exchange.xml"), "<exchange><mailbox name='Alice' address='alice@localhost' /></exchange>");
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

        /// <summary>Calls a script service method with a JSON body, as the pages' scripts do.</summary>
        public static string PostJson(string path, string json, string cookie = null)
        {
            var client = new WebClient { Encoding = Encoding.UTF8 };
            client.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
            if (cookie != null) client.Headers[HttpRequestHeader.Cookie] = cookie;
            var result = client.UploadString(Url + path, json);
            SetCookie = client.ResponseHeaders[HttpResponseHeader.SetCookie];
            return result;
        }

        /// <summary>The cookie the last script call set.</summary>
        public static string SetCookie { get; private set; }

        /// <summary>Posts the page's form back with these fields (name, value, ...) set, as a browser does on a button.</summary>
        public static string PostBack(string path, params string[] fields)
        {
            var values = new NameValueCollection();
            foreach (Match hidden in Regex.Matches(Get(path), "name=\"(__\\w+)\"[^>]*value=\"([^\"]*)\""))
                values[hidden.Groups[1].Value] = HttpUtility.HtmlDecode(hidden.Groups[2].Value);
            for (var i = 0; i < fields.Length; i += 2) values[fields[i]] = fields[i + 1];
            return Encoding.UTF8.GetString(new WebClient().UploadValues(Url + path, values));
        }

        public static string Get(string path) { try { return new WebClient { Encoding = Encoding.UTF8 }.DownloadString(Url + path); } catch (WebException ex) when (ex.Response != null) { throw new Exception(new StreamReader(ex.Response.GetResponseStream()).ReadToEnd(), ex); } }
    }
}
