using System;
using System.Globalization;
using System.IO;
using System.Linq;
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

        /// <summary>A subscription that sends only in a daytime window (start before end, in UTC as the web part writes it) that now lies outside: the send job leaves it alone.</summary>
        [Fact]
        public void SendJobHoldsAlertsOutsideADaytimeSchedule()
        {
            var web = Start();
            var subscription = Subscribe(web, "2", 0);
            var morning = DateTime.UtcNow.Hour < 12;
            subscription["Admin Use Custom Schedule"] = true;
            subscription["Admin Daily Start Time"] = new DateTime(1, 1, 2, morning ? 13 : 1, 0, 0).ToString(CultureInfo.InvariantCulture);
            subscription["Admin Daily End Time"] = new DateTime(1, 1, 2, morning ? 23 : 11, 0, 0).ToString(CultureInfo.InvariantCulture);
            subscription.Update();
            var task = web.Lists["Alerted Tasks"].AddItem();
            task["Title"] = "Write report";
            task.Update();
            task["Title"] = "Write the report";
            task.Update();

            new SendEmailJob(HostRuntime.Site.WebApplication).Execute(Guid.Empty);

            Assert.Single(web.Lists[PendingList.AlertPendingListName].Items.ToList());
            Assert.Null(ConfigList.GetList(web).GetItemById(subscription.ID)["Last Run Date"]);
        }

        [Fact]
        public void AReceiversCaughtErrorIsTracedToTheDiagnosticsLog()
        {
            var web = Start();
            var list = web.Lists["Alerted Tasks"];
            var receiver = list.EventReceivers.Add();
            receiver.Type = SPEventReceiverType.ItemAdded;
            receiver.Assembly = typeof(ListItemEventReceiver).Assembly.FullName;
            receiver.Class = typeof(ListItemEventReceiver).FullName;
            receiver.Data = "<Receiver />"; // no AlertID: the receiver's parse fails and its catch traces the error
            receiver.Update();
            var log = new StringWriter();
            var standard = Microsoft.SharePoint.Administration.SPDiagnosticsService.Log;
            Microsoft.SharePoint.Administration.SPDiagnosticsService.Log = log;
            try
            {
                var task = list.AddItem();
                task["Title"] = "Write report";
                task.Update();
            }
            finally { Microsoft.SharePoint.Administration.SPDiagnosticsService.Log = standard; }
            Assert.Contains("NullReferenceException", log.ToString());
        }

        [Fact]
        public void AddingASubscriptionOutsideTheFormIsRefused()
        {
            var web = Start();
            var item = ConfigList.GetList(web).AddItem();
            item["Title"] = "x";
            Assert.Throws<SPException>(() => item.Update());
        }
    }
}
