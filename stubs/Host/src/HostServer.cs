// The host's web server: Debian's xsp4 (4.2) cannot start under Mono 6.8 (it needs a Mono.Security
// type that Mono 6.8 removed), so this small server does xsp4's part: it listens on 127.0.0.1 with
// HttpListener and hands each request to ASP.NET (System.Web.Hosting) in the application's domain.
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using System.Web.Hosting;

namespace SharePointHost
{
    /// <summary>
    /// Reads Host.Url and Host.AdminUrl from the application's web.config unless arguments name
    /// them, starts LicenseServer.RefusingLicenseServer, and opens an ASP.NET domain at the root
    /// through Bridge before listening. Each request is then handled on a pool thread: Exchange
    /// buffers its body and stays in this domain while WorkerRequest, in the application's domain,
    /// reads and answers through it, and the response is closed even when processing throws.
    /// </summary>
    public static class HostServer
    {
        public static void Main(string[] args)
        {
            var root = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));
            // The addresses are the application's settings (web.config's Host.Url and Host.AdminUrl), not this program's.
            var settings = System.Xml.Linq.XElement.Load(Path.Combine(root, "web.config")).Element("appSettings").Elements("add").ToDictionary(a => (string)a.Attribute("key"), a => (string)a.Attribute("value"));
            var url = args.Length > 1 ? args[1] : settings["Host.Url"];
            // Central Administration's address: the setting's, unless the caller names the address (a test's own port).
            var adminUrl = args.Length > 2 ? args[2] : args.Length > 1 ? null : settings["Host.AdminUrl"];
            LicenseServer.RefusingLicenseServer.Start();
            // The weather stand-in runs beside the host's own start; a test that needs it starts it in its process.
            if (args.Length < 2) WeatherServer.WeatherServices.Start();
            var bridge = (Bridge)ApplicationHost.CreateApplicationHost(typeof(Bridge), "/", root);
            var listener = new HttpListener();
            listener.Prefixes.Add(url.TrimEnd('/') + "/");
            if (adminUrl != null) listener.Prefixes.Add(adminUrl.TrimEnd('/') + "/");
            listener.Start();
            Console.WriteLine("Serving {0} at {1}", root, url);
            while (true)
            {
                var context = listener.GetContext();
                System.Threading.ThreadPool.QueueUserWorkItem(_ =>
                {
                    try { bridge.Process(new Exchange(context)); }
                    catch (Exception ex) { Console.Error.WriteLine(ex); }
                    finally { try { context.Response.Close(); } catch (Exception) { } }
                });
            }
        }
    }

    /// <summary>The request and response, carried across into the application's domain.</summary>
    public class Exchange : MarshalByRefObject
    {
        private readonly HttpListenerContext context;
        private readonly byte[] body;
        public Exchange(HttpListenerContext context)
        {
            this.context = context;
            using (var buffer = new MemoryStream()) { context.Request.InputStream.CopyTo(buffer); body = buffer.ToArray(); }
        }
        public string Method { get { return context.Request.HttpMethod; } }
        public string Path { get { return context.Request.Url.AbsolutePath; } }
        public string Query { get { return context.Request.Url.Query.TrimStart('?'); } }
        public string Protocol { get { return "HTTP/" + context.Request.ProtocolVersion; } }
        public string[][] Headers { get { return context.Request.Headers.AllKeys.Select(k => new[] { k, context.Request.Headers[k] }).ToArray(); } }
        public byte[] Body { get { return body; } }
        public string RemoteAddress { get { return context.Request.RemoteEndPoint.Address.ToString(); } }
        public int LocalPort { get { return context.Request.LocalEndPoint.Port; } }
        public void Status(int code, string description) { context.Response.StatusCode = code; context.Response.StatusDescription = description; }
        public void Header(string name, string value)
        {
            if (string.Equals(name, "Content-Length", StringComparison.OrdinalIgnoreCase)) context.Response.ContentLength64 = long.Parse(value);
            else if (string.Equals(name, "Transfer-Encoding", StringComparison.OrdinalIgnoreCase)) { }
            else context.Response.AddHeader(name, value);
        }
        public void Write(byte[] data, int offset, int length) { context.Response.OutputStream.Write(data, offset, length); }
    }

    public class Bridge : MarshalByRefObject
    {
        public override object InitializeLifetimeService() { return null; }
        public void Process(Exchange exchange) { HttpRuntime.ProcessRequest(new WorkerRequest(exchange)); }
    }

    /// <summary>
    /// The base SimpleWorkerRequest treats every request as a GET without a body and discards
    /// status and headers, writing only the body to its TextWriter, which is null here; so verb,
    /// body, headers and every response part are overridden to reach HttpListener through Exchange.
    /// </summary>
    internal class WorkerRequest : SimpleWorkerRequest
    {
        private readonly Exchange exchange;
        private readonly string[][] headers;
        private bool headersSent;

        public WorkerRequest(Exchange exchange) : base(exchange.Path.TrimStart('/'), exchange.Query, null)
        {
            this.exchange = exchange;
            headers = exchange.Headers;
        }

        public override string GetHttpVerbName() { return exchange.Method; }
        public override string GetUriPath() { return exchange.Path; }
        /// <summary>The path up to the handler's file (X.aspx, X.asmx ...); what follows it is path info (X.asmx/Method).</summary>
        public override string GetFilePath()
        {
            var match = System.Text.RegularExpressions.Regex.Match(exchange.Path, @"^.*?\.(aspx|asmx|ashx|axd|svc)(?=/|$)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return match.Success ? match.Value : exchange.Path;
        }
        public override string GetPathInfo() { return exchange.Path.Substring(GetFilePath().Length); }
        public override string GetRawUrl() { return exchange.Query.Length > 0 ? exchange.Path + "?" + exchange.Query : exchange.Path; }
        public override string GetHttpVersion() { return exchange.Protocol; }
        public override string GetRemoteAddress() { return exchange.RemoteAddress; }
        public override int GetLocalPort() { return exchange.LocalPort; }
        /// <summary>HttpListener frames the body itself: as behind a CGI gateway, ASP.NET then writes no chunks of its own on Flush.</summary>
        public override string GetServerVariable(string name) { return name == "GATEWAY_INTERFACE" ? "CGI/1.1" : base.GetServerVariable(name); }
        public override byte[] GetPreloadedEntityBody() { return exchange.Body; }
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }

        public override string GetKnownRequestHeader(int index) { return Find(GetKnownRequestHeaderName(index)); }
        public override string GetUnknownRequestHeader(string name) { return Find(name); }
        public override string[][] GetUnknownRequestHeaders() { return headers.Where(h => GetKnownRequestHeaderIndex(h[0]) < 0).ToArray(); }
        private string Find(string name) { var h = headers.FirstOrDefault(x => string.Equals(x[0], name, StringComparison.OrdinalIgnoreCase)); return h == null ? null : h[1]; }

        public override void SendStatus(int statusCode, string statusDescription) { exchange.Status(statusCode, statusDescription); }
        public override void SendKnownResponseHeader(int index, string value) { exchange.Header(GetKnownResponseHeaderName(index), value); }
        public override void SendUnknownResponseHeader(string name, string value) { exchange.Header(name, value); }
        public override void SendResponseFromMemory(byte[] data, int length) { if (length > 0) exchange.Write(data, 0, length); }
        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            var data = File.ReadAllBytes(filename);
            exchange.Write(data, (int)offset, (int)(length < 0 ? data.Length - offset : length));
        }
        public override void FlushResponse(bool finalFlush) { }
        public override void EndOfRequest() { }
    }
}
