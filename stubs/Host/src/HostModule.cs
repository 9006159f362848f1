// Stand-in for SharePoint's request pipeline: starts the farm, sets SPContext for each request and
// maps /_layouts, /_controltemplates and /_vti_bin onto the setup folder (14\). Not SharePoint.
using System;
using System.Configuration;
using System.Web;
using Microsoft.SharePoint;

namespace SharePointHost
{
    public class HostModule : IHttpModule
    {
        public static string Url { get { return ConfigurationManager.AppSettings["Host.Url"] ?? "http://127.0.0.1:8080"; } }

        public void Init(HttpApplication application)
        {
            application.BeginRequest += (sender, e) =>
            {
                var context = ((HttpApplication)sender).Context;
                HostRuntime.EnsureStarted(context.Server.MapPath("~/"), Url);
                SPContext.Current = new SPContext(HostRuntime.Site, HostRuntime.Site.RootWeb);
                var path = context.Request.AppRelativeCurrentExecutionFilePath;
                if (path == "~/") context.RewritePath("~/Default.aspx");
                foreach (var pair in new[] { new[] { "~/_layouts/", "~/14/TEMPLATE/LAYOUTS/" }, new[] { "~/_controltemplates/", "~/14/TEMPLATE/CONTROLTEMPLATES/" }, new[] { "~/_vti_bin/", "~/14/ISAPI/" } })
                    if (path.StartsWith(pair[0], StringComparison.OrdinalIgnoreCase))
                        context.RewritePath(pair[1] + path.Substring(pair[0].Length), context.Request.PathInfo, context.Request.QueryString.ToString());
            };
        }

        public void Dispose() { }
    }
}
