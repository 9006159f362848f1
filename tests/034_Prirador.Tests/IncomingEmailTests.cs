using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using IncomingEmail.Features.Feature1;
using Prirador.Licensing.Registration;
using Prirador.Tests.Common;
using SharePointHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Prirador.SharePoint.IncomingEmail.Tests
{
    /// <summary>
    /// Incoming E-mail's jobs against a tiny POP3/IMAP server on a loopback port (the box item names it, as it would
    /// name dovecot). The timer job refuses without a licence, so its mail test begins behind the check.
    /// </summary>
    public class IncomingEmailTests
    {
        private const string Settings = "/_layouts/15/PriradorIncomingEmail/PriradorIncomingEmailSettings.aspx";
        private const string Edit = "/_layouts/15/PriradorIncomingEmail/EditPop3Box.aspx";
        private static readonly Type Importer = typeof(EmailRoutingJob).Assembly.GetType("Prirador.SharePoint.IncomingEmail.EmailImporter");

        private static SPWeb Start()
        {
            var root = HostSite.Prepare();
            HostRuntime.Start(root, "http://127.0.0.1:8080");
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", root + Path.DirectorySeparatorChar);
            SPContext.Current = new SPContext(HostRuntime.Site, HostRuntime.Site.RootWeb);
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://127.0.0.1:8080" + Settings, ""), new HttpResponse(new StringWriter()));
            return HostRuntime.Site.RootWeb;
        }

        /// <summary>A box in the boxes list, as the edit form saves it: this server, into the Mail list.</summary>
        private static SPListItem Box(SPWeb web, MailServer server, string listName = "Mail", int attachmentMode = 0)
        {
            var item = web.Lists["PriradorPop3Box"].Items.Add();
            item["Title"] = "Reports";
            item["IsActive"] = true;
            item["ConnectionType"] = server.Imap ? 1 : 0;
            item["Pop3ServerHost"] = "127.0.0.1";
            item["Pop3ServerPort"] = server.Port;
            item["SecureConnectionType"] = 0;
            item["UserName"] = MailServer.User;
            item["Password"] = MailServer.Password;
            item["ProcessorType"] = 1;
            item["ListName"] = listName;
            item["WebUrl"] = web.Url;
            item["CheckPeriod"] = 5;
            item["ImapSubscriptions"] = "INBOX";
            item["AttachmentMode"] = attachmentMode;
            item.Update();
            return item;
        }

        private static object Call(string method, params object[] args)
        {
            try { return Importer.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }

        [Fact]
        public void Pop3MailBecomesAnItemWithItsEml()
        {
            var web = Start();
            var server = new MailServer(false, MailServer.Mail("Quarterly report"));
            var session = (EmailHistorySession)Call("ReceivePop3Box", Box(web, server));
            Assert.Empty(session.Errors);
            var item = web.Lists["Mail"].Items.Single();
            Assert.Equal("Quarterly report", item.Title);
            Assert.Equal("alice@example.test", item[SPBuiltInFieldId.EmailFrom]);
            Assert.Equal(new[] { "Original Email.eml", "report.txt" }, item.Attachments.Cast<string>().ToArray());
            Assert.Empty(server.Messages);
        }

        [Fact]
        public void WinmailDatIsUnpackedIntoTheItemsAttachments()
        {
            var web = Start();
            var server = new MailServer(false, MailServer.Mail("From Outlook", "winmail.dat", "application/ms-tnef", MailServer.Tnef("minutes.txt", "Minutes body")));
            var session = (EmailHistorySession)Call("ReceivePop3Box", Box(web, server));
            Assert.Empty(session.Errors);
            var item = web.Lists["Mail"].Items.Single();
            Assert.Equal(new[] { "Original Email.eml", "minutes.txt" }, item.Attachments.Cast<string>().ToArray());
        }

        [Fact]
        public void WinmailDatKeepsTwoFilesOfOneName()
        {
            var web = Start();
            var server = new MailServer(false, MailServer.Mail("From Outlook", "winmail.dat", "application/ms-tnef", MailServer.Tnef("minutes.txt", "Minutes body", 2)));
            var session = (EmailHistorySession)Call("ReceivePop3Box", Box(web, server));
            Assert.Empty(session.Errors);
            var item = web.Lists["Mail"].Items.Single();
            Assert.Equal(new[] { "Original Email.eml", "minutes.txt", "2_minutes.txt" }, item.Attachments.Cast<string>().ToArray());
        }

        /// <summary>Library targets: the .eml as a document; mode 1 files the attachments beside it, 2-4 in a sub-folder
        /// named by subject, sender or the .eml's name (the stand-in keeps a library's files at the list, so only the folder shows where).</summary>
        [Theory]
        [InlineData(0, null, new[] { "Quarterly report.eml" })]
        [InlineData(1, null, new[] { "Quarterly report.eml", "report.txt" })]
        [InlineData(2, "Library/Quarterly report", new[] { "Quarterly report.eml", "report.txt" })]
        [InlineData(3, "Library/Alice (alice@example.test)", new[] { "Quarterly report.eml", "report.txt" })]
        [InlineData(4, "Library/Quarterly report", new[] { "Quarterly report.eml", "report.txt" })]
        public void LibraryAttachmentModes(int mode, string folder, string[] files)
        {
            var web = Start();
            var server = new MailServer(false, MailServer.Mail("Quarterly report"));
            var session = (EmailHistorySession)Call("ReceivePop3Box", Box(web, server, "Library", mode));
            Assert.Empty(session.Errors);
            var library = web.Lists["Library"];
            Assert.Equal(files, library.RootFolder.Files.Select(f => f.Name).ToArray());
            Assert.Equal("alice@example.test", library.RootFolder.Files.First().Item[SPBuiltInFieldId.EmailFrom]);
            Assert.Equal(folder == null ? new string[0] : new[] { folder }, library.RootFolder.SubFolders.Select(f => f.Url).ToArray());
        }

        [Fact]
        public void ImapMailBecomesAnItemAndIsMarkedSeen()
        {
            var web = Start();
            var server = new MailServer(true, MailServer.Mail("From IMAP"));
            Assert.Equal(new[] { "INBOX", "Archive" }, (string[])Call("GetImapFolderNames", "127.0.0.1", server.Port, Net.Mail.SecureConnectionType.None, MailServer.User, MailServer.Password));
            var session = (EmailHistorySession)Call("ReceiveImapBox", Box(web, server));
            Assert.Empty(session.Errors);
            Assert.Equal("From IMAP", web.Lists["Mail"].Items.Single().Title);
            Assert.Contains(1, server.Seen);
        }

        [Fact]
        public void TimerJobRefusesWithoutALicence()
        {
            var web = Start();
            var job = web.Site.WebApplication.JobDefinitions.OfType<EmailRoutingJob>().Single();
            var error = Assert.Throws<Exception>(() => job.Execute(Guid.Empty));
            Assert.Contains("License expired", error.Message);
        }

        [Fact]
        public void ActivationInstallsTheJobAndTheBoxesList()
        {
            var web = Start();
            Assert.Empty(HostRuntime.Errors);
            var job = web.Site.WebApplication.JobDefinitions.OfType<EmailRoutingJob>().Single();
            Assert.Equal(EmailRoutingJob.JobName, job.Name);
            Assert.Equal(1, ((SPMinuteSchedule)job.Schedule).Interval);
            Assert.True(web.Lists["PriradorPop3Box"].Fields.ContainsField("Pop3ServerHost"));
            Assert.Equal("Prirador Incoming E-Mail for SharePoint 2013", new ProductRegistration().GetProduct("Prirador.SharePoint.IncomingEmail.wsp").Name);
            var feature = HostRuntime.Features.Single(f => f.ReceiverType == typeof(Feature1EventReceiver));
            web.Site.Features.Remove(feature.Id);
            Assert.Empty(web.Site.WebApplication.JobDefinitions.OfType<EmailRoutingJob>());
        }

        [Fact]
        public void BoxesListIsNotReadableByTheSitesReaders()
        {
            var web = Start();
            var reader = new SPRoleAssignment(web.EnsureUser("HOST\\bob"));
            reader.RoleDefinitionBindings.Add(web.RoleDefinitions["Read"]);
            web.RoleAssignments.Add(reader);
            Assert.False(web.Lists["PriradorPop3Box"].GetUserEffectivePermissions("HOST\\bob").HasFlag(SPBasePermissions.ViewListItems));
        }

        [Fact]
        public void EditFormChecksSettingsAndSavesTheBox()
        {
            var server = new MailServer(false);
            var page = HostSite.Get(Edit);
            Assert.Contains("Creating E-mail Box", page);
            Assert.Contains("Your License of Prirador Incoming E-Mail for SharePoint 2013 is expired", page);
            string[] fields = { "tbName", "Team box", "tbPop3ServerHost", "127.0.0.1", "tbPop3ServerPort", server.Port.ToString(), "tbUserName", MailServer.User, "tbPassword", MailServer.Password };
            var check = HostSite.Post(Edit, page, null, fields.Concat(new[] { "btnCheckSettings", "Check settings" }).ToArray());
            Assert.Contains("Connection was successful.", check);
            var wrong = HostSite.Post(Edit, page, null, fields.Concat(new[] { "tbPassword", "nope", "btnCheckSettings", "Check settings" }).ToArray());
            Assert.Contains("wrong password", wrong);
            var list = HostSite.Post(Edit, check, null, fields.Concat(new[] { "btnSave", "Save" }).ToArray());
            Assert.Contains("Team box", list);
            Assert.Contains("127.0.0.1", list);
        }

        [Fact]
        public void ReceiveNowFilesALibraryMailInTheSendersFolder()
        {
            var server = new MailServer(false, MailServer.Mail("Board minutes"));
            var page = HostSite.Get(Edit);
            var library = System.Text.RegularExpressions.Regex.Match(page, "<option value=\"([^\"]*)\">Library").Groups[1].Value;
            HostSite.Post(Edit, page, null, "tbName", "Library box", "tbPop3ServerHost", "127.0.0.1", "tbPop3ServerPort", server.Port.ToString(), "tbUserName", MailServer.User,
                "tbPassword", MailServer.Password, "ddlAvailableLists", HttpUtility.HtmlDecode(library), "$Attachments", "rbSaveAttachmentInFolderGroupBySender", "btnSave", "Save");
            var settings = HostSite.Get(Settings);
            var edit = System.Text.RegularExpressions.Regex.Match(settings, "Library box.*?__doPostBack\\(&#39;([^&]*lbEdit)&#39;", System.Text.RegularExpressions.RegexOptions.Singleline).Groups[1].Value;
            page = HostSite.Post(Settings, settings, edit);
            var id = System.Text.RegularExpressions.Regex.Match(page, "EditPop3Box.aspx\\?ID=(\\d+)").Groups[1].Value;
            Assert.Contains("Received 1 emails.", HostSite.Post(Edit + "?ID=" + id, page, null, "tbPassword", MailServer.Password, "btnReceiveEmail", "Receive e-mail now"));
            var list = HostSite.Get("/ListPage.aspx?list=Library");
            Assert.Contains("Alice (alice@example.test)", list);
            Assert.Contains("report.txt", list);
            Assert.Contains("Board minutes.eml", list);
        }

        /// <summary>A saved box's edit form keeps its password off the page; with the box left empty, Save and Check settings use the stored one.</summary>
        [Fact]
        public void EditFormKeepsTheStoredPasswordOffThePage()
        {
            var server = new MailServer(false);
            HostSite.Post(Edit, HostSite.Get(Edit), null, "tbName", "Kept box", "tbPop3ServerHost", "127.0.0.1", "tbPop3ServerPort", server.Port.ToString(), "tbUserName", MailServer.User,
                "tbPassword", MailServer.Password, "btnSave", "Save");
            var settings = HostSite.Get(Settings);
            var edit = System.Text.RegularExpressions.Regex.Match(settings, "Kept box.*?__doPostBack\\(&#39;([^&]*lbEdit)&#39;", System.Text.RegularExpressions.RegexOptions.Singleline).Groups[1].Value;
            var path = Edit + "?ID=" + System.Text.RegularExpressions.Regex.Match(HostSite.Post(Settings, settings, edit), "EditPop3Box.aspx\\?ID=(\\d+)").Groups[1].Value;
            var page = HostSite.Get(path);
            var viewState = System.Text.RegularExpressions.Regex.Match(page, "__VIEWSTATE\" value=\"([^\"]*)\"").Groups[1].Value;
            Assert.Contains("Kept box", page);
            Assert.DoesNotContain(MailServer.Password, page + System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(HttpUtility.HtmlDecode(viewState))));
            HostSite.Post(path, page, null, "tbName", "Kept box 2", "tbPassword", "", "btnSave", "Save");
            Assert.Contains("Kept box 2", HostSite.Get(Settings));
            Assert.Contains("Connection was successful.", HostSite.Post(path, HostSite.Get(path), null, "tbPassword", "", "btnCheckSettings", "Check settings"));
        }

        [Fact]
        public void SettingsPageListsAndDeletesBoxes()
        {
            var server = new MailServer(false);
            var page = HostSite.Get(Edit);
            HostSite.Post(Edit, page, null, "tbName", "Old box", "tbPop3ServerHost", "127.0.0.1", "tbPop3ServerPort", server.Port.ToString(), "tbUserName", "u", "tbPassword", "p", "btnSave", "Save");
            page = HostSite.Get(Settings);
            Assert.Contains("Old box", page);
            Assert.Contains("EditPop3Box.aspx", page);
            var row = System.Text.RegularExpressions.Regex.Match(page, "Old box.*?__doPostBack\\(&#39;([^&]*lbDelete)&#39;", System.Text.RegularExpressions.RegexOptions.Singleline).Groups[1].Value;
            page = HostSite.Post(Settings, page, row);
            Assert.DoesNotContain("Old box", page);
        }
    }
}
