/*
 * Base for JSON HTTP handlers: ProcessRequest stores the request context, runs the derived
 * ProcessRequestInternal, and turns any exception into a logged JSON fault with status 500.
 * IsReusable is false, so a fresh instance serves each request and the stored context is never
 * shared.
 */
using Microsoft.SharePoint;
using System;
using System.Web;
using Prirador.SharePoint.FileDownloader.Helpers;

namespace Prirador.SharePoint.FileDownloader.HttpHandler
{
	public abstract class BaseHttpHandler : IHttpHandler
	{
		private HttpContext _httpContext;

		protected abstract void ProcessRequestInternal();

		protected SPContext Context => SPContext.Current;

		protected SPWeb Web => Context.Web;

		protected SPSite Site => Context.Site;

		public bool IsReusable => false;

		public HttpResponse Response => _httpContext.Response;

		public HttpRequest Request => _httpContext.Request;

		public void ProcessRequest(HttpContext context)
		{
			_httpContext = context;
			try
			{
				ProcessRequestInternal();
			}
			catch (Exception ex)
			{
				TraceProvider.LogError(ex);
				ResponseError(ex.Message);
			}
		}

		protected void ResponseError(string msg)
		{
			var body = new Fault(msg).ToJson();

			Response.ContentType = "application/json";
			Response.StatusCode = 500;
			// Keeps IIS from replacing this JSON body with its own error page.
			Response.TrySkipIisCustomErrors = true;
			Response.Write(body);
		}

		protected void ResponseText(string msg)
		{
			Response.Write(msg);
		}

		protected void ResponseJson(string json)
		{
			Response.ContentType = "application/json;charset=utf-8";
			Response.Write(json);
			Response.Flush();
		}
	}
}
