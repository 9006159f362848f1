/*
 * Exercises the licence manager's feature receiver, its Central Administration pages and its four
 * timer jobs against an in-process farm whose licence server refuses every request. Each path
 * therefore ends in a refusal, an empty subscription list or no stored key. Start brings up the
 * content and admin web applications and the refusing server, and activates the feature on Central
 * Administration if it is not active. PageAt builds pages under the admin SPContext with their
 * declared controls, and Call reaches protected handlers. SaveContact stores the contact that the
 * registration pages and mailing jobs read. Some tests use HostSite instead, which returns pages
 * as the host renders them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Prirador.CA.WLM.Features.Prirador.WLM;
using Prirador.CA.WLM.Jobs;
using Prirador.Tests.Common;
using SharePointHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Prirador.CA.WLM.Tests
{
    /// <summary>
    /// The licence manager on the host's farm: its feature on Central Administration (8081), its pages there, its timer jobs,
    /// and the parts' products, registered by their own registration features. The licence server stand-in refuses everything.
    /// </summary>
    public class LicenseManagerTests
    {
        private static readonly string HostRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "Host");
        /// <summary>
        /// Base address of the pages under Central Administration's _admin folder, to which each
        /// test appends a page name and query.
        /// </summary>
        private const string ContentUrl = "http://127.0.0.1:8080/", AdminUrl = "http://127.0.0.1:8081/", Pages = AdminUrl + "_admin/Prirador.CA.WLM/";
        private const string Solution = "Prirador.SharePoint.PivotView.wsp"; // 039's, from its PriradorPivotViewReg feature

        /// <summary>
        /// Each test's setup. It starts the host with both origins, sets the application paths,
        /// starts the refusing server and makes sure the feature is active on Central
        /// Administration. It returns the feature's definition so a test can try activating it
        /// elsewhere.
        /// </summary>
        private static SPFeatureDefinition Start()
        {
            HostRuntime.Start(HostRoot, ContentUrl.TrimEnd('/'), AdminUrl.TrimEnd('/'));
            // The host's web application: "/" served from its folder.
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", Path.GetFullPath(HostRoot) + Path.DirectorySeparatorChar);
            // The refusing licence server's fixed port may be held by another host on this machine (it refuses as well).
            try { LicenseServer.RefusingLicenseServer.Start(); } catch (SocketException) { }
            // Single finds the one definition whose receiver is the licence manager's event
            // receiver, and throws if there are none or several.
            var wlm = HostRuntime.Features.Single(f => f.ReceiverType == typeof(PriradorEventReceiver));
            // Feature.xml: AutoActivateInCentralAdmin="TRUE" (Central Administration activates it).
            if (HostRuntime.AdminSite.WebApplication.Features[wlm.Id] == null)
                HostRuntime.AdminSite.WebApplication.Features.Add(wlm);
            return wlm;
        }

        private static SPWeb AdminWeb { get { return HostRuntime.AdminSite.RootWeb; } }
        /// <summary>
        /// The local server's ID as text, the value the registration page uses for that server's
        /// option in rbtnlServers.
        /// </summary>
        private static string Server { get { return SPServer.Local.Id.ToString(); } }

        /// <summary>The page at its request, with each control its markup declares (Mono's Page keeps the request in these fields).</summary>
        private static T PageAt<T>(string url) where T : Page, new()
        {
            // The query after the first '?' becomes the request's query string. A fresh
            // StringWriter collects the response, and the context is installed as the current one.
            var parts = url.Split(new[] { '?' }, 2);
            var context = HttpContext.Current = new HttpContext(new HttpRequest("", parts[0], parts.Length > 1 ? parts[1] : ""), new HttpResponse(new StringWriter()));
            // Pages here run in Central Administration's root web, where the subscription and
            // notification lists live.
            SPContext.Current = new SPContext(HostRuntime.AdminSite, AdminWeb);
            var page = new T { AppRelativeVirtualPath = "~" + context.Request.Url.AbsolutePath };
            // Mono's Page reads its request from these three private fields. The loop hands each
            // field the matching object from the new context.
            foreach (var name in new[] { "_context", "_request", "_response" })
                typeof(Page).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(page, name == "_context" ? (object)context : name == "_request" ? (object)context.Request : context.Response);
            // Walks from T up to Page so controls declared on base classes get instances too. Each
            // control takes its field name as ID and joins the page's Controls.
            for (var type = typeof(T); type != typeof(Page); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly).Where(f => typeof(Control).IsAssignableFrom(f.FieldType)))
                {
                    var control = (Control)Activator.CreateInstance(field.FieldType);
                    control.ID = field.Name;
                    field.SetValue(page, control);
                    page.Controls.Add(control);
                }
            return page;
        }

        private static object Call(object target, string method, params object[] args)
        {
            // An overloaded name makes GetMethod throw AmbiguousMatchException, and exceptions
            // from inside arrive as TargetInvocationException.
            return target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
        }

        private static T Control<T>(Page page, string name) { return (T)page.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(page); }

        /// <summary>
        /// Stores the contact through the page itself: OnInit runs as in the lifecycle, the two
        /// boxes are filled, and the Save button's protected OnClick raises its Click handler.
        /// </summary>
        private static void SaveContact()
        {
            var page = PageAt<ContactInfoPage>(Pages + "ContactInfo.aspx");
            Call(page, "OnInit", EventArgs.Empty);
            Control<TextBox>(page, "txbName").Text = "Ann Admin";
            Control<TextBox>(page, "txbEmail").Text = "ann@example.test";
            // If the handler ends in a ThreadAbortException, as a response redirect raises, the
            // abort is reset so the test thread carries on with the contact already stored.
            try { Control<Button>(page, "btnSave").GetType().GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Control<Button>(page, "btnSave"), new object[] { EventArgs.Empty }); }
            catch (TargetInvocationException ex) when (ex.InnerException is ThreadAbortException) { Thread.ResetAbort(); }
        }

        /// <summary>
        /// Jobs are looked up on Central Administration by name. Single throws when there is no
        /// such job or more than one.
        /// </summary>
        private static SPJobDefinition Job(string name) { return SPAdministrationWebApplication.Local.JobDefinitions.Single(j => j.Name == name); }

        private static SPList SubscriptionList { get { return AdminWeb.Lists["Prirador Subscriptions List"]; } }

        /// <summary>An SMTP server on this machine that takes one mail and keeps its dialogue.</summary>
        private static Thread MailSink(SPWebApplication app, List<string> mail)
        {
            var listener = new TcpListener(IPAddress.Any, 0);
            listener.Start();
            app.OutboundMailServiceInstance = new SPOutboundMailServiceInstance();
            app.OutboundMailPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            var thread = new Thread(() =>
            {
                using (var client = listener.AcceptTcpClient())
                using (var reader = new StreamReader(client.GetStream()))
                using (var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" })
                {
                    // Greets with 220 and answers each command with 250. After DATA it replies 354
                    // and collects message lines until the lone "." that ends the message.
                    writer.WriteLine("220 sink");
                    for (string line; (line = reader.ReadLine()) != null && !line.StartsWith("QUIT");)
                    {
                        mail.Add(line);
                        if (line == "DATA") { writer.WriteLine("354 go on"); while ((line = reader.ReadLine()) != ".") mail.Add(line); }
                        writer.WriteLine("250 OK");
                    }
                    writer.WriteLine("221 bye");
                }
                listener.Stop();
            }) { IsBackground = true };
            thread.Start();
            return thread;
        }

        [Fact]
        public void FeatureMakesTheJobsOnCentralAdministrationOnlyAndDeactivationDisablesThem()
        {
            var wlm = Start();
            // The four job names the feature creates on Central Administration.
            var names = new[] { "PriradorSubscriptionJob", "PriradorOneLicenseJob", "PriradorNotificationJob", "PriradorNewVersionNotificationJob" };
            // With the feature active, all four jobs exist and are enabled, and both lists are
            // present.
            Assert.All(names, n => Assert.False(Job(n).IsDisabled));
            Assert.NotNull(AdminWeb.Lists.TryGetList("Prirador Subscriptions List"));
            Assert.NotNull(AdminWeb.Lists.TryGetList("Prirador WLM Notification List"));
            // Activating the same definition on the content web application throws SPException, so
            // these jobs exist only on Central Administration.
            Assert.Throws<SPException>(() => HostRuntime.Site.WebApplication.Features.Add(wlm));

            // Deactivation keeps the job definitions (Job still finds each one) but disables them,
            // and deletes the subscriptions list.
            HostRuntime.AdminSite.WebApplication.Features.Remove(wlm.Id);
            Assert.All(names, n => Assert.True(Job(n).IsDisabled));
            Assert.Null(AdminWeb.Lists.TryGetList("Prirador Subscriptions List"));
        }

        /// <summary>From the host: with the contact saved, the products list shows the installed parts' products (their own Products.xml), each opening its registration page.</summary>
        [Fact]
        public void HostListsTheInstalledProductsWithTheirRegistrationLinks()
        {
            // Posts the contact form's two fields with the Save button as a postback. The products
            // list then shows the installed products and the saved name.
            HostSite.PostBack("/_admin/Prirador.CA.WLM/ContactInfo.aspx", "txbName", "Ann Admin", "txbEmail", "ann@example.test", "btnSave", "Save");
            var list = HostSite.Get("/_admin/Prirador.CA.WLM/PriradorProductsList.aspx");
            Assert.Contains(">Prirador Bulk Check In</a>", list);
            Assert.Contains("Ann Admin", list);
            // The link's postback target is taken from the rendered __doPostBack call, whose
            // quotes are HTML-encoded as "&#39;". Posting the list back with that target answers
            // with the registration page's URL for the solution.
            var link = Regex.Match(list, "__doPostBack\\(&#39;([^&]*)&#39;,&#39;&#39;\\)\">Prirador PivotView Web Part</a>").Groups[1].Value;
            Assert.Contains("ProductRegistrationPage.aspx?sln=" + Solution, HostSite.Post("/_admin/Prirador.CA.WLM/PriradorProductsList.aspx", list, link));
        }

        [Fact]
        public void HostShowsTheNoticeForAnUnknownSolution()
        {
            // A solution name the farm does not have gets a not-found notice rather than an error
            // page.
            Assert.Contains("of solution Unknown.wsp was not found on server", HostSite.Get("/_admin/Prirador.CA.WLM/ProductRegistrationPage.aspx?sln=Unknown.wsp"));
        }

        [Fact]
        public void RegistrationPageShowsTheStatusPerServerAndActivationIsRefused()
        {
            Start();
            SaveContact();
            var page = PageAt<ProductRegistrationPage>(Pages + "ProductRegistrationPage.aspx?sln=" + Solution);
            // OnInit and then OnLoad, as in the page lifecycle. The local server is preselected,
            // the status reads "Error. " because the server gives no licence, and the code label
            // matches what DeployHelper computes for the local server.
            Call(page, "OnInit", EventArgs.Empty);
            Call(page, "OnLoad", EventArgs.Empty);
            Assert.Equal(Server, Control<RadioButtonList>(page, "rbtnlServers").SelectedValue);
            Assert.Equal("Error. ", Control<Label>(page, "lbLicStatus").Text);
            Assert.Equal(new ZaltaVex.Licensing.v3.DeployHelper(SPServer.Local).MachineCode, Control<Label>(page, "lbServerCode").Text);

            // Any key is refused. Activation writes an error starting with "Operation failed", and
            // the status stays unchanged.
            Control<TextBox>(page, "tbxSerialKey").Text = "SENT-0000-0000";
            Call(page, "btnActivate_Click", null, EventArgs.Empty);
            Assert.StartsWith("<span class='ms-error'>Operation failed</span>", Control<Label>(page, "lblFullError").Text);
            Assert.Equal("Error. ", Control<Label>(page, "lbLicStatus").Text);
        }

        [Fact]
        public void EnterpriseRegistrationPageShowsTheOneLicenceAndRefusesActivation()
        {
            Start();
            SaveContact();
            var page = PageAt<EnterpiseRegistrationPage>(Pages + "EnterpiseRegistrationPage.aspx");
            Call(page, "OnInit", EventArgs.Empty);
            Call(page, "OnLoad", EventArgs.Empty);
            // No enterprise licence is held, so the status reads "Not activated.". A refused
            // activation stores no subscription key on the local server.
            Assert.Equal("Not activated.", Control<Label>(page, "lbLicStatus").Text);

            Control<TextBox>(page, "tbxSerialKey").Text = "SENT-0000-0000";
            Call(page, "btnActivate_Click", null, EventArgs.Empty);
            Assert.StartsWith("<span class='ms-error'>Operation failed</span>", Control<Label>(page, "lblFullError").Text);
            Assert.False(SPServer.Local.Properties.ContainsKey("PriradorSubscriptionKey"));
        }

        [Fact]
        public void ContactInfoPageStoresTheContact()
        {
            Start();
            SaveContact();
            // A fresh page's OnLoad reads the stored contact back into the form, shown here by the
            // e-mail box.
            var page = PageAt<ContactInfoPage>(Pages + "ContactInfo.aspx");
            Call(page, "OnInit", EventArgs.Empty);
            Call(page, "OnLoad", EventArgs.Empty);
            Assert.Equal("ann@example.test", Control<TextBox>(page, "txbEmail").Text);
        }

        [Fact]
        public void SubscriptionPageCleanClearsTheRecordsAndMakesTheNotificationJob()
        {
            Start();
            // A record is added and the notification job deleted first, so the a=clean request can
            // be seen both to empty the list and to create the job again.
            SubscriptionList.AddItem().Update();
            Job("PriradorNotificationJob").Delete();
            Call(PageAt<SubscriptionPage>(Pages + "SubscriptionPage.aspx?a=clean"), "OnLoad", EventArgs.Empty);
            Assert.Equal(0, SubscriptionList.ItemCount);
            Assert.NotNull(Job("PriradorNotificationJob"));
        }

        [Fact]
        public void SubscriptionJobRebuildsTheSubscriptionsFromTheLicenceServer()
        {
            Start();
            // The job rebuilds the list from the licence server. The refusal leaves the list empty
            // and stores no key.
            SubscriptionList.AddItem().Update();
            Job("PriradorSubscriptionJob").RunNow();
            Assert.Equal(0, SubscriptionList.ItemCount);
            Assert.False(SPServer.Local.Properties.ContainsKey("PriradorSubscriptionKey"));
        }

        [Fact]
        public void NotificationJobMailsTheContactAboutExpiringSubscriptions()
        {
            Start();
            SaveContact();
            var item = SubscriptionList.AddItem();
            item["Status"] = "Expire soon"; // the calculated column's value (the stand-in does not evaluate formulas)
            item.Update();
            var mail = new List<string>();
            // The sink is attached to Central Administration's outbound mail before the job runs.
            // Join waits up to ten seconds for its one session to end.
            var sink = MailSink(SPAdministrationWebApplication.Local, mail);
            Job("PriradorNotificationJob").RunNow();
            Assert.True(sink.Join(10000));
            // The mail goes to the saved contact's address with the fixed subject line.
            Assert.Contains("RCPT TO:<ann@example.test>", mail);
            Assert.Contains("Subject: Prirador Subscriptions", mail);
        }

        [Fact]
        public void OneLicenseJobFetchesNoLicenceWithoutAOneKey()
        {
            Start();
            // With no subscription key stored on the server, the job stores none either.
            Job("PriradorOneLicenseJob").RunNow();
            Assert.False(SPServer.Local.Properties.ContainsKey("PriradorSubscriptionKey"));
        }

        [Fact]
        public void NewVersionJobFindsNoNewVersionAtTheRefusingServerAndMailsNobody()
        {
            Start();
            SaveContact();
            // The refusing server reports no new version, so nothing is added to the notification
            // list.
            Job("PriradorNewVersionNotificationJob").RunNow();
            Assert.Equal(0, AdminWeb.Lists["Prirador WLM Notification List"].ItemCount);
        }

        [Fact]
        public void AdminServiceReportsNoRunningJobThroughItsEndpoint()
        {
            // The endpoint answers with the plain text "false" when no timer job is running.
            Assert.Equal("false", HostSite.Get("/_admin/Prirador.CA.WLM/Services/AdminService.svc/IsTimerJobRunning"));
        }
    }
}
