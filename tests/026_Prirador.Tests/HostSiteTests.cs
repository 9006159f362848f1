using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Web;
using Prirador.Tests.Common;
using Xunit;

namespace Prirador.SharePoint.FileCopyMove.Tests
{
    /// <summary>The part's web part, pages and service served by the host (unlicensed: the tree shows the product's own notice).</summary>
    public class HostSiteTests
    {
        private const string Type = "Prirador.SharePoint.FileCopyMove.UI.WebControls.WebParts.FileCopyMoveWebPart, Prirador.SharePoint.FileCopyMove";

        /// <summary>The Sales list's id; /_layouts served from a folder, as /_controltemplates is (SharePoint's virtual directories).</summary>
        private static string Start()
        {
            var root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HostSite");
            HostSite.Get("/");
            var layouts = Path.Combine(root, "_layouts", "Prirador.SharePoint.FileCopyMove");
            Directory.CreateDirectory(layouts);
            foreach (var page in Directory.GetFiles(Path.Combine(root, "14", "TEMPLATE", "LAYOUTS", "Prirador.SharePoint.FileCopyMove")))
                File.Copy(page, Path.Combine(layouts, Path.GetFileName(page)), true);
            var controls = Path.Combine(root, "_CONTROLTEMPLATES", "15", "Prirador.SharePoint.FileCopyMove");
            Directory.CreateDirectory(controls);
            foreach (var control in Directory.GetFiles(Path.Combine(root, "_controltemplates", "15", "Prirador.SharePoint.FileCopyMove")))
                File.Copy(control, Path.Combine(controls, Path.GetFileName(control)), true);
            return Regex.Match(HostSite.Get("/ListPage.aspx"), @">Sales</a> \(\d+ items, id ([0-9a-f-]{36})").Groups[1].Value;
        }

        private static string Get(string path)
        {
            try { return HostSite.Get(path); }
            catch (WebException ex) when (ex.Response != null) { return new StreamReader(ex.Response.GetResponseStream()).ReadToEnd(); }
        }

        /// <summary>The tool pane's Apply, posted as the pane posts it: the part rebuilds its tree over the chosen list and the page shows again.</summary>
        [Fact]
        public void ToolPanesApplyStoresTheSettingsAndThePageShowsAgain()
        {
            Start();
            var path = "/WebPartPage.aspx?type=" + HttpUtility.UrlEncode(Type);
            Assert.Contains("open the tool pane", Get(path));
            var edit = Get(path + "&edit=1");
            var sales = HostSite.Option(edit, "ddlSourceList", "Sales");
            var page = HostSite.Post(path + "&edit=1", edit, null, "ddlSourceList", sales, "Apply", "Apply");
            Assert.Contains("Your License of Prirador Bulk File Copy and Move is expired.", page);
            Assert.DoesNotContain("open the tool pane", Get(path));
            Assert.Contains("<option selected=\"selected\" value=\"" + sales + "\">Sales</option>", Get(path + "&edit=1"));
        }

        [Fact]
        public void CopyMoveDialogShowsTheLicenceNotice()
        {
            var list = Start();
            var page = Get("/_layouts/Prirador.SharePoint.FileCopyMove/CopyMove.aspx?List=" + list + "&items=1|2&Source=" + HttpUtility.UrlEncode("http://127.0.0.1:8080/"));
            Assert.Contains("Your License of Prirador Bulk File Copy and Move is expired.", page);
        }

        [Fact]
        public void SettingsPageShowsTheListsSettings()
        {
            var list = Start();
            var path = "/_layouts/Prirador.SharePoint.FileCopyMove/FileCopyMoveSettings.aspx?List=" + list;
            var page = Get(path);
            Assert.Contains("Your License of Prirador Bulk File Copy and Move is expired.", page);
            Assert.Contains("txbLimitView", page);
            // The field picker's Add moves Title to the fields fast search looks in; OK keeps it.
            page = HostSite.Post(path, page, null, "$ddlSource", "Title", "$btnAdd", "Add");
            HostSite.Post(path, page, null, "btnOk", "OK");
            Assert.Contains(">Title</option>", Regex.Match(Get(path), "<select[^>]*lbSelected[^>]*>.*?</select>", RegexOptions.Singleline).Value);
        }
    }
}
