using System;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using System.Net;
using System.Web;
using Prirador.Tests.Common;
using Xunit;

namespace Prirador.SharePoint.PasswordResetWebpart.Tests
{
    /// <summary>The web part and its tool parts served by the host (unlicensed: the part shows the product's own notice).</summary>
    public class HostSiteTests
    {
        private const string Type = "Prirador.SharePoint.PasswordResetWebpart.PasswordResetWebpart, Prirador.PasswordResetWebpart";

        private static string Get(string path)
        {
            try { return HostSite.Get(path); }
            catch (WebException ex) when (ex.Response != null) { return new StreamReader(ex.Response.GetResponseStream()).ReadToEnd(); }
        }

        [Fact]
        public void HostServesTheCaptchaOfThePartsOwnTokenWithoutHanging()
        {
            var url = (string)typeof(PasswordResetWebpart).GetMethod("CaptchaUrl", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { "K7P2Q" });
            var client = new WebClient();
            client.DownloadData(HostSite.Url + url); // the first compiles the handler
            var watch = Stopwatch.StartNew();
            var image = client.DownloadData(HostSite.Url + url);
            // The fault hung the request for about 100 s; a slow machine answers within far less.
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), watch.Elapsed.ToString());
            Assert.Equal("image/jpeg", client.ResponseHeaders[HttpResponseHeader.ContentType]);
            Assert.Equal(0xFF, image[0]);
        }

        [Fact]
        public void WebPartShowsTheNoticeAndEditModeItsSettingsAndAbout()
        {
            Assert.Contains("Your License of Prirador Password Reset for SharePoint 2013 is expired.", Get("/WebPartPage.aspx?type=" + HttpUtility.UrlEncode(Type)));
            var edit = Get("/WebPartPage.aspx?edit=1&type=" + HttpUtility.UrlEncode(Type));
            Assert.True(edit.Contains("txtSecQue1"), edit);
            Assert.Contains("Prirador.PasswordResetWebpart<br/>Assembly Version=", edit);

            // Apply: the settings tool part copies its values onto the web part (shown again by the next edit page).
            HostSite.Post("/WebPartPage.aspx?edit=1&type=" + HttpUtility.UrlEncode(Type), edit, "Apply", "txtSecQue1", "Name of your first pet?", "txtSecAns1", "description");
            var again = Get("/WebPartPage.aspx?edit=1&type=" + HttpUtility.UrlEncode(Type));
            Assert.True(again.Contains("value=\"Name of your first pet?\""), again);
        }

        [Fact]
        public void SettingsPageDoesNotShowTheStoredDirectoryPassword()
        {
            var path = "/WebPartPage.aspx?edit=1&type=" + HttpUtility.UrlEncode(Type);
            HostSite.Post(path, Get(path), "Apply", "txtUserName", "cn=admin,dc=example,dc=org", "txtPassword", "Adm1n-secret");
            var again = Get(path);
            Assert.True(again.Contains("value=\"cn=admin,dc=example,dc=org\""), again);
            Assert.DoesNotContain("Adm1n-secret", again);
        }
    }
}
