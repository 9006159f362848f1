using System;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Web;
using Microsoft.SharePoint;
using Prirador.KanbanTaskManager;
using Prirador.KanbanTaskManager.Api;
using Prirador.KanbanTaskManager.Configuration.v3;
using Prirador.KanbanTaskManager.Helpers;
using Prirador.KanbanTaskManager.Model.Boards;

/// <summary>
/// Base of the JSON handlers behind the .ashx URLs: the request's parameters (query string, form), its
/// body and command ("c"), the current site and web, the board named by kbSource and webPartId, and the
/// response. Steps are logged to _log, which goes to the trace when the request fails.
/// </summary>
internal abstract class ApiHandlerBase
{
    protected readonly StringBuilder _log = new StringBuilder();
    private KanbanConfigAccessor configAccessor;
    private BoardConfig config;
    private string requestBody;

    internal ApiHandlerBase(HttpContext context)
    {
        Context = context;
    }

    internal HttpContext Context { get; private set; }
    internal HttpRequest Request { get { return Context.Request; } }
    internal StringBuilder TraceLog { get { return _log; } }
    internal NameValueCollection RequestParameters { get { return new NameValueCollection(Request.Params); } }
    internal string RequestBody { get { return requestBody ?? (requestBody = new StreamReader(Request.InputStream).ReadToEnd()); } }
    internal HttpMethod Method { get { return Request.HttpMethod == "GET" ? HttpMethod.Get : Request.HttpMethod == "POST" ? HttpMethod.Post : HttpMethod.Unsupported; } }
    internal LicenseStep Command { get { return (LicenseStep)Enum.Parse(typeof(LicenseStep), GetParameter("c"), true); } }
    internal string Callback { get { return GetParameter("callback"); } }
    internal SPSite Site { get { return SPContext.Current.Site; } }
    internal SPWeb Web { get { return SPContext.Current.Web; } }
    internal SPUser CurrentUser { get { return Web.CurrentUser; } }
    internal Guid ListId { get { return new Guid(GetParameter("listID")); } }
    internal int ItemId { get { return int.Parse(GetParameter("itemID")); } }
    internal string PageUrl { get { return GetParameter(Constants.SourceParameter); } }
    internal string WebPartId { get { return GetParameter(Constants.WebPartIdParameter); } }
    internal KanbanConfigAccessor ConfigAccessor { get { return configAccessor ?? (configAccessor = new KanbanConfigAccessor(Web, PageUrl, WebPartId)); } }
    internal BoardConfig Config { get { return config ?? (config = ConfigAccessor.LoadConfig().Configuration); } }

    internal string GetParameter(string name) { return Request.QueryString[name] ?? Request.Form[name]; }

    /// <summary>The store of a new board's configuration: its web part on the page it was created on.</summary>
    internal KanbanConfigAccessor CreateBoard(NewBoardModel board) { return new KanbanConfigAccessor(Web, board.Source, board.WebPartID); }

    protected virtual void ProcessRequest() { }

    protected void WriteResponse(string text)
    {
        Context.Response.ContentType = "application/json";
        Context.Response.Write(text);
    }

    internal void Run()
    {
        try
        {
            ProcessRequest();
        }
        catch (Exception ex)
        {
            TraceProvider.WriteTrace(_log + ex.ToString());
            throw;
        }
    }
}

/// <summary>The .ashx entry point: hands each request to the handler RequestHandlerFactory picks by path.</summary>
public class KanbanApiHandler : IHttpHandler
{
    public bool IsReusable { get { return false; } }

    public void ProcessRequest(HttpContext context)
    {
        new RequestHandlerFactory().GetHandler(context).Run();
    }
}
