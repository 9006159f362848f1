/*
 * Requests the product's pages through the HTTP host and checks what each renders when the licence
 * check refuses. The Settings page and the field editor show the notice, and the Settings page has
 * no OK button, yet every part editor still renders its colour box. The layouts page is first
 * copied into the served folder, and the Sales list's ID is read from the list page to build each
 * query string.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Prirador.Tests.Common;
using Xunit;

namespace Prirador.CustomMask.Tests
{
    /// <summary>The part's pages and controls served by the host (unlicensed: each shows the product's own notice).</summary>
    public class HostSiteTests
    {
        [Fact]
        public void SettingsPageAndFieldEditorShowTheLicenceNotice()
        {
            // HostSite serves /_controltemplates from a folder; /_layouts likewise (SharePoint's virtual directory).
            var layouts = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HostSite", "_layouts", "15", "Prirador.CustomMask");
            // Requested first so the site is up; its response is not checked.
            HostSite.Get("/");
            Directory.CreateDirectory(layouts);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HostSite", "14", "TEMPLATE", "LAYOUTS", "15", "Prirador.CustomMask", "Settings.aspx"), Path.Combine(layouts, "Settings.aspx"), true);
            // Captures the 36-character GUID that follows the Sales link and its item count on the
            // list page.
            var listId = Regex.Match(HostSite.Get("/ListPage.aspx"), @">Sales</a> \(\d+ items, id ([0-9a-f-]{36})").Groups[1].Value;
            var settings = HostSite.Get("/_layouts/15/Prirador.CustomMask/Settings.aspx?List=" + listId);
            Assert.Contains("Your License of Prirador Custom Mask is expired.", settings);
            // No btnOK anywhere in the markup, so the settings form is not rendered at all.
            Assert.DoesNotContain("btnOK", settings);
            var editor = HostSite.Get("/ControlPage.aspx?List=" + listId + "&path=/_controltemplates/15/Prirador.CustomMask/CustomMaskFieldFieldEditor.ascx");
            Assert.Contains("Your License of Prirador Custom Mask is expired.", editor);
            foreach (var part in new[] { "FieldTextEditor", "FieldNumberEditor", "FieldDateTimeEditor", "FieldSiteNameEditor", "FieldListNameEditor", "FieldColumnValueEditor" })
                Assert.Contains("tbxTextColor", HostSite.Get("/ControlPage.aspx?List=" + listId + "&path=/_controltemplates/15/Prirador.CustomMask/" + part + ".ascx"));
        }
    }
}
