using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Workflow.Activities;
using System.Workflow.ComponentModel;
using System.Workflow.Runtime;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WorkflowActions;
using Prirador.Sharepoint.Activities;
using SharePointHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Prirador.Sharepoint.Activities.Tests
{
    /// <summary>
    /// One job of each family of steps, run in the workflow runner on an item of the host's farm with the host's
    /// workflow services (history in the web's Workflow History list, the work batch committed at the end). The
    /// licence check refuses here, so a step runs from the work its Execute does after the check (Behind), except
    /// the steps that have no check, which run through their Execute.
    /// </summary>
    public class ActivitiesTests
    {
        private static readonly string HostRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "Host");

        private static SPWorkflowActivationProperties properties;

        /// <summary>The farm, a Reviews list with one item the workflow runs on, and a user.</summary>
        private static SPWeb Start()
        {
            HostRuntime.Start(HostRoot, "http://127.0.0.1:8080");
            var web = HostRuntime.Site.RootWeb;
            var tasks = web.Lists[web.Lists.Add("Reviews", "", SPListTemplateType.GenericList)];
            var item = tasks.AddItem();
            item["Title"] = "Review";
            item.Update();
            web.SiteUsers.AddUser("CONTOSO\\ann", "ann@example.test", "Ann", "");
            properties = new SPWorkflowActivationProperties(item, web.CurrentUser);
            return web;
        }

        private static T Step<T>(T step) where T : BaseSharepointActivity
        {
            var context = new WorkflowContext();
            context.Initialize(properties);
            step.GetType().GetProperty("__Context").SetValue(step, context);
            return step;
        }

        private static ActivityExecutionStatus Run(Activity activity)
        {
            return WorkflowRunner.Run(activity, properties.WorkflowId, new SPWinOeHostServices(properties));
        }

        private static string[] History(SPWeb web)
        {
            var list = web.Lists.TryGetList("Workflow History");
            return list == null ? new string[0] : list.Items.Select(i => (string)i["Description"]).ToArray();
        }

        /// <summary>Runs the step's work that its Execute runs after the licence check.</summary>
        private sealed class Behind : Activity
        {
            private readonly BaseSharepointActivity step;
            private readonly string method;
            public Behind(BaseSharepointActivity step, string method) { this.step = step; this.method = method; }

            protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
            {
                step.ExecutionContext = executionContext;
                try { step.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(step, null); }
                catch (TargetInvocationException ex) { throw ex.InnerException; }
                return ActivityExecutionStatus.Closed;
            }
        }

        [Fact]
        public void UnlicensedStepOnlyLogsItsExpiredNote()
        {
            var web = Start();
            var array = new ArrayList { "a", "b" };
            var step = Step(new InsertArrayItem { Array = array, Index = 1, ArrayItem = "x" });

            Assert.Equal(ActivityExecutionStatus.Closed, Run(step));

            Assert.Equal(new[] { "a", "b" }, array.Cast<string>());
            Assert.Contains(History(web), h => h.StartsWith("Your License of Prirador Workflow Activities Kit is expired"));
        }

        [Fact]
        public void FeatureAuthorizesTheStepsForTheWorkflowCompiler()
        {
            Start();
            var config = HostRuntime.Site.WebApplication.WebConfig;
            var type = (System.Xml.XmlElement)config.SelectSingleNode("configuration/System.Workflow.ComponentModel.WorkflowCompiler/authorizedTypes/targetFx/authorizedType");
            Assert.NotNull(type);
            Assert.Equal("Prirador.Sharepoint.Activities", type.GetAttribute("Namespace"));
        }

        [Fact]
        public void PermissionStepIsCommittedWithTheWorkBatch()
        {
            var web = Start();
            var item = properties.Item;
            var step = Step(new AddPermissionAssignment { ListId = item.ParentList.ID.ToString(), ListItem = item.ID, UserName = "CONTOSO\\ann", PermissionLevel = "Contribute" });

            Run(step);

            Assert.True(item.HasUniqueRoleAssignments);
            Assert.True(ListConditons.DoesUserHavePermissions(step.__Context, item.ParentList.ID.ToString(), item.ID, "CONTOSO\\ann", "Contribute"));
            Assert.False(ListConditons.DoesUserHavePermissions(step.__Context, item.ParentList.ID.ToString(), item.ID, "CONTOSO\\ann", "Full Control"));
        }

        [Fact]
        public void CreateListStepMakesTheList()
        {
            var web = Start();
            var step = Step(new CreateSharePointList { ListTitle = "Contacts", ListTemplate = "Contacts", ListDescription = "People", OnQuickLaunch = true });

            Run(new Behind(step, "CreateList"));

            var list = web.Lists.TryGetList("Contacts");
            Assert.Equal(SPListTemplateType.Contacts, list.BaseTemplate);
            Assert.True(list.OnQuickLaunch);
            Assert.Equal("http://127.0.0.1:8080/Lists/Contacts", step.OutputListUrl);
            Assert.Contains(History(web), h => h == "SharePoint list 'Contacts' has been created at 'http://127.0.0.1:8080'");
        }

        [Fact]
        public void ImportCsvStepAddsOneItemARow()
        {
            var web = Start();
            var list = web.Lists[web.Lists.Add("People", "", SPListTemplateType.GenericList)];
            list.Fields.Add("City", SPFieldType.Text, false);
            var csv = Path.GetTempFileName();
            File.WriteAllText(csv, "Title;City\r\nAnn;\"Oslo; Norway\"\r\nBob;Rome\r\n");
            var step = Step(new ImportCSVFile { ListUrl = web.Url + "/Lists/People", CsvFileUrl = csv, Delimiter = ";", Quote = "\"" });

            Run(new Behind(step, "Run"));

            Assert.Equal(new[] { "Ann|Oslo; Norway", "Bob|Rome" }, list.Items.Select(i => i["Title"] + "|" + i["City"]));
        }

        [Fact]
        public void StartWorkflowStepStartsTheAssociationOnEachItem()
        {
            var web = Start();
            var tasks = properties.Item.ParentList;
            tasks.WorkflowAssociations.Add(new SPWorkflowAssociation { Name = "Approval" });
            var step = Step(new StartAnotherWorkflowMultiple { ListUrl = web.Url + "/Lists/Reviews", WorkflowIdentifier = "Approval", AssociationData = "<Data />" });

            Run(new Behind(step, "Run"));

            Assert.Equal("Approval", properties.Item.Workflows.Single().ParentAssociation.Name);
        }

        [Fact]
        public void WordStepReplacesTextInTheDocument()
        {
            var web = Start();
            var library = web.Lists[web.Lists.Add("Letters", "", SPListTemplateType.DocumentLibrary)];
            var document = new MemoryStream();
            using (var word = WordprocessingDocument.Create(document, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            {
                word.AddMainDocumentPart().Document = new Document(new Body(new Paragraph(new Run(new Text("Dear NAME, hello NAME.")))));
            }
            var file = library.RootFolder.Files.Add("Letter.docx", document.ToArray(), true);
            var step = Step(new WordTextReplace { ListId = library.ID.ToString(), ListItem = file.Item.ID, OldValue = "name", NewValue = "Ann", MatchCase = 0, ReplaceMode = 0 });

            Run(new Behind(step, "ExecuteInternal"));

            using (var word = WordprocessingDocument.Open(library.RootFolder.Files["Letter.docx"].OpenBinaryStream(), false))
                Assert.Equal("Dear Ann, hello Ann.", word.MainDocumentPart.Document.Body.InnerText);
        }

        [Fact]
        public void MailStepSendsThroughTheOutgoingServer()
        {
            var web = Start();
            var app = HostRuntime.Site.WebApplication;
            var listener = new TcpListener(IPAddress.Any, 0);
            listener.Start();
            app.OutboundMailServiceInstance = new Microsoft.SharePoint.Administration.SPOutboundMailServiceInstance();
            app.OutboundMailPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            app.OutboundMailSenderAddress = "sharepoint@example.test";
            var mail = Task.Run(() => ReceiveOneMail(listener));
            var step = Step(new SendEmailWithAttachments { ToEmailHeader = new ArrayList { "CONTOSO\\ann" }, Subject = "Review", Body = "<b>Please review</b>" });

            Run(new Behind(step, "SendMail"));

            Assert.True(mail.Wait(10000));
            listener.Stop();
            Assert.Contains("RCPT TO:<ann@example.test>", mail.Result);
            Assert.Contains("Subject: Review", mail.Result);
            Assert.Contains(History(web), h => h == "The email has been successfully sent");
        }

        /// <summary>A one-message SMTP sink: the session as the client sent it.</summary>
        private static string ReceiveOneMail(TcpListener listener)
        {
            using (var client = listener.AcceptTcpClient())
            using (var stream = client.GetStream())
            {
                var reader = new StreamReader(stream, Encoding.ASCII);
                var writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
                var session = new StringBuilder();
                writer.WriteLine("220 sink");
                for (var line = reader.ReadLine(); line != null; line = reader.ReadLine())
                {
                    session.AppendLine(line);
                    if (line.StartsWith("DATA")) writer.WriteLine("354 go");
                    else if (line == ".") writer.WriteLine("250 queued");
                    else if (line.StartsWith("QUIT")) { writer.WriteLine("221 bye"); break; }
                    else if (line.StartsWith("EHLO") || line.StartsWith("HELO") || line.StartsWith("MAIL") || line.StartsWith("RCPT")) writer.WriteLine("250 ok");
                }
                return session.ToString();
            }
        }

        [Fact]
        public void DirectoryStepAsksTheDomainsLdapServer()
        {
            Start();
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var request = Task.Run(() =>
            {
                using (var client = listener.AcceptTcpClient())
                {
                    var buffer = new byte[1];
                    return client.GetStream().Read(buffer, 0, 1) == 1 ? buffer[0] : -1;
                }
            });
            var step = Step(new GetADGroupsWhereMemberOf { Domain = "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port, UserName = "ann" });

            Assert.ThrowsAny<Exception>(() => Run(new Behind(step, "DoWork")));

            Assert.True(request.Wait(10000));
            listener.Stop();
            Assert.Equal(0x30, request.Result);
        }

        [Fact]
        public void InfoPathStepSavesTheFormAsPdf()
        {
            var web = Start();
            var forms = web.Lists[web.Lists.Add("Forms", "", SPListTemplateType.DocumentLibrary)];
            var output = web.Lists[web.Lists.Add("Output", "", SPListTemplateType.DocumentLibrary)];
            var form = forms.RootFolder.Files.Add("Order.xml", Encoding.UTF8.GetBytes("<my:order xmlns:my='urn:x'><my:customer>Ann</my:customer><my:total>12</my:total></my:order>"), true);
            var step = Step(new ConvertInfoPathToPDF { SourceList = forms.ID.ToString(), SourceItem = web.Url + "/" + form.Url, DestinationList = output.ID.ToString() });

            Run(new Behind(step, "RunWithElevatedPrivileges"));

            var pdf = Encoding.ASCII.GetString(output.RootFolder.Files["Order.pdf"].OpenBinary());
            Assert.StartsWith("%PDF-1.4", pdf);
            Assert.Contains("(customer: Ann)", pdf);
        }
        [Fact]
        public void FaxStepQueuesTheAttachmentsThatExistOnTheFaxServer()
        {
            Start();
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "order");
            var server = "fax" + Guid.NewGuid().ToString("N");
            var step = Step(new SendFaxWithAttachments { FaxServerName = server, RecipientFaxNumber = "+1555", RecipientName = "Ann", FaxSubject = "Order", Attachments = file + "\n" + file + ".missing" });

            Run(new Behind(step, "ExecuteInternal"));

            var jobs = File.ReadAllLines(Path.Combine(Path.GetTempPath(), "Fax", server, "jobs.txt"));
            Assert.Equal("+1555\tAnn\tOrder\t" + Path.GetFileName(file), Assert.Single(jobs).Substring(33));
            Assert.True(File.Exists(file));
        }
    }
}
