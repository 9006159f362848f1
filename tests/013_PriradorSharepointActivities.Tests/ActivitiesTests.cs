using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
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
using Prirador.Tests.Common;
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

        /// <summary>The workflow context a designer rule hands a condition.</summary>
        private static WorkflowContext Context()
        {
            var context = new WorkflowContext();
            context.Initialize(properties);
            return context;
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
                try { step.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null).Invoke(step, null); }
                catch (TargetInvocationException ex) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); }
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

            // The list's own receiver refuses every save of the item: the batch's failure reaches the workflow.
            item.ParentList.EventReceivers.Add(SPEventReceiverType.ItemUpdating, typeof(RefuseUpdate).Assembly.FullName, typeof(RefuseUpdate).FullName);
            step = Step(new AddPermissionAssignment { ListId = item.ParentList.ID.ToString(), ListItem = item.ID, UserName = "CONTOSO\\ann", PermissionLevel = "Read" });
            Assert.Throws<SPException>(() => Run(step));
        }

        /// <summary>A list's receiver that refuses every change of an item.</summary>
        public class RefuseUpdate : SPItemEventReceiver
        {
            public override void ItemUpdating(SPItemEventProperties properties) { properties.Cancel = true; }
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
        public void CreateItemStepSavesAnItemWithoutBulkValues()
        {
            var web = Start();
            var step = Step(new CreateListItemExtended { ListUrl = web.Url + "/Lists/Reviews" });

            Run(new Behind(step, "ExtendPermissions"));

            Assert.Equal(2, properties.Item.ParentList.ItemCount);
            Assert.NotEqual(0, step.NewItemId);
        }

        [Fact]
        public void NavigationLinkStepFindsTheHeadingByName()
        {
            var web = Start();
            var heading = web.Navigation.QuickLaunch.AddAsLast(new Microsoft.SharePoint.Navigation.SPNavigationNode("Projects", "", false));
            var step = Step(new CreateNavigationLink { Url = "/Lists/Reviews", UrlDescription = "Reviews", Heading = "Projects" });

            Run(new Behind(step, "Run"));

            Assert.Equal("Reviews", Assert.Single(heading.Children).Title);
        }

        [Fact]
        public void MasterPageStepGivesTheRootWebAServerRelativeUrl()
        {
            var web = Start();
            var step = Step(new SetMasterPage { MasterPageRelativeUrl = "_catalogs/masterpage/custom.master", MasterPageType = 3 });

            Run(new Behind(step, "Execute"));

            Assert.Equal("/_catalogs/masterpage/custom.master", web.MasterUrl);
            Assert.Equal("/_catalogs/masterpage/custom.master", web.CustomMasterUrl);
        }

        [Fact]
        public void ImportCsvStepAddsOneItemARow()
        {
            var web = Start();
            var list = web.Lists[web.Lists.Add("People", "", SPListTemplateType.GenericList)];
            list.Fields.Add("City", SPFieldType.Text, false);
            var files = FilesFolder();
            var csv = files[0];
            File.WriteAllText(csv, "Title;City\r\nAnn;\"Oslo; Norway\"\r\nBob;Rome\r\n");
            File.WriteAllText(files[1], "Title;City\r\nEve;Lima\r\n");
            var step = Step(new ImportCSVFile { ListUrl = web.Url + "/Lists/People", CsvFileUrl = csv, Delimiter = ";", Quote = "\"" });

            Run(new Behind(step, "Run"));

            Assert.Equal(new[] { "Ann|Oslo; Norway", "Bob|Rome" }, list.Items.Select(i => i["Title"] + "|" + i["City"]));
            Assert.Throws<NotSupportedException>(() => Run(new Behind(Step(new ImportCSVFile { ListUrl = web.Url + "/Lists/People", CsvFileUrl = files[1], Delimiter = ";", Quote = "\"" }), "Run")));
        }

        /// <summary>The attachment list names a file in the farm's files folder, and a server file outside it by path and by file: address: only the first is attached.</summary>
        [Fact]
        public void UploadStepAttachesServerFilesOnlyFromTheFilesFolder()
        {
            var web = Start();
            var files = FilesFolder();
            var item = properties.Item;
            var step = Step(new UploadAttachments { ListItemUrl = web.Url + "/" + item.Url, Attachments = files[0] + "\n" + files[1] + "\n" + new Uri(files[1]).AbsoluteUri });

            Run(new Behind(step, "RunWorkflow"));

            Assert.Equal(new[] { "order.txt" }, item.ParentList.GetItemById(item.ID).Attachments.Cast<string>());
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
        public void ResizeImageStepWritesTheResizedPicture()
        {
            var web = Start();
            var library = web.Lists[web.Lists.Add("Photos", "", SPListTemplateType.DocumentLibrary)];
            var png = new MemoryStream();
            using (var bitmap = new System.Drawing.Bitmap(40, 20)) bitmap.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            var file = library.RootFolder.Files.Add("Logo.png", png.ToArray(), true);
            var step = Step(new ResizeImage { ListItemUrl = web.Url + "/" + file.Url, NewWidth = 20, NewHeight = 10, SmartCropping = false });

            Run(new Behind(step, "DoExecute"));

            using (var image = System.Drawing.Image.FromStream(new MemoryStream(library.RootFolder.Files["Logo.png"].OpenBinary())))
                Assert.Equal(new System.Drawing.Size(20, 10), image.Size);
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
            var files = FilesFolder();
            var step = Step(new SendEmailWithAttachments { ToEmailHeader = new ArrayList { "CONTOSO\\ann" }, Subject = "Review", Body = "<b>Please review</b>", Attachments = files[0] + "\n" + files[1] });

            Run(new Behind(step, "SendMail"));

            Assert.True(mail.Wait(10000));
            listener.Stop();
            Assert.Contains("RCPT TO:<ann@example.test>", mail.Result);
            Assert.Contains("Subject: Review", mail.Result);
            Assert.Contains("order.txt", mail.Result);
            Assert.DoesNotContain(Path.GetFileName(files[1]), mail.Result);
            Assert.Contains(History(web), h => h == "The email has been successfully sent");
        }

        /// <summary>A file in the farm's files folder (a new folder under temp) and a server file outside it.</summary>
        private static string[] FilesFolder()
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            Microsoft.SharePoint.Administration.SPFarm.Local.Properties["PriradorActivities.FilesFolder"] = folder;
            var inside = Path.Combine(folder, "order.txt");
            File.WriteAllText(inside, "order");
            var outside = Path.GetTempFileName();
            File.WriteAllText(outside, "server file");
            return new[] { inside, outside };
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
            var files = FilesFolder();
            var file = files[0];
            var server = "fax" + Guid.NewGuid().ToString("N");
            var step = Step(new SendFaxWithAttachments { FaxServerName = server, RecipientFaxNumber = "+1555", RecipientName = "Ann", FaxSubject = "Order", Attachments = file + "\n" + file + ".missing\n" + files[1] });

            Run(new Behind(step, "ExecuteInternal"));

            var jobs = File.ReadAllLines(Path.Combine(Path.GetTempPath(), "Fax", server, "jobs.txt"));
            Assert.Equal("+1555\tAnn\tOrder\t" + Path.GetFileName(file), Assert.Single(jobs).Substring(33));
            Assert.True(File.Exists(file));
            Assert.Throws<ArgumentException>(() => Run(new Behind(Step(new SendFaxWithHttpAttachment { FaxServerName = server, RecipientFaxNumber = "+1555", RecipientName = "Ann", FaxSubject = "Order", AttachmentWebUrl = new Uri(files[1]).AbsoluteUri }), "ExecuteInternal")));
        }

        /// <summary>The fax steps' attachment by http address: the answer is closed once its file is read, in the step with one attachment and in the step with a list.</summary>
        [Fact]
        public void FaxStepsCloseTheDownloadedAttachment()
        {
            Start();
            FilesFolder();
            var server = "fax" + Guid.NewGuid().ToString("N");
            var url = "http://" + server + ".example.test/order.txt";
            WebRequest.RegisterPrefix("http://" + server + ".example.test/", new Download());
            Download.Closed = 0;

            Run(new Behind(Step(new SendFaxWithHttpAttachment { FaxServerName = server, RecipientFaxNumber = "+1555", RecipientName = "Ann", FaxSubject = "Order", AttachmentWebUrl = url }), "ExecuteInternal"));
            Run(new Behind(Step(new SendFaxWithAttachments { FaxServerName = server, RecipientFaxNumber = "+1555", RecipientName = "Ann", FaxSubject = "Order", Attachments = url }), "ExecuteInternal"));

            Assert.Equal(2, File.ReadAllLines(Path.Combine(Path.GetTempPath(), "Fax", server, "jobs.txt")).Length);
            Assert.Equal(2, Download.Closed);
        }

        /// <summary>An http address whose answer is a small file and counts its closes.</summary>
        private sealed class Download : IWebRequestCreate
        {
            public static int Closed;
            public WebRequest Create(Uri uri) { return new Request(uri); }

            private sealed class Request : WebRequest
            {
                private readonly Uri uri;
                public Request(Uri uri) { this.uri = uri; }
                public override ICredentials Credentials { get; set; }
                public override WebResponse GetResponse() { return new Response(uri); }
            }

            private sealed class Response : WebResponse
            {
                private readonly Uri uri;
                public Response(Uri uri) { this.uri = uri; }
                public override WebHeaderCollection Headers { get { return new WebHeaderCollection(); } }
                public override Uri ResponseUri { get { return uri; } }
                public override Stream GetResponseStream() { return new MemoryStream(Encoding.ASCII.GetBytes("order")); }
                public override void Close() { Closed++; }
            }
        }

        /// <summary>A one-session line server on a loopback port (POP3, FTP): greets, answers each line it gets, and returns the session.</summary>
        private static Task<string> LineServer(string greeting, Func<string, string> reply, out int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            return Task.Run(() =>
            {
                using (var client = listener.AcceptTcpClient())
                using (var stream = client.GetStream())
                {
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    var writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
                    var session = new StringBuilder();
                    writer.WriteLine(greeting);
                    for (var line = reader.ReadLine(); line != null; line = reader.ReadLine())
                    {
                        session.AppendLine(line);
                        writer.WriteLine(reply(line));
                        if (line.StartsWith("QUIT")) break;
                    }
                    listener.Stop();
                    return session.ToString();
                }
            });
        }

        [Fact]
        public void ReceiveEmailStepReadsTheFirstMailAndDeletesIt()
        {
            var web = Start();
            int port;
            var mail = "From: Alice <alice@example.test>\r\nTo: box@example.test\r\nSubject: Order 7\r\n\r\nShip it.";
            var server = LineServer("+OK ready", line => line.StartsWith("STAT") ? "+OK 1 " + mail.Length : line.StartsWith("UIDL") ? "+OK\r\n1 u1\r\n." : line.StartsWith("RETR") ? "+OK\r\n" + mail + "\r\n." : "+OK", out port);
            var step = Step(new ReceiveEmail { Pop3Host = "127.0.0.1", Pop3Port = port, Pop3User = "box", Pop3Password = "secret" });

            Run(new Behind(step, "ReceiveEmailElevated"));

            Assert.True(step.HasEmail);
            Assert.Equal("alice@example.test", step.FromEmailHeader);
            Assert.Equal("Order 7", step.Subject);
            Assert.Equal("Ship it.", step.Body.Trim());
            Assert.True(server.Wait(10000));
            Assert.Contains("PASS secret\nSTAT\nUIDL\nRETR 1\nDELE 1\nQUIT", server.Result.Replace("\r", ""));
        }

        [Fact]
        public void FtpStepMakesTheDirectory()
        {
            var web = Start();
            int port;
            var server = LineServer("220 ready", line => line.StartsWith("USER") ? "331 password" : line.StartsWith("PASS") ? "230 in" : line.StartsWith("PWD") ? "257 \"/\"" :
                line.StartsWith("MKD") ? "257 \"" + line.Substring(4) + "\" created" : line.StartsWith("QUIT") ? "221 bye" : line.StartsWith("SYST") ? "215 UNIX" : line.StartsWith("CWD") ? "250 ok" : "200 ok", out port);
            var step = Step(new CreateFtpDirectory { FtpHost = "127.0.0.1", FtpPort = port, Path = "Reports", DirectoryName = "2026", FtpUser = "ftp", FtpPassword = "secret" });

            Run(new Behind(step, "executeIt"));

            Assert.True(server.Wait(10000));
            Assert.Matches("MKD /?Reports/2026", server.Result);
            Assert.Contains(History(web), h => h.Contains("created"));
        }

        [Fact]
        public void HttpStepsPostGetAndReadTheAnswer()
        {
            var web = Start();
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            var requests = new System.Collections.Concurrent.ConcurrentQueue<string>();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    var context = listener.GetContext();
                    var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    requests.Enqueue(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " " + body);
                    context.Response.StatusCode = context.Request.Url.AbsolutePath == "/missing" ? 404 : 200;
                    var answer = Encoding.UTF8.GetBytes(context.Request.Url.AbsolutePath == "/missing" ? "no such page" : "<html>Hello</html>");
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                    context.Response.Close();
                }
            });
            try
            {
                Run(new Behind(Step(new SendHttpPost { WebUrl = url + "orders", PostData = "id=7" }), "Default"));
                var html = Step(new ReceiveHtml { WebUrl = url + "page" });
                Run(new Behind(html, "InnerExecute"));
                var put = Step(new WebRequestActivity { WebUrl = url + "orders/7", Method = "put", PostData = "shipped" });
                Run(new Behind(put, "ExecActivity"));
                var missing = Step(new WebRequestActivity { WebUrl = url + "missing", Method = "GET" });
                Run(new Behind(missing, "ExecActivity"));
                var files = FilesFolder();
                Run(new Behind(Step(new WebRequestActivity { WebUrl = url + "files", Mode = 1, PostData = files[0] }), "ExecActivity"));
                Assert.Throws<NotSupportedException>(() => Run(new Behind(Step(new WebRequestActivity { WebUrl = url + "files", Mode = 1, PostData = files[1] }), "ExecActivity")));

                Assert.Equal(new[] { "POST /orders id=7", "GET /page ", "PUT /orders/7 shipped", "GET /missing ", "POST /files order" }, requests.ToArray());
                Assert.Equal("<html>Hello</html>", html.Html);
                Assert.Equal(200, put.HttpStatusCode);
                Assert.Equal(404, missing.HttpStatusCode);
                Assert.Equal("no such page", missing.Response);
            }
            finally { listener.Close(); }
        }

        /// <summary>The directory steps against slapd, each after a SetActiveDirectoryAuthentication in its sequence (as a workflow sets the account).</summary>
        [Fact]
        public void DirectoryStepsReadAndChangeTheDirectory()
        {
            Start();
            using (var ldap = new Slapd())
            {
                var domain = "127.0.0.1:" + ldap.Port;
                var sequence = new SequenceActivity();
                sequence.Activities.Add(new SetActiveDirectoryAuthentication { UserName = "cn=admin,dc=example,dc=org", Password = "secret" });
                Func<BaseSharepointActivity, string, BaseSharepointActivity> run = (step, method) => { sequence.Activities.Add(Step(step)); Run(new Behind(step, method)); return step; };
                Func<string, System.DirectoryServices.SearchResult> find = filter => new System.DirectoryServices.DirectorySearcher(new System.DirectoryServices.DirectoryEntry(
                    "LDAP://" + domain + "/dc=example,dc=org", "cn=admin,dc=example,dc=org", "secret", System.DirectoryServices.AuthenticationTypes.None), filter).FindOne();
                var work = Task.Run(() =>
                {
                    Assert.Equal("ann@example.org", ((GetUserEmailFromAD)run(new GetUserEmailFromAD { Domain = domain, UserName = "ann" }, "getEmailFromAD")).OutputText);
                    Assert.Equal("Lee", ((GetUserCustomAttributeFromAD)run(new GetUserCustomAttributeFromAD { Domain = domain, UserName = "EXAMPLE\\ann", AttributeName = "sn" }, "getCustomAttribute")).OutputText);
                    Assert.Equal(new[] { "Buyers" }, ((GetADGroupsWhereMemberOf)run(new GetADGroupsWhereMemberOf { Domain = domain, UserName = "ann", GroupNameStyle = 1 }, "DoWork")).OutputResult.Cast<string>());
                    Assert.Equal("Buyer", ((GetUserTitleFromAD)run(new GetUserTitleFromAD { Domain = domain, UserName = "ann" }, "getTitleFromAD")).OutputText);
                    Assert.Equal("Ann Lee", ((GetUserDisplayNameFromAD)run(new GetUserDisplayNameFromAD { Domain = domain, UserName = "ann" }, "executeIt")).OutputText);
                    Assert.Equal("Purchasing", ((GetUserDepartmentFromAD)run(new GetUserDepartmentFromAD { Domain = domain, UserName = "ann" }, "getDepartmentFromAD")).OutputText);
                    Assert.Equal("uid=bob,ou=Staff,dc=example,dc=org", ((GetUserManagerFromAD)run(new GetUserManagerFromAD { Domain = domain, UserName = "ann" }, "getManagerFromAD")).OutputText);
                    var context = sequence.Activities.OfType<GetUserEmailFromAD>().Single().__Context;
                    var item = properties.Item;
                    // IsUserPartOfADGroup runs under HostingEnvironment.Impersonate, which Mono does not implement.
                    Assert.True(UserConditions.IsMemberExistInAD(context, item.ParentList.ID.ToString(), item.ID, "ann", domain));
                    Assert.False(UserConditions.IsMemberExistInAD(context, item.ParentList.ID.ToString(), item.ID, "nobody", domain));
                    run(new AddUserToGroupAD { Domain = domain, UserName = new ArrayList { "bob" }, GroupPath = "Sellers" }, "AddUsersToGroups");
                    Assert.Contains("uid=bob,ou=Staff,dc=example,dc=org", find("(cn=Sellers)").Properties["member"].Cast<string>());
                    run(new DisableUserAccountInAD { Domain = domain, UserName = "ann" }, "ExecuteInternal");
                    Assert.Equal("514", Convert.ToString(find("(uid=ann)").Properties["userAccountControl"][0]));
                    run(new EnableUserAccountInAD { Domain = domain, UserName = "ann" }, "SetUserAccountAsEnabled");
                    Assert.Equal("512", Convert.ToString(find("(uid=ann)").Properties["userAccountControl"][0]));
                    run(new MoveUserIntoOU { Domain = domain, UserName = "ann", OrganizationalUnit = "ou=Archive,dc=example,dc=org" }, "Execute");
                    Assert.Contains("ou=Archive", find("(uid=ann)").Path);
                    run(new DeleteUserFromActiveDirectory { Domain = domain, UserName = new ArrayList { "bob" } }, "DoWork");
                    Assert.Null(find("(uid=bob)"));
                });
                Assert.True(work.Wait(120000), "the directory steps did not finish");
            }
        }

        /// <summary>A condition of each class from the host's workflow page, on an item of Tasks (seed.xml): its result, or its failure and history entry.</summary>
        [Fact]
        public void ConditionsRunFromTheWorkflowPage()
        {
            Func<string, string, string> run = (type, condition) => HostSite.Get("/WorkflowPage.aspx?step=Prirador.Sharepoint.Activities." + type +
                ",+Prirador.Sharepoint.Activities&list=Tasks&ID=1&condition=" + condition);

            Assert.Contains("IsWorkflowRunning(workflowName, targetListId, targetListItem)", HostSite.Get("/WorkflowPage.aspx"));
            Assert.Contains("UserConditions.IsUserPartOfSharepointGroup: True", run("UserConditions", "IsUserPartOfSharepointGroup&value=HOST%5Calice&value=Members"));
            Assert.Contains("ListConditons.DoesFolderExist: True", run("ListConditons", "DoesFolderExist&value=" + HostSite.Url + "/Documents"));
            Assert.Contains("ArrayConditions.Contains: False", run("ArrayConditions", "Contains&value=a,b&value=c"));
            Assert.Contains("ArgumentOutOfRangeException: Could not resolve permission", run("ListConditons", "DoesUserHavePermissions&value=HOST%5Calice&value=Editor"));
            Assert.Contains("Could not resolve permission", HostSite.Get("/ListPage.aspx?list=Workflow%20History"));
        }

        /// <summary>The file conditions on a document of Docs: the same name in another library, its check-out, and the item and folder addresses given.</summary>
        [Fact]
        public void FileConditionsLookAtTheAddressesTheyAreGiven()
        {
            var web = Start();
            Func<string, SPList> library = title => web.Lists[web.Lists.Add(title, "", SPListTemplateType.DocumentLibrary)];
            var docs = library("Docs");
            var archive = library("Archive");
            var empty = library("Empty");
            var file = docs.RootFolder.Files.Add("Plan.txt", Encoding.UTF8.GetBytes("plan"), true);
            var copy = archive.RootFolder.Files.Add("Plan.txt", Encoding.UTF8.GetBytes("plan"), true);
            var context = Context();
            string id = docs.ID.ToString(), archiveUrl = web.Url + "/" + archive.RootFolder.Url;
            var item = file.Item.ID;

            Assert.True(ListConditons.IsItemExist(context, id, item, archiveUrl));
            Assert.False(ListConditons.IsItemExist(context, id, item, web.Url + "/" + empty.RootFolder.Url));
            Assert.False(ListConditons.IsItemExist(context, id, item, web.Url + "/" + properties.Item.ParentList.RootFolder.Url)); // not a library
            Assert.False(ListConditons.IsCurrentItemCheckedOut(context, id, item));
            file.CheckOut();
            Assert.True(ListConditons.IsCurrentItemCheckedOut(context, id, item));
            Assert.True(ListConditons.IsItemCheckedOut(context, id, item, web.Url + "/" + file.Url));
            Assert.False(ListConditons.IsItemCheckedOut(context, id, item, web.Url + "/" + copy.Url));
            Assert.True(ListConditons.IsItemExistExtended(context, id, item, web.Url + "/" + copy.Url));
            Assert.False(ListConditons.IsItemExistExtended(context, id, item, archiveUrl + "/Missing.txt"));
            Assert.True(ListConditons.DoesFolderExist(context, id, item, archiveUrl));
            Assert.False(ListConditons.DoesFolderExist(context, id, item, archiveUrl + "/Missing"));
        }

        /// <summary>Ann given Contribute on the item and a document: role and permission names, and a SharePoint group's members.</summary>
        [Fact]
        public void PermissionConditionsResolveRolesPermissionNamesAndGroupMembers()
        {
            var web = Start();
            var item = properties.Item;
            var id = item.ParentList.ID.ToString();
            var docs = web.Lists[web.Lists.Add("Docs", "", SPListTemplateType.DocumentLibrary)];
            var file = docs.RootFolder.Files.Add("Plan.txt", Encoding.UTF8.GetBytes("plan"), true);
            Run(Step(new AddPermissionAssignment { ListId = id, ListItem = item.ID, UserName = "CONTOSO\\ann", PermissionLevel = "Contribute" }));
            Run(Step(new AddPermissionAssignment { ListId = docs.ID.ToString(), ListItem = file.Item.ID, UserName = "CONTOSO\\ann", PermissionLevel = "Contribute" }));
            var context = Context();

            Assert.True(ListConditons.DoesUserHavePermissions(context, id, item.ID, "CONTOSO\\ann", "EditListItems"));
            Assert.False(ListConditons.DoesUserHavePermissions(context, id, item.ID, "CONTOSO\\ann", "ManageLists"));
            Assert.Throws<ArgumentOutOfRangeException>(() => ListConditons.DoesUserHavePermissions(context, id, item.ID, "CONTOSO\\ann", "Editor"));
            Assert.True(ListConditons.DoesUserHavePermissionsEx(context, id, item.ID, "CONTOSO\\ann", "EditListItems", web.Url + "/" + file.Url));
            Assert.Throws<ArgumentException>(() => ListConditons.DoesUserHavePermissionsEx(context, id, item.ID, "CONTOSO\\ann", "Contribute", web.Url + "/" + file.Url));
            Assert.True(UserConditions.IsUserRoleAssigned(context, id, item.ID, "Contribute", "CONTOSO\\ann"));
            Assert.False(UserConditions.IsUserRoleAssigned(context, id, item.ID, "Full Control", "CONTOSO\\ann"));
            Assert.False(UserConditions.IsUserRoleAssigned(context, id, item.ID, "Contribute", ""));
            web.SiteGroups.Add("Buyers", web.CurrentUser, null, "");
            web.SiteGroups["Buyers"].AddUser(web.SiteUsers["CONTOSO\\ann"]);
            Assert.True(UserConditions.IsUserPartOfSharepointGroup(context, id, item.ID, "contoso\\ANN", "Buyers"));
            Assert.False(UserConditions.IsUserPartOfSharepointGroup(context, id, item.ID, web.CurrentUser.LoginName, "Buyers"));
            Assert.False(UserConditions.IsUserPartOfSharepointGroup(context, id, item.ID, "CONTOSO\\ann", ""));
        }

        /// <summary>An "Approval" workflow on the item: running (whatever other flags it has) on that item only; an unknown name fails into the history.</summary>
        [Fact]
        public void WorkflowRunningConditionLooksForARunningInstanceOfTheNamedAssociation()
        {
            var web = Start();
            var item = properties.Item;
            var list = item.ParentList;
            var id = list.ID.ToString();
            var other = list.AddItem();
            other.Update();
            var association = new SPWorkflowAssociation { Name = "Approval" };
            list.WorkflowAssociations.Add(association);
            var workflow = web.Site.WorkflowManager.StartWorkflow(item, association, "");
            var context = Context();

            workflow.InternalState = SPWorkflowState.Running | SPWorkflowState.HasNewEvents;
            Assert.True(ListConditons.IsWorkflowRunning(context, id, other.ID, "Approval", id, item.ID));
            Assert.False(ListConditons.IsWorkflowRunning(context, id, item.ID, "Approval", id, other.ID));
            workflow.InternalState = SPWorkflowState.Completed;
            Assert.False(ListConditons.IsWorkflowRunning(context, id, other.ID, "Approval", id, item.ID));
            Assert.Throws<Exception>(() => ListConditons.IsWorkflowRunning(context, id, item.ID, "Review", id, item.ID));
            Assert.Contains(History(web), h => h.Contains("Couldn't find SPWorkflowAssociation by 'Review' in list 'Reviews'"));
        }
    }
}
