/*
 * Serves XML for the web part named by the request's webPartUrl and webPartId values, sending
 * cached bytes for the current web when they exist and otherwise handing the whole request to
 * PivotHttpHandlers.ServeCxml.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using System;
using System.Web;
using Prirador.SharePoint.PivotView.Helpers;

namespace Prirador.SharePoint.PivotView
{
    public class CxmlHandler : IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {
            string webPartUrl = context.Request["webPartUrl"];
            string webPartId = context.Request["webPartId"];
            SPWeb web = SPContext.Current.Web;
            if (CacheHelper.CachedOutputExists(web, webPartId, webPartUrl))
            {
                byte[] cachedOutput = CacheHelper.GetCachedOutput(web, webPartId, webPartUrl);
                context.Response.Clear();

                context.Response.Buffer = true;
                context.Response.ContentType = "text/xml";
                context.Response.BinaryWrite(cachedOutput);
                context.Response.Flush();
                // End stops further processing of the request once the cached bytes are flushed.
                context.Response.End();
            }
            else
            {
                PivotHttpHandlers.ServeCxml(context);
            }
        }

        public bool IsReusable
        {
            get
            {
                // The handler keeps no fields, so one instance can serve many requests.
                return true;
            }
        }
    }
}
