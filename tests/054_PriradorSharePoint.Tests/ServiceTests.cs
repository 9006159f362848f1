using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Web;
using Microsoft.SharePoint;
using Prirador.SharePoint.AlertWebPart.Services;
using SharePointHost;
using Xunit;

namespace Prirador.SharePoint.Alert.Tests
{
    /// <summary>The script UI's services (/_vti_bin/Prirador.Alert/), called as a request on the host's farm would.</summary>
    public class ServiceTests
    {
        private static readonly string HostRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "Host");

        private static SPWeb Start()
        {
            HostRuntime.Start(HostRoot, "http://127.0.0.1:8080");
            // The host's web application: "/" served from its folder (ASP.NET's configuration reads it).
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", Path.GetFullPath(HostRoot) + Path.DirectorySeparatorChar);
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://127.0.0.1:8080/_vti_bin/Prirador.Alert/AlertWebPartDataService.asmx", ""), new HttpResponse(new StringWriter()));
            SPContext.Current = new SPContext(HostRuntime.Site, HostRuntime.Site.RootWeb);
            return HostRuntime.Site.RootWeb;
        }

        /// <summary>Saves a subscription to the Tasks list through the service, as the web part does, and gives its item.</summary>
        private static SPListItem SaveTasksAlert(SPWeb web, AlertWebPartDataService service)
        {
            service.CreateConfigList();
            var none = new Select2Item[0];
            var result = service.SaveAlert(new AlertItemDataContract
            {
                Common = new ItemDataCommon { AlertTitle = "Task alert", CommunicationType = "SMTP", CommunicationId = 1, AlertStatus = "1" },
                General = new ItemDataGeneral { AlertListWebId = web.ID.ToString(), AlertListId = web.Lists["Tasks"].ID.ToString(), AlertEvent = "2" },
                Recipients = new ItemDataRecipients { Recipients = none, CCRecipients = none, BCCRecipients = none },
                MessageView = new ItemDataMessageView { MessageSubject = "Task changed", MsgBody = "A task changed." },
                Options = new ItemDataOptions { QueryType = "0", CustomQueryLines = new CustomQueryLine[0], Weekdays = new string[0], SendingAlertItemsTimeZoneId = "UTC" }
            });
            Assert.True(result.Successful, result.Message);
            return web.Lists["Prirador Alert Subscription v2"].Items.Cast<SPListItem>().Single();
        }

        [Fact]
        public void SavedAlertComesBackFromGetAlert()
        {
            var web = Start();
            var service = new AlertWebPartDataService();
            var saved = SaveTasksAlert(web, service);

            var alert = service.GetAlert(saved.UniqueId);

            Assert.Equal("Task alert", alert.Common.AlertTitle);
            Assert.Equal(web.Lists["Tasks"].ID.ToString(), alert.General.AlertListId);
            Assert.Equal("Task changed", alert.MessageView.MessageSubject);
            // The list reads its columns by their static names (AlertEvent for Alert_x0020_Event).
            var row = service.GetAlertListData("", 0, 10).Single();
            Assert.Equal("Task alert", row.Title);
            Assert.Equal("2", row.AlertEvent);
            // The search box finds it by its title.
            Assert.Equal("Task alert", service.GetAlertListData("alert", 0, 10).Single().Title);
        }

        /// <summary>A subscription to the Tasks list, 054's item receiver on the list's attachment events, then a task's attachment deleted.</summary>
        [Fact]
        public void DeletedAttachmentIsQueuedAsDeleted()
        {
            var web = Start();
            var service = new AlertWebPartDataService();
            var saved = SaveTasksAlert(web, service);
            var product = typeof(AlertWebPartDataService).Assembly;
            if (web.Lists.TryGetList("Prirador Alert Pending List") == null)
                product.GetType("Prirador.SharePoint.AlertsReceivers.PendingList").GetMethod("CreatePendingList").Invoke(null, new object[] { web });
            var tasks = web.Lists["Tasks"];
            var receiver = tasks.EventReceivers.Add();
            receiver.Type = SPEventReceiverType.ItemAttachmentDeleted;
            receiver.Assembly = product.FullName;
            receiver.Class = "Prirador.SharePoint.AlertsReceivers.ListItemEventReceiver";
            receiver.Data = "<Receiver><AlertID Value='" + saved.ID + "' /><Site Value='" + web.Url + "' /></Receiver>";
            receiver.Update();
            var task = tasks.AddItem();
            task["Title"] = "Write the plan";
            task.Attachments.Add("plan.txt", new byte[] { 1 });
            task.Update();
            var pending = web.Lists["Prirador Alert Pending List"];
            var before = pending.Items.Count;

            task.Attachments.Delete("plan.txt");

            var row = pending.Items.Cast<SPListItem>().Skip(before).Single();
            Assert.Equal("AttachDeleted", row["Alert Type"]);
            Assert.Equal(task.ID, Convert.ToInt32(row["ItemID"]));
        }

        [Fact]
        public void TestLetterWithoutALoginReachesTheSmtpServer()
        {
            var mail = Sink(out var port);

            var answer = Prirador.Tests.Common.HostSite.PostJson("/_vti_bin/Prirador.Alert/SpfxDataService.asmx/TestLetter",
                "{\"settings\":{\"TestTo\":\"boss@example.test\",\"FromContact\":\"alerts@example.test\",\"ServerHost\":\"127.0.0.1\",\"ServerPort\":" + port + "}}");

            Assert.Contains("\"Result\":true", answer);
            Assert.True(mail.Wait(TimeSpan.FromSeconds(20)));
            Assert.Contains("RCPT TO:<boss@example.test>", mail.Result);
        }

        /// <summary>Starts <see cref="ReceiveOneMail"/> on a free loopback port.</summary>
        internal static Task<string> Sink(out int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            return Task.Run(() => { try { return ReceiveOneMail(listener); } finally { listener.Stop(); } });
        }

        /// <summary>A minimal SMTP server on a loopback port: takes one message and returns the dialogue.</summary>
        private static string ReceiveOneMail(TcpListener listener)
        {
            using (var client = listener.AcceptTcpClient())
            using (var stream = client.GetStream())
            {
                var reader = new StreamReader(stream);
                var writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\r\n" };
                var log = new System.Text.StringBuilder();
                writer.WriteLine("220 sink");
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    log.AppendLine(line);
                    var verb = line.Length >= 4 ? line.Substring(0, 4).ToUpperInvariant() : line.ToUpperInvariant();
                    if (verb == "DATA")
                    {
                        writer.WriteLine("354 go on");
                        while ((line = reader.ReadLine()) != null && line != ".") log.AppendLine(line);
                        writer.WriteLine("250 queued");
                    }
                    else if (verb == "QUIT") { writer.WriteLine("221 bye"); break; }
                    else writer.WriteLine("250 ok");
                }
                return log.ToString();
            }
        }
    }
}
