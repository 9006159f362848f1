/*
 * Builds a private copy of the host site under the test output folder and serves it over HTTP for
 * tests that drive real pages. Prepare lays the folder out once per process under a type lock. Url
 * runs Start on its first read: Start prepares the folder, picks a free loopback port, rewrites
 * web.config to that address and waits until the server answers. Get and Post then request pages
 * through that address. Post rebuilds the form a browser would send from an earlier response's
 * markup, so a test gets a page and then posts that same page text back.
 */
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

namespace Prirador.SharePoint.TaggingFeature.Tests
{
    /// <summary>
    /// The host on a folder of its own (bin\HostSite): the host's pages and setup folder (14\) with this part's
    /// TEMPLATE added (as the host's build adds a joined part's), this test's bin, and /_controltemplates as a folder.
    /// Started in-process (HostRuntime.Start) or served (HostServer.Main).
    /// </summary>
    internal static class HostSite
    {
        private static string url;
        /// <summary>
        /// Set once the folder is laid out, so later Prepare calls in the same process return Root
        /// without copying again.
        /// </summary>
        private static bool prepared;

        /// <summary>A custom list to tag.</summary>
        private const string Seed = "<seed><list title='Documents to tag'><item Title='Plan' /></list></seed>";

        public static readonly string Root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HostSite");

        /// <summary>
        /// Url takes the same type lock as Prepare, so only the first caller starts a server;
        /// callers that arrive at the same time wait and get the same address.
        /// </summary>
        public static string Url { get { lock (typeof(HostSite)) return url ?? (url = Start()); } }

        /// <summary>Lays out the folder once.</summary>
        public static string Prepare()
        {
            lock (typeof(HostSite))
            {
                if (prepared) return Root;
                prepared = true;
                // Removes the folder from an earlier run so files deleted from the sources do not
                // linger.
                if (Directory.Exists(Root)) Directory.Delete(Root, true);
                // The sources sit four folders above the test's output folder: the host stubs
                // under stubs\Host and this part's own TEMPLATE folder.
                var main = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
                var host = Path.Combine(main, "stubs", "Host");
                foreach (var file in Directory.GetFiles(host, "*.aspx").Concat(new[] { Path.Combine(host, "web.config") }))
                    Copy(file, Path.Combine(Root, Path.GetFileName(file)));
                Copy(Path.Combine(host, "14"), Path.Combine(Root, "14"));
                // This runs after the host's 14 folder is copied, so this part's TEMPLATE files
                // overwrite host files with the same relative path.
                Copy(Path.Combine(main, "044_ZaltaVex", "TEMPLATE"), Path.Combine(Root, "14", "TEMPLATE"));
                // Control templates are exposed in both lower- and upper-case spellings, so either
                // URL spelling finds a folder on a case-sensitive file system.
                Copy(Path.Combine(Root, "14", "TEMPLATE", "CONTROLTEMPLATES"), Path.Combine(Root, "_controltemplates"));
                Copy(Path.Combine(Root, "14", "TEMPLATE", "CONTROLTEMPLATES"), Path.Combine(Root, "_CONTROLTEMPLATES"));
                Copy(Path.Combine(Root, "14", "TEMPLATE", "LAYOUTS"), Path.Combine(Root, "_layouts"));
                Directory.CreateDirectory(Path.Combine(Root, "App_Data"));
                File.WriteAllText(Path.Combine(Root, "App_Data", "seed.xml"), "" + Seed + "");
                // Only files directly in the output folder go into bin; its subfolders are not
                // copied.
                foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
                    Copy(file, Path.Combine(Root, "bin", Path.GetFileName(file)));
                return Root;
            }
        }

