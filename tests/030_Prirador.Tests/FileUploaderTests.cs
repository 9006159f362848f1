/*
 * Runs the upload web part, its Upload page and the UploadPoint and UploadUtility handlers in this
 * process, on the host runtime started from the host folder, using its Documents and Tasks lists.
 * Handlers get a full HttpContext from Worker, which can carry a POST body and keeps the response
 * in a StringWriter. Pages get a bare HttpRequest and HttpResponse, which OnPage plugs into a
 * Page's private fields. Protected and internal members are reached through reflection with Call
 * and the Members flags. Every test calls Start first, and Answer reads the last Worker made, so
 * each answer must be read before the next request is created.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Xml.Linq;
using Microsoft.SharePoint;
using Prirador.Licensing.Registration;
using Prirador.SharePoint.FileUploaderWeb;
using Prirador.SharePoint.FileUploaderWeb.Controls;
using Prirador.SharePoint.FileUploaderWeb.Layouts.Prirador.SharePoint.FileUploaderWeb;
using SharePointHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Prirador.SharePoint.FileUploaderWeb.Tests
{
    /// <summary>
    /// Bulk File Upload's server jobs on the host's farm. The licence check refuses here, so the web part's and the
    /// page's tests begin behind it; the handlers are not gated.
    /// </summary>
    public class FileUploaderTests
    {
        /// <summary>
        /// The host folder, four levels above the output folder, and also the physical root of
        /// every Worker request.
        /// </summary>
        private static readonly string HostRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "Host");
        /// <summary>
        /// Relative path of the handlers and pages under the host, with no leading slash.
        /// </summary>
        private const string Layouts = "_layouts/15/Prirador.SharePoint.FileUploader/";
        /// <summary>
        /// Instance members of any visibility, for the reflection calls below.
        /// </summary>
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private static SPWeb Start()
        {
            // Called by every test, which then works on the returned root web.
            HostRuntime.Start(HostRoot, "http://127.0.0.1:8080");
            // Sets the application's virtual path to / and its physical path to the host folder in
            // the AppDomain data ASP.NET reads, so HttpRuntime-based code sees the host as the
            // running application.
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", Path.GetFullPath(HostRoot) + Path.DirectorySeparatorChar);
            return HostRuntime.Site.RootWeb;
        }

        /// <summary>A request to a page or handler under the host (a POST when it has a body); its answer goes to Output.</summary>
        private static HttpContext Request(string page, string query, byte[] body = null)
        {
            var worker = new Worker(page, query, body);
            // The context and the SharePoint context are replaced on every request.
            HttpContext.Current = new HttpContext(worker);
            SPContext.Current = new SPContext(HostRuntime.Site, HostRuntime.Site.RootWeb);
            return HttpContext.Current;
        }

        private static string Answer(HttpContext context)
        {
            // Flush writes the buffered response into the Worker's StringWriter. Last is the most
            // recently created Worker, so this must run before another Request.
            context.Response.Flush();
            return Worker.Last.Output.ToString();
        }

        /// <summary>A request to a page (as the pages' tests of the joined parts make it).</summary>
        private static HttpContext PageRequest(string page, string query)
        {
            // A request with no physical file name, answered into a discarded StringWriter. It is
            // enough for pages that only read the URL and query.
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://127.0.0.1:8080/" + page, query), new HttpResponse(new StringWriter()));
            SPContext.Current = new SPContext(HostRuntime.Site, HostRuntime.Site.RootWeb);
            return HttpContext.Current;
        }

        private static T OnPage<T>(T page, HttpContext context) where T : Page
        {
            // Page normally gets these fields during request processing. Setting them lets
            // Context, Request and Response work on a page that is never processed.
            typeof(Page).GetField("_context", Members).SetValue(page, context);
            typeof(Page).GetField("_request", Members).SetValue(page, context.Request);
            typeof(Page).GetField("_response", Members).SetValue(page, context.Response);
            return page;
        }

        private static object Call(object target, string method, params object[] args)
        {
            // Picks the overload whose parameter types are exactly the arguments' runtime types,
            // so no argument may be null. For example, EventArgs.Empty selects
            // OnPreRender(EventArgs).
            return target.GetType().GetMethod(method, Members, null, args.Select(a => a.GetType()).ToArray(), null).Invoke(target, args);
        }

        /// <summary>Posts one chunk as ChunkFileUploadClient does: the file's bytes, then (last chunk) the metadata.</summary>
        private static string PostChunk(SPList library, Guid uid, string name, byte[] file, int offset, int length, string meta = "", string id = "")
        {
            // The name is URL-encoded into the source path (a space becomes +), and the whole
            // source is encoded again as a query value.
            var source = library.ParentWeb.Url + "/" + library.RootFolder.Url + "/" + HttpUtility.UrlEncode(name);
            // The same query the client sends: fl is the file's full length and ol the chunk's
            // offset.
            var query = string.Format("source={0}&uid={1}&fl={2}&ol={3}&overwrite=True&id={4}&props=", HttpUtility.UrlEncode(source), uid, file.Length, offset, HttpUtility.UrlEncode(id));
            // The body is the file's bytes from offset up to offset+length, followed by the
            // metadata, which callers pass only with the last chunk. For a 23-byte file, offset 11
            // and length 12 send bytes 11-22.
            var body = file.Skip(offset).Take(length).Concat(Encoding.UTF8.GetBytes(meta)).ToArray();
            var context = Request(Layouts + "UploadPoint.ashx", query, body);
            // The handler runs directly on the built context, outside ASP.NET's pipeline.
            new UploadPoint().ProcessRequest(context);
            return Answer(context);
        }

        [Fact]
        public void FeatureRegistersTheProduct()
        {
            Start();
            // The host records start-up errors, and none may come from this product's feature.
            Assert.DoesNotContain(HostRuntime.Errors, e => e.StartsWith("Prirador Bulk File Upload"));
            Assert.Equal("Prirador Bulk File Upload Web Part", new ProductRegistration().GetProduct("Prirador.SharePoint.FileUploader.wsp").Name);
        }

        [Fact]
        public void UnlicensedWebPartShowsTheBannerAndNoUploader()
        {
            var web = Start();
            var part = new FileUploaderWebPart { ID = "uploader", ListName = web.Lists["Documents"].ID.ToString() };
            OnPage(new Page(), PageRequest("WebPartPage.aspx", "")).Controls.Add(part);
            // EnsureChildControls is protected; it runs CreateChildControls, where the refused
            // licence leaves the banner as the part's first child.
            Call(part, "EnsureChildControls");
            var banner = (HtmlGenericControl)part.Controls[0].Controls[0];
            Assert.Contains("Your License of Prirador Bulk File Upload Web Part is expired.", banner.InnerHtml);
            Assert.Null(part.FindControl("silverlightHost"));
        }

        [Fact]
        public void WebPartWritesTheSilverlightHostWithTheXapAndTheList()
        {
            var web = Start();
            var docs = web.Lists["Documents"];
            var part = new FileUploaderWebPart { ID = "uploader", ListName = docs.ID.ToString(), DefaultValues = "Title=[QueryString:t]" };
            OnPage(new Page(), PageRequest("WebPartPage.aspx", "t=Report")).Controls.Add(part);
            // Behind the licence check: what CreateChildControls does with a licence.
            typeof(Control).GetProperty("ChildControlsCreated", Members).SetValue(part, true);
            Call(part, "CreateSilverlightContainer");
            Call(part, "CreateSilverlightObject");
            // The script is the last literal the two calls added.
            var script = part.Controls.OfType<LiteralControl>().Last().Text;
            Assert.Contains("createSL('uploader_silverlightHost', '100%', '450', '/_layouts/15/Prirador.SharePoint.FileUploader/Prirador.SharePoint.FileUploader.xap?1.0.0.0'", script);
            Assert.Contains("listid=" + docs.ID + ",", script);
            Assert.Contains("source=" + HttpUtility.UrlEncode(web.Url + "/" + docs.RootFolder.Url), script);
            // Takes the xs value up to the next comma or quote, then decodes base64 and UTF-8 to
            // check the JSON.
            var xs = script.Substring(script.IndexOf("xs=") + 3).Split(',', '\'')[0];
            // Title=[QueryString:t] with t=Report must become the Title field's braced, upper-case
            // id followed by =Report.
            Assert.Contains("\"DefaultValues\":\"" + SPHelperGuid(docs.Fields.GetFieldByInternalName("Title").Id) + "=Report\"", Encoding.UTF8.GetString(Convert.FromBase64String(xs)));
        }

        /// <summary>
        /// Braced, upper-case GUID text, the form in which the default values name fields.
        /// </summary>
        private static string SPHelperGuid(Guid id) { return id.ToString("B").ToUpperInvariant(); }

        [Fact]
        public void DefaultValuesAreReadFromAQueryThatHasAKeyWithoutAValue()
        {
            var docs = Start().Lists["Documents"];
            // The method gets no query argument, so this current request supplies t, next to a key
            // that has no value.
            PageRequest("WebPartPage.aspx", "t=Report&embed");
            var values = (string)typeof(FileUploaderWebPart).GetMethod("CreateDefaultValues", BindingFlags.Static | BindingFlags.NonPublic)
                .Invoke(null, new object[] { docs, "Title=[QueryString:t]" });
            Assert.Contains(SPHelperGuid(docs.Fields.GetFieldByInternalName("Title").Id) + "=Report", values);
        }

        [Fact]
        public void UploadPageWritesTheHostForAnItemsAttachments()
        {
            var web = Start();
            var tasks = web.Lists["Tasks"];
            var item = tasks.Items[0];
            var context = PageRequest(Layouts + "Upload.aspx", "List=" + tasks.ID + "&ID=" + item.ID + "&IsDlg=1");
            // Upload is built without its markup, so the silverlightHost field the markup would
            // fill is set by hand.
            var page = OnPage(new Upload(), context);
            var host = new HtmlGenericControl("div") { ID = "silverlightHost" };
            typeof(Upload).GetField("silverlightHost", Members).SetValue(page, host);
            page.Controls.Add(host);
            // Behind the licence check: OnLoad's check left a licence on the page.
            typeof(LicensePageBase).GetProperty("License", Members).SetValue(page, new object());
            Call(page, "OnPreRender", EventArgs.Empty);
            // Single requires OnPreRender to add exactly one literal, the script.
            var script = page.Controls.OfType<LiteralControl>().Single().Text;
            // The script must carry the list and item ids with attach=True, so the upload goes to
            // the item's attachments.
            Assert.Contains("listid=" + tasks.ID + ",id=" + item.ID + ",attach=True", script);
            Assert.Contains("redirectUrl=back", script);
            Assert.Equal(item.Title, page.ListTitle);
        }

        [Fact]
        public void AFilePostedInTwoChunksStandsInTheLibraryWithItsMetadata()
        {
            var web = Start();
            var docs = web.Lists["Documents"];
            var uid = Guid.NewGuid();
            var file = Encoding.UTF8.GetBytes("first half, second half");
            // Sends the first 11 bytes, "first half,". The handler answers OK, but the file must
            // not exist yet.
            Assert.Equal("OK", PostChunk(docs, uid, "report one.txt", file, 0, 11));
            Assert.Empty(docs.Items.Where(i => i.File != null && i.File.Name == "report one.txt"));
            var meta = "<metaInfo><mi id=\"vti_title\" t=\"S\">Quarterly report</mi><mi id=\"11111111-FFFF-425A-9537-58F052FE90E0\" t=\"S\">False;#True;#True;#True;#</mi></metaInfo>";
            // Sends the remaining 12 bytes from offset 11 with the metadata. After this last chunk
            // the file holds all 23 bytes and vti_title is stored as Title.
            Assert.Equal("OK", PostChunk(docs, uid, "report one.txt", file, 11, file.Length - 11, meta));
            var stored = docs.Items.Single(i => i.File != null && i.File.Name == "report one.txt");
            Assert.Equal(file, stored.File.OpenBinary());
            Assert.Equal("Quarterly report", stored["Title"]);
        }

        [Fact]
        public void AFileForAnOccurrenceOfARecurringEventIsAttachedToItsItem()
        {
            var tasks = Start().Lists["Tasks"];
            var item = tasks.Items[0];
            var file = Encoding.UTF8.GetBytes("minutes");
            // An occurrence's id: the item's id, then the recurrence's number and date.
            Assert.Equal("OK", PostChunk(tasks, Guid.NewGuid(), "minutes.txt", file, 0, file.Length, "", item.ID + ".0.2026-04-01T10:00:00Z"));
            // The file is looked for by name among the item's attachments.
            Assert.Contains("minutes.txt", tasks.GetItemById(item.ID).Attachments.Cast<string>());
        }

        [Fact]
        public void AChunkOutOfOrderIsRefused()
        {
            var docs = Start().Lists["Documents"];
            var file = Encoding.UTF8.GetBytes("0123456789");
            var uid = Guid.NewGuid();
            // After 4 bytes at offset 0 the next chunk must start at 4. One at 6 leaves a gap and
            // must not be answered OK.
            Assert.Equal("OK", PostChunk(docs, uid, "a.txt", file, 0, 4));
            Assert.NotEqual("OK", PostChunk(docs, uid, "a.txt", file, 6, 4));
        }

        [Fact]
        public void AZipIsUnpackedWithTheMetadataBehindTheZipUtilitysCheck()
        {
            var docs = Start().Lists["Documents"];
            var zip = new MemoryStream();
            using (var archive = new Ionic.Zip.ZipFile())
            {
                // One entry in a subfolder of the archive.
                archive.AddEntry("inner/note.txt", Encoding.UTF8.GetBytes("inside"));
                archive.Save(zip);
            }
            var meta = "<metaInfo><mi id=\"vti_title\" t=\"S\">From the archive</mi><mi id=\"11111111-FFFF-425A-9537-58F052FE90E0\" t=\"S\">True;#True;#True;#False;#</mi></metaInfo>";
            // The whole archive goes in one chunk, together with its metadata.
            Assert.Equal("OK", PostChunk(docs, Guid.NewGuid(), "pack.zip", zip.ToArray(), 0, (int)zip.Length, meta));
            // 048's licence is refused here, so ZipUtility.IsValid() is false and the archive stays as it came.
            var archiveItem = docs.Items.Single(i => i.File != null && i.File.Name == "pack.zip");
            Assert.DoesNotContain(docs.Items.Cast<SPListItem>(), i => i.File != null && i.File.Name == "note.txt");

            // Behind the check: what UploadPoint.SaveFile does next, the file's metadata on each unpacked file. (ZUPHelper reads
            // the library's CheckoutUser column, which SharePoint's libraries have and the stand-in's lack.)
            if (docs.Fields.TryGetFieldByStaticName("CheckoutUser") == null) docs.Fields.Add("CheckoutUser", SPFieldType.User, false);
            var zipUtility = typeof(UploadPoint).Assembly.GetType("Prirador.SharePoint.FileUploaderWeb.ZipUtility");
            // Confirms that the check still refuses before the unpacking is driven directly.
            Assert.False((bool)zipUtility.GetMethod("IsValid").Invoke(null, null));
            // The metadata is parsed once, and apply writes the parsed values onto each unpacked
            // file's item.
            var values = typeof(UploadPoint).Assembly.GetType("Prirador.SharePoint.FileUploaderWeb.MetaInfoUtility").GetMethod("Parse").Invoke(null, new object[] { meta });
            Action<SPFile> apply = f => typeof(UploadPoint).Assembly.GetType("Prirador.SharePoint.FileUploaderWeb.MetaInfoUtility").GetMethod("Apply").Invoke(null, new[] { f.Item, values });
            // Binds the Action's Invoke to the nested delegate type, which requires that delegate
            // to take one SPFile and return nothing.
            var callBack = Delegate.CreateDelegate(zipUtility.GetNestedType("SetPropertiesCallBack"), apply, "Invoke");
            zipUtility.GetMethod("UnpackArchives").Invoke(null, new object[] { archiveItem.File, true, true, false, null, callBack });
            // note.txt must now exist with the entry's content and the archive's Title, and
            // pack.zip must be gone.
            var note = docs.Items.Single(i => i.File != null && i.File.Name == "note.txt");
            Assert.Equal("inside", Encoding.UTF8.GetString(note.File.OpenBinary()));
            Assert.Equal("From the archive", note["Title"]);
            Assert.DoesNotContain(docs.Items.Cast<SPListItem>(), i => i.File != null && i.File.Name == "pack.zip");
        }

        [Fact]
        public void UploadUtilityResolvesPrincipalsAndGivesTheListSchema()
        {
            var web = Start();
            // ResolvePrincipal with input ali against the web's URL. The answer is the matching
            // user as id;#name.
            var context = Request(Layouts + "UploadUtility.ashx", "method=ResolvePrincipal&input=ali&source=" + HttpUtility.UrlEncode(web.Url));
            new UploadUtility().ProcessRequest(context);
            var alice = web.SiteUsers.Cast<SPUser>().Single(u => u.Name == "Alice");
            Assert.Equal(alice.ID + ";#Alice", Answer(context));

            var docs = web.Lists["Documents"];
            context = Request(Layouts + "UploadUtility.ashx", "method=LoadListSchema&input=" + docs.ID);
            new UploadUtility().ProcessRequest(context);
            // LoadListSchema for the Documents list's id answers with Field elements. Title must
            // be among them and FileLeafRef must not.
            var fields = XElement.Parse(Answer(context)).Elements("Field").ToList();
            Assert.Contains(fields, f => (string)f.Attribute("Name") == "Title");
            Assert.DoesNotContain(fields, f => (string)f.Attribute("Name") == "FileLeafRef");

            // No Business Data Connectivity here: no external content type, so no entity matches.
            context = Request(Layouts + "UploadUtility.ashx", "method=BdcValidate&input=42&entityNamespace=Crm&entityName=Customer");
            new UploadUtility().ProcessRequest(context);
            // With no external content types, the answer is an empty Entities element.
            Assert.Equal("<Entities />", Answer(context));
        }

        /// <summary>A request of the host's application, with a body for a POST; the answer is kept in Output.</summary>
        private class Worker : System.Web.Hosting.SimpleWorkerRequest
        {
            /// <summary>
            /// The most recently constructed request. Answer reads its Output, so only the latest
            /// request's answer can be read.
            /// </summary>
            public static Worker Last;
            private readonly byte[] body;
            public StringWriter Output { get; }

            /// <summary>
            /// The public constructor creates the StringWriter and passes it through the private
            /// one, so the base class writes into the same writer that Output exposes.
            /// </summary>
            public Worker(string page, string query, byte[] body) : this(page, query, body, new StringWriter()) { }

            /// <summary>
            /// Application virtual path /, physical path the host folder, then the page and the
            /// query.
            /// </summary>
            private Worker(string page, string query, byte[] body, StringWriter output) : base("/", Path.GetFullPath(HostRoot), page, query, output)
            {
                this.body = body;
                Output = output;
                Last = this;
            }

            /// <summary>
            /// A body makes the request a POST; otherwise it is a GET.
            /// </summary>
            public override string GetHttpVerbName() { return body == null ? "GET" : "POST"; }
            public override byte[] GetPreloadedEntityBody() { return body; }
            /// <summary>
            /// The whole body is given up front through GetPreloadedEntityBody.
            /// </summary>
            public override bool IsEntireEntityBodyIsPreloaded() { return true; }
            public override string GetKnownRequestHeader(int index)
            {
                // For a POST, Content-Length and Content-Type describe the body. Every other
                // header, and all headers of a GET, come from the base class.
                if (body != null && index == HeaderContentLength) return body.Length.ToString();
                if (body != null && index == HeaderContentType) return "application/octet-stream";
                return base.GetKnownRequestHeader(index);
            }
        }
    }
}
