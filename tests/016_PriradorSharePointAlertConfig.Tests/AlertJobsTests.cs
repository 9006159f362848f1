using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.SharePoint;
using Prirador.SharePoint.Alert.Config;
using Prirador.SharePoint.AlertSendJob;
using Prirador.SharePoint.AlertsReceivers;
using SharePointHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Prirador.SharePoint.Alert.Config.Tests
{
    public class AlertJobsTests
    {
        private static readonly string HostRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "Host");

        private static SPWeb Start()
        {
            HostRuntime.Start(HostRoot, "http://127.0.0.1:8080");
            var web = HostRuntime.Site.RootWeb;
            ConfigList.CreateConfigList(web);
            PendingList.CreatePendingList(web);
            CommunicationList.CreateCommunicationList(web);
            web.Lists.Add("Alerted Tasks", "", SPListTemplateType.GenericList);
            return web;
        }

        /// <summary>A subscription as the web part form writes it: list, event, frequency, recipients, channel.</summary>
        private static SPListItem Subscribe(SPWeb web, string alertEvent, int communicationId)
        {
            var item = ConfigList.GetList(web).AddItem();
            item["Title"] = "Task alert";
            item["Alert List"] = "Alerted Tasks";
            item["Alert List Name"] = "Alerted Tasks";
            item["Alert List Site Path"] = web.Url;
            item["Alert Event"] = alertEvent;
            item["Email Frequency"] = "1";
            item["Query Type"] = "1";
            item["Recipient Type"] = "2";
            item["Recipient List"] = "boss@example.test";
            item["Subject Modify"] = "Task changed: {Title}";
            item["Message Modify"] = "A task changed.";
            item["Communication"] = communicationId;
            item["CommunicationType"] = "SMTP";
            item["WebPart Added"] = true;
            item.Update();
            return item;
        }

        [Fact]
        public void ActivatingTwiceLeavesOneSendJob()
        {
            Start();
            var feature = HostRuntime.Features.Single(f => f.ReceiverType == typeof(FeatureReceiver));
            HostRuntime.Site.Features.Add(feature);
            var jobs = HostRuntime.Site.WebApplication.JobDefinitions.Where(j => j.Name == SendEmailJob.JOB_NAME).ToList();
            Assert.Single(jobs);
            Assert.IsType<SendEmailJob>(jobs[0]);
        }

        [Fact]
        public void RegistrationFeatureRegistersTheAlertsProduct()
        {
            Start();
            var product = new Prirador.Licensing.Registration.ProductRegistration().GetProduct("Prirador.SharePoint.Alerts.wsp");
            Assert.NotNull(product);
        }

        [Fact]
        public void EditingAWatchedItemQueuesOneModifiedRow()
        {
            var web = Start();
            Subscribe(web, "2", 0);
            var task = web.Lists["Alerted Tasks"].AddItem();
            task["Title"] = "Write report";
            task.Update();
            task["Title"] = "Write the report";
            task.Update();
            var rows = web.Lists[PendingList.AlertPendingListName].Items.ToList();
            Assert.Single(rows);
            Assert.Equal("Modified", rows[0]["Alert Type"]);
        }

        [Fact]
        public void AddingASubscriptionOutsideTheFormIsRefused()
        {
            var web = Start();
            var item = ConfigList.GetList(web).AddItem();
            item["Title"] = "x";
            Assert.Throws<SPException>(() => item.Update());
        }

        [Fact]
        public void SendJobDeliversAPendingRowToTheSmtpSink()
        {
            var web = Start();
            var sink = new TcpListener(IPAddress.Loopback, 0);
            sink.Start();
            var port = ((IPEndPoint)sink.LocalEndpoint).Port;
            var received = Task.Run(() => ReceiveOneMail(sink));
            var channel = CommunicationList.AddCommunicationSettings(web.Url, "Sink", true, "SMTP", false, "127.0.0.1", port, false, "alerts@example.test", "", true, "alerts", "secret", "");
            var subscription = Subscribe(web, "2", channel);
            var task = web.Lists["Alerted Tasks"].AddItem();
            task["Title"] = "Write report";
            task.Update();
            var row = web.Lists[PendingList.AlertPendingListName].AddItem();
            row["AlertID"] = (double)subscription.ID;
            row["Alert Type"] = "Modified";
            row["Old Values"] = task.Xml;
            row["New Values"] = task.Xml;
            row["ItemID"] = (double)task.ID;
            row["Confirmed"] = true;
            row.Update();

            new SendEmailJob(HostRuntime.Site.WebApplication).Execute(Guid.Empty);

            Assert.True(received.Wait(TimeSpan.FromSeconds(20)));
            Assert.Contains("boss@example.test", received.Result);
            Assert.Contains("Task changed: Write report", received.Result);
            Assert.Equal(0, web.Lists[PendingList.AlertPendingListName].ItemCount);
            sink.Stop();
        }

        /// <summary>A minimal SMTP sink: accepts one message and returns the whole dialogue.</summary>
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
