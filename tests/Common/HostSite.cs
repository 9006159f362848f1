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

namespace Prirador.Tests.Common
{
    /// <summary>
    /// The host's web server, started in this process on a folder of its own (bin\HostSite): the host's pages and
    /// setup folder (14\), this test's bin, its pages, App_Data and seed.xml (or an empty seed), and /_controltemplates, /_layouts, /_admin and /_vti_bin as folders
    /// (Page.LoadControl reads the control templates from there, as from SharePoint's virtual directory).
    /// </summary>
    internal static partial class HostSite
    {
        private static string url, address;

        /// <summary>Central Administration's address, served beside the site (web.config's Host.AdminUrl points there).</summary>
        public static string AdminUrl { get; private set; }

        public static readonly string Root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HostSite");

        public static string Url { get { lock (typeof(HostSite)) return url ?? (url = Start()); } }

        /// <summary>A test project's own steps on the laid-out folder before the host starts on it (in a HostSite.*.cs of its own).</summary>
        static partial void SetUp(string root, string address);

        /// <summary>Lays out the folder once (tests that start the farm in this domain, HostRuntime.Start, take it from here).</summary>
        public static string Prepare() { lock (typeof(HostSite)) return address != null ? Root : LayOut(); }

        private static string LayOut()
        {
            var host = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "Host"));
            var root = Root;
            if (Directory.Exists(root)) Directory.Delete(root, true);
            foreach (var file in Directory.GetFiles(host, "*.aspx").Concat(new[] { Path.Combine(host, "web.config") }))
                Copy(file, Path.Combine(root, Path.GetFileName(file)));
            Copy(Path.Combine(host, "14"), Path.Combine(root, "14"));
            Copy(Path.Combine(host, "14", "TEMPLATE", "CONTROLTEMPLATES"), Path.Combine(root, "_controltemplates"));
            Copy(Path.Combine(host, "14", "TEMPLATE", "CONTROLTEMPLATES"), Path.Combine(root, "_CONTROLTEMPLATES"));
            Copy(Path.Combine(host, "14", "TEMPLATE", "LAYOUTS"), Path.Combine(root, "_layouts"));
            Copy(Path.Combine(host, "14", "TEMPLATE", "ADMIN"), Path.Combine(root, "_admin"));
            Copy(Path.Combine(host, "14", "ISAPI"), Path.Combine(root, "_vti_bin"));
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
                Copy(file, Path.Combine(root, "bin", Path.GetFileName(file)));
            // The test's own pages (*.aspx) and App_Data files beside its seed.xml.
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.aspx"))
                Copy(file, Path.Combine(root, Path.GetFileName(file)));
            if (Directory.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data"))) Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data"), Path.Combine(root, "App_Data"));
            Directory.CreateDirectory(Path.Combine(root, "App_Data"));
            var seed = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "seed.xml");
            File.WriteAllText(Path.Combine(root, "App_Data", "seed.xml"), File.Exists(seed) ? File.ReadAllText(seed) : "<seed />");
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            address = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            AdminUrl = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var config = Path.Combine(root, "web.config");
            File.WriteAllText(config, File.ReadAllText(config).Replace("http://127.0.0.1:8081", AdminUrl));
            SetUp(root, address);
            return root;
        }

        private static string Start()
        {
            var root = Prepare();
            // The refusing licence server's fixed port may be held by another host on this machine (it refuses as well).
            try { LicenseServer.RefusingLicenseServer.Start(); } catch (SocketException) { }
            new Thread(() => HostServer.Main(new[] { root, address, AdminUrl })) { IsBackground = true }.Start();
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

        /// <summary>A page of the site (path) or at an address (Central Administration's).</summary>
        public static string Get(string path) { return new WebClient { Encoding = Encoding.UTF8 }.DownloadString(Address(path)); }

        private static string Address(string path) { return path.StartsWith("http") ? path : Url + path; }

        /// <summary>Calls a script service method with a JSON body, as the pages' scripts do (a fault answers with its body).</summary>
        public static string PostJson(string path, string json, string cookie = null)
        {
            var client = new WebClient { Encoding = Encoding.UTF8 };
            client.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
            if (cookie != null) client.Headers[HttpRequestHeader.Cookie] = cookie;
            try { var result = client.UploadString(Url + path, json); SetCookie = client.ResponseHeaders[HttpResponseHeader.SetCookie]; return result; }
            catch (WebException ex) when (ex.Response != null) { return new StreamReader(ex.Response.GetResponseStream()).ReadToEnd(); }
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

        /// <summary>
        /// Posts the page's form back as a browser does: its fields, the given changes, and the control that posts;
        /// controls are named by the end of their name (the host's tool pane prefixes them).
        /// </summary>
        public static string Post(string path, string page, string eventTarget, params string[] changes)
        {
            var form = new NameValueCollection();
            foreach (Match input in Regex.Matches(page, "<input [^>]*>"))
            {
                var type = Attribute(input.Value, "type");
                if (type == "hidden" || type == "text" || type == "password" || input.Value.Contains("checked=\"checked\""))
                    form[Attribute(input.Value, "name")] = HttpUtility.HtmlDecode(Attribute(input.Value, "value") ?? (type == "text" ? "" : "on"));
            }
            foreach (Match select in Regex.Matches(page, "<select name=\"([^\"]+)\".*?</select>", RegexOptions.Singleline))
            {
                if (!select.Value.Contains("<option")) continue; // an empty list posts nothing
                var option = Regex.Match(select.Value, "<option selected=\"selected\" value=\"([^\"]*)\"");
                form[select.Groups[1].Value] = (option.Success ? option : Regex.Match(select.Value, "<option value=\"([^\"]*)\"")).Groups[1].Value;
            }
            form["__EVENTTARGET"] = eventTarget == null ? "" : Name(page, eventTarget);
            for (var i = 0; i < changes.Length; i += 2) form[Name(page, changes[i])] = changes[i + 1];
            return Encoding.UTF8.GetString(new Client().UploadValues(Address(path), form));
        }

        /// <summary>Set by a test's SetUp that points the farm's site at this host (in web.config): the pages' redirects are then followed.</summary>
        private static bool redirects;

        /// <summary>Does not follow redirects: the pages redirect to the farm's own address, which this host does not serve.</summary>
        private class Client : WebClient
        {
            protected override WebRequest GetWebRequest(Uri address)
            {
                var request = (HttpWebRequest)base.GetWebRequest(address);
                request.AllowAutoRedirect = redirects;
                return request;
            }

            protected override WebResponse GetWebResponse(WebRequest request)
            {
                var response = base.GetWebResponse(request);
                Location = response.Headers[HttpResponseHeader.Location];
                return response;
            }
        }

        /// <summary>Where the last post was sent on (its redirect's Location), or null.</summary>
        public static string Location { get; private set; }

        private static string Name(string page, string end)
        {
            return Regex.Match(page, "(?<=\"|&#39;)[^\"&]*" + Regex.Escape(end) + "(?=\"|&#39;)").Value;
        }

        /// <summary>The value of the option with this text in the named select.</summary>
        public static string Option(string page, string select, string text)
        {
            var list = Regex.Match(page, "<select name=\"" + Regex.Escape(Name(page, select)) + "\".*?</select>", RegexOptions.Singleline).Value;
            return Regex.Match(list, "value=\"([^\"]*)\">" + Regex.Escape(text) + "<").Groups[1].Value;
        }

        private static string Attribute(string tag, string name)
        {
            var match = Regex.Match(tag, " " + name + "=\"([^\"]*)\"");
            return match.Success ? match.Groups[1].Value : null;
        }
    }
}
