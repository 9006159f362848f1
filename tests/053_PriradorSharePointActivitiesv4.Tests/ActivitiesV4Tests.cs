using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Prirador.SharePoint.Activities.v4.ServiceModel.Model.EmailProcessing.Request;
using Prirador.SharePoint.Activities.v4.ServiceModel.Model.InfoPathProcessing.Request;
using Prirador.SharePoint.Activities.v4.ServiceModel.Model.ListProcessing.Request;
using Prirador.SharePoint.Activities.v4.ServiceModel.Model.ListProcessing.Response;
using Prirador.SharePoint.Activities.v4.ServiceModel.Model.OfficeProcessing.Request;
using Prirador.SharePoint.Activities.v4.ServiceModel.Model.PermissionsProcessing.Request;
using Prirador.SharePoint.Activities.v4.ServiceModel.Model.StringProcessing.Request;
using Prirador.SharePoint.Activities.v4.ServiceModel.Services;
using Prirador.Tests.Common;
using SharePointHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Prirador.SharePoint.Activities.v4.Tests
{
    /// <summary>
    /// The kit's services on the host's farm. Each service checks the licence in its constructor, which refuses here:
    /// the tests of the jobs begin behind it, on a service made without its constructor.
    /// </summary>
    public class ActivitiesV4Tests
    {
        private static readonly string HostRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "Host");
        private const string SiteUrl = "http://127.0.0.1:8080";

        private static SPWeb Start()
        {
            HostRuntime.Start(HostRoot, SiteUrl);
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", Path.GetFullPath(HostRoot) + Path.DirectorySeparatorChar);
            var web = HostRuntime.Site.RootWeb;
            SPContext.Current = new SPContext(HostRuntime.Site, web);
            HttpContext.Current = new HttpContext(new HttpRequest("", SiteUrl + "/_vti_bin/Prirador.SharePoint.Activities.v4/ListProcessing.svc", ""), new HttpResponse(new StringWriter()));
            return web;
        }

        /// <summary>The service past its constructor's licence check.</summary>
        private static T Behind<T>() { return (T)FormatterServices.GetUninitializedObject(typeof(T)); }

        private static SPList List(SPWeb web, string title, SPListTemplateType template = SPListTemplateType.GenericList)
        {
            return web.Lists[web.Lists.Add(title, "", template)];
        }

        [Fact]
        public void UnlicensedServiceRefusesWithTheExpiredMessage()
        {
            Start();
            var ex = Assert.ThrowsAny<Exception>(() => new StringProcessing());
            Assert.Contains("Your License of Prirador Workflow Activites Kit is expired", (ex.InnerException ?? ex).Message);
        }

        [Fact]
        public void SplitGivesTheParts()
        {
            Assert.Equal(new[] { "a", "b" }, Behind<StringProcessing>().Split(new SplitRequestModel { SourceString = "a;b", SeparateSymbols = ";" }));
        }

        [Fact]
        public void BadRequestIsRefusedBeforeTheWork()
        {
            var ex = Assert.ThrowsAny<ArgumentException>(() => Behind<StringProcessing>().Split(new SplitRequestModel { SeparateSymbols = ";" }));
            Assert.Contains("SourceString", ex.Message);
        }

        [Fact]
        public void CreateItemThenGetListItemsHoldsIt()
        {
            var web = Start();
            var list = List(web, "Orders");
            var info = new SerializationInfo(typeof(ListItemModel), new FormatterConverter());
            info.AddValue("Title", "Order 7");
            var definition = (ListItemModel)typeof(ListItemModel).GetConstructor(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, new[] { typeof(SerializationInfo), typeof(StreamingContext) }, null)
                .Invoke(new object[] { info, new StreamingContext() });
            var service = Behind<ListProcessing>();
            var id = service.CreateItem(new CreateItemRequestModel { SiteURL = SiteUrl, TargetList = "Orders", ItemDefinition = definition, TriggerEvent = true });
            Assert.Equal("Order 7", list.GetItemById(id).Title);
            var items = service.GetListItems(new ListItemsRequestModel { SiteURLs = SiteUrl, TargetList = "Orders", CamlQuery = "<View />" });
            Assert.Equal(1, items.ItemCount);
            Assert.Equal("Order 7", items.ItemCollection[0].FieldValuesDictionary["Title"]);
        }

        [Fact]
        public void CopyItemLandsInTheListOfTheDestinationSite()
        {
            var web = Start();
            var item = List(web, "Orders").AddItem();
            item["Title"] = "Order 8";
            item.Update();
            var archive = HostRuntime.Site.WebApplication.Sites.Add(SiteUrl + "/sites/archive", "", "").RootWeb;
            var target = List(archive, "Orders");
            Behind<ListProcessing>().CopyMoveItem(new CopyMoveItemRequestModel { SourceURL = SiteUrl, DestinationURL = SiteUrl + "/sites/archive", SourceList = "Orders", DestinationList = "Orders", ItemID = item.ID });
            Assert.Equal("Order 8", Assert.Single(target.Items.Cast<SPListItem>()).Title);
        }

        [Fact]
        public void AddedUserIsMemberOfTheGroup()
        {
            var web = Start();
            web.SiteGroups.Add("Approvers", web.SiteUsers.First(), null, "");
            // The web's groups are those with a permission level on it.
            var assignment = new SPRoleAssignment(web.SiteGroups["Approvers"]);
            assignment.RoleDefinitionBindings.Add(web.RoleDefinitions["Contribute"]);
            web.RoleAssignments.Add(assignment);
            var login = web.EnsureUser("CONTOSO\\ann").LoginName;
            var service = Behind<PermissionsProcessing>();
            var request = new AddRemoveUserRequestModel { SiteUrl = SiteUrl, Group = "Approvers", User = login };
            Assert.False(service.IsUserMemberOfSharePointGroup(request));
            service.AddUserToSharePointGroup(request);
            Assert.True(service.IsUserMemberOfSharePointGroup(new AddRemoveUserRequestModel { SiteUrl = SiteUrl, Group = "Approvers", User = login }));
        }

        [Fact]
        public void MailWithItsAttachmentReachesTheSink()
        {
            var web = Start();
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            SPFarm.Local.Properties["PriradorActivities.FilesFolder"] = folder;
            var attachment = Path.Combine(folder, "week.txt");
            File.WriteAllText(attachment, "all well");
            var outside = Path.GetTempFileName();
            HostRuntime.Site.WebApplication.OutboundMailServiceInstance = new SPOutboundMailServiceInstance();
            var listener = new TcpListener(IPAddress.Any, 25);
            listener.Start();
            try
            {
                var mail = Task.Run(() => ReceiveOneMail(listener));
                Behind<EmailProcessing>().SendEmailWithAttachments(new EmailWithAttachmentsModel
                {
                    CurrentSiteURL = SiteUrl, To = new Collection<string> { "ann@example.test" }, From = "kit@example.test",
                    Subject = "Weekly", Body = "See the report", Attachments = attachment + ";" + outside
                });
                Assert.True(mail.Wait(10000));
                Assert.Contains("RCPT TO:<ann@example.test>", mail.Result);
                Assert.Contains("Subject: Weekly", mail.Result);
                Assert.Contains("week.txt", mail.Result);
                Assert.Contains(Convert.ToBase64String(Encoding.UTF8.GetBytes("all well")), mail.Result);
                Assert.DoesNotContain(Path.GetFileName(outside), mail.Result);
            }
            finally { listener.Stop(); }
        }

        [Fact]
        public void WordTextReplaceReplacesTheText()
        {
            var web = Start();
            var library = List(web, "Contracts", SPListTemplateType.DocumentLibrary);
            var file = library.RootFolder.Files.Add("offer.docx", Docx("Dear CUSTOMER, thank you."), true);
            Behind<OfficeProcessing>().WordTextReplace(new WordTextReplaceModel { SiteURL = SiteUrl, TargetList = library.ID.ToString(), ItemID = file.Item.ID, OldValue = "CUSTOMER", NewValue = "Ann", MatchCase = 1 });
            using (var doc = WordprocessingDocument.Open(new MemoryStream(library.RootFolder.Files["offer.docx"].OpenBinary()), false))
                Assert.Equal("Dear Ann, thank you.", doc.MainDocumentPart.Document.Body.InnerText);
        }

        [Fact]
        public void ConvertInfoPathTaskAddsOneTask()
        {
            var web = Start();
            var forms = List(web, "Forms", SPListTemplateType.DocumentLibrary);
            forms.RootFolder.Files.Add("request.xml", Encoding.UTF8.GetBytes("<my:form xmlns:my='urn:x' />"), true);
            List(web, "Pdfs", SPListTemplateType.DocumentLibrary);
            Behind<InfoPathProcessing>().CreateConvertInfoPathTask(new ConvertInfoPathTaskModel
            {
                SourceSiteURL = SiteUrl, SourceList = "Forms", SourceItem = "Forms/request.xml", DestinationSite = SiteUrl, DestinationList = "Pdfs", ViewName = "View 1"
            });
            var task = Assert.Single(web.Lists["Converting Tasks"].Items.Cast<SPListItem>());
            Assert.Equal("InfoPath to PDF", task.Title);
            Assert.EndsWith("Pdfs/request.pdf", (string)task["DestinationURL"]);
        }

        [Fact]
        public void HostAnswersARefusedCallWithAServiceFault()
        {
            // Through the host: the .svc's ServiceHostFactory, its web host and ErrorHandler (the licence refuses the call).
            var answer = HostSite.PostJson("/_vti_bin/Prirador.SharePoint.Activities.v4/StringProcessing.svc/Split", "{\"source_string\":\"a;b\",\"separate_symbols\":\";\"}");
            Assert.StartsWith("{\"Message\":\"Your License of Prirador Workflow Activites Kit is expired", answer);
            Assert.Contains("\"StackTrace\":", answer);
        }

        private static byte[] Docx(string text)
        {
            var stream = new MemoryStream();
            using (var doc = WordprocessingDocument.Create(stream, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            {
                doc.AddMainDocumentPart().Document = new W.Document(new W.Body(new W.Paragraph(new W.Run(new W.Text(text)))));
            }
            return stream.ToArray();
        }

        /// <summary>A one-message SMTP sink: the session as the client sent it.</summary>
        private static string ReceiveOneMail(TcpListener listener)
        {
            using (var client = listener.AcceptTcpClient())
            using (var stream = client.GetStream())
            {
                var reader = new StreamReader(stream, Encoding.ASCII);
                var writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
                var log = new StringBuilder();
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
