/*
 * Exercises the upload client's code that needs no UI. It covers decoding the base64 JSON
 * settings, the chunked upload and the SOAP user lookup against a local HttpListener on a free
 * loopback port, and two parsing and formatting helpers. Internal types are looked up by name in
 * the Client assembly and driven by reflection. Each asynchronous call is awaited through a
 * ManualResetEvent that its completion event sets, with a 30-second limit. Every listener is
 * stopped in a finally block, so its port and server thread are released even when an assertion
 * fails.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Prirador.SharePoint.FileUploader;
using Xunit;

/// <summary>
/// The Bulk File Upload client (029) as far as it runs without WPF: what App reads from the initParams 030 writes,
/// the chunked upload MainPage starts (against a listener standing in for 030's UploadPoint.ashx), and the answers of
/// UploadUtility.ashx the property controls read.
/// </summary>
public class ClientTests
{
    /// <summary>
    /// The client library's assembly, found through a public type so that its non-public types can
    /// be looked up by full name.
    /// </summary>
    private static readonly Assembly Client = typeof(SettingsListItemAdvanced).Assembly;

    [Fact]
    public void App_ReadsTheSettingsInitParamAsWrittenBy030()
    {
        // 030 writes xs as base64 of the UTF-8 JSON (JavaScriptSerializer) of its SettingsListItemAdvanced.
        string json = "{\"ReplaceInvalidChars\":true,\"DefaultValues\":\"{FA564E0F-0C70-4AB9-B863-0177E6DDD247}=Report\",\"MaxFileSize\":10,"
            + "\"AllowedTypes\":\"jpg\\r\\npdf\",\"ResizeMode\":1,\"ResizeMode1Percent\":50,\"UnzipArchive\":false,\"ShowOverwriteOption\":true}";
        // The encoding the settings parameter carries: UTF-8 bytes of the JSON, then base64.
        string xs = Convert.ToBase64String(Encoding.UTF8.GetBytes(json));

        // App.ParseEncodedObject<SettingsListItemAdvanced>(xs)
        var fromJson = Type.GetType("Prirador.SharePoint.ResourceUtilizationView.JsonHelper, Prirador.SharePoint.ResourceUtilizationView").GetMethod("FromJson").MakeGenericMethod(typeof(SettingsListItemAdvanced));
        // Undoes the encoding in reverse order, base64 first and then UTF-8, before the JSON is
        // read into the settings type.
        var settings = (SettingsListItemAdvanced)fromJson.Invoke(null, new object[] { Encoding.UTF8.GetString(Convert.FromBase64String(xs)) });

        Assert.Equal(10, settings.MaxFileSize);
        Assert.Equal("jpg\r\npdf", settings.AllowedTypes);
        Assert.Equal(50, settings.ResizeMode1Percent);
        Assert.StartsWith("{FA564E0F", settings.DefaultValues);
    }

    [Fact]
    public void MainPage_UploadsAFileInChunksWithItsMetadataAfterTheLastOne()
    {
        // Port 0 lets the OS pick a free port, released right away so the HttpListener can take
        // it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var http = new HttpListener();
        http.Prefixes.Add("http://127.0.0.1:" + port + "/");
        http.Start();
        var requests = new List<KeyValuePair<string, byte[]>>();
        // Records each request's path with query and its full body, and answers every request with
        // OK. The list is locked because the test thread reads it.
        var server = new Thread(() =>
        {
            try
            {
                // Loops until stopping the listener makes GetContext throw; the two catches then
                // end the thread quietly.
                while (true)
                {
                    var context = http.GetContext();
                    var body = new MemoryStream();
                    context.Request.InputStream.CopyTo(body);
                    lock (requests) requests.Add(new KeyValuePair<string, byte[]>(context.Request.Url.PathAndQuery, body.ToArray()));
                    var answer = Encoding.UTF8.GetBytes("OK");
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                    context.Response.Close();
                }
            }
            catch (HttpListenerException) { }
            catch (ObjectDisposedException) { }
        }) { IsBackground = true };
        server.Start();
        try
        {
            // What MainPage.UploadFile does for one file.
            var client = Activator.CreateInstance(Client.GetType("Prirador.SharePoint.FileUploader.ChunkFileUploadClient"), true);
            var type = client.GetType();
            type.GetProperty("SiteUrl").SetValue(client, "http://127.0.0.1:" + port);
            type.GetProperty("Overwrite").SetValue(client, true);
            // With 10-byte chunks, the 23-byte file below goes out as bytes 0-9, 10-19 and 20-22:
            // three requests with ol=0, 10 and 20.
            type.GetProperty("ChunkSize").SetValue(client, 10);
            var done = new ManualResetEvent(false);
            AsyncCompletedEventArgs result = null;
            // The handler stores the args before setting the event, so result is filled once
            // WaitOne returns true.
            type.GetEvent("UploadCompleted").AddEventHandler(client, new EventHandler<AsyncCompletedEventArgs>((s, e) => { result = e; done.Set(); }));
            var file = Encoding.UTF8.GetBytes("first part, second part");
            var meta = new Dictionary<string, object> { { "vti_title", "Report" }, { "11111111-FFFF-425A-9537-58F052FE90E0", new UnzipFieldValue { UnzipOverwrite = true } } };
            // The arguments are the stream, the target folder URL, the file name, an empty string
            // and the metadata.
            type.GetMethod("BeginUpload").Invoke(client, new object[] { new MemoryStream(file), "http://127.0.0.1:" + port + "/Documents", "a b.txt", "", meta });

            Assert.True(done.WaitOne(TimeSpan.FromSeconds(30)));
            Assert.Null(result.Error);
            Assert.Equal(3, requests.Count);
            Assert.All(requests, r => Assert.StartsWith("/_layouts/15/Prirador.SharePoint.FileUploader/UploadPoint.ashx?source=http", r.Key));
            // Cuts the source parameter off at &uid= and unescapes it twice. The result must be
            // the plain URL, with the space intact.
            string source = requests[0].Key.Substring(requests[0].Key.IndexOf("source=") + 7);
            source = Uri.UnescapeDataString(Uri.UnescapeDataString(source.Substring(0, source.IndexOf("&uid="))));
            Assert.Equal("http://127.0.0.1:" + port + "/Documents/a b.txt", source);
            // fl is the full length (23) and ol the first chunk's offset; the first request's id
            // is empty.
            Assert.Contains("&fl=23&ol=0&overwrite=True&id=&props=", requests[0].Key);
            Assert.Contains("&ol=20&", requests[2].Key);
            // Joining all bodies and taking the first 23 bytes must give back the file, so the
            // chunks arrive in order with nothing lost.
            Assert.Equal(file, requests.SelectMany(r => r.Value).Take(file.Length).ToArray());
            // The last body holds the final 3 file bytes (20-22) followed by the metadata XML,
            // hence Skip(3).
            var metaXml = XElement.Parse(Encoding.UTF8.GetString(requests[2].Value.Skip(3).ToArray()));
            Assert.Equal("Report", metaXml.Elements("mi").Single(e => (string)e.Attribute("id") == "vti_title").Value);
            // The UnzipFieldValue with UnzipOverwrite set must be written as these four
            // ;#-terminated flags.
            Assert.Equal("False;#True;#False;#False;#", metaXml.Elements("mi").Single(e => (string)e.Attribute("id") == "11111111-FFFF-425A-9537-58F052FE90E0").Value);
        }
        finally
        {
            http.Stop();
        }
    }

    [Fact]
    public void ResourceLoader_LoadsTheSiteUsersThroughUserGroupAsmx()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var http = new HttpListener();
        http.Prefixes.Add("http://127.0.0.1:" + port + "/");
        http.Start();
        string asked = null;
        new Thread(() =>
        {
            try
            {
                // Serves exactly one request. It records the path and the SOAPAction header, then
                // answers with a SOAP envelope listing one user and one domain group.
                var context = http.GetContext();
                asked = context.Request.Url.AbsolutePath + " " + context.Request.Headers["SOAPAction"];
                var answer = Encoding.UTF8.GetBytes("<soap:Envelope xmlns:soap='http://schemas.xmlsoap.org/soap/envelope/'><soap:Body>"
                    + "<GetUserCollectionFromSiteResponse xmlns='http://schemas.microsoft.com/sharepoint/soap/directory/'><GetUserCollectionFromSiteResult>"
                    + "<GetUserCollectionFromSite><Users><User ID='7' Name='Alice' IsDomainGroup='False' /><User ID='9' Name='Staff' IsDomainGroup='True' /></Users></GetUserCollectionFromSite>"
                    + "</GetUserCollectionFromSiteResult></GetUserCollectionFromSiteResponse></soap:Body></soap:Envelope>");
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
            catch (HttpListenerException) { }
        }) { IsBackground = true }.Start();
        try
        {
            // What the user property controls start: ResourceLoader.LoadUsers for the site (no group asked).
            var siteUrl = "http://127.0.0.1:" + port;
            // The loader takes the site URL in its constructor; the request also gets SiteUrl, and
            // no group.
            var loader = Activator.CreateInstance(Client.GetType("Prirador.SharePoint.FileUploader.ResourceLoader"), siteUrl);
            var request = Activator.CreateInstance(Client.GetType("Prirador.SharePoint.FileUploader.LoadRequest"));
            request.GetType().GetProperty("SiteUrl").SetValue(request, siteUrl);
            var done = new ManualResetEvent(false);
            ResourceInfoCollection found = null;
            var argsType = Client.GetType("Prirador.SharePoint.FileUploader.LoadCompletedEventArgs");
            // Typed with plain EventArgs so it can be bound to the event's own handler type, whose
            // args derive from EventArgs. Resources is read by reflection because the args type is
            // internal.
            Action<object, EventArgs> completed = (s, e) => { found = (ResourceInfoCollection)argsType.GetProperty("Resources").GetValue(e); done.Set(); };
            var loadCompleted = loader.GetType().GetEvent("LoadCompleted");
            // The Action cannot be added to the event as it is, so CreateDelegate binds its
            // closure and method to the event's delegate type.
            loadCompleted.AddEventHandler(loader, Delegate.CreateDelegate(loadCompleted.EventHandlerType, completed.Target, completed.Method));
            loader.GetType().GetMethod("LoadUsers").Invoke(loader, new[] { request });

            Assert.True(done.WaitOne(TimeSpan.FromSeconds(30)));
            // The request must go to UserGroup.asmx with the quoted GetUserCollectionFromSite
            // action.
            Assert.Equal("/_vti_bin/UserGroup.asmx \"http://schemas.microsoft.com/sharepoint/soap/directory/GetUserCollectionFromSite\"", asked);
            // The domain group is left out (AllowSP2010Group is off).
            Assert.Equal(new[] { "Alice" }, found.Select(r => r.Name).ToArray());
        }
        finally
        {
            http.Stop();
        }
    }

    [Fact]
    public void UserPropertyControl_ReadsTheResolvedPrincipals()
    {
        // UploadUtility.ashx's ResolvePrincipal answer, as UploadUtilityClient.EndResolvePrincipal parses it.
        var principals = ResourceInfoCollection.Parse("7;#Alice;#12;#Members");
        // The answer alternates id and name, separated by ;#. Four parts make two principals: 7
        // Alice and 12 Members.
        Assert.Equal(new[] { 7, 12 }, principals.Select(p => p.ID).ToArray());
        Assert.Equal(new[] { "Alice", "Members" }, principals.Select(p => p.Name).ToArray());
    }

    [Fact]
    public void MainPage_ReplacesTheCharactersSharePointRefusesInFileNames()
    {
        // # and % each become an underscore.
        Assert.Equal("a_b_c.txt", FileElement.EncodeStringBigChars("a#b%c.txt"));
        // 1536 / 1024 = 1.5, so the text is 1.5 KB. The comma is replaced so that cultures with a
        // decimal comma give the same text.
        Assert.Equal("1.5 KB", FileElement.GetFileLengthString(1536).Replace(',', '.'));
    }
}
