/*
 * Builds a fresh site folder under the test output and runs HostServer on it. The folder gets the
 * host's pages, its 14 folder, this part's TEMPLATE and the test binaries, and some of the part's
 * pages and controls are rewritten so their code is this test's subclasses. The server runs on a
 * free loopback port on a background thread. Url starts everything once and caches the address, so
 * whichever of Get, Post or ListId runs first pays for the start. Post, InputValue, Name and
 * Attribute read fields out of the returned HTML with regular expressions, so they depend on the
 * attribute layout the pages emit.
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

namespace Prirador.SharePoint.FileDownloader.Tests
{
    /// <summary>
    /// The host's web server, started in this process on a folder of its own (bin\HostSite): the host's pages and
    /// setup folder (14\, with this part's TEMPLATE), this test's bin, an empty seed, and /_controltemplates and
    /// /_layouts as folders (as 021's helper does).
    /// </summary>
    internal static class HostSite
    {
        /// <summary>
        /// Cached address of the running server. It stays null until a Start returns, so a Start
        /// that throws is tried again on the next read of Url.
        /// </summary>
        private static string url;

        /// <summary>
        /// Locking on the type makes concurrent first readers wait for one Start instead of
        /// starting two servers.
        /// </summary>
        public static string Url { get { lock (typeof(HostSite)) return url ?? (url = Start()); } }

        private static string Start()
        {
            // Both source folders sit four levels above the test's output folder.
            var host = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "Host"));
            var part = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "028_Prirador"));
            var root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HostSite");
            // Deleting the previous run's folder keeps stale pages or binaries out of this run.
            if (Directory.Exists(root)) Directory.Delete(root, true);
            foreach (var file in Directory.GetFiles(host, "*.aspx").Concat(new[] { Path.Combine(host, "web.config") }))
                Copy(file, Path.Combine(root, Path.GetFileName(file)));
            Copy(Path.Combine(host, "14"), Path.Combine(root, "14"));
            // The part's TEMPLATE is copied over the host's with overwrite, so a file both contain
            // ends up as the part's version.
            Copy(Path.Combine(part, "TEMPLATE"), Path.Combine(root, "14", "TEMPLATE"));
            // These two copies must follow the merge above, so that the root-level
            // /_controltemplates and /_layouts contain the part's files as well as the host's.
            Copy(Path.Combine(root, "14", "TEMPLATE", "CONTROLTEMPLATES"), Path.Combine(root, "_controltemplates"));
            Copy(Path.Combine(root, "14", "TEMPLATE", "LAYOUTS"), Path.Combine(root, "_layouts"));
            // Only the top-level files of the output folder are copied, so the HostSite folder
            // being built there is not copied into its own bin.
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
                Copy(file, Path.Combine(root, "bin", Path.GetFileName(file)));
            var pages = Path.Combine(part, "TEMPLATE", "LAYOUTS", "15", "Prirador.SharePoint.FileDownloader");
            Behind(root, "DownloaderBehindTheCheck", Path.Combine(pages, "Downloader.aspx"), "Prirador.SharePoint.FileDownloader.Downloader");
            Behind(root, "FileDownloadBehindTheCheck", Path.Combine(pages, "Pages", "FileDownload.aspx"), "Prirador.SharePoint.FileDownloader.Pages.FileDownload");
            // The control's code becomes this test's BulkDownloaderBehindTheCheck. Its relative
            // Src is made absolute because the copy sits at the site root, where the relative path
            // would not reach the tree control.
            File.WriteAllText(Path.Combine(root, "BulkDownloaderBehindTheCheck.ascx"), File.ReadAllText(Path.Combine(part, "TEMPLATE", "CONTROLTEMPLATES", "Prirador.SharePoint.FileDownloader", "BulkDownloaderControl.ascx"))
                .Replace("Prirador.SharePoint.FileDownloader.BulkDownloaderControl, Prirador.SharePoint.FileDownloader", "Prirador.SharePoint.FileDownloader.Tests.BulkDownloaderBehindTheCheck, 028_Prirador.Tests")
                .Replace("Src=\"PriradorTree.ascx\"", "Src=\"/_controltemplates/Prirador.SharePoint.FileDownloader/PriradorTree.ascx\""));
            File.WriteAllText(Path.Combine(root, "CamlBuilderSetUpByItsOwner.ascx"), File.ReadAllText(Path.Combine(part, "TEMPLATE", "CONTROLTEMPLATES", "Prirador.SharePoint.FileDownloader", "CamlBuilderControl.ascx"))
                .Replace("Prirador.SharePoint.FileDownloader.AdvancedFilter.CamlBuilderControl, Prirador.SharePoint.FileDownloader", "Prirador.SharePoint.FileDownloader.Tests.CamlBuilderSetUpByItsOwner, 028_Prirador.Tests"));
            Behind(root, "RequestTimeoutBehindTheCheck", Path.Combine(pages, "Pages", "FileDownloadRequestTimeout.aspx"), "Prirador.SharePoint.FileDownloader.Layouts.Prirador.SharePoint.FileDownloader.Pages.FileDownloadRequestTimeout");
            Directory.CreateDirectory(Path.Combine(root, "App_Data"));
            // Seed data: a Docs library with one item, and a Plans library with two items that
            // carry file names.
            File.WriteAllText(Path.Combine(root, "App_Data", "seed.xml"), "<seed><list title='Docs' template='DocumentLibrary'><item Title='one' /></list>"
                + "<list title='Plans' template='DocumentLibrary'><item Title='Review the plan' FileLeafRef='review.txt' /><item Title='Write the plan' FileLeafRef='write.txt' /></list></seed>");
            // Port 0 makes the OS pick a free port. The listener is stopped at once so that
            // HostServer can bind the same port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var address = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // A SocketException from starting the licence server is swallowed, so the host still
            // starts.
            try { LicenseServer.RefusingLicenseServer.Start(); } catch (SocketException) { }
            // A background thread never keeps the test process alive after the tests end.
            new Thread(() => HostServer.Main(new[] { root, address })) { IsBackground = true }.Start();
            // Polls / once a second until it answers with a success status. Any WebException,
            // including an error status, counts as not ready, and the failure at i == 120 (after
            // about two minutes of waiting) is rethrown.
            for (var i = 0; ; i++)
                try { new WebClient().DownloadString(address + "/"); return address; }
                catch (WebException) { if (i == 120) throw; Thread.Sleep(1000); }
        }

        /// <summary>A copy of one of the part's pages at the root (name.aspx) whose code is this test's subclass of that name.</summary>
        private static void Behind(string root, string name, string page, string type)
        {
            // Swaps the page's code class from the part's assembly for the test class of the same
            // name in 028_Prirador.Tests. For example, DownloaderBehindTheCheck writes
            // DownloaderBehindTheCheck.aspx inheriting
            // Prirador.SharePoint.FileDownloader.Tests.DownloaderBehindTheCheck. If the page names
            // its class otherwise, Replace changes nothing.
            File.WriteAllText(Path.Combine(root, name + ".aspx"), File.ReadAllText(page).Replace(type + ", Prirador.SharePoint.FileDownloader", "Prirador.SharePoint.FileDownloader.Tests." + name + ", 028_Prirador.Tests"));
        }

        /// <summary>
        /// Copies one file, or every file under a folder with its relative path kept. Empty
        /// subfolders are not recreated, and a missing folder throws from Directory.GetFiles.
        /// </summary>
        private static void Copy(string source, string target)
        {
            // Existing targets are overwritten, which the layered copies in Start rely on.
            if (File.Exists(source)) { Directory.CreateDirectory(Path.GetDirectoryName(target)); File.Copy(source, target, true); return; }
            // The relative path skips the source's length without a trailing separator, plus one.
            // For source C:\h\14 and file C:\h\14\a\b.xml the target gets a\b.xml.
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
                Copy(file, Path.Combine(target, file.Substring(source.TrimEnd(Path.DirectorySeparatorChar).Length + 1)));
        }

        /// <summary>
        /// A WebException that carries a response is rethrown with the server's response body as
        /// its message, so a failing page shows its error text in the test output. One without a
        /// response, such as a refused connection, propagates unchanged.
        /// </summary>
        public static string Get(string path) { try { return new WebClient { Encoding = Encoding.UTF8 }.DownloadString(Url + path); } catch (WebException ex) when (ex.Response != null) { throw new Exception(new StreamReader(ex.Response.GetResponseStream()).ReadToEnd(), ex); } }

        /// <summary>A list's id, as the host's page of lists shows it.</summary>
        public static string ListId(string title)
        {
            // The title must be the anchor's whole text, followed by the item count and a
            // 36-character id. When no list matches, the group is empty and an empty string is
            // returned.
            return Regex.Match(Get("/ListPage.aspx"), ">" + Regex.Escape(title) + @"</a> \(\d+ items, id ([0-9a-f-]{36})").Groups[1].Value;
        }

        /// <summary>Posts the page's form back as a browser does: its fields, the changes (name ends, values) and the control that posts.</summary>
        public static string Post(string path, string page, string eventTarget, params string[] changes)
        {
            // Later assignments under the same name replace earlier ones, so the caller's changes
            // below win over the page's values.
            var form = new NameValueCollection();
            foreach (Match input in Regex.Matches(page, "<input [^>]*>"))
            {
                var type = Attribute(input.Value, "type");
                // Hidden and text inputs are always sent, any other input only when checked. A
                // missing value gives an empty string for text and "on" otherwise, as browsers
                // post checkboxes. Values are HTML-decoded because the page encodes them.
                if (type == "hidden" || type == "text" || input.Value.Contains("checked=\"checked\""))
                    form[Attribute(input.Value, "name")] = HttpUtility.HtmlDecode(Attribute(input.Value, "value") ?? (type == "text" ? "" : "on"));
            }
            // The name must be the select's first attribute. Singleline lets .*? span lines, and
            // the lazy match stops at the first </select>.
            foreach (Match select in Regex.Matches(page, "<select name=\"([^\"]+)\".*?</select>", RegexOptions.Singleline))
            {
                var option = Regex.Match(select.Value, "<option selected=\"selected\" value=\"([^\"]*)\"");
                // Takes the option marked selected, or else the first option, as a browser posts.
                // Both patterns need selected or value to be the option's first attribute.
                form[select.Groups[1].Value] = (option.Success ? option : Regex.Match(select.Value, "<option value=\"([^\"]*)\"")).Groups[1].Value;
            }
            // ASP.NET prefixes control names with their containers' ids, so callers pass a name's
            // end and Name finds the full name. A null target posts an empty __EVENTTARGET.
            form["__EVENTTARGET"] = eventTarget == null ? "" : Name(page, eventTarget);
            // changes holds pairs of name end and value. An odd count throws
            // IndexOutOfRangeException, and an end that matches nothing posts the value under an
            // empty name.
            for (var i = 0; i < changes.Length; i += 2) form[Name(page, changes[i])] = changes[i + 1];
            // UploadValues sends the form as a urlencoded POST; the error handling mirrors Get.
            try { return Encoding.UTF8.GetString(new WebClient().UploadValues(Url + path, form)); }
            catch (WebException ex) when (ex.Response != null) { throw new Exception(new StreamReader(ex.Response.GetResponseStream()).ReadToEnd(), ex); }
        }

        /// <summary>The value of the page's input whose name ends so.</summary>
        public static string InputValue(string page, string end)
        {
            // Matches the first input whose name ends with end. With no match, the empty string
            // has no value attribute, so null is returned.
            return Attribute(Regex.Match(page, "<input [^>]*name=\"[^\"]*" + Regex.Escape(end) + "\"[^>]*>").Value, "value");
        }

        private static string Name(string page, string end)
        {
            // The lookbehind and lookahead keep only the name itself. The first name in the page
            // with that ending wins, so Box would also hit a name ending in OtherBox.
            return Regex.Match(page, "(?<=name=\")[^\"]*" + Regex.Escape(end) + "(?=\")").Value;
        }

        private static string Attribute(string tag, string name)
        {
            // The leading space keeps data-name from matching name. Only double-quoted values are
            // found.
            var match = Regex.Match(tag, " " + name + "=\"([^\"]*)\"");
            return match.Success ? match.Groups[1].Value : null;
        }
    }
}