        private static string Start()
        {
            Prepare();
            // Port 0 lets the OS pick a free loopback port; the listener is stopped at once so the
            // server thread can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var address = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The farm's site answers at this address (pages redirect to its URL).
            var config = Path.Combine(Root, "web.config");
            // Every occurrence of the stub's fixed address in web.config is replaced with the
            // chosen one.
            File.WriteAllText(config, File.ReadAllText(config).Replace("http://127.0.0.1:8080", address));
            // A SocketException is ignored, so a licence server that is already running does not
            // stop the site from starting.
            try { LicenseServer.RefusingLicenseServer.Start(); } catch (SocketException) { }
            // The server runs on a background thread, so the test process can exit without waiting
            // for the server loop.
            new Thread(() => HostServer.Main(new[] { Root, address })) { IsBackground = true }.Start();
            // Polls the root page once a second; the failure at i == 120, about two minutes in,
            // rethrows the last WebException.
            for (var i = 0; ; i++)
                try { new WebClient().DownloadString(address + "/"); return address; }
                catch (WebException) { if (i == 120) throw; Thread.Sleep(1000); }
        }

        /// <summary>
        /// Copies a single file, or every file under a folder recursively, and creates the target
        /// folders as needed; a source that is neither makes Directory.GetFiles throw.
        /// </summary>
        private static void Copy(string source, string target)
        {
            if (File.Exists(source)) { Directory.CreateDirectory(Path.GetDirectoryName(target)); File.Copy(source, target, true); return; }
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
                Copy(file, Path.Combine(target, file.Substring(source.TrimEnd(Path.DirectorySeparatorChar).Length + 1)));
        }

        public static string Get(string path) { return new WebClient { Encoding = Encoding.UTF8 }.DownloadString(Url + path); }

        /// <summary>Posts the page's form back as a browser does: its fields, the given changes (controls named by the end of their name), and the control that posts.</summary>
        public static string Post(string path, string page, string eventTarget, params string[] changes)
        {
            // A later write to the same name overwrites an earlier one, so the given changes win
            // over the values already on the page.
            var form = new NameValueCollection();
            foreach (Match input in Regex.Matches(page, "<input [^>]*>"))
            {
                var type = Attribute(input.Value, "type");
                // Hidden and text inputs always post; checkboxes and radios post only when marked
                // checked, as a browser does.
                if (type == "hidden" || type == "text" || input.Value.Contains("checked=\"checked\""))
                    form[Attribute(input.Value, "name")] = HttpUtility.HtmlDecode(Attribute(input.Value, "value") ?? (type == "text" ? "" : "on"));
            }
            foreach (Match select in Regex.Matches(page, "<select name=\"([^\"]+)\".*?</select>", RegexOptions.Singleline))
            {
                // A selected option is found only when selected comes before value in the tag;
                // otherwise the first option is posted, as a browser posts an untouched list.
                var option = Regex.Match(select.Value, "<option selected=\"selected\" value=\"([^\"]*)\"");
                form[select.Groups[1].Value] = (option.Success ? option : Regex.Match(select.Value, "<option value=\"([^\"]*)\"")).Groups[1].Value;
            }
            // A null target posts an empty __EVENTTARGET, for when a submit button's name and
            // value are among the changes. A target containing "$" is sent as a full control name;
            // any other target is resolved by how its name ends.
            form["__EVENTTARGET"] = eventTarget == null ? "" : eventTarget.Contains("$") ? eventTarget : Name(page, eventTarget);
            // Changes come in pairs of name ending and value, such as "tbSourceUrl", "/a.aspx"; an
            // odd count makes the read of the last value fail.
            for (var i = 0; i < changes.Length; i += 2) form[Name(page, changes[i])] = changes[i + 1];
            // An error response's body becomes the message of the new exception, so a failing test
            // shows the server's error page.
            try { return Encoding.UTF8.GetString(new WebClient().UploadValues(Url + path, form)); }
            catch (WebException ex) when (ex.Response != null) { throw new WebException(new StreamReader(ex.Response.GetResponseStream()).ReadToEnd(), ex); }
        }

        private static string Name(string page, string end)
        {
            // Returns the first name attribute that ends with the given text, such as
            // "ctl00$Main$tbSourceUrl" for "tbSourceUrl", or an empty string when none matches.
            return Regex.Match(page, "(?<=name=\")[^\"]*" + Regex.Escape(end) + "(?=\")").Value;
        }

        private static string Attribute(string tag, string name)
        {
            // Matches only double-quoted values that follow a space; the first match wins, and
            // null means the attribute is absent.
            var match = Regex.Match(tag, " " + name + "=\"([^\"]*)\"");
            return match.Success ? match.Groups[1].Value : null;
        }
    }
}
